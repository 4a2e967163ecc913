using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// FPS / frame-time diagnostics for playtests. Samples every frame's delta,
    /// keeps a smoothed readout plus a rolling history that can be summarized
    /// into percentiles. F3 toggles the overlay.
    /// </summary>
    public sealed class PerfMonitor : MonoBehaviour
    {
        public static PerfMonitor Instance { get; private set; }

        /// <summary>Smoothed fps (0.5 s windows) — the number the overlay shows.</summary>
        public static float Fps;
        public static float FrameMs;
        /// <summary>Network round-trip (ms), -1 when unknown.</summary>
        public static float PingMs = -1f;

        /// <summary>
        /// Holds raw deltas collected since the last TakeSample.
        /// </summary>
        readonly List<float> frames = new(8192);   // raw deltas since the last sample
        const string Key = "cv.perf.overlay";
        /// <summary>
        /// -1 means not yet read from prefs. The stored default is 1, which means shown.
        /// </summary>
        static int shown = -1;
        float windowTime;
        int windowFrames;

        public static bool Visible
        {
            get { if (shown < 0) shown = PlayerPrefs.GetInt(Key, 1); return shown == 1; }
            set { shown = value ? 1 : 0; PlayerPrefs.SetInt(Key, shown); PlayerPrefs.Save(); }
        }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // A zero delta would later be divided by, so it is skipped.
            if (dt <= 0f) return;
            // Capped at 60000 entries, about 16 minutes at 60 fps. After that, new frames are
            // dropped until the next sample, while the live readout keeps running.
            if (frames.Count < 60000) frames.Add(dt);
            windowFrames++;
            windowTime += dt;
            // Example: 30 frames in 0.5 s gives 60 fps and 16.7 ms.
            if (windowTime >= 0.5f)
            {
                Fps = windowFrames / windowTime;
                FrameMs = windowTime / windowFrames * 1000f;
                windowFrames = 0;
                windowTime = 0f;
            }
            // F3 is ignored while the HUD is taking text.
            if (Input.GetKeyDown(KeyCode.F3) && !ArenaHud.Typing) Visible = !Visible;
        }

        /// <summary>Summarizes and clears the buffer. fpsAvg = average, fpsMin = slowest
        /// frame, fpsLow1 = average of the worst 1%, frameP95
        /// = 95th-percentile frame time in ms.</summary>
        public void TakeSample(out float fpsAvg, out float fpsMin,
            out float fpsLow1, out float frameP95)
        {
            fpsAvg = fpsMin = fpsLow1 = frameP95 = 0f;
            int n = frames.Count;
            // With no frames, all outputs stay 0 and nothing is cleared.
            if (n == 0) return;
            float total = 0f;
            foreach (var f in frames) total += f;
            frames.Sort();                                // longest deltas last
            fpsAvg = n / total;
            fpsMin = 1f / frames[n - 1];
            // Always at least one frame: 250 frames gives the worst 2.
            int worst = Mathf.Max(1, n / 100);
            float sum = 0f;
            for (int i = n - worst; i < n; i++) sum += frames[i];
            // This is an fps figure: frame count divided by the time those frames took.
            fpsLow1 = worst / sum;
            // Nearest rank: for n = 20 this reads index ceil(19) - 1 = 18. The Min guards small n.
            frameP95 = frames[Mathf.Min(n - 1, Mathf.CeilToInt(n * 0.95f) - 1)] * 1000f;
            frames.Clear();
        }
    }
}
