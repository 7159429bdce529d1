/*
 * Three static collections keyed by Renderer record which smoke renderers are active, each one's
 * MaterialPropertyBlock and each one's draw priority. Remove clears a renderer from all three.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>Registry of smoke renderers with their property blocks and draw priorities.</summary>
    public static class SmokeRenderRegistry
    {
        public static readonly List<Renderer> Active = new List<Renderer>();
        public static readonly Dictionary<Renderer, MaterialPropertyBlock> Blocks = new Dictionary<Renderer, MaterialPropertyBlock>();
        public static readonly Dictionary<Renderer, int> Priority = new Dictionary<Renderer, int>();

        public static void SetPriority(Renderer r, int priority) { if (r != null) Priority[r] = priority; }
        public static void Register(Renderer r, MaterialPropertyBlock block) { if (r != null && block != null) Blocks[r] = block; }

        public static void SetActive(Renderer r, bool active)
        {
            // Unity's null check here also treats a destroyed renderer as null, so it is ignored.
            if (r == null) return;
            // Checked first, so Active never holds a renderer twice; Contains is a linear scan.
            bool inList = Active.Contains(r);
            if (active && !inList) Active.Add(r); else if (!active && inList) Active.Remove(r);
        }

        public static void Remove(Renderer r)
        {
            // The cast to object bypasses Unity's overloaded null check, so a destroyed renderer,
            // which compares equal to null, is still removed from all three collections.
            if ((object)r == null) return;
            Active.Remove(r);
            Blocks.Remove(r);
            Priority.Remove(r);
        }
    }
}
