// Stand-in for UnityEngine.Time: simulated time, a frame is 1/60 s unless captureDeltaTime is set.
namespace UnityEngine
{
    public static class Time
    {
        const float DefaultFrame = 1f / 60f;
        static float delta, unscaledDelta;

        public static float timeScale { get; set; } = 1;
        public static float captureDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Stays the frame time during fixed steps, whereas Unity returns fixedTime inside
        /// FixedUpdate.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime => StandIn.Loop.InFixedStep ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => unscaledDelta;

        internal static void Advance()
        {
            frameCount++;
            unscaledDelta = captureDeltaTime > 0 ? captureDeltaTime : DefaultFrame;
            delta = unscaledDelta * timeScale;
            time += delta;
            unscaledTime += unscaledDelta;
            // Counts simulated frames, not wall-clock time as Unity's realtimeSinceStartup does.
            realtimeSinceStartup += unscaledDelta;
        }

        internal static void ResetClock()
        {
            frameCount = 0; time = unscaledTime = realtimeSinceStartup = 0;
            delta = unscaledDelta = 0; timeScale = 1; captureDeltaTime = 0; fixedDeltaTime = 0.02f;
        }
    }
}
