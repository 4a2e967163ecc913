/*
 * Runs one timed natural-hazard event at a time (blizzard, landslide, tornado or tsunami) on top
 * of the study's weather, either started locally or mirrored from a shared realm hazard.
 * Initialize must run first: it stores the study, sets Current and loads the materials, meshes,
 * prefab and rumble clip that all later spawning uses. StartEvent picks an origin and direction,
 * searching for a shore or slope where the kind needs one, and builds the event's visuals.
 * LateUpdate then advances Age each frame and dispatches to a per-kind tick that moves visuals,
 * pushes and damages combat units and updates Message. In a shared world, starting and stopping
 * become realm commands, Age follows server time, ApplySharedEvent builds the event and its rocks,
 * and damage and unit movement are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using StylizedWater3;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.LightingV1
{
    /// <summary>
    /// The high execution order makes this component's LateUpdate run after those of components
    /// with a lower order value.
    /// </summary>
    [DefaultExecutionOrder(19990)]
    public sealed class WeatherEvents : MonoBehaviour
    {
        /// <summary>
        /// None means no event is running. The other names travel as strings: SendSharedEvent sends
        /// kind.ToString() and ApplySharedEvent parses the hazard kind with Enum.TryParse, so
        /// renaming a member changes what the shared path sends and accepts.
        /// </summary>
        public enum Kind { None, Blizzard, Landslide, Tsunami, Tornado }
        public Kind Active { get; private set; }
        /// <summary>
        /// Seconds since the event began. Local events add unscaled frame time, a non-negative
        /// TestAge replaces it, and shared events derive it from server milliseconds.
        /// </summary>
        public float Age { get; private set; }
        /// <summary>
        /// A 0 to 1 strength envelope that is computed only for blizzard and tornado; landslide and
        /// tsunami leave it at 0.
        /// </summary>
        public float Power { get; private set; }
        public Vector3 Origin { get; private set; }
        /// <summary>
        /// Normalized on every start. A tsunami uses the inland gradient from FindShore, a
        /// landslide the downhill direction from FindSlope, and the other kinds the hero's forward
        /// vector.
        /// </summary>
        public Vector3 Direction { get; private set; } = Vector3.forward;
        public string Message { get; private set; } = "Choose an event to test.";
        /// <summary>
        /// When 0 or more during a local event, LateUpdate uses this value as Age instead of
        /// advancing it, so the event holds at that moment. StartEvent and StopEvent both reset it
        /// to -1.
        /// </summary>
        public float TestAge = -1f;
        public LightingWeatherStudy study;
        Material markerMaterial;
        Material rockMaterial;
        Material dustMaterial;
        Mesh rockMesh;
        GameObject tornadoPrefab;
        GameObject funnel;
        ParticleSystem surgeSpray;
        LineRenderer funnelRing;
        /// <summary>
        /// The boat whose eventFlow and eventWaterHeight delegates currently point at this
        /// component; BindBoat and OnDestroy detach them.
        /// </summary>
        TravelBoat boundBoat;
        /// <summary>
        /// The weather index captured in StartEvent and restored by StopEvent after a blizzard or
        /// tornado.
        /// </summary>
        int previousWeather;
        float nextRock;
        AudioSource rumble;
        GameObject[] roundedRocks;
        string sharedId;
        /// <summary>
        /// The hazard's start time in server milliseconds; Age and the rock times are measured from
        /// it.
        /// </summary>
        double sharedStart;
        /// <summary>
        /// While true, StopEvent tears down the local state instead of sending a world-stop command
        /// to the realm.
        /// </summary>
        bool applyingShared;
        /// <summary>
        /// Every rock of the current landslide, pending or landed, local or shared. StopEvent
        /// clears the list after destroying the objects through transient.
        /// </summary>
        readonly List<Rock> rocks = new List<Rock>();
        readonly List<Transform> debris = new List<Transform>();
        /// <summary>
        /// Materials and objects that must outlive single events. Only OnDestroy destroys them.
        /// </summary>
        readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// Per-event objects created through New or CreateTornado. StopEvent destroys all of them.
        /// </summary>
        readonly List<GameObject> transient = new List<GameObject>();
        /// <summary>
        /// Holds each unit that the surge has already damaged in this event, so a unit loses health
        /// to the wave once only.
        /// </summary>
        readonly HashSet<CombatV1.StudyUnit> waveHits = new HashSet<CombatV1.StudyUnit>();
        /// <summary>
        /// The Time.time of each unit's last tornado damage, which limits that damage to one hit
        /// per second per unit.
        /// </summary>
        readonly Dictionary<CombatV1.StudyUnit, float> lastTornadoHit = new Dictionary<CombatV1.StudyUnit, float>();
        /// <summary>
        /// Shared rocks keyed by realm rock id, so repeated hazard updates create each rock once
        /// and remove it when its id disappears.
        /// </summary>
        readonly Dictionary<int, Rock> sharedRocks = new Dictionary<int, Rock>();
        public bool Surfing { get; private set; }
        public int Impacts { get; private set; }
        public int DamageHits { get; private set; }
        /// <summary>
        /// The number of rocks still waiting to land. TickRoundedRocks tops this up to 12 during a
        /// local landslide.
        /// </summary>
        public int Warnings { get { return rocks.Count(r => !r.impacted); } }
        public Vector3 FirstRockTarget { get { return rocks.Count == 0 ? Origin : rocks[0].target; } }
        public Vector3 FunnelPosition { get; private set; }
        /// <summary>
        /// The wave front's signed distance from Origin along Direction, where negative values lie
        /// seaward. It stays at -360 until Age 16 and then advances 10 m per second, so at Age 52
        /// it equals -360 + 36 × 10 = 0 and the front reaches Origin.
        /// </summary>
        public float SurgeFront { get { return -360f + Mathf.Max(0f, Age - 16f) * 10f; } }
        public float SurgeGain
        {
            get
            {
                // Zero outside a tsunami, so boats and shaders read no surge from other events.
                if (Active != Kind.Tsunami) return 0f;
                // Ramps from 0 to 1 over Age 16–22 and fades back over Age 84–98, which ends at
                // the tsunami's 98 s duration. At Age 19, (19 − 16) / 6 = 0.5 and SmoothStep gives
                // 0.5.
                return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Age - 16f) / 6f)) *
                    (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Age - 84f) / 14f)));
            }
        }

        public float Drawdown
        {
            get
            {
                if (Active != Kind.Tsunami) return 0f;
                // A half sine over the first 22 s that peaks at 2 when Age is 11 and stays 0 after
                // Age 22, once the clamp holds the argument at π.
                return Mathf.Sin(Mathf.Clamp01(Age / 22f) * Mathf.PI) * 2f;
            }
        }

        /// <summary>
        /// Set by Initialize. OnDestroy clears it only if it still points at this instance.
        /// </summary>
        public static WeatherEvents Current { get; private set; }

        T Load<T>(string path) where T : Object => SharedAssetLibrary.Load<T>(path);
        
        /// <summary>
        /// Registers the object for destruction in OnDestroy and returns it, so creating and
        /// registering fit in one expression.
        /// </summary>
        T Own<T>(T v) where T : Object { owned.Add(v); return v; }
        /// <summary>
        /// Creates a child object on layer 29, the only layer that MoveUnit's linecast tests. It
        /// records the object in transient so StopEvent destroys it.
        /// </summary>
        GameObject New(string name)
        {
            var g = new GameObject(name);
            g.layer = 29;
            g.transform.SetParent(transform);
            transient.Add(g);
            return g;
        }
        /// <summary>
        /// Throws InvalidOperationException when the rock mesh or the tornado prefab cannot be
        /// loaded. Because Initialize calls this first, such a failure also stops Initialize before
        /// the wind object is made. A missing rock material falls back to a new Lit material, and
        /// the dust texture is assigned from whatever Load returns.
        /// </summary>
        void CreateVisualLibrary()
        {
            markerMaterial = Own(new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")));
            markerMaterial.SetColor("_BaseColor", new Color(1f, .35f, .06f, 1f));
            var embedded = Load<Material>("Assets/LorbeVia/SaltrockRegion/v07/RegionalDetail/v05/Materials/Polish embedded rock.mat");
            rockMaterial = Own(embedded ? new Material(embedded) : new Material(Shader.Find("Universal Render Pipeline/Lit")));
            var rockSource = Load<GameObject>("Assets/Quaranix Studio/HSFiles/Models/Rock3.fbx");
            if (rockSource)
            {
                var filter = rockSource.GetComponentInChildren<MeshFilter>();
                if (filter) rockMesh = filter.sharedMesh;
            }
            if (!rockMesh) throw new System.InvalidOperationException("Purchased falling-rock mesh missing");
            tornadoPrefab = Load<GameObject>("Assets/Quaranix Studio/Wind Tornado/Prefabs/Wind tornado loop.prefab");
            if (!tornadoPrefab) throw new System.InvalidOperationException("Purchased tornado prefab missing");
            dustMaterial = Own(new Material(Shader.Find("RUNEWARD/Weather/Airborne mist and precipitation")));
            dustMaterial.SetTexture("_BaseMap", Load<Texture>("Assets/Elsalio/ElsalioStudio/SharedResources/Textures/ParticleEffects/T_SmokeSubUV_8X8.TGA"));
            dustMaterial.SetColor("_Tint", new Color(.62f, .61f, .58f, .55f));
            dustMaterial.SetFloat("_SoftDistance", 1.5f);
            dustMaterial.SetFloat("_CameraFade", .3f);
            dustMaterial.SetFloat("_LightResponse", .3f);
            // The rumble object is parented here but is not added to transient, so it survives
            // StopEvent and is reused by every event.
            var sound = new GameObject("Natural hazard rumble");
            sound.transform.SetParent(transform);
            rumble = sound.AddComponent<AudioSource>();
            rumble.loop = true; rumble.playOnAwake = false;
            rumble.clip = Load<AudioClip>("Assets/Quaranix Studio/Sand Effects pack/Sounds/SandTornado_SoundLoop.wav");
            // A spatial blend of 0 plays the clip as 2D sound, so its loudness does not depend on
            // the listener's position.
            rumble.spatialBlend = 0f;
        }
        /// <summary>
        /// Scales the shared rock mesh so its bounds diagonal equals the diameter. A mesh diagonal
        /// of 2 and a diameter of 0.7 give a scale of 0.35, and the 0.01 floor avoids dividing by
        /// zero on a degenerate mesh.
        /// </summary>
        GameObject Boulder(string name, float diameter)
        {
            var g = New(name);
            g.AddComponent<MeshFilter>().sharedMesh = rockMesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = rockMaterial;
            float size = rockMesh.bounds.size.magnitude;
            g.transform.localScale = Vector3.one * (diameter / Mathf.Max(.01f, size));
            return g;
        }
        /// <summary>
        /// Builds a closed 72-point world-space warning loop with the marker material. PlaceRing
        /// sets its points, here and again whenever the ring moves.
        /// </summary>
        LineRenderer Ring(string name, Vector3 center, float radius)
        {
            var line = New(name).AddComponent<LineRenderer>();
            line.sharedMaterial = markerMaterial;
            line.useWorldSpace = true; line.loop = true;
            line.positionCount = 72; line.widthMultiplier = .14f; line.numCornerVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            PlaceRing(line, center, radius);
            return line;
        }
        /// <summary>
        /// Spaces the points evenly around the circle and lifts each one to terrain height plus
        /// 0.1, so the ring follows slopes instead of cutting through them. With 72 points, index
        /// 18 gives an angle of π/2 and lands at +x radius from the centre.
        /// </summary>
        void PlaceRing(LineRenderer r, Vector3 p, float radius)
        {
            for (int i = 0; i < r.positionCount; i++)
            {
                float angle = (float)i / r.positionCount * Mathf.PI * 2f;
                var point = p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                point.y = RegionLayout.Height(point.x, point.z) + .1f;
                r.SetPosition(i, point);
            }
        }
        void CreateRockVolley(float when) { CreateRoundedVolley(when); }
        void TickRocks() { TickRoundedRocks(); }
        /// <summary>
        /// Makes a one-shot dust burst. The rate over time is 0 and Emit(count) fires once. The
        /// object stays in transient until StopEvent destroys it.
        /// </summary>
        ParticleSystem Dust(Vector3 position, int count, float size)
        {
            var g = New("Airborne impact dust");
            g.transform.position = position + Vector3.up * .4f;
            var ps = g.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before the main module is configured, because
            // Unity does not allow the duration to change while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false; main.duration = 4f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.3f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * .5f, size);
            main.maxParticles = 120;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission; emission.rateOverTime = 0f;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Hemisphere; shape.radius = 1.4f;
            // Plays the 8 by 8 sheet once over each particle's lifetime through the linear frame
            // curve.
            var sheet = ps.textureSheetAnimation; sheet.enabled = true; sheet.numTilesX = sheet.numTilesY = 8;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            var fade = ps.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient();
            // Alpha rises from 0 to 0.35 at 18% of the lifetime and falls back to 0, so each puff
            // fades in and out.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.35f, .18f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = dustMaterial;
            ps.Play(); ps.Emit(count);
            return ps;
        }
        /// <summary>
        /// Makes a visual-only copy of the tornado prefab. Its colliders are removed, its scripts
        /// are disabled, its children are moved to layer 29 and each material is copied into owned,
        /// with a particle shader substituted where the original is missing or unsupported.
        /// </summary>
        void CreateTornado()
        {
            funnel = Instantiate(tornadoPrefab, transform);
            funnel.name = "Quaranix weather tornado — runtime copy";
            transient.Add(funnel);
            foreach (var t in funnel.GetComponentsInChildren<Transform>()) t.gameObject.layer = 29;
            foreach (var c in funnel.GetComponentsInChildren<Collider>()) Destroy(c);
            foreach (var mono in funnel.GetComponentsInChildren<MonoBehaviour>()) mono.enabled = false;
            foreach (var renderer in funnel.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i]) continue;
                    var copy = Own(new Material(materials[i]));
                    if (!copy.shader || !copy.shader.isSupported) copy.shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
            }
            // This is the starting scale only; TickTornado rescales the funnel every frame with
            // Power.
            funnel.transform.localScale = Vector3.one * 5f;
            foreach (var ps in funnel.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                main.loop = true;
                // Lowers each particle system's limit to 700 where it was higher.
                main.maxParticles = Mathf.Min(main.maxParticles, 700);
                ps.Play();
            }
            funnelRing = Ring("Tornado danger boundary", Origin, 18f);
            // Adds 14 debris boulders whose diameters cycle through 0.35, 0.53, 0.71 and 0.89 by i
            // % 4.
            for (int i = 0; i < 14; i++) debris.Add(Boulder("Wind-carried debris", .35f + i % 4 * .18f).transform);
        }
        void TickTornado()
        {
            // Ramps in over the first 8 s and fades over Age 44–52, which ends at the tornado's 52
            // s duration.
            Power = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Age / 8f)) * (1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01((Age - 44f) / 8f)));
            study.weatherAir.TornadoStorm = Power;
            var side = Vector3.Cross(Vector3.up, Direction);
            // From Age 8 to 44 the funnel travels from 65 m ahead of Origin to 65 m behind it
            // along Direction. It also sways up to 12 m sideways with a period of about 37 s (2π /
            // 0.17). At Age 26 the travel is 0.5, which puts the funnel beside Origin.
            float travel = Mathf.Clamp01((Age - 8f) / 36f);
            var position = Origin + Direction * Mathf.Lerp(65f, -65f, travel) + side * (Mathf.Sin(Age * .17f) * 12f);
            position.y = RegionLayout.Height(position.x, position.z);
            FunnelPosition = position;
            funnel.transform.position = FunnelPosition;
            funnel.transform.localScale = Vector3.one * (5f * Mathf.Max(.05f, Power));
            PlaceRing(funnelRing, FunnelPosition, 18f);
            funnelRing.widthMultiplier = .18f;
            // Each debris piece orbits at its own speed and phase. Heights step from 2 to 17 m by
            // i % 7, and the orbit radius grows with height. The whole offset is scaled by Power,
            // so the debris draws into the funnel as the tornado fades.
            for (int i = 0; i < debris.Count; i++)
            {
                float angle = Age * (1.5f + i * .035f) + i * 2.4f;
                float height = 2f + i % 7 * 2.5f;
                float orbit = 3f + height * .18f;
                debris[i].position = FunnelPosition + new Vector3(Mathf.Sin(angle) * orbit, height, Mathf.Cos(angle) * orbit) * Power;
                debris[i].Rotate(new Vector3(110f, 170f, 85f) * Time.deltaTime);
            }
            // Units are affected only once the funnel has formed, and only within 26 m
            // horizontally and 20 m vertically.
            if (Age >= 8f)
                foreach (var unit in Units)
                {
                    float distance = FlatDistance(unit.transform.position, FunnelPosition);
                    if (distance > 26f || Mathf.Abs(unit.transform.position.y - FunnelPosition.y) > 20f) continue;
                    var inward = Vector3.ProjectOnPlane(FunnelPosition - unit.transform.position, Vector3.up).normalized;
                    var swirl = Vector3.Cross(Vector3.up, inward);
                    // The pull falls off linearly to 0 at 26 m. At 13 m with Power 1 it is 0.5,
                    // which moves the unit about 2.5 m/s inward and 1 m/s sideways.
                    float pull = Mathf.Clamp01(1f - distance / 26f) * Power;
                    MoveUnit(unit, (inward * 5f + swirl * 2f) * pull * Time.deltaTime);
                    // Inside 8 m a unit takes 8 damage, at most once per second.
                    if (distance < 8f && (!lastTornadoHit.TryGetValue(unit, out float last) || Time.time - last >= 1f))
                    {
                        lastTornadoHit[unit] = Time.time;
                        Damage(unit, 8f);
                    }
                }
            Message = Age < 8f ? "Tornado forming — leave its path" : "Tornado · strong pull near the funnel";
        }
        /// <summary>
        /// Reuses Dust to get a particle system with the dust material, then turns it into looping
        /// crest spray. The box emitter is 340 m wide, and UpdateSurgeSpray drives its emission
        /// rate.
        /// </summary>
        void CreateSurgeSpray()
        {
            surgeSpray = Dust(Origin, 0, 4f);
            surgeSpray.name = "Tsunami crest spray";
            // Stopped again before the duration changes, because Dust left the system playing.
            surgeSpray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = surgeSpray.main;
            main.loop = true; main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.6f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(.6f, 1.8f);
            main.maxParticles = 900;
            main.startColor = new Color(.9f, .96f, 1f, .8f);
            var shape = surgeSpray.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(340f, .3f, 1.5f);
            var velocity = surgeSpray.velocityOverLifetime; velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = Direction.x * 3f; velocity.y = 2f; velocity.z = Direction.z * 3f;
            surgeSpray.Play();
        }
        /// <summary>
        /// Places the spray on the crest at SurgeFront, at a height of 14 × SurgeGain, which
        /// matches the peak surge height. Facing Direction lays the box's wide axis across the
        /// wave, and the rate reaches 65 particles per second at full gain.
        /// </summary>
        void UpdateSurgeSpray()
        {
            if (!surgeSpray) return;
            var crest = Origin + Direction * SurgeFront;
            crest.y = 14f * SurgeGain;
            surgeSpray.transform.SetPositionAndRotation(crest, Quaternion.LookRotation(Direction));
            var emission = surgeSpray.emission; emission.rateOverTime = SurgeGain * 65f;
        }
        /// <summary>
        /// Clears the surge shader globals in case an earlier run left them set. The wind object
        /// goes beside this one under the same parent and is owned, so OnDestroy removes it.
        /// </summary>
        public void Initialize(LightingWeatherStudy s)
        {
            study = s; Current = this;
            ClearSurgeGlobals();
            CreateVisualLibrary();
            var wind = Own(new GameObject("Saltrock regional wind ambience"));
            wind.transform.SetParent(transform.parent);
            wind.AddComponent<RegionAmbientWind>().study = s;
        }
        /// <summary>
        /// Returns false when the study is not ready or the terrain does not suit the kind, and
        /// then only Message explains why. In a shared world it passes the request to
        /// SendSharedEvent and builds nothing locally.
        /// </summary>
        public bool StartEvent(Kind kind)
        {
            if (SharedWorld) return SendSharedEvent(kind);
            if (kind == Kind.None) { StopEvent(); return true; }
            if (!study || !study.Ready) return false;
            var desired = study.controls.Hero.position;
            // In god mode the event centres on the ground below the camera instead of on the hero.
            if (RegionGodMode.Current && RegionGodMode.Current.God)
            {
                desired = study.controls.cameraControl.transform.position;
                desired.y = RegionLayout.Height(desired.x, desired.z);
            }
            Vector3 origin = desired;
            Vector3 direction = study.controls.Hero.forward;
            if (kind == Kind.Tsunami && !FindShore(desired, out origin, out direction))
            {
                Message = "Tsunami needs an exposed coast. Move closer to the sea.";
                return false;
            }
            if (kind == Kind.Landslide && !FindSlope(desired, out origin, out direction))
            {
                Message = "Landslide needs a mountainside. Move closer to a steep slope.";
                return false;
            }
            // The previous event is stopped before the state is reset. previousWeather is read
            // after that stop has restored the weather, so it never records a blizzard or tornado
            // sky.
            StopEvent();
            previousWeather = study.weather;
            // Original mode is left first, because LateUpdate stops any event while Original is
            // set.
            if (study.Original) study.SetOriginal(false);
            Active = kind; Age = Power = 0f; TestAge = -1f;
            Origin = origin; Direction = direction.normalized;
            Impacts = DamageHits = 0;
            nextRock = 0f;
            if (kind == Kind.Blizzard) study.SetWeather(3, false);
            else if (kind == Kind.Tornado) { study.SetWeather(2, false); study.weatherAir.BeginTornadoStorm(); }
            if (kind == Kind.Landslide) CreateRockVolley(0f);
            if (kind == Kind.Tornado) CreateTornado();
            if (kind == Kind.Tsunami) CreateSurgeSpray();
            Message = kind == Kind.Tsunami ? "Sea retreating — reach high ground or ride the surge." :
                kind == Kind.Landslide ? "Rockfall! Leave the marked ground." :
                kind == Kind.Blizzard ? "Blizzard approaching — find shelter." : "Tornado approaching — keep away from the funnel.";
            if (study.controls.hud) study.controls.hud.Notify(Message);
            // The rumble starts quietly; LateUpdate sets its volume each frame.
            if (rumble) { rumble.volume = .05f; rumble.Play(); }
            return true;
        }
        /// <summary>
        /// In a shared world it only asks the realm to stop. The local teardown runs when
        /// ClearSharedEvent or OnDestroy call back in with applyingShared set.
        /// </summary>
        public void StopEvent()
        {
            if (SharedWorld && !applyingShared)
            {
                SendSharedEvent(Kind.None);
                return;
            }
            // Only blizzard and tornado change the study's weather, so only they restore
            // previousWeather.
            bool restoreWeather = Active == Kind.Blizzard || Active == Kind.Tornado;
            Active = Kind.None; Power = Age = 0f; TestAge = -1f; Surfing = false;
            if (study && study.weatherAir) { study.weatherAir.Blizzard = 0; study.weatherAir.TornadoStorm = 0; }
            // Undoes the movement slowdown that the blizzard applies to the player.
            if (StudyCombat.Current && StudyCombat.Current.player) StudyCombat.Current.player.environmentMoveScale = 1f;
            if (restoreWeather && !SharedWorld && study && study.Ready && !study.Original) study.SetWeather(previousWeather, false);
            // Destroys every transient object, including rock bodies, markers, the funnel, the
            // spray and dust, before the lists are cleared. sharedRocks is cleared separately by
            // ClearSharedEvent.
            foreach (var g in transient) if (g) Destroy(g);
            transient.Clear(); rocks.Clear(); debris.Clear(); waveHits.Clear(); lastTornadoHit.Clear(); funnel = null; surgeSpray = null;
            if (rumble) rumble.Stop();
            ClearSurgeGlobals(); Message = "Event stopped. Regular weather restored.";
        }            
        /// <summary>
        /// BindBoat runs before the idle check, so the boat delegates stay attached even when no
        /// event is running.
        /// </summary>
        void LateUpdate()
        {
            if (!study || !study.Ready) return;
            BindBoat();
            if (Active == Kind.None) return;
            if (study.Original) { StopEvent(); return; }
            // Unscaled time keeps local events advancing when the time scale changes. Shared Age
            // is clamped at 0 in case the server clock is earlier than the start.
            Age = SharedWorld ? (float)System.Math.Max(0, (RealmV1.SaltrockRealm.Shared.ServerNow - sharedStart) / 1000.0) :
                TestAge >= 0f ? TestAge : Age + Time.unscaledDeltaTime;
            // Durations are landslide 60 s, tornado 52 s, tsunami 98 s and blizzard 75 s. A shared
            // event that has ended only stops ticking here, and its teardown waits for
            // ClearSharedEvent.
            float duration = Active == Kind.Landslide ? 60f : Active == Kind.Tornado ? 52f : Active == Kind.Tsunami ? 98f : 75f;
            if (Age >= duration) { if (!SharedWorld) StopEvent(); return; }
            var combat = StudyCombat.Current;
            var player = combat ? combat.player : null;
            switch (Active)
            {
                case Kind.Blizzard:
                    // Ramps in over 18 s and fades over Age 62–75.
                    Power = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Age / 18f)) * (1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01((Age - 62f) / 13f)));
                    study.weatherAir.Blizzard = Power;
                    // Shelter reduces the slowdown. At Power 1 with no shelter the scale is 0.35;
                    // with Shelter 1 the lerp factor is 0.2 and the scale is about 0.87.
                    if (player && !SharedWorld) player.environmentMoveScale = Mathf.Lerp(1f, 0.35f, Power * (1f - study.weatherAir.Shelter * 0.8f));
                    Message = Power < 0.3f ? "Blizzard building — seek shelter." : "Blizzard · whiteout · movement reduced";
                    break;
                case Kind.Landslide: TickRocks(); Message = "Rockfall · avoid the pulsing ground markers"; break;
                case Kind.Tornado: TickTornado(); break;
                case Kind.Tsunami: TickSurge(); break;
            }
            // Silent for blizzards. The tsunami rumble follows the larger of SurgeGain and 40% of
            // Drawdown, and the other kinds ramp from 0.06 to 0.42 over the first 8 s.
            if (rumble) rumble.volume = Active == Kind.Blizzard ? 0f : Mathf.Lerp(.06f, .42f,
                Active == Kind.Tsunami ? Mathf.Max(SurgeGain, Drawdown * .4f) : Mathf.Clamp01(Age / 8f));
        }
        bool IsGod => RegionGodMode.Current && RegionGodMode.Current.God;
        /// <summary>
        /// Skips shared worlds, missing or dead units, and the player while in god mode or dead.
        /// DamageHits counts only hits for which Hit reports a value above 0.
        /// </summary>
        void Damage(CombatV1.StudyUnit unit, float amount)
        {
            if (SharedWorld) return;
            if (!unit || !unit.Alive || (unit.player && (IsGod || study.controls.dead))) return;
            if (unit.Hit(amount, null) > 0)
            {
                DamageHits++;
            }
        }
        /// <summary>
        /// Each call moves a unit by at most 1 m. The player is moved only through an enabled
        /// CharacterController and never while in god mode, dead or in a vehicle. Other units move
        /// unless a linecast from Aim to the new spot hits layer 29, and they are then snapped to
        /// terrain height plus 0.08.
        /// </summary>
        void MoveUnit(CombatV1.StudyUnit unit, Vector3 displacement)
        {
            if (SharedWorld) return;
            if (!unit || !unit.Alive || displacement.sqrMagnitude < .000001f) return;
            displacement = Vector3.ClampMagnitude(displacement, 1f);
            if (unit.player)
            {
                if (IsGod || study.controls.dead || study.controls.vehicles.Active) return;
                var cc = unit.GetComponent<CharacterController>();
                if (cc && cc.enabled) { cc.Move(displacement); return; }
                return;
            }
            var next = unit.transform.position + displacement;
            if (Physics.Linecast(unit.Aim, next + Vector3.up * .7f, 1 << 29, QueryTriggerInteraction.Ignore)) return;
            next.y = RegionLayout.Height(next.x, next.z) + .08f;
            unit.transform.position = next;
        }
        /// <summary>
        /// Empty in a shared world or without a combat system, which switches off all local damage
        /// and pushing.
        /// </summary>
        IEnumerable<CombatV1.StudyUnit> Units => SharedWorld || !StudyCombat.Current ? System.Linq.Enumerable.Empty<CombatV1.StudyUnit>() :
            StudyCombat.Current.units.Where(u => u && u.Alive);
        /// <summary>
        /// The vectors are copies, so flattening them does not change the caller's values.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
        /// <summary>
        /// Scans a 600 m square around here in 8 m steps, 76 × 76 samples. A candidate must be near
        /// sea level (−0.9 to 1.5), within 100 m of the coast, on a slope, with the point 65 m down
        /// the slope below −1.5. The score favours nearby samples close to height 0: a sample 40 m
        /// away at height 1 scores 1600 + 20 = 1620. It returns false with inland set to zero when
        /// nothing qualifies.
        /// </summary>
        public static bool FindShore(Vector3 here, out Vector3 shore, out Vector3 inland)
        {
            shore = here; inland = Vector3.zero; float best = float.MaxValue;
            for (float z = -300f; z <= 300f; z += 8f) for (float x = -300f; x <= 300f; x += 8f)
            {
                var p = here + new Vector3(x, 0f, z); float h = RegionLayout.Height(p.x, p.z);
                if (h < -.9f || h > 1.5f) continue; if (RegionLayout.CoastDistance(new Vector2(p.x, p.z)) > 100f) continue;
                // Central differences over 12 m give the uphill gradient, which later becomes the
                // inland direction.
                var grad = new Vector3(RegionLayout.Height(p.x + 6f, p.z) - RegionLayout.Height(p.x - 6f, p.z), 0f,
                    RegionLayout.Height(p.x, p.z + 6f) - RegionLayout.Height(p.x, p.z - 6f));
                if (grad.sqrMagnitude < .01f) continue; grad.Normalize();
                var deep = p - grad * 65f;
                if (RegionLayout.Height(deep.x, deep.z) > -1.5f) continue;
                float score = x * x + z * z + Mathf.Abs(h) * 20f;
                if (score < best) { best = score; p.y = 0; shore = p; inland = grad; }
            }
            return best < float.MaxValue;
        }
        /// <summary>
        /// Scans ±90 m in 6 m steps, 31 × 31 samples, for ground at least 2 m high whose grade is
        /// between 0.12 and 0.85, where a 3 m rise over the 10 m span gives 0.3. The point 24 m
        /// further uphill must be at least 5 m higher. The nearest sample wins, and down points
        /// downhill.
        /// </summary>
        public static bool FindSlope(Vector3 here, out Vector3 landing, out Vector3 down)
        {
            landing = here; down = Vector3.forward; float best = float.MaxValue;
            for (float z = -90f; z <= 90f; z += 6f) for (float x = -90f; x <= 90f; x += 6f)
            {
                var p = here + new Vector3(x, 0f, z); p.y = RegionLayout.Height(p.x, p.z); if (p.y < 2f) continue;
                var slope = new Vector3(RegionLayout.Height(p.x + 5f, p.z) - RegionLayout.Height(p.x - 5f, p.z), 0f,
                    RegionLayout.Height(p.x, p.z + 5f) - RegionLayout.Height(p.x, p.z - 5f));
                float grade = slope.magnitude / 10f; if (grade < .12f || grade > .85f) continue;
                slope.Normalize(); var lower = p + slope * 24f;
                if (RegionLayout.Height(lower.x, lower.z) - p.y < 5f) continue;
                float score = x * x + z * z; if (score < best) { best = score; landing = p; down = -slope; }
            }
            return best < float.MaxValue;
        }
        /// <summary>
        /// Returns the signed water offset at p inside a corridor that is full within 180 m
        /// sideways and fades to nothing at 260 m. The crest is a Gaussian around SurgeFront, 24 m
        /// wide inland and 58 m wide seaward, minus the drawdown centred 45 m seaward. At Age 52
        /// the front is 0 and the gain is 1, so a point 24 m inland on the axis gets 14 × e⁻¹,
        /// about 5.2.
        /// </summary>
        public float SurgeHeight(Vector3 p)
        {
            if (Active != Kind.Tsunami) return 0f;
            var d = p - Origin; float ahead = Vector3.Dot(d, Direction);
            float lateral = Vector3.Dot(d, new Vector3(-Direction.z, 0, Direction.x));
            float corridor = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(180f, 260f, Mathf.Abs(lateral)));
            float fromFront = ahead - SurgeFront;
            float s = fromFront / (fromFront > 0 ? 24f : 58f);
            float crest = Mathf.Exp(-s * s);
            float seaward = Mathf.Exp(-Mathf.Pow((ahead + 45f) / 110f, 2f));
            return corridor * (14f * SurgeGain * crest - Drawdown * seaward);
        }
        /// <summary>
        /// The flow runs along Direction at 1.65 × height, capped at 13; a 5 m height gives 8.25
        /// m/s. After Age 76 a backflow of up to 1.5 m/s builds over 8 s, scaled by height up to 1.
        /// </summary>
        public Vector3 SurgeFlow(Vector3 p)
        {
            if (Active != Kind.Tsunami) return Vector3.zero;
            float height = Mathf.Max(0f, SurgeHeight(p));
            float recede = Age > 76f ? -1.5f * Mathf.Clamp01((Age - 76f) / 8f) : 0f;
            return Direction * (Mathf.Min(13f, height * 1.65f) + recede * Mathf.Clamp01(height));
        }
        /// <summary>
        /// A boat can surf only when it is piloted, the surge under it exceeds 0.75, it heads
        /// within about 69° of Direction (the dot product above 0.35), its speed exceeds 0.7 and
        /// its hull tilts less than 36°.
        /// </summary>
        public bool CanSurf(TravelBoat boat)
        {
            return boat && boat.Piloted && Active == Kind.Tsunami && SurgeHeight(boat.transform.position) > .75f &&
                Vector3.Dot(boat.transform.forward, Direction) > .35f && boat.speed > .7f &&
                Vector3.Angle(boat.hull.up, Vector3.up) < 36f;
        }
        /// <summary>
        /// Publishes origin and direction in xz, then front, crest width, height and corridor, then
        /// an on flag with the drawdown, all for shaders. It then updates surfing and the spray
        /// before it handles the units.
        /// </summary>
        void TickSurge()
        {
            Shader.SetGlobalVector("_StudySurgeOrigin", new Vector4(Origin.x, Origin.z, Direction.x, Direction.z));
            Shader.SetGlobalVector("_StudySurgeShape", new Vector4(SurgeFront, 24f, 14f * SurgeGain, 260f));
            Shader.SetGlobalVector("_StudySurgeState", new Vector4(1f, Drawdown, 0f, 0f));
            var boat = study.controls.vehicles.boat; Surfing = CanSurf(boat);
            UpdateSurgeSpray();
            foreach (var unit in Units)
            {
                float surgeHeight = SurgeHeight(unit.transform.position);
                bool rowing = unit.player && study.controls.vehicles.mode == TravelVehicles.Mode.Rowing;
                // Skips units where the surge is below 0.7, units not rowing that stand more than
                // 0.55 above the ocean surface, and the rowing player while surfing.
                if (surgeHeight < .7f || (!rowing && unit.transform.position.y + .55f > study.ocean.Height(unit.transform.position)) ||
                    (rowing && Surfing)) continue;
                // Each unit that is hit loses 25% of its maximum health once per event, and units
                // not rowing are carried at 80% of the flow.
                if (waveHits.Add(unit)) Damage(unit, unit.maxHealth * .25f);
                if (!rowing) MoveUnit(unit, SurgeFlow(unit.transform.position) * Time.deltaTime * .8f); 
            }
            Message = Age < 16f ? "Tsunami warning · sea retreating · reach high ground" :
                Surfing ? "SURFING · steer with the wave to ride safely" :
                Age < 80f ? "Tsunami surge · high ground or surf with the wave" : "Tsunami receding";
        }
        /// <summary>
        /// Swaps the delegates only when the boat changes. The water-height delegate reads the
        /// ocean, while the flow delegate returns zero outside a tsunami.
        /// </summary>
        void BindBoat()
        {
            var boat = study.controls.vehicles ? study.controls.vehicles.boat : null;
            if (boat == boundBoat) return;
            if (boundBoat) { boundBoat.eventFlow = null; boundBoat.eventWaterHeight = null; }
            if ((boundBoat = boat))
            {
                boat.eventFlow = SurgeFlow;
                boat.eventWaterHeight = p => study.ocean.Height(p);
            }
        }
        /// <summary>
        /// Zeroes the state and shape vectors that TickSurge sets; the origin vector keeps its last
        /// value.
        /// </summary>
        static void ClearSurgeGlobals()
        {
            Shader.SetGlobalVector("_StudySurgeState", Vector4.zero); Shader.SetGlobalVector("_StudySurgeShape", Vector4.zero);
        }
        /// <summary>
        /// Uses GUILayout, so it must be called from an OnGUI pass. The Stop button appears only
        /// while an event is active.
        /// </summary>
        public void DrawControls()
        {
            GUILayout.Space(5); GUILayout.BeginHorizontal(); GUILayout.Label("WEATHER EVENTS");
            if (Active != Kind.None && GUILayout.Button("Stop", GUILayout.Width(70))) StopEvent(); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach (var kind in new[] { Kind.Blizzard, Kind.Landslide }) if (GUILayout.Button(kind.ToString())) StartEvent(kind);
            GUILayout.EndHorizontal(); GUILayout.BeginHorizontal();
            foreach (var kind in new[] { Kind.Tsunami, Kind.Tornado }) if (GUILayout.Button(kind.ToString())) StartEvent(kind);
            GUILayout.EndHorizontal(); GUILayout.Label(Message, GUI.skin.label);
        }
        /// <summary>
        /// Sets applyingShared so StopEvent tears down locally instead of sending a command. It
        /// then detaches the boat, destroys the owned objects and clears Current only if it still
        /// points here.
        /// </summary>
        void OnDestroy() { applyingShared = true; StopEvent(); if (boundBoat) { boundBoat.eventFlow = null; boundBoat.eventWaterHeight = null; } foreach (var o in owned) if (o) Destroy(o); if (Current == this) Current = null; }
        #region Shared real-time events and configurable visual studies
        public int BoulderCount => rocks.Count;
        /// <summary>
        /// Counts rocks whose body exists and is active, which covers falling rocks and landed
        /// rocks during their first 7 s.
        /// </summary>
        public int VisibleBoulders => rocks.Count(r => r.body && r.body.activeSelf);

        /// <summary>
        /// Loads rounded boulder variants 01 to 04 on first use and throws if any of them is
        /// missing.
        /// </summary>
        void LoadRoundBoulders()
        {
            roundedRocks = Enumerable.Range(1, 4)
                .Select(i => Load<GameObject>($"Assets/Elsalio/ElsalioStudio/DreamscapeDreadmarsh/Prefabs/Stones/PF_Dreadmarsh_RoundRock_{i:00}.prefab"))
                .ToArray();
            if (roundedRocks.Any(p => !p)) throw new System.InvalidOperationException("Purchased rounded boulder prefabs unavailable.");
        }
        /// <summary>
        /// Puts a visual-only instance under a root, shifts the instance so the centre of its
        /// renderer bounds sits at the root, and scales the root so the longest side equals
        /// diameter. A longest side of 5 and a diameter of 3 give 0.6. The prefab needs at least
        /// one MeshRenderer, and variants repeat every four.
        /// </summary>
        GameObject RoundBoulder(int variant, float diameter)
        {
            if (roundedRocks == null) LoadRoundBoulders();
            var root = New("Rounded landslide boulder");
            var instance = Object.Instantiate(roundedRocks[variant % roundedRocks.Length], root.transform);
            foreach (var t in instance.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 29;
            foreach (var c in instance.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var mono in instance.GetComponentsInChildren<MonoBehaviour>(true)) mono.enabled = false;
            var renderers = instance.GetComponentsInChildren<MeshRenderer>(true);
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            instance.transform.position += root.transform.position - bounds.center;
            float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            root.transform.localScale = Vector3.one * (diameter / Mathf.Max(0.01f, longest));
            return root;
        }
        /// <summary>
        /// Twelve boulders land between 3.5 s and 6.47 s after when, each 0.27 s after the one
        /// before.
        /// </summary>
        void CreateRoundedVolley(float when)
        {
            for (int i = 0; i < 12; i++) SpawnBoulder(when, 3.5f + i * .27f);
        }
        /// <summary>
        /// Makes up to 70 random attempts around the hero, or around the camera in god mode,
        /// falling back to Origin beyond 75 m. The first 45 attempts stay within 34 m and the rest
        /// within 48 m. A spot is rejected if it is below height 2, if its height change over 10 m
        /// lies outside 1.2–11, if the point 25 m uphill is not at least 4 m higher, or if it
        /// overlaps a pending warning with 1.5 m to spare. It returns false when every attempt
        /// fails.
        /// </summary>
        bool SpawnBoulder(float when, float delay)
        {
            Vector3 desired = IsGod ? study.controls.cameraControl.transform.position : study.controls.Hero.position;
            if (FlatDistance(desired, Origin) > 75f) desired = Origin;
            int variant = rocks.Count;
            float diameter = Random.Range(2.2f, 4.1f);
            float radius = diameter * .5f + .8f;
            for (int tries = 0; tries < 70; tries++)
            {
                var offset = Random.insideUnitCircle * (tries < 45 ? 34 : 48);
                var p = desired + new Vector3(offset.x, 0, offset.y);
                p.y = RegionLayout.Height(p.x, p.z); if (p.y < 2f) continue;
                var slope = new Vector3(RegionLayout.Height(p.x + 5f, p.z) - RegionLayout.Height(p.x - 5f, p.z), 0f,
                    RegionLayout.Height(p.x, p.z + 5f) - RegionLayout.Height(p.x, p.z - 5f));
                if (slope.magnitude < 1.2f || slope.magnitude > 11f) continue; slope.Normalize();
                var start = p + slope * 25f;
                if (RegionLayout.Height(start.x, start.z) < p.y + 4f) continue;
                if (rocks.Any(r => !r.impacted && FlatDistance(p, r.target) < r.radius + radius + 1.5f)) continue;
                // The boulder starts uphill, at least 12 m above its target and at least one
                // diameter above the ground there.
                start.y = Mathf.Max(p.y + 12f, RegionLayout.Height(start.x, start.z) + diameter);
                var rock = new Rock
                {
                    target = p, start = start, down = -slope, radius = radius,
                    warned = when, impact = when + delay, diameter = diameter
                };
                rock.marker = Ring("Boulder impact warning", p, radius);
                rock.body = RoundBoulder(variant, diameter);
                rock.body.transform.position = start; rock.body.transform.rotation = Random.rotation;
                // rest stores the spawn rotation, and every later rotation is applied on top of
                // it. The body stays hidden until the last 2.3 s before impact.
                rock.rest = rock.body.transform.rotation; rock.body.SetActive(false); rocks.Add(rock);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Pending rocks pulse their rings, which turn red in the final second, and fall during the
        /// last 2.3 s with quadratic easing, kept above the ground. Landed rocks roll up to 10 m
        /// downhill: at 1 s they have moved 10 × (1 − e^−0.65), about 4.8 m. They bounce while
        /// settling, sink after 5 s and are hidden after 7 s.
        /// </summary>
        void TickRoundedRocks()
        {
            foreach (var rock in rocks)
            {
                var axis = Vector3.Cross(Vector3.up, rock.down).normalized;
                float fall = rock.impact - Age;
                if (rock.impacted)
                {
                    if (!rock.body) continue;
                    float t = Mathf.Max(0f, Age - rock.impact);
                    if (t > 7f) { rock.body.SetActive(false); continue; }
                    float push = 10f * (1f - Mathf.Exp(-t * .65f));
                    var pos = rock.target + rock.down * push;
                    float bounce = Mathf.Abs(Mathf.Sin(t * 5f)) * Mathf.Exp(-t * 1.1f) * rock.diameter * .42f;
                    pos.y = RegionLayout.Height(pos.x, pos.z) + rock.diameter * .38f + bounce;
                    rock.body.transform.position = pos;
                    // The rotation angle is the distance rolled divided by the radius, in radians,
                    // so the boulder turns as if rolling without slipping.
                    rock.body.transform.rotation = Quaternion.AngleAxis(-push / (rock.diameter * .5f) * Mathf.Rad2Deg, axis) * rock.rest;
                    if (t > 5f) rock.body.transform.position -= Vector3.up * ((t - 5f) * rock.diameter * .16f);
                    continue;
                }
                rock.marker.widthMultiplier = .12f + .07f * (.5f + .5f * Mathf.Sin(Age * 8f));
                rock.marker.startColor = rock.marker.endColor = fall < 1f ? new Color(1, .15f, .025f) : new Color(1, .7f, .12f);
                if (fall < 2.3f)
                {
                    rock.body.SetActive(true);
                    float t = Mathf.Clamp01(1f - fall / 2.3f), e = t * t;
                    var pos = Vector3.Lerp(rock.start, rock.target + Vector3.up * rock.diameter * .38f, e);
                    float ground = RegionLayout.Height(pos.x, pos.z) + rock.diameter * .38f;
                    pos.y = Mathf.Max(pos.y, ground);
                    rock.body.transform.position = pos;
                    rock.body.transform.rotation = Quaternion.AngleAxis(-e * 550f, axis) * rock.rest;
                }
                if (fall > 0f) continue;
                // At impact the rock is marked as landed, its ring is hidden, dust bursts, and
                // units within its radius and less than 4 m above or below take 35 damage.
                rock.impacted = true; Impacts++; rock.marker.gameObject.SetActive(false);
                Dust(rock.target, 26, rock.diameter * 1.55f);
                foreach (var unit in Units)
                {
                    if (FlatDistance(unit.transform.position, rock.target) > rock.radius ||
                        Mathf.Abs(unit.transform.position.y - rock.target.y) >= 4f) continue;
                    Damage(unit, 35f);
                }
            }
            // Only local landslides refill, and only before Age 51: pending warnings are topped
            // back up to 12 with 3.5–6.2 s delays, stopping at the first spawn that fails.
            if (!SharedWorld && Age < 51f)
                for (int i = 12 - Warnings; i > 0; i--) if (!SpawnBoulder(Age, Random.Range(3.5f, 6.2f))) break;
        }
        public bool SharedWorld => study && study.SharedWorld;
        /// <summary>
        /// A null hazard or one without an id clears any shared event. A new id tears down the old
        /// event and builds the new kind. Every call then resets Age from server time and syncs the
        /// rocks by id, so repeated updates are idempotent for rocks that are already known.
        /// </summary>
        public void ApplySharedEvent(RealmV1.RealmHazard h, double now)
        {
            if (h == null || string.IsNullOrEmpty(h.id)) { if (sharedId != null) ClearSharedEvent(); return; }
            if (sharedId != h.id)
            {
                ClearSharedEvent();
                sharedId = h.id; sharedStart = h.start;
                if (!System.Enum.TryParse(h.kind, out Kind kind)) return;
                Active = kind; Origin = Point(h.origin); Direction = new Vector3(h.dx, 0, h.dz).normalized;
                DamageHits = Impacts = 0;
                if (kind == Kind.Tornado) CreateTornado();
                if (kind == Kind.Tsunami) CreateSurgeSpray();
                if (rumble) rumble.Play();
            }
            Age = (float)System.Math.Max(0, (now - sharedStart) / 1000.0);
            var names = new HashSet<int>();
            var authored = h.rocks ?? System.Array.Empty<RealmV1.RealmRock>();
            for (int i = 0; i < authored.Length; i++)
            {
                var r = authored[i];
                names.Add(r.id);
                if (!sharedRocks.ContainsKey(r.id))
                {
                    var rock = new Rock
                    {
                        target = Point(r.target), start = Point(r.origin), radius = r.radius, diameter = r.diameter,
                        warned = (float)((r.warned - h.start) / 1000.0), impact = (float)((r.impact - h.start) / 1000.0)
                    };
                    rock.down = Vector3.ProjectOnPlane(rock.target - rock.start, Vector3.up).normalized;
                    rock.marker = Ring("Shared rockfall warning", rock.target, rock.radius);
                    rock.body = RoundBoulder(r.id, rock.diameter);
                    rock.body.transform.position = rock.start;
                    // Deriving the rotation from the id gives the same orientation to the same
                    // rock on every update.
                    rock.rest = Quaternion.Euler(r.id * 71 % 360, r.id * 137 % 360, r.id * 31 % 360);
                    rock.body.transform.rotation = rock.rest;
                    rock.body.SetActive(false);
                    // A rock counts as landed only when the realm has resolved it and its impact
                    // is more than 0.4 s past. Otherwise TickRoundedRocks plays the fall and
                    // impact locally.
                    rock.impacted = r.resolved && (Age - rock.impact) > .4f;
                    if (rock.impacted)
                    {
                        rock.marker.gameObject.SetActive(false);
                        rock.body.SetActive(Age - rock.impact < 7f);
                    }
                    sharedRocks[r.id] = rock; rocks.Add(rock);
                }
            }
            // Ids that the realm no longer lists lose their body and marker, which are also
            // removed from transient so StopEvent does not destroy them twice.
            foreach (var stale in sharedRocks.Keys.ToArray()) if (!names.Contains(stale))
            {
                var rock = sharedRocks[stale];
                if (rock.body) { transient.Remove(rock.body); Destroy(rock.body); }
                if (rock.marker) { transient.Remove(rock.marker.gameObject); Destroy(rock.marker.gameObject); }
                rocks.Remove(rock); sharedRocks.Remove(stale);
            }
        }
        /// <summary>
        /// A null position maps to the world origin.
        /// </summary>
        static Vector3 Point(RealmV1.RealmPosition p) => p == null ? Vector3.zero : new Vector3(p.x, p.y, p.z);
        public void ClearSharedEvent()
        {
            // The finally block resets applyingShared even if StopEvent throws, so later stops can
            // still reach the realm.
            applyingShared = true; try { StopEvent(); sharedId = null; sharedRocks.Clear(); } finally { applyingShared = false; }
        }
        /// <summary>
        /// Returns false only when no shared realm is available. It returns true even when no coast
        /// or slope is found and then only sets Message. Only x and z are sent, taken from the hero
        /// even in god mode, and yaw is always 0.
        /// </summary>
        bool SendSharedEvent(Kind kind)
        {
            var realm = RealmV1.SaltrockRealm.Shared;
            if (!realm || !realm.SharedWorld) return false;
            if (kind == Kind.None) { realm.Command("world-stop"); return true; }
            Vector3 origin = study.controls.Hero.position, direction = study.controls.Hero.forward;
            if (kind == Kind.Tsunami && !FindShore(origin, out origin, out direction)) { Message = "Move near an exposed coast."; return true; }
            if (kind == Kind.Landslide && !FindSlope(origin, out origin, out direction)) { Message = "Move near a mountainside."; return true; }
            realm.Command("world-event", ("kind", kind.ToString()), ("x", origin.x), ("z", origin.z), ("yaw", 0f), ("dx", direction.x), ("dz", direction.z));
            return true;
        }
        #endregion

        /// <summary>
        /// Per-boulder state. The times are event-Age seconds, radius is the danger ring that sets
        /// both damage reach and spawn spacing, and rest is the base rotation that rolling builds
        /// on.
        /// </summary>
        sealed class Rock
        {
            public GameObject body;
            public LineRenderer marker;
            public Vector3 target;
            public Vector3 start;
            public Vector3 down;
            public float warned;
            public float impact;
            public float radius;
            public float diameter;
            public Quaternion rest;
            public bool impacted;
        }
    }
}
