// Stand-in for Unity's LayerMask: a bit per layer, and the project's layer names.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The engine's built-in layers and the game's layers that matter here; other layers have no name.
        static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 0, "Default" },
            { 1, "TransparentFX" },
            { 2, "Ignore Raycast" },
            { 4, "Water" },
            { 5, "UI" },
            { 10, "Scaled Scenery" },
            { 15, "Local Scenery" },
            { 28, "TerrainColliders" }
        };

        int mask;

        public int value
        {
            get => mask;
            set => mask = value;
        }

        public static implicit operator int(LayerMask m) => m.mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        /// <summary>The layer's index, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName)
        {
            foreach (var kv in names)
                if (kv.Value == layerName) return kv.Key;
            return -1;
        }

        public static string LayerToName(int layer) => names.TryGetValue(layer, out string n) ? n : "";

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }
}
