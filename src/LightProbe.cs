/*
 * Measures light along a vertical column above the active vessel, at the camera and at trail
 * nodes, and on a 96×54 grid of screen samples, then writes everything to one CSV with a
 * screenshot and a raw copy of the directLightVolume texture. Request sets a static flag.
 * LateUpdate then runs Begin, which checks what it needs, writes the scene rows, measures the
 * points straight away and adds a LightProbeHook to the camera. The hook's BeforeCamera attaches a
 * command buffer to the sun for one frame and AfterCamera detaches it. A later LateUpdate calls
 * Finish, which reads the grid, writes the file and calls CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Measures the light at points around the active vessel and on a grid
    /// of screen samples, and writes the results as a CSV, next to a
    /// screenshot and EVE's raw light volume, into the subfolder
    /// "light_probe" beside the settings file.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class LightProbe : MonoBehaviour
    {
        /// <summary>
        /// Index of the measuring shader pass: Begin gives up when the shader has 4 passes or
        /// fewer, since pass 4 would not exist.
        /// </summary>
        private const int Pass = 4;
        /// <summary>
        /// One result texture per mode: 0 holds optical depths and cover, 1 the shell height, smoke
        /// light and shadow values, 2 the altitude and distance (and u, v on the grid), 3 the world
        /// position.
        /// </summary>
        private const int Modes = 4;
        /// <summary>
        /// Width of the point target and length of the shader's point array; 1 ground point, 17
        /// column points and the camera take 19, so at most 45 trail nodes could follow.
        /// </summary>
        private const int MaxPoints = 64;
        /// <summary>
        /// 96 × 54 = 5184 screen samples, drawn as one texel each.
        /// </summary>
        private const int GridW = 96;
        private const int GridH = 54;
        private const int TrailSamples = 40;
        // Frames waited for the grid to be drawn before the results are read anyway.
        private const int WaitFrames = 30;
        // Altitudes (metres above the sea level) of the measured column.
        private static readonly float[] ColumnAltitudes = new float[]
        {
            100, 250, 500, 750, 1000, 1500, 2000, 2500, 3000, 4000,
            5000, 6000, 8000, 10000, 12000, 15000, 20000
        };

        /// <summary>
        /// Static so that Request works without an instance; it is cleared only when LateUpdate
        /// starts a run, so a request made during a run waits for the next one.
        /// </summary>
        private static bool requested;

        private readonly RenderTexture[] grid = new RenderTexture[Modes];
        private Material material;
        private Mesh quad;
        /// <summary>
        /// Kept between runs and created lazily in BeforeCamera; CleanUp does not clear them.
        /// </summary>
        private readonly MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[Modes];
        /// <summary>
        /// Draws the grid and the shadow pass; BeforeCamera attaches it to the sun and AfterCamera
        /// removes it.
        /// </summary>
        private CommandBuffer cb;
        private Camera probeCamera;
        private Light sun;
        private LightProbeHook hook;
        /// <summary>
        /// Target for the cloud mod's shadow material drawn on its own; it is cleared to white, so
        /// a missing material leaves 1 in every texel.
        /// </summary>
        private RenderTexture eveAlone;
        private Material eveAloneMaterial;
        /// <summary>
        /// True only while cb is attached to the sun.
        /// </summary>
        private bool attached;
        /// <summary>
        /// Set by AfterCamera once the frame with the attached buffer has rendered.
        /// </summary>
        private bool rendered;
        /// <summary>
        /// True from the end of Begin until CleanUp; while set, no new request is started.
        /// </summary>
        private bool running;
        private int startFrame;
        /// <summary>
        /// Path without extension, shared by the .png, the .csv and the _volume .raw file.
        /// </summary>
        private string stem;
        /// <summary>
        /// The whole CSV is built here and written only once, in Finish.
        /// </summary>
        private StringBuilder file;

        /// <summary>Asks for a measurement on the next frame.</summary>
        public static void Request()
        {
            requested = true;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, so numbers never add commas to the CSV;
        /// G7 gives 7 significant digits, e.g. 1234.5678 becomes "1234.568".
        /// </summary>
        private static string F(double v)
        {
            return v.ToString("G7", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Three comma-separated fields; alpha is left out.
        /// </summary>
        private static string F(Color c)
        {
            return F(c.r) + "," + F(c.g) + "," + F(c.b);
        }

        /// <summary>
        /// A value may hold commas of its own, so meta rows have a varying number of fields.
        /// </summary>
        private void Meta(string key, string value)
        {
            file.Append("meta,").Append(key).Append(',').Append(value).Append('\n');
        }

        private static void Say(string text)
        {
            Debug.Log("[PlumeTrails] light probe: " + text);
            ScreenMessages.PostScreenMessage("Plume Trails: light measurement: " + text, 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Drives the whole run, one step per frame, and allows only one run at a time.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                if (running)
                {
                    // With no rendered frame, it gives up after 30 frames: a run started at frame
                    // 100 finishes by frame 131 at the latest, with the grid still at -2.
                    if (rendered || Time.frameCount > startFrame + WaitFrames)
                    {
                        Finish();
                    }
                }
                else if (requested)
                {
                    requested = false;
                    Begin();
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[PlumeTrails] light probe: " + e);
                Say("FAILED (see the log)");
                CleanUp();
            }
        }

        /// <summary>
        /// Each check that fails posts a message and returns; checks made after the material exists
        /// call CleanUp first so that it is destroyed.
        /// </summary>
        private void Begin()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || CapsuleTrail.TrailShader == null)
            {
                Say("not available (no vessel or the shaders are not loaded)");
                return;
            }
            if (Shader.GetGlobalTexture("directLightVolume") == null)
            {
                Say("EVE's light volume is not there (no volumetric clouds here)");
                return;
            }
            material = new Material(CapsuleTrail.TrailShader);
            // passCount <= Pass means there is no pass at index 4.
            if (material.passCount <= Pass)
            {
                Say("the bundle is older than the DLL: no measurement pass");
                CleanUp();
                return;
            }

            probeCamera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            sun = Sun.Instance != null ? Sun.Instance.GetComponent<Light>() : null;
            if (probeCamera == null || sun == null)
            {
                Say("no camera or no sun light");
                CleanUp();
                return;
            }
            CelestialBody body = vessel.mainBody;
            Vector3 planetCentre = body.position;
            // A directional light shines along its forward axis, so the negated axis points
            // towards the sun.
            Vector3 toSun = -sun.transform.forward;
            Vector3 cameraPosition = probeCamera.transform.position;

            material.SetVector("_TrEve", new Vector4(1, planetCentre.x, planetCentre.y, planetCentre.z));
            int variant = SmokeTuning.NewTrailEveMapVariant;
            // The low four bits of the variant go one per component: variant 5 (binary 0101) gives
            // (1, 0, 1, 0).
            material.SetVector("_TrEveMap", new Vector4(variant & 1, (variant >> 1) & 1, (variant >> 2) & 1, (variant >> 3) & 1));
            // The w component carries the planet radius.
            material.SetVector("_TrProbeSun", new Vector4(toSun.x, toSun.y, toSun.z, (float)body.Radius));
            material.SetVector("_TrProbeCam", cameraPosition);

            string folder = Path.Combine(Path.GetDirectoryName(SmokeTuningConfig.FilePath), "light_probe");
            Directory.CreateDirectory(folder);
            // The stem holds month, day and time to the second, so two runs in the same second
            // write to the same files.
            stem = Path.Combine(folder, "light_" + DateTime.Now.ToString("MMdd_HHmmss", CultureInfo.InvariantCulture));
            // Starts with room for 1 MiB of text, since the grid rows alone can run to several
            // thousand lines.
            file = new StringBuilder(1 << 20);
            WriteScene(vessel, body, toSun, cameraPosition, variant);
            Meta("planetCentre", F(planetCentre.x) + "," + F(planetCentre.y) + "," + F(planetCentre.z));
            Meta("toSun", F(toSun.x) + "," + F(toSun.y) + "," + F(toSun.z));
            Matrix4x4 w2p = Shader.GetGlobalMatrix("worldToParaboloid");
            StringBuilder rows = new StringBuilder();
            // Row-major: i / 4 is the row and i % 4 the column, so i = 5 is element [1,1]; "R"
            // keeps the floats exact.
            for (int i = 0; i < 16; i++)
            {
                rows.Append(i > 0 ? "," : "").Append(w2p[i / 4, i % 4].ToString("R", CultureInfo.InvariantCulture));
            }
            Meta("worldToParaboloidRows", rows.ToString());
            // The volume is read back asynchronously, so its file appears some frames later.
            SaveVolume();

            // The points are drawn and read right away; only the grid needs a camera frame,
            // because it depends on the camera's view.
            MeasurePoints(vessel, body, cameraPosition);
            eveAlone = NewTarget(GridW, GridH);
            for (int mode = 0; mode < Modes; mode++)
            {
                grid[mode] = NewTarget(GridW, GridH);
                // Cleared to -2, so that a sample that is not drawn counts as empty.
                RenderTexture saved = RenderTexture.active;
                RenderTexture.active = grid[mode];
                GL.Clear(false, true, new Color(-2f, -2f, -2f, -2f));
                // Restoring the previous target keeps later rendering from going into the grid.
                RenderTexture.active = saved;
            }
            quad = new Mesh();
            quad.vertices = new Vector3[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) };
            // Two triangles over the unit square (0,0)–(1,1).
            quad.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            quad.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            cb = new CommandBuffer { name = "RaymarchedPlumeTrails light measurement" };
            rendered = false;
            running = true;
            startFrame = Time.frameCount;
            // The hook receives the camera's pre-cull and post-render calls and passes them to
            // BeforeCamera and AfterCamera.
            hook = probeCamera.gameObject.AddComponent<LightProbeHook>();
            hook.owner = this;
            // Unity writes the screenshot at the end of the frame.
            ScreenCapture.CaptureScreenshot(stem + ".png");
        }

        /// <summary>
        /// Float texels keep negative values such as the -2 marker, and point filtering keeps each
        /// sample apart; there is no depth buffer.
        /// </summary>
        private static RenderTexture NewTarget(int w, int h)
        {
            RenderTexture rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            rt.filterMode = FilterMode.Point;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// ReadPixels copies from the active target, so the active target is switched and then
        /// restored; GetPixels gives rows bottom to top, and texel (x, y) lands at index y * width
        /// + x.
        /// </summary>
        private static Color[] Read(RenderTexture rt)
        {
            RenderTexture saved = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D readback = new Texture2D(rt.width, rt.height, TextureFormat.RGBAFloat, false, true);
            readback.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
            readback.Apply(false);
            RenderTexture.active = saved;
            Color[] pixels = readback.GetPixels();
            Destroy(readback);
            return pixels;
        }

        private void WriteScene(Vessel vessel, CelestialBody body, Vector3 toSun, Vector3 cameraPosition, int variant)
        {
            // The local vertical at the vessel, pointing from the planet centre.
            Vector3 up = ((Vector3)vessel.GetWorldPos3D() - (Vector3)body.position).normalized;
            Meta("body", body.bodyName + ",radius," + F(body.Radius));
            Meta("vessel", "altitude," + F(vessel.altitude) + ",terrain," + F(vessel.terrainAltitude));
            Meta("camera", "altitude," + F(body.GetAltitude(cameraPosition)) + ",name," + probeCamera.name + ",path," + probeCamera.actualRenderingPath + ",hdr," + probeCamera.allowHDR);
            // Elevation = asin(up · toSun) in degrees, e.g. a dot of 0.5 gives 30; the clamp keeps
            // rounding from pushing asin out of range.
            Meta("sunElevationDeg", F(Math.Asin(Mathf.Clamp(Vector3.Dot(up, toSun), -1f, 1f)) * 180 / Math.PI));
            Meta("colorSpace", QualitySettings.activeColorSpace.ToString());
            Meta("sunLight", sun.name + ",color," + F(sun.color) + ",intensity," + F(sun.intensity) + ",shadows," + sun.shadows);
            // Every enabled directional light is listed, the sun included.
            foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (light.type == LightType.Directional && light.isActiveAndEnabled)
                {
                    Meta("directional", light.name + ",color," + F(light.color) + ",intensity," + F(light.intensity) + ",mask," + light.cullingMask);
                }
            }
            Meta("ambientMode", RenderSettings.ambientMode + ",intensity," + F(RenderSettings.ambientIntensity));
            Meta("ambientLight", F(RenderSettings.ambientLight));
            Meta("ambientSkyEquatorGround", F(RenderSettings.ambientSkyColor) + "," + F(RenderSettings.ambientEquatorColor) + "," + F(RenderSettings.ambientGroundColor));
            // The sun direction flattened onto the horizon; with the sun straight overhead the
            // projection is zero, and normalized then gives the zero vector.
            Vector3 horizontal = Vector3.ProjectOnPlane(toSun, up).normalized;
            Vector3[] sample = new Vector3[] { up, -up, horizontal, -horizontal };
            Color[] diffuse = new Color[4];
            // Samples the ambient probe straight up, straight down, towards the sun's azimuth and
            // away from it, in that order.
            RenderSettings.ambientProbe.Evaluate(sample, diffuse);
            Meta("ambientProbeUpDownSunAway", F(diffuse[0]) + "," + F(diffuse[1]) + "," + F(diffuse[2]) + "," + F(diffuse[3]));
            Meta("deferredAmbient", "brightness," + F(Shader.GetGlobalFloat("deferredAmbientBrightness")) + ",tint," + F(Shader.GetGlobalFloat("deferredAmbientTint")));
            Color sunTint;
            Color skyTint;
            Color groundTint;
            CapsuleTrail.Instance.LightColours(out sunTint, out skyTint, out groundTint);
            Meta("trailColoursSunSkyGround", F(sunTint) + "," + F(skyTint) + "," + F(groundTint));
            Meta("trailSettings", "physical," + SmokeTuning.NewTrailPhysicalLight + ",sunBright," + F(SmokeTuning.NewTrailSunBright) + ",skyBright," + F(SmokeTuning.NewTrailSkyBright) + ",cloudShadow," + SmokeTuning.NewTrailCloudShadow + ",cloudStrength," + F(SmokeTuning.NewTrailCloudShadowStrength) + ",variant," + variant);

            float planetRadius = (float)body.Radius;
            // The shell radii are turned into heights above sea level by subtracting the planet
            // radius.
            Meta("eveShellAltitudes", "base," + F(Shader.GetGlobalFloat("innerLightVolumeRadius") - planetRadius) + ",top," + F(Shader.GetGlobalFloat("outerLightVolumeRadius") - planetRadius));
            Vector4 origin = Shader.GetGlobalVector("paraboloidPosition");
            Meta("eveVolumeOriginAltitude", F(((Vector3)origin - (Vector3)body.position).magnitude - planetRadius));
            Vector4 size = Shader.GetGlobalVector("lightVolumeDimensions");
            Vector4 zDirect = Shader.GetGlobalVector("lightVolumeZClamp");
            Vector4 zAmbient = Shader.GetGlobalVector("ambientVolumeZClamp");
            Meta("eveVolume", "size," + F(size.x) + "," + F(size.y) + "," + F(size.z) + ",directZ," + F(zDirect.x) + "," + F(zDirect.y) + ",ambientZ," + F(zAmbient.x) + "," + F(zAmbient.y));
        }

        /// <summary>
        /// Builds the list of points, then draws the measuring pass once per mode into a 64×1
        /// target, one texel per point. It reads each target back, writes one CSV row per point and
        /// logs a summary of the column.
        /// </summary>
        private void MeasurePoints(Vessel vessel, CelestialBody body, Vector3 cameraPosition)
        {
            List<Vector4> points = new List<Vector4>(MaxPoints);
            List<string> labels = new List<string>(MaxPoints);

            Vector3 planetCentre = body.position;
            Vector3 up = ((Vector3)vessel.GetWorldPos3D() - planetCentre).normalized;
            // The ground point is 5 m above the terrain, or 5 m above sea level where the terrain
            // lies below it: a terrain height of -300 m gives 5 m.
            points.Add(planetCentre + up * (float)(body.Radius + System.Math.Max(vessel.terrainAltitude, 0) + 5));
            labels.Add("column,ground");
            foreach (float altitude in ColumnAltitudes)
            {
                // All column points lie on the same vertical as the vessel.
                points.Add(planetCentre + up * (float)(body.Radius + altitude));
                labels.Add("column," + F(altitude));
            }
            points.Add(cameraPosition);
            labels.Add("camera,0");

            Vector3[] nodes = new Vector3[TrailSamples];
            float[] ages = new float[TrailSamples];
            // SampleNodes fills the arrays and returns how many entries are valid; the loop also
            // stops once 64 points are listed.
            int count = CapsuleTrail.Instance.SampleNodes(body, nodes, ages);
            for (int i = 0; i < count && points.Count < MaxPoints; i++)
            {
                points.Add(nodes[i]);
                labels.Add("trail," + "age " + F(ages[i]));
            }

            // The array always has 64 entries, padded with zeros; the padding is measured too, but
            // only the first points.Count results are written.
            Vector4[] clipped = new Vector4[MaxPoints];
            points.CopyTo(clipped);
            material.SetVectorArray("_TrProbePoints", clipped);
            material.SetVector("_TrProbeSize", new Vector4(MaxPoints, 1, 0, 0));
            // 0 selects the point list rather than the screen grid.
            material.SetFloat("_TrProbeGrid", 0f);

            Color[][] results = new Color[Modes][];
            for (int mode = 0; mode < Modes; mode++)
            {
                RenderTexture rt = NewTarget(MaxPoints, 1);
                material.SetFloat("_TrProbeMode", mode);
                // With a null source, Blit only runs pass 4 of the material over the whole target.
                Graphics.Blit(null, rt, material, Pass);
                results[mode] = Read(rt);
                rt.Release();
                Destroy(rt);
            }

            file.Append("columns,point,kind,label,altitude,distance,odDirect,odAmbientSame,odAmbientUp,cover,shellHeight,smokeCloudLight,x,y,z\n");
            StringBuilder summary = new StringBuilder("column (altitude: direct / ambient above / light on the smoke):");
            for (int i = 0; i < points.Count; i++)
            {
                Color direct = results[0][i];
                Color ambient = results[1][i];
                Color place = results[2][i];
                // Kind and label come from the label string; altitude and distance come from mode
                // 2, the four optical-depth and cover values from mode 1's neighbour mode 0, shell
                // height and smoke light from mode 1, and x, y, z from mode 3.
                file.Append("point,").Append(labels[i]).Append(',').Append(F(place.a)).Append(',').Append(F(place.b)).Append(',').Append(F(direct.r)).Append(',').Append(F(direct.g)).Append(',').Append(F(direct.b)).Append(',').Append(F(direct.a)).Append(',').Append(F(ambient.b)).Append(',').Append(F(ambient.a)).Append(',').Append(Position(results[3][i])).Append('\n');
                // The summary shows altitude, odDirect, odAmbientUp and smokeCloudLight for column
                // points only.
                if (labels[i].StartsWith("column"))
                {
                    summary.Append(" | ").Append(place.a.ToString("F0")).Append(" m: ").Append(direct.r.ToString("F4")).Append(" / ").Append(direct.b.ToString("F4")).Append(" / ").Append(ambient.a.ToString("F2"));
                }
            }
            Debug.Log("[PlumeTrails] light probe: " + summary);
        }

        private static string Position(Color place)
        {
            return F(place.r) + "," + F(place.g) + "," + F(place.b);
        }

        // EVE's own shadow pass over the volume, by EVE's own material.
        private void AddEveAlone()
        {
            cb.SetRenderTarget(eveAlone);
            cb.ClearRenderTarget(false, true, Color.white);
            string state = "not found";
            try
            {
                foreach (AssemblyLoader.LoadedAssembly assembly in AssemblyLoader.loadedAssemblies)
                {
                    Type type = assembly.assembly.GetType("Atmosphere.ScreenSpaceShadowsManager");
                    if (type == null)
                    {
                        continue;
                    }
                    object manager = type.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(null);
                    Material shadowMaterial = manager == null ? null : type.GetField("lightVolumeShadowMaterial", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(manager) as Material;
                    System.Collections.ICollection clouds = manager == null ? null : type.GetField("cloud2DShadowMaterials", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(manager) as System.Collections.ICollection;
                    if (shadowMaterial == null)
                    {
                        break;
                    }
                    if (eveAloneMaterial != null)
                    {
                        // Drops the copy left from an earlier call before making a new one.
                        Destroy(eveAloneMaterial);
                    }
                    eveAloneMaterial = new Material(shadowMaterial);
                    // Drawn without blending in the 2D cloud shadow layers.
                    eveAloneMaterial.SetInt("BlendBetween2DShadowsAndLightVolume", 0);
                    cb.Blit(null, eveAlone, eveAloneMaterial);
                    // -1 stands for a cloud shadow list that could not be read.
                    state = "drawn,2D cloud shadow layers," + (clouds == null ? -1 : clouds.Count);
                    break;
                }
            }
            catch (Exception e)
            {
                state = "failed: " + e.Message.Replace(',', ';');
            }
            Meta("eveVolumeShadowAlone", state);
        }

        // EVE's own light volume, written raw as it was during the frame.
        private void SaveVolume()
        {
            RenderTexture volume = Shader.GetGlobalTexture("directLightVolume") as RenderTexture;
            if (volume == null)
            {
                Meta("volumeFile", "none");
                return;
            }
            // The callback uses only this captured path, so it can still write after CleanUp has
            // run.
            string path = stem + "_volume_" + volume.width + "x" + volume.height + "x" + volume.volumeDepth + "_" + volume.format + ".raw";
            Meta("volumeFile", Path.GetFileName(path));
            AsyncGPUReadback.Request(volume, 0, 0, volume.width, 0, volume.height, 0, volume.volumeDepth, (AsyncGPUReadbackRequest request) =>
            {
                try
                {
                    if (request.hasError)
                    {
                        Debug.LogWarning("[PlumeTrails] light probe: the volume could not be read back");
                        return;
                    }
                    using (FileStream stream = new FileStream(path, FileMode.Create))
                    {
                        for (int i = 0; i < request.layerCount; i++)
                        {
                            byte[] layer = request.GetData<byte>(i).ToArray();
                            stream.Write(layer, 0, layer.Length);
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[PlumeTrails] light probe: the volume was not written: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Runs before the probe camera culls, and acts at most once per run.
        /// </summary>
        internal void BeforeCamera(Camera camera)
        {
            if (!running || attached || rendered || camera != probeCamera)
            {
                return;
            }
            // Inverse of the GPU view-projection for a render texture; it maps clip-space
            // positions back to world space for the grid samples.
            Matrix4x4 inverse = (GL.GetGPUProjectionMatrix(camera.projectionMatrix, true) * camera.worldToCameraMatrix).inverse;
            cb.Clear();
            for (int mode = 0; mode < Modes; mode++)
            {
                if (blocks[mode] == null)
                {
                    blocks[mode] = new MaterialPropertyBlock();
                }
                blocks[mode].SetFloat("_TrProbeMode", mode);
                blocks[mode].SetFloat("_TrProbeGrid", 1f);
                blocks[mode].SetVector("_TrProbeSize", new Vector4(GridW, GridH, 0, 0));
                blocks[mode].SetMatrix("_TrProbeInvVP", inverse);
                cb.SetRenderTarget(grid[mode]);
                // Each mode draws the quad with its own property block into its own grid target.
                cb.DrawMesh(quad, Matrix4x4.identity, material, 0, Pass, blocks[mode]);
            }
            AddEveAlone();
            // Unity runs buffers at AfterScreenspaceMask only when this light builds screen-space
            // shadows, so with shadows off the grid stays at -2.
            sun.AddCommandBuffer(LightEvent.AfterScreenspaceMask, cb);
            attached = true;
            StringBuilder buffers = new StringBuilder();
            // Records every buffer attached at that event, this one included.
            foreach (CommandBuffer buffer in sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask))
            {
                buffers.Append('[').Append(buffer.name.Replace(',', ';')).Append(']');
            }
            Meta("sunShadowMaskBuffers", buffers.ToString());
        }

        /// <summary>
        /// Detaches the buffer right after the camera has rendered, so it runs for a single frame;
        /// the next LateUpdate then calls Finish.
        /// </summary>
        internal void AfterCamera(Camera camera)
        {
            if (!attached || camera != probeCamera)
            {
                return;
            }
            sun.RemoveCommandBuffer(LightEvent.AfterScreenspaceMask, cb);
            attached = false;
            rendered = true;
        }

        /// <summary>
        /// Reads the four grids and the shadow target, writes one row per sample that has ground,
        /// and posts a result based on how many samples were empty or skipped.
        /// </summary>
        private void Finish()
        {
            Color[][] results = new Color[Modes][];
            for (int mode = 0; mode < Modes; mode++)
            {
                results[mode] = Read(grid[mode]);
            }

            file.Append("columns,grid,index,u,v,altitude,distance,odDirect,odAmbientSame,odAmbientUp,cover,shellHeight,smokeCloudLight,eveShadow,eveShadowFlipped,x,y,z,eveVolumeAlone,eveVolumeAloneMirrored\n");
            Color[] alone = Read(eveAlone);
            int count = 0;
            int empty = 0;
            double minAltitude = double.MaxValue;
            double maxAltitude = double.MinValue;
            // The shadow range starts at (2, -2), so the first sample sets both ends.
            double minShadow = 2, maxShadow = -2;
            for (int i = 0; i < GridW * GridH; i++)
            {
                Color direct = results[0][i];
                Color rest = results[1][i];
                Color place = results[2][i];
                // -2 is the clear value from Begin, so the shader did not draw this sample.
                if (place.b == -2f)
                {
                    empty++;
                    continue;
                }
                // A negative distance is not a measurement taken on the ground.
                if (place.b < 0f)
                {
                    // Skipped samples are not counted as empty, so a view of only sky gives "no
                    // ground" rather than "no shadows".
                    continue;
                }
                count++;
                minAltitude = Math.Min(minAltitude, place.a);
                maxAltitude = Math.Max(maxAltitude, place.a);
                minShadow = Math.Min(minShadow, rest.r);
                maxShadow = Math.Max(maxShadow, rest.r);
                // The same column in the vertically mirrored row: i = 0 (row 0, column 0) maps to
                // row 53, index 53 × 96 = 5088.
                int mirrored = (GridH - 1 - i / GridW) * GridW + (i % GridW);
                file.Append("grid,").Append(i).Append(',').Append(F(place.r)).Append(',').Append(F(place.g)).Append(',').Append(F(place.a)).Append(',').Append(F(place.b)).Append(',').Append(F(direct.r)).Append(',').Append(F(direct.g)).Append(',').Append(F(direct.b)).Append(',').Append(F(direct.a)).Append(',').Append(F(rest.b)).Append(',').Append(F(rest.a)).Append(',').Append(F(rest.r)).Append(',').Append(F(rest.g)).Append(',').Append(Position(results[3][i])).Append(',').Append(F(alone[i].r)).Append(',').Append(F(alone[mirrored].r)).Append('\n');
            }
            File.WriteAllText(stem + ".csv", file.ToString());
            string result;
            // Every sample untouched means the buffer never ran.
            if (empty == GridW * GridH)
            {
                result = "saved, but WITHOUT the ground samples (the sun's shadow step did not run: are shadows on?)";
            }
            else if (count == 0)
            {
                result = "saved, but no ground on the screen: look down at the ground and measure again";
            }
            else
            {
                result = string.Format(CultureInfo.InvariantCulture, "saved, {0} ground samples (altitude {1:F0}..{2:F0} m, EVE shadow {3:F2}..{4:F2})", count, minAltitude, maxAltitude, minShadow, maxShadow);
            }
            Say(result);
            Debug.Log("[PlumeTrails] light probe: file " + stem + ".csv");
            CleanUp();
        }

        /// <summary>
        /// Can run at any stage of a run: each resource is checked before it is released, and the
        /// buffer is detached from the sun before it is released. requested, stem and the property
        /// blocks are left as they are.
        /// </summary>
        private void CleanUp()
        {
            if (hook != null)
            {
                Destroy(hook);
                hook = null;
            }
            if (attached && sun != null && cb != null)
            {
                sun.RemoveCommandBuffer(LightEvent.AfterScreenspaceMask, cb);
            }
            // Resetting the flags makes LateUpdate idle until the next request.
            attached = rendered = running = false;
            if (cb != null)
            {
                cb.Release();
                cb = null;
            }
            for (int mode = 0; mode < Modes; mode++)
            {
                if (grid[mode] != null)
                {
                    grid[mode].Release();
                    Destroy(grid[mode]);
                    grid[mode] = null;
                }
            }
            if (quad != null)
            {
                Destroy(quad);
                quad = null;
            }
            if (material != null)
            {
                Destroy(material);
                material = null;
            }
            if (eveAlone != null)
            {
                eveAlone.Release();
                Destroy(eveAlone);
                eveAlone = null;
            }
            if (eveAloneMaterial != null)
            {
                Destroy(eveAloneMaterial);
                eveAloneMaterial = null;
            }
            file = null;
        }

        /// <summary>
        /// Releases GPU resources and detaches the buffer if the object goes away mid-run.
        /// </summary>
        private void OnDestroy()
        {
            CleanUp();
        }
    }

    /// <summary>
    /// Sits on the probe camera's object; Unity calls OnPreCull and OnPostRender for that camera,
    /// and both are passed on to owner along with the camera.
    /// </summary>
    internal class LightProbeHook : MonoBehaviour
    {
        /// <summary>
        /// Set by Begin right after AddComponent; while it is null, both callbacks do nothing.
        /// </summary>
        internal LightProbe owner;

        private void OnPreCull()
        {
            if (owner != null)
            {
                owner.BeforeCamera(GetComponent<Camera>());
            }
        }

        private void OnPostRender()
        {
            if (owner != null)
            {
                owner.AfterCamera(GetComponent<Camera>());
            }
        }
    }
}
