// Stand-in for Unity's Coroutine and its scheduler: runs IEnumerators step by step after Update, a frame per yield (or until a yielded AsyncOperation is done).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int waitFrame;
        internal AsyncOperation waitOperation;

        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            running.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more) Stop(c);
            if (c.done) return;
            // An operation not yet done is waited for; null or anything else: the next frame, after Update.
            c.waitOperation = c.routine.Current is AsyncOperation op && !op.isDone ? op : null;
            c.waitFrame = Time.frameCount;
        }

        static void Stop(Coroutine c)
        {
            c.done = true;
            running.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running.ToArray())
                if ((object)c.owner == owner) Stop(c);
        }

        /// <summary>Resumes every coroutine whose wait has ended (after Update).</summary>
        internal static void Run()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed) Stop(c);
                else if (c.waitOperation != null ? c.waitOperation.isDone : Time.frameCount > c.waitFrame) Advance(c);
            }
        }
    }
}
