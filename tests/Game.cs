using System;
using System.IO;
using System.Linq;
using Host;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>One run of the game as the host does it: a scene loaded, frames driven, the screen
    /// read. Each test gets its own PlayerPrefs file, so no run sees another's saved choices.</summary>
    public sealed class Game : IDisposable
    {
        public readonly Driver Driver = new Driver();

        /// <summary>Starts the scene; prefs names an earlier run's PlayerPrefs file to start from.</summary>
        public Game(string scene, string prefs = null)
        {
            PlayerPrefs.FilePath = prefs ?? Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");
            Driver.Start(scene);
        }

        public string Screen() => Driver.Screen();
        public void Wait(float seconds) => Driver.Wait(seconds);
        public void Press(KeyCode key) => Driver.Press(key);
        public void Hold(KeyCode key, float seconds) => Driver.Hold(key, seconds);
        public bool Click(string name) => Driver.Click(name);

        /// <summary>Runs frames until the screen shows the text, or fails after the given game time.</summary>
        public string WaitFor(string text, float seconds = 10f)
        {
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                var screen = Screen();
                if (screen.Contains(text)) return screen;
                Driver.Wait(0.1f);
                // Replies from the servers come in real time, not game time.
                System.Threading.Thread.Sleep(10);
            }
            Assert.Fail("'" + text + "' never showed; the screen reads:\n" + Screen());
            return null;
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        public void Dispose()
        {
            HostInput.ReleaseAll();
            // A hosted session ends with the process in the game; here the next test runs in the same one.
            if (OnlineSession.UsingHosted) OnlineSession.ReturnToLogin("");
            Driver.Quit();
            HostLoop.Reset();
        }
    }
}
