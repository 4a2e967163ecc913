/*
 * Runs one laser shot as a grow, hold and fade sequence, and applies per-frame damage along the
 * beam. Fire resets the shot state and starts the effects. Each LateUpdate advances the shot age
 * and calls RenderBeam, which raycasts forward, trims the beam to the nearest hit that blocks it,
 * and updates either the LineRenderer or the particle mesh, plus the hit effect. It then damages
 * the hit targets and anything inside a sphere at the origin. Chain bounces use pooled,
 * visual-only clones of this GameObject, which the parent positions, renders and damages through
 * each frame. DisablePrepare starts the fade, and Finish ends the shot, optionally waiting for hit
 * and flash particles to die out before deactivating.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Quaranix
{
    /// <summary>
    /// Order 100 runs this LateUpdate after scripts at the default order 0, so the beam is drawn
    /// from transforms those scripts have already moved this frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public class HS_Laser : MonoBehaviour
    {
        /// <summary>
        /// With Auto, mesh mode is chosen only when this object has no LineRenderer but does have a
        /// ParticleSystem.
        /// </summary>
        public enum LaserType { Auto, LineRenderer, ParticleMesh }

        public LaserType laserType = LaserType.Auto;
        /// <summary>
        /// Length reached at the end of growth, floored at zero when used; a blocking hit can make
        /// the drawn beam shorter.
        /// </summary>
        [Header("Beam")][Min(0f)] public float MaxLength = 12f;
        /// <summary>
        /// Multiplies the local scale and the line width, and divides the texture tiling; it is
        /// floored at 0.001 wherever it is used.
        /// </summary>
        [Min(0.001f)] public float laserSize = 1f;
        /// <summary>
        /// Used only in mesh mode, where particle spacing is 2 × laserScale × laserSize and each
        /// particle is 2 × laserScale long.
        /// </summary>
        [Min(0.001f)] public float laserScale = 1f;
        public Color laserColor = Color.white;
        /// <summary>
        /// Shared by the beam raycast, the origin sphere and the chain target search; ~0 includes
        /// every layer.
        /// </summary>
        public LayerMask collisionMask = ~0;
        [Header("Optional chain bounces")]
        [Tooltip("Jump from the first enemy to nearby unvisited enemies. Pierce Enemies independently controls whether the main beam continues through enemies. Walls still block every jump.")] public bool chainBounces;
        /// <summary>
        /// UpdateChain clamps this again to 0–100, so a value set from code cannot exceed the
        /// inspector range.
        /// </summary>
        [Tooltip("Additional targets after the first hit. Zero stops at the first target without extra jumps.")][Range(0, 100)] public int maxChainBounces = 3;
        [Min(0f)] public float chainBounceRange = 5f;
        /// <summary>
        /// A link that has not fully grown does not damage its target and stops later links, so
        /// with a nonzero value each jump waits for the previous one.
        /// </summary>
        [Tooltip("Seconds to extend each chain link. Zero makes jumps immediate, so brief hits from rotating lasers can chain. Independent of the primary beam's Growth Duration.")][Min(0f)] public float chainGrowthDuration;
        [Header("Width flicker")]
        [Tooltip("Animate only the visual beam width. Length, collision and damage are unchanged.")] public bool flickerWidth;
        [Tooltip("Average width changes per second. Zero freezes the current width.")][Min(0f)] public float flickerSpeed = 12f;
        /// <summary>
        /// Flicker progress advances by deltaTime × flickerSpeed, so with speed 12 and variation
        /// 0.5 each interval lasts 0.5–1.5 progress units, about 0.042–0.125 seconds.
        /// </summary>
        [Tooltip("Random variation in each change interval. 0.5 means intervals range from 50% to 150% of 1 / Flicker Speed.")][Range(0f, 0.95f)] public float flickerIntervalVariation = 0.5f;
        /// <summary>
        /// Min and max may be given in either order; WidthMultiplier and RandomWidth take the
        /// smaller as the lower bound and floor it at zero.
        /// </summary>
        [Min(0f)] public float minWidthMultiplier = 0.75f;
        [Min(0f)] public float maxWidthMultiplier = 1.25f;
        [Tooltip("Optional enemy classification for projects using On Hit instead of IHS_LaserDamageable. Leave empty for interface-based detection.")] public LayerMask enemyLayers;
        [Header("Optional damage integration")]
        [Min(0f)] public float damageOverTime = 30f;
        [Tooltip("Apply the same damage per second to enemies inside a sphere at the beam origin, including colliders containing the origin. A target hit by both the sphere and beam is damaged only once per frame by this laser.")] public bool damageNearOrigin = true;
        [Tooltip("Radius in world metres. Shares Collision Mask and enemy detection with the beam. Set to zero or disable Damage Near Origin to turn it off.")][Min(0f)] public float originDamageRadius = 0.75f;
        /// <summary>
        /// When on, Cast records enemy hits but does not let them set the beam's stopping point.
        /// </summary>
        [Tooltip("Pass through targets implementing IHS_LaserDamageable or in Enemy Layers. Walls still block the beam.")] public bool pierceEnemies = true;
        [Tooltip("Called once per hit target per emitting frame with target and damage for that frame. Optional; do not also apply the same damage via the interface.")] public HS_LaserHitEvent onHit = new HS_LaserHitEvent();
        [Header("Particle and material parameters")]
        public GameObject HitEffect;
        /// <summary>
        /// Activated by Fire only in LineRenderer mode, and only when it is a separate object from
        /// this one.
        /// </summary>
        public GameObject FlashEffect;
        [Header("Optional enemy hit effects (shared pool)")]
        public GameObject enemyHitEffectPrefab;
        [Tooltip("Minimum seconds between effects on the same target, shared by lasers using this prefab.")][Min(0.01f)] public float enemyHitEffectInterval = 0.1f;
        [Tooltip("Safety timeout for looping/non-particle effects. One-shot particles return to the pool when finished.")][Min(0.02f)] public float enemyHitEffectMaxLifetime = 2f;
        [Tooltip("Shared active budget per effect prefab. With Ensure Every Hit Target, the pool expands for new targets and refreshes existing effects when full.")][Range(1, 256)] public int maxActiveEnemyHitEffects = 32;
        [Tooltip("Guarantee an effect for each hit target: allow pool growth beyond the budget for new targets. Disable for a strict limit that can skip effects.")] public bool ensureEveryHitTarget = true;
        public bool followEnemyHitTarget = true;
        [Min(0f)] public float enemyHitEffectOffset = 0.01f;

        /// <summary>
        /// These three are copied into the shot fields when Fire runs, so edits during a shot take
        /// effect on the next shot.
        /// </summary>
        [Min(0f)] public float growthDuration = .2f;
        [Min(0f)] public float holdDuration = 1f;
        [Min(0f)] public float fadeDuration = .2f;
        [Header("Shot: grow, hold, fade")]
        [Tooltip("Keep the beam active after growing until DisablePrepare is called, including via SendMessage. Ignores Hold Duration; shutdown still uses Fade Duration.")] public bool continuous;
        public bool playOnEnable = true;
        public bool deactivateWhenFinished = true;
        [Tooltip("Clear Hit/Flash particles at shutdown. Disable to stop emission but let existing particles finish naturally, including the LineRenderer flash. Automatic deactivation waits for these particles; external disabling/destruction still stops them.")] public bool clearHitAndFlashOnFadeEnd = true;

        /// <summary>
        /// Texture repeats per unit of beam length, scaled by size: a 6 m beam with laserSize 1.5
        /// and value 1 tiles the main texture 4 times.
        /// </summary>
        public float MainTextureLength = 1f;
        /// <summary>
        /// Distance the hit effect is pushed out along the surface normal.
        /// </summary>
        public float HitOffset;
        public bool useLaserRotation;
        public bool tileNoise = true;
        /// <summary>
        /// The tiling vector is looked up under this name plus "_ST".
        /// </summary>
        public string NoiseTextureName = "_Noise";
        public float NoiseTextureLength = 1f;
        public bool RandomizeMainOffset;
        public bool RandomizeNoiseOffset;
        /// <summary>
        /// When set, RenderBeam rerolls each enabled random offset on every frame instead of only
        /// once in Initialize.
        /// </summary>
        public bool RandomizeEveryFrame;

        /// <summary>
        /// For example 0.2 + 1 + 0.2 gives 1.4 seconds; negative durations count as zero.
        /// </summary>
        public float TotalDuration => continuous ? float.PositiveInfinity : Mathf.Max(0, growthDuration) + Mathf.Max(0, holdDuration) + Mathf.Max(0, fadeDuration);
        /// <summary>
        /// The distance actually drawn this frame: the requested length, or the distance to the
        /// nearest blocking hit.
        /// </summary>
        public float CurrentLength { get; private set; }
        public float CurrentWidthMultiplier { get; private set; } = 1f;
        public bool IsBusy { get; private set; }
        /// <summary>
        /// True during grow and hold, false once fading starts.
        /// </summary>
        public bool IsEmitting => IsBusy && !fading;

        float MainOffset, NoiseOffset;
        /// <summary>
        /// Tiling vectors read once in Initialize; RenderBeam overwrites only x (tiling) and z
        /// (offset), so y and w keep their initial values.
        /// </summary>
        Vector4 mainST, noiseST;
        string noiseSTName;
        LineRenderer line;
        ParticleSystem mesh;
        ParticleSystemRenderer meshRenderer;
        /// <summary>
        /// effects holds every ParticleSystem under this object, inactive ones included, which can
        /// include the mesh system and the hit effect systems; hitEffects holds those under
        /// HitEffect.
        /// </summary>
        ParticleSystem[] effects, hitEffects;
        MaterialPropertyBlock properties;
        /// <summary>
        /// Colliders under this transform are skipped by IsIgnored, and it is passed on to the
        /// chain search and the chain beams.
        /// </summary>
        Transform owner;
        /// <summary>
        /// Reused chain segments, indexed by bounce number; the clones live at the scene root, not
        /// under this object.
        /// </summary>
        readonly List<ChainLink> chainLinks = new List<ChainLink>();
        Transform chainPool;
        /// <summary>
        /// Identity of the first enemy the chain starts from; when it changes, every link is hidden
        /// and regrows.
        /// </summary>
        GameObject chainSeed;
        /// <summary>
        /// Set only on chain clones: such a beam never raycasts and is drawn at exactly the length
        /// its parent requests.
        /// </summary>
        bool chainVisual;
        Vector3 originalScale;
        /// <summary>
        /// age counts grow and hold time, fadeAge counts fade time, and the shot fields hold the
        /// durations captured at Fire.
        /// </summary>
        float originalWidth, age, fadeAge, shotGrowth, shotHold, shotFade;
        /// <summary>
        /// Width flicker eases from flickerFrom to flickerTo as flickerElapsed runs up to
        /// flickerDuration, in progress units rather than seconds.
        /// </summary>
        float flickerElapsed, flickerDuration, flickerFrom, flickerTo;
        bool flickerWasEnabled, initialized, meshMode, fading;
        bool waitingForEffectTails;
        /// <summary>
        /// Grows to the next power of two when a longer beam needs more particles, and never
        /// shrinks.
        /// </summary>
        ParticleSystem.Particle[] particles = new ParticleSystem.Particle[0];
        /// <summary>
        /// Both hit buffers double whenever a query fills them completely, so a full buffer never
        /// silently drops hits.
        /// </summary>
        RaycastHit[] hitBuffer = new RaycastHit[64];
        Collider[] originHitBuffer = new Collider[64];
        /// <summary>
        /// Rebuilt by each Cast; holds every non-ignored hit up to the requested length, including
        /// enemies that were pierced.
        /// </summary>
        readonly List<BeamHit> beamHits = new List<BeamHit>(64);
        /// <summary>
        /// Cleared at the start of ApplyDamage, so a target reached by the beam, the origin sphere
        /// and a chain link in the same frame is processed once.
        /// </summary>
        readonly HashSet<GameObject> damagedTargets = new HashSet<GameObject>();
        readonly HashSet<GameObject> chainTargets = new HashSet<GameObject>();
        readonly HS_LaserTargetQuery chainQuery = new HS_LaserTargetQuery();

        /// <summary>
        /// startedAt is measured in the parent's age, so link growth is timed against the parent's
        /// shot.
        /// </summary>
        sealed class ChainLink
        {
            public HS_Laser beam;
            public GameObject target;
            public float startedAt;
        }

        struct BeamHit
        {
            public RaycastHit hit;
            public MonoBehaviour receiver;
            public bool enemy;
        }

        /// <summary>
        /// Initialize is guarded, so calling it from both Awake and OnEnable runs the setup only
        /// once per instance.
        /// </summary>
        void Awake() { Initialize(); }
        void OnEnable() { Initialize(); if (playOnEnable) Fire(); }

        void Initialize()
        {
            if (initialized) return;
            initialized = true;
            line = GetComponent<LineRenderer>();
            mesh = GetComponent<ParticleSystem>();
            meshRenderer = GetComponent<ParticleSystemRenderer>();
            // Mesh mode is fixed at initialization; changing laserType later has no effect on this
            // instance.
            meshMode = laserType == LaserType.ParticleMesh || (laserType == LaserType.Auto && !line && mesh);
            effects = GetComponentsInChildren<ParticleSystem>(true);
            hitEffects = HitEffect ? HitEffect.GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[0];
            properties = new MaterialPropertyBlock();
            // The starting tiling vector comes from the property block if it has the property,
            // otherwise from the LineRenderer's shared material.
            if (properties.HasProperty(Shader.PropertyToID("_MainTex_ST"))) mainST = properties.GetVector("_MainTex_ST");
            else if (line && line.sharedMaterial && line.sharedMaterial.HasProperty("_MainTex_ST")) mainST = line.sharedMaterial.GetVector("_MainTex_ST");
            noiseSTName = NoiseTextureName + "_ST";
            if (properties.HasProperty(Shader.PropertyToID(noiseSTName))) noiseST = properties.GetVector(noiseSTName);
            else if (line && line.sharedMaterial && line.sharedMaterial.HasProperty(noiseSTName)) noiseST = line.sharedMaterial.GetVector(noiseSTName);
            originalScale = transform.localScale;
            if (RandomizeMainOffset) MainOffset = Random.value;
            if (RandomizeNoiseOffset) NoiseOffset = Random.value;
            if (line)
            {
                originalWidth = line.widthMultiplier;
                // World space is required because RenderBeam writes world positions for both
                // endpoints.
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.enabled = false;
            }
            if (meshMode && mesh)
            {
                var m = mesh.main;
                // Local space matches RenderBeam, which writes particle positions through
                // InverseTransformPoint; emission is off because all particles are placed with
                // SetParticles.
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                m.playOnAwake = false;
                var e = mesh.emission;
                e.enabled = false;
            }
            StopParticles(true);
        }

        /// <summary>
        /// Restarts the shot even if one is already running; damageOwner's hierarchy is excluded
        /// from hits until the next Fire.
        /// </summary>
        public void Fire(Transform damageOwner = null)
        {
            Initialize();
            owner = damageOwner;
            shotGrowth = Mathf.Max(0, growthDuration);
            shotHold = Mathf.Max(0, holdDuration);
            shotFade = Mathf.Max(0, fadeDuration);
            age = fadeAge = 0;
            fading = false;
            waitingForEffectTails = false;
            IsBusy = true;
            CurrentLength = 0;
            ClearChain(false);
            ResetFlicker();
            StopParticles(true);
            // Scaling from the stored original keeps repeated Fire calls from compounding
            // laserSize.
            transform.localScale = originalScale * Mathf.Max(.001f, laserSize);
            if (!meshMode && FlashEffect && FlashEffect != gameObject) FlashEffect.SetActive(true);
            // Hit effects are left stopped here because RenderBeam starts them only on a blocking
            // hit; Play(false) is enough since child systems are already in effects.
            foreach (var p in effects) if (p && !IsHit(p) && p != mesh) p.Play(false);
            if (meshMode && mesh) mesh.Play(false);
            if (line && !meshMode) { line.enabled = true; line.widthMultiplier = originalWidth * Mathf.Max(.001f, laserSize); }
            // Draws a zero-length beam right away, without damage, so the first visible frame has
            // no stale endpoints.
            RenderBeam(0, 0, false);
        }

        void LateUpdate()
        {
            // Set by Finish when particle tails must die out first; the object is deactivated only
            // once none are alive.
            if (waitingForEffectTails)
            {
                if (HasEffectTails()) return;
                waitingForEffectTails = false;
                if (deactivateWhenFinished) gameObject.SetActive(false);
            }
            if (!IsBusy) return;
            AdvanceFlicker(Time.deltaTime);
            if (!fading)
            {
                age += Time.deltaTime;
                // For example, MaxLength 12, growth 0.2 s and age 0.1 s request 6 m; zero growth
                // requests the full length at once.
                float target = Mathf.Max(0, MaxLength) * (shotGrowth <= 0 ? 1 : Mathf.Clamp01(age / shotGrowth));
                RenderBeam(target, 0, true);
                // Returning here skips this frame's fade branch; fading begins on the next
                // LateUpdate.
                if (!continuous && age >= shotGrowth + shotHold) { DisablePrepare(); return; }
            }
            else
            {
                fadeAge += Time.deltaTime;
                float dissolve = shotFade <= 0 ? 1 : Mathf.Clamp01(fadeAge / shotFade);
                // Only mesh mode is redrawn while fading, because the LineRenderer was disabled in
                // DisablePrepare; dissolve runs from 0 to 1 over the fade.
                if (meshMode) RenderBeam(CurrentLength, dissolve, false);
                // Chain clones do not update themselves, so the parent applies the same dissolve
                // to them.
                foreach (var link in chainLinks) if (link.beam && link.beam.IsBusy) link.beam.RenderBeam(link.beam.CurrentLength, dissolve, false);
                if (fadeAge >= shotFade) Finish();
            }
        }

        bool IsHit(ParticleSystem ps) => HitEffect && (ps.transform == HitEffect.transform || ps.transform.IsChildOf(HitEffect.transform));

        /// <summary>
        /// Raycasts along forward and returns the nearest hit that blocks the beam. Ignored
        /// colliders are dropped, every other hit is stored in beamHits with its enemy
        /// classification, and with pierceEnemies enemies are stored but never chosen as closest.
        /// It returns false when nothing blocks, including when the distance is zero or less.
        /// </summary>
        bool Cast(float distance, out RaycastHit closest)
        {
            closest = default;
            beamHits.Clear();
            if (distance <= 0) return false;
            int count;
            // A completely filled buffer may have truncated the results, so the buffer is doubled
            // and the ray is cast again.
            while ((count = Physics.RaycastNonAlloc(transform.position, transform.forward, hitBuffer, distance, collisionMask, QueryTriggerInteraction.Ignore)) == hitBuffer.Length)
                System.Array.Resize(ref hitBuffer, hitBuffer.Length * 2);
            var closestDistance = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                var c = hitBuffer[i].collider;
                if (IsIgnored(c)) continue;
                var receiver = FindDamageReceiver(c);
                // A collider counts as an enemy if it has a damage receiver or if its layer's bit
                // is set in enemyLayers.
                bool enemy = receiver || (enemyLayers.value & (1 << c.gameObject.layer)) != 0;
                beamHits.Add(new BeamHit { hit = hitBuffer[i], receiver = receiver, enemy = enemy });
                if (pierceEnemies && enemy) continue;
                if (hitBuffer[i].distance < closestDistance) { closestDistance = hitBuffer[i].distance; closest = hitBuffer[i]; }
            }
            return closestDistance < float.PositiveInfinity;
        }

        /// <summary>
        /// Draws one frame of the beam at up to requestedLength and, when applyDamage is set,
        /// damages targets and updates the chain. Chain clones and fading beams skip the raycast,
        /// so they draw exactly the requested length.
        /// </summary>
        void RenderBeam(float requestedLength, float dissolve, bool applyDamage)
        {
            CurrentWidthMultiplier = WidthMultiplier();
            RaycastHit hit = default;
            bool collided = !chainVisual && !fading && Cast(requestedLength, out hit);
            CurrentLength = collided ? hit.distance : requestedLength;
            Vector3 end = transform.position + transform.forward * CurrentLength;

            if (line && !meshMode)
            {
                line.widthMultiplier = originalWidth * Mathf.Max(.001f, laserSize) * CurrentWidthMultiplier;
                line.SetPosition(0, transform.position);
                line.SetPosition(1, end);
                line.GetPropertyBlock(properties);
                float size = Mathf.Max(.001f, laserSize);
                if (RandomizeMainOffset && RandomizeEveryFrame) MainOffset = Random.value;
                if (RandomizeNoiseOffset && RandomizeEveryFrame) NoiseOffset = Random.value;
                // For example, a 6 m beam with laserSize 1.5 and MainTextureLength 1 sets tiling x
                // to 4.
                mainST.x = MainTextureLength * CurrentLength / size; mainST.z = MainOffset;
                properties.SetVector("_MainTex_ST", mainST);
                if (tileNoise) { noiseST.x = NoiseTextureLength * CurrentLength / size; noiseST.z = NoiseOffset; properties.SetVector(noiseSTName, noiseST); }
                line.SetPropertyBlock(properties);
            }

            if (meshMode && mesh && meshRenderer)
            {
                // For example, laserScale 1 and laserSize 1 give a 2 m step, so a 12 m beam uses 6
                // particles; the count is capped at 10000.
                float scale = Mathf.Max(.001f, laserScale * laserSize), step = 2 * scale;
                int count = Mathf.Min(10000, Mathf.CeilToInt(CurrentLength / step));
                if (particles.Length < count) particles = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
                var main = mesh.main;
                if (main.maxParticles < count) main.maxParticles = count;
                for (int i = 0; i < count; i++)
                {
                    particles[i].position = transform.InverseTransformPoint(transform.position + transform.forward * (i * step));
                    particles[i].startSize3D = new Vector3(0.001f, 0.001f, 2f * laserScale);
                    particles[i].startColor = laserColor;
                    // A long lifetime keeps the placed particles from expiring between the frames
                    // that rewrite them.
                    particles[i].startLifetime = particles[i].remainingLifetime = 1000f;
                }
                mesh.SetParticles(particles, count);
                meshRenderer.GetPropertyBlock(properties);
                properties.SetVector("_StartPoint", transform.position);
                properties.SetVector("_EndPoint", end);
                properties.SetFloat("_Distance", CurrentLength);
                properties.SetFloat("_Scale", scale * CurrentWidthMultiplier);
                properties.SetFloat("_Dissolve", dissolve);
                meshRenderer.SetPropertyBlock(properties);
            }

            if (HitEffect)
            {
                // Without a blocking hit the effect follows the beam end and keeps its last
                // rotation, and its systems stop emitting.
                HitEffect.transform.position = collided ? hit.point + hit.normal * HitOffset : end;
                if (collided) HitEffect.transform.rotation = useLaserRotation ? transform.rotation : Quaternion.LookRotation(hit.normal);
                foreach (var p in hitEffects)
                {
                    if (collided && !p.isPlaying) p.Play(false);
                    else if (!collided && p.isPlaying) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            if (applyDamage && !fading)
            {
                Collider potentialChainCollider = null; Vector3 potentialChainPoint = end;
                // The chain starts from the nearest enemy hit within the visible length; without
                // chaining the candidate stays null and UpdateChain clears the chain.
                if (chainBounces && maxChainBounces > 0 && chainBounceRange > 0)
                {
                    float nearest = float.PositiveInfinity;
                    foreach (var r in beamHits)
                    {
                        if (!r.enemy || !r.hit.collider || r.hit.distance > CurrentLength + 0.0001f || r.hit.distance >= nearest) continue;
                        nearest = r.hit.distance; potentialChainCollider = r.hit.collider; potentialChainPoint = r.hit.point;
                    }
                }
                // ApplyDamage must run first because it clears damagedTargets, so chain damage in
                // UpdateChain skips targets the beam already hit this frame.
                ApplyDamage(CurrentLength);
                UpdateChain(potentialChainCollider, potentialChainPoint);
            }
        }

        /// <summary>
        /// Walks outward from the first enemy hit: each step asks chainQuery for the nearest
        /// unvisited enemy within range of the previous point, aims a pooled clone at it, grows it,
        /// and damages the target once the clone is fully extended. Links are refired only when
        /// their target changes, and links past the last one used are hidden.
        /// </summary>
        void UpdateChain(Collider firstCollider, Vector3 firstPoint)
        {
            if (chainVisual) return;
            if (!chainBounces || maxChainBounces <= 0 || chainBounceRange <= 0 || !firstCollider)
            { ClearChain(false); return; }
            var firstReceiver = FindDamageReceiver(firstCollider);
            // The same enemy test as Cast; a non-enemy first collider ends the chain.
            if (!firstReceiver && (enemyLayers.value & (1 << firstCollider.gameObject.layer)) == 0) { ClearChain(false); return; }
            var seed = HS_LaserTargetQuery.Identity(firstCollider, firstReceiver);
            if (chainSeed != seed) ClearChain(false);
            chainSeed = seed;
            // Seeding the visited set with the first target keeps it from being chosen as its own
            // bounce.
            chainTargets.Clear(); chainTargets.Add(seed);
            Vector3 origin = firstPoint; int activeCount = 0;
            int maximum = Mathf.Clamp(maxChainBounces, 0, 100);
            for (int i = 0; i < maximum; i++)
            {
                if (!chainQuery.FindNearest(origin, chainBounceRange, owner, transform, collisionMask, enemyLayers, chainTargets, out var target)) break;
                var link = GetChainLink(i);
                if (link.target != target.gameObject)
                {
                    link.target = target.gameObject;
                    link.startedAt = age;
                    link.beam.gameObject.SetActive(true);
                    // Refiring restarts the clone's growth for the new target; its flash is turned
                    // off because the flash belongs at the main beam's origin.
                    link.beam.Fire(owner);
                    if (link.beam.FlashEffect) link.beam.FlashEffect.SetActive(false);
                }
                Vector3 offset = target.point - origin;
                float distance = offset.magnitude;
                // If the target point coincides with the origin, the clone takes this laser's
                // rotation instead of an undefined look direction.
                link.beam.transform.SetPositionAndRotation(origin, distance > 0.0001f ? Quaternion.LookRotation(offset) : transform.rotation);
                float progress = chainGrowthDuration <= 0 ? 1 : Mathf.Clamp01((age - link.startedAt) / chainGrowthDuration);
                // The clone's component is disabled, so its own LateUpdate never runs; the parent
                // advances its flicker and draws it here.
                link.beam.AdvanceFlicker(Time.deltaTime);
                link.beam.RenderBeam(distance * progress, 0, false);
                activeCount++;
                chainTargets.Add(target.gameObject);
                // The target is already marked as visited, but while the link is still growing it
                // is not damaged and no further links are placed.
                if (progress < 1) break;
                // The direction back toward the previous point is used as the impact normal for
                // the hit effect.
                Vector3 incoming = distance > 0.0001f ? -offset / distance : -transform.forward;
                DamageTarget(target.collider, target.receiver, true, target.collider.ClosestPoint(origin), incoming, Mathf.Max(0, damageOverTime) * Time.deltaTime);
                origin = target.point;
            }
            for (int i = activeCount; i < chainLinks.Count; i++) HideChainLink(chainLinks[i]);
        }

        /// <summary>
        /// Creates chain clones on demand until the index exists. The whole GameObject is cloned
        /// under an inactive pool object, so the clone's Awake and OnEnable do not run before its
        /// flags are set. It is then detached into this object's scene while still inactive.
        /// </summary>
        ChainLink GetChainLink(int index)
        {
            while (chainLinks.Count <= index)
            {
                if (!chainPool)
                {
                    chainPool = new GameObject("HS Chain Visual Pool").transform;
                    chainPool.gameObject.SetActive(false);
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(chainPool.gameObject, gameObject.scene);
                }
                var visual = Instantiate(gameObject, chainPool).GetComponent<HS_Laser>();
                visual.name = name + " — chain segment";
                visual.chainVisual = true; visual.chainBounces = false; visual.damageNearOrigin = false;
                visual.damageOverTime = 0; visual.playOnEnable = false; visual.deactivateWhenFinished = false;
                // Scale and width are reset to this laser's originals because the clone copies the
                // current values, which are already multiplied by laserSize and flicker.
                visual.enabled = false; visual.transform.localScale = originalScale; visual.Initialize(); visual.originalWidth = originalWidth; visual.gameObject.SetActive(false);
                visual.transform.SetParent(null, false);
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(visual.gameObject, gameObject.scene);
                chainLinks.Add(new ChainLink { beam = visual });
            }
            return chainLinks[index];
        }

        void HideChainLink(ChainLink link)
        {
            link.target = null;
            if (link.beam && link.beam.gameObject.activeSelf) link.beam.gameObject.SetActive(false);
        }

        /// <summary>
        /// With destroy false, links are only hidden and kept for reuse; with destroy true, the
        /// clones and the pool are destroyed and the list is emptied.
        /// </summary>
        void ClearChain(bool destroy)
        {
            chainSeed = null;
            foreach (var link in chainLinks) { HideChainLink(link); if (destroy && link.beam) Destroy(link.beam.gameObject); }
            if (!destroy) return;
            chainLinks.Clear();
            if (chainPool) Destroy(chainPool.gameObject);
            chainPool = null;
        }

        /// <summary>
        /// Damages every recorded beam hit within the visible length, then enemies inside the
        /// origin sphere. Every beam hit is passed on, including non-enemy hits, which get no
        /// impact effect but still reach onHit. The 0.0001 tolerance keeps the blocking hit itself,
        /// which lies at exactly visibleLength.
        /// </summary>
        void ApplyDamage(float visibleLength)
        {
            damagedTargets.Clear();
            float damage = Mathf.Max(0, damageOverTime) * Time.deltaTime;

            foreach (var r in beamHits)
            {
                if (!r.hit.collider || r.hit.distance > visibleLength + 0.0001f) continue;
                DamageTarget(r.hit.collider, r.receiver, r.enemy, r.hit.point, r.hit.normal, damage);
            }

            if (!damageNearOrigin || originDamageRadius <= 0) return;
            Vector3 origin = transform.position;
            int count;
            while ((count = Physics.OverlapSphereNonAlloc(origin, originDamageRadius, originHitBuffer, collisionMask, QueryTriggerInteraction.Ignore)) == originHitBuffer.Length)
                System.Array.Resize(ref originHitBuffer, originHitBuffer.Length * 2);

            var colliders = originHitBuffer;
            for (int i = 0; i < count; i++)
            {
                var c = colliders[i];
                if (!c || IsIgnored(c)) continue;
                var receiver = FindDamageReceiver(c);
                // Unlike beam hits, colliders in the sphere that are not enemies are skipped
                // entirely.
                if (!receiver && (enemyLayers.value & (1 << c.gameObject.layer)) == 0) continue;
                var closest = c.ClosestPoint(origin);
                var normal = origin - closest;
                // Fall back to the collider center only when the origin is inside.
                if (normal.sqrMagnitude < 0.000001f) normal = origin - c.bounds.center;
                // If the origin is also at the bounds center, the normal falls back to pointing
                // back along the beam.
                normal = normal.sqrMagnitude > 0.000001f ? normal.normalized : -transform.forward;
                DamageTarget(c, receiver, true, closest, normal, damage);
            }
        }

        /// <summary>
        /// True for this laser's own hierarchy and, when an owner is set, for the owner's
        /// hierarchy.
        /// </summary>
        bool IsIgnored(Collider collider)
        {
            var t = collider.transform;
            return t == transform || t.IsChildOf(transform) || (owner && (t == owner || t.IsChildOf(owner)));
        }

        MonoBehaviour FindDamageReceiver(Collider collider)
        {
            return HS_LaserReceiverCache.Get(collider);
        }

        /// <summary>
        /// Clears the shared receiver cache for every laser, since the cache is static.
        /// </summary>
        public static void InvalidateDamageReceiverCache()
        {
            HS_LaserReceiverCache.Clear();
        }

        /// <summary>
        /// Resolves a hit to one target object: the receiver's GameObject, else the attached
        /// Rigidbody's, else the collider's. Multiple colliders of one body therefore count once
        /// per frame. The impact effect is spawned before the damage check, so it still appears
        /// when the damage is zero.
        /// </summary>
        void DamageTarget(Collider collider, MonoBehaviour receiver, bool enemy, Vector3 point, Vector3 normal, float damage)
        {
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) return;
            var target = receiver ? receiver.gameObject : (collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject);
            if (!damagedTargets.Add(target)) return;
            if (enemy && enemyHitEffectPrefab) HS_LaserImpactBackend.Spawn?.Invoke(enemyHitEffectPrefab, target, point + normal * Mathf.Max(0, enemyHitEffectOffset), normal, enemyHitEffectInterval, enemyHitEffectMaxLifetime, maxActiveEnemyHitEffects, followEnemyHitTarget, ensureEveryHitTarget);
            if (damage <= 0) return;
            // The receiver is cast to IHS_LaserDamageable.
            if (receiver) ((IHS_LaserDamageable)receiver).TakeDamage(damage);
            onHit?.Invoke(target, damage);
        }

        void OnDrawGizmosSelected()
        {
            if (!damageNearOrigin || originDamageRadius <= 0) return;
            Gizmos.color = new Color(1f, 0.65f, 0.15f, 0.7f);
            Gizmos.DrawWireSphere(transform.position, originDamageRadius);
        }

        /// <summary>
        /// Returns the eased flicker width, clamped to the current min and max, or 1 when flicker
        /// is off; the 0.05 floor prevents division by a tiny interval.
        /// </summary>
        float WidthMultiplier()
        {
            if (!flickerWidth) return 1f;
            float min = Mathf.Max(0f, Mathf.Min(minWidthMultiplier, maxWidthMultiplier));
            float max = Mathf.Max(min, Mathf.Max(minWidthMultiplier, maxWidthMultiplier));
            float eased = Mathf.SmoothStep(0f, 1f, flickerElapsed / Mathf.Max(.05f, flickerDuration));
            return Mathf.Clamp(Mathf.Lerp(flickerFrom, flickerTo, eased), min, max);
        }

        float RandomWidth()
        {
            float min = Mathf.Max(0f, Mathf.Min(minWidthMultiplier, maxWidthMultiplier));
            return Random.Range(min, Mathf.Max(min, Mathf.Max(minWidthMultiplier, maxWidthMultiplier)));
        }

        /// <summary>
        /// Returns an interval length in flicker progress units, centered on 1; the clamp keeps the
        /// shortest interval at 0.05 or more.
        /// </summary>
        float RandomFlickerDuration()
        {
            float variation = Mathf.Clamp(flickerIntervalVariation, 0f, .95f);
            return Random.Range(1f - variation, 1f + variation);
        }

        /// <summary>
        /// Also starts at a random point within the first interval, so lasers fired together do not
        /// flicker in step.
        /// </summary>
        void ResetFlicker()
        {
            flickerWasEnabled = flickerWidth;
            flickerFrom = flickerWidth ? RandomWidth() : 1f;
            flickerTo = flickerWidth ? RandomWidth() : 1f;
            flickerDuration = flickerWidth ? RandomFlickerDuration() : 1f;
            flickerElapsed = flickerWidth ? Random.value * flickerDuration : 0f;
        }

        void AdvanceFlicker(float deltaTime)
        {
            // Remembering that flicker was off means turning it back on during a shot starts from
            // fresh random values.
            if (!flickerWidth) { flickerWasEnabled = false; return; }
            if (!flickerWasEnabled) ResetFlicker();
            // With flickerSpeed zero the progress stops, freezing the current width.
            flickerElapsed += Mathf.Max(0f, deltaTime) * Mathf.Max(0f, flickerSpeed);
            int intervalsCompleted = 0;
            // At most 8 intervals are consumed per frame; a larger backlog is wrapped by the
            // Repeat below instead of looping further.
            while (flickerElapsed >= flickerDuration && intervalsCompleted++ < 8)
            {
                flickerElapsed -= flickerDuration;
                flickerFrom = flickerTo;
                flickerTo = RandomWidth();
                flickerDuration = RandomFlickerDuration();
            }
            if (flickerElapsed >= flickerDuration) flickerElapsed = Mathf.Repeat(flickerElapsed, flickerDuration);
        }

        /// <summary>
        /// Starts the fade once and ignores repeated calls. The LineRenderer disappears
        /// immediately, while mesh mode dissolves over the fade. Chain clones fade alongside their
        /// parent.
        /// </summary>
        public void DisablePrepare()
        {
            if (!IsBusy || fading) return;
            fading = true; fadeAge = 0;
            foreach (var link in chainLinks) if (link.beam && link.beam.IsBusy) link.beam.DisablePrepare();
            if (line) line.enabled = false;
            // Particles stop emitting but keep their existing particles, and the mesh system is
            // left running so it can still be drawn while dissolving.
            StopParticles(false);
            if (clearHitAndFlashOnFadeEnd && !meshMode && FlashEffect && FlashEffect != gameObject)
            {
                foreach (var ps in effects) if (ps && (ps.transform == FlashEffect.transform || ps.transform.IsChildOf(FlashEffect.transform))) ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                FlashEffect.SetActive(false);
            }
            // With zero fade duration the shot finishes immediately, inside this call.
            if (shotFade <= 0) Finish();
        }

        /// <summary>
        /// A soft stop leaves the mesh system alone; a clearing stop also stops and clears the
        /// mesh.
        /// </summary>
        void StopParticles(bool clear)
        {
            if (effects == null) return;
            foreach (var p in effects) if (p) if (clear || p != mesh) p.Stop(false, clear ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
        }

        void Finish()
        {
            IsBusy = false;
            CurrentLength = 0;
            ClearChain(false);
            if (line) line.enabled = false;
            if (clearHitAndFlashOnFadeEnd) StopParticles(true);
            else if (effects != null)
                foreach (var p in effects) if (p) p.Stop(false, IsTailEffect(p) && p != mesh ? ParticleSystemStopBehavior.StopEmitting : ParticleSystemStopBehavior.StopEmittingAndClear);
            // Deactivation is postponed to LateUpdate only while kept tails are still alive.
            waitingForEffectTails = !clearHitAndFlashOnFadeEnd && deactivateWhenFinished && HasEffectTails();
            if (deactivateWhenFinished && !waitingForEffectTails) gameObject.SetActive(false);
        }

        /// <summary>
        /// Tail effects are the systems under HitEffect or FlashEffect, the only ones allowed to
        /// finish naturally.
        /// </summary>
        bool IsTailEffect(ParticleSystem ps) => IsHit(ps) || (FlashEffect && (ps.transform == FlashEffect.transform || ps.transform.IsChildOf(FlashEffect.transform)));

        bool HasEffectTails()
        {
            if (effects != null)
                foreach (var ps in effects)
                    if (ps && ps != mesh && ps.gameObject.activeInHierarchy && IsTailEffect(ps) && ps.IsAlive(false)) return true;
            return false;
        }

        /// <summary>
        /// Chain clones sit at the scene root, so disabling this object would not hide them;
        /// ClearChain hides them here. The shot also ends without a fade.
        /// </summary>
        void OnDisable() { waitingForEffectTails = false; IsBusy = false; CurrentLength = 0; if (line) line.enabled = false; StopParticles(true); ClearChain(false); }
        /// <summary>
        /// Destroys the pooled chain clones and their pool, which live outside this object's
        /// hierarchy.
        /// </summary>
        void OnDestroy() { ClearChain(true); }
    }
}
