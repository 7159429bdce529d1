// Stand-in for Unity's Light: type, colour, intensity, range, shadows and the command buffers attached per
// LightEvent, which a shadow-casting directional light runs once a frame inside the first camera render.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        static readonly List<Light> lights = new List<Light>();
        /// <summary>Buffers already run this frame, so each runs once however many cameras render.</summary>
        static readonly HashSet<(Light, CommandBuffer)> ranThisFrame = new HashSet<(Light, CommandBuffer)>();

        readonly List<CommandBuffer> buffers = new List<CommandBuffer>();

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;

        internal override void Attached() => lights.Add(this);

        protected internal override void OnObjectDestroyed() => lights.Remove(this);

        // The only event is LightEvent.AfterScreenspaceMask.
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => buffers.Add(buffer);

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => buffers.RemoveAll(b => b == buffer);

        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => buffers.ToArray();

        internal static void BeginFrame() => ranThisFrame.Clear();

        /// <summary>Runs the screen-space shadow mask buffers of every enabled shadow-casting directional light
        /// inside a camera's render.</summary>
        internal static void RenderShadows(CommandContext ctx)
        {
            foreach (var light in lights.ToArray())
            {
                if (light == null || !light.isActiveAndEnabled || light.shadows == LightShadows.None || light.type != LightType.Directional) continue;
                foreach (var buffer in light.buffers.ToArray())
                {
                    if (!ranThisFrame.Add((light, buffer))) continue;
                    try { buffer.Execute(ctx); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
