/*
 * Brings the shared world up once its TravelControls component reports Ready, and while a hosted
 * online session is in use it keeps those controls disabled until the world is ready. It reuses a
 * lighting/weather component or a combat presenter if one is already in the scene, and otherwise
 * creates each one and fills it from this component's assigned prefabs, textures and animator
 * controllers. It waits for lighting to finish or fail, then sets Ready. In a hosted session it
 * then connects to the realm, waits for a player record and prepares the world around the hero
 * before re-enabling the controls.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MeldeMex.LorbeVia.RegionV7.LightingV1;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7 {
/// <summary>
/// The large negative order makes this Awake run ahead of default-order scripts, so the
/// shared-entry flag and frame settings are in place early.
/// </summary>
[DefaultExecutionOrder(-9000)]
public sealed class SharedWorldBootstrap : MonoBehaviour {
    public GameObject shoreWave, wake, crab, hammer, axe;
    public GameObject[] legacyEffects;
    public Texture2D thrownAlbedo, thrownNormal;
    public RuntimeAnimatorController classic, nordic;
    public bool Ready { get; private set; }
    public string failure = "";
    void Awake() {
        SharedAssetLibrary.PrepareRuntime();
        SaltrockRealm.SharedEntry = true;
        Application.runInBackground = true;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 60;
    }
    IEnumerator Start() {
        TravelControls controls;
        // Polls once per frame until a TravelControls exists and reports Ready; nothing below runs
        // before that.
        while (!(controls = FindAnyObjectByType<TravelControls>()) || !controls.Ready)
            yield return null;
        // Hosted clients get no local input until the realm connection and world preparation
        // further down succeed.
        if (OnlineSession.UsingHosted) controls.enabled = false;
        var lighting = FindAnyObjectByType<LightingWeatherStudy>();
        if (!lighting) {
            lighting = new GameObject("Shared Saltrock atmosphere").AddComponent<LightingWeatherStudy>();
            lighting.shoreWavePrefab = shoreWave; lighting.boatWakePrefab = wake;
        }
        StudyCombat combat = StudyCombat.Current;
        if (!combat) {
            combat = new GameObject("Shared Saltrock combat presentation").AddComponent<StudyCombat>();
            combat.crabPrefab = crab; combat.hammerPrefab = hammer; combat.axePrefab = axe;
            combat.effectPrefabs = legacyEffects; combat.thrownAlbedo = thrownAlbedo; combat.thrownNormal = thrownNormal;
            combat.classicCombatController = classic; combat.nordicCombatController = nordic;
            // Only a newly created combat presenter is initialized here; one already found as
            // Current is used as is.
            yield return combat.Initialize();
        }
        while (!lighting.Ready && string.IsNullOrEmpty(lighting.failure)) yield return null;
        if (!lighting.Ready) {
            failure = lighting.failure;
            if (OnlineSession.UsingHosted)
                OnlineSession.ReturnToLogin(
                    "The world could not initialize its atmosphere. Please restart the client.");
            yield break;
        }
        lighting.showPanel = false;
        Ready = true;
        if (OnlineSession.UsingHosted) {
            controls.hud.realm.Connect("");
            // Real time is used, so the 40-second limit holds even when timeScale is changed or
            // zero.
            float deadline = Time.realtimeSinceStartup + 40f;
            while (OnlineSession.UsingHosted && (!controls.hud.realm.Connected ||
                    controls.hud.realm.Self == null) && Time.realtimeSinceStartup < deadline) yield return null;
            // The session stopped being hosted while waiting, so the hosted steps below no longer
            // apply.
            if (!OnlineSession.UsingHosted) yield break;
            if (!controls.hud.realm.Connected || controls.hud.realm.Self == null) {
                controls.hud.realm.Disconnect();
                yield break;
            }
            yield return controls.world.PrepareAt(controls.Hero.position);
            if (!OnlineSession.UsingHosted || !controls.hud.realm.Connected) yield break;
            // Pushes transform changes made while preparing the world into physics before player
            // control resumes.
            Physics.SyncTransforms();
            controls.enabled = true;
        }
        Debug.Log("SHARED_WORLD_CLIENT_READY");
    }
    /// <summary>
    /// Undoes the flag set in Awake.
    /// </summary>
    void OnDestroy() { SaltrockRealm.SharedEntry = false; }
}
}
