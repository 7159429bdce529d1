/*
 * Finds the nearest surface along a ray for puff and trail collision. The layer mask is built once
 * from the named scenery, default and terrain layers. Along raycasts into a shared 24-entry
 * buffer, then picks the closest hit that is not on a part and is farther than 0.5 m. Because the
 * buffer is static, each call overwrites the previous results.
 */
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // shared surface probe for puff and trail collision: nearest hit along a ray on the
    // scenery, default and terrain layers, ignoring parts and hits closer than 0.5 m.
    internal static class SurfaceProbe
    {
        private static int Mask()
        {
            // -1 marks the mask as not built yet. A layer name that does not exist is skipped, and
            // if none exist the mask stays 0 and is not rebuilt.
            if (mask == -1)
            {
                mask = 0;
                string[] names = { "Local Scenery", "Default", "TerrainColliders" };
                for (int i = 0; i < names.Length; i++)
                {
                    int l = LayerMask.NameToLayer(names[i]);
                    if (l >= 0)
                        mask |= 1 << l;
                }
            }
            return mask;
        }

        private static readonly RaycastHit[] hits = new RaycastHit[24];
        private static int mask = -1;

        public static bool Along(Vector3 origin, Vector3 dir, float maxDist, out float dist, out Vector3 normal)
        {
            dist = -1f;
            normal = Vector3.up;
            // RaycastNonAlloc returns hits in no set order and at most 24 of them, so the loop
            // below searches for the minimum.
            int n = Physics.RaycastNonAlloc(origin, dir, hits, maxDist, Mask(), QueryTriggerInteraction.Ignore);
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || c.GetComponentInParent<Part>() != null)
                    continue;
                float d = hits[i].distance;
                if (d <= 0.5f)
                    continue;
                // best < 0 is checked because dist starts at -1, which would beat every real
                // distance.
                if (best < 0 || d < dist)
                {
                    dist = d;
                    best = i;
                }
            }
            if (best >= 0)
                normal = hits[best].normal;
            return best >= 0;
        }

        // distance only, -1 when nothing was hit
        public static float Along(Vector3 origin, Vector3 dir, float maxDist)
        {
            float dist;
            Vector3 normal;
            // Wraps the full overload and keeps the -1 convention for a miss.
            return Along(origin, dir, maxDist, out dist, out normal) ? dist : -1f;
        }
    }
}
