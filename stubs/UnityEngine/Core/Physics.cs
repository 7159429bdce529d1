// Stand-in for Unity's Physics queries: raycasts against the live colliders, filtered by layer mask.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Fills results with the hits along the ray (unsorted, like the engine) and returns their number (no collider here is a trigger).</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null || results.Length == 0 || direction.sqrMagnitude <= 0f) return 0;
            Vector3 dir = direction.normalized;
            int n = 0;
            foreach (Collider c in Collider.All.ToArray())
            {
                if (n >= results.Length) break;
                if (c.destroyed || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.Intersect(origin, dir, out double distance, out Vector3 normal) || distance > maxDistance) continue;
                results[n++] = new RaycastHit { normal = normal, distance = (float)distance, collider = c };
            }
            return n;
        }
    }
}
