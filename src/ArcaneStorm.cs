/*
 * Cast spawns a self-contained storm object that records the centre, the opponents and its birth
 * time, builds its line renderers, and fires one-shot camera, wind, sound and effect cues. Each
 * frame, Update derives everything from the age since birth. The radius eases from 0.6 to Radius
 * over Expand seconds, and alpha then fades over Fade seconds until the object destroys itself.
 * While the storm lives, Update redraws two wobbling rings and the bolts, emits spark bursts
 * during the expansion, and kills each living mob the rim reaches, once per storm.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex
{
    /// <summary>A dome of thunder that expands from the caster,
    /// strikes every creature it reaches, and dies.</summary>
    public sealed class ArcaneStorm : MonoBehaviour
    {
        public const float Radius = 16f;
        const float Expand = 1.25f, Fade = 0.55f;
        const int Bolts = 16, BoltSegments = 9;

        /// <summary>
        /// One material is shared by every storm's lines and created on first use; the Unity null
        /// check rebuilds it if it was destroyed.
        /// </summary>
        static Material lineMaterial;
        static Material LineMaterial
        {
            get
            {
                if (!lineMaterial) lineMaterial = new Material(Shader.Find("Sprites/Default"));
                return lineMaterial;
            }
        }

        Vector3 center;
        float born, nextBurst;
        int burstWave;
        LineRenderer front, echo;
        readonly LineRenderer[] bolts = new LineRenderer[Bolts];
        readonly float[] boltAngles = new float[Bolts];
        /// <summary>
        /// Keeps each mob from being struck more than once by this storm.
        /// </summary>
        readonly HashSet<ExplorationMob> struck = new HashSet<ExplorationMob>();
        IEnumerable<ExplorationMob> mobs;

        /// <summary>Cast a storm that strikes every creature it reaches and dies.</summary>
        public static void Cast(Vector3 position, IEnumerable<ExplorationMob> opponents)
        {
            var storm = new GameObject("Arcane storm").AddComponent<ArcaneStorm>();
            storm.center = position;
            storm.mobs = opponents;
            storm.born = Time.time;
            storm.Build();

            ArenaVfxLibrary.StormCore(position);
            ExplorerCamera.Shake(0.7f);
            WindBoost.Gust(3.2f);
            ArenaAudio.Play(ArenaSound.Storm);
        }

        LineRenderer Line(string name, float width, int points, bool loop)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.sharedMaterial = LineMaterial;
            line.useWorldSpace = true;
            line.loop = loop;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        void Build()
        {
            front = Line("Shock front", 0.55f, 56, true);
            echo = Line("Shock echo", 0.25f, 40, true);
            for (int i = 0; i < Bolts; i++)
            {
                bolts[i] = Line("Bolt", 0.14f, BoltSegments, false);
                // Bolts sit 2π/16 ≈ 0.39 rad apart, each nudged by up to ±0.15 rad.
                boltAngles[i] = i * Mathf.PI * 2f / Bolts + Random.Range(-0.15f, 0.15f);
            }
        }

        /// <summary>
        /// This is a cubic ease-out: at t = 0.5 it gives 0.875, so at age 0.625 the radius is 0.6 +
        /// 15.4 × 0.875 ≈ 14.1.
        /// </summary>
        static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        void Update()
        {
            float age = Time.time - born;
            float size = Mathf.Clamp01(age / Expand);
            float radius = Mathf.Lerp(0.6f, Radius, EaseOut(size));
            // Alpha stays at 1 until 1.25 s, then falls linearly to 0 at 1.8 s; for example, age
            // 1.525 gives 0.5.
            float alpha = age < Expand ? 1f : 1f - Mathf.Clamp01((age - Expand) / Fade);
            if (alpha <= 0f) { Destroy(gameObject); return; }

            Circle(front, radius, 0.25f, new Color(0.55f, 0.9f, 1f, alpha));
            Circle(echo, radius * 0.82f, 0.18f, new Color(0.6f, 0.4f, 1f, alpha * 0.6f));

            for (int i = 0; i < Bolts; i++)
                Bolt(bolts[i], boltAngles[i] + age * 0.4f, radius, alpha);

            // The storm keeps striking as it expands, a handful of radii at a time.
            if (age < Expand && Time.time >= nextBurst)
            {
                nextBurst = Time.time + 0.17f;
                burstWave++;
                // The first wave has 7 sparks; from wave 4 on, the count is capped at 10.
                int count = Mathf.Min(6 + burstWave, 10);
                for (int i = 0; i < count; i++)
                {
                    // Shifting by burstWave × 0.37 of a slot keeps consecutive waves from landing
                    // on the same spots.
                    float angle = (i + burstWave * 0.37f) * Mathf.PI * 2f / count;
                    Vector3 at = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    ArenaVfxLibrary.StormSpark(Ground(at), (i + burstWave) % 7 == 0);
                }
            }

            // The strike window runs slightly past Expand, so mobs at the full 16-unit rim are
            // still caught; mobs is re-enumerated every frame.
            if (age < 1.3f && mobs != null)
                foreach (var mob in mobs)
                {
                    if (!mob || !mob.IsAlive || struck.Contains(mob)) continue;
                    // Only horizontal distance counts, and a mob is hit as soon as its PickRadius
                    // overlaps the rim.
                    if (Vector3.ProjectOnPlane(mob.transform.position - center, Vector3.up).magnitude > radius + mob.PickRadius) continue;
                    struck.Add(mob);
                    ArenaVfxLibrary.StormStrike(mob.AimPoint);
                    // Damage of Health + 1 is always more than the mob has left.
                    mob.TakeDamage(mob.Health + 1f);
                }
        }

        void Circle(LineRenderer line, float radius, float lift, Color color)
        {
            line.startColor = line.endColor = color;
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / line.positionCount;
                // Perlin noise lifts each point by up to 0.35 above the ring's base lift, so the
                // ring shimmers over time.
                line.SetPosition(i, Ground(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius)
                                    + Vector3.up * (lift + Mathf.PerlinNoise(angle * 3f, Time.time * 6f) * 0.35f));
            }
        }

        /// <summary>A jagged bolt from the caster out to the rim of the dome.</summary>
        void Bolt(LineRenderer line, float angle, float reach, float alpha)
        {
            Vector3 start = center + Vector3.up * 1.2f;
            Vector3 end = Ground(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach) + Vector3.up * 0.3f;
            Vector3 across = Vector3.Cross(Vector3.up, (end - start).normalized);
            for (int i = 0; i < BoltSegments; i++)
            {
                float t = i / (float)(BoltSegments - 1);
                // The end points stay on the straight line, and the inner points jitter by up to
                // 6% of reach (±0.96 at reach 16); the jitter is re-rolled every frame.
                float jag = (i == 0 || i == BoltSegments - 1) ? 0f : Random.Range(-1f, 1f) * reach * 0.06f;
                line.SetPosition(i, Vector3.Lerp(start, end, t) + across * jag + Vector3.up * Random.Range(-0.25f, 0.25f));
            }
            Color color = new Color(0.75f, 0.95f, 1f, alpha * Random.Range(0.55f, 1f));
            line.startColor = color;
            line.endColor = new Color(0.4f, 0.6f, 1f, color.a * 0.6f);
        }

        /// <summary>
        /// Flattens a point to just above the caster's height; terrain is not sampled.
        /// </summary>
        Vector3 Ground(Vector3 point) => new Vector3(point.x, center.y + 0.05f, point.z);
    }
}
