// Stand-in for Unity's Coroutine and its scheduler: runs IEnumerators step by step on the player loop, honouring what they yield.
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
        internal Coroutines.Wait wait;
        internal int waitFrame;
        internal double waitUntil;
        internal long waitFixedStep;
        internal Coroutine waitChild;
        internal AsyncOperation waitOperation;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();

        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        internal enum Wait { Frame, Seconds, FixedUpdate, EndOfFrame, Child, Operation }

        internal enum Phase { Update, FixedUpdate, EndOfFrame }

        static readonly List<Coroutine> running = new List<Coroutine>();
        static bool inEndOfFrame;

        /// <summary>Fixed steps done so far (WaitForFixedUpdate resumes after the next one).</summary>
        internal static long fixedSteps;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            running.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            if (c.done) return;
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
            if (c.done) return;
            if (!more)
            {
                Finish(c);
                return;
            }
            object y = c.routine.Current;
            c.waitChild = null;
            c.waitOperation = null;
            switch (y)
            {
                case WaitForSeconds s:
                    c.wait = Wait.Seconds;
                    c.waitUntil = Time.timeExact + s.seconds;
                    break;
                case WaitForFixedUpdate _:
                    c.wait = Wait.FixedUpdate;
                    c.waitFixedStep = fixedSteps;
                    break;
                case WaitForEndOfFrame _:
                    c.wait = Wait.EndOfFrame;
                    c.waitFrame = inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                    break;
                case Coroutine child:
                    WaitFor(c, child);
                    break;
                case IEnumerator nested:
                    WaitFor(c, Start(c.owner, nested));
                    break;
                case AsyncOperation op when !op.isDone:
                    c.wait = Wait.Operation;
                    c.waitOperation = op;
                    break;
                default:
                    // null, a finished operation or anything else: the next frame, after Update.
                    c.wait = Wait.Frame;
                    c.waitFrame = Time.frameCount;
                    break;
            }
        }

        static void WaitFor(Coroutine c, Coroutine child)
        {
            if (child.done)
            {
                c.wait = Wait.Frame;
                c.waitFrame = Time.frameCount;
                return;
            }
            c.wait = Wait.Child;
            c.waitChild = child;
            child.waiters.Add(c);
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            running.Remove(c);
            // Who waited on it goes on at once.
            foreach (Coroutine w in c.waiters.ToArray())
                if (!w.done && w.waitChild == c) Advance(w);
            c.waiters.Clear();
        }

        internal static void Stop(Coroutine c)
        {
            if (c.done) return;
            c.done = true;
            running.Remove(c);
            // A waiter on a stopped coroutine goes on next frame.
            foreach (Coroutine w in c.waiters)
            {
                if (w.done || w.waitChild != c) continue;
                w.wait = Wait.Frame;
                w.waitFrame = Time.frameCount;
                w.waitChild = null;
            }
            c.waiters.Clear();
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in running.ToArray())
                if (c.owner == (object)owner && c.routine == routine) Stop(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running.ToArray())
                if ((object)c.owner == owner) Stop(c);
        }

        /// <summary>Resumes every coroutine whose wait ends in this phase of the frame.</summary>
        internal static void Run(Phase phase)
        {
            inEndOfFrame = phase == Phase.EndOfFrame;
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed)
                {
                    Stop(c);
                    continue;
                }
                if (Due(c, phase)) Advance(c);
            }
            inEndOfFrame = false;
        }

        static bool Due(Coroutine c, Phase phase)
        {
            switch (c.wait)
            {
                case Wait.Frame: return phase == Phase.Update && Time.frameCount > c.waitFrame;
                case Wait.Seconds: return phase == Phase.Update && Time.timeExact >= c.waitUntil;
                case Wait.Operation: return phase == Phase.Update && c.waitOperation.isDone;
                case Wait.FixedUpdate: return phase == Phase.FixedUpdate && fixedSteps > c.waitFixedStep;
                case Wait.EndOfFrame: return phase == Phase.EndOfFrame && Time.frameCount >= c.waitFrame;
                default: return false;
            }
        }
    }
}
