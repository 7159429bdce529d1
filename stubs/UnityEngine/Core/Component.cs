// Stand-in for Unity's Component: something attached to a GameObject, with lookups that go through that object.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// Gives null when the component has no GameObject. In Unity, a live component always has a
        /// GameObject and a Transform.
        /// </summary>
        public Transform transform => gameObject?.transform;

        internal override string GetObjectName() => gameObject != null ? gameObject.name : base.GetObjectName();
        internal override void SetObjectName(string value)
        {
            if (gameObject != null) gameObject.name = value;
            else base.SetObjectName(value);
        }

        /// <summary>Stand-in hook: called once right after the component joined its GameObject (before Awake).</summary>
        internal virtual void Attached() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the Transform of '" + name + "' is not allowed; destroy the GameObject instead");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                mb.Deactivate();
                if (mb.awoken) Messages.Send(mb, "OnDestroy");
                PlayerLoop.Unregister(mb);
            }
            destroyed = true;
            gameObject?.components.Remove(this);
            InvokeDestroyedHook();
        }
    }
}
