// Stand-in for UnityEngine's Time (engine): clocks advanced by the stand-in frame loop.
namespace UnityEngine
{
    public static class Time
    {
        private static float scale = 1f;
        internal static double realtime;
        internal static float levelLoadTime;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// This sums only the steps given to Advance, unlike Unity, which reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)realtime;
        public static double realtimeSinceStartupAsDouble => realtime;
        public static float timeSinceLevelLoad => time - levelLoadTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            realtime += dt;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = Mathf.Min(dt, maximumDeltaTime) * scale;
            time += deltaTime;
        }
    }
}
