// Stand-in for Unity's Camera: view and projection maths, the command buffers attached per CameraEvent, and the
// per-frame render that sends OnPreCull/OnPreRender/OnPostRender and executes those buffers (and the lights'
// buffers) into the DrawLog. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        /// <summary>The order a camera's frame reaches the events; the deferred-only ones run only for a deferred
        /// camera. Shadow-casting lights run their buffers after the depth textures.</summary>
        static readonly CameraEvent[] RenderOrder =
        {
            CameraEvent.BeforeDepthTexture, CameraEvent.AfterDepthTexture,
            CameraEvent.BeforeDepthNormalsTexture, CameraEvent.AfterDepthNormalsTexture,
            CameraEvent.BeforeGBuffer, CameraEvent.AfterGBuffer, CameraEvent.BeforeReflections, CameraEvent.AfterReflections,
            CameraEvent.BeforeLighting, CameraEvent.AfterLighting, CameraEvent.BeforeFinalPass, CameraEvent.AfterFinalPass,
            CameraEvent.BeforeForwardOpaque, CameraEvent.AfterForwardOpaque,
            CameraEvent.BeforeImageEffectsOpaque, CameraEvent.AfterImageEffectsOpaque,
            CameraEvent.BeforeSkybox, CameraEvent.AfterSkybox, CameraEvent.BeforeForwardAlpha, CameraEvent.AfterForwardAlpha,
            CameraEvent.BeforeHaloAndLensFlares, CameraEvent.AfterHaloAndLensFlares,
            CameraEvent.BeforeImageEffects, CameraEvent.AfterImageEffects, CameraEvent.AfterEverything
        };

        static readonly HashSet<CameraEvent> DeferredOnly = new HashSet<CameraEvent>
        {
            CameraEvent.BeforeGBuffer, CameraEvent.AfterGBuffer, CameraEvent.BeforeReflections, CameraEvent.AfterReflections,
            CameraEvent.BeforeLighting, CameraEvent.AfterLighting, CameraEvent.BeforeFinalPass, CameraEvent.AfterFinalPass
        };

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        float? customAspect;
        Matrix4x4? customProjection;
        Matrix4x4? customWorldToCamera;

        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        /// <summary>The camera being rendered, null outside a render.</summary>
        public static Camera current { get; private set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>The player setting of the game is forward rendering.</summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        /// <summary>Normalised viewport rectangle.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        internal override void Attached() => cameras.Add(this);

        protected internal override void OnObjectDestroyed() => cameras.Remove(this);

        public static Camera main
        {
            get
            {
                foreach (var c in cameras)
                    if (c != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public static Camera[] allCameras => cameras.Where(c => c != null && c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public static int GetAllCameras(Camera[] cams)
        {
            var all = allCameras;
            int n = Math.Min(all.Length, cams.Length);
            Array.Copy(all, cams, n);
            return n;
        }

        public int pixelWidth => Math.Max(1, (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width));
        public int pixelHeight => Math.Max(1, (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height));
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, pixelWidth, pixelHeight);
            }
        }

        public float aspect
        {
            get => customAspect ?? (float)pixelWidth / pixelHeight;
            set => customAspect = value;
        }

        public void ResetAspect() => customAspect = null;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection.HasValue) return customProjection.Value;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect, n = nearClipPlane, f = farClipPlane;
                var m = Matrix4x4.identity;
                m.m00 = 1f / w;
                m.m11 = 1f / h;
                m.m22 = -2f / (f - n);
                m.m23 = -(f + n) / (f - n);
                return m;
            }
            set => customProjection = value;
        }

        public void ResetProjectionMatrix() => customProjection = null;

        public Matrix4x4 nonJitteredProjectionMatrix => projectionMatrix;

        /// <summary>World to camera space, where the camera looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => customWorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => customWorldToCamera = value;
        }

        public void ResetWorldToCameraMatrix() => customWorldToCamera = null;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>x and y from 0 to 1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint(position);
            var clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = Math.Abs(clip.w) < 1e-20f ? 1e-20f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var vp = WorldToViewportPoint(position);
            return ViewportToScreenPoint(vp);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var inverse = projectionMatrix.inverse;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            var a = inverse * new Vector4(nx, ny, -1f, 1f);
            var b = inverse * new Vector4(nx, ny, 1f, 1f);
            var near = new Vector3(a.x / a.w, a.y / a.w, a.z / a.w);
            var far = new Vector3(b.x / b.w, b.y / b.w, b.z / b.w);
            float t = (position.z + near.z) / (near.z - far.z);
            return cameraToWorldMatrix.MultiplyPoint(near + (far - near) * t);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        // Command buffers

        public int commandBufferCount => buffers.Values.Sum(l => l.Count);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => b == buffer);
        }

        public void RemoveCommandBuffers(CameraEvent evt) => buffers.Remove(evt);

        public void RemoveAllCommandBuffers() => buffers.Clear();

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];

        // Rendering

        /// <summary>Renders this camera now, as the frame does.</summary>
        public void Render() => RenderCamera(this);

        /// <summary>The frame's camera rendering: every enabled camera on an active object, by depth.</summary>
        internal static void RenderAll()
        {
            Light.BeginFrame();
            foreach (var cam in cameras.Where(c => c != null && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                if (cam != null && cam.isActiveAndEnabled) RenderCamera(cam);
        }

        static void Callback(CameraCallback callback, Camera cam)
        {
            if (callback == null) return;
            try { callback(cam); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void RenderCamera(Camera cam)
        {
            var previous = current;
            current = cam;
            var ctx = new CommandContext { Camera = cam };
            try
            {
                GameObject.SendToBehaviours(cam.gameObject, "OnPreCull");
                Callback(onPreCull, cam);
                if (cam == null || !cam.isActiveAndEnabled) return;
                GameObject.SendToBehaviours(cam.gameObject, "OnPreRender");
                Callback(onPreRender, cam);
                bool deferred = cam.actualRenderingPath == RenderingPath.DeferredShading;
                foreach (var evt in RenderOrder)
                {
                    if (evt == CameraEvent.BeforeGBuffer) Light.RenderShadows(ctx);
                    if (DeferredOnly.Contains(evt) && !deferred) continue;
                    if (!cam.buffers.TryGetValue(evt, out var list)) continue;
                    foreach (var buffer in list.ToArray())
                    {
                        try { buffer.Execute(ctx); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                }
                ctx.ReleaseAllTemporaries();
                GameObject.SendToBehaviours(cam.gameObject, "OnPostRender");
                Callback(onPostRender, cam);
            }
            finally
            {
                ctx.ReleaseAllTemporaries();
                current = previous;
            }
        }
    }
}
