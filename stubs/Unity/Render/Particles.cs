// Stand-in for UnityEngine.ParticleSystem (Unity engine): modules kept as data; particles emitted, aged and moved in a plain simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }

    // A particle system always brings its renderer, as src expects (GetComponent<ParticleSystemRenderer> after AddComponent<ParticleSystem>).
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 1f;
                curveMin = curveMax = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curveMin = curveMax = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                curveMin = null;
                curveMax = curve;
            }

            public float constant
            {
                get { return constantMax; }
                set { constantMax = value; }
            }

            // t is the position along the particle's life or the system's duration; lerp picks between min and max.
            public float Evaluate(float time, float lerpFactor = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                    default:
                        return Mathf.Lerp(curveMin != null ? curveMin.Evaluate(time) : 0f, curveMax != null ? curveMax.Evaluate(time) : 0f, lerpFactor) * curveMultiplier;
                }
            }

            internal float Multiplier
            {
                get { return mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier; }
            }

            // A multiplier on a constant is the constant itself; on two constants it scales both ends.
            internal MinMaxCurve WithMultiplier(float value)
            {
                var c = this;
                if (mode == ParticleSystemCurveMode.Constant) c.constantMax = value;
                else if (mode == ParticleSystemCurveMode.TwoConstants)
                {
                    float k = constantMax != 0f ? value / constantMax : 0f;
                    c.constantMin = constantMax != 0f ? constantMin * k : value;
                    c.constantMax = value;
                }
                else c.curveMultiplier = value;
                return c;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = default;
                colorMax = color;
                gradientMin = gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = colorMax = default;
                gradientMin = null;
                gradientMax = gradient;
            }

            public Color color
            {
                get { return colorMax; }
                set { colorMax = value; }
            }

            public Color Evaluate(float time, float lerpFactor = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor:
                        return gradientMax != null ? gradientMax.Evaluate(mode == ParticleSystemGradientMode.RandomColor ? lerpFactor : time) : Color.white;
                    default:
                        return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }
        }

        public partial struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public Vector3 rotation3D;
            public Vector3 startSize3D;
            public Color32 startColor;
            public float remainingLifetime;
            public float startLifetime;
            public uint randomSeed;

            public float startSize
            {
                get { return startSize3D.x; }
                set { startSize3D = new Vector3(value, value, value); }
            }

            public float rotation
            {
                get { return rotation3D.z; }
                set { rotation3D = new Vector3(0f, 0f, value); }
            }
        }

        public partial struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasColor, hasLifetime, hasRotation;
            Vector3 pos, vel;
            float size, life, rot;
            Color32 col;

            public Vector3 position { get { return pos; } set { pos = value; hasPosition = true; } }
            public Vector3 velocity { get { return vel; } set { vel = value; hasVelocity = true; } }
            public float startSize { get { return size; } set { size = value; hasSize = true; } }
            public float startLifetime { get { return life; } set { life = value; hasLifetime = true; } }
            public Color32 startColor { get { return col; } set { col = value; hasColor = true; } }
            public float rotation { get { return rot; } set { rot = value; hasRotation = true; } }
        }

        // Module data lives in value-typed fields of the system, so a field-by-field copy of the component is a real copy.
        internal struct MainData
        {
            internal float duration;
            internal bool loop, playOnAwake, startSize3D, startRotation3D, useUnscaledTime;
            /// <summary>
            /// startDelay is kept for its multiplier but never read by the simulation, so emission
            /// begins on the first step after Play, whereas Unity waits out the delay.
            /// </summary>
            internal MinMaxCurve startDelay, startLifetime, startSpeed, startSizeX, startSizeY, startSizeZ, startRotationZ, gravityModifier;
            internal MinMaxGradient startColor;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal float simulationSpeed;
            internal ParticleSystemScalingMode scalingMode;
            internal int maxParticles;
            internal ParticleSystemCullingMode cullingMode;
            internal ParticleSystemStopAction stopAction;
        }

        internal struct EmissionData
        {
            internal bool enabled;
            internal MinMaxCurve rateOverTime, rateOverDistance;
            internal Burst[] bursts;
        }

        internal struct ShapeData
        {
            internal bool enabled;
            internal ParticleSystemShapeType shapeType;
            internal float radius, radiusThickness, angle, arc, length;
            internal Vector3 position, rotation, scale;
        }

        internal struct AxesData
        {
            internal bool enabled;
            internal MinMaxCurve x, y, z;
            internal ParticleSystemSimulationSpace space;
            internal MinMaxCurve speedModifier;
        }

        internal struct NoiseData
        {
            internal bool enabled, damping;
            internal MinMaxCurve strength, scrollSpeed;
            internal float frequency;
            internal int octaveCount;
            internal ParticleSystemNoiseQuality quality;
        }

        internal struct SheetData
        {
            internal bool enabled;
            internal int numTilesX, numTilesY, cycleCount;
            internal MinMaxCurve frameOverTime, startFrame;
            internal ParticleSystemAnimationMode mode;
        }

        internal struct CollisionData
        {
            internal bool enabled;
            internal ParticleSystemCollisionType type;
            internal ParticleSystemCollisionMode mode;
            internal MinMaxCurve bounce, dampen, lifetimeLoss;
            internal float radiusScale;
            internal ParticleSystemCollisionQuality quality;
            internal LayerMask collidesWith;
            internal bool enableDynamicColliders;
            internal int maxCollisionShapes;
        }

        internal struct Sim
        {
            // The system whose particles these are: a field copy of the component must not write into the original's array.
            internal ParticleSystem owner;
            internal Particle[] items;
            internal int count;
            internal float time, emitCarry;
            internal bool playing, emitting, paused, awakePending;
            internal int burstFired;
        }

        internal MainData mainData;
        internal EmissionData emissionData;
        internal ShapeData shapeData;
        internal MinMaxGradient colorOverLifetimeData;
        internal bool colorOverLifetimeEnabled;
        internal AxesData sizeData, velocityData, rotationData, forceData;
        internal NoiseData noiseData;
        internal SheetData sheetData;
        internal CollisionData collisionData;
        internal bool lightsEnabled;
        Sim sim;
        readonly System.Random rng = new System.Random();

        public ParticleSystem()
        {
            mainData = new MainData
            {
                duration = 5f, loop = true, playOnAwake = true, startLifetime = 5f, startSpeed = 5f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f,
                startColor = Color.white, simulationSpeed = 1f, scalingMode = ParticleSystemScalingMode.Local, maxParticles = 1000, gravityModifier = 0f,
            };
            emissionData = new EmissionData { enabled = true, rateOverTime = 10f, rateOverDistance = 0f, bursts = new Burst[0] };
            shapeData = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f, length = 5f, scale = Vector3.one };
            colorOverLifetimeData = Color.white;
            sizeData = new AxesData { x = 1f, y = 1f, z = 1f };
            velocityData = new AxesData { x = 0f, y = 0f, z = 0f, speedModifier = 1f };
            rotationData = new AxesData { x = 0f, y = 0f, z = 0f };
            forceData = new AxesData { x = 0f, y = 0f, z = 0f };
            noiseData = new NoiseData { strength = 1f, scrollSpeed = 0f, frequency = 0.5f, octaveCount = 1, quality = ParticleSystemNoiseQuality.High };
            sheetData = new SheetData { numTilesX = 1, numTilesY = 1, cycleCount = 1, frameOverTime = 0f, startFrame = 0f };
            collisionData = new CollisionData { collidesWith = -1, enableDynamicColliders = true, maxCollisionShapes = 256, bounce = 1f, dampen = 0f, lifetimeLoss = 0f, radiusScale = 1f, type = ParticleSystemCollisionType.Planes };
            // A new system plays on its first frame when playOnAwake is on, as Unity starts it at Awake.
            sim = new Sim { owner = this, items = new Particle[0], awakePending = true };
            RenderLoop.Track(RenderLoop.Systems, this);
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public LightsModule lights => new LightsModule(this);

        public bool isPlaying => sim.playing && !sim.paused;
        public int particleCount => sim.count;

        List<ParticleSystem> Family(bool withChildren)
        {
            var list = new List<ParticleSystem>();
            if (withChildren) list.AddRange(GetComponentsInChildren<ParticleSystem>(true));
            if (!list.Contains(this)) list.Insert(0, this);
            return list;
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var p in Family(withChildren)) p.PlaySelf();
        }

        void PlaySelf()
        {
            sim.awakePending = false;
            if (sim.paused)
            {
                sim.paused = false;
                return;
            }
            if (!sim.playing || !sim.emitting)
            {
                sim.time = 0f;
                sim.emitCarry = 0f;
                sim.burstFired = 0;
            }
            sim.playing = true;
            sim.emitting = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren))
            {
                p.sim.awakePending = false;
                p.sim.emitting = false;
                p.sim.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    p.sim.count = 0;
                    p.sim.playing = false;
                }
                else if (p.sim.count == 0) p.sim.playing = false;
            }
        }

        public void Clear(bool withChildren)
        {
            foreach (var p in Family(withChildren)) p.sim.count = 0;
        }

        public bool IsAlive(bool withChildren)
        {
            foreach (var p in Family(withChildren))
            {
                if (p.sim.count > 0 || (p.sim.playing && p.sim.emitting && (p.mainData.loop || p.sim.time < p.mainData.duration))) return true;
            }
            return false;
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Spawn(null);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Spawn(emitParams);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);

        public int GetParticles(Particle[] particles, int size, int offset = 0)
        {
            int n = Math.Max(0, Math.Min(size, sim.count - offset));
            Array.Copy(sim.items, offset, particles, 0, n);
            return n;
        }

        /// <summary>
        /// Here offset indexes the given array and the whole live set is replaced, while Unity
        /// writes the given particles into the live set starting at offset.
        /// </summary>
        public void SetParticles(Particle[] particles, int size, int offset = 0)
        {
            // As in Unity, particles given a lifetime of zero or less are removed.
            int n = Math.Min(size, mainData.maxParticles);
            var items = new Particle[Math.Max(n, sim.items.Length)];
            int k = 0;
            for (int i = 0; i < n && offset + i < particles.Length; i++)
            {
                if (particles[offset + i].remainingLifetime > 0f) items[k++] = particles[offset + i];
            }
            sim.owner = this;
            sim.items = items;
            sim.count = k;
        }

        float Rand() => (float)rng.NextDouble();

        void Own()
        {
            if (ReferenceEquals(sim.owner, this)) return;
            sim.owner = this;
            sim.items = (Particle[])sim.items.Clone();
        }

        void Spawn(EmitParams? ep)
        {
            Own();
            if (sim.count >= mainData.maxParticles) return;
            if (sim.items.Length <= sim.count) Array.Resize(ref sim.items, Math.Max(8, sim.items.Length * 2));
            float t = mainData.duration > 0f ? (sim.time % mainData.duration) / mainData.duration : 0f;
            Vector3 dir = Vector3.forward;
            Vector3 pos = Vector3.zero;
            if (shapeData.enabled)
            {
                // Only Sphere, Hemisphere, Box, Cone and Circle place particles. Every other shape
                // type emits from the shape position along +z. Shape rotation, arc, length, and
                // scale outside Box are ignored, unlike Unity, which applies them.
                switch (shapeData.shapeType)
                {
                    case ParticleSystemShapeType.Sphere:
                    case ParticleSystemShapeType.Hemisphere:
                        dir = Random.onUnitSphere;
                        if (shapeData.shapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                        pos = dir * shapeData.radius * (1f - shapeData.radiusThickness * Rand());
                        break;
                    case ParticleSystemShapeType.Box:
                        pos = new Vector3((Rand() - 0.5f) * shapeData.scale.x, (Rand() - 0.5f) * shapeData.scale.y, (Rand() - 0.5f) * shapeData.scale.z);
                        break;
                    case ParticleSystemShapeType.Cone:
                        Vector2 c = Random.insideUnitCircle;
                        pos = new Vector3(c.x, c.y, 0f) * shapeData.radius;
                        float spread = Mathf.Tan(shapeData.angle * Mathf.Deg2Rad);
                        dir = new Vector3(c.x * spread, c.y * spread, 1f).normalized;
                        break;
                    case ParticleSystemShapeType.Circle:
                        Vector2 d = Random.insideUnitCircle;
                        pos = new Vector3(d.x, d.y, 0f) * shapeData.radius;
                        dir = pos.sqrMagnitude > 0f ? pos.normalized : Vector3.right;
                        break;
                }
                pos += shapeData.position;
            }
            float life = mainData.startLifetime.Evaluate(t, Rand());
            float speed = mainData.startSpeed.Evaluate(t, Rand());
            var p = new Particle
            {
                position = pos,
                velocity = dir * speed,
                startLifetime = life,
                remainingLifetime = life,
                startColor = mainData.startColor.Evaluate(t, Rand()),
                randomSeed = (uint)rng.Next(),
            };
            float sx = mainData.startSizeX.Evaluate(t, Rand());
            p.startSize3D = mainData.startSize3D ? new Vector3(sx, mainData.startSizeY.Evaluate(t, Rand()), mainData.startSizeZ.Evaluate(t, Rand())) : new Vector3(sx, sx, sx);
            p.rotation3D = new Vector3(0f, 0f, mainData.startRotationZ.Evaluate(t, Rand()) * Mathf.Rad2Deg);
            // Custom space is simulated as Local here, where Unity uses its custom simulation
            // transform.
            if (mainData.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                p.position = transform.TransformPoint(p.position);
                p.velocity = transform.TransformDirection(p.velocity);
            }
            if (ep.HasValue)
            {
                var e = ep.Value;
                if (e.hasPosition) p.position = e.position;
                if (e.hasVelocity) p.velocity = e.velocity;
                if (e.hasSize) p.startSize = e.startSize;
                if (e.hasLifetime) p.startLifetime = p.remainingLifetime = e.startLifetime;
                if (e.hasColor) p.startColor = e.startColor;
                if (e.hasRotation) p.rotation = e.rotation;
            }
            if (p.remainingLifetime <= 0f) return;
            sim.items[sim.count++] = p;
        }

        // One frame of the simulation: age and move particles, then emit by rate and bursts while emitting.
        void Step(float dt)
        {
            // Only gravity moves particles in this stub. Velocity, size, colour, rotation and
            // force over lifetime, noise, collision, texture sheet, lights and rateOverDistance
            // are stored but never applied, where Unity simulates each enabled module.
            dt *= mainData.simulationSpeed;
            if (dt <= 0f) return;
            Own();
            Vector3 gravity = Physics.gravity * mainData.gravityModifier.Evaluate(0f, Rand());
            int k = 0;
            for (int i = 0; i < sim.count; i++)
            {
                var p = sim.items[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) continue;
                p.velocity += gravity * dt;
                p.position += p.velocity * dt;
                sim.items[k++] = p;
            }
            sim.count = k;
            if (!sim.playing || !sim.emitting) return;
            float before = sim.time;
            sim.time += dt;
            if (emissionData.enabled)
            {
                float t = mainData.duration > 0f ? (before % mainData.duration) / mainData.duration : 0f;
                sim.emitCarry += emissionData.rateOverTime.Evaluate(t, Rand()) * dt;
                int n = (int)sim.emitCarry;
                sim.emitCarry -= n;
                for (int i = 0; i < n; i++) Spawn(null);
                var bursts = emissionData.bursts;
                // Each burst fires at most once per loop here, since cycleCount and repeatInterval
                // are never read; Unity repeats a burst cycleCount times, repeatInterval apart.
                for (int b = sim.burstFired; b < bursts.Length; b++)
                {
                    if (bursts[b].time > sim.time % Math.Max(1e-4f, mainData.duration) && !(mainData.loop && before % mainData.duration > sim.time % mainData.duration)) break;
                    if (Rand() <= bursts[b].probability)
                    {
                        int count = (int)bursts[b].count.Evaluate(0f, Rand());
                        for (int i = 0; i < count; i++) Spawn(null);
                    }
                    sim.burstFired = b + 1;
                }
            }
            if (sim.time >= mainData.duration)
            {
                if (mainData.loop)
                {
                    sim.burstFired = 0;
                }
                else sim.emitting = false;
            }
        }

        internal void Advance(float dt)
        {
            if (sim.awakePending)
            {
                sim.awakePending = false;
                if (mainData.playOnAwake) PlaySelf();
            }
            if (sim.paused) return;
            Step(mainData.useUnscaledTime ? Time.unscaledDeltaTime : dt);
            if (!sim.emitting && sim.count == 0 && sim.playing)
            {
                sim.playing = false;
                Finished();
            }
        }

        // A system that has run out acts on its stop action, as Unity does once the last particle dies.
        void Finished()
        {
            switch (mainData.stopAction)
            {
                case ParticleSystemStopAction.Disable: gameObject.SetActive(false); break;
                case ParticleSystemStopAction.Destroy: Object.Destroy(gameObject); break;
                case ParticleSystemStopAction.Callback: gameObject.SendMessage("OnParticleSystemStopped", null, SendMessageOptions.DontRequireReceiver); break;
            }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            /// <summary>
            /// Unity refuses to change duration while the system is playing and logs a warning;
            /// this stub applies the new value at any time.
            /// </summary>
            public float duration { get { return ps.mainData.duration; } set { ps.mainData.duration = Mathf.Max(0.05f, value); } }
            public bool loop { get { return ps.mainData.loop; } set { ps.mainData.loop = value; } }
            public bool playOnAwake { get { return ps.mainData.playOnAwake; } set { ps.mainData.playOnAwake = value; } }
            public float startDelayMultiplier { get { return ps.mainData.startDelay.Multiplier; } set { ps.mainData.startDelay = ps.mainData.startDelay.WithMultiplier(value); } }
            public MinMaxCurve startLifetime { get { return ps.mainData.startLifetime; } set { ps.mainData.startLifetime = value; } }
            public float startLifetimeMultiplier { get { return ps.mainData.startLifetime.Multiplier; } set { ps.mainData.startLifetime = ps.mainData.startLifetime.WithMultiplier(value); } }
            public MinMaxCurve startSpeed { get { return ps.mainData.startSpeed; } set { ps.mainData.startSpeed = value; } }
            public float startSpeedMultiplier { get { return ps.mainData.startSpeed.Multiplier; } set { ps.mainData.startSpeed = ps.mainData.startSpeed.WithMultiplier(value); } }
            public bool startSize3D { get { return ps.mainData.startSize3D; } set { ps.mainData.startSize3D = value; } }
            public MinMaxCurve startSize { get { return ps.mainData.startSizeX; } set { ps.mainData.startSizeX = value; } }
            public float startSizeMultiplier { get { return ps.mainData.startSizeX.Multiplier; } set { ps.mainData.startSizeX = ps.mainData.startSizeX.WithMultiplier(value); } }
            public MinMaxCurve startSizeX { get { return ps.mainData.startSizeX; } set { ps.mainData.startSizeX = value; } }
            public MinMaxCurve startSizeY { get { return ps.mainData.startSizeY; } set { ps.mainData.startSizeY = value; } }
            public MinMaxCurve startSizeZ { get { return ps.mainData.startSizeZ; } set { ps.mainData.startSizeZ = value; } }
            public bool startRotation3D { get { return ps.mainData.startRotation3D; } set { ps.mainData.startRotation3D = value; } }
            public MinMaxCurve startRotation { get { return ps.mainData.startRotationZ; } set { ps.mainData.startRotationZ = value; } }
            public MinMaxGradient startColor { get { return ps.mainData.startColor; } set { ps.mainData.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return ps.mainData.gravityModifier; } set { ps.mainData.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return ps.mainData.simulationSpace; } set { ps.mainData.simulationSpace = value; } }
            public float simulationSpeed { get { return ps.mainData.simulationSpeed; } set { ps.mainData.simulationSpeed = value; } }
            /// <summary>
            /// Stored only: positions and sizes are never scaled by the transform hierarchy,
            /// whatever the mode, unlike Unity.
            /// </summary>
            public ParticleSystemScalingMode scalingMode { get { return ps.mainData.scalingMode; } set { ps.mainData.scalingMode = value; } }
            public int maxParticles { get { return ps.mainData.maxParticles; } set { ps.mainData.maxParticles = Math.Max(0, value); } }
            /// <summary>
            /// Stored only: every system advances each frame whatever the mode, where Unity may
            /// pause or cull systems that are off screen.
            /// </summary>
            public ParticleSystemCullingMode cullingMode { get { return ps.mainData.cullingMode; } set { ps.mainData.cullingMode = value; } }
            public ParticleSystemStopAction stopAction { get { return ps.mainData.stopAction; } set { ps.mainData.stopAction = value; } }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.emissionData.enabled; } set { ps.emissionData.enabled = value; } }
            public MinMaxCurve rateOverTime { get { return ps.emissionData.rateOverTime; } set { ps.emissionData.rateOverTime = value; } }
            public float rateOverTimeMultiplier { get { return ps.emissionData.rateOverTime.Multiplier; } set { ps.emissionData.rateOverTime = ps.emissionData.rateOverTime.WithMultiplier(value); } }
            public float rateOverDistanceMultiplier { get { return ps.emissionData.rateOverDistance.Multiplier; } set { ps.emissionData.rateOverDistance = ps.emissionData.rateOverDistance.WithMultiplier(value); } }
            public int burstCount
            {
                get { return ps.emissionData.bursts.Length; }
                set
                {
                    var b = new Burst[Math.Max(0, value)];
                    Array.Copy(ps.emissionData.bursts, b, Math.Min(b.Length, ps.emissionData.bursts.Length));
                    for (int i = ps.emissionData.bursts.Length; i < b.Length; i++) b[i] = new Burst(0f, new MinMaxCurve(30f));
                    ps.emissionData.bursts = b;
                }
            }

            public Burst GetBurst(int index) => ps.emissionData.bursts[index];

            public void SetBurst(int index, Burst burst)
            {
                var b = (Burst[])ps.emissionData.bursts.Clone();
                b[index] = burst;
                ps.emissionData.bursts = b;
            }

            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, ps.emissionData.bursts.Length);
                Array.Copy(ps.emissionData.bursts, bursts, n);
                return n;
            }

            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);

            public void SetBursts(Burst[] bursts, int size)
            {
                var b = new Burst[size];
                Array.Copy(bursts, b, size);
                Array.Sort(b, (x, y) => x.time.CompareTo(y.time));
                ps.emissionData.bursts = b;
            }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.shapeData.enabled; } set { ps.shapeData.enabled = value; } }
            public ParticleSystemShapeType shapeType { get { return ps.shapeData.shapeType; } set { ps.shapeData.shapeType = value; } }
            public float radius { get { return ps.shapeData.radius; } set { ps.shapeData.radius = value; } }
            public float radiusThickness { get { return ps.shapeData.radiusThickness; } set { ps.shapeData.radiusThickness = Mathf.Clamp01(value); } }
            public Vector3 position { get { return ps.shapeData.position; } set { ps.shapeData.position = value; } }
            public Vector3 rotation { get { return ps.shapeData.rotation; } set { ps.shapeData.rotation = value; } }
            public Vector3 scale { get { return ps.shapeData.scale; } set { ps.shapeData.scale = value; } }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.colorOverLifetimeEnabled; } set { ps.colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return ps.colorOverLifetimeData; } set { ps.colorOverLifetimeData = value; } }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.sizeData.enabled; } set { ps.sizeData.enabled = value; } }
            public MinMaxCurve size { get { return ps.sizeData.x; } set { ps.sizeData.x = value; } }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.velocityData.enabled; } set { ps.velocityData.enabled = value; } }
            public MinMaxCurve x { get { return ps.velocityData.x; } set { ps.velocityData.x = value; } }
            public MinMaxCurve y { get { return ps.velocityData.y; } set { ps.velocityData.y = value; } }
            public MinMaxCurve z { get { return ps.velocityData.z; } set { ps.velocityData.z = value; } }
            public ParticleSystemSimulationSpace space { get { return ps.velocityData.space; } set { ps.velocityData.space = value; } }
        }

        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.rotationData.enabled; } set { ps.rotationData.enabled = value; } }
            public MinMaxCurve z { get { return ps.rotationData.z; } set { ps.rotationData.z = value; } }
        }

        public partial struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.noiseData.enabled; } set { ps.noiseData.enabled = value; } }
            public MinMaxCurve strength { get { return ps.noiseData.strength; } set { ps.noiseData.strength = value; } }
            public float frequency { get { return ps.noiseData.frequency; } set { ps.noiseData.frequency = value; } }
            public MinMaxCurve scrollSpeed { get { return ps.noiseData.scrollSpeed; } set { ps.noiseData.scrollSpeed = value; } }
            public bool damping { get { return ps.noiseData.damping; } set { ps.noiseData.damping = value; } }
            public ParticleSystemNoiseQuality quality { get { return ps.noiseData.quality; } set { ps.noiseData.quality = value; } }
        }

        public partial struct TextureSheetAnimationModule
        {
            readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.sheetData.enabled; } set { ps.sheetData.enabled = value; } }
            public int numTilesX { get { return ps.sheetData.numTilesX; } set { ps.sheetData.numTilesX = Math.Max(1, value); } }
            public int numTilesY { get { return ps.sheetData.numTilesY; } set { ps.sheetData.numTilesY = Math.Max(1, value); } }
            public int cycleCount { get { return ps.sheetData.cycleCount; } set { ps.sheetData.cycleCount = value; } }
            public ParticleSystemAnimationMode mode { get { return ps.sheetData.mode; } set { ps.sheetData.mode = value; } }
            public MinMaxCurve frameOverTime { get { return ps.sheetData.frameOverTime; } set { ps.sheetData.frameOverTime = value; } }
        }

        public partial struct CollisionModule
        {
            readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.collisionData.enabled; } set { ps.collisionData.enabled = value; } }
            public ParticleSystemCollisionType type { get { return ps.collisionData.type; } set { ps.collisionData.type = value; } }
            public ParticleSystemCollisionMode mode { get { return ps.collisionData.mode; } set { ps.collisionData.mode = value; } }
            public MinMaxCurve lifetimeLoss { get { return ps.collisionData.lifetimeLoss; } set { ps.collisionData.lifetimeLoss = value; } }
            public float radiusScale { get { return ps.collisionData.radiusScale; } set { ps.collisionData.radiusScale = value; } }
            public LayerMask collidesWith { get { return ps.collisionData.collidesWith; } set { ps.collisionData.collidesWith = value; } }
            public ParticleSystemCollisionQuality quality { get { return ps.collisionData.quality; } set { ps.collisionData.quality = value; } }
            public bool enableDynamicColliders { get { return ps.collisionData.enableDynamicColliders; } set { ps.collisionData.enableDynamicColliders = value; } }
            public int maxCollisionShapes { get { return ps.collisionData.maxCollisionShapes; } set { ps.collisionData.maxCollisionShapes = value; } }
        }

        public partial struct LightsModule
        {
            readonly ParticleSystem ps;
            internal LightsModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.lightsEnabled; } set { ps.lightsEnabled = value; } }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public float velocityScale;
        public float lengthScale = 2f;
        public ParticleSystemSortMode sortMode;
        public float minParticleSize;
        public float maxParticleSize = 0.5f;
        public Material trailMaterial;

        // The box around the live particles, in the space they are simulated in.
        internal override Bounds? LocalBox(out bool world)
        {
            world = false;
            var ps = GetComponent<ParticleSystem>();
            if (ps == null || ps.particleCount == 0) return null;
            var items = new ParticleSystem.Particle[ps.particleCount];
            ps.GetParticles(items);
            world = ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 min = items[0].position, max = items[0].position;
            float size = 0f;
            foreach (var p in items)
            {
                min = Vector3.Min(min, p.position);
                max = Vector3.Max(max, p.position);
                size = Mathf.Max(size, p.startSize3D.x);
            }
            var b = new Bounds((min + max) * 0.5f, max - min);
            b.Expand(size);
            return b;
        }
    }
}
