// Stand-in for Unity's Light: type, colour, intensity, range, shadows and the command buffers attached per
// LightEvent, which a shadow-casting light runs once a frame inside the first camera render after they were added.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        static readonly List<Light> lights = new List<Light>();
        /// <summary>Buffers already run this frame, so each runs once however many cameras render.</summary>
        static readonly HashSet<(Light, CommandBuffer, LightEvent)> ranThisFrame = new HashSet<(Light, CommandBuffer, LightEvent)>();

        static readonly LightEvent[] ShadowMapOrder =
            { LightEvent.BeforeShadowMap, LightEvent.BeforeShadowMapPass, LightEvent.AfterShadowMapPass, LightEvent.AfterShadowMap };
        static readonly LightEvent[] ScreenspaceOrder = { LightEvent.BeforeScreenspaceMask, LightEvent.AfterScreenspaceMask };

        readonly Dictionary<LightEvent, List<CommandBuffer>> buffers = new Dictionary<LightEvent, List<CommandBuffer>>();

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;

        internal override void Attached() => lights.Add(this);

        protected internal override void OnObjectDestroyed() => lights.Remove(this);

        public int commandBufferCount => buffers.Values.Sum(l => l.Count);

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => b == buffer);
        }

        public void RemoveCommandBuffers(LightEvent evt) => buffers.Remove(evt);

        public void RemoveAllCommandBuffers() => buffers.Clear();

        public CommandBuffer[] GetCommandBuffers(LightEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];

        internal static void BeginFrame() => ranThisFrame.Clear();

        /// <summary>Runs the shadow events of every enabled shadow-casting light inside a camera's render; the
        /// screen-space mask events exist for directional lights only.</summary>
        internal static void RenderShadows(CommandContext ctx)
        {
            if (QualitySettings.shadows == ShadowQuality.Disable) return;
            foreach (var light in lights.ToArray())
            {
                if (light == null || !light.isActiveAndEnabled || light.shadows == LightShadows.None) continue;
                light.Run(ShadowMapOrder, ctx);
                if (light.type == LightType.Directional) light.Run(ScreenspaceOrder, ctx);
            }
        }

        void Run(LightEvent[] events, CommandContext ctx)
        {
            foreach (var evt in events)
            {
                if (!buffers.TryGetValue(evt, out var list)) continue;
                foreach (var buffer in list.ToArray())
                {
                    if (!ranThisFrame.Add((this, buffer, evt))) continue;
                    try { buffer.Execute(ctx); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
