// Stand-in for Unity's Physics queries: raycasts against the live colliders, filtered by layer mask and trigger setting.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers = true;

        /// <summary>Fills results with the hits along the ray (unsorted, like the engine) and returns their number.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || results.Length == 0 || direction.sqrMagnitude <= 0f) return 0;
            Vector3 dir = direction.normalized;
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            int n = 0;
            foreach (Collider c in Collider.All.ToArray())
            {
                if (n >= results.Length) break;
                if (c.destroyed || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                if (!c.Intersect(origin, dir, out double distance, out Vector3 normal) || distance > maxDistance) continue;
                results[n++] = new RaycastHit
                {
                    point = origin + dir * (float)distance,
                    normal = normal,
                    distance = (float)distance,
                    collider = c
                };
            }
            return n;
        }
    }
}
