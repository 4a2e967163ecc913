/*
 * Spawns wind particle prefabs as children, gives their renderers owned material copies and
 * retunes each particle system to loop in world space with lower speed, rate and opacity and a
 * 60-particle cap. Each LateUpdate, once study is ready, it parks the volume at a fixed offset
 * from the camera and enables emission only while the camera counts as Exposed. OnDestroy frees
 * the material copies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.LightingV1
{

/// <summary>
/// Regional drift for the purchased wind particle asset.
/// The volume follows the camera, so weather remains readable while travelling.
/// </summary>
[DefaultExecutionOrder(20100)]
public sealed class RegionAmbientWind : MonoBehaviour
{
    public LightingWeatherStudy? study;
    readonly List<ParticleSystem> systems = new();
    readonly List<Material> materials = new();
    /// <summary>
    /// Sums particleCount over systems that still exist and skips destroyed entries.
    /// </summary>
    public int LiveParticles { get { int n = 0; foreach (var s in systems) if (s) n += s.particleCount; return n; } }
    public bool Exposed { get; private set; }
    void Start()
    {
        string[] paths = { "Assets/Vefects/Wind VFX URP/VFX/Particles/VFX_Wind_Flows_01.prefab", "Assets/Vefects/Wind VFX URP/VFX/Particles/VFX_Wind_Flows_Trails_01.prefab" };
        foreach (var path in paths)
        {
            // A missing prefab is skipped, so systems can end up with fewer entries or none.
            var prefab = SharedAssetLibrary.Load<GameObject>(path); if (!prefab) continue;
            var go = Instantiate(prefab, transform); go.name = "Saltrock gentle regional wind · " + path.Split('/')[^1].Replace(".prefab", "");
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 29;
            foreach (var a in go.GetComponentsInChildren<AudioSource>()) a.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            foreach (var renderer in go.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                var mats = renderer.sharedMaterials;
                // Null slots stay null, and each copy is recorded so OnDestroy can destroy it.
                for (int i = 0; i < mats.Length; i++) if (mats[i]) { mats[i] = new(mats[i]); materials.Add(mats[i]); }
                renderer.sharedMaterials = mats;
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 60;
                // These multipliers scale the prefab's own values: a start speed of 10 becomes
                // 5.5, and an emission rate of 50 becomes 16.
                main.startSpeedMultiplier *= .55f; main.startColor = new Color(.8f, .88f, .91f, .25f);
                var emission = ps.emission; emission.rateOverTimeMultiplier *= .32f;
                systems.Add(ps); ps.Play();
            }
        }
    }
    void LateUpdate()
    {
        if (!study || !study.Ready) return;
        var pos = study.controls.cameraControl.transform.position;
        // Exposed needs three things: the camera is outside dry mine space, it is above the local
        // water height, and no layer-29 collider lies within 20 units straight up.
        Exposed = !MineInteriorRegion.IsDry(pos) && pos.y > study.controls.WaterAt(pos) && !UnityEngine.Physics.Raycast(pos + Vector3.up * .2f, Vector3.up, 20, 1 << 29, QueryTriggerInteraction.Ignore);
        transform.position = pos + new Vector3(-12, 1, -7); transform.rotation = Quaternion.Euler(0, 55, 0);
        // Toggling emission instead of stopping lets particles already alive finish, and any
        // system that has stopped is restarted.
        foreach (var s in systems) { var e = s.emission; e.enabled = Exposed; if (!s.isPlaying) s.Play(); }
    }
    void OnDestroy() { foreach (var m in materials) if (m) Destroy(m); }
}
}
