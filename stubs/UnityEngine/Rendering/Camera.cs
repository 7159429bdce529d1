// Stand-in for Unity's Camera: view and projection maths, the command buffers attached per CameraEvent, and the
// per-frame render that sends OnPreCull/OnPostRender and executes those buffers (and the lights' buffers) into
// the DrawLog. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        /// <summary>The camera being rendered, null outside a render.</summary>
        public static Camera current { get; private set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>The player setting of the game is forward rendering.</summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;

        internal override void Attached() => cameras.Add(this);

        protected internal override void OnObjectDestroyed() => cameras.Remove(this);

        public static Camera main => cameras.FirstOrDefault(c => c != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        public static Camera[] allCameras => cameras.Where(c => c != null && c.isActiveAndEnabled).ToArray();

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        /// <summary>World to camera space, where the camera looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>x and y from 0 to 1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint(position);
            var clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = Math.Abs(clip.w) < 1e-20f ? 1e-20f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => b == buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];

        /// <summary>The frame's camera rendering: every enabled camera on an active object, by depth.</summary>
        internal static void RenderAll()
        {
            Light.BeginFrame();
            foreach (var cam in allCameras.OrderBy(c => c.depth))
                if (cam != null && cam.isActiveAndEnabled) RenderCamera(cam);
        }

        /// <summary>Shadow-casting lights run their buffers first, then the camera's events in frame order.</summary>
        static void RenderCamera(Camera cam)
        {
            current = cam;
            var ctx = new CommandContext { Camera = cam };
            try
            {
                GameObject.SendToBehaviours(cam.gameObject, "OnPreCull");
                if (cam == null || !cam.isActiveAndEnabled) return;
                Light.RenderShadows(ctx);
                foreach (var evt in new[] { CameraEvent.AfterForwardAlpha, CameraEvent.BeforeImageEffects, CameraEvent.AfterEverything })
                {
                    if (!cam.buffers.TryGetValue(evt, out var list)) continue;
                    foreach (var buffer in list.ToArray())
                    {
                        try { buffer.Execute(ctx); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                }
                ctx.ReleaseAllTemporaries();
                GameObject.SendToBehaviours(cam.gameObject, "OnPostRender");
            }
            finally
            {
                ctx.ReleaseAllTemporaries();
                current = null;
            }
        }
    }
}
