using UnityEngine;

namespace MeldeMex
{
    /// <summary>A warm point light that hovers over the current target, offset
    /// toward the camera side. It fades in on a new target and fades out once
    /// the target is gone or dead. Light-only: it never affects gameplay.</summary>
    public static class TargetLight
    {
        /// <summary>
        /// A single light, created on the first Track and reused for every target.
        /// </summary>
        static Light light;
        static ExplorationMob lit;
        static float strength;

        public static void Track(ExplorationMob target)
        {
            // Fading is driven by deltaTime, so Track must be called every frame.
            if (!light)
            {
                var go = new GameObject("Target light");
                light = go.AddComponent<Light>();
                light.type = LightType.Point;
                // Candle-warm tint.
                light.color = new Color(1f, 0.9f, 0.74f);
                light.shadows = LightShadows.None;    // minimal extra cost
                light.renderMode = LightRenderMode.ForcePixel;
                // Starts dark. Intensity is set on every call after this.
                light.intensity = 0f;
            }
            if (target != lit)
            {
                if (target) strength = 0f;   // a new target's light comes on from dark
                // A null target keeps the last lit mob, so the light can fade out over it.
                lit = target ? target : lit;
            }
            bool live = target && target.IsAlive;
            // Rises at 3 per second, reaching full in about 0.33 s. Falls at 2 per second, taking
            // 0.5 s.
            strength = Mathf.MoveTowards(strength, live ? 1 : 0,
                Time.deltaTime * (live ? 3f : 2f));          // slow fade, quick relight
            // Turned off once fully faded or if the lit mob is destroyed.
            if (!lit || strength <= 0f) { light.enabled = false; return; }
            var cam = Camera.main;
            // Hover above the target, offset toward the camera side and farther
            // out for wider targets.
            Vector3 castSide = cam
                ? Vector3.ProjectOnPlane(cam.transform.position - lit.transform.position, Vector3.up).normalized
                : Vector3.zero;
            // For a radius of 0.5, the offset out is 1.7 and the range is 9.
            float radius = lit.PickRadius;
            light.transform.position = lit.transform.position
                + Vector3.up * (lit.HeadHeight + 0.6f) + castSide * (1.2f + radius);
            light.range = 6f + radius * 6f;
            // Brighter as darkness falls, dimmed a little by the wisp light.
            light.intensity = strength * Mathf.Lerp(0.5f, 3.4f, WeatherDirector.Darkness)
                * (1f + LightWisp.Strength * -0.3f);
            light.enabled = true;
        }
    }
}
