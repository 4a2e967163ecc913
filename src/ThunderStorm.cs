/*
 * Cast builds a bare root at the target, optionally parents the scaled VFX prefab, attaches this
 * component and schedules the first strike half a second later. Update then drifts the root after
 * the target and strikes on a fixed cadence. Once the storm ends, Finish stops emission, and
 * Update shrinks the root over Fade seconds before destroying it.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Lightning cell that follows one enemy until it dies or the duration ends. Lightning strikes
    /// that enemy every 0.75s for the full damage while pulsing nearby foes for half.
    /// </summary>
    public sealed class ThunderStorm : MonoBehaviour
    {
        const float Fade = 0.9f;
        const float Interval = 0.75f;

        ExplorationMob target;
        float damage, endsAt, nextStrike;
        Vector3 velocity;
        /// <summary>
        /// Negative while the storm is active; Finish stores the time the fade began.
        /// </summary>
        float fadeStart = -1f;

        public static void Cast(GameObject prefab, ExplorationMob target, float damage, float duration)
        {
            var root = new GameObject("Thunderstorm");
            root.transform.position = target.transform.position;
            if (prefab)
            {
                var vfx = Instantiate(prefab, root.transform);
                vfx.name = prefab.name;
                vfx.transform.localPosition = Vector3.zero;
                // A PickRadius of 0.75 gives InverseLerp 0.5 and scale 2.1, clamped to 1.6–2.6
                // outside 0.4–1.1.
                vfx.transform.localScale = Vector3.one * Mathf.Lerp(1.6f, 2.6f, Mathf.InverseLerp(.4f, 1.1f, target.PickRadius));
                ArenaVfxLibrary.Lighten(vfx);
            }
            var storm = root.AddComponent<ThunderStorm>();
            storm.target = target; storm.damage = damage; storm.endsAt = Time.time + duration; storm.nextStrike = Time.time + .5f;
            ArenaAudio.Play(ArenaSound.Thunder, .7f);
        }

        void Update()
        {
            // The fadeStart guard makes Finish run once, before anything reads a destroyed target.
            if (fadeStart < 0 && (Time.time >= endsAt || !target || !target.IsAlive)) Finish();
            if (fadeStart >= 0)
            {
                // 0.45s into the fade, strength is 0.5 and scale is 0.6.
                float strength = 1f - Mathf.Clamp01((Time.time - fadeStart) / Fade);
                transform.localScale = Vector3.one * Mathf.Lerp(.2f, 1f, strength);
                if (strength <= 0) Destroy(gameObject);
                return;
            }
            transform.position = Vector3.SmoothDamp(transform.position, target.transform.position, ref velocity, .18f);
            if (Time.time < nextStrike) return;
            // This is timed from now, not from the old nextStrike, so a late frame never queues
            // extra strikes.
            nextStrike = Time.time + Interval;
            target.TakeDamage(damage);
            ArenaVfxLibrary.ThunderStrike(target.AimPoint);
            foreach (var mob in FindObjectsByType<ExplorationMob>(FindObjectsSortMode.None))
                if (mob != target && mob.IsAlive && Vector3.Distance(mob.transform.position, target.transform.position) < 3f)
                    mob.TakeDamage(damage * .5f);
            ArenaAudio.Play(ArenaSound.Thunder, .35f);
            ExplorerCamera.Shake(.07f);
        }

        void Finish()
        {
            fadeStart = Time.time;
            // StopEmitting lets live particles finish while the root shrinks.
            foreach (var particle in GetComponentsInChildren<ParticleSystem>()) particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
