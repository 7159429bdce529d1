// Stand-in for Unity's Time: the clock the player loop advances (frame time, fixed-step time, unscaled and real time).
namespace UnityEngine
{
    public static class Time
    {
        static double frameTime;
        static double fixedTimeValue;
        static double unscaledTimeValue;
        static float frameDelta;
        static bool inFixedStep;

        internal static double timeExact => inFixedStep ? fixedTimeValue : frameTime;
        internal static double fixedTimeExact => fixedTimeValue;

        /// <summary>Seconds of game time at the start of this frame (the fixed step's time inside FixedUpdate).</summary>
        public static float time => (float)timeExact;

        public static float fixedTime => (float)fixedTimeValue;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float unscaledTime => (float)unscaledTimeValue;

        /// <summary>Stand-in: advances with the frames (unscaled), so runs are repeatable.</summary>
        public static float realtimeSinceStartup => (float)unscaledTimeValue;

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        internal static void BeginFrame(float unscaledDeltaTime)
        {
            frameCount++;
            unscaledTimeValue += unscaledDeltaTime;
            frameDelta = unscaledDeltaTime * timeScale;
            frameTime += frameDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedTimeValue += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep() => inFixedStep = false;
    }
}
