/*
 * Plays a looping background track in one Saltrock quarry scene by attaching itself at runtime. A
 * static hook, registered once after the first scene load, checks each loaded scene and adds this
 * component to the object that carries the RegionWorld. Start loads the clip, waits until the
 * world is Ready, provides an audio listener if none is active, mutes matching arena music and
 * fades in. OnDisable stops the track and restores the mute flags.
 */
using System.Collections;
using System.Collections.Generic;
using MeldeMex;
using MeldeMex.LorbeVia.RegionV7;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fenvetor.SaltrockAudio.V2
{
    public sealed class RegionAmbientMusic : MonoBehaviour
    {
        /// <summary>
        /// Scene.path must equal this string exactly, including casing and the .unity extension, or
        /// Install never attaches the component.
        /// </summary>
        public const string TargetScene = "Assets/LorbeVia/SaltrockRegion/v07/Saltrock_Region_Quarry.unity";
        public const string ResourcePath = "FenvetorAudio/SaltrockTundraLoop";
        public const float BackgroundVolume = 0.5f;

        public AudioSource Source { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Records the pre-mute flag of each arena source this component mutes, so that OnDisable
        /// can restore it.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> previousMusicMute = new Dictionary<AudioSource, bool>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            // Unsubscribing before subscribing leaves exactly one handler. The loop then handles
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
                // The search ends at the first root containing a RegionWorld, inactive ones
                // included. The GetComponent check prevents a duplicate instance.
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
            // If the clip is missing, the method exits before muting anything or adding a
            // listener. Error keeps the message for other code to read.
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

            // Without an enabled listener nothing is heard, so the player camera receives one.
            // This is skipped when the world, player or camera is absent.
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
                    // Muting applies only to looping sources whose clip is the arena's gameMusic
                    // or has the fixed ambience name. Other sources are left as they are.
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
            // A spatial blend of 0 makes the track 2D. Priority 64 beats Unity's default of 128
            // when voices must be dropped.
            Source.priority = 64;
            Source.volume = 0f;
            Source.Play();

            var duration = 2f;
            for (var elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
            {
                // The fade uses unscaled time, so it still runs when timeScale is 0. At elapsed
                // 0.5 of 2 seconds the volume is 0.5 × 0.25 = 0.125.
                Source.volume = BackgroundVolume * Mathf.Clamp01(elapsed / duration);
                yield return null;
            }
            Source.volume = BackgroundVolume;
        }

        private void OnDisable()
        {
            if (Source) Source.Stop();
            // Sources that no longer exist are skipped. Re-enabling does not run Start again, so
            // the track stays stopped.
            foreach (var entry in previousMusicMute) if (entry.Key) entry.Key.mute = entry.Value;
            previousMusicMute.Clear();
        }
    }
}
