// Stand-in for Unity's UnityEngine.Object: names, instance ids, destruction (a destroyed object equals null) and object lookup.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastInstanceId;
        // Every object that is not a GameObject or a Component, weakly, in creation order
        // (GameObjects and their components are listed by GameObject.All).
        static readonly List<WeakReference<Object>> others = new List<WeakReference<Object>>();
        static readonly List<PendingDestroy> pending = new List<PendingDestroy>();

        struct PendingDestroy
        {
            public Object obj;
            public double due;
        }

        readonly int instanceId;
        string objectName = "";
        internal bool destroyed;

        public HideFlags hideFlags;

        public Object()
        {
            instanceId = Interlocked.Increment(ref lastInstanceId);
            if (!(this is GameObject) && !(this is Component))
            {
                lock (others)
                {
                    // Entries of collected objects are dropped now and then.
                    if (others.Count >= 1024 && (others.Count & 1023) == 0)
                        others.RemoveAll(w => !w.TryGetTarget(out Object o) || o.destroyed);
                    others.Add(new WeakReference<Object>(this));
                }
            }
        }

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        internal virtual string GetObjectName() => objectName;
        internal virtual void SetObjectName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;

        /// <summary>Hook for subclasses to release what they registered, once, when destroyed.</summary>
        protected internal virtual void OnObjectDestroyed() { }

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && destroyed;
        }

        static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Destroys the object at the end of the frame (or t seconds later).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            pending.Add(new PendingDestroy { obj = obj, due = Time.timeExact + Math.Max(0f, t) });
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else
            {
                obj.destroyed = true;
                obj.InvokeDestroyedHook();
            }
        }

        internal void InvokeDestroyedHook()
        {
            try { OnObjectDestroyed(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Carries out the Destroy calls that are due (end of frame).</summary>
        internal static void RunPendingDestroys()
        {
            // Destroy calls made by OnDestroy handlers are carried out in the same pass.
            for (int i = 0; i < pending.Count; i++)
            {
                var p = pending[i];
                if (p.due > Time.timeExact) continue;
                pending.RemoveAt(i--);
                DestroyImmediate(p.obj);
            }
        }

        /// <summary>Keeps the object's root GameObject through scene changes.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Collect(typeof(T), false)) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type) => Collect(type, false).ToArray();

        public static T FindObjectOfType<T>() where T : Object
        {
            List<Object> all = Collect(typeof(T), false);
            return all.Count > 0 ? (T)all[0] : null;
        }

        /// <summary>Live objects of the type; includeInactive also returns those on inactive GameObjects.</summary>
        internal static List<Object> Collect(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)))
            {
                foreach (GameObject go in GameObject.All.ToArray())
                {
                    if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                    if (type.IsInstanceOfType(go)) result.Add(go);
                    foreach (Component c in go.components)
                        if (!c.destroyed && type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                lock (others)
                {
                    for (int i = 0; i < others.Count; i++)
                    {
                        if (!others[i].TryGetTarget(out Object o) || o.destroyed)
                        {
                            others.RemoveAt(i--);
                            continue;
                        }
                        if (type.IsInstanceOfType(o)) result.Add(o);
                    }
                }
            }
            return result;
        }
    }
}
