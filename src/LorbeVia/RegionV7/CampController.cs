/*
 * Runs the player's camp: a see-through preview is placed ahead of the hero, the spot is checked
 * with raycasts and an overlap box on layer 29, and the camp is then spawned with a hearth fire
 * and a 6 m warmth ring. Each frame Update keeps the preview current and TickCold builds up or
 * burns off ColdMinutes, writing the result into the HUD survival panel. When a shared world is
 * active, SharedRealm is non-null, so pitch, pack and fire actions become realm commands and cold
 * is read from the realm. SyncSharedCamps hides the local camp and mirrors the realm's camp list,
 * and RestoreSharedCamps brings the local camp back. Initialize must run first, because Update
 * does nothing until controls is set and ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.LightingV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7
{
    // Hunter's Camp: an optional, reversible outdoor rest/warming base.
    public sealed class CampController : MonoBehaviour
    {
        /// <summary>
        /// Used both as the horizontal reach in InWarmth and as the radius of the drawn ring, so
        /// the visible circle and the real warmth area stay the same.
        /// </summary>
        public const float HeatRadius = 6.0f; // camp_v02 actually warms a 6 m fire area

        /// <summary>
        /// Holds the latest status or refusal text; placement, pack and fire actions overwrite it,
        /// and only some paths also push it to hud.Notify.
        /// </summary>
        public string Message { get; private set; } = "F · Set up camp";
        public TravelControls controls;
        public GameObject Camp { get; private set; }
        public bool Placing { get; private set; }
        public bool Lit { get; private set; }
        public bool Valid { get; private set; }
        public bool Warming { get; private set; }
        /// <summary>
        /// Cold minutes removed per real minute while warming; with dt of 1 s this is 30/60 = 0.5
        /// cold minutes, or 0.25 during a Blizzard.
        /// </summary>
        public float HeatPerMinute => WeatherEvents.Current && WeatherEvents.Current.Active == WeatherEvents.Kind.Blizzard ? 15f : 30f;
        /// <summary>
        /// Returns the world origin when no "Hearth Fire" child was found, so the distance checks
        /// in Pack and SetLit then measure from there.
        /// </summary>
        public Vector3 FirePosition => flames ? flames.transform.position : Vector3.zero;
        public Vector3 Candidate { get; private set; }
        public Quaternion CandidateRotation { get; private set; }
        /// <summary>
        /// TickCold clamps this to 0–60; the starting 13.2 already falls in the "Cold" stage, which
        /// begins at 10.
        /// </summary>
        public float ColdMinutes = 13.2f;

        GameObject prefab, ghost, flames;
        Light glow;
        LineRenderer ring;
        Material ghostMat, ringMat;
        /// <summary>
        /// Running time fed to the Perlin noise that makes the hearth light flicker.
        /// </summary>
        float pulse;
        LightingWeatherStudy weather;
        /// <summary>
        /// Captured once in Initialize and written back on every local TickCold, so the food value
        /// shown stays fixed.
        /// </summary>
        float initialFood;
        /// <summary>
        /// Local cold only ticks once a camp has been confirmed or a shared sync has run; Pack does
        /// not clear it.
        /// </summary>
        bool activeSurvival;
        /// <summary>
        /// Keyed by realm camp id, so each id has at most one spawned view.
        /// </summary>
        readonly Dictionary<string, SharedCampView> sharedCamps = new Dictionary<string, SharedCampView>();
        /// <summary>
        /// tearingDown forces SharedRealm to null during OnDestroy, so Pack destroys the local camp
        /// instead of sending a realm command.
        /// </summary>
        bool sharedSaved, tearingDown;
        /// <summary>
        /// The saved fields hold the local camp state while shared camps are shown, and
        /// RestoreSharedCamps puts it back.
        /// </summary>
        GameObject savedCamp, savedFlames;
        Light savedGlow;
        LineRenderer savedRing;
        Material savedRingMat;
        bool savedLit, savedSurvival, savedWarming;
        float savedCold;

        public void Initialize(TravelControls w)
        {
            controls = w;
            // If the load returns null, CanPitch keeps refusing with the "still loading" reason.
            prefab = Resources.Load<GameObject>("Camping/v02/HuntersCamp");
            weather = FindAnyObjectByType<LightingWeatherStudy>();
            initialFood = w.hud.survival.FoodRemaining;
        }

        /// <summary>
        /// Checks run in order and the first failure sets why, so a dead player on water is told to
        /// revive rather than to find ground.
        /// </summary>
        public bool CanPitch(out string why)
        {
            why = "";
            if (!prefab) { why = "Camp model is still loading"; return false; }
            if (controls.dead) { why = "Revive before setting up camp"; return false; }
            if (controls.Gliding || controls.swimming || !controls.Grounded || controls.vehicles.Active || (RegionGodMode.Current && RegionGodMode.Current.God)) { why = "Stand on dry ground on foot to set up camp"; return false; }
            var combat = StudyCombat.Current;
            if (combat && (combat.Busy || combat.player.InCombat)) { why = "Finish combat before setting up camp"; return false; }
            return true;
        }

        public bool BeginPlacement()
        {
            string why; if (!CanPitch(out why)) { Message = why; controls.hud.Notify(why); return false; }
            // Removes any earlier preview so only one ghost and one ghost material exist.
            CancelPlacement();
            ghost = Instantiate(prefab);
            ghost.name = "Camp placement preview";
            // Turning off colliders keeps the preview out of physics queries, and the other loops
            // stop it from emitting particles, sound or light.
            foreach (var c in ghost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var ps in ghost.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);
            foreach (var audio in ghost.GetComponentsInChildren<AudioSource>(true)) audio.enabled = false;
            foreach (var light in ghost.GetComponentsInChildren<Light>(true)) light.enabled = false;
            // One transparent unlit material is shared by every preview renderer; the surface,
            // blend and ZWrite settings, the keyword and queue 3000 make URP alpha-blend it.
            ghostMat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            ghostMat.SetFloat("_Surface", 1); ghostMat.SetFloat("_ZWrite", 0);
            ghostMat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            ghostMat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            ghostMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); ghostMat.renderQueue = 3000;
            foreach (var r in ghost.GetComponentsInChildren<MeshRenderer>(true))
            {
                // A fresh array is assigned per renderer, so only the preview's renderers change,
                // and the single material is recoloured in RefreshPlacement.
                var mats = r.sharedMaterials; for (int i = 0; i < mats.Length; i++) mats[i] = ghostMat;
                r.sharedMaterials = mats; r.shadowCastingMode = ShadowCastingMode.Off;
            }
            Placing = true; RefreshPlacement(); return true;
        }

        /// <summary>
        /// Can be called with no preview active; the checks simply skip the destroys.
        /// </summary>
        public void CancelPlacement()
        {
            Placing = false; Valid = false;
            if (ghost) Destroy(ghost); if (ghostMat) Destroy(ghostMat);
            ghost = null; ghostMat = null;
        }

        public void RefreshPlacement()
        {
            if (!Placing) return;
            // The target is 5.2 m in front of the hero, and the extra 180° of yaw turns the camp
            // to face back toward the player.
            Vector3 desired = controls.Hero.position + controls.Hero.forward * 5.2f;
            Vector3 p; Quaternion q; string why;
            Valid = Evaluate(desired, controls.Hero.eulerAngles.y + 180f, out p, out q, out why);
            Candidate = p; CandidateRotation = q;
            // Evaluate sets p and q even when it fails, so an invalid preview still follows the
            // hero, tinted red instead of amber.
            ghost.transform.SetPositionAndRotation(p, q);
            ghostMat.SetColor("_BaseColor", Valid ? new Color(.9f, .65f, .22f, .32f) : new Color(.9f, .13f, .1f, .35f));
            Message = Valid ? "Clear ground · F or Pitch to confirm" : why;
        }

        /// <summary>
        /// A ray cast from 5 m above over 12 m finds the layer-29 ground; the camp is sunk 2.5 cm,
        /// tilted to the surface normal and rejected above 12° of slope. After that, a 5 by 3 grid
        /// of samples and a box test must all pass.
        /// </summary>
        public bool Evaluate(Vector3 desired, float yaw, out Vector3 p, out Quaternion q, out string why)
        {
            p = desired; q = Quaternion.Euler(0, yaw, 0); why = "Choose clear, fairly level ground";
            if (!Physics.Raycast(desired + Vector3.up * 5, Vector3.down, out var h, 12, 1 << 29, QueryTriggerInteraction.Ignore)) return false;
            if (IsCamp(h.collider)) return false;
            p = h.point - Vector3.up * 0.025f;
            q = Quaternion.FromToRotation(Vector3.up, h.normal) * q;
            if (Vector3.Angle(h.normal, Vector3.up) > 12f) { why = "The slope is too steep for camp"; return false; }
            for (int z = -1; z <= 1; z++) for (int x = -2; x <= 2; x++)
            {
                // The samples sit 0.91 m apart across and 2.52 m along, so x = 2, z = 1 gives
                // local (1.82, 0, 2.52), a corner of a footprint 3.64 by 5.04 m.
                Vector3 sample = p + q * new Vector3(x * 0.91f, 0f, z * 2.52f);
                if (!Physics.Raycast(sample + Vector3.up * 2, Vector3.down, out var sh, 4, 1 << 29, QueryTriggerInteraction.Ignore) || IsCamp(sh.collider)) { why = "Camp needs support across its whole footprint"; return false; }
                // Each sample must hit within 0.19 m of the tilted plane and at least 0.2 m above
                // the higher of the global and local water levels.
                if (Mathf.Abs(sh.point.y - sample.y) > 0.19f) { why = "The ground is too uneven for camp"; return false; }
                if (sh.point.y < Mathf.Max(controls.waterLevel, controls.WaterAt(sh.point)) + 0.2f) { why = "Move the camp away from water"; return false; }
            }
            // The box matches the footprint and is 2.4 m tall, centred 1.37 m along the tilted up
            // axis, so its bottom is 0.17 m above p and level ground does not overlap it.
            Vector3 c = p + q * Vector3.up * 1.37f, size = new Vector3(3.64f, 2.4f, 5.04f) * .5f;
            foreach (var col in Physics.OverlapBox(c, size, q, 1 << 29, QueryTriggerInteraction.Ignore))
                if (col && (!ghost || !col.transform.IsChildOf(ghost.transform))) { why = "A rock, wall or other object blocks this spot"; return false; }
            why = ""; return true;
        }

        /// <summary>
        /// Hits on the placed camp or the preview count as unusable ground, so a camp cannot be set
        /// on top of itself.
        /// </summary>
        bool IsCamp(Collider c) => (Camp && c.transform.IsChildOf(Camp.transform)) || (ghost && c.transform.IsChildOf(ghost.transform));

        public bool ConfirmPlacement()
        {
            if (!Placing) { Message = "Choose a spot first"; return false; }
            string why; if (!CanPitch(out why)) { Message = why; return false; }
            // Rechecks the spot at the moment of confirming, because the hero may have moved since
            // the last Update.
            RefreshPlacement();
            if (!Valid) { controls.hud.Notify(Message); return false; }
            if (SharedRealm)
            {
                // Only x, z and yaw are sent, so the realm decides the height.
                SharedRealm.Command("camp-place", ("x", Candidate.x), ("z", Candidate.z), ("yaw", CandidateRotation.eulerAngles.y));
                CancelPlacement(); Message = "Setting up shared camp…"; return true;
            }
            // Packing the old camp without a distance check keeps at most one local camp.
            var p = Candidate; var q = CandidateRotation; Pack(requireNearby: false);
            Camp = Instantiate(prefab, p, q);
            Camp.name = "Hunter's Camp · local prototype";
            flames = Camp.transform.Find("Hearth Fire")?.gameObject;
            foreach (var found in Camp.GetComponentsInChildren<Light>(true))
                if (found.name == "Warm flickering hearth light") glow = found;
            // SetLit is called while Placing is still true, which skips its 8 m range check;
            // cancelling the preview first would let that check refuse to light the fire.
            BuildWarmthRing(); SetLit(true); CancelPlacement();
            activeSurvival = true; Message = "Camp lit · stay inside the gold circle to warm up";
            controls.hud.Notify(Message); return true;
        }

        /// <summary>
        /// Locally, packing is refused beyond 8 m from the fire unless requireNearby is false; the
        /// ring is destroyed with the camp as its child, but its material needs its own Destroy.
        /// </summary>
        public bool Pack(bool requireNearby = true)
        {
            if (SharedRealm) { SharedRealm.Command("camp-pack"); return true; }
            if (requireNearby && Camp && Vector3.Distance(controls.Hero.position, FirePosition) > 8f) { Message = "Move closer to pack up your camp"; controls.hud.Notify(Message); return false; }
            if (Camp) Destroy(Camp);
            if (ringMat) Destroy(ringMat);
            Camp = null; ring = null; ringMat = null; flames = null; glow = null; Lit = false; Warming = false;
            Message = "Camp packed · F to choose a new spot"; return true;
        }

        public void SetLit(bool value)
        {
            if (SharedRealm) { SharedRealm.Command("camp-fire", ("lit", value)); return; }
            if (!Camp) return;
            // While placing, the range check is skipped.
            if (Vector3.Distance(controls.Hero.position, FirePosition) > 8f && !Placing) { Message = "Move closer to tend the fire"; controls.hud.Notify(Message); return; }
            Lit = value;
            if (flames) flames.SetActive(value);
            // Warmth itself follows Lit through InWarmth; the flames and ring only show it.
            if (ring) ring.enabled = value;
            Message = value ? "Fire lit · warmth reaches the gold circle" : "Fire out · camp provides no warmth";
        }

        void BuildWarmthRing()
        {
            // Parented to the camp, so the ring goes away with it, but its points are world
            // positions fixed when it is built.
            var ringObject = new GameObject("Visible warmth boundary · 6 metres");
            ringObject.transform.SetParent(Camp.transform, false);
            ring = ringObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = true; ring.loop = true; ring.positionCount = 128;
            ring.widthMultiplier = .055f; ring.numCornerVertices = 3; ring.numCapVertices = 3;
            ring.shadowCastingMode = ShadowCastingMode.Off; ring.receiveShadows = false;
            ringMat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            ringMat.SetColor("_BaseColor", new Color(1f, .65f, .19f)); ring.sharedMaterial = ringMat;
            for (int i = 0; i < ring.positionCount; i++)
            {
                // 128 points step 2π/128 apart around the fire; each is dropped onto layer-29
                // ground from 8 m up, or onto RegionLayout.Height if that ray misses, then raised
                // 5.5 cm.
                float a = Mathf.PI * 2f * i / ring.positionCount;
                Vector3 ground = FirePosition + new Vector3(Mathf.Cos(a) * HeatRadius, 0, Mathf.Sin(a) * HeatRadius);
                if (Physics.Raycast(ground + Vector3.up * 8, Vector3.down, out var hit, 20f, 1 << 29, QueryTriggerInteraction.Ignore)) ground.y = hit.point.y + .055f;
                else ground.y = RegionLayout.Height(ground.x, ground.z) + .055f;
                ring.SetPosition(i, ground);
            }
        }

        /// <summary>
        /// A hero 5 m from the fire and 1 m above it is warmed, while one 7 m away or 3 m above it
        /// is not.
        /// </summary>
        public bool InWarmth(Vector3 p) => Camp && Lit && Mathf.Abs(p.y - FirePosition.y) <= 2.7f &&
                                           Vector2.Distance(new Vector2(p.x, p.z), new Vector2(FirePosition.x, FirePosition.z)) <= HeatRadius;

        public void TickCold(float dt)
        {
            // In a shared world cold comes only from the realm, and the local accumulation below
            // is skipped.
            if (SharedRealm) { ReadSharedCold(); return; }
            if (!activeSurvival || controls.dead || (RegionGodMode.Current && RegionGodMode.Current.God)) return;
            Warming = InWarmth(controls.Hero.position) && !controls.submerged;
            float rate = 1f;
            if (weather)
            {
                // Rates add together and are then multiplied: night plus weather 3 with a Blizzard
                // gives (1 + .2 + .3) × 2 = 3 before the biome factor, or 3 cold minutes per
                // minute.
                if (weather.hour < 6f || weather.hour >= 18f) rate += .2f;
                if (weather.weather == 2) rate += .2f;
                if (weather.weather == 3) rate += .3f;
            }
            if (WeatherEvents.Current && WeatherEvents.Current.Active == WeatherEvents.Kind.Blizzard) rate *= 2f;
            rate *= AtlasClimate.Rate(controls.Hero.position);
            // Rowing stops cold from building up, but a fire within reach still removes it.
            if (controls.vehicles && controls.vehicles.mode == TravelVehicles.Mode.Rowing) rate = 0f;
            ColdMinutes = Mathf.Clamp(ColdMinutes + (Warming ? -HeatPerMinute : rate) * dt / 60f, 0f, 60f);
            var survival = controls.hud.survival;
            survival.HasData = true; survival.MockData = false; survival.ColdExposure = ColdMinutes / 60f;
            survival.FoodRemaining = initialFood;
            survival.ColdDanger = ColdMinutes >= 45f;
            // The thresholds are 10 for Cold, 30 for Frostbitten, 45 for Hypothermic (which also
            // sets ColdDanger) and 55 for Frozen.
            survival.ColdStage = ColdMinutes >= 55f ? "Frozen" : ColdMinutes >= 45f ? "Hypothermic" : ColdMinutes >= 30f ? "Frostbitten" : ColdMinutes >= 10f ? "Cold" : "Warm";
            survival.TemperatureTrend = Warming ? "Warming by your campfire" : "Cooling outside the fire's warmth";
            survival.Factors = "Biome: " + AtlasClimate.Names[AtlasClimate.At(controls.Hero.position)] + " x" + AtlasClimate.Rate(controls.Hero.position).ToString("0.#") + "\nLocal camping test · live cold exposure; hunger and gear values remain previews.\nFire: 6 m radius; 30 cold minutes removed per minute (15 in Blizzard).\nNo material costs, cold penalties or death in this prototype.";
        }

        void Update()
        {
            if (!controls || !controls.Ready) return;
            if (Placing)
            {
                // A preview is dropped as soon as pitching becomes impossible, for example when
                // the hero leaves the ground.
                string why; if (!CanPitch(out why)) { Message = why; CancelPlacement(); }
                else RefreshPlacement();
            }
            TickCold(Time.deltaTime);
            // Perlin noise stays near 0 to 1, so the intensity varies roughly between 1.98 and
            // 2.83.
            if (glow && Lit) { pulse += Time.deltaTime; glow.intensity = 2.4f + (Mathf.PerlinNoise(pulse * 5.1f, 2.9f) - .5f) * .85f; }
        }

        /// <summary>
        /// The local camp is restored first, then tearingDown makes Pack take the local path and
        /// destroy it, while Restore has already removed the shared views.
        /// </summary>
        void OnDestroy() { RestoreSharedCamps(); CancelPlacement(); tearingDown = true; Pack(requireNearby: false); }

        SaltrockRealm SharedRealm => tearingDown || !SaltrockRealm.Shared || !SaltrockRealm.Shared.SharedWorld ? null : SaltrockRealm.Shared;

        public void SyncSharedCamps(SaltrockRealm realm)
        {
            // Only the first call stashes local state and hides the local camp; later calls just
            // reconcile the views.
            if (!prefab || realm.Environment == null) return;
            if (!sharedSaved)
            {
                CancelPlacement(); sharedSaved = true;
                savedCamp = Camp; savedFlames = flames; savedGlow = glow; savedRing = ring; savedRingMat = ringMat;
                savedLit = Lit; savedCold = ColdMinutes; savedWarming = Warming; savedSurvival = activeSurvival;
                if (savedCamp) savedCamp.SetActive(false);
            }
            var seen = new HashSet<string>();
            SharedCampView own = null;
            foreach (var data in realm.Environment.camps)
            {
                seen.Add(data.id);
                // The !view check also rebuilds a view whose object was destroyed elsewhere.
                if (!sharedCamps.TryGetValue(data.id, out var view) || !view)
                {
                    var go = Instantiate(prefab, new Vector3(data.x, data.y, data.z), Quaternion.Euler(0, data.yaw, 0));
                    go.name = "Shared Hunter's Camp";
                    view = go.AddComponent<SharedCampView>();
                    view.Initialize(data); sharedCamps[data.id] = view;
                }
                view.SetLit(data.lit);
                // The player's own shared camp becomes Camp, so FirePosition and the range checks
                // use it.
                if (data.owner == realm.Self.id) own = view;
            }
            // The keys are copied first because removing entries while enumerating a Dictionary
            // would throw.
            foreach (var id in sharedCamps.Keys.ToArray()) if (!seen.Contains(id))
                {
                    if (sharedCamps[id]) Destroy(sharedCamps[id].gameObject);
                    sharedCamps.Remove(id);
                }
            Camp = own ? own.gameObject : null; flames = own ? own.Fire : null; glow = null; ring = null; ringMat = null;
            Lit = own && own.Lit; activeSurvival = true;
        }

        public void RestoreSharedCamps()
        {
            // Does nothing unless a sync stashed state; clearing sharedSaved lets the next sync
            // stash again.
            if (!sharedSaved) return;
            CancelPlacement();
            foreach (var v in sharedCamps.Values) if (v) Destroy(v.gameObject);
            sharedCamps.Clear();
            Camp = savedCamp; flames = savedFlames; glow = savedGlow; ring = savedRing; ringMat = savedRingMat;
            Lit = savedLit; ColdMinutes = savedCold; Warming = savedWarming; activeSurvival = savedSurvival;
            if (Camp) Camp.SetActive(true);
            sharedSaved = false;
        }

        /// <summary>
        /// Copies cold and warmth straight from the realm without clamping, and leaves the food
        /// value as it is.
        /// </summary>
        void ReadSharedCold()
        {
            var self = SharedRealm.Self;
            ColdMinutes = self.cold; Warming = self.warm;
            var survival = controls.hud.survival;
            survival.HasData = true; survival.MockData = false; survival.ColdExposure = ColdMinutes / 60f;
            survival.ColdDanger = ColdMinutes >= 45f;
            survival.ColdStage = ColdMinutes >= 55f ? "Frozen" : ColdMinutes >= 45f ? "Hypothermic" : ColdMinutes >= 30f ? "Frostbitten" : ColdMinutes >= 10f ? "Cold" : "Warm";
            survival.TemperatureTrend = Warming ? "Warming by a shared fire" : "Cooling in the shared world";
            survival.Factors = "Shared cold exposure · nearby lit camps warm every player.\nFire: 6 m radius; 30 cold minutes removed per minute (15 in Blizzard).";
        }
    }
}
