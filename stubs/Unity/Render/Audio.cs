// Stand-in for UnityEngine audio (Unity engine): AudioClip samples kept, AudioSource playback timed, nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;

        public AudioClip() { }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1 || lengthSamples < 0 || frequency < 1) throw new ArgumentException("Invalid clip format");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        // offsetSamples counts sample frames (one per channel set), as in Unity.
        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > data.Length) return false;
            var copy = (float[])data.Clone();
            Array.Copy(values, 0, copy, start, Math.Min(values.Length, copy.Length - start));
            data = copy;
            return true;
        }
    }

    public sealed partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public int priority = 128;
        public bool ignoreListenerPause;
        float position;
        bool playing, paused;
        float delay;
        readonly List<float> oneShots = new List<float>();

        public AudioSource()
        {
            RenderLoop.Track(RenderLoop.Sources, this);
        }

        // Playing while the clip has time left at its pitch, or while a one-shot still sounds.
        public bool isPlaying => (playing && !paused) || oneShots.Count > 0;

        public void Play()
        {
            if (clip == null) return;
            position = 0f;
            playing = true;
            paused = false;
            delay = 0f;
        }

        /// <summary>
        /// volumeScale is ignored here; in Unity it scales the one-shot's loudness.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float dur = clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            if (dur > 0f) oneShots.Add(dur);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            position = 0f;
            oneShots.Clear();
        }

        // Called once a frame: the clip advances at its pitch; a non-looping clip stops at its end.
        internal void Advance(float dt)
        {
            bool running = isActiveAndEnabled && !(AudioListener.pause && !ignoreListenerPause);
            if (!running) return;
            for (int i = oneShots.Count - 1; i >= 0; i--)
            {
                oneShots[i] -= dt;
                if (oneShots[i] <= 0f) oneShots.RemoveAt(i);
            }
            if (!playing || paused || clip == null) return;
            if (delay > 0f)
            {
                delay -= dt;
                if (delay > 0f) return;
                dt = -delay;
                delay = 0f;
            }
            float len = clip.length;
            if (len <= 0f)
            {
                playing = loop;
                return;
            }
            // Negative pitch moves the position forward here, as positive pitch does, while Unity
            // plays the clip backwards.
            position += dt * Mathf.Abs(pitch);
            if (position >= len)
            {
                if (loop) position %= len;
                else
                {
                    playing = false;
                    position = 0f;
                }
            }
        }
    }

    public sealed partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
