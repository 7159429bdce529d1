using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // Talks to the Waterfall mod by name and reflection only, so this mod neither needs it to
    // build nor to run. Read from Waterfall: the PartModule type Waterfall.ModuleWaterfallFX with
    // its `engineID` (string) and `allFX` (list of effects); of each effect `effectRenderers`
    // (Renderers: the flame; their materials' `_StartTint`/`_EndTint` colours) and
    // `effectLights` (Lights).
    public static class WaterfallBridge
    {
        /// <summary>
        /// A flame's colours: start at the nozzle, end at the tail.
        /// </summary>
        public struct FlameLook
        {
            public bool valid;
            public Color start, end;
        }

        private const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        private static bool resolved;
        private static Type moduleType;
        private static readonly Dictionary<KeyValuePair<Type, string>, MemberInfo> members = new Dictionary<KeyValuePair<Type, string>, MemberInfo>();
        // Flame renderers this bridge switched off, and Waterfall lights it switched off.
        private static readonly HashSet<Renderer> hiddenRenderers = new HashSet<Renderer>();
        private static readonly HashSet<Light> lightsOff = new HashSet<Light>();

        /// <summary>
        /// True when an assembly of the Waterfall mod is loaded.
        /// </summary>
        public static bool Available
        {
            get
            {
                Resolve();
                return moduleType != null;
            }
        }

        /// <summary>
        /// Loaded assemblies are fixed once the game has started, so the search runs once.
        /// </summary>
        private static void Resolve()
        {
            if (resolved) return;
            resolved = true;
            try
            {
                foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
                {
                    if (loaded == null || loaded.assembly == null) continue;
                    Type type = loaded.assembly.GetType("Waterfall.ModuleWaterfallFX", false);
                    if (type != null && typeof(PartModule).IsAssignableFrom(type))
                    {
                        moduleType = type;
                        Debug.Log("[PlumeTrails] Waterfall found in " + loaded.name);
                        break;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[PlumeTrails] Waterfall lookup failed: " + e.Message); }
        }

        private static object Get(object target, string name)
        {
            if (target == null) return null;
            Type type = target.GetType();
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, name);
            if (!members.TryGetValue(key, out MemberInfo member))
            {
                // Private members of base classes are only found on the class declaring them.
                for (Type t = type; t != null && member == null; t = t.BaseType)
                    member = (MemberInfo)t.GetField(name, InstanceMembers) ?? t.GetProperty(name, InstanceMembers);
                members[key] = member;
            }
            if (member is FieldInfo field) return field.GetValue(target);
            if (member is PropertyInfo property) return property.GetValue(target, null);
            return null;
        }

        private static bool IsWaterfall(PartModule module)
            => module != null && moduleType != null && moduleType.IsInstanceOfType(module);

        /// <summary>
        /// The part's Waterfall module for this engine: the one naming the engine's engineID, else
        /// the part's first. Null without Waterfall.
        /// </summary>
        public static PartModule FindModule(Part part, ModuleEngines engine)
        {
            if (part == null || !Available || part.Modules == null) return null;
            PartModule first = null;
            foreach (PartModule module in part.Modules)
            {
                if (!IsWaterfall(module)) continue;
                if (first == null) first = module;
                if (engine != null && !string.IsNullOrEmpty(engine.engineID)
                    && (Get(module, "engineID") as string) == engine.engineID)
                    return module;
            }
            return first;
        }

        /// <summary>
        /// Every flame renderer of the module, with the ones this bridge hid; Waterfall's own
        /// switched-off renderers are left out.
        /// </summary>
        private static void Renderers(PartModule module, List<Renderer> into)
        {
            into.Clear();
            if (!IsWaterfall(module)) return;
            foreach (object o in EffectItems(module, "effectRenderers"))
            {
                Renderer r = o as Renderer;
                if (r != null && (r.enabled || hiddenRenderers.Contains(r))) into.Add(r);
            }
        }

        /// <summary>The items of one list (effectRenderers or effectLights) of every effect of a Waterfall module.</summary>
        private static IEnumerable<object> EffectItems(PartModule module, string list)
        {
            IEnumerable effects = Get(module, "allFX") as IEnumerable;
            if (effects == null) yield break;
            foreach (object effect in effects)
                if (Get(effect, list) is IEnumerable items)
                    foreach (object o in items)
                        yield return o;
        }

        private static readonly List<Renderer> rendererScratch = new List<Renderer>();

        /// <summary>
        /// The flame's reach along the exhaust axis from the nozzle and its width across it, from
        /// the bounds of its renderers' meshes in their own frames (the world box only for a
        /// renderer without a mesh). False when the module shows no flame.
        /// </summary>
        public static bool Measure(PartModule module, Vector3 nozzle, Vector3 axis, out float length, out float width)
        {
            length = 0f;
            width = 0f;
            if (module == null || axis.sqrMagnitude < 1e-8f) return false;
            Vector3 u = axis.normalized;
            Renderers(module, rendererScratch);
            float reach = 0f, radial = 0f;
            bool any = false;
            for (int i = 0; i < rendererScratch.Count; i++)
            {
                Renderer r = rendererScratch[i];
                MeshFilter filter = r.GetComponent<MeshFilter>();
                bool own = filter != null && filter.sharedMesh != null;
                Bounds b = own ? filter.sharedMesh.bounds : r.bounds;
                Matrix4x4 toWorld = own ? r.transform.localToWorldMatrix : Matrix4x4.identity;
                if (b.size.sqrMagnitude < 1e-8f) continue;
                Vector3 lo = b.min, hi = b.max;
                // The eight corners of the box, each split into along-axis and across-axis
                // distances from the nozzle.
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = toWorld.MultiplyPoint3x4(new Vector3((c & 1) == 0 ? lo.x : hi.x,
                        (c & 2) == 0 ? lo.y : hi.y, (c & 4) == 0 ? lo.z : hi.z)) - nozzle;
                    float along = Vector3.Dot(corner, u);
                    reach = Mathf.Max(reach, along);
                    radial = Mathf.Max(radial, (corner - u * along).magnitude);
                }
                any = true;
            }
            if (!any || reach <= 0f) return false;
            length = reach;
            width = 2f * radial;
            return true;
        }

        /// <summary>
        /// The flame's start and end tints, from the first flame material that has them.
        /// </summary>
        public static FlameLook ReadLook(PartModule module)
        {
            FlameLook look = default;
            Renderers(module, rendererScratch);
            for (int i = 0; i < rendererScratch.Count; i++)
            {
                Material[] materials = rendererScratch[i].sharedMaterials;
                if (materials == null) continue;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material mat = materials[m];
                    if (mat == null || !mat.HasProperty("_StartTint")) continue;
                    look.valid = true;
                    look.start = mat.GetColor("_StartTint");
                    look.end = mat.HasProperty("_EndTint") ? mat.GetColor("_EndTint") : look.start;
                    return look;
                }
            }
            return look;
        }

        /// <summary>
        /// Hides or shows the module's flame renderers. Showing brings back only what this bridge
        /// hid.
        /// </summary>
        public static void SetFlameVisible(PartModule module, bool visible)
        {
            Renderers(module, rendererScratch);
            for (int i = 0; i < rendererScratch.Count; i++)
            {
                Renderer r = rendererScratch[i];
                if (!visible)
                {
                    if (r.enabled)
                    {
                        r.enabled = false;
                        hiddenRenderers.Add(r);
                    }
                }
                else if (hiddenRenderers.Remove(r))
                {
                    r.enabled = true;
                }
            }
            if (visible) hiddenRenderers.RemoveWhere(r => r == null);
        }

        /// <summary>
        /// The part's Waterfall lights: intensity-weighted colour, summed intensity and largest
        /// range. With takeOver the lights are switched off, as EngineLights shines in their
        /// place. False when the part has no Waterfall light.
        /// </summary>
        public static bool ReadLight(Part part, bool takeOver, out Color color, out float intensity, out float range)
        {
            color = Color.black;
            intensity = 0f;
            range = 0f;
            if (part == null || !Available || part.Modules == null) return false;
            Color sum = Color.black;
            Color firstColor = Color.black;
            int count = 0;
            foreach (PartModule module in part.Modules)
            {
                if (!IsWaterfall(module)) continue;
                foreach (object o in EffectItems(module, "effectLights"))
                {
                    Light light = o as Light;
                    if (light == null || !(light.enabled || lightsOff.Contains(light))) continue;
                    if (count == 0) firstColor = light.color;
                    sum += light.color * light.intensity;
                    intensity += light.intensity;
                    range = Mathf.Max(range, light.range);
                    count++;
                    if (takeOver && light.enabled)
                    {
                        light.enabled = false;
                        lightsOff.Add(light);
                    }
                }
            }
            if (count == 0) return false;
            color = intensity > 0f ? sum / intensity : firstColor;
            return true;
        }

        /// <summary>
        /// Switches every Waterfall light this bridge switched off back on.
        /// </summary>
        public static void RestoreLights()
        {
            foreach (Light light in lightsOff)
                if (light != null) light.enabled = true;
            lightsOff.Clear();
        }
    }
}
