// Stand-in for Unity's GameObject: a named, layered, tagged holder of components with a Transform and an active state.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject in creation order.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        bool active = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            transform = t;
            components.Add(t);
            All.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.active) return false;
                return !destroyed;
            }
        }

        /// <summary>The scene the object lives in; invalid once it is destroyed.</summary>
        public Scene scene => new Scene(!destroyed);

        public void SetActive(bool value)
        {
            // A destroyed object ignores SetActive here, whereas Unity throws a
            // MissingReferenceException when a destroyed GameObject is used.
            if (destroyed || active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) HierarchyActivationChanged(!before);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable down the subtree whose effective activation changed.</summary>
        internal void HierarchyActivationChanged(bool nowActive)
        {
            foreach (Component c in components.ToArray())
            {
                if (c.destroyed || c.gameObject != this) continue;
                if (c is MonoBehaviour mb)
                {
                    if (nowActive) mb.Activate();
                    else mb.Deactivate();
                }
            }
            foreach (Transform child in transform.ChildrenCopy())
                if (child.gameObject.active && !child.gameObject.destroyed) child.gameObject.HierarchyActivationChanged(nowActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // This stub does not check whether the GameObject has been destroyed, so it attaches
            // the component and may even activate it. Unity refuses instead, with a
            // MissingReferenceException.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            c.Attached();
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.Register(mb);
                if (activeInHierarchy) mb.Activate();
            }
            return c;
        }

        /// <summary>
        /// On a destroyed GameObject this returns default, because every component was marked
        /// destroyed with it. Unity throws a MissingReferenceException instead.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (!c.destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        // Depth first, this object before its children; inactive objects only when asked for.
        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
                if (!c.destroyed && c is T t) list.Add(t);
            foreach (Transform child in transform.ChildrenCopy()) child.gameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (!c.destroyed && c is T found) return found;
            }
            return default;
        }

        /// <summary>Stand-in hook for the renderer: calls the message on every enabled MonoBehaviour of the object.</summary>
        internal static void SendToBehaviours(GameObject go, string message)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && mb.enabled && mb.awoken) Messages.Send(mb, message);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            var tree = new List<GameObject>();
            CollectTree(tree);
            // OnDisable for what was running, then OnDestroy, then everything is gone.
            foreach (GameObject go in tree)
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed) mb.Deactivate();
            foreach (GameObject go in tree)
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken) Messages.Send(mb, "OnDestroy");
            transform.DetachFromParent();
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c.destroyed) continue;
                    c.destroyed = true;
                    if (c is MonoBehaviour mb) PlayerLoop.Unregister(mb);
                    c.InvokeDestroyedHook();
                }
                go.destroyed = true;
                All.Remove(go);
                go.InvokeDestroyedHook();
            }
        }

        void CollectTree(List<GameObject> tree)
        {
            tree.Add(this);
            foreach (Transform child in transform.ChildrenCopy()) child.gameObject.CollectTree(tree);
        }
    }
}
