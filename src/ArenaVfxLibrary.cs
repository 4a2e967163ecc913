/*
 * Spawns and recycles particle effects from prefab references assigned on one scene component,
 * using static methods that read the library through a static field set in Awake. One-shot effects
 * go through Burst, which places a copy in world space, caps how many can be live at once and
 * reuses inactive copies built at the current quality level. Attached effects go through Attach,
 * which parents an unpooled copy to a moving transform. VfxLifetime stops each burst after its
 * lifetime and hands it to Release, which pools or destroys it. Lighten strips lights, collisions
 * and shadows from every new copy. The file also holds two wind components, that timer and a
 * camera-facing billboard.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex {
  // Central catalogue of every effect shipped by the two VFX packs, and one free
  // function per place an effect is needed.
  public sealed class ArenaVfxLibrary : MonoBehaviour {
    /// <summary>
    /// Set by Awake and cleared only by the same component, so if two libraries exist the one that
    /// woke last serves every call.
    /// </summary>
    private static ArenaVfxLibrary instance;

    [Header("Player")]
    public GameObject playerBoltPrefab;
    public GameObject boltSparks;
    public GameObject boltHit;
    public GameObject novaBurst;
    public GameObject healCircle;
    public GameObject healAura;
    public GameObject portalPrefab;

    [Header("Mobs")]
    public GameObject enemyBoltPrefab;
    public GameObject frostBoltPrefab;
    public GameObject earthBoltPrefab;
    public GameObject soulSparks;
    public GameObject soulHit;
    public GameObject frostHit;
    public GameObject frostMiss;
    public GameObject earthHit;
    public GameObject earthMiss;
    public GameObject projectilePrefab;
    public GameObject enemyFireTrail;
    public GameObject enemyHitPlayer;
    public GameObject fireFloor;
    public GameObject smashSlash;
    public GameObject smashStones;
    public GameObject smashDust;
    public GameObject deathSmoke;
    public GameObject deathExplosion;
    public GameObject spawnTeleport;
    /// <summary>
    /// Parallel to iceConverted: the material at index i here is replaced by the material at index
    /// i there.
    /// </summary>
    public Material[] iceOriginals = new Material[0];
    public Material[] iceConverted = new Material[0];
    [Header("Ice orb")]
    public GameObject iceOrb;
    public AudioClip iceSound;

    [Header("Storm & level up")]
    public GameObject thundercloud;
    public GameObject stormSpark;
    public GameObject lightPillar;
    public GameObject levelAura;
    public GameObject levelSparks;

    // Fallbacks so the game never runs effect-free.
    [Header("Fallbacks")]
    public GameObject playerImpactPrefab;
    public GameObject enemyImpactPrefab;

    /// <summary>
    /// Most inactive copies kept per prefab; Release destroys any copy beyond this.
    /// </summary>
    private const int PoolPerEffect = 8;
    /// <summary>
    /// Bursts counted against PerformanceSettings.MaxEffects, oldest first, so the cap releases the
    /// oldest effect.
    /// </summary>
    private static readonly List<GameObject> activeBursts = new List<GameObject>();
    /// <summary>
    /// Inactive copies keyed by the prefab they came from, filled by Release and emptied by Burst.
    /// </summary>
    private static readonly Dictionary<GameObject, Stack<GameObject>> pool =
      new Dictionary<GameObject, Stack<GameObject>>();

    private void Awake() { instance = this; }

    private void OnDestroy() {
      if (instance == this) instance = null;
    }

    /// <summary>
    /// Relies on Unity's object truth test, so an unassigned or destroyed preferred prefab falls
    /// through to the fallback.
    /// </summary>
    private static GameObject Pick(GameObject preferred, GameObject fallback) =>
      preferred ? preferred : fallback;

    // Turns off particle lights, collisions and shadows, and on weaker settings
    // scales particle counts and emission down by the performance setting.
    public static void Lighten(GameObject effect) {
      // At a scale of 1 or more only lights, collisions and shadows are switched off and particle
      // counts are left alone.
      float eff = PerformanceSettings.ParticleScale;
      foreach (var ps in effect.GetComponentsInChildren<ParticleSystem>(true)) {
        var lights = ps.lights;
        lights.enabled = false;
        var collision = ps.collision;
        collision.enabled = false;
        if (eff >= 1f) continue;
        var main = ps.main;
        // The count never drops below 6: at a scale of 0.5, 100 becomes 50 and 8 becomes ceil(4) =
        // 4, raised to 6.
        main.maxParticles = Mathf.Max(6, Mathf.CeilToInt(main.maxParticles * eff));
        var emission = ps.emission;
        emission.rateOverTimeMultiplier *= eff;
        emission.rateOverDistanceMultiplier *= eff;
        for (int b = 0; b < emission.burstCount; b++) {
          ParticleSystem.Burst burst = emission.GetBurst(b);
          // Each burst becomes a constant built from its curve's constantMax, never under 1: a
          // burst of 2 at a scale of 0.2 rounds 0.4 to 0 and is kept at 1.
          burst.count = new ParticleSystem.MinMaxCurve(
            Mathf.Max(1f, Mathf.Round(burst.count.constantMax * eff)));
          emission.SetBurst(b, burst);
        }
      }
      foreach (var rend in effect.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
        rend.shadowCastingMode =
          UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
      }
      foreach (var light in effect.GetComponentsInChildren<Light>(true)) {
        light.enabled = false;
      }
    }

    /// <summary>
    /// Returns null when the prefab is missing. The copy gets no PooledFx tag, so if a VfxLifetime
    /// added by the caller later releases it, Release destroys it rather than pooling it.
    /// </summary>
    private static GameObject Attach(GameObject prefab, Transform parent, float scale) {
      if (!prefab) return null;
      GameObject copy = Instantiate(prefab, parent);
      copy.name = prefab.name;
      Lighten(copy);
      copy.transform.localPosition = Vector3.zero;
      copy.transform.localRotation = Quaternion.identity;
      copy.transform.localScale = Vector3.one * scale;
      return copy;
    }

    private static GameObject Burst(GameObject prefab, Vector3 position, Quaternion rotation,
      float scale, float lifetime) {
      if (!prefab) return null;
      // Released copies are inactive and destroyed ones test false, so both leave the list here
      // before the cap is checked.
      activeBursts.RemoveAll(b => !b || !b.activeSelf);
      // Returns the oldest live bursts to the pool until the new one fits; with a cap of 20 and 20
      // live, exactly one is released.
      while (activeBursts.Count >= PerformanceSettings.MaxEffects) {
        Release(activeBursts[0]);
        activeBursts.RemoveAt(0);
      }

      GameObject copy = null;
      if (pool.TryGetValue(prefab, out Stack<GameObject> cache)) {
        // Pops until a usable copy turns up, skipping entries already destroyed.
        while (cache.Count > 0 && !copy) {
          GameObject candidate = cache.Pop();
          if (!candidate) continue;
          // Spent since a quality change: throwing it away is correct, trying
          // to scale it would only half-apply.
          PooledFx tag = candidate.GetComponent<PooledFx>();
          // A match means Lighten already ran at this level, so a reused copy never gets its
          // counts scaled a second time.
          if (tag.quality == PerformanceSettings.Level) copy = candidate;
          else Destroy(candidate);
        }
      }
      if (copy) {
        copy.transform.SetPositionAndRotation(position, rotation);
        copy.transform.localScale = Vector3.one * scale;
        copy.SetActive(true);
        // Clearing before playing restarts every child system from no particles, so leftovers from
        // the copy's last use don't show.
        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true)) {
          ps.Clear(false);
          ps.Play(false);
        }
        // Resets the timer that had stopped the copy last time; its Update was paused while the
        // copy was inactive.
        copy.GetComponent<VfxLifetime>().Restart(lifetime);
      } else {
        // A fresh copy has no parent and is tagged with its prefab and quality level so Release
        // and later reuse can find it.
        copy = Instantiate(prefab, position, rotation);
        copy.name = prefab.name;
        copy.transform.localScale = Vector3.one * scale;
        Lighten(copy);
        PooledFx tag = copy.AddComponent<PooledFx>();
        tag.prefab = prefab;
        tag.quality = PerformanceSettings.Level;
        copy.AddComponent<VfxLifetime>().lifetime = lifetime;
      }
      activeBursts.Add(copy);
      return copy;
    }

    /// <summary>
    /// Untagged effects, such as copies made by Attach, are destroyed; tagged ones are pooled
    /// unless their stack already holds PoolPerEffect copies.
    /// </summary>
    public static void Release(GameObject effect) {
      if (!effect) return;
      PooledFx tag = effect.GetComponent<PooledFx>();
      if (!tag || !tag.prefab) {
        Destroy(effect);
        return;
      }
      if (!pool.TryGetValue(tag.prefab, out Stack<GameObject> cache)) {
        pool[tag.prefab] = cache = new Stack<GameObject>();
      }
      if (cache.Count >= PoolPerEffect) {
        Destroy(effect);
        return;
      }
      // Deactivating hides the effect, pauses its VfxLifetime and makes Burst drop it from the
      // active list.
      effect.SetActive(false);
      cache.Push(effect);
    }

    private sealed class PooledFx : MonoBehaviour {
      public GameObject prefab;
      public int quality;
    }

    // --- Players tiered slash -------------------------------------------------

    public static void AttachPlayerBolt(Transform bolt) {
      // Falls back to sparks at a smaller scale only when the slash prefab is unassigned, because
      // AttachSlash returns false only then.
      if (!instance) return;
      if (AttachSlash(instance.playerBoltPrefab, bolt, 0.5f)) return;
      Attach(instance.boltSparks, bolt, 0.35f); // fallback
    }

    /// <summary>
    /// Returns false only when the prefab is missing. On success it removes behaviours whose
    /// namespace starts with the prefix in the check, hides the Decal and Slash Distortion
    /// children, and hides the bolt's own mesh and trail so only the effect shows.
    /// </summary>
    private static bool AttachSlash(GameObject prefab, Transform bolt, float scale,
      bool trailOnly = false) {
      GameObject copy = Attach(prefab, bolt, scale);
      if (!copy) return false;
      if (trailOnly) {
        // Only the root's renderer is disabled in trail mode; child systems keep drawing.
        ParticleSystemRenderer pop = copy.GetComponent<ParticleSystemRenderer>();
        if (pop) pop.enabled = false;
      }
      foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) {
        if (mb.GetType().Namespace != null && mb.GetType().Namespace.StartsWith("MaykerStudio"))
          Destroy(mb);
      }
      foreach (var tr in copy.GetComponentsInChildren<Transform>(true)) {
        if (tr.name == "Decal" || tr.name == "Slash Distortion") tr.gameObject.SetActive(false);
      }
      // Without includeInactive this plays only active systems, so the children hidden just above
      // stay off.
      foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>()) ps.Play(false);
      Renderer mesh = bolt.GetComponent<Renderer>();
      if (mesh) mesh.enabled = false;
      TrailRenderer trail = bolt.GetComponent<TrailRenderer>();
      if (trail) trail.enabled = false;
      return true;
    }

    // --- Effects played from the game's own actions -------------------------

    public static void PlayerImpact(Vector3 position) {
      // With no library, Burst receives null and returns at once.
      Burst(instance ? Pick(instance.boltHit, instance.playerImpactPrefab) :
        null, position, Quaternion.identity, 0.6f, 1.6f);
    }

    public static void NovaBurst(Vector3 position) {
      Burst(instance ? Pick(instance.novaBurst, instance.playerImpactPrefab) :
        null, position, Quaternion.identity, 1.3f, 2.2f);
    }

    public static void HealBurst(Transform hero) {
      if (!instance) return;
      Burst(
        Pick(instance.healCircle, instance.enemyImpactPrefab), hero.position + Vector3.up * 0.05f,
        Quaternion.identity, 1f, 2.4f);
      // The aura has no pool tag, so when its VfxLifetime ends at 2.2 s plus the 1.2 s grace,
      // Release destroys it.
      GameObject aura = Attach(instance.healAura, hero, 1f);
      if (aura) aura.AddComponent<VfxLifetime>().lifetime = 2.2f;
    }

    public static void AttachPortal(Transform parent) {
      if (!instance || !instance.portalPrefab) return;
      // The prefab was checked above, so Attach cannot return null here; the portal sits 0.12 up,
      // turned -90 degrees about X.
      GameObject portal = Attach(instance.portalPrefab, parent, 2.6f);
      portal.transform.localPosition = Vector3.up * 0.12f;
      portal.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
    }

    // --- Mob effects ----------------------------------------------------------

    public static void AttachProjectile(Transform parent, float scale, int style = 0) {
      if (!instance) return;
      if (style == 1) { Attach(instance.soulSparks, parent, 0.45f); return; }
      if (style == 2 && AttachSlash(instance.frostBoltPrefab, parent, scale * 3f, true)) return;
      if (style == 3 && AttachSlash(instance.earthBoltPrefab, parent, scale * 3f, true)) return;
      if (AttachSlash(instance.enemyBoltPrefab, parent, scale * 3f, true)) return;
      // Reached only when no enemy bolt prefab is assigned; the fire trail is added only in this
      // fallback, at 2.2 times scale.
      Attach(instance.projectilePrefab, parent, scale); // fallback
      Attach(instance.enemyFireTrail, parent, scale * 2.2f);
    }

    /// <summary>
    /// Styles other than 1 to 3 take the style 0 branch; each style falls back to the generic enemy
    /// hit.
    /// </summary>
    private static GameObject HitFor(int style) {
      if (instance) {
        if (style == 3) return Pick(instance.earthHit, instance.enemyHitPlayer);
        if (style == 2) return Pick(instance.frostHit, instance.enemyHitPlayer);
        if (style == 1) return Pick(instance.soulHit, instance.enemyHitPlayer);
        return Pick(instance.enemyHitPlayer, instance.enemyImpactPrefab);
      }
      return null;
    }

    public static void EnemyHitPlayer(Vector3 position, int style = 0) {
      // Style 0 hits play at 0.45 and every other style at 0.6.
      Burst(HitFor(style), position, Quaternion.identity, style == 0 ? 0.45f : 0.6f, 1.8f);
    }

    public static void EnemyMiss(Vector3 position, Vector3 normal, int style = 0) {
      if (!instance) return;
      Vector3 flat = position + Vector3.up * 0.02f;
      // Only surfaces whose normal points mostly up get a floor mark, raised 0.02 above the hit
      // point; style 1 has none, and the hit burst below plays in every case.
      if (normal.y > 0.5f) {
        if (style == 0) Burst(instance.fireFloor, flat, Quaternion.identity, 0.55f, 2.6f);
        else if (style == 2) Burst(instance.frostMiss, flat, Quaternion.identity, 0.5f, 2.2f);
        else if (style == 3) Burst(instance.earthMiss, flat, Quaternion.identity, 0.8f, 1.6f);
      }
      Burst(HitFor(style), position, Quaternion.identity, 0.35f, 1.6f);
    }

    public static void SmashWindup(Transform mob, float reach) {
      if (!instance) return;
      // The slash appears 2.2 above the mob and half the reach ahead, turned with the mob: a reach
      // of 4 puts it 2 units forward.
      Burst(instance.smashSlash, mob.position + Vector3.up * 2.2f +
        mob.forward * reach * 0.5f, mob.rotation, 2.2f, 1.4f);
    }

    public static void SmashImpact(Vector3 position) {
      if (!instance) return;
      Burst(instance.smashStones, position, Quaternion.identity, 1.4f, 2f);
      Burst(instance.smashDust, position, Quaternion.identity, 1.6f, 2.4f);
    }

    public static void MobDeath(Vector3 position, float size) {
      if (!instance) return;
      // The explosion path scales by 0.42 and shakes the camera: a size of 2 gives scale 0.84 and
      // shake 0.16. The smoke fallback has no shake.
      if (instance.deathExplosion) {
        Burst(instance.deathExplosion, position, Quaternion.identity, size * 0.42f, 3.2f);
        ExplorerCamera.Shake(0.1f + size * 0.03f);
        return;
      }
      Burst(Pick(instance.deathSmoke, instance.playerImpactPrefab), position,
        Quaternion.identity, size, 2.4f);
    }
    /// <summary>
    /// Uses the same prefab choice as the death smoke at the given size, without the explosion or
    /// shake.
    /// </summary>
    public static void CloakPuff(Vector3 position, float size = 1f) {
      Burst(instance ? Pick(instance.deathSmoke, instance.playerImpactPrefab) : null,
        position, Quaternion.identity, size, 2.4f);
    }
    // --- Arena weather: storm and ice ----------------------------------------

    public static void StormCore(Vector3 position) {
      if (!instance) return;
      Burst(Pick(instance.novaBurst, instance.playerImpactPrefab), position,
        Quaternion.identity, 2.6f, 2.6f);
      Burst(instance.lightPillar, position, Quaternion.identity, 1.6f, 2.2f);
      Burst(instance.boltHit, position + Vector3.up, Quaternion.identity, 2.2f, 1.8f);
    }

    public static void StormSpark(Vector3 position, bool big) {
      // Big sparks prefer the bolt hit and small ones the storm spark, each falling back to the
      // other.
      Burst(instance ? (big ? Pick(instance.boltHit, instance.stormSpark) : Pick(instance.stormSpark, instance.boltHit)) : null, position, Quaternion.identity,
        big ? 0.9f : 0.7f, 1.2f);
    }

    public static void StormStrike(Vector3 position) {
      if (!instance) return;
      Burst(instance.boltHit, position, Quaternion.identity, 1.3f, 1.6f);
      Burst(instance.lightPillar, position - Vector3.up * 0.8f, Quaternion.identity,
        0.8f, 1.4f);
    }

    /// <summary>
    /// Exposes the prefab reference itself, or null when no library is registered.
    /// </summary>
    public static GameObject Thundercloud => instance ? instance.thundercloud : null;

    // Swaps the ice effect's original materials for their converted URP versions.
    private static void UseUrpIce(GameObject effect) {
      // Materials are matched by reference; a match whose index has no converted entry is left as
      // it is, and the array is written back only when a slot changed.
      if (!instance || instance.iceOriginals.Length == 0) return;
      foreach (var r in effect.GetComponentsInChildren<Renderer>(true)) {
        var mats = r.sharedMaterials;
        bool changed = false;
        for (int i = 0; i < mats.Length; i++) {
          int o = System.Array.IndexOf(instance.iceOriginals, mats[i]);
          if (o >= 0 && o < instance.iceConverted.Length) {
            mats[i] = instance.iceConverted[o];
            changed = true;
          }
        }
        if (changed) r.sharedMaterials = mats;
        var pr = r as ParticleSystemRenderer;
        // Particle trail materials are a separate slot on the renderer, so they are swapped on
        // their own.
        if (pr != null && pr.trailMaterial) {
          int o = System.Array.IndexOf(instance.iceOriginals, pr.trailMaterial);
          if (o >= 0 && o < instance.iceConverted.Length) pr.trailMaterial = instance.iceConverted[o];
        }
      }
    }

    public static void AttachIce(Transform orb) {
      if (!instance) return;
      GameObject loop = Attach(instance.iceOrb, orb, 0.55f);
      // Falls back to bolt sparks at 0.6 when no ice orb prefab is set; that path gets no material
      // swap.
      if (loop) UseUrpIce(loop); else Attach(instance.boltSparks, orb, 0.6f);
      if (instance.iceSound) {
        // A new AudioSource is added to the orb on every call; spatialBlend 0.6 makes it mostly
        // 3D.
        var src = orb.gameObject.AddComponent<AudioSource>();
        src.clip = instance.iceSound;
        src.spatialBlend = 0.6f;
        src.volume = 0.8f;
        src.Play();
      }
    }

    public static void IceBlast(Vector3 position) {
      if (!instance) return;
      Burst(instance.frostHit, position, Quaternion.identity, 1.6f, 1.8f);
      Burst(instance.frostMiss, position - Vector3.up * 0.9f, Quaternion.identity,
        1.1f, 2.2f);
      Burst(instance.stormSpark, position, Quaternion.identity, 1.2f, 1.4f);
      // A short-lived ice orb burst of 0.35 s. On a reused copy its materials are already
      // converted, so UseUrpIce finds no originals and changes nothing.
      GameObject break_ = Burst(instance.iceOrb, position, Quaternion.identity,
        1.6f, 0.35f);
      if (break_) UseUrpIce(break_);
    }

    public static void ThunderStrike(Vector3 position) {
      if (!instance) return;
      Burst(instance.boltHit, position, Quaternion.identity, 1.1f, 1.4f);
      Burst(instance.stormSpark, position, Quaternion.identity, 0.8f, 1.2f);
    }

    public static void AttachWisp(Transform wisp) {
      if (instance) Attach(Pick(instance.levelSparks, instance.boltSparks), wisp, 0.35f);
    }

    public static void LightBurst(Vector3 position) {
      if (!instance) return;
      Burst(instance.lightPillar, position, Quaternion.identity, 1.2f, 1.8f);
      Burst(instance.stormSpark, position + Vector3.up * 2.4f, Quaternion.identity,
        1f, 1.4f);
    }

    public static void LevelUp(Transform hero) {
      if (!instance) return;
      Burst(instance.lightPillar, hero.position, Quaternion.identity, 1.4f, 3f);
      Burst(instance.levelSparks, hero.position + Vector3.up, Quaternion.identity,
        1.6f, 2.2f);
      // Ends after 3.5 s through VfxLifetime and is then destroyed, since Attach copies carry no
      // pool tag.
      GameObject aura = Attach(instance.levelAura, hero, 1.2f);
      if (aura) aura.AddComponent<VfxLifetime>().lifetime = 3.5f;
    }

    public static void MobSpawn(Vector3 position) {
      Burst(instance ? instance.spawnTeleport : null, position, Quaternion.identity,
        1.4f, 2f);
    }
  }

  // Wind around the hero that only emits while the hero moves fast.
  public sealed class HeroWind : MonoBehaviour {
    /// <summary>
    /// Only systems active at Start are collected; rates holds each one's reduced base emission.
    /// </summary>
    private ParticleSystem[] systems;
    private Vector3 last;
    private float[] rates;

    private void Start() {
      systems = GetComponentsInChildren<ParticleSystem>();
      rates = new float[systems.Length];
      for (int i = 0; i < systems.Length; i++) {
        var shape = systems[i].shape;
        shape.scale = new Vector3(3.5f, 2f, 3.5f);
        shape.position = Vector3.up;
        var main = systems[i].main;
        // World simulation leaves emitted particles behind as the hero moves, forming a wake.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The base rate is 18% of the authored rate, scaled each frame by speed.
        rates[i] = systems[i].emission.rateOverTimeMultiplier * 0.18f; // lean wake
      }
      last = transform.position;
    }

    private void Update() {
      // Horizontal speed only; the delta time floor of 1e-4 keeps a zero-length frame from
      // dividing by zero.
      float s = Vector3.ProjectOnPlane(transform.position - last, Vector3.up).magnitude
        / Mathf.Max(Time.deltaTime, 1e-4f);
      last = transform.position;
      // No emission at 5 units per second or slower, full base rate at 11 or more: at 8 units per
      // second k is 0.5.
      float k = Mathf.InverseLerp(5f, 11f, s);
      for (int i = 0; i < systems.Length; i++) {
        var em = systems[i].emission;
        em.rateOverTimeMultiplier = rates[i] * k;
      }
    }
  }

  // Ambient wind that follows the hero, can be switched off and gusts on demand.
  public sealed class WindBoost : MonoBehaviour {
    /// <summary>
    /// Multipliers applied once in Start: density to rates and caps, size to start size, alpha to
    /// constant start colors and area to wide emitter shapes.
    /// </summary>
    public float density = 1.2f;
    public float size = 1.6f;
    public float alpha = 1.5f;
    public float area = 0.42f;

    private Transform hero;
    private ParticleSystem[] systems;
    private float[] rates;
    private bool playing = true;
    /// <summary>
    /// Shared by every WindBoost; Gust only ever extends it, never shortens it.
    /// </summary>
    private static float gustUntil;
    private const string Key = "cv.wind.v1";
    /// <summary>
    /// -1 means the stored setting has not been read yet; a missing key reads as 1, so wind
    /// defaults to on.
    /// </summary>
    private static int onFlag = -1;

    private static WindBoost current;

    public static void Gust(float seconds) {
      gustUntil = Mathf.Max(gustUntil, Time.time + seconds);
    }

    public static bool On {
      get {
        if (onFlag < 0) onFlag = PlayerPrefs.GetInt(Key, 1);
        return onFlag == 1;
      }
      set {
        onFlag = value ? 1 : 0;
        PlayerPrefs.SetInt(Key, onFlag);
        PlayerPrefs.Save();
      }
    }

    private void OnDestroy() { if (current == this) current = null; }

    private void Start() {
      // The oldest one stays; the rest go.
      if (current && current != this) { Destroy(gameObject); return; }
      current = this;
      // The hero is looked up once; without one the wind stays where it spawned.
      var controller = FindAnyObjectByType<ExplorerController>();
      if (controller) hero = controller.transform;
      ArenaVfxLibrary.Lighten(gameObject);
      foreach (var ps in GetComponentsInChildren<ParticleSystem>()) {
        var main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSizeMultiplier *= size;
        var col = main.startColor;
        // Only constant start colors get the boost, clamped to 1: alpha 0.5 becomes 0.75 and 0.8
        // becomes 1.
        if (col.mode == ParticleSystemGradientMode.Color) {
          Color c = col.color;
          c.a = Mathf.Clamp01(c.a * alpha);
          main.startColor = c;
        }
        var sh = ps.shape;
        // Only emitters wider than 20 shrink: with area 0.42, a width of 40 becomes 16.8 and the
        // height is halved.
        if (sh.enabled && sh.scale.x > 20f) {
          sh.scale = new Vector3(
            sh.scale.x * area, sh.scale.y * 0.5f, sh.scale.z * area);
        }
        var em = ps.emission;
        em.rateOverTimeMultiplier *= density;
        // Capped at 1200 here, then doubled below with a cap of 2000: 1000 becomes 1200, then
        // 2000.
        main.maxParticles = Mathf.Min(1200,
          Mathf.CeilToInt(main.maxParticles * density));
      }
      systems = GetComponentsInChildren<ParticleSystem>();
      rates = new float[systems.Length];
      for (int i = 0; i < systems.Length; i++) {
        // The stored base rates already include the density factor and Lighten's scaling.
        rates[i] = systems[i].emission.rateOverTimeMultiplier;
        var main = systems[i].main;
        main.maxParticles = Mathf.Min(2000, main.maxParticles * 2);
      }
    }

    private void LateUpdate() {
      if (hero) transform.position = new Vector3(
        hero.position.x, hero.position.y + 3f, hero.position.z);
      // Systems are null until Start has run.
      if (systems == null) return;
      // Stopping and restarting happen once per change of the setting, tracked by playing.
      if (!On) {
        if (playing) {
          foreach (var ps in systems) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
          playing = false;
        }
        return;
      }
      if (!playing) {
        foreach (var ps in systems) ps.Play(true);
        playing = true;
      }
      // g is 1 while a gust has more than 0.8 s left and fades to 0 as it ends: with 0.4 s left,
      // rate is times 1.8 and speed times 1.9.
      float g = Mathf.Clamp01((gustUntil - Time.time) / 0.8f);
      for (int i = 0; i < systems.Length; i++) {
        var em = systems[i].emission;
        em.rateOverTimeMultiplier = rates[i] * (1f + g * 1.6f)
          * PerformanceSettings.ParticleScale;
        var main = systems[i].main;
        main.simulationSpeed = 1f + g * 1.8f;
      }
    }
  }

  /// <summary>
  /// Stops emission when the lifetime is reached and releases the object 1.2 s later so live
  /// particles can fade.
  /// </summary>
  public sealed class VfxLifetime : MonoBehaviour {
    public float lifetime = 2f;
    private float born;
    private bool stopped;
    private void Start() { born = Time.time; }
    /// <summary>
    /// Called when Burst reuses a pooled copy, so the copy stops and releases again.
    /// </summary>
    public void Restart(float duration) { lifetime = duration; born = Time.time; stopped = false; }
    private void Update() {
      float age = Time.time - born;
      if (!stopped && age >= lifetime) {
        stopped = true;
        foreach (var ps in GetComponentsInChildren<ParticleSystem>())
          ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        foreach (var l in GetComponentsInChildren<Light>()) l.enabled = false;
      }
      // Release deactivates or destroys the object, so this runs once per use.
      if (age >= lifetime + 1.2f) ArenaVfxLibrary.Release(gameObject);
    }
  }

  /// <summary>
  /// Points the forward axis along the line from the main camera to this object every frame.
  /// </summary>
  public class Billboard : MonoBehaviour {
    private void LateUpdate() {
      if (Camera.main)
        transform.forward = (transform.position - Camera.main.transform.position).normalized;
    }
  }
}
