using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Real point lights at the engines that report one, so the rocket, the ground and the smoke
    /// share the flame's light. A light not reported for two physics steps (at least 0.08 s) is
    /// removed; with SmokeTuning.EngineLights off there are none.
    /// </summary>
    public static class EngineLights
    {
        class Lamp
        {
            public Light light;
            public float stamp;
        }

        /// <summary>
        /// Holds the lights as children and sweeps out the stale ones each frame; destroying it
        /// takes every light with it.
        /// </summary>
        class Keeper : MonoBehaviour
        {
            void LateUpdate()
            {
                Sweep();
            }

            void OnDestroy()
            {
                lamps.Clear();
                if (keeper == this)
                    keeper = null;
                // Also when only this component is destroyed, as a DLL reload does.
                if (gameObject != null)
                    Destroy(gameObject);
            }
        }

        static readonly Dictionary<int, Lamp> lamps = new Dictionary<int, Lamp>();
        static readonly List<int> dead = new List<int>();
        static readonly List<Lamp> nearest = new List<Lamp>(4);
        static readonly List<float> nearestScore = new List<float>(4);
        static Keeper keeper;

        static bool Wanted => SmokeTuning.EngineLights && ModSettings.Enabled;

        static bool Stale(Lamp lamp)
        {
            return lamp.light == null || Time.fixedTime - lamp.stamp > Mathf.Max(2f * Time.fixedDeltaTime, 0.08f);
        }

        /// <summary>Keeps the light of <paramref name="key"/> at this place with this colour, range and
        /// intensity until it is no longer reported.</summary>
        public static void Report(int key, Vector3 position, Color colour, float range, float intensity)
        {
            if (!Wanted)
            {
                Sweep();
                return;
            }
            if (keeper == null)
            {
                var holder = new GameObject("PlumeTrails.EngineLights");
                keeper = holder.AddComponent<Keeper>();
            }
            Lamp lamp;
            if (!lamps.TryGetValue(key, out lamp) || lamp.light == null)
            {
                var go = new GameObject("PlumeTrails.EngineLight " + key);
                go.transform.parent = keeper.transform;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                lamp = new Lamp { light = light };
                lamps[key] = lamp;
            }
            lamp.stamp = Time.fixedTime;
            lamp.light.transform.position = position;
            lamp.light.color = colour;
            lamp.light.range = Mathf.Max(range, 0f);
            lamp.light.intensity = Mathf.Max(intensity, 0f);
            lamp.light.enabled = intensity > 0f && range > 0f;
        }

        /// <summary>Removes the lights no longer reported, or all of them when the lights are off; then
        /// Waterfall's own lights shine again.</summary>
        public static void Sweep()
        {
            bool wanted = Wanted;
            if (!wanted)
                WaterfallBridge.RestoreLights();
            dead.Clear();
            foreach (var pair in lamps)
                if (!wanted || Stale(pair.Value))
                    dead.Add(pair.Key);
            for (int i = 0; i < dead.Count; i++)
            {
                Lamp lamp = lamps[dead[i]];
                lamps.Remove(dead[i]);
                if (lamp.light != null)
                    Object.Destroy(lamp.light.gameObject);
            }
        }

        /// <summary>
        /// Fills the trail's four lamps from the live lights that reach it best (intensity over
        /// distance in ranges): <paramref name="at"/> gets the position in the trail's frame (body
        /// rotation <paramref name="toBody"/> about <paramref name="bodyPosition"/>, measured from
        /// <paramref name="anchor"/>) and the range in w, <paramref name="colour"/> the colour times
        /// intensity and <paramref name="gain"/>. Unused lamps are black.
        /// </summary>
        public static void FillSmokeLamps(Vector4[] at, Vector4[] colour, QuaternionD toBody, Vector3d bodyPosition,
            Vector3d anchor, float gain)
        {
            int slots = Mathf.Min(at.Length, colour.Length);
            nearest.Clear();
            nearestScore.Clear();
            if (Wanted && gain > 0f)
            {
                foreach (var pair in lamps)
                {
                    Lamp lamp = pair.Value;
                    if (Stale(lamp) || !lamp.light.enabled)
                        continue;
                    Vector3d rel = toBody * ((Vector3d)lamp.light.transform.position - bodyPosition) - anchor;
                    float reach = (float)rel.magnitude / Mathf.Max(lamp.light.range, 1f);
                    float score = lamp.light.intensity / (1f + reach * reach);
                    // Kept sorted strongest first, no longer than the lamp count.
                    int index = nearestScore.Count;
                    while (index > 0 && nearestScore[index - 1] < score)
                        index--;
                    if (index >= slots)
                        continue;
                    nearest.Insert(index, lamp);
                    nearestScore.Insert(index, score);
                    if (nearest.Count > slots)
                    {
                        nearest.RemoveAt(slots);
                        nearestScore.RemoveAt(slots);
                    }
                }
            }
            for (int i = 0; i < slots; i++)
            {
                if (i < nearest.Count)
                {
                    Light light = nearest[i].light;
                    var p = (Vector3)(toBody * ((Vector3d)light.transform.position - bodyPosition) - anchor);
                    Color c = light.color * (light.intensity * gain);
                    at[i] = new Vector4(p.x, p.y, p.z, light.range);
                    colour[i] = new Vector4(c.r, c.g, c.b, 0f);
                }
                else
                {
                    at[i] = new Vector4(0f, 0f, 0f, 1f);
                    colour[i] = Vector4.zero;
                }
            }
        }
    }
}
