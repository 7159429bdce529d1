// Stand-in for Unity's AsyncOperation: a background operation a coroutine can yield on until it is done.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        volatile float progressValue;

        public bool isDone => done;

        public float progress => done ? 1f : progressValue;

        /// <summary>Stand-in: the operation's progress so far (0..1), from any thread.</summary>
        internal void SetProgress(float value) => progressValue = value;

        /// <summary>Stand-in: the operation finished (may be called from a worker thread).</summary>
        internal void MarkDone() => done = true;
    }
}
