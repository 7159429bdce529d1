/*
 * Shows a full-screen cloud-shadow calibration decal in flight and can dump diagnostic data. Each
 * LateUpdate either advances a pending dump, with the decal removed, or, while
 * SmokeTuning.EveCalibOverlay is on, keeps a command buffer on the main camera. That buffer draws
 * pass 2 of the trail shader over a quad that is never culled, and each frame the method refreshes
 * the planet centre, map variant bits and radius it uses. A dump is started by setting DumpFrames
 * from outside. DumpStep writes a screenshot and a text report, then reads the light volume back
 * from the GPU and writes it in a callback, reporting progress through DumpStatus.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Cloud-shadow calibration overlay: draws the trail shader's calibration pass
    /// as a full-screen decal on the main camera while the calibration setting is on.
    /// It can also dump data under `PluginData/eve_dump/`:
    ///   shot.png      -- a screenshot
    ///   info.txt      -- body, vessel, camera and light-volume parameters
    ///   volume_*.raw  -- the raw contents of the direct light volume texture
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class EveCalibOverlay : MonoBehaviour
    {
        /// <summary>
        /// Created lazily from CapsuleTrail.TrailShader and kept for the component's lifetime.
        /// </summary>
        Material mat;
        Mesh quad;
        /// <summary>
        /// The attached buffer and the camera it was added to; Remove needs that camera because
        /// Camera.main may have changed since.
        /// </summary>
        CommandBuffer cb;
        Camera cbCam;

        /// <summary>When positive, counts down once per frame: the screenshot and
        /// info.txt are written at 2, the light volume is read back at 1.</summary>
        public static int DumpFrames = 0;

        /// <summary>
        /// Last progress or error message from a dump; the readback callback also writes it, after
        /// DumpStep has returned.
        /// </summary>
        public static string DumpStatus = "";

        /// <summary>
        /// PluginData/eve_dump under the parent of the directory that AssetLoader.AssemblyDirectory
        /// returns.
        /// </summary>
        static string DumpDir => Path.Combine(Path.GetDirectoryName(AssetLoader.AssemblyDirectory()), "PluginData/eve_dump");

        void DumpStep(Camera cam)
        {
            // Decrements before acting. Setting DumpFrames to 3 writes the screenshot on the first
            // frame, reads back on the second and does nothing on the third, which ends the dump;
            // a larger start value first spends frames doing nothing.
            DumpFrames--;
            try
            {
                // Called on every step; CreateDirectory does nothing when the directory already
                // exists.
                Directory.CreateDirectory(DumpDir);
                if (DumpFrames == 2)
                {
                    // The lit frame plus the camera and light-volume parameters.
                    ScreenCapture.CaptureScreenshot(Path.Combine(DumpDir, "shot.png"));
                    File.WriteAllText(Path.Combine(DumpDir, "info.txt"), Info(cam));
                }
                else if (DumpFrames == 1)
                {
                    // Read the light volume back asynchronously; the filename carries
                    // its dimensions and format.
                    Texture v = Shader.GetGlobalTexture("directLightVolume");
                    RenderTexture rt = v as RenderTexture;
                    // Only a RenderTexture is read back; anything else ends this step with a
                    // status naming what was found.
                    if (rt == null)
                    {
                        DumpStatus = "dump: no light volume (" + (v == null ? "null" : v.GetType().Name) + ")";
                        return;
                    }

                    // Depth is 1 for non-3D textures. A 128x64x32 ARGBHalf volume, for example, is
                    // written to volume_128x64x32_ARGBHalf.raw.
                    int w = rt.width, h = rt.height, d = rt.dimension == TextureDimension.Tex3D ? rt.volumeDepth : 1;
                    string file = Path.Combine(DumpDir, "volume_" + w + "x" + h + "x" + d + "_" + rt.format.ToString() + ".raw");
                    DumpStatus = "dump: reading " + w + "x" + h + "x" + d + " " + rt.format.ToString() + "...";

                    // Reads mip 0 over the full extent. The callback runs on a later frame after
                    // this method has returned, so its errors are caught separately and reach only
                    // DumpStatus.
                    AsyncGPUReadback.Request(rt, 0, 0, w, 0, h, 0, d, req =>
                    {
                        try
                        {
                            if (req.hasError) { DumpStatus = "dump: readback error"; return; }
                            // Layers are written back to back in index order with no header; the
                            // filename is the only record of the layout.
                            using (var fs = new FileStream(file, FileMode.Create))
                                for (int i = 0; i < req.layerCount; i++)
                                {
                                    var layer = req.GetData<byte>(i).ToArray();
                                    fs.Write(layer, 0, layer.Length);
                                }
                            DumpStatus = "dump: done (" + req.layerCount + " layers) -> " + DumpDir;
                        }
                        catch (Exception e) { DumpStatus = "dump: " + e.Message; }
                    });
                }
            }
            catch (Exception e) { DumpStatus = "dump: " + e.Message; Debug.LogException(e); }
        }

        /// <summary>
        /// The "R" round-trip format keeps full float precision in the report.
        /// </summary>
        static string V(Vector4 v) => v.x.ToString("R") + " " + v.y.ToString("R") + " " + v.z.ToString("R") + " " + v.w.ToString("R");
        static string V(Vector3 v) => v.x.ToString("R") + " " + v.y.ToString("R") + " " + v.z.ToString("R");
        /// <summary>
        /// The four matrix rows, separated by " | ".
        /// </summary>
        static string M(Matrix4x4 m) => V(m.GetRow(0)) + " | " + V(m.GetRow(1)) + " | " + V(m.GetRow(2)) + " | " + V(m.GetRow(3));

        /// <summary>
        /// Reads the active vessel without a null check; LateUpdate only calls DumpStep when one
        /// exists.
        /// </summary>
        static string Info(Camera cam)
        {
            var sb = new StringBuilder();
            Vessel ves = FlightGlobals.ActiveVessel;
            CelestialBody body = ves.mainBody;
            sb.AppendLine("body " + body.bodyName + " radius " + body.Radius.ToString("R"));
            sb.AppendLine("planetPos " + V((Vector3)body.position));
            sb.AppendLine("vesselPos " + V((Vector3)ves.GetWorldPos3D()) + " alt " + ves.altitude.ToString("R") + " terrainAlt " + ves.terrainAltitude.ToString("R") + " lat " + ves.latitude.ToString("R") + " lon " + ves.longitude.ToString("R"));
            // Direction from the body's centre to the sun, normalised when printed.
            Vector3 sun = (Vector3)(Planetarium.fetch.Sun.position - body.position);
            sb.AppendLine("sunDirFromPlanet " + V(sun.normalized));
            sb.AppendLine("smokeSunDir " + V(Shader.GetGlobalVector("_SmokeSunDir")));
            // Every camera is listed, and only the one passed in is printed with main True.
            foreach (Camera c in Camera.allCameras)
                sb.AppendLine("camera '" + c.name + "' depth " + c.depth + " main " + (c == cam) + " pos " + V(c.transform.position) + " fwd " + V(c.transform.forward) + " px " + c.pixelWidth + "x" + c.pixelHeight + " fov " + c.fieldOfView + " near " + c.nearClipPlane + " far " + c.farClipPlane + "\n   worldToCamera " + M(c.worldToCameraMatrix) + "\n   projection " + M(c.projectionMatrix));
            sb.AppendLine("screen " + Screen.width + "x" + Screen.height);

            sb.AppendLine("worldToParaboloid " + M(Shader.GetGlobalMatrix("worldToParaboloid")));
            sb.AppendLine("paraboloidToWorld " + M(Shader.GetGlobalMatrix("paraboloidToWorld")));
            sb.AppendLine("paraboloidPosition " + V(Shader.GetGlobalVector("paraboloidPosition")));
            sb.AppendLine("innerLightVolumeRadius " + Shader.GetGlobalFloat("innerLightVolumeRadius").ToString("R"));
            sb.AppendLine("outerLightVolumeRadius " + Shader.GetGlobalFloat("outerLightVolumeRadius").ToString("R"));
            sb.AppendLine("lightVolumeZClamp " + V(Shader.GetGlobalVector("lightVolumeZClamp")));
            sb.AppendLine("ambientVolumeZClamp " + V(Shader.GetGlobalVector("ambientVolumeZClamp")));
            sb.AppendLine("lightVolumeDimensions " + V(Shader.GetGlobalVector("lightVolumeDimensions")));
            sb.AppendLine("combinedLightVolumeDimensions " + V(Shader.GetGlobalVector("combinedLightVolumeDimensions")));
            Texture lv = Shader.GetGlobalTexture("directLightVolume");
            sb.AppendLine("directLightVolume " + (lv == null ? "null" : lv.name + " " + lv.GetType().Name + " " + lv.width + "x" + lv.height + " dim " + lv.dimension + (lv is RenderTexture ? " depth " + ((RenderTexture)lv).volumeDepth + " fmt " + ((RenderTexture)lv).format : "")));
            // True when the global lightVolume is the same texture object as directLightVolume.
            sb.AppendLine("lightVolume same " + (Shader.GetGlobalTexture("lightVolume") == lv));
            sb.AppendLine("variant " + SmokeTuning.NewTrailEveMapVariant);
            return sb.ToString();
        }

        void LateUpdate()
        {
            // Disabling the mod detaches the decal and also pauses any pending dump, because
            // DumpFrames is left unchanged.
            if (!ModSettings.Enabled) { Remove(); return; }
            if (DumpFrames > 0)
            {
                // Dumping owns the screen -- no decal.
                Remove();
                Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
                // Without an active vessel the dump is cancelled.
                if (FlightGlobals.ActiveVessel != null) DumpStep(cam); else DumpFrames = 0;
                return;
            }

            // The decal needs the calibration setting, a loaded trail shader, an active vessel and
            // a main camera; if any is missing, the buffer is taken off.
            bool on = SmokeTuning.EveCalibOverlay
                && CapsuleTrail.TrailShader != null && FlightGlobals.ActiveVessel != null;
            Camera main = Camera.main;
            if (!on || main == null) { Remove(); return; }

            if (mat == null) mat = new Material(CapsuleTrail.TrailShader);
            if (quad == null)
            {
                quad = new Mesh();
                // a unit quad with huge bounds so it is never culled
                quad.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) };
                // Two triangles covering the unit square.
                quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                quad.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            }

            // Rebuilt only when there is no buffer or the main camera has changed; Remove first
            // detaches the old buffer from the camera it was on.
            if (cb == null || cbCam != main)
            {
                Remove();
                cb = new CommandBuffer { name = "PlumeTrails EVE cloud shadow calibration" };
                main.AddCommandBuffer(CameraEvent.AfterEverything, cb);
                cbCam = main;
                // Submesh 0, shader pass 2. The draw is recorded once, and the material properties
                // set below each frame are read when the buffer runs.
                cb.DrawMesh(quad, Matrix4x4.identity, mat, 0, 2);
            }

            Vessel ves = FlightGlobals.ActiveVessel;
            Vector3 pc = ves.mainBody.position;
            // x is 1; y, z and w hold the world position of the vessel's main body centre.
            mat.SetVector("_TrEve", new Vector4(1f, pc.x, pc.y, pc.z));
            int eveMapVariant = SmokeTuning.NewTrailEveMapVariant;
            // Splits the low four bits of the variant into separate 0/1 components: variant 5
            // gives (1, 0, 1, 0).
            mat.SetVector("_TrEveMap", new Vector4(eveMapVariant & 1, (eveMapVariant >> 1) & 1, (eveMapVariant >> 2) & 1, (eveMapVariant >> 3) & 1));
            // Body radius plus terrain altitude, with negative terrain clamped to zero: radius
            // 600000 with terrainAltitude -200 gives 600000.
            mat.SetVector("_TrEveCalib", new Vector4(
                (float)(ves.mainBody.Radius + Math.Max(0.0, ves.terrainAltitude)), 1f, 0f, 0f));
        }

        void Remove()
        {
            // Detaches from the camera the buffer was added to; if that camera is gone, the buffer
            // is simply dropped.
            if (cb != null && cbCam != null) cbCam.RemoveCommandBuffer(CameraEvent.AfterEverything, cb);
            cb = null;
            cbCam = null;
        }

        /// <summary>
        /// Ensures no buffer stays on the camera after this component is destroyed.
        /// </summary>
        void OnDestroy() => Remove();
    }
}
