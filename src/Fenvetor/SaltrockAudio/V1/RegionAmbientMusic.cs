/*
 * Plays a looping background track in one Saltrock capital scene by attaching itself at runtime. A
 * static hook, registered once after the first scene load, checks each loaded scene and adds this
 * component to the object holding the RegionWorld. Start then loads the clip, waits for the world
 * to be Ready, makes sure an audio listener exists, mutes matching arena music and fades in.
 * OnDisable undoes the muting.
 */
using System.Collections;
using System.Collections.Generic;
using MeldeMex;
using MeldeMex.LorbeVia.RegionV6;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fenvetor.SaltrockAudio.V1
{
    public sealed class RegionAmbientMusic : MonoBehaviour
    {
        /// <summary>
        /// Compared by exact string equality with Scene.path, so folder names, casing and the
        /// .unity extension must match the project exactly.
        /// </summary>
        public const string TargetScene = "Assets/LorbeVia/SaltrockRegion/v06/Saltrock_Region_Capital.unity";
        public const string ResourcePath = "FenvetorAudio/SaltrockTundraLoop";
        public const float BackgroundVolume = 0.5f;

        public AudioSource Source { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Maps each muted arena source to its mute flag from before muting, so OnDisable can
        /// restore each one.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> previousMusicMute = new Dictionary<AudioSource, bool>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            // Removing first keeps a single subscription if this hook runs again. The loop covers
            // scenes already open, because sceneLoaded will not fire for them.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
            for (var i = 0; i < SceneManager.sceneCount; i++) Install(SceneManager.GetSceneAt(i));
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode) { Install(scene); }

        public static bool IsTarget(string path) { return path == TargetScene; }

        private static void Install(Scene scene)
        {
            if (!scene.isLoaded || !IsTarget(scene.path)) return;
            foreach (var root in scene.GetRootGameObjects())
            {
                var world = root.GetComponentInChildren<RegionWorld>(true);
                if (!world) continue;
                if (!world.GetComponent<RegionAmbientMusic>()) world.gameObject.AddComponent<RegionAmbientMusic>();
                // Only the first root whose hierarchy holds a RegionWorld, active or not, is used.
                // The check above stops a second instance being added on repeated loads.
                return;
            }
        }

        private IEnumerator Start()
        {
            var scene = gameObject.scene;
            if (!IsTarget(scene.path))
            {
                Destroy(this);
                yield break;
            }

            var world = GetComponent<RegionWorld>();
            var request = Resources.LoadAsync<AudioClip>(ResourcePath);
            yield return request;
            var clip = request.asset as AudioClip;
            // On failure nothing is muted and no listener is added, so the scene's existing music
            // keeps playing.
            if (!clip)
            {
                Error = "Saltrock soundtrack could not be loaded.";
                Debug.LogError(Error);
                yield break;
            }

            while (world && !world.Ready) yield return null;

            var hasListener = false;
            foreach (var listener in FindObjectsByType<AudioListener>())
            {
                if (!listener.isActiveAndEnabled) continue;
                hasListener = true;
                break;
            }

            // With no active listener nothing is audible, so the player camera gets one. This is
            // skipped if the world, player or camera is missing.
            if (!hasListener && world && world.player && world.player.cameraTransform)
            {
                var host = world.player.cameraTransform.gameObject;
                var listener = host.GetComponent<AudioListener>();
                if (!listener) listener = host.AddComponent<AudioListener>();
                listener.enabled = true;
            }

            foreach (var arenaAudio in FindObjectsByType<ArenaAudio>())
            {
                if (arenaAudio.gameObject.scene != gameObject.scene) continue;
                var media = arenaAudio.GetComponent<ArenaMedia>();
                var sources = arenaAudio.GetComponents<AudioSource>();
                for (var i = 0; i < sources.Length; i++)
                {
                    var candidate = sources[i];
                    if (!candidate.loop || !candidate.clip) continue;
                    var isMedia = media && candidate.clip == media.gameMusic;
                    var namedAmbience = candidate.clip.name == "MeldeMex ambience";
                    // Only looping sources are muted, and only if their clip is the arena's
                    // gameMusic or has the fixed ambience name. Every other source keeps playing.
                    if (!isMedia && !namedAmbience) continue;
                    previousMusicMute[candidate] = candidate.mute;
                    candidate.mute = true;
                }
            }

            Source = gameObject.AddComponent<AudioSource>();
            Source.playOnAwake = false;
            Source.clip = clip;
            Source.loop = true;
            Source.spatialBlend = 0f;
            Source.dopplerLevel = 0f;
            // Spatial blend 0 makes the track 2D. Priority 64 ranks above Unity's default of 128
            // when voices are culled.
            Source.priority = 64;
            Source.volume = 0f;
            Source.Play();

            var duration = 2f;
            for (var elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
            {
                // Unscaled time lets the fade run even when timeScale is 0. At 1 of 2 seconds the
                // volume is 0.5 × 0.5 = 0.25.
                Source.volume = BackgroundVolume * Mathf.Clamp01(elapsed / duration);
                yield return null;
            }
            Source.volume = BackgroundVolume;
        }

        private void OnDisable()
        {
            if (Source) Source.Stop();
            // Destroyed sources are skipped. Start does not run again on re-enable, so the track
            // stays stopped afterwards.
            foreach (var entry in previousMusicMute) if (entry.Key) entry.Key.mute = entry.Value;
            previousMusicMute.Clear();
        }
    }
}
