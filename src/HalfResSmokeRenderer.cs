/*
 * Each frame in flight it picks a camera, keeps one command buffer attached to it, and rebuilds
 * that buffer from SmokeRenderRegistry: active renderers are filtered, sorted by priority, given
 * their registered property blocks and queued as draws. The sun and local up directions are
 * published as shader globals before the mod switch is checked, so shaders get them even while the
 * mod is off. Trail shadow maps are built before the draws are recorded. The recorded commands run
 * later, when the camera renders.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Draws every registered smoke renderer into the flight camera through one command buffer,
    /// at the quality's render scale: below full scale into a smaller target that is then laid
    /// over the camera image, at full scale straight into the camera target. The renderers
    /// themselves stay disabled. Runs after the trail and plumes have updated this frame and
    /// before the stock smoke hider looks at TrailDrawFrame.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false), DefaultExecutionOrder(100)]
    public class HalfResSmokeRenderer : MonoBehaviour
    {
        /// <summary>
        /// Attach adds and removes the buffer at this one event, so removal always finds it where
        /// it was added.
        /// </summary>
        const CameraEvent Stage = CameraEvent.AfterForwardAlpha;
        /// <summary>
        /// The buffer allocates, targets, blits and releases the temporary smoke target by this id,
        /// all within one frame's commands.
        /// </summary>
        static readonly int SmokeRtId = Shader.PropertyToID("_RaymarchedPlumeTrailsSmoke");
        static readonly int SunDirId = Shader.PropertyToID("_SmokeSunDir");
        static readonly int UpDirId = Shader.PropertyToID("_SmokeUpDir");

        /// <summary>The last Time.frameCount on which the trail's renderer was drawn.</summary>
        public static int TrailDrawFrame = -1;

        readonly List<Renderer> order = new List<Renderer>();
        /// <summary>
        /// Only ever registered on the camera in attached; Attach removes, releases and recreates
        /// it so the two stay paired.
        /// </summary>
        CommandBuffer buffer;
        Camera attached;
        /// <summary>
        /// Created on the first reduced-scale frame and kept until OnDestroy; full-scale frames
        /// never create it.
        /// </summary>
        Material composite;
        float logTimer;
        bool loggedOnce;

        /// <summary>
        /// A renderer with no registered priority counts as 0, so it sorts between negative and
        /// positive priorities.
        /// </summary>
        static int PriorityOf(Renderer r)
        {
            int p;
            return SmokeRenderRegistry.Priority.TryGetValue(r, out p) ? p : 0;
        }

        void LateUpdate()
        {
            // The flight camera's main camera when there is one, else Camera.main; with neither,
            // the buffer is detached and released.
            Camera cam = FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null
                ? FlightCamera.fetch.mainCamera : Camera.main;
            if (cam == null)
            {
                Attach(null);
                return;
            }
            // A camera switch, or a buffer released by Attach(null) on an earlier frame, rebuilds
            // the buffer on the current camera.
            if (cam != attached || buffer == null)
                Attach(cam);
            // The buffer stays attached between frames and would otherwise replay last frame's
            // draws. Because it is cleared first, every early return below leaves it empty, so
            // nothing is drawn that frame.
            buffer.Clear();

            Light sun = SmokeTuning.SunLight();
            Vector3 toSun = sun != null ? -sun.transform.forward : Vector3.zero;
            Shader.SetGlobalVector(SunDirId, new Vector4(toSun.x, toSun.y, toSun.z, 0f));
            // The w component of 0 marks these vectors as directions.
            Vector3 up = UpAt(cam.transform.position);
            Shader.SetGlobalVector(UpDirId, new Vector4(up.x, up.y, up.z, 0f));

            if (!ModSettings.Enabled)
                return;
            if (sun != null)
                TrailShadowMaps.Build(cam, toSun);

            order.Clear();
            for (int i = 0; i < SmokeRenderRegistry.Active.Count; i++)
            {
                Renderer r = SmokeRenderRegistry.Active[i];
                if (r != null && r.sharedMaterial != null && r.gameObject.activeInHierarchy)
                    order.Add(r);
            }
            if (order.Count == 0)
                return;
            // Lower priority first; equal priorities keep their registration order.
            for (int i = 1; i < order.Count; i++)
            {
                Renderer r = order[i];
                int p = PriorityOf(r);
                int j = i - 1;
                while (j >= 0 && PriorityOf(order[j]) > p)
                {
                    order[j + 1] = order[j];
                    j--;
                }
                order[j + 1] = r;
            }

            float scale = SmokeQuality.Current.renderScale;
            // Scales of 0.999 or more count as full, and without the composite shader the smoke is
            // drawn at full resolution whatever the scale. Example: a 1920x1080 camera at 0.5
            // gives 960x540; Max(1) keeps a tiny scale from giving zero.
            bool reduced = scale < 0.999f && ShaderCache.CompositeShader != null;
            int width = Mathf.Max(1, Mathf.RoundToInt(cam.pixelWidth * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(cam.pixelHeight * scale));
            if (reduced)
            {
                if (composite == null)
                    composite = new Material(ShaderCache.CompositeShader) { hideFlags = HideFlags.HideAndDontSave };
                buffer.GetTemporaryRT(SmokeRtId, width, height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
                buffer.SetRenderTarget(SmokeRtId);
                // Transparent black: where no smoke is drawn the camera image shows through.
                buffer.ClearRenderTarget(false, true, Color.clear);
            }
            else
            {
                buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            }

            bool trailDrawn = false;
            for (int i = 0; i < order.Count; i++)
            {
                Renderer r = order[i];
                MaterialPropertyBlock block;
                // The registered block is set on the renderer before its draw is recorded; a
                // renderer without one keeps whatever block it had.
                if (SmokeRenderRegistry.Blocks.TryGetValue(r, out block))
                    r.SetPropertyBlock(block);
                buffer.DrawRenderer(r, r.sharedMaterial, 0, 0);
                if (CapsuleTrail.IsTrailRenderer(r))
                    trailDrawn = true;
            }

            if (reduced)
            {
                // The release is recorded after the blit, so the target lives only while the
                // buffer executes.
                buffer.Blit(SmokeRtId, BuiltinRenderTextureType.CameraTarget, composite, 0);
                buffer.ReleaseTemporaryRT(SmokeRtId);
            }
            // Set when the draws are recorded, before the buffer actually runs at render time.
            if (trailDrawn)
                TrailDrawFrame = Time.frameCount;

            // Logs once on the first frame that queues renderers, then at most every 5 seconds of
            // unscaled time while debug logging is on.
            if (!loggedOnce || (SmokeTuning.DebugLogging && Time.unscaledTime > logTimer))
            {
                loggedOnce = true;
                logTimer = Time.unscaledTime + 5f;
                Debug.Log("[PlumeTrails] smoke renderer: " + order.Count + " renderers on " + cam.name + " at " +
                    (reduced ? width + "x" + height : "full resolution") + (trailDrawn ? ", trail drawn" : ""));
            }
        }

        /// <summary>Local up at a position: away from the centre of the active vessel's body.</summary>
        static Vector3 UpAt(Vector3 position)
        {
            // The active vessel's position replaces the given one whenever there is an active
            // vessel. Example: body centre (0, -600000, 0) and vessel at the origin give up (0, 1,
            // 0); a point at the centre falls back to world up.
            Vessel vessel = FlightGlobals.ActiveVessel;
            CelestialBody body = vessel != null && vessel.mainBody != null ? vessel.mainBody : FlightGlobals.currentMainBody;
            if (body == null)
                return Vector3.up;
            Vector3 at = vessel != null ? vessel.transform.position : position;
            Vector3 up = at - (Vector3)body.position;
            return up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;
        }

        void Attach(Camera cam)
        {
            // Attach(null) only detaches and leaves buffer null, which LateUpdate reads as needing
            // a new buffer.
            if (buffer != null)
            {
                if (attached != null)
                    attached.RemoveCommandBuffer(Stage, buffer);
                buffer.Release();
                buffer = null;
            }
            attached = cam;
            if (cam == null)
                return;
            buffer = new CommandBuffer { name = "RaymarchedPlumeTrails smoke" };
            cam.AddCommandBuffer(Stage, buffer);
        }

        void OnDestroy()
        {
            Attach(null);
            if (composite != null)
                Destroy(composite);
        }
    }
}
