// Stand-in for the Waterfall mod's engine effect module: a flame (a renderer along the nozzle's
// exhaust, tinted by _StartTint/_EndTint) and its light, shown while the engine fires.
using System.Collections.Generic;
using UnityEngine;

namespace Waterfall
{
    public class WaterfallEffect
    {
        public List<Renderer> effectRenderers = new List<Renderer>();
        public List<Light> effectLights = new List<Light>();
    }

    public class ModuleWaterfallFX : PartModule
    {
        public string engineID = "";
        public float flameLength = 12f;
        public float flameWidth = 1.5f;
        public Color startTint = new Color(1f, 0.55f, 0.2f, 1f);
        public Color endTint = new Color(0.5f, 0.2f, 0.6f, 1f);
        public Color lightColor = new Color(1f, 0.6f, 0.3f, 1f);
        public List<WaterfallEffect> allFX = new List<WaterfallEffect>();

        /// <summary>Builds one flame per nozzle of the engine this module belongs to.</summary>
        private void Start()
        {
            var effect = new WaterfallEffect();
            allFX.Add(effect);
            foreach (ModuleEngines engine in part.FindModulesImplementing<ModuleEngines>())
            {
                if (engineID.Length > 0 && engine.engineID != engineID) continue;
                foreach (Transform nozzle in engine.thrustTransforms)
                {
                    var flame = new GameObject("waterfall flame");
                    flame.transform.SetParent(nozzle, false);
                    flame.transform.localPosition = new Vector3(0f, 0f, flameLength * 0.5f);
                    flame.transform.localScale = new Vector3(flameWidth, flameWidth, flameLength);
                    flame.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
                    var renderer = flame.AddComponent<MeshRenderer>();
                    renderer.material = new Material((Shader)null);
                    renderer.material.SetColor("_StartTint", startTint);
                    renderer.material.SetColor("_EndTint", endTint);
                    effect.effectRenderers.Add(renderer);
                    var light = flame.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = lightColor;
                    light.range = flameLength * 2f;
                    effect.effectLights.Add(light);
                }
            }
        }

        /// <summary>The flame shows while an engine of the part fires, unless something hid it.</summary>
        private void Update()
        {
            bool firing = false;
            foreach (ModuleEngines engine in part.FindModulesImplementing<ModuleEngines>())
                firing |= engine.EngineIgnited && !engine.flameout && engine.finalThrust > 0f;
            // Lights here switch only between intensity 2 and 0 from one firing flag for all
            // engines of the part, whereas Waterfall can drive light and material values through
            // controllers such as throttle.
            foreach (WaterfallEffect effect in allFX)
                foreach (Light light in effect.effectLights)
                    if (light != null) light.intensity = firing ? 2f : 0f;
        }
    }
}
