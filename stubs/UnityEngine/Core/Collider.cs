// Stand-in for Unity's Collider, BoxCollider and SphereCollider: shapes the raycasts hit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Colliders here have no enabled or isTrigger flag, so raycasts hit every live collider on an
    /// active GameObject. In Unity, a disabled collider is skipped by raycasts, and trigger
    /// colliders are skipped when QueryTriggerInteraction asks for that.
    /// </summary>
    public abstract class Collider : Component
    {
        /// <summary>Every live collider, in creation order.</summary>
        internal static readonly List<Collider> All = new List<Collider>();

        internal override void Attached() => All.Add(this);

        protected internal override void OnObjectDestroyed() => All.Remove(this);

        /// <summary>Distance along the ray (normalised direction) to where it enters the shape, or false.</summary>
        internal abstract bool Intersect(Vector3 origin, Vector3 direction, out double distance, out Vector3 normal);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal override bool Intersect(Vector3 origin, Vector3 direction, out double distance, out Vector3 normal)
        {
            distance = 0;
            normal = Vector3.zero;
            Vector3 s = transform.lossyScale;
            double r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 c = transform.TransformPoint(center);
            double ox = (double)origin.x - c.x, oy = (double)origin.y - c.y, oz = (double)origin.z - c.z;
            double b = ox * direction.x + oy * direction.y + oz * direction.z;
            double cc = ox * ox + oy * oy + oz * oz - r * r;
            // A ray that starts inside the sphere does not hit it.
            if (cc <= 0 || b >= 0) return false;
            double disc = b * b - cc;
            if (disc < 0) return false;
            distance = -b - Math.Sqrt(disc);
            normal = new Vector3((float)((ox + distance * direction.x) / r), (float)((oy + distance * direction.y) / r),
                (float)((oz + distance * direction.z) / r));
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool Intersect(Vector3 origin, Vector3 direction, out double distance, out Vector3 normal)
        {
            distance = 0;
            normal = Vector3.zero;
            // In the box's own space the ray keeps its parameter (world distance), only o and d change.
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformVector(direction);
            double tEnter = double.NegativeInfinity, tExit = double.PositiveInfinity;
            int axis = -1;
            double sign = 0;
            for (int i = 0; i < 3; i++)
            {
                double half = Math.Abs(size[i]) * 0.5, oi = o[i], di = d[i];
                if (Math.Abs(di) < 1e-12)
                {
                    if (oi < -half || oi > half) return false;
                    continue;
                }
                double t1 = (-half - oi) / di, t2 = (half - oi) / di;
                double near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tEnter)
                {
                    tEnter = near;
                    axis = i;
                    sign = di > 0 ? -1 : 1;
                }
                tExit = Math.Min(tExit, far);
            }
            // Missed, behind, or starting inside the box.
            if (axis < 0 || tEnter > tExit || tEnter < 0) return false;
            distance = tEnter;
            if (transform.lossyScale[axis] < 0) sign = -sign;
            var n = new Vector3(axis == 0 ? (float)sign : 0f, axis == 1 ? (float)sign : 0f, axis == 2 ? (float)sign : 0f);
            normal = (transform.rotation * n).normalized;
            return true;
        }
    }
}
