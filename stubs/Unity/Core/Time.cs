// Stand-in for UnityEngine.Time (Unity engine): the clocks HostLoop advances each frame, written from src's calls.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDeltaTime, s_FixedTime, s_SmoothDelta = 1f / 60f;
        internal static double s_TimeAsDouble, s_Realtime;
        internal static float s_LevelLoadTime;
        internal static int s_FrameCount;
        internal static bool s_InFixed;
        private static float s_TimeScale = 1f;
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        // During FixedUpdate Unity reports the fixed step and the fixed clock.
        public static float deltaTime { get { return s_InFixed ? HostLoop.FixedDeltaTime : s_DeltaTime; } }
        public static float time { get { return s_InFixed ? s_FixedTime : s_Time; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float unscaledTime { get { return s_UnscaledTime; } }
        public static int frameCount { get { return s_FrameCount; } }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float fixedDeltaTime
        {
            get { return HostLoop.FixedDeltaTime; }
            set { HostLoop.FixedDeltaTime = Math.Max(0.0001f, value); }
        }

        // Real time runs at least as fast as the frames the host runs, and never behind the wall clock,
        // so both fast-forwarded runs and live ones see it advance.
        public static float realtimeSinceStartup { get { return (float)Realtime(); } }
        public static double realtimeSinceStartupAsDouble { get { return Realtime(); } }

        internal static double Realtime()
        {
            double wall = s_Clock.Elapsed.TotalSeconds;
            if (wall > s_Realtime) s_Realtime = wall;
            return s_Realtime;
        }

        internal static void Advance(float dt)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            s_Realtime = Math.Max(s_Realtime + dt, s_Clock.Elapsed.TotalSeconds);
            s_DeltaTime = Math.Min(dt, maximumDeltaTime) * s_TimeScale;
            s_Time += s_DeltaTime;
            s_TimeAsDouble += s_DeltaTime;
            s_SmoothDelta += (s_DeltaTime - s_SmoothDelta) * 0.2f;
        }

        internal static void ResetClocks()
        {
            s_Time = s_DeltaTime = s_UnscaledTime = s_UnscaledDeltaTime = s_FixedTime = s_LevelLoadTime = 0f;
            s_TimeAsDouble = 0;
            s_FrameCount = 0;
            s_TimeScale = 1f;
            s_SmoothDelta = 1f / 60f;
        }
    }
}
