// Stand-in for Unity's UnityEngine.Object: names, instance ids, destruction (a destroyed object equals null) and object lookup.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastInstanceId;
        static readonly List<Object> pending = new List<Object>();

        readonly int instanceId;
        string objectName = "";
        internal bool destroyed;

        public HideFlags hideFlags;

        public Object()
        {
            instanceId = Interlocked.Increment(ref lastInstanceId);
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

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is never read, so both overloads behave the same; Unity's
        /// DestroyImmediate refuses to destroy an asset unless this argument is true.
        /// </summary>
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

        /// <summary>Carries out the Destroy calls (end of frame); those made by OnDestroy handlers too.</summary>
        internal static void RunPendingDestroys()
        {
            while (pending.Count > 0)
            {
                Object o = pending[0];
                pending.RemoveAt(0);
                DestroyImmediate(o);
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

        public static T[] FindObjectsOfType<T>() where T : Object => Collect<T>(false);

        /// <summary>Live GameObjects and components of the type; includeInactive also returns those on inactive GameObjects.</summary>
        internal static T[] Collect<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.components)
                    if (!c.destroyed && c is T t) result.Add(t);
            }
            return result.ToArray();
        }
    }
}
