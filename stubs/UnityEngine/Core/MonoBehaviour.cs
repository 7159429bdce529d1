// Stand-in for Unity's MonoBehaviour: a script component that receives the player loop's messages and runs coroutines.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        // OnEnable was sent and OnDisable not yet.
        internal bool running;
        internal int executionOrder;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        /// <summary>The GameObject became active in the hierarchy (or the component was added to an active one).</summary>
        internal void Activate()
        {
            if (destroyed) return;
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (enabled) SetRunning(true);
        }

        /// <summary>The GameObject went inactive or is being destroyed: OnDisable, and its coroutines end.</summary>
        internal void Deactivate()
        {
            SetRunning(false);
            Coroutines.StopAll(this);
        }

        internal override void EnabledChanged()
        {
            if (!destroyed && awoken && gameObject.activeInHierarchy) SetRunning(enabled);
        }

        // OnEnable or OnDisable when the running state changes.
        void SetRunning(bool on)
        {
            if (running == on) return;
            running = on;
            Messages.Send(this, on ? "OnEnable" : "OnDisable");
        }
    }
}
