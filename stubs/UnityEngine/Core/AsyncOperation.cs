// Stand-in for Unity's AsyncOperation: a background operation a coroutine can yield on until it is done.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;

        public bool isDone => done;

        /// <summary>Stand-in: the operation finished (may be called from a worker thread).</summary>
        internal void MarkDone() => done = true;
    }
}
