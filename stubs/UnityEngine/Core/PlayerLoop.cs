// Stand-in for Unity's script runner: keeps the live MonoBehaviours in execution order and sends them the loop's messages.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        // Ordered by DefaultExecutionOrder, then creation (instance id).
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        static int Compare(MonoBehaviour a, MonoBehaviour b)
        {
            int c = a.executionOrder.CompareTo(b.executionOrder);
            return c != 0 ? c : a.GetInstanceID().CompareTo(b.GetInstanceID());
        }

        internal static void Register(MonoBehaviour mb)
        {
            mb.executionOrder = mb.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
            int lo = 0, hi = behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Compare(behaviours[mid], mb) < 0) lo = mid + 1;
                else hi = mid;
            }
            behaviours.Insert(lo, mb);
        }

        internal static void Unregister(MonoBehaviour mb) => behaviours.Remove(mb);

        /// <summary>Start, once, for every enabled and active behaviour that has not had it.</summary>
        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.started || mb.destroyed || !mb.awoken || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                Messages.Send(mb, "Start");
            }
        }

        /// <summary>Sends a per-frame message to every started, enabled, active behaviour.</summary>
        internal static void Send(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.started || !mb.isActiveAndEnabled) continue;
                Messages.Send(mb, message);
            }
        }
    }
}
