// Stand-in for Unity's Component: something attached to a GameObject, with lookups that go through that object.
namespace UnityEngine
{
    public class Component : Object
    {
        GameObject owner;

        public GameObject gameObject
        {
            get => owner;
            internal set => owner = value;
        }

        public Transform transform => owner?.transform;

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string tag) => owner.tag == tag;

        internal override string GetObjectName() => owner != null ? owner.name : base.GetObjectName();
        internal override void SetObjectName(string value)
        {
            if (owner != null) owner.name = value;
            else base.SetObjectName(value);
        }

        /// <summary>Stand-in hook: called once right after the component joined its GameObject (before Awake).</summary>
        internal virtual void Attached() { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(System.Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public Component[] GetComponents(System.Type type) => owner.GetComponents(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);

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
            owner?.RemoveComponent(this);
            InvokeDestroyedHook();
        }
    }
}
