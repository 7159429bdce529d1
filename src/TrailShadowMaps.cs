/*
 * Renders three nested square shadow maps looking along the sun direction around the camera and
 * publishes them and their framing as global shader values for the trail shader. Build wraps
 * BuildInner, which checks that the feature is enabled, the sun is up, trail segments exist and
 * the hardware and shader can do it. It then (re)creates the textures, builds a sun-aligned basis,
 * snaps each map centre to its texel grid and records one procedural draw per map into a reused
 * command buffer. A failure sets a flag that disables all later builds until Retry; Release frees
 * the textures and the command buffer, and the next Build recreates them.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
    // Three toward-sun shadow maps, orthographic along one direction,
    // covering nested squares around the camera.
    internal static class TrailShadowMaps
    {
        /// <summary>
        /// The per-cascade arrays Half, maps, mapIds and centreIds all have this many entries.
        /// </summary>
        private const int Cascades = 3;
        private const int Res = 256;
        private const int MapPass = 3;
        /// <summary>
        /// Half-width in metres of each cascade's square; with Res 256, cascade 0 has texels of 2 ×
        /// 300 / 256 ≈ 2.34 m and cascade 2 of about 62.5 m.
        /// </summary>
        private static readonly float[] Half = { 300.0f, 1500.0f, 8000.0f };
        private static readonly RenderTexture[] maps = new RenderTexture[Cascades];
        private static readonly int[] mapIds =
        {
            Shader.PropertyToID("_TrSm0"), Shader.PropertyToID("_TrSm1"), Shader.PropertyToID("_TrSm2"),
        };
        private static readonly int[] centreIds =
        {
            Shader.PropertyToID("_TrSmC0"), Shader.PropertyToID("_TrSmC1"), Shader.PropertyToID("_TrSmC2"),
        };
        private static readonly int curId = Shader.PropertyToID("_TrSmCur");
        private static readonly int onId = Shader.PropertyToID("_TrSmOn");
        private static readonly int farId = Shader.PropertyToID("_TrSmFar");
        private static readonly int camId = Shader.PropertyToID("_TrSmCam");
        private static readonly int exId = Shader.PropertyToID("_TrSmEx");
        private static readonly int eyId = Shader.PropertyToID("_TrSmEy");
        private static readonly int ezId = Shader.PropertyToID("_TrSmEz");
        private static CommandBuffer cb;
        /// <summary>
        /// Once set, BuildInner returns false at once, so an exception or a missing capability is
        /// reported only once.
        /// </summary>
        private static bool failed;
        /// <summary>
        /// Keeps the one-time summary log from repeating; Retry clears it.
        /// </summary>
        private static bool logged;

        /// <summary>
        /// Baked once, reused by every lit pass this frame; skipped when
        /// the sun is below the horizon.
        /// </summary>
        public static void Build(Camera cam, Vector3 toSun)
        {
            bool built = false;
            try { built = BuildInner(cam, toSun); }
            catch (Exception ex)
            {
                if (!failed) { failed = true; Debug.LogError("[PlumeTrails] shadow maps failed and are off: " + ex); }
            }
            // The on flag is written every call, so the shader sees 0 on any frame where the maps
            // were not rebuilt.
            Shader.SetGlobalFloat(onId, built ? 1.0f : 0.0f);
        }

        private static bool BuildInner(Camera cam, Vector3 toSun)
        {
            if (failed || cam == null || !SmokeTuning.NewTrailShadowMap || !SmokeTuning.NewTrail) return false;
            Vector4 up4 = Shader.GetGlobalVector("_SmokeUpDir");
            // The sun counts as up until its direction dips slightly below the plane normal to
            // _SmokeUpDir (a dot product under −0.05).
            if (Vector3.Dot(toSun.normalized, new Vector3(up4.x, up4.y, up4.z)) < -0.05f) return false;
            if (!CapsuleTrail.Instance.TryGetShadowInput(out Material mat, out MaterialPropertyBlock block, out int count)) return false;
            if (!SystemInfo.supportsComputeShaders || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat))
            {
                failed = true;
                Debug.LogWarning("[PlumeTrails] shadow maps need compute shaders and float render textures: off");
                return false;
            }
            // The map draw uses shader pass 3, so a material with three or fewer passes cannot
            // build the maps.
            if (mat.passCount <= MapPass)
            {
                failed = true;
                Debug.LogError("[PlumeTrails] the trail shader has no shadow map pass: rebuild the AssetBundle");
                return false;
            }
            for (int i = 0; i < Cascades; i++)
            {
                // Textures are recreated only when missing or when their GPU contents were lost.
                if (maps[i] != null && maps[i].IsCreated()) continue;
                if (maps[i] != null) UnityEngine.Object.Destroy(maps[i]);
                maps[i] = new RenderTexture(Res, Res, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
                {
                    name = "RaymarchedPlumeTrails shadow map " + i,
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false, autoGenerateMips = false,
                };
                maps[i].Create();
            }
            Vector3 s = toSun.normalized;
            // The helper axis switches to right when the sun is within about 26° of world up (|y|
            // ≥ 0.9), so the cross product never becomes near-zero.
            Vector3 ex = Vector3.Cross(Mathf.Abs(s.y) < 0.9f ? Vector3.up : Vector3.right, s).normalized;
            Vector3 ey = Vector3.Cross(s, ex);
            Vector3 eye = cam.transform.position;
            // rebased metres; the centres are their dot products, so a map
            // centre, a gather and a sample all share one frame.
            float u0 = Vector3.Dot(eye, ex), v0 = Vector3.Dot(eye, ey);
            Shader.SetGlobalVector(camId, eye);
            Shader.SetGlobalVector(exId, new Vector4(ex.x, ex.y, ex.z, 0));
            Shader.SetGlobalVector(eyId, new Vector4(ey.x, ey.y, ey.z, 0));
            Shader.SetGlobalVector(ezId, new Vector4(s.x, s.y, s.z, 0));
            // Negative far-shadow settings are clamped to 0.
            Shader.SetGlobalFloat(farId, Mathf.Max(SmokeTuning.NewTrailFarShadow, 0.0f));
            if (cb == null) cb = new CommandBuffer { name = "RaymarchedPlumeTrails shadow maps" };
            cb.Clear();
            for (int i = 0; i < Cascades; i++)
            {
                float pitch = 2.0f * Half[i] / Res;
                // snap, so the field does not swim as the camera moves.
                float cu = Mathf.Floor(u0 / pitch + 0.5f) * pitch, cv = Mathf.Floor(v0 / pitch + 0.5f) * pitch;
                // Holds the snapped centre as an offset from the camera, plus the half-extent and
                // resolution, for both the draw and later sampling.
                Vector4 cur = new Vector4(cu - u0, cv - v0, Half[i], Res);
                Shader.SetGlobalVector(centreIds[i], cur);
                Shader.SetGlobalTexture(mapIds[i], maps[i]);
                cb.SetRenderTarget(maps[i]);
                cb.ClearRenderTarget(false, true, Color.clear);
                cb.SetGlobalVector(curId, cur);
                // Six vertices per instance form one quad, drawn once per trail segment (count
                // instances).
                cb.DrawProcedural(Matrix4x4.identity, mat, MapPass, MeshTopology.Triangles, 6, count, block);
            }
            Graphics.ExecuteCommandBuffer(cb);
            if (!logged)
            {
                logged = true;
                Debug.Log(string.Format("[PlumeTrails] shadow maps: {0} cascades of {1}x{1}, half extents {2:F0}/{3:F0}/{4:F0} m, {5} segments",
                    Cascades, Res, Half[0], Half[1], Half[2], count));
            }
            return true;
        }

        /// <summary>
        /// Clears the failure flag so the next build tries again.
        /// </summary>
        public static void Retry() { failed = false; logged = false; }

        /// <summary>
        /// Turns the maps off for the shader and frees every texture and the command buffer; the
        /// fields are nulled, so a later Build starts over.
        /// </summary>
        public static void Release()
        {
            Shader.SetGlobalFloat(onId, 0.0f);
            for (int i = 0; i < Cascades; i++)
            {
                if (maps[i] == null) continue;
                maps[i].Release();
                UnityEngine.Object.Destroy(maps[i]);
                maps[i] = null;
            }
            if (cb != null) { cb.Release(); cb = null; }
        }
    }
}
