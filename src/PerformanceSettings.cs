using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MeldeMex
{
    /// <summary>
    /// One player quality preset driving every expensive VFX knob: Low cuts the
    /// particle counts, renders at 0.75x resolution, turns MSAA off, and
    /// shortens the distance at which remote spell VFX are spawned.
    /// </summary>
    public static class PerformanceSettings
    {
        /// <summary>
        /// Indexed by Level, so the list must stay three entries long in low, medium, high order.
        /// </summary>
        public static readonly string[] Names = { "Baixo", "Médio", "Alto" };

        const string Key = "cv.quality.v1";
        /// <summary>
        /// -1 means not yet loaded. Stored values outside 0..2 are clamped when read.
        /// </summary>
        static int level = -1;
        /// <summary>
        /// -1 means the asset's own values haven't been captured yet. It is set back after a
        /// restore so the next apply captures them again.
        /// </summary>
        static float originalScale = -1f;
        static int originalMsaa = 1;

        /// <summary>0 = low, 1 = medium, 2 = high.</summary>
        public static int Level
        {
            get { if (level < 0) level = Mathf.Clamp(PlayerPrefs.GetInt(Key, 1), 0, 2); return level; }
            // Saves and fires Changed even when the level is unchanged.
            set { level = Mathf.Clamp(value, 0, 2); PlayerPrefs.SetInt(Key, level); PlayerPrefs.Save(); Changed?.Invoke(); }
        }
        public static string Name => Names[Level];
        /// <summary>Multiplies the spawn count of particle effects.</summary>
        public static float ParticleScale => Level == 0 ? 0.3f : Level == 1 ? 0.55f : 1f;
        /// <summary>Multiplies the amount of rain.</summary>
        public static float RainScale => Level == 0 ? 0.2f : Level == 1 ? 0.5f : 1f;
        /// <summary>Simultaneous pooled particle systems.</summary>
        public static int MaxEffects => Level == 0 ? 6 : Level == 1 ? 10 : 18;
        /// <summary>URP render-scale multiplier.</summary>
        public static float RenderScale => Level == 0 ? 0.75f : Level == 1 ? 0.9f : 1f;
        /// <summary>Remote casts beyond this distance skip their VFX.</summary>
        public static float RemoteEffectDistance => Level == 0 ? 25f : Level == 1 ? 45f : 80f;

        /// <summary>Fires when the player switches presets, so listeners can
        /// push the changes into the live scene.</summary>
        public static event Action Changed;

        /// <summary>
        /// Null when the active pipeline isn't URP. In that case nothing is applied or restored.
        /// </summary>
        static UniversalRenderPipelineAsset Pipeline => UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline
            as UniversalRenderPipelineAsset;

        /// <summary>Subscribes to Changed and restores the URP asset at shutdown
        /// (the asset is a project file — levels must not leak into it).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // Removing before adding keeps a single subscription if Init runs more than once.
            Changed -= ApplyRender; Changed += ApplyRender;
            Application.quitting -= RestoreRender; Application.quitting += RestoreRender;
            ApplyRender();
        }

        /// <summary>Render scale + MSAA straight onto the URP asset; MSAA is
        /// turned off on Low.</summary>
        static void ApplyRender()
        {
            var asset = Pipeline;
            if (!asset) return;
            // The project values are captured once, before the first overwrite. Restore depends on
            // them, and so do medium and high, which keep the original MSAA.
            if (originalScale < 0f)
            {
                originalScale = asset.renderScale;
                originalMsaa = asset.msaaSampleCount;
            }
            asset.renderScale = RenderScale;
            // A sample count of 1 means MSAA is off.
            asset.msaaSampleCount = Level == 0 ? 1 : originalMsaa;
        }

        static void RestoreRender()
        {
            var asset = Pipeline;
            if (!asset || originalScale < 0f) return;
            asset.renderScale = originalScale;
            asset.msaaSampleCount = originalMsaa;
            originalScale = -1f;
        }
    }
}
