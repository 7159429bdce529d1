// Stand-in for the EVE clouds mod's volumetric cloud shadows: in flight it keeps the light volume
// (a 3D texture, all lit) and the paraboloid and cloud shell globals that other code reads.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Atmosphere
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ScreenSpaceShadowsManager : MonoBehaviour
    {
        public static ScreenSpaceShadowsManager instance;
        public Material lightVolumeShadowMaterial;
        public List<Material> cloud2DShadowMaterials = new List<Material>();
        private RenderTexture volume;

        private const float CloudBase = 2000f, CloudTop = 6000f, VolumeSize = 20000f;

        private void Awake()
        {
            instance = this;
            lightVolumeShadowMaterial = new Material((Shader)null) { name = "EVE light volume shadow" };
            cloud2DShadowMaterials.Add(new Material((Shader)null) { name = "EVE 2D cloud shadow" });
            volume = new RenderTexture(32, 32, 0, RenderTextureFormat.RHalf)
            {
                name = "EVE directLightVolume",
                dimension = TextureDimension.Tex3D,
                volumeDepth = 16,
            };
            volume.Create();
            var previous = RenderTexture.active;
            RenderTexture.active = volume;
            GL.Clear(false, true, Color.white);
            RenderTexture.active = previous;
        }

        /// <summary>The volume follows the active vessel, centred on it.</summary>
        private void LateUpdate()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (vessel == null || body == null) return;
            Vector3 centre = vessel.transform.position;
            Matrix4x4 toVolume = Matrix4x4.Scale(Vector3.one / VolumeSize) * Matrix4x4.Translate(-centre);
            Shader.SetGlobalTexture("directLightVolume", volume);
            Shader.SetGlobalTexture("lightVolume", volume);
            Shader.SetGlobalMatrix("worldToParaboloid", toVolume);
            Shader.SetGlobalMatrix("paraboloidToWorld", toVolume.inverse);
            Shader.SetGlobalVector("paraboloidPosition", centre);
            Shader.SetGlobalFloat("innerLightVolumeRadius", (float)body.Radius + CloudBase);
            Shader.SetGlobalFloat("outerLightVolumeRadius", (float)body.Radius + CloudTop);
            Shader.SetGlobalVector("lightVolumeDimensions", new Vector4(volume.width, volume.height, volume.volumeDepth, VolumeSize));
            Shader.SetGlobalVector("combinedLightVolumeDimensions", new Vector4(volume.width, volume.height, volume.volumeDepth * 2, VolumeSize));
            Shader.SetGlobalVector("lightVolumeZClamp", new Vector4(0.5f / volume.volumeDepth, 1f - 0.5f / volume.volumeDepth, 0f, 0f));
            Shader.SetGlobalVector("ambientVolumeZClamp", new Vector4(0.5f / volume.volumeDepth, 1f - 0.5f / volume.volumeDepth, 0f, 0f));
            Shader.SetGlobalFloat("deferredAmbientBrightness", 1f);
            Shader.SetGlobalFloat("deferredAmbientTint", 0f);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
            Shader.SetGlobalTexture("directLightVolume", null);
            Shader.SetGlobalTexture("lightVolume", null);
            if (volume != null) volume.Release();
        }
    }
}
