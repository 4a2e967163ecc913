using System;
using UnityEngine;

namespace MeldeMex
{
    public sealed class ArenaAudio : MonoBehaviour
    {
        const int Rate = 44100;
        /// <summary>
        /// The most recently awoken instance serves the static calls. OnDestroy clears it only if
        /// it is still this one.
        /// </summary>
        static ArenaAudio instance;

        AudioSource effects, music, ambience, rainSource;
        AudioClip[] clips;
        AudioClip windGust;
        bool announcedEnd;
        float baseVolume;

        /// <summary>True once the arena is loaded and its effects and music are playing.</summary>
        public bool Ready => music && music.clip && music.isPlaying && clips != null && clips[1];

        void Awake()
        {
            instance = this;
            // Nothing is heard without a listener, so one is added to the main camera if it has
            // none.
            if (Camera.main && !Camera.main.GetComponent<AudioListener>())
                Camera.main.gameObject.AddComponent<AudioListener>();

            effects = gameObject.AddComponent<AudioSource>();
            effects.spatialBlend = 0f;
            effects.volume = 0.7f;

            music = gameObject.AddComponent<AudioSource>();
            music.spatialBlend = 0f;
            music.loop = true;
            music.volume = 0.16f;

            // Sized from the enum so every sound has a slot. A sound left unassigned stays null
            // and Play skips it. Slots are indexed by value, so the enum order need not match the
            // order below.
            clips = new AudioClip[Enum.GetValues(typeof(ArenaSound)).Length];
            // A fixed seed gives identical clips on every run. All clips draw from this one
            // generator in turn, so adding or reordering a clip changes the noise of every clip
            // made after it.
            var random = new System.Random(7);
            clips[(int)ArenaSound.Target] = Clip("Target chime", Chime(random));
            clips[(int)ArenaSound.Bolt] = Clip("Arcane bolt", Bolt(random));
            clips[(int)ArenaSound.Impact] = Clip("Arcane impact", Impact(random));
            clips[(int)ArenaSound.Nova] = Clip("Arcane nova", Nova(random));
            clips[(int)ArenaSound.Portal] = Clip("Arcane portal", Portal(random));
            clips[(int)ArenaSound.Storm] = Clip("Arcane storm", Storm(random));
            clips[(int)ArenaSound.Breath] = Clip("Dragon breath", Breath(random));
            clips[(int)ArenaSound.Smash] = Clip("Cyclops smash", Smash(random));
            clips[(int)ArenaSound.Down] = Clip("Monster down", Down(random));
            clips[(int)ArenaSound.Hurt] = Clip("Hero hurt", Hurt(random));
            clips[(int)ArenaSound.Thunder] = Clip("Thunder", Thunder(random));
            clips[(int)ArenaSound.Fanfare] = Clip("Level up fanfare",
                Fanfare(new[] { 523.25f, 659.25f, 783.99f, 1046.5f }, true));
            clips[(int)ArenaSound.Defeat] = Clip("Defeat",
                Fanfare(new[] { 392f, 311.13f, 261.63f, 196f }, false));
            clips[(int)ArenaSound.Victory] = Clip("Victory fanfare",
                Fanfare(new[] { 392f, 523.25f, 659.25f, 783.99f, 1046.5f }, true));
            clips[(int)ArenaSound.Select] = Clip("Select tick", Select(random));
            clips[(int)ArenaSound.Cast] = Clip("Hero cast", Cast(random));
            clips[(int)ArenaSound.EnemyAttack] = Clip("Enemy attack", EnemyAttack(random));
            clips[(int)ArenaSound.EnemyDown] = Clip("Enemy down", EnemyDown(random));

            music.clip = (bool)GetComponent<ArenaMedia>() && GetComponent<ArenaMedia>().gameMusic
                ? GetComponent<ArenaMedia>().gameMusic : Music();
            // A loaded track plays at 0.32 and the synthesised loop at 0.16. baseVolume keeps the
            // choice so the end-of-match duck can be undone.
            music.volume = (bool)GetComponent<ArenaMedia>() && GetComponent<ArenaMedia>().gameMusic ? 0.32f : 0.16f;
            baseVolume = music.volume;
            music.Play();

            // Soft breath of air under everything, from the sample library when present.
            var media = GetComponent<ArenaMedia>();
            if (media && media.windLoop)
            {
                ambience = gameObject.AddComponent<AudioSource>();
                ambience.clip = media.windLoop; ambience.loop = true;
                ambience.volume = 0.16f; ambience.spatialBlend = 0f; ambience.Play();
            }
            windGust = media ? media.windGust : null;

            // Rain hitting the canopy: continuous, and swelling when a storm breaks.
            rainSource = gameObject.AddComponent<AudioSource>();
            rainSource.clip = Clip("Rain", RainLoop(random));
            rainSource.loop = true;
            // Starts silent but already playing, so SetRain only has to raise the volume.
            rainSource.volume = 0f;
            rainSource.spatialBlend = 0f;
            rainSource.Play();
        }

        void Update()
        {
            var explorer = GetComponent<ExplorerController>();
            // A win only lowers the music to 40 percent; a loss also plays the defeat sting. If
            // the match resets, the volume comes back and the end can be announced again.
            bool over = explorer && (!explorer.IsAlive || explorer.Won);
            if (over && !announcedEnd)
            {
                if (!explorer.IsAlive) Play(ArenaSound.Defeat);
                music.volume = baseVolume * 0.4f;
                announcedEnd = true;
            }
            else if (!over && announcedEnd)
            {
                announcedEnd = false;
                music.volume = baseVolume;
            }
        }

        public static void Play(ArenaSound sound, float volume = 1f)
        {
            if (!instance || !instance.effects || !instance.clips[(int)sound]) return;
            instance.effects.PlayOneShot(instance.clips[(int)sound], volume);
            // A storm brings a real gust of wind along with it.
            if (sound == ArenaSound.Storm && instance.windGust)
                instance.effects.PlayOneShot(instance.windGust, 0.9f);
        }

        /// <summary>Play a moment from the audio library, falling back to the portal sound if none were made.</summary>
        public static void PlayMedia(System.Func<ArenaMedia, AudioClip> pick, float volume = 1f)
        {
            if (!instance || !instance.effects) return;
            var media = instance.GetComponent<ArenaMedia>();
            // pick is called only when the media component exists. A missing clip falls back to
            // the portal sound at 60 percent of the requested volume.
            var clip = media ? pick(media) : null;
            if (clip) instance.effects.PlayOneShot(clip, volume);
            else Play(ArenaSound.Portal, volume * 0.6f);
        }

        /// <summary>Let the rain be heard through the trees.</summary>
        public static void SetRain(float level)
        {
            if (instance && instance.rainSource)
                instance.rainSource.volume = Mathf.Clamp01(level) * 0.55f;
        }

        // ---------------------------------------------------------------- synthesis

        static float[] Thunder(System.Random r)
        {
            float[] s = Buffer(3.4f);
            var low1 = new Filter(); var low2 = new Filter();
            var crack = new Crackle(r, 900f, 30f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // The long rolling rumble, surging as if the storm slides along the ridge.
                float surge = 1f + 0.45f * Mathf.Sin(t * 7.3f) * Mathf.Sin(t * 2.1f + 1f);
                // Two low-passes in series at 260 and 160 Hz steepen the cutoff. Surge swings the
                // rumble between 0.55 and 1.45 of its level.
                float roll = low2.LowPass(low1.LowPass(Noise(r), 260f), 160f) * Env(t, 0.06f, 2.4f) * 3.2f * surge;
                // A thin crackle of chasing sparks over it, dying away quickly.
                float sparks = crack.Next(t) * Mathf.Exp(-t * 9f) * 0.9f;
                // A low chest-wall thump somewhere far under the hills.
                float boom = Noise(r) * Mathf.Exp(-t * 30f) * 0.5f;
                s[i] = roll + sparks + boom;
            }
            return Reverb(s, 0.35f);
        }

        static float[] RainLoop(System.Random r)
        {
            // A few seconds of dense, soft hiss that loops without a seam: the rain on
            // leaves never settles, it only endlessly does the same.
            int span = Rate * 4, crossfade = Rate / 2;
            // Half a second of extra audio is made past the loop length to crossfade with.
            float[] raw = new float[span + crossfade];
            var high = new Filter(); var low = new Filter();
            var drops = new Crackle(r, 900f, 40f);
            for (int i = 0; i < raw.Length; i++)
            {
                float t = T(i);
                raw[i] = (low.LowPass(high.HighPass(Noise(r), 900f), 7000f)) * 0.55f + drops.Next(t) * 0.25f;
            }
            float[] looped = new float[span];
            for (int i = 0; i < span; i++)
            {
                float fade = i < crossfade ? i / (float)crossfade : 1f;
                // The first half second fades in while the samples past the loop end fade out.
                // looped[0] starts from raw[span], the sample right after raw[span - 1], so the
                // wrap from the last sample to the first has no seam.
                looped[i] = raw[i] * fade + (i < crossfade ? raw[span + i] * (1f - fade) : 0f);
            }
            float peak = 0;
            foreach (float v in looped) peak = Mathf.Max(peak, Mathf.Abs(v));
            // Normalised to a 0.8 peak. The floor avoids dividing by zero on a silent buffer.
            for (int i = 0; i < span; i++) looped[i] *= 0.8f / Mathf.Max(peak, 0.0001f);
            return looped;
        }

        static float[] Chime(System.Random r)
        {
            float[] s = Buffer(0.5f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                s[i] = (Bell(1318f, t, 4f) * 0.5f + Bell(1975f, t, 7f) * 0.25f) * Attack(t, 0.004f);
            }
            return Reverb(s, 0.25f);
        }

        /// <summary>A magic arrow: a crackling swish and a sizzled little detonation.</summary>
        static float[] Bolt(System.Random r)
        {
            float[] s = Buffer(0.75f);
            var high = new Filter();
            var crack = new Crackle(r, 340f, 16f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // Lerp clamps, so the cutoff climbs from 900 to 5200 Hz over 0.3 s and then holds.
                float whoosh = high.HighPass(Noise(r), Mathf.Lerp(900f, 5200f, t / 0.3f)) * Env(t, 0.015f, 0.32f) * 0.55f;
                float tail = Mathf.Sin(Phase(t, 2600f, 300f, 7f)) * Mathf.Exp(-t * 7f) * 0.32f;
                float thunk = Square(Phase(t, 110f, 110f, 0f) + Mathf.Sin(t * 400f) * 0.4f) * Mathf.Exp(-t * 11f) * 0.12f;
                s[i] = whoosh + tail + thunk + crack.Next(t) * Mathf.Exp(-t * 6f) * 0.35f;
            }
            return Reverb(s, 0.28f);
        }

        /// <summary>The hit landing: a heavy thump over a sizzling burst.</summary>
        static float[] Impact(System.Random r)
        {
            float[] s = Buffer(0.6f);
            var low = new Filter();
            var crack = new Crackle(r, 260f, 24f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                s[i] = Mathf.Sin(Phase(t, 170f, 45f, 12f)) * Mathf.Exp(-t * 13f) * 0.75f
                     + low.LowPass(Noise(r), 2400f) * Mathf.Exp(-t * 22f) * 0.55f
                     + crack.Next(t) * Mathf.Exp(-t * 7f) * 0.3f;
            }
            return Reverb(s, 0.22f);
        }

        /// <summary>Arcane nova: a rising whoosh swept into a warm downward bell.</summary>
        static float[] Nova(System.Random r)
        {
            float[] s = Buffer(1.5f);
            var band = new Filter();
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // A band sweeping upward to a peak, then dying away as the nova blooms.
                float sweep = band.BandPass(Noise(r), Mathf.Lerp(300f, 3400f, Mathf.Clamp01(t / 0.5f)), 1.6f)
                              * Env(t, 0.05f, 0.7f) * 0.9f;
                float hum = Mathf.Sin(Phase(t, 80f, 34f, 4f)) * Mathf.Exp(-t * 3.5f) * 0.85f;
                float tail = (Bell(880f, t, 2.6f, 0.25f) * 0.3f + Bell(1318.5f, t, 3.2f, 0.25f) * 0.2f) * Attack(t, 0.03f);
                s[i] = sweep + hum + tail;
            }
            return Reverb(s, 0.38f);
        }

        /// <summary>The copy swoops in densely then rockets off into the sky: a throatier
        /// whoosh than a normal spell, ending on a heavy thud of landing.</summary>
        static float[] Portal(System.Random r)
        {
            float[] s = Buffer(1.9f);
            var band = new Filter();
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // The filter swoops in low and dense, climbs to its peak as the double
                // leaves the ground, then races away into a howling rise.
                float centre = 520f + 380f * Mathf.Sin(t * Mathf.PI * 2f * 3.2f) + 700f * t;
                // The band centre wobbles 380 Hz either way at 3.2 Hz while climbing 700 Hz a
                // second. BandPass caps it at 7350 Hz.
                float whoosh = band.BandPass(Noise(r), centre, 7f) * Env(t, 0.12f, 1.3f) * 1.4f;
                float rumble = Mathf.Sin(Phase(t, 196f, 588f, -1.1f)) * (0.6f + 0.4f * Mathf.Sin(t * 38f)) * Env(t, 0.2f, 1.2f) * 0.22f;
                float thud = Mathf.Sin(t * 2f * Mathf.PI * 65f) * Env(t, 0.1f, 1.4f) * 0.3f;
                s[i] = whoosh + rumble + thud;
            }
            return Reverb(s, 0.42f);
        }

        /// <summary>Lightning: one overwhelming slam, the sky doing the shouting.</summary>
        static float[] Storm(System.Random r)
        {
            float[] s = Buffer(3.2f);
            var low = new Filter();
            var crackle = new Crackle(r, 70f, 9f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // A close rolling boom that deepens and dies as the thunder echoes off the hills.
                float roll = Mathf.Sin(Phase(t, 62f, 26f, 2.2f)) * Mathf.Exp(-t * 1.9f) * 1.1f;
                // A bright crack of light, with a jagged crackle riding over it.
                float crack = low.LowPass(Noise(r), Mathf.Lerp(1400f, 220f, Mathf.Clamp01(t / 1.6f)))
                              * Env(t, 0.008f, 1.8f) * 1.3f;
                float sparks = crackle.Next(t) * Mathf.Exp(-t * 1.4f) * 0.55f;
                // The storm-bells beneath it, the metal palace under the sky.
                float bells = (Bell(440f, t, 1.2f, 0.2f) + Bell(554.4f, t, 1.2f, 0.2f) + Bell(659.3f, t, 1.2f, 0.2f)
                               + Bell(880f, t, 1.5f, 0.2f)) * 0.09f * Attack(t, 0.35f);
                s[i] = roll + crack + sparks + bells;
            }
            return Reverb(s, 0.45f);
        }

        /// <summary>A drake's breath: a rising hiss curving down into a guttering roar.</summary>
        static float[] Breath(System.Random r)
        {
            float[] s = Buffer(0.8f);
            var low = new Filter();
            var flicker = new Crackle(r, 90f, 30f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // Rises from 350 to 2200 Hz in 0.18 s, then falls to 500 Hz by 0.78 s, where Lerp
                // holds it.
                float swell = t < 0.18f ? Mathf.Lerp(350f, 2200f, t / 0.18f) : Mathf.Lerp(2200f, 500f, (t - 0.18f) / 0.6f);
                s[i] = low.LowPass(Noise(r), swell) * Env(t, 0.05f, 0.55f) * 1.2f
                     + Mathf.Sin(t * 2f * Mathf.PI * 85f) * Env(t, 0.05f, 0.5f) * 0.2f
                     + flicker.Next(t) * Env(t, 0.05f, 0.6f) * 0.18f;
            }
            return Reverb(s, 0.22f);
        }

        /// <summary>Cyclops slam: a heavy low thump over a smashing crackle.</summary>
        static float[] Smash(System.Random r)
        {
            float[] s = Buffer(1.1f);
            var low = new Filter();
            var crackle = new Crackle(r, 140f, 18f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                s[i] = Mathf.Sin(Phase(t, 95f, 28f, 6f)) * Mathf.Exp(-t * 5.5f) * 1.1f
                     + low.LowPass(Noise(r), 1300f) * Mathf.Exp(-t * 9f) * 0.7f
                     + crackle.Next(t) * Mathf.Exp(-t * 4f) * 0.5f;
            }
            return Reverb(s, 0.26f);
        }

        /// <summary>A monster's last breath: a falling growl that flutters out.</summary>
        static float[] Down(System.Random r)
        {
            float[] s = Buffer(0.95f);
            var band = new Filter();
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                s[i] = band.BandPass(Noise(r), Mathf.Lerp(700f, 140f, t / 0.9f), 2f) * Env(t, 0.01f, 0.7f) * 1.1f
                     + Mathf.Sin(Phase(t, 120f, 50f, 3f) + Mathf.Sin(t * 40f) * 0.6f) * Env(t, 0.02f, 0.6f) * 0.4f;
            }
            return Reverb(s, 0.3f);
        }

        /// <summary>Hero hurt: a short downward whump.</summary>
        static float[] Hurt(System.Random r)
        {
            float[] s = Buffer(0.38f);
            var low = new Filter();
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                s[i] = Mathf.Sin(Phase(t, 150f, 60f, 11f)) * Mathf.Exp(-t * 11f) * 0.8f
                     + low.LowPass(Noise(r), 900f) * Mathf.Exp(-t * 18f) * 0.4f;
            }
            return Reverb(s, 0.15f);
        }

        /// <summary>Picking a target or a spot: a dry wooden tick under a small high bell.</summary>
        static float[] Select(System.Random r)
        {
            float[] s = Buffer(0.22f);
            var band = new Filter();
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                s[i] = band.BandPass(Noise(r), 1800f, 3f) * Mathf.Exp(-t * 90f) * 0.9f
                     + Bell(1568f, t, 14f) * 0.22f * Attack(t, 0.002f);
            }
            return Reverb(s, 0.12f);
        }

        /// <summary>The hero's cast: a short shimmer that gathers upward before the bolt flies.</summary>
        static float[] Cast(System.Random r)
        {
            float[] s = Buffer(0.45f);
            var high = new Filter();
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // The pitch glides up from 520 to 1240 Hz, so the gesture reads as charging.
                float rise = Mathf.Sin(Phase(t, 520f, 1240f, 9f)) * Env(t, 0.04f, 0.3f) * 0.35f;
                float air = high.HighPass(Noise(r), 3000f) * Env(t, 0.08f, 0.25f) * 0.3f;
                s[i] = rise + air + Bell(1760f, t, 6f, 0.4f) * 0.12f * Attack(t, 0.05f);
            }
            return Reverb(s, 0.3f);
        }

        /// <summary>A monster's spell: a darker, growling cousin of the hero's bolt.</summary>
        static float[] EnemyAttack(System.Random r)
        {
            float[] s = Buffer(0.7f);
            var band = new Filter();
            var crack = new Crackle(r, 120f, 14f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                // The band climbs only to 1600 Hz, lower than the hero's whoosh, so the two stay
                // apart in a busy fight.
                float whoosh = band.BandPass(Noise(r), Mathf.Lerp(300f, 1600f, t / 0.35f), 2.5f) * Env(t, 0.03f, 0.4f) * 0.8f;
                float growl = Square(Phase(t, 90f, 60f, 4f) + Mathf.Sin(t * 180f) * 0.5f) * Env(t, 0.02f, 0.3f) * 0.14f;
                s[i] = whoosh + growl + crack.Next(t) * Mathf.Exp(-t * 5f) * 0.3f;
            }
            return Reverb(s, 0.25f);
        }

        /// <summary>A mob falls: a collapsing thud, then a bright two-note chime for the points.</summary>
        static float[] EnemyDown(System.Random r)
        {
            float[] s = Buffer(1.0f);
            var low = new Filter();
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                float thud = Mathf.Sin(Phase(t, 140f, 40f, 7f)) * Mathf.Exp(-t * 8f) * 0.8f
                           + low.LowPass(Noise(r), 700f) * Mathf.Exp(-t * 12f) * 0.5f;
                // The chime's notes come in at 0.18 and 0.30 s, after the body has landed.
                float chime = (t > 0.18f ? Bell(1046.5f, t - 0.18f, 4f) : 0f) * 0.2f
                            + (t > 0.30f ? Bell(1568f, t - 0.30f, 4f) : 0f) * 0.18f;
                s[i] = thud + chime;
            }
            return Reverb(s, 0.3f);
        }

        /// <summary>A rising arpeggio that rings out into a held chord.</summary>
        static float[] Fanfare(float[] notes, bool bright)
        {
            // Notes start 0.13 s apart, followed by 1.6 s of ring-out. Four notes give a 2.12 s
            // buffer before the reverb tail.
            float length = notes.Length * 0.13f + 1.6f;
            float[] s = Buffer(length);
            for (int i = 0; i < s.Length; i++)
            {
                float t = T(i);
                float v = 0f;
                for (int n = 0; n < notes.Length; n++)
                {
                    float start = n * 0.13f;
                    float age = t - start;
                    if (age < 0) continue;
                    v += Bell(notes[n], age, bright ? 2.2f : 3f) * (bright ? 0.28f : 0.3f);
                }
                if (bright)
                {
                    // A held high chord over the last notes.
                    float hold = t - notes.Length * 0.13f;
                    if (hold >= 0) v += (Bell(1046.5f, hold, 1.4f, 0.3f) + Bell(1318.5f, hold, 1.4f, 0.3f) + Bell(1568f, hold, 1.4f, 0.3f)) * 0.15f;
                }
                s[i] = v;
            }
            return Reverb(s, 0.4f);
        }

        // ---------------------------------------------------------------- pieces

        static float[] Buffer(float seconds) => new float[Mathf.CeilToInt(seconds * Rate)];
        static float T(int i) => i / (float)Rate;
        static float Noise(System.Random r) => (float)(r.NextDouble() * 2 - 1);
        static float Attack(float t, float time) => Mathf.Clamp01(t / time);

        /// <summary>Fast attack then an exponential decay.</summary>
        static float Env(float t, float attack, float decay)
        {
            // After the attack the level falls to 1/e in 0.35 * decay seconds. Env(t, 0.06, 2.4)
            // is at 37 percent 0.84 s after its peak.
            return t < attack ? t / attack : Mathf.Exp(-(t - attack) / (decay * 0.35f));
        }

        /// <summary>One-pole filters, the building block of a tiny synthesiser.</summary>
        sealed class Filter
        {
            float low, band;

            public float LowPass(float x, float cutoff)
            {
                // One-pole smoothing. At 900 Hz the coefficient is 1 - exp(-2π * 900 / 44100),
                // about 0.12. State carries between calls, so each Filter must serve one signal
                // stream. LowPass, HighPass and BandPass all share low, so an instance is used in
                // one mode only; two instances in series give a steeper slope.
                low += (1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Rate)) * (x - low);
                return low;
            }

            public float HighPass(float x, float cutoff) => x - LowPass(x, cutoff);

            public float BandPass(float x, float centre, float q)
            {
                // State-variable form. Capping the centre at Rate / 6, which is 7350 Hz, keeps f
                // at or below 1.
                float f = 2f * Mathf.Sin(Mathf.PI * Mathf.Min(centre, Rate / 6f) / Rate);
                low += f * band;
                // A larger q subtracts less band feedback, giving a narrower, more resonant peak.
                float high = x - low - band / q;
                band += f * high;
                return band;
            }
        }

        /// <summary>Scattered electrical crackle: sparks that jump, then ring out.</summary>
        sealed class Crackle
        {
            readonly System.Random r;
            readonly float rate, ring;
            float level;

            public Crackle(System.Random random, float perSecond, float decay)
            { r = random; rate = perSecond; ring = decay; }

            public float Next(float t)
            {
                // On average perSecond new sparks a second. Each gets a strength between 0.2 and 1
                // with a random sign.
                if (r.NextDouble() < rate / Rate)
                    level = (float)(r.NextDouble() * 0.8 + 0.2) * (r.NextDouble() < 0.5 ? -1 : 1);
                // The per-sample decay factor is exp(-600 * decay / Rate). With decay 30 a spark
                // drops to about two thirds on each sample; with decay 9, to about 0.885.
                level *= Mathf.Exp(-ring * 60f / Rate * 10f);
                // Multiplied by fresh noise, so each spark is a burst of hiss rather than a step.
                return level * (float)(r.NextDouble() * 2 - 1);
            }
        }

        static float Square(float phase) => Mathf.Sin(phase) >= 0 ? 1 : -1;

        /// <summary>A gliding phase: frequency moves smoothly from one value to another.</summary>
        static float Phase(float t, float from, float to, float rate)
        {
            // A near-zero rate would divide by k, so it falls back to a fixed frequency.
            if (Mathf.Abs(rate) < 0.001f) return 2 * Mathf.PI * from * t;
            float k = Mathf.Abs(rate);
            float area = (1f - Mathf.Exp(-k * t)) / k;
            // The result is the integral of a frequency that starts at from and approaches to with
            // time constant 1/|rate|, so the waveform stays continuous while the pitch glides.
            // Impact's 170 to 45 Hz glide at rate 12 is near 114 Hz after 0.05 s.
            return rate > 0 ? 2 * Mathf.PI * (to * t + (from - to) * area)
                            : 2 * Mathf.PI * (from * t + (to - from) * (t - area));
        }

        /// <summary>A fundamental with inharmonic partials, like a struck metal bell.</summary>
        static float Bell(float f, float t, float decay, float vibrato = 0f)
        {
            // vibrato is in percent: 0.25 swings the pitch by 0.25 percent either way at 5.5 Hz.
            float drift = 1f + vibrato * 0.01f * Mathf.Sin(t * 2 * Mathf.PI * 5.5f);
            // The fundamental is frequency-modulated at 3.5 times its pitch, with that modulation
            // fading over about a quarter second. A partial at 2.76 times the pitch decays 1.6
            // times faster than the whole.
            return (Mathf.Sin(2 * Mathf.PI * f * drift * t + 1.8f * Mathf.Exp(-t * 4) * Mathf.Sin(2 * Mathf.PI * f * 3.5f * t))
                    + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 2.76f * t) * Mathf.Exp(-t * decay * 1.6f))
                   * Mathf.Exp(-t * decay);
        }

        /// <summary>A small feedback-comb reverb so the sounds sit in the tree canopy.</summary>
        static float[] Reverb(float[] dry, float wet)
        {
            // Output runs half a second past the dry signal so the reverb can ring out. Every clip
            // is therefore 0.5 s longer than its Buffer.
            int tail = Rate / 2;
            float[] output = new float[dry.Length + tail];
            // Comb delays of 1116 to 1356 samples are about 25 to 31 ms at 44.1 kHz.
            int[] combLengths = { 1116, 1188, 1277, 1356 };
            float[][] combs = new float[4][];
            int[] combPos = new int[4];
            float[] damped = new float[4];
            for (int c = 0; c < 4; c++) combs[c] = new float[combLengths[c]];
            int[] allLengths = { 556, 441 };
            float[][] allpass = new float[2][];
            int[] allPos = new int[2];
            for (int a = 0; a < 2; a++) allpass[a] = new float[allLengths[a]];
            for (int i = 0; i < output.Length; i++)
            {
                float inDry = i < dry.Length ? dry[i] : 0f;
                float sum = 0;
                for (int c = 0; c < 4; c++)
                {
                    float v = combs[c][combPos[c]];
                    // Each comb's feedback is low-passed, so highs die faster, and then fed back
                    // at 0.8.
                    damped[c] = v * 0.6f + damped[c] * 0.4f;
                    combs[c][combPos[c]] = inDry + damped[c] * 0.8f;
                    combPos[c] = (combPos[c] + 1) % combLengths[c];
                    sum += v;
                }
                float v2 = sum * 0.25f;
                for (int a = 0; a < 2; a++)
                {
                    float buffered = allpass[a][allPos[a]];
                    float outA = -v2 + buffered;
                    allpass[a][allPos[a]] = v2 + buffered * 0.5f;
                    allPos[a] = (allPos[a] + 1) % allLengths[a];
                    v2 = outA;
                }
                // The dry part drops as wet rises: wet 0.4 keeps 80 percent of the dry signal.
                output[i] = inDry * (1f - wet * 0.5f) + v2 * wet;
            }
            // A gentle fade over the reverb tail so the sound never ends in a cut.
            float peak = 0;
            foreach (float v in output) peak = Mathf.Max(peak, Mathf.Abs(v));
            // Normalised to a 0.85 peak. A silent buffer is left as it is.
            float norm = peak > 0 ? 0.85f / peak : 1f;
            int tailStart = output.Length;
            for (int i = 0; i < output.Length; i++) output[i] *= norm;
            // The last 2000 samples, about 45 ms, ramp linearly to zero.
            for (int i = 0; i < 2000 && i < tailStart; i++)
                output[tailStart - 1 - i] *= i / 2000f;
            return output;
        }

        static AudioClip Clip(string name, float[] samples)
        {
            // Mono and not streamed, at the synthesis rate, so the sample count equals the frame
            // count.
            var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>A long, slowly moving drone and a pentatonic figure drifting over a bed
        /// of pad chords: a calm wonder rather than the combat tempo the fanfares need.</summary>
        static AudioClip Music()
        {
            int length = Rate * 16; // a 16-second loop
            float[] samples = new float[length];
            float[] padChords = { 110f, 130.81f, 146.83f, 98f };
            float[] phrase = { 220f, 261.63f, 293.66f, 329.63f, 293.66f, 261.63f, 196f, 220f };
            for (int i = 0; i < length; i++)
            {
                float t = i / (float)Rate;
                // Each pad chord holds 4 s, so the four chords fill the 16 s loop exactly. The
                // eight half-second plucks repeat every 4 s.
                int chord = (int)(t / 4f) % 4;
                float root = padChords[chord];
                float pad = (Sine(root, t) + Sine(root * 1.5f, t) * 0.55f + Sine(root * 2f, t) * 0.28f) * 0.07f;
                int note = (int)(t / 0.5f) % phrase.Length;
                float pluck = Sine(phrase[note], t) * Mathf.Exp(-(t % 0.5f) * 5f) * 0.075f;
                // Slow swell over each cycle so the loop never click.
                samples[i] = (pad + pluck) * Mathf.Min(1f, Mathf.Min(t, 16f - t) * 3f);
            }
            return Clip("MeldeMex ambience", samples);
        }

        static float Sine(float frequency, float time) => Mathf.Sin(time * frequency * Mathf.PI * 2f);

        void OnDestroy() { if (instance == this) instance = null; }
    }

    /// <summary>
    /// These values index the clips array. A new sound needs a clip assigned there too, or Play
    /// stays silent for it.
    /// </summary>
    public enum ArenaSound { Target, Bolt, Portal, Impact, Hurt, Breath, Down, Fanfare, Defeat, Nova, Storm, Smash, Thunder, EnemyAttack, EnemyDown, Select, Cast, Victory }
}
