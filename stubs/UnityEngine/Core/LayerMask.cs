// Stand-in for Unity's LayerMask: the project's layer names.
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

        /// <summary>The layer's index, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName)
        {
            foreach (var kv in names)
                if (kv.Value == layerName) return kv.Key;
            return -1;
        }
    }
}
