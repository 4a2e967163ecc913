/*
 * Drives the arena's sun, skybox, ambient light, fog, post-processing grade, hero lantern, rain,
 * splashes and lightning from one of four presets. The stored Mode picks the target preset, or a
 * timed 180-second cycle for any other stored value; Update eases a working copy toward it each
 * frame and writes the result to lights, render settings and materials. Start must run first: it
 * clones the sky, finds the hero, builds the lantern, the grade volume and the rain, and reads the
 * floor's original smoothness. Static Darkness, IsNight, IsRaining and Current expose the state to
 * other code.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MeldeMex
{
    // Sky cycle for the arena: Day → Storm → Night, or one fixed look chosen
    // by the player.
    public sealed class WeatherDirector : MonoBehaviour
    {
        /// <summary>
        /// Directional light driven each frame; it may be left unset, and the sun is then skipped.
        /// </summary>
        public Light sun;

        /// <summary>
        /// 0 at full day exposure, 1 at deep night, recomputed every Update from the eased
        /// exposure.
        /// </summary>
        public static float Darkness { get; private set; }
        /// <summary>
        /// Both flags read the stored Mode, not the eased state, so they flip at once while the
        /// visuals still fade.
        /// </summary>
        public static bool IsNight => Mode == WeatherMode.Night || Mode == WeatherMode.NightStorm;
        public static bool IsRaining => Mode == WeatherMode.Storm || Mode == WeatherMode.NightStorm;
        // Which phase is on screen right now.
        public static string Current { get; private set; } = "Dia";

        /// <summary>
        /// Without this prefab no rain or splash emitters are built.
        /// </summary>
        public GameObject rainPrefab;

        /// <summary>
        /// Mode is kept in PlayerPrefs under this key and saved on each write; with no stored value
        /// it reads as NightStorm.
        /// </summary>
        const string Key = "cv.weather.v2";
        public static WeatherMode Mode
        {
            get => (WeatherMode)PlayerPrefs.GetInt(Key, (int)WeatherMode.NightStorm);
            set { PlayerPrefs.SetInt(Key, (int)value); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// Maps two flags to a mode, e.g. night true and raining false gives Night.
        /// </summary>
        public static void Set(bool night, bool raining) =>
            Mode = night ? (raining ? WeatherMode.NightStorm : WeatherMode.Night)
                         : (raining ? WeatherMode.Storm : WeatherMode.Day);

        /// <summary>
        /// One complete look; Update blends every numeric and colour field toward the target
        /// preset, while lightning switches at once.
        /// </summary>
        struct Preset
        {
            public float sun, exposure, atmosphere, rain, fogStart, fogEnd, pitch;
            public bool lightning;
            public Color sunColor, tint, ambientSky, ambientEquator, ambientGround, fog;
        }

        static readonly Preset Day = new Preset
        {
            sun = 1.25f, exposure = 0.9f, atmosphere = 0.65f, rain = 0f,
            fogStart = 48f, fogEnd = 100f, pitch = 52f,
            sunColor = new Color(1f, 0.97f, 0.88f), tint = new Color(0.38f, 0.68f, 1f),
            ambientSky = new Color(0.65f, 0.76f, 0.85f),
            ambientEquator = new Color(0.43f, 0.5f, 0.4f),
            ambientGround = new Color(0.25f, 0.3f, 0.22f),
            fog = new Color(0.58f, 0.76f, 0.84f)
        };
        static readonly Preset Storm = new Preset
        {
            sun = 0.38f, exposure = 0.42f, atmosphere = 1.7f, rain = 1f,
            fogStart = 18f, fogEnd = 70f, pitch = 62f, lightning = true,
            sunColor = new Color(0.72f, 0.78f, 0.9f), tint = new Color(0.3f, 0.34f, 0.4f),
            ambientSky = new Color(0.33f, 0.37f, 0.44f),
            ambientEquator = new Color(0.25f, 0.27f, 0.29f),
            ambientGround = new Color(0.14f, 0.15f, 0.15f),
            fog = new Color(0.3f, 0.34f, 0.4f)
        };
        static readonly Preset NightStorm = new Preset
        {
            sun = 0.2f, exposure = 0.07f, atmosphere = 0.5f, rain = 1f,
            fogStart = 8f, fogEnd = 52f, pitch = 38f, lightning = true,
            sunColor = new Color(0.5f, 0.62f, 1f), tint = new Color(0.08f, 0.12f, 0.28f),
            ambientSky = new Color(0.1f, 0.13f, 0.22f),
            ambientEquator = new Color(0.06f, 0.08f, 0.12f),
            ambientGround = new Color(0.03f, 0.035f, 0.045f),
            fog = new Color(0.045f, 0.06f, 0.1f)
        };
        static readonly Preset Night = new Preset
        {
            sun = 0.32f, exposure = 0.16f, atmosphere = 0.4f, rain = 0f,
            fogStart = 24f, fogEnd = 85f, pitch = 34f,
            sunColor = new Color(0.55f, 0.66f, 1f), tint = new Color(0.12f, 0.18f, 0.45f),
            ambientSky = new Color(0.13f, 0.17f, 0.32f),
            ambientEquator = new Color(0.08f, 0.1f, 0.17f),
            ambientGround = new Color(0.05f, 0.06f, 0.08f),
            fog = new Color(0.06f, 0.08f, 0.15f)
        };

        /// <summary>
        /// Both are per-scene instances, so SetFloat and SetColor calls leave the shared assets as
        /// they are.
        /// </summary>
        Material sky, floor;
        Light lantern;
        Volume grade;
        ColorAdjustments colour;
        Vignette vignette;
        Bloom bloom;
        Preset now;
        /// <summary>
        /// floorSmoothness stays -1 until the floor material is found; thunderAt of -1 means no
        /// thunder is pending.
        /// </summary>
        float cycleStart, nextFlash, flash, nextGust, floorSmoothness = -1f, thunderAt = -1f;
        ParticleSystem rain;
        ParticleSystem splashes;
        /// <summary>
        /// Base drop emission per second, scaled by the eased rain amount and the performance rain
        /// scale.
        /// </summary>
        float rainRate;
        Transform hero;
        /// <summary>
        /// Current lightning brightness from 0 to 1, added on top of sun, sky, ambient, exposure
        /// and bloom.
        /// </summary>
        float strobe;


        // --- sky ---
        void Start()
        {
            // Clone the skybox so the project's shared asset is never changed.
            if (RenderSettings.skybox)
            {
                sky = new Material(RenderSettings.skybox);
                RenderSettings.skybox = sky;
            }

            // Anchor for the timed cycle, so its phase starts at Day when the scene starts.
            cycleStart = Time.time;
            // Starting from the target itself means the scene opens in the chosen look with no
            // fade-in.
            now = Target();
            // The first flash cannot come sooner than three seconds after start.
            nextFlash = Time.time + 3f;
            // hero must be found before BuildLantern, which returns without a lantern when there
            // is no hero.
            var explorer = Object.FindAnyObjectByType<ExplorerController>();
            if (explorer) hero = explorer.transform;
            BuildLantern();
            BuildGrade();

            // Raise the arena floor's smoothness while it rains so it reads as wet stone.
            var floorObj = GameObject.Find("Arena floor");
            var fr = floorObj ? floorObj.GetComponent<Renderer>() : null;
            if (fr && fr.sharedMaterial && fr.sharedMaterial.HasProperty("_Smoothness"))
            {
                // Reading .material creates a per-renderer copy; the original smoothness is kept
                // as the dry value to lerp from.
                floor = fr.material;   // instance: the shared asset stays untouched
                floorSmoothness = floor.GetFloat("_Smoothness");
            }

            if (rainPrefab) BuildRain();
        }

        /// <summary>
        /// Returns the preset for the stored mode and updates Current as a side effect; any value
        /// other than the four modes falls through to the timed cycle.
        /// </summary>
        Preset Target()
        {
            var m = Mode;
            if (m == WeatherMode.Day) { Current = "Dia"; return Day; }
            if (m == WeatherMode.Storm) { Current = "Tempestade"; return Storm; }
            if (m == WeatherMode.Night) { Current = "Noite"; return Night; }
            if (m == WeatherMode.NightStorm) { Current = "Noite chuvosa"; return NightStorm; }

            // Worked case: 100 s after start, t is 100, which is at least 80 and below 120, so
            // Storm; at 200 s t wraps to 20 and Day returns.
            float t = (Time.time - cycleStart) % 180f;
            if (t < 80f) { Current = "Dia"; return Day; }
            if (t < 120f) { Current = "Tempestade"; return Storm; }
            Current = "Noite"; return Night;
        }

        void Update()
        {
            // Called every frame, so a Mode change from elsewhere is picked up on the next frame.
            var goal = Target();
            // First-order ease into the new weather. Tunable, never random.
            float k = 1f - Mathf.Exp(-Time.deltaTime / 1.6f);
            // k depends on frame time, so the fade speed is frame-rate independent: at 60 fps k is
            // about 0.0104, and about 63% of any gap closes in 1.6 seconds.
            now.sun = Mathf.Lerp(now.sun, goal.sun, k);
            now.exposure = Mathf.Lerp(now.exposure, goal.exposure, k);
            now.atmosphere = Mathf.Lerp(now.atmosphere, goal.atmosphere, k);
            // Rain moves linearly at 0.25 per second, so dry to full rain takes four seconds.
            now.rain = Mathf.MoveTowards(now.rain, goal.rain, Time.deltaTime / 4f);
            now.fogStart = Mathf.Lerp(now.fogStart, goal.fogStart, k);
            now.fogEnd = Mathf.Lerp(now.fogEnd, goal.fogEnd, k);
            now.pitch = Mathf.Lerp(now.pitch, goal.pitch, k);
            now.lightning = goal.lightning;
            now.sunColor = Color.Lerp(now.sunColor, goal.sunColor, k);
            now.tint = Color.Lerp(now.tint, goal.tint, k);
            now.fog = Color.Lerp(now.fog, goal.fog, k);
            now.ambientSky = Color.Lerp(now.ambientSky, goal.ambientSky, k);
            now.ambientEquator = Color.Lerp(now.ambientEquator, goal.ambientEquator, k);
            now.ambientGround = Color.Lerp(now.ambientGround, goal.ambientGround, k);

            // --- lightning, only while it is raining ---
            if (now.lightning && now.rain > 0.6f && Time.time >= nextFlash)
            {
                // Flashes come 4 to 10 seconds apart; after a switch to a stormy mode, rain needs
                // about 2.4 seconds to pass 0.6 before the first one.
                nextFlash = Time.time + Random.Range(4f, 10f);
                flash = 1f;
                // Light first, thunder 0.3 to 1.3 s later.
                thunderAt = Time.time + Random.Range(0.3f, 1.3f);
            }
            // The positive check skips the -1 "none pending" value; resetting it first ensures
            // each flash plays exactly one thunder.
            if (thunderAt > 0f && Time.time >= thunderAt)
            {
                thunderAt = -1f;
                ArenaAudio.Play(ArenaSound.Thunder, Random.Range(0.55f, 0.9f));
                ExplorerCamera.Shake(0.05f);
            }
            // While flash is above zero, the sine of flash times 40 switches between full and
            // one-fifth brightness, giving a flicker; e.g. flash 0.1 gives sin(4) of about -0.76,
            // so strobe is 0.02.
            strobe = flash > 0f
                ? flash * (Mathf.Sin(flash * 40f) > -0.3f ? 1f : 0.2f)
                : 0f;
            // At 3.2 per second a flash fades from 1 to 0 in about 0.31 seconds.
            flash = Mathf.Max(0f, flash - Time.deltaTime * 3.2f);

            // --- wind ---
            // A gust every 1.4 s while it rains.
            if (now.rain > 0.5f && Time.time >= nextGust)
            {
                // WindBoost.Gust is called every 1.4 seconds while eased rain stays above 0.5.
                nextGust = Time.time + 1.4f;
                WindBoost.Gust(1.6f);
            }

            // --- apply ---
            if (sun)
            {
                // Lightning adds up to 2.6 to the sun's intensity and pulls its colour toward a
                // cold white.
                sun.intensity = now.sun + strobe * 2.6f;
                sun.color = Color.Lerp(now.sunColor, new Color(0.85f, 0.9f, 1f), strobe);
                sun.transform.rotation = Quaternion.Euler(now.pitch, -35f, 0f);
            }
            if (sky)
            {
                // The sun's disc size follows exposure: 0.16 or less gives 0.02, 0.9 or more gives
                // 0.035, and Day's 0.9 gives the full size.
                sky.SetFloat("_Exposure", now.exposure + strobe * 1.2f);
                sky.SetFloat("_AtmosphereThickness", now.atmosphere);
                sky.SetColor("_SkyTint", now.tint);
                // The sun's disc is part of the sky shader, not a Light; it shrinks
                // as exposure drops.
                sky.SetFloat("_SunSize", Mathf.Lerp(0.02f, 0.035f,
                    Mathf.InverseLerp(0.16f, 0.9f, now.exposure)));
            }
            // Read each frame and used to lift ambient light, push fog farther out and soften the
            // vignette.
            float wisp = LightWisp.Strength;
            // The wisp lifts the ambient toward a neutral grey and pushes the fog back.
            var skyCol = Color.Lerp(now.ambientSky, new Color(0.42f, 0.48f, 0.58f), wisp * 0.55f);
            var eqCol = Color.Lerp(now.ambientEquator, new Color(0.32f, 0.35f, 0.40f), wisp * 0.55f);
            var gndCol = Color.Lerp(now.ambientGround, new Color(0.16f, 0.17f, 0.18f), wisp * 0.5f);
            // Trilight mode is set so the three separate ambient colours below take effect.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = skyCol + Color.white * (strobe * 0.5f);
            RenderSettings.ambientEquatorColor = eqCol + Color.white * (strobe * 0.3f);
            RenderSettings.ambientGroundColor = gndCol;
            RenderSettings.fogColor = Color.Lerp(now.fog, new Color(0.7f, 0.75f, 0.85f), strobe * 0.5f);
            RenderSettings.fogStartDistance = now.fogStart + wisp * 18f;
            RenderSettings.fogEndDistance = now.fogEnd + wisp * 40f;

            if (rain)
            {
                // The emitters follow the hero so the rain always falls around him.
                if (hero) rain.transform.position = hero.position + Vector3.up * 16f;
                var em = rain.emission;
                // Example: rain 0.5 with scale 1 gives 2800 × 0.5 = 1400 drops per second; dry
                // weather gives zero.
                em.rateOverTimeMultiplier = rainRate * now.rain * PerformanceSettings.RainScale;
                if (splashes)
                {
                    if (hero) splashes.transform.position = hero.position + Vector3.up * 0.06f;
                    var se = splashes.emission;
                    // Splashes use a fixed base of 1100 per second under the same rain and
                    // performance scaling.
                    se.rateOverTimeMultiplier = 1100f * now.rain * PerformanceSettings.RainScale;
                }
            }
            ArenaAudio.SetRain(now.rain);

            // One number drives the lantern and the whole night grade.
            var dk = Mathf.InverseLerp(0.9f, 0.08f, now.exposure);
            // Exposure 0.9 maps to 0 and 0.08 to 1: Storm's 0.42 gives about 0.59, Night's 0.16
            // about 0.90, and NightStorm's 0.07 clamps to 1.
            Darkness = dk;
            if (lantern)
            {
                float flicker = Mathf.PerlinNoise(Time.time * 5.3f, 0f) * 0.6f
                              + Mathf.PerlinNoise(Time.time * 17f, 3f) * 0.4f;
                // Two Perlin layers at different speeds give a flicker between 0 and 1; SmoothStep
                // keeps the lantern near zero through the day and quickly brighter at night.
                lantern.intensity = Mathf.SmoothStep(0f, 1f, dk) * (3.4f + flicker * 0.9f);
                // The light is turned off when its intensity would barely show.
                lantern.enabled = lantern.intensity > 0.02f;
            }
            if (grade)
            {
                // Darkness desaturates and adds contrast and a blue filter; only the lightning
                // strobe raises post-exposure.
                colour.saturation.value = Mathf.Lerp(0f, -38f, dk);
                colour.contrast.value = Mathf.Lerp(4f, 24f, dk);
                colour.colorFilter.value = Color.Lerp(Color.white, new Color(0.76f, 0.85f, 1f), dk);
                colour.postExposure.value = strobe * 0.8f;
                vignette.intensity.value = Mathf.Lerp(0.16f, 0.46f, dk) * (1f - wisp * 0.45f);
                bloom.intensity.value = Mathf.Lerp(0.25f, 1.3f, dk) + strobe;
            }
            if (floor)
                floor.SetFloat("_Smoothness", Mathf.Lerp(floorSmoothness, 0.68f, now.rain));
        }

        /// <summary>
        /// A warm, unshadowed point light parented to the hero, so it moves with him; its intensity
        /// is set in Update.
        /// </summary>
        void BuildLantern()
        {
            if (!hero) return;
            lantern = new GameObject("Hero lantern").AddComponent<Light>();
            lantern.transform.SetParent(hero, false);
            lantern.transform.localPosition = new Vector3(0.25f, 2.1f, 0.35f);
            lantern.type = LightType.Point;
            lantern.range = 11f;
            lantern.color = new Color(1f, 0.69f, 0.42f);
            lantern.shadows = LightShadows.None;
            // ForcePixel lights it per pixel rather than per vertex.
            lantern.renderMode = LightRenderMode.ForcePixel;
        }

        void BuildGrade()
        {
            // Post-processing has to be on for a volume to reach the screen.
            var cam = Camera.main;
            if (cam)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                if (data) data.renderPostProcessing = true;
            }

            var go = new GameObject("Weather grade");
            // A global volume at priority 10, created at runtime with its own profile, holds the
            // weather's overrides.
            grade = go.AddComponent<Volume>();
            grade.isGlobal = true;
            grade.priority = 10f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            grade.profile = profile;

            // Adding with overrides on makes every parameter of the three effects active, so
            // Update's values are the ones applied.
            colour = profile.Add<ColorAdjustments>(true);
            vignette = profile.Add<Vignette>(true);
            bloom = profile.Add<Bloom>(true);
            vignette.color.value = Color.black;
            vignette.smoothness.value = 0.45f;
            bloom.threshold.value = 0.9f;
            bloom.scatter.value = 0.65f;
        }

        void BuildRain()
        {
            var go = Instantiate(rainPrefab);
            go.name = "Rain";
            // Rotation is reset so the box shape lies flat and velocity, set in world space below,
            // is not tilted.
            go.transform.rotation = Quaternion.identity;
            // The particle system may be on the root or on a child; with neither, rain is left
            // unset and the rest of setup is skipped.
            rain = go.GetComponent<ParticleSystem>();
            if (!rain) rain = go.GetComponentInChildren<ParticleSystem>();
            if (!rain) return;

            var main = rain.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(24f, 30f);
            main.startLifetime = 1.1f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.09f, 0.14f);
            // Gravity is off; the fall comes from the velocity module alone.
            main.gravityModifier = 0f;
            // World-space particles stay where they spawned while Update moves the emitter with
            // the hero.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 7000;
            main.startRotation3D = false;
            main.startRotation = 0f;

            var shape = rain.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(48f, 1f, 48f);
            shape.rotation = new Vector3(90f, 0f, 0f) * 0f;
            shape.position = Vector3.zero;

            var vol = rain.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = 2.5f;   // a breath of gust
            vol.y = -26f;   // the fall itself
            vol.z = 1f;

            // With start speed zero, a drop's motion comes only from the velocity module.
            main.startSpeed = 0f;

            var r = rain.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each drop as a streak along its velocity.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.07f;
            r.lengthScale = 1.2f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // A self-contained material: URP Particles/Unlit with a generated
            // streak texture.
            r.sharedMaterial = RainMaterial();

            // Only the chosen system stays active; any other particle systems in the prefab are
            // switched off.
            foreach (var other in go.GetComponentsInChildren<ParticleSystem>())
                if (other != rain) other.gameObject.SetActive(false);

            rainRate = 2800f;
            var em = rain.emission;
            em.enabled = true;
            // Emission starts at zero and the system plays at once; Update sets the real rate each
            // frame.
            em.rateOverTimeMultiplier = 0f;
            rain.Play();

            BuildSplashes();

            // Subscribed only when rain was built; OnDestroy removes the handler.
            PerformanceSettings.Changed += ApplyRainBudget;
            ApplyRainBudget();
        }

        void OnDestroy()
        {
            // Unsubscribing stops the static event from calling into a destroyed component.
            PerformanceSettings.Changed -= ApplyRainBudget;
        }

        void ApplyRainBudget()
        {
            // Caps scale with the performance setting but keep a floor: scale 0.5 gives 3500
            // drops, scale 0.01 gives 70, raised to 300.
            float s = PerformanceSettings.RainScale;
            if (rain)
            {
                var m = rain.main;
                m.maxParticles = Mathf.Max(300, Mathf.CeilToInt(7000 * s));
            }
            if (splashes)
            {
                var m = splashes.main;
                m.maxParticles = Mathf.Max(100, Mathf.CeilToInt(1500 * s));
            }
        }

        // Ground splashes: expanding rings lying flat on the ground around the
        // hero. Zero start speed; Update keeps the emitter at the hero's feet.
        void BuildSplashes()
        {
            var go = new GameObject("Rain splashes");
            splashes = go.AddComponent<ParticleSystem>();
            // AddComponent plays a fresh emitter immediately, and the simulation
            // space cannot be changed while the system is playing. Keep it still
            // through the whole setup.
            splashes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = splashes.main;
            main.duration = 1f;
            main.loop = true;
            main.startLifetime = 0.38f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startColor = new Color(0.85f, 0.9f, 1f, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1500;
            // playOnAwake is off so the system does not start on its own; it is played explicitly
            // once setup is done.
            main.playOnAwake = false;

            var shape = splashes.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A thin 34 by 34 box spawns rings on one plane around the hero's feet.
            shape.scale = new Vector3(34f, 0.01f, 34f);

            var size = splashes.sizeOverLifetime;
            size.enabled = true;
            // Each ring grows from 0.2 to full size over its 0.38-second life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.2f, 1f, 1f));

            var col = splashes.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades from 1 to 0 over the lifetime, so rings vanish as they widen.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var em = splashes.emission;
            // Zero until Update sets the rate from the rain amount.
            em.rateOverTime = 0f;

            var r = go.GetComponent<ParticleSystemRenderer>();
            // Horizontal billboards keep the rings lying flat instead of facing the camera.
            r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            r.sharedMaterial = RippleMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            splashes.Play();
        }

        static Material RippleMaterial()
        {
            // Starts from the rain material so transparency settings are shared, then replaces the
            // texture and colour.
            var mat = RainMaterial();
            // A ring, not a dot: transparent at the centre, with a bright lip.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to -1..1 so r is the distance from the texture's
                    // centre.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Alpha peaks at 1 at r = 0.78 and falls to zero at 0.66 and 0.90; the centre
                    // and corners stay fully transparent.
                    float lip = Mathf.Clamp01(1f - Mathf.Abs(r - 0.78f) / 0.12f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, lip));
                }
            tex.Apply();
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", new Color(0.9f, 0.95f, 1f, 0.7f));
            return mat;
        }

        // Self-contained: a transparent URP/Particles/Unlit instance with a soft
        // streak texture generated in memory.
        static Material RainMaterial()
        {
            var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            var mat = new Material(sh) { name = "URP rain" };
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + 0.5f) / 32f * 2f - 1f, v = (y + 0.5f) / 32f * 2f - 1f;
                    // Alpha is strongest on the vertical centre line and reaches zero where |u| is
                    // 0.625; squaring sharpens the streak.
                    float line = Mathf.Clamp01(1f - Mathf.Abs(u) * 1.6f) * Mathf.Clamp01(1f - Mathf.Abs(v));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, line * line));
                }
            tex.Apply();
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", new Color(0.85f, 0.9f, 1f, 0.55f));
            // Together these switch the material to alpha-blended transparency with no depth
            // writes.
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Drawn in the transparent queue, after opaque geometry.
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return mat;
        }
    }
}
