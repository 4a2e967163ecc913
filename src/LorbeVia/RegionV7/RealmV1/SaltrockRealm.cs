/*
 * Connects the single-player exploration scene to a Colyseus realm room and mirrors the server
 * world in Unity. ConnectProfile gets a profile, either a hosted account token or a local-service
 * profile. It then joins, records the hero's offline position and vitals, registers message
 * handlers and suspends local combat. Full or delta-merged snapshots flow into ReceiveState, which
 * places the hero, applies vitals and runs the environment, world and effect sync that builds
 * RealmEntity objects and nameplates. A generation counter lets stale async attempts abandon
 * themselves, and every leave path ends in RestoreOffline, which puts back the saved lighting,
 * units, position and vitals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Colyseus;
using DistantLands.Cozy;
using Valdevik.Presentation;
using Valdevik.NativeWorld;
using TMPro;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.LightingV1;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV7.RealmV1 {
/// <summary>
/// Unity runs this component's Update and LateUpdate after scripts with a lower execution order
/// value.
/// </summary>
[DefaultExecutionOrder(360)]
public sealed class SaltrockRealm : MonoBehaviour {
    /// <summary>
    /// Remote objects keyed by server id. The local player's own id is never added, because
    /// SyncWorld skips state.self.
    /// </summary>
    private readonly Dictionary<string, RealmEntity> entities = new();
    /// <summary>
    /// Keys are "playerId:ability" for effects on a player and "field:fieldId" for ground fields,
    /// so the sweep in SyncPersistentEffects can tell which visuals are still live.
    /// </summary>
    private readonly Dictionary<string, GameObject> persistentEffects = new();
    /// <summary>
    /// Each non-player unit hidden by SuspendLocal, mapped to its activeSelf before hiding, so
    /// RestoreOffline can return it to exactly that state.
    /// </summary>
    private readonly Dictionary<GameObject, bool> offlineUnits = new();
    /// <summary>
    /// Holds the UI parts of one screen-space nameplate. fullName caches the untruncated name so
    /// SetPlateName can skip re-measuring when the name is unchanged.
    /// </summary>
    private sealed class Plate {
        public RectTransform root;
        public Image border;
        public Image fill;
        public TMP_Text name;
        public string fullName;
    }
    private readonly Dictionary<string, Plate> plates = new();
    /// <summary>
    /// Tracks submitted auto-attack command ids and their results, so Update only sends another
    /// auto-attack when the pacing object reports Ready.
    /// </summary>
    private readonly AutoAttackPacing autoPacing = new();
    public TravelControls controls;
    public string status = "Offline exploration";
    public RealmSnapshot snapshot;
    public string selected = "";
    public bool busy;
    private bool renewingAccount;
    private float nextAccountRefresh;
    private RectTransform plateLayer;
    /// <summary>
    /// Only one operator teleport can be pending. The request id is matched against incoming
    /// "result" and "teleport" messages.
    /// </summary>
    private string operatorTeleportRequest;
    private TaskCompletionSource<RealmPosition> operatorTeleportCompletion;
    private HelvegrMechanicsView trialView;
    private RealmConnection room;
    private bool joined;
    private bool closing;
    /// <summary>
    /// True once the hero has been moved to the server position for this connection. RestoreOffline
    /// only teleports back and restores vitals when this is set.
    /// </summary>
    private bool placed;
    private float nextMove;
    private float nextRefresh;
    /// <summary>
    /// Unscaled time at which the current snapshot arrived. ClockNow uses it to extrapolate server
    /// time before clock sync has completed.
    /// </summary>
    private float snapshotReceived;
    /// <summary>
    /// Combat state saved by SuspendLocal; localSuspended records whether that save actually
    /// happened.
    /// </summary>
    private bool localCombatEnabled;
    private bool coastEnabled;
    private bool localSuspended;
    /// <summary>
    /// Hero position and vitals captured at join, reapplied by RestoreOffline because server vitals
    /// are not kept after leaving.
    /// </summary>
    private Vector3 offlinePoint;
    private float offlineHp;
    private float offlineMaxHp;
    private float offlineMana;
    private int offlineLevel;
    /// <summary>
    /// realmAuto is the auto-attack toggle; autoSendAt is the earliest unscaled time for the next
    /// auto-attack check in Update.
    /// </summary>
    private bool realmAuto;
    private float autoSendAt;
    /// <summary>
    /// Bumped by each connect attempt, by Disconnect and by OnDestroy. Async code captures it
    /// before awaiting and gives up if it has changed.
    /// </summary>
    private int generation;
    /// <summary>
    /// Throttles full "sync" requests after a bad delta to at most one per second.
    /// </summary>
    private float resyncAt;
    private Material nodeMaterial;
    /// <summary>
    /// With input authority the server drives movement through SendMovement and ReceiveMovement,
    /// and Update stops sending "move" packets.
    /// </summary>
    public bool InputAuthority => SharedEntry && Connected;
    /// <summary>
    /// The connection is read once into a local so the send targets the room that was current at
    /// call time. Calls without authority or with an empty input array send nothing.
    /// </summary>
    public async void SendMovement(RealmMoveInput[] inputs) {
        RealmConnection connection = room;
        if (!InputAuthority || connection == null || inputs.Length == 0) return;
        var wire = new List<Dictionary<string, object>>(inputs.Length);
        foreach (RealmMoveInput i in inputs)
            wire.Add(new() {
                ["epoch"] = i.epoch, ["seq"] = i.seq, ["forward"] = i.forward,
                ["strafe"] = i.strafe, ["yaw"] = i.yaw, ["jump"] = i.jump,
                ["walk"] = i.walk, ["vertical"] = i.vertical, ["pitch"] = i.pitch
            });
        // Send failures are swallowed, so a dropped batch of inputs is not reported.
        try { await connection.Send("movement-input", new Dictionary<string, object> { ["inputs"] = wire }); } catch {}
    }
    /// <summary>
    /// Runs every Update but only acts when hosted, connected, not already renewing and at least 20
    /// seconds have passed since the last attempt.
    /// </summary>
    private async void TickOnlineAccount() {
        if (!Connected || !Hosted || renewingAccount || Time.unscaledTime < nextAccountRefresh) return;
        // The next refresh time and the busy flag are set before the await, so Updates that run
        // during the await cannot start a second renewal.
        nextAccountRefresh = Time.unscaledTime + 20;
        renewingAccount = true;
        try { await OnlineSession.Account.AccessToken(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) {
            // The object may have been destroyed during the await. The session is ended only when
            // the account is expired or the failure explicitly requires sign-in; other failures
            // are ignored until the next attempt.
            if (this && !closing && Hosted && (OnlineSession.Account.Expired || exception is AccountFailure { SignInRequired: true })) {
                OnlineSession.Message = "Your session has expired. Please sign in again.";
                Disconnect();
            }
        }
        finally { renewingAccount = false; }
    }
    /// <summary>
    /// Counts processed spell-impact messages; nothing here reads it.
    /// </summary>
    public int RealmImpactEventCount { get; private set; }
    /// <summary>
    /// Projectile abilities get an impact at the target in CombatEvent and are skipped by the
    /// release impact in CastEvent.
    /// </summary>
    static bool IsProjectile(string ability) => ability == "sling-stone" || ability == "axe-throw" || ability == "seidr-spark" || ability == "hammer-toss" || ability == "chain-lightning";
    /// <summary>
    /// Long-lived buffs and auras drawn by SyncPersistentEffects, so CastEvent does not also draw a
    /// one-off release impact for them.
    /// </summary>
    static bool IsPersistent(string ability) => ability == "guard" || ability == "brace" || ability == "ward-of-the-ancestors" || ability == "second-wind" || ability == "sea-legs" || ability == "megingjord" || ability == "thor-s-blessing" || ability == "mjolnir-leap" || ability == "thor-s-stride" || ability == "thunderhead" || ability == "storm-of-asgard" || ability == "eye-of-the-storm" || ability == "grounding-rod";
    void ProjectileEvent(string raw) {
        RealmProjectile packet = JsonUtility.FromJson<RealmProjectile>(raw);
        StudyCombat combat = StudyCombat.Current;
        if (!combat || packet.origin == null || packet.destination == null) return;
        // A target id equal to the local player's id resolves to the hero; an unknown id resolves
        // to null.
        Transform target = packet.target == Self?.id ? controls.Hero : entities.TryGetValue(packet.target, out RealmEntity e) ? e.transform : null;
        // The final flag is true only for a non-bouncing projectile fired by the local player.
        combat.RealmProjectile(packet.ability, new Vector3(packet.origin.x, packet.origin.y, packet.origin.z), new Vector3(packet.destination.x, packet.destination.y, packet.destination.z), target, packet.duration, !packet.bounce && packet.from == Self?.id);
    }
    /// <summary>
    /// Rebuilds the set of effect keys that are live in this snapshot, creates any missing visuals,
    /// then destroys visuals whose keys were not seen. Called from ReceiveState after SyncWorld, so
    /// entity transforms already exist.
    /// </summary>
    void SyncPersistentEffects() {
        StudyCombat combat = StudyCombat.Current;
        if (!combat) return;
        HashSet<string> active = new();
        foreach (RealmPlayer p in snapshot.players) {
            Transform owner = p.id == Self.id ? controls.Hero : entities.TryGetValue(p.id, out RealmEntity e) ? e.transform : null;
            if (!owner) continue;
            // Players without a resolvable transform are skipped, so their effects are treated as
            // inactive and removed by the sweep below.
            foreach (RealmCooldown cooldown in p.effects ?? System.Array.Empty<RealmCooldown>()) {
                // An effect whose until time is at or before ServerNow counts as finished.
                if (cooldown.until <= ServerNow) continue;
                string key = p.id + ":" + cooldown.ability;
                active.Add(key);
                // A destroyed GameObject compares as false in Unity, so a visual destroyed
                // elsewhere is recreated here.
                if (!persistentEffects.TryGetValue(key, out GameObject visual) || !visual)
                    persistentEffects[key] = combat.RealmPersistentVisual(cooldown.ability, owner);
            }
        }
        foreach (RealmField field in snapshot.fields ?? System.Array.Empty<RealmField>()) {
            if (field.until <= ServerNow) continue;
            string key = "field:" + field.id;
            active.Add(key);
            // The field is grounded, raised 0.12, and given its remaining life in seconds. For
            // example, an until value 4500 ms past ServerNow gives 4.5.
            if (!persistentEffects.TryGetValue(key, out GameObject visual) || !visual)
                persistentEffects[key] = combat.RealmFieldVisual(field.ability, GroundEntityPoint(new Vector3(field.x, field.y, field.z)) + Vector3.up * .12f, (float)((field.until - ServerNow) / 1000));
        }
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach (string key in persistentEffects.Keys.ToArray()) {
            if (active.Contains(key)) continue;
            if (persistentEffects[key]) Destroy(persistentEffects[key]);
            persistentEffects.Remove(key);
        }
    }
    void ClearPersistentEffects() {
        foreach (GameObject visual in persistentEffects.Values) if (visual) Destroy(visual);
        persistentEffects.Clear();
    }
    /// <summary>
    /// Resolves an id to the hero, a mirrored entity's transform, or null.
    /// </summary>
    Transform Subject(string id) => id == Self?.id ? controls.Hero : entities.TryGetValue(id, out RealmEntity entity) ? entity.transform : null;
    void BeamEvent(string raw) {
        RealmBeam beam = JsonUtility.FromJson<RealmBeam>(raw);
        // Both ends are raised one unit above the feet; the beam is skipped when either end is
        // unknown.
        Transform from = Subject(beam.from), target = Subject(beam.target);
        if (from && target && StudyCombat.Current) StudyCombat.Current.RealmBeam(from.position + Vector3.up, target.position + Vector3.up);
    }
    void ImpactEvent(string raw) {
        RealmImpact impact = JsonUtility.FromJson<RealmImpact>(raw);
        // The impact point is snapped to the ground under the reported position before the visual
        // is spawned.
        StudyCombat.Current?.RealmImpactVisual(impact.ability, GroundEntityPoint(new Vector3(impact.x, impact.y, impact.z)));
        RealmImpactEventCount++;
    }
    void HammerEvent(string raw) {
        RealmHammer hammer = JsonUtility.FromJson<RealmHammer>(raw);
        // Origin and destination are lifted one unit; the thrower is resolved with Subject and may
        // be null.
        if (hammer.origin != null && hammer.destination != null)
            StudyCombat.Current?.RealmHammer(new Vector3(hammer.origin.x, hammer.origin.y + 1, hammer.origin.z), new Vector3(hammer.destination.x, hammer.destination.y + 1, hammer.destination.z), Subject(hammer.from));
    }
    /// <summary>
    /// Only travel started by the local player is passed on to combat.
    /// </summary>
    void TravelEvent(string raw) { RealmTravel travel = JsonUtility.FromJson<RealmTravel>(raw); if (travel.from == Self?.id && StudyCombat.Current) StudyCombat.Current.RealmTravel(travel, this); }
    /// <summary>
    /// Truncates to fit 160 preferred units. When the full name is too wide, characters are removed
    /// from the end until the label plus "..." fits. For example, a name measuring 200 loses
    /// characters until the shortened text with "..." measures 160 or less. A null name shows as
    /// empty.
    /// </summary>
    void SetPlateName(Plate p, string name) {
        if (p.fullName == name) return;
        p.fullName = name;
        string label = name ?? "";
        if (p.name.GetPreferredValues(label).x > 160) {
            while (label.Length > 0 && p.name.GetPreferredValues(label + "...").x > 160) label = label.Substring(0, label.Length - 1);
            label += "...";
        }
        p.name.text = label;
    }
    /// <summary>
    /// Turns each HUD block into a layout obstacle in plate-layer space. corners[0] is bottom-left
    /// and corners[2] is top-right, which gives center and size.
    /// </summary>
    List<NameplateLayout.Placement> PlateObstacles() {
        var obstacles = new List<NameplateLayout.Placement>();
        var corners = new Vector3[4];
        foreach (RectTransform surface in controls.hud.NameplateHudBlocks()) {
            surface.GetWorldCorners(corners);
            Vector3 a = plateLayer.InverseTransformPoint(corners[0]), b = plateLayer.InverseTransformPoint(corners[2]);
            obstacles.Add(new() { id=surface.name, x=(a.x+b.x)*.5f, y=(a.y+b.y)*.5f, width=b.x-a.x, height=b.y-a.y, visible=true });
        }
        return obstacles;
    }
    /// <summary>
    /// Anchors and pivot are centered, so anchoredPosition is an offset from the parent's center.
    /// </summary>
    RectTransform PlateRect(Transform parent, string name, Vector2 size, Vector2 position) {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = Vector2.one * .5f;
        rect.pivot = Vector2.one * .5f;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }
    /// <summary>
    /// raycastTarget is off so nameplates never intercept clicks aimed at the world.
    /// </summary>
    Image PlatePanel(Transform parent, string name, Vector2 size, Vector2 position, Color color) {
        Image image = PlateRect(parent, name, size, position).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }
    /// <summary>
    /// Runs every LateUpdate. It prunes plates for vanished entities, creates plates lazily,
    /// updates colors and health bars, and then asks NameplateLayout.Arrange for final positions
    /// that avoid HUD blocks.
    /// </summary>
    void RefreshRealmPlates() {
        if (!controls || !controls.hud || !controls.hud.root) return;
        // The layer is created on first use, stretched over the whole HUD root and made the first
        // sibling, so Unity UI draws it beneath the other HUD elements.
        if (!plateLayer) {
            plateLayer = PlateRect(controls.hud.root, "Shared realm nameplates", Vector2.zero, Vector2.zero);
            plateLayer.anchorMin = Vector2.zero;
            plateLayer.anchorMax = Vector2.one;
            plateLayer.offsetMin = plateLayer.offsetMax = Vector2.zero;
            plateLayer.SetAsFirstSibling();
        }
        // Plates are hidden when disconnected or when a menu is open; the per-entity work below is
        // skipped in that case.
        plateLayer.gameObject.SetActive(Connected && !TravelHud.MenuOpen);
        if (!plateLayer.gameObject.activeSelf) return;
        Camera camera = controls.cameraControl.GetComponent<Camera>();
        var items = new List<NameplateLayout.Item>();
        // Removes plates whose entity was dropped from the entities dictionary by SyncWorld or
        // CleanupWorld.
        foreach (string id in plates.Keys.Where(id => !entities.ContainsKey(id)).ToArray()) {
            if (plates[id].root) Destroy(plates[id].root.gameObject);
            plates.Remove(id);
        }
        foreach (RealmEntity entity in entities.Values) {
            if (!entity) continue;
            // Mobs and players get a bordered plate with a health bar; NPCs, nodes and graves get
            // a name only.
            bool actor = entity.kind == "mob" || entity.kind == "player";
            // The anchor point sits 1.5 above a mob's root and 2.3 above anything else.
            Vector3 anchor = camera.WorldToScreenPoint(entity.transform.position + Vector3.up * (entity.kind == "mob" ? 1.5f : 2.3f));
            // A plate needs the entity alive and active, in front of the camera, on screen and
            // within 45 units of the camera.
            bool visible = entity.health > 0 && entity.gameObject.activeInHierarchy && anchor.z > 0 && camera.pixelRect.Contains(anchor) && Vector3.Distance(camera.transform.position, entity.transform.position) < 45;
            if (!plates.TryGetValue(entity.id, out Plate plate)) {
                // Plates are only built the first time an entity is visible.
                if (!visible) continue;
                plate = new Plate();
                plate.root = PlateRect(plateLayer, "Nameplate · " + entity.id, new Vector2(170, 46), Vector2.zero);
                plate.border = PlatePanel(plate.root, "Iron border", new Vector2(170, 46), Vector2.zero, new Color(.34f, .31f, .25f));
                PlatePanel(plate.root, "Dark inset", new Vector2(166, 42), Vector2.zero, new Color(.025f, .023f, .025f, .94f));
                PlatePanel(plate.root, "Health track", new Vector2(154, 12), new Vector2(0, -9), new Color(.09f, .018f, .018f));
                // The fill uses a left pivot placed at x = -75, so its 150 width spans the track
                // and shrinking it shortens the bar from the right.
                plate.fill = PlatePanel(plate.root, "Health", new Vector2(150, 8), new Vector2(-75, -9), new Color(.65f, .055f, .035f));
                plate.fill.rectTransform.pivot = new Vector2(0, .5f);
                plate.name = PlateRect(plate.root, "Name", new Vector2(162, 22), new Vector2(0, 10)).gameObject.AddComponent<TextMeshProUGUI>();
                plate.name.font = entity.label.font;
                plate.name.fontSize = 14;
                plate.name.fontStyle = FontStyles.Bold;
                plate.name.alignment = TextAlignmentOptions.Center;
                plate.name.color = Color.white;
                plate.name.outlineWidth = .18f;
                plate.name.outlineColor = Color.black;
                plate.name.raycastTarget = false;
                plate.name.textWrappingMode = TextWrappingModes.NoWrap;
                plate.name.overflowMode = TextOverflowModes.Truncate;
                // Text-only plates hide every Image and use a gold name color.
                if (!actor) {
                    plate.border.enabled = false;
                    foreach (Image image in plate.root.GetComponentsInChildren<Image>()) image.enabled = false;
                    plate.name.color = new Color(1, .84f, .38f);
                }
                plates[entity.id] = plate;
            }
            if (!visible) { plate.root.gameObject.SetActive(false); continue; }
            Canvas canvas = controls.hud.canvas;
            // Screen Space Overlay canvases need a null camera for this conversion; other render
            // modes use the canvas's world camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(plateLayer, anchor, canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, out Vector2 local);
            // Text-only items are raised 10 and 22 tall so the layout box covers the name text,
            // which sits 10 above the plate center. Priority is 0 for the selection, 1 for
            // attackable, 2 for other players and 3 otherwise.
            items.Add(new() { id = entity.id, x = local.x, y = local.y + (actor ? 0 : 10), width = 170, height = actor ? 46 : 22, priority = selected == entity.id ? 0 : entity.attackable ? 1 : entity.kind == "player" ? 2 : 3 });
            plate.border.color = selected == entity.id ? new Color(.95f,.77f,.32f) : new Color(.34f,.31f,.25f);
            SetPlateName(plate, entity.displayName);
            if (actor) plate.name.color = selected == entity.id ? new Color(1,.85f,.39f) : entity.attackable ? Color.white : new Color(.65f,1,.7f);
            plate.fill.color = entity.attackable ? new Color(.65f,.055f,.035f) : new Color(.08f,.48f,.19f);
            // The width is 150 times the clamped health fraction. For example, 30 of 120 health
            // gives 37.5. Max(1, …) avoids dividing by zero.
            plate.fill.rectTransform.sizeDelta = new Vector2(150 * Mathf.Clamp01(entity.health / Mathf.Max(1, entity.maxHealth)), 8);
        }
        Rect safe = plateLayer.rect;
        // Plates are kept 8 from the sides, 125 from the bottom and 80 from the top of the layer.
        foreach (NameplateLayout.Placement placement in NameplateLayout.Arrange(items, safe.xMin+8, safe.yMin+125, safe.xMax-8, safe.yMax-80, PlateObstacles())) {
            Plate plate = plates[placement.id];
            plate.root.gameObject.SetActive(placement.visible);
            // Text-only plates are shifted back down by the 10 added in the layout item. Items the
            // layout marks invisible are hidden.
            if (placement.visible) plate.root.anchoredPosition = new Vector2(placement.x, placement.y - (plate.border.enabled ? 0 : 10));
        }
    }
    /// <summary>
    /// Destroying the layer also destroys every plate under it, so the dictionary only needs
    /// clearing.
    /// </summary>
    void ClearRealmPlates() {
        if (plateLayer) Destroy(plateLayer.gameObject);
        plateLayer = null;
        plates.Clear();
    }
    /// <summary>
    /// Selectable means on screen in the viewport and in line of sight from a point one unit above
    /// the hero to one unit above the entity.
    /// </summary>
    bool CanSelect(RealmEntity entity) {
        Camera camera = controls.cameraControl.GetComponent<Camera>();
        Vector3 point = entity.transform.position + Vector3.up;
        Vector3 viewport = camera.WorldToViewportPoint(point);
        if (viewport.z <= 0 || viewport.x < 0 || viewport.x > 1 || viewport.y < 0 || viewport.y > 1) return false;
        Vector3 origin = controls.Hero.position + Vector3.up, delta = point - origin;
        // -5 keeps every bit except bit 2, so layer 2 is dropped from the camera's culling mask
        // for this raycast.
        int mask = (-5) & camera.cullingMask;
        // Trigger colliders are ignored. The entity counts as visible when nothing is hit, or when
        // the first hit belongs to this entity.
        return !Physics.Raycast(origin, delta.normalized, out RaycastHit hit, delta.magnitude, mask, QueryTriggerInteraction.Ignore) || hit.collider.GetComponentInParent<RealmEntity>() == entity;
    }
    /// <summary>
    /// Picks the next living, attackable, selectable enemy within 45 units, ordered nearest first.
    /// </summary>
    public void CycleRealmTarget() {
        RealmEntity[] candidates = entities.Values.Where(e => e && e.gameObject.activeInHierarchy && e.health > 0 && e.attackable && Vector3.Distance(e.transform.position, controls.Hero.position) < 45 && CanSelect(e)).OrderBy(e => Vector3.Distance(e.transform.position, controls.Hero.position)).ToArray();
        if (candidates.Length == 0) { selected = ""; return; }
        // If the current selection is not in the list, FindIndex returns -1 and the nearest
        // candidate is chosen next.
        int index = Array.FindIndex(candidates, e => e.id == selected);
        // The index wraps around. For example, with three candidates and the third selected, (2 +
        // 1) % 3 selects the first.
        selected = candidates[(index + 1) % candidates.Length].id;
    }
    /// <summary>
    /// Only an operator in a shared world may call this, and only one call may be pending. The
    /// request is sent, then the method polls once per frame for up to 15 seconds. ReceiveTeleport
    /// completes it with the position, or OperatorTeleportResult fails it.
    /// </summary>
    public async Task<RealmPosition> TeleportOperator(Vector3 point, float yaw, bool water) {
        if (!SharedWorld || Environment == null || !Environment.@operator)
            throw new InvalidOperationException("Only a playtest operator can teleport online.");
        if (operatorTeleportCompletion != null)
            throw new InvalidOperationException("A teleport is already pending.");
        var completion = new TaskCompletionSource<RealmPosition>();
        operatorTeleportCompletion = completion;
        string requestId = Guid.NewGuid().ToString("N");
        operatorTeleportRequest = requestId;
        // The generation and room are captured so a reconnect during the wait ends the loop
        // instead of matching a new session.
        int attempt = generation;
        RealmConnection connection = room;
        float until = Time.realtimeSinceStartup + 15;
        try {
            await connection.Send("command", new Dictionary<string, object> {
                ["id"] = requestId, ["type"] = "operator-teleport",
                ["x"] = point.x, ["y"] = point.y, ["z"] = point.z,
                ["yaw"] = yaw, ["water"] = water
            });
            // The wait also ends if the component is destroyed or the connection drops.
            while (!completion.Task.IsCompleted && this && Connected &&
                   room == connection && generation == attempt &&
                   Time.realtimeSinceStartup < until) await Task.Yield();
            if (!completion.Task.IsCompleted)
                throw new InvalidOperationException(
                    "Teleport was not confirmed. Reconnect if the connection was lost.");
            // Awaiting the completed task returns the position, or rethrows the exception set by a
            // failing result.
            return await completion.Task;
        } finally {
            // State is cleared only if it still belongs to this call.
            if (operatorTeleportCompletion == completion) {
                operatorTeleportCompletion = null;
                operatorTeleportRequest = null;
            }
        }
    }
    /// <summary>
    /// Only failures are handled here. A successful operator teleport completes through the
    /// "teleport" message.
    /// </summary>
    void OperatorTeleportResult(RealmResult result) {
        if (result.id == operatorTeleportRequest && !result.ok)
            operatorTeleportCompletion?.TrySetException(
                new InvalidOperationException(result.message));
    }
    /// <summary>
    /// The hero is always moved as an authority teleport. The pending request is completed only
    /// when the echoed request id matches.
    /// </summary>
    void ReceiveTeleport(string raw) {
        OperatorTeleportPosition position = JsonUtility.FromJson<OperatorTeleportPosition>(raw);
        MoveTo(position, true);
        if (position != null && position.requestId == operatorTeleportRequest)
            operatorTeleportCompletion?.TrySetResult(position);
    }

    [Serializable]
    sealed class OperatorTeleportPosition : RealmPosition { public string requestId; }

    /// <summary>
    /// Sequence numbers read from a delta message to check that it continues the current snapshot
    /// stream.
    /// </summary>
    [Serializable]
    class DeltaHeader { public int baseSequence; public int streamSequence; }
    /// <summary>
    /// Takes local play out of the simulation once a realm character is confirmed. If no combat
    /// component exists, only the vehicle exit runs and localSuspended stays false.
    /// </summary>
    void SuspendLocal() {
        if (controls.vehicles) controls.vehicles.ExitForDeathOrRevive();
        StudyCombat combat = StudyCombat.Current;
        if (!combat) return;
        // The enabled and coast flags are saved before they are turned off, so RestoreOffline can
        // put them back.
        localSuspended = true; localCombatEnabled = combat.enabled; coastEnabled = combat.CoastEnabled;
        combat.CoastEnabled = false; combat.StopAllCoroutines(); combat.ResetRealmActions(); combat.enabled = false;
        // Only non-player units are hidden, and each one's prior active state is recorded.
        foreach (StudyUnit unit in combat.units) if (unit && !unit.player) { offlineUnits[unit.gameObject] = unit.gameObject.activeSelf; unit.gameObject.SetActive(false); }
    }
    /// <summary>
    /// Undoes a realm session: environment, talents, mirrored world, hidden units, combat and then
    /// hero position and vitals. Called from OnLeave and Disconnect.
    /// </summary>
    void RestoreOffline() {
        RestoreEnvironment();
        if (controls && controls.hud) controls.hud.RestoreOfflineTalents();
        CleanupWorld();
        foreach (KeyValuePair<GameObject, bool> pair in offlineUnits) if (pair.Key) pair.Key.SetActive(pair.Value);
        offlineUnits.Clear();
        StudyCombat combat = StudyCombat.Current;
        realmAuto = false; autoPacing.Reset();
        // Combat is only restored when SuspendLocal actually ran; coast is re-enabled only if it
        // was on before.
        if (combat && localSuspended) { combat.ClearRealmPresentation(); combat.enabled = localCombatEnabled; combat.player.health = offlineHp; combat.player.maxHealth = offlineMaxHp; if (coastEnabled) combat.EnableCoast(); }
        if (controls && controls.Ready && placed) {
            // The server's vitals are not permanent progression. Restore the
            // protected pre-realm exploration values before UI refresh/resume.
            controls.Teleport(offlinePoint);
            controls.world.player.ApplyServerVitals(offlineHp, offlineMana, offlineLevel, offlineMaxHp);
        }
        // Clearing the snapshot makes Self, SharedWorld and InHelvegr report no realm state.
        placed = false; localSuspended = false; snapshot = null; Changed?.Invoke();
    }
    /// <summary>
    /// Destroys everything built for the realm view: trial view, effect visuals, plates, entities
    /// and the node material.
    /// </summary>
    void CleanupWorld() {
        // trialView is nulled unconditionally; only the Destroy call depends on the check.
        if (trialView) Destroy(trialView.gameObject); trialView = null;
        ClearPersistentEffects();
        ClearRealmPlates();
        foreach (RealmEntity entity in entities.Values) if (entity) Destroy(entity.gameObject);
        entities.Clear();
        // The field keeps the destroyed material, which compares as null in Unity, so Entity
        // builds a new one for the next node.
        if (nodeMaterial) Destroy(nodeMaterial);
    }
    /// <summary>
    /// Returns the live entity for an id unchanged, so name, kind and species only matter on
    /// creation. Otherwise it builds a body by kind, moves the whole hierarchy to layer 29, strips
    /// colliders, adds one trigger hit area and a hidden world-space label.
    /// </summary>
    RealmEntity Entity(string id,string name,string kind,Vector3 position,string species="") {
        if (entities.TryGetValue(id, out RealmEntity existing) && existing) return existing;
        var go = new GameObject("Realm · " + name); go.layer = 29; go.transform.SetParent(transform); go.transform.position = position;
        var entity = go.AddComponent<RealmEntity>(); entity.realm=this; entity.id=id; entity.displayName=name; entity.kind=kind; entity.species=species; entity.target=position; entities[id]=entity;
        if (kind == "player" || kind == "npc" || PopulationVisuals.Humanoid(species)) {
            // The prototype is controls.subjects[2] when controls.third is set and [1] otherwise.
            NewVikingSubject prototype = controls.subjects[controls.third ? 2 : 1];
            NewVikingSubject body = UnityEngine.Object.Instantiate(prototype, go.transform);
            body.transform.localPosition = Vector3.zero; body.transform.localRotation = Quaternion.identity; body.gameObject.SetActive(true);
            // AlwaysAnimate keeps remote characters animating when off screen.
            body.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            body.SetEquipment(true, false, kind == "player" || kind == "mob");
            if (kind == "npc") {
                TwoHandSwordFit fit = body.GetComponent<TwoHandSwordFit>();
                if (fit) fit.enabled = false;
                if (StudyCombat.Current) body.animator.runtimeAnimatorController = StudyCombat.Current.ResidentController(prototype);
            }
            // Every animator layer above the base is zeroed so only the base state plays.
            for (int layer = 1; layer < body.animator.layerCount; layer++) body.animator.SetLayerWeight(layer, 0);
            body.SetState("Idle", 0, true);
            // Components are matched by type name string rather than by type.
            foreach (MonoBehaviour behavior in body.GetComponentsInChildren<MonoBehaviour>(true)) if (behavior.GetType().Name == "SpellPoseFit") behavior.enabled = false;
            entity.subject = body;
        } else if (kind == "mob") {
            PopulationVisuals.Create(entity, go.transform, species);
        } else if (kind == "grave") {
            GameObject mound = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mound.name = "Temporary grave marker";
            mound.transform.SetParent(go.transform, false);
            mound.transform.localPosition = Vector3.up * .4f;
            mound.transform.localScale = new Vector3(.38f, .8f, .18f);
            UnityEngine.Object.Destroy(mound.GetComponent<Collider>());
        } else {
            // One material is shared by all node meshes and created on first use.
            if (!nodeMaterial) { nodeMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")); nodeMaterial.color = new Color(.43f, .32f, .2f); nodeMaterial.SetFloat("_Smoothness", .08f); }
            for (int i = 0; i < 3; i++) {
                GameObject reeds = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                reeds.transform.SetParent(go.transform, false);
                // Offsets are x -0.17, 0 and 0.17 for i = 0, 1, 2, with the middle one pushed 0.1
                // along z.
                reeds.transform.localPosition = new Vector3((i - 1) * .17f, .16f, (i % 2) * .1f);
                reeds.transform.localRotation = Quaternion.Euler(88, 0, 12 * i);
                reeds.transform.localScale = new Vector3(.16f, .45f, .16f);
                reeds.GetComponent<Renderer>().sharedMaterial = nodeMaterial;
                UnityEngine.Object.Destroy(reeds.GetComponent<Collider>());
            }
        }
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 29;
        // All colliders from the body are removed so only the trigger capsule added next
        // represents the entity.
        foreach (Collider c in go.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
        // Mobs use a shorter, wider capsule (center 0.6, height 1.2, radius 0.85); everything else
        // uses center 1, height 2, radius 0.5.
        var hitArea = go.AddComponent<CapsuleCollider>(); hitArea.isTrigger = true; hitArea.center = Vector3.up * (kind=="mob"?.6f:1); hitArea.height = kind=="mob"?1.2f:2; hitArea.radius = kind=="mob"?.85f:.5f;
        TextMeshPro label = new GameObject("Realm name").AddComponent<TextMeshPro>(); label.transform.SetParent(go.transform,false); label.transform.localPosition = Vector3.up * (kind=="mob"?1.2f:2.1f);
        // The label starts inactive because RefreshRealmPlates draws names, but its text is still
        // updated and is used in the click message in LateUpdate.
        TMP_FontAsset font = controls.hud.canvas.GetComponentInChildren<TMP_Text>()?.font; if (font) label.font = font; label.text = name; label.fontSize = 2.6f; label.alignment = TextAlignmentOptions.Center; label.color = kind=="npc" ? new Color(1,.84f,.38f) : Color.white; label.outlineWidth=.22f; label.rectTransform.sizeDelta=new Vector2(6,.8f); entity.label=label; label.gameObject.SetActive(false);
        return entity;
    }
    /// <summary>
    /// Casts straight down 12 units from 5 above the point against layer 29. Realm entities, units
    /// and surfaces steeper than a 0.45 normal y are skipped. The hit closest in height to the
    /// original point is used, plus 0.03. For example, y 10 with hits at 9.8 and 4 becomes 9.83.
    /// With no hit the point is returned unchanged.
    /// </summary>
    public Vector3 GroundEntityPoint(Vector3 point) {
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 5, Vector3.down, 12, 1 << 29, QueryTriggerInteraction.Ignore)
            .Where(h => !h.collider.GetComponentInParent<RealmEntity>() && !h.collider.GetComponentInParent<StudyUnit>() && h.normal.y > .45f)
            .OrderBy(h => Mathf.Abs(h.point.y - point.y)).ToArray();
        if (hits.Length > 0) point.y = hits[0].point.y + .03f;
        return point;
    }
    /// <summary>
    /// Creates or updates an entity for each id in the snapshot that passes its distance filter,
    /// then destroys every entity whose id was not kept this time.
    /// </summary>
    void SyncWorld() {
        RealmSnapshot state = snapshot; if (state == null) return; HashSet<string> ids = new();
        foreach (RealmPlayer player in state.players ?? Array.Empty<RealmPlayer>()) if (player.id != state.self.id) { ids.Add(player.id); RealmEntity entity=Entity(player.id,player.name,"player",new Vector3(player.x,player.y,player.z));
            // The state string is "dead" at zero health, then "boat:" plus the vehicle, then
            // "wolf" when mounted, else "foot". The motion animation is only passed on foot.
            entity.ReceiveMotion(state.now,new Vector3(player.x,player.y,player.z),player.yaw,string.IsNullOrEmpty(player.vehicle)&&!player.mounted?player.motion:"",player.motionPitch,player.hp<=0?"dead":!string.IsNullOrEmpty(player.vehicle)?"boat:"+player.vehicle:player.mounted?"wolf":"foot");
            entity.health=player.hp;entity.maxHealth=player.maxHp;entity.attackable=player.attackable;
            // Player labels are red when attackable and green otherwise.
            entity.label.text=player.name+"\n"+Mathf.CeilToInt(player.hp)+" / "+Mathf.CeilToInt(player.maxHp); entity.label.color=player.attackable?new Color(1,.3f,.25f):new Color(.5f,1,.5f); }
        // Mobs and NPCs beyond 240 units are skipped only in a shared world; otherwise all are
        // kept.
        foreach (RealmMob mob in state.mobs ?? Array.Empty<RealmMob>()) { if (SharedWorld && Vector3.Distance(controls.Hero.position,new Vector3(mob.x,mob.y,mob.z))>240) continue; ids.Add(mob.id); RealmEntity entity=Entity(mob.id,mob.name,"mob",new Vector3(mob.x,mob.y,mob.z),mob.kind);
            entity.ReceiveMotion(state.now,new Vector3(mob.x,mob.y,mob.z),mob.yaw,"",0,mob.hp<=0?"dead":"mob");
            entity.health=mob.hp;entity.maxHealth=mob.maxHp;entity.attackable=true;
            // Dead mobs are deactivated, which also hides their plate and removes them from
            // targeting.
            entity.gameObject.SetActive(mob.hp>0);
            entity.label.text=mob.name+"\n"+Mathf.CeilToInt(mob.hp)+" / "+Mathf.CeilToInt(mob.maxHp); entity.label.color=new Color(1,.35f,.25f); }
        foreach (RealmObject npc in state.npcs ?? Array.Empty<RealmObject>()) { if (SharedWorld && Vector3.Distance(controls.Hero.position,new Vector3(npc.x,npc.y,npc.z))>240) continue; ids.Add(npc.id); RealmEntity entity=Entity(npc.id,npc.name,"npc",new Vector3(npc.x,npc.y,npc.z)); entity.ReceiveMotion(state.now,new Vector3(npc.x,npc.y,npc.z),npc.yaw,"",0,"npc"); }
        // Nodes beyond 150 units are dropped, and nodes that are not ready are hidden.
        foreach (RealmObject node in state.nodes ?? Array.Empty<RealmObject>()) { if (Vector3.Distance(controls.Hero.position,new Vector3(node.x,node.y,node.z))>150) continue; ids.Add(node.id); RealmEntity entity=Entity(node.id,node.name,"node",new Vector3(node.x,node.y,node.z)); entity.gameObject.SetActive(node.ready); }
        foreach (RealmGrave grave in state.graves ?? Array.Empty<RealmGrave>()) {
            if (Vector3.Distance(controls.Hero.position,new Vector3(grave.x,grave.y,grave.z))>150) continue;
            ids.Add(grave.id);
            Entity(grave.id, grave.owner == state.self.id ? "Your grave" : "Grave", "grave",
                new Vector3(grave.x, grave.y, grave.z));
        }
        // Entities missing from this pass, including ones filtered by distance, are destroyed and
        // rebuilt if they return. Kept nodes and graves have their target re-grounded each sync.
        foreach (string id in entities.Keys.ToArray()) if (!ids.Contains(id)) { Destroy(entities[id].gameObject); entities.Remove(id); }
        else if (entities[id].kind == "node" || entities[id].kind == "grave")
            entities[id].target = GroundEntityPoint(entities[id].target);
    }
    /// <summary>
    /// Applies damage to the target, marks it "Fallen" at zero health, shows projectile impacts,
    /// plays the attack of a mob attacker and posts a chat line.
    /// </summary>
    void CombatEvent(string raw) {
        RealmCombatEvent packet = JsonUtility.FromJson<RealmCombatEvent>(raw); if (packet == null || string.IsNullOrEmpty(packet.target)) return;
        if (entities.TryGetValue(packet.target, out RealmEntity entity) && entity) { entity.health=packet.hp; entity.label.text=packet.hp>0?entity.label.text:"Fallen"; }
        // "spar-end" only updates health; no impact, attack animation or chat line follows.
        if (packet.kind=="spar-end") return;
        if (IsProjectile(packet.ability) && StudyCombat.Current) {
            // The impact is drawn 0.7 above the hero or the target entity, and at the world origin
            // if the target is unknown.
            Vector3 impact = packet.target == Self?.id ? controls.Hero.position + Vector3.up * .7f :
                entity ? entity.transform.position + Vector3.up * .7f : Vector3.zero;
            StudyCombat.Current.RealmImpactVisual(packet.ability, impact);
        }
        if (!string.IsNullOrEmpty(packet.from) && entities.TryGetValue(packet.from, out RealmEntity attacker) && attacker && attacker.kind=="mob") attacker.Attack();
        Chat?.Invoke((packet.target==Self?.id?"You take ":"Hit: ")+Mathf.RoundToInt(packet.damage)+" damage."); }
    /// <summary>
    /// The local player's own casts go to StudyCombat; other casters animate their entity.
    /// </summary>
    void CastEvent(string raw) { RealmCastEvent packet=JsonUtility.FromJson<RealmCastEvent>(raw); if (packet.from==Self?.id) {
            // A cancelled auto-attack resets pacing, so the next send does not wait on a command
            // that will not complete.
            if (packet.ability=="auto-attack" && packet.phase=="cancel") autoPacing.Reset();
            if (StudyCombat.Current) StudyCombat.Current.RealmCast(packet);
        if (packet.phase=="cancel"&&!string.IsNullOrEmpty(packet.reason)) Tell(packet.reason);
        } else if (entities.TryGetValue(packet.from,out RealmEntity e)&&e) e.Cast(packet);
        // On release of an ability that is neither a projectile nor persistent, the impact is
        // drawn at the target if known, otherwise at the caster, or at the world origin.
        if (packet.phase=="release"&&StudyCombat.Current&&!IsProjectile(packet.ability)&&!IsPersistent(packet.ability)) { Vector3 impact=packet.from==Self?.id?controls.Hero.position:entities.TryGetValue(packet.from,out RealmEntity src)?src.transform.position:Vector3.zero; if (entities.TryGetValue(packet.target,out RealmEntity dst)&&dst) impact=dst.transform.position+Vector3.up*.7f; StudyCombat.Current.RealmImpactVisual(packet.ability,impact);} }
    public void InteractNearest() {
        // Nearest active NPC, node or grave, with no distance limit.
        RealmEntity entity = entities.Values.Where(e => e && (e.kind=="npc" || e.kind=="node" || e.kind=="grave") && e.gameObject.activeSelf).OrderBy(e=>Vector3.Distance(e.transform.position,controls.Hero.position)).FirstOrDefault();
        if (entity) {
            if (entity.kind == "grave")
                Command("grave-recover", ("grave", entity.id));
            else
                Command("interact",("target",entity.id));
        } else Tell("No interactable object nearby.");
    }
    /// <summary>
    /// Validates the connection, the catalog entry and whether the realm character learned the
    /// ability. Ground abilities go to ground targeting, and auto-attack toggles on or off.
    /// Everything else is sent as an attack command to the selection or to self.
    /// </summary>
    public void Attack(string ability="strike") {
        if (!Connected || Self==null || InHelvegr) return;
        StudyAbility catalogued = StudyCombat.Current.catalog.abilities.FirstOrDefault(a=>a.id==ability);
        if (catalogued==null) return;
        if (!Self.learned.Contains(ability)) { Tell("That spell is not learned by this realm character."); return; }
        // Ground targeting stops auto-attack; the leap is sent later through ConfirmLeap.
        if (catalogued.target=="Ground") { realmAuto=false; StudyCombat.Current.BeginGroundTarget(catalogued); return; }
        // The first auto-attack press arms the toggle and delays the first automatic send by 0.5
        // seconds, then still falls through to send one attack now.
        if (ability=="auto-attack") {
            if (realmAuto) { realmAuto=false; autoPacing.Reset(); return; }
            if (!CanAutoAttack()) { Tell("Select a living enemy while on foot to begin attacking."); return; }
            autoPacing.Reset();
            realmAuto=true; autoSendAt=Time.unscaledTime+.5f;
        }
        // Self abilities always target self. Ally abilities target self unless the selection is
        // the player or a member of the same group. For example, an Ally heal with an enemy
        // selected goes to self.
        bool self = catalogued.target=="Self" || catalogued.target=="Ally" && (string.IsNullOrEmpty(selected) || !snapshot.players.Any(p=>p.id==selected && (p.id==Self.id || !string.IsNullOrEmpty(Self.group) && p.group==Self.group)));
        if (!self && string.IsNullOrEmpty(selected)) { Tell("Select an enemy or duel opponent first."); return; }
        Command("attack",("target",self?Self.id:selected),("ability",ability));
    }
    /// <summary>
    /// Server time in ms until auto-attack is ready again, or 0 when there is no such cooldown.
    /// </summary>
    double AutoCooldown => Self?.cooldowns?.FirstOrDefault(c => c.ability == "auto-attack")?.until ?? 0;
    public bool AutoAttacking => realmAuto;
    /// <summary>
    /// Auto-attack needs the player alive and on foot: not in a vehicle, not mounted or mounting,
    /// not boarding and not gliding. It also needs a living selected mob, or another player who is
    /// living and attackable.
    /// </summary>
    bool CanAutoAttack() {
        RealmPlayer me = Self;
        if (!Connected || me == null || me.hp <= 0 || InHelvegr || string.IsNullOrEmpty(selected)
            || !string.IsNullOrEmpty(me.vehicle) || me.mounted || me.mountAt > 0
            || me.boarding != null || me.gliding) return false;
        return snapshot.mobs?.Any(m => m.id == selected && m.hp > 0) == true ||
               snapshot.players?.Any(t => t.id == selected && t.id != me.id && t.hp > 0 && t.attackable) == true;
    }
    /// <summary>
    /// Only x and z are sent for the leap point.
    /// </summary>
    public void ConfirmLeap(Vector3 point) { realmAuto=false; Command("attack",("ability","mjolnir-leap"),("ground",new Dictionary<string,object>{{"x",point.x},{"z",point.z}})); }
    /// <summary>
    /// Plates refresh every frame. Key and mouse input is ignored while disconnected, in Helvegr,
    /// typing, in a menu, or while combat is consuming ground-target input.
    /// </summary>
    void LateUpdate() {
        RefreshRealmPlates();
        if (!Connected || InHelvegr || TravelHud.Typing || TravelHud.MenuOpen ||
            (StudyCombat.Current && StudyCombat.Current.RealmGroundInput())) return;
        // The keys 9, 0, minus and equals map to slots 8 to 11.
        KeyCode[] keys = { KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Minus, KeyCode.Equals };
        for (int i=0;i<keys.Length;i++) if (Input.GetKeyDown(keys[i])) StudyCombat.Current?.KeySlot(i+8);
        if (Input.GetKeyDown(KeyCode.Tab)) CycleRealmTarget();
        // Escape clears the target, stops auto-attack and asks the server to cancel the current
        // cast.
        if (Input.GetKeyDown(KeyCode.Escape)) { selected=""; realmAuto=false; Command("cast-cancel"); }
        // Triggers are included here so the trigger capsule added in Entity can be clicked.
        // Clicking selects the entity, and graves, NPCs and nodes are also acted on at once.
        if (Input.GetMouseButtonDown(0) && !TravelHud.PointerBlocked() && Camera.main && (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 1000, -5 & Camera.main.cullingMask, QueryTriggerInteraction.Collide) ? hit.collider.GetComponentInParent<RealmEntity>() : null) is { } entity) {
            selected = entity.id; Tell(entity.label.text.Replace("\n"," · "));
            if (entity.kind == "grave")
                Command("grave-recover", ("grave", entity.id));
            else if (entity.kind == "npc" || entity.kind == "node") Command("interact", ("target", entity.id));
        }
    }
    public bool InHelvegr => Connected && snapshot?.helvegr != null;
    public bool Connected => room != null && joined;
    public static bool SharedEntry;
    public event Action Changed;
    public event Action<string> Chat;
    public static bool Hosted => SharedEntry && OnlineSession.UsingHosted;
    /// <summary>
    /// Hosted sessions use the account's configured realm URL; otherwise a different local endpoint
    /// is used depending on SharedEntry.
    /// </summary>
    public static string Endpoint => Hosted ? OnlineSession.Account.Configuration.RealmUrl :
        SharedEntry ? "http://127.0.0.1:2771" : "http://127.0.0.1:2770";
    /// <summary>
    /// Local profiles are stored under separate keys for shared and non-shared entry.
    /// </summary>
    static string ProfileKey => SharedEntry ? "VALDEVIK.SaltrockRealm.v02.Profile" : "VALDEVIK.SaltrockRealm.v01.Profile";
    public static SaltrockRealm Shared { get; private set; }
    public bool SharedWorld => Connected && snapshot?.environment != null;
    public RealmEnvironment Environment => snapshot?.environment;
    /// <summary>
    /// Seconds of shared server time since the environment's water epoch, floored at 0.001, so all
    /// clients see the same water phase. For example, ServerNow 1,000,000 and epoch 400,000 give
    /// 600. Offline it falls back to Time.time.
    /// </summary>
    public static float WaterSeconds { get {
        if (!Shared || !Shared.SharedWorld) return Time.time;
        double seconds = (Shared.ServerNow - Shared.Environment.waterEpoch) / 1000.0;
        return (float)Math.Max(.001, seconds);
    } }
    public double LatencyMs { get; private set; }
    /// <summary>
    /// Clock sync state. clockSent is the local ms stamp of the outstanding probe, and lowestRtt is
    /// the best round trip in the current 30-second window.
    /// </summary>
    double clockOffset, lowestRtt = double.MaxValue, lastClockWindow, clockSent = -10000, monotonicNow;
    bool clockReady, clockOutstanding;
    LightingWeatherStudy sharedLighting;
    CampController sharedCamping;
    bool lightingSaved, savedOriginal, savedCycle, savedStorm;
    int savedWeather;
    float savedHour, savedCustomTime;
    /// <summary>
    /// Before any clock sample is accepted, the snapshot time is advanced by the elapsed unscaled
    /// time. After that it is local realtime ms plus the offset, held through monotonicNow so it
    /// never goes backwards.
    /// </summary>
    double ClockNow { get {
        if (!clockReady) return snapshot == null ? 0 : snapshot.now + (Time.unscaledTime - snapshotReceived) * 1000f;
        monotonicNow = Math.Max(monotonicNow, Time.realtimeSinceStartupAsDouble * 1000d + clockOffset);
        return monotonicNow;
    } }
    /// <summary>
    /// clockSent = -10000 makes the next PollClock send at once.
    /// </summary>
    void ResetSharedClock() {
        clockReady = false; clockOutstanding = false; lowestRtt = double.MaxValue;
        monotonicNow = 0; clockSent = -10000;
        lastClockWindow = Time.realtimeSinceStartupAsDouble;
    }
    /// <summary>
    /// Accepts only the reply that echoes the outstanding stamp to within 0.1 ms. It then filters
    /// slow samples and nudges the offset toward the estimate.
    /// </summary>
    void ReceiveClock(string raw) {
        RealmClockSample sample = JsonUtility.FromJson<RealmClockSample>(raw);
        double received = Time.realtimeSinceStartupAsDouble * 1000;
        if (sample == null || !clockOutstanding || Math.Abs(sample.sent - clockSent) > .1) return;
        clockOutstanding = false;
        double rtt = received - sample.sent;
        // Negative round trips or ones over 4 seconds are discarded, with no change to latency or
        // offset.
        if (rtt < 0 || rtt > 4000) return;
        LatencyMs = rtt;
        // The best-RTT baseline is reset every 30 seconds so a changed network path can be
        // relearned.
        if (Time.realtimeSinceStartupAsDouble - lastClockWindow > 30) {
            lowestRtt = double.MaxValue; lastClockWindow = Time.realtimeSinceStartupAsDouble;
        }
        // Samples more than 8 ms slower than the best recent round trip are not used for the
        // offset, though LatencyMs was already updated.
        if (rtt > lowestRtt + 8) return;
        lowestRtt = Math.Min(lowestRtt, rtt);
        // The offset assumes symmetric delay. For example, sent 1000, received 1060 and server now
        // 50030 give 50030 + 30 - 1060 = 48970.
        double estimate = sample.now + rtt * .5 - received;
        // The first sample sets the offset directly. Later samples move it at most 10 ms each, so
        // the clock does not jump.
        clockOffset = clockReady
            ? clockOffset + Math.Clamp(estimate - clockOffset, -10, 10)
            : estimate;
        clockReady = true;
    }
    /// <summary>
    /// Sends a probe at most every 2 seconds with the local ms stamp; a failed send clears the
    /// outstanding flag.
    /// </summary>
    async void PollClock() {
        double now = Time.realtimeSinceStartupAsDouble * 1000;
        if (now - clockSent < 2000) return;
        clockSent = now; clockOutstanding = true;
        try { if (room != null) await room.Send("clock", now); }
        catch { clockOutstanding = false; }
    }
    /// <summary>
    /// Runs on every snapshot and every Update while in a shared world. It makes this instance
    /// Shared, probes the clock and syncs camps and vehicles. Once lighting is ready it applies the
    /// shared lighting and water time.
    /// </summary>
    void SyncEnvironment() {
        if (!SharedWorld) return;
        Shared = this;
        PollClock();
        if (!sharedCamping) sharedCamping = UnityEngine.Object.FindAnyObjectByType<CampController>();
        if (sharedCamping) sharedCamping.SyncSharedCamps(this);
        if (controls.vehicles) controls.vehicles.SyncSharedVehicles(this);
        if (!sharedLighting) sharedLighting = UnityEngine.Object.FindAnyObjectByType<LightingWeatherStudy>();
        if (!sharedLighting || !sharedLighting.Ready) return;
        // Original lighting, weather, storm and water time are saved once per session, before the
        // first shared override, so RestoreEnvironment can return to them.
        if (!lightingSaved) {
            savedOriginal=sharedLighting.Original; savedCycle=sharedLighting.cycle;
            savedHour=sharedLighting.hour; savedWeather=sharedLighting.weather;
            savedStorm=sharedLighting.ocean.storm; savedCustomTime=StylizedWater3.WaterObject.CustomTime;
            lightingSaved=true;
            sharedLighting.events.ClearSharedEvent();
        }
        sharedLighting.ApplySharedEnvironment(this);
        StylizedWater3.WaterObject.CustomTime = WaterSeconds;
    }
    /// <summary>
    /// Saved lighting is only written back if it was captured and the lighting component is still
    /// ready. The flags and shared clock are reset either way.
    /// </summary>
    void RestoreEnvironment() {
        if (Shared == this) Shared = null;
        if (controls && controls.vehicles) controls.vehicles.RestoreSharedVehicles();
        if (sharedCamping) sharedCamping.RestoreSharedCamps();
        sharedCamping = null;
        if (lightingSaved && sharedLighting && sharedLighting.Ready) {
            sharedLighting.events.ClearSharedEvent();
            sharedLighting.SetWeather(savedWeather,true);
            sharedLighting.SetHour(savedHour);
            sharedLighting.cycle=savedCycle;
            sharedLighting.ocean.storm=savedStorm;
            if (savedOriginal) sharedLighting.SetOriginal(true);
            StylizedWater3.WaterObject.CustomTime=savedCustomTime;
        }
        lightingSaved = false; sharedLighting = null; ResetSharedClock();
    }
    public RealmPlayer Self => snapshot?.self;
    public double ServerNow => ClockNow;
    /// <summary>
    /// Missing or unreadable stored profiles give an empty name.
    /// </summary>
    public string SavedName { get { try { return JsonUtility.FromJson<RealmProfile>(PlayerPrefs.GetString(ProfileKey,""))?.name ?? ""; } catch { return ""; } } }
    /// <summary>
    /// Sets status, posts a "Realm:" chat line, shows a HUD notice and raises Changed.
    /// </summary>
    void Tell(string message) { status=message; Chat?.Invoke("Realm: "+message); controls.hud.Notify(message); Changed?.Invoke(); }
    /// <summary>
    /// A null body sends a GET; otherwise the body is POSTed as JSON. The request polls once per
    /// frame with an 8-second timeout. A response code of 0 means no response and produces the
    /// start-the-service hint; otherwise the server's body becomes the error.
    /// </summary>
    async Task<string> Http(string path, string body = null) {
        using var req = new UnityWebRequest(Endpoint + path, body == null ? "GET" : "POST");
        req.downloadHandler = new DownloadHandlerBuffer(); req.timeout = 8;
        if (body != null) { req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)); req.SetRequestHeader("Content-Type", "application/json"); }
        var op = req.SendWebRequest(); while (!op.isDone) await Task.Yield();
        if (req.result != UnityWebRequest.Result.Success) throw new Exception(req.responseCode == 0 ? "Start the local realm service, then connect." : req.downloadHandler.text);
        return req.downloadHandler.text;
    }
    public void Connect(string name) => ConnectProfile(name, null);
    /// <summary>
    /// Ignored while busy or connected. Each await is followed by a generation and closing check,
    /// so a newer attempt or a disconnect makes this one stop.
    /// </summary>
    public async void ConnectProfile(string name, RealmProfile supplied) {
        if (busy || Connected) return; busy=true; closing=false; int attempt=++generation; Tell(Hosted?"Connecting to Saltrock Online...":"Connecting to the local Saltrock realm...");
        try { ResetSharedClock(); RealmProfile profile; if (Hosted) {
            OnlineAccount account = OnlineSession.Account;
            OnlineProfile remoteCharacter = await account.Enter();
            string remoteToken = await account.AccessToken();
            profile = new RealmProfile { id = remoteCharacter.id, name = remoteCharacter.name, token = remoteToken };
        } else {
            // The local path uses the supplied profile, else the stored one. Without a token it
            // asks the local service for one by name and stores the result.
            await RealmLocalService.Ensure(); if (!this || closing || attempt!=generation) return;
            profile=supplied; try { if (profile==null) profile=JsonUtility.FromJson<RealmProfile>(PlayerPrefs.GetString(ProfileKey,"")); } catch {}
            if (profile == null || string.IsNullOrEmpty(profile.token)) {
                string text=await Http("/local/profile",JsonUtility.ToJson(new RealmProfile{name=name}));
                profile=JsonUtility.FromJson<RealmProfile>(text);
                if (string.IsNullOrEmpty(profile.token)) throw new Exception("Choose a unique character name.");
                PlayerPrefs.SetString(ProfileKey,JsonUtility.ToJson(profile)); PlayerPrefs.Save();
            }
        }
            if (!this || closing || attempt!=generation) return;
            // The HTTP endpoint is turned into a websocket address by swapping the scheme.
            var client=new Colyseus.Client(Endpoint.Replace("https:","wss:").Replace("http:","ws:"));
            bool authoritative = SharedEntry;
            // Shared entry joins with protocol 4 and deltas on; otherwise protocol 1 without
            // deltas.
            RealmConnection connection = await RealmConnection.Join(client,
                authoritative,
                new Dictionary<string,object>
                {
                    ["protocol"] = SharedEntry ? 4 : 1,
                    ["token"] = profile.token,
                    ["delta"] = SharedEntry
                });
            // A join that finished after the attempt went stale leaves the room at once.
            if (!this || closing || attempt!=generation) { await connection.Leave(); return; }
            room = connection;
            // Offline position and vitals are captured before any snapshot can move the hero or
            // overwrite them.
            joined=true; placed=false; offlinePoint=controls.Hero.position;
            ExplorerController current=controls.world.player; offlineHp=current.Health; offlineMaxHp=current.MaxHealth; offlineMana=current.Mana;
            offlineLevel=current.Level;
            connection.OnMessage<string>("clock", ReceiveClock);
            connection.OnMessage<string>("world-event", _ => {});
            connection.OnMessage<string>("snapshot", Receive);
            connection.OnMessage<string>("snapshot-delta", ReceiveDelta);
            connection.OnMessage<string>("welcome", _=>{});
            // Each result feeds auto-attack pacing and any pending teleport; failures are shown to
            // the player.
            connection.OnMessage<string>("result",raw=>{ RealmResult result=JsonUtility.FromJson<RealmResult>(raw); autoPacing.Result(result.id,result.ok); OperatorTeleportResult(result); if(!result.ok)Tell(result.message); else Changed?.Invoke();});
            connection.OnMessage<string>("chat",raw=>{RealmChat message=JsonUtility.FromJson<RealmChat>(raw);Chat?.Invoke("["+message.channel+"] "+message.from+": "+message.text);});
            connection.OnMessage<string>("invitation",raw=>{RealmNotice notice=JsonUtility.FromJson<RealmNotice>(raw);Tell(notice.from+" sent a "+notice.kind+" invitation. Open Social · O.");});
            connection.OnMessage<string>("exchange-ended",raw=>Tell(JsonUtility.FromJson<RealmNotice>(raw).reason));
            connection.OnMessage<string>("duel-ended",_=>Tell("Duel finished. Check deliveries for any winnings."));
            connection.OnMessage<string>("guard-warning",raw=>Tell(JsonUtility.FromJson<RealmNotice>(raw).text));
            connection.OnMessage<string>("death",_=>Tell("You have fallen. Entering the temporary Helvegr mechanics test."));
            connection.OnMessage<string>("helvegr-action",raw=>{ if (trialView) trialView.Animate(JsonUtility.FromJson<RealmNotice>(raw).kind); });
            connection.OnMessage<string>("projectile",ProjectileEvent);
            connection.OnMessage<string>("combat",CombatEvent);connection.OnMessage<string>("cast",CastEvent);connection.OnMessage<string>("beam",BeamEvent);connection.OnMessage<string>("spell-impact",ImpactEvent);connection.OnMessage<string>("hammer",HammerEvent);connection.OnMessage<string>("travel",TravelEvent);
            connection.OnMessage<string>("teleport", ReceiveTeleport);
            // Ignored for old connections and under input authority. Shared entry applies a
            // network correction, and other modes teleport.
            connection.OnMessage<string>("correction",raw=>{ if (room != connection) return; RealmPosition p=JsonUtility.FromJson<RealmPosition>(raw); if(p!=null && controls && controls.Ready){ if (InputAuthority) return; if (SharedEntry) controls.CorrectNetworkPosition(new Vector3(p.x,p.y,p.z)); else MoveTo(p, false); } });
            // Only acts for the current connection. Disconnect clears room first, so its own Leave
            // returns here early and is not restored twice.
            connection.OnLeave += code => { if (room != connection) return; joined=false; room=null;
                controls.EndInputAuthority();
                RestoreOffline();
                if (this && !closing) {
                    Tell("Disconnected. Your saved realm character remains available to reconnect.");
                    if (Hosted) OnlineSession.ReturnToLogin("Connection lost. Sign in or reconnect to your saved Viking.");
                }
            };
            // Keep the already-rendered single-player scene warm, but remove it
            // from the authoritative simulation only after the server has
            // confirmed that a separate realm character exists. This prevents a
            // player who cancels or fails authentication from losing their
            // exploration position and unit state while merely reading the menu.
            SuspendLocal();
            // Room state changes and the explicit "sync" request both feed ReceiveState.
            connection.Observe(ReceiveState);
            await connection.Send("sync",null);
            Tell("Connected · "+profile.name+(Hosted?" · Saltrock Online":" · local persistent realm"));
        } catch (Exception error) { if (this && !closing) {
            if (Hosted) OnlineSession.ReturnToLogin(error is AccountFailure ? error.Message :
                "Saltrock could not complete the connection. Please try again.");
            else Tell(error is Colyseus.MatchMakeException ? error.Message : "Connection failed: " + error.Message);
        } } finally { if (this) { busy=false; Changed?.Invoke(); } }
    }
    /// <summary>
    /// Parses a full snapshot and hands it to ReceiveState.
    /// </summary>
    void Receive(string raw) => ReceiveState(RealmSnapshotReader.Read(raw));
    /// <summary>
    /// Applies a snapshot: it places the hero the first time, opens or closes the Helvegr view,
    /// syncs talents, environment, world and effects, copies vitals and handles death or revive.
    /// Changed is raised only when the revision or the in-city flag differs.
    /// </summary>
    void ReceiveState(RealmSnapshot state) {
        if (!Connected || state == null) return;
        bool changed = snapshot == null || snapshot.revision != state.revision || snapshot.self.inCity != state.self.inCity;
        snapshot = state; snapshotReceived = Time.unscaledTime;
        // The first snapshot after joining moves the hero to the server position.
        if (!placed) { MoveTo(state.self, false); placed=true; }
        if (state.helvegr != null && !trialView) { controls.hud.CloseAuxiliary(); trialView = new GameObject("Private Helvegr mechanics view").AddComponent<HelvegrMechanicsView>(); trialView.Initialize(this); }
        else if (state.helvegr == null && trialView) { Destroy(trialView.gameObject); trialView=null; }
        controls.hud.ReceiveRealmTalents(state.self); SyncEnvironment(); SyncWorld(); SyncPersistentEffects();
        // Speed, slow and warm flags become half-second timers, so they lapse unless the next
        // snapshot renews them.
        if (StudyCombat.Current && StudyCombat.Current.player) { StudyCombat.Current.player.health=state.self.hp; StudyCombat.Current.player.maxHealth=state.self.maxHp; StudyCombat.Current.player.speedUntil=state.self.speedBoost?Time.time+.5f:0f; StudyCombat.Current.player.slowUntil=state.self.slowed?Time.time+.5f:0f; StudyCombat.Current.player.warmUntil=state.self.warm?Time.time+.5f:0f; }
        controls.world.player.ApplyServerVitals(state.self.hp, state.self.mana, state.self.level, state.self.maxHp);
        // A revive moves the hero to the server position.
        if (state.self.hp <= 0 && !controls.dead) controls.Die(); else if (state.self.hp > 0 && controls.dead) MoveTo(state.self);
        if (InputAuthority) controls.ReceiveMovement(state.movement);
        if (changed) Changed?.Invoke();
    }
    /// <summary>
    /// Authority teleports first wait for a new movement epoch, so inputs from before the jump are
    /// not applied after it.
    /// </summary>
    void MoveTo(RealmPosition p, bool authorityTeleport = false) { if (p==null || !controls || !controls.Ready) return; if(authorityTeleport && InputAuthority) controls.WaitForMovementEpoch(); controls.Teleport(new Vector3(p.x,p.y,p.z)); controls.Hero.rotation=Quaternion.Euler(0,p.yaw,0); }
    /// <summary>
    /// Builds a command packet with a fresh id and the given key-value pairs. Auto-attacks are
    /// registered with pacing before the send, and a send failure reports that id as failed.
    /// </summary>
    public async void Command(string type, params (string,object)[] args) {
        if (!Connected) { Tell("Connect to the local realm first."); return; }
        Dictionary<string,object> packet = new() {["id"]=Guid.NewGuid().ToString("N"),["type"]=type};
        foreach ((string key, object value) in args) packet[key]=value;
        bool automatic = type == "attack" && packet.TryGetValue("ability", out object ability) && Equals(ability, "auto-attack");
        string commandId = (string)packet["id"];
        if (automatic) autoPacing.Submitted(commandId, AutoCooldown, Time.unscaledTime);
        try { await room.Send("command", packet); } catch {
            if (automatic) autoPacing.Result(commandId, false);
            if (this) Tell("The command was not sent. Reconnect before trying again.");
        }
    }
    /// <summary>
    /// A leading slash picks the channel from the first word, and the rest becomes the text.
    /// Unknown commands fall back to world. For example, "/p ready" sends "ready" to party.
    /// Whispers go to the current selection.
    /// </summary>
    public void SendChat(string raw) {
        string channel = "world", target = "";
        string text = raw.Trim();
        if (text.StartsWith("/")) {
            string[] parts = text.Split(new[] { ' ' }, 2);
            channel = parts[0].ToLowerInvariant() switch {
                "/p" => "party", "/r" => "raid", "/s" => "say", "/y" => "yell",
                "/z" => "zone", "/trade" => "trade", "/lfg" => "group-finder",
                "/w" => "whisper", _ => "world"
            };
            text = parts.Length > 1 ? parts[1] : "";
            if (channel == "whisper") {
                target = selected;
                if (string.IsNullOrEmpty(target)) { Tell("Select the whisper recipient in Social first."); return; }
            }
        }
        Command("chat", ("channel",channel),("text",text),("target",target));
    }
    /// <summary>
    /// Renews the account, then only runs while connected and placed. It refreshes the HUD, drives
    /// auto-attack and sends position updates.
    /// </summary>
    void Update() { TickOnlineAccount(); if (!Connected || !placed) return; SyncEnvironment(); StudyCombat combat=StudyCombat.Current; if (combat && Self!=null) { entities.TryGetValue(selected, out RealmEntity cast); combat.RefreshRealmHud(Self, cast, ServerNow); }
        // Auto-attack switches itself off as soon as its conditions fail, for example when the
        // target dies or the player mounts.
        if (realmAuto && !CanAutoAttack()) { realmAuto = false; autoPacing.Reset(); }
        // Auto-attack is checked every 0.4 seconds while not casting; pacing decides whether
        // another command is actually sent.
        if (Self.hp>0 && realmAuto && !string.IsNullOrEmpty(selected) && (!combat || combat.casting==null) && Time.unscaledTime>=autoSendAt) {
            autoSendAt=Time.unscaledTime+.4f;
            if (autoPacing.Ready(AutoCooldown, snapshot.now, Time.unscaledTime))
                Command("attack",("target",selected),("ability","auto-attack"));
        }
        // Without input authority, positions are sent every 0.1 seconds while alive, on foot, not
        // in Helvegr, not travelling and not rushing.
        if (!InputAuthority && !InHelvegr && string.IsNullOrEmpty(Self.vehicle) && Self.hp>0 && (Self.travel==null || Self.travel.end<=ServerNow) && (!combat || !combat.rushing) && Time.unscaledTime>=nextMove) {
            nextMove=Time.unscaledTime+.1f; Vector3 p=controls.Hero.position; SendMove(p,controls.Hero.eulerAngles.y); } }
    /// <summary>
    /// Send failures are swallowed; the next Update sends a fresh position.
    /// </summary>
    async void SendMove(Vector3 p, float yaw) { try { if (room!=null) await room.Send("move", new Dictionary<string,object>{["x"]=p.x,["y"]=p.y,["z"]=p.z,["yaw"]=yaw,["motion"]=controls.state,["pitch"]=controls.swimPitch}); } catch {} }
    /// <summary>
    /// closing and generation change first so any pending connect attempt stops. room is cleared
    /// before Leave so the OnLeave handler returns early.
    /// </summary>
    public async void Disconnect() {
        bool onlineSession = Hosted;
        closing=true; generation++; RealmConnection active=room; joined=false; room=null;
        controls.EndInputAuthority();
        RestoreOffline(); if (active!=null) try { await active.Leave(); } catch {}
        if (this) { busy=false; if (onlineSession) OnlineSession.ReturnToLogin("Disconnected. Your Viking is saved. You can reconnect or sign out."); else Tell("Returned to offline exploration."); }
    }
    /// <summary>
    /// Unconditionally restores the environment and tears down the realm view.
    /// </summary>
    void OnDestroy() { if (controls) controls.EndInputAuthority(); RestoreEnvironment(); closing=true; generation++; if (room != null) room.Leave(); CleanupWorld(); }
    /// <summary>
    /// A delta is merged only if it is based on the current stream sequence and advances it by
    /// exactly one. Otherwise, or on any error, a full sync is requested at most once per second.
    /// For example, holding 41 accepts base 41 to 42, but base 40 triggers a sync.
    /// </summary>
    async void ReceiveDelta(string raw) {
        if (!Connected) return;
        try {
            var header = JsonUtility.FromJson<DeltaHeader>(raw);
            if (header == null || snapshot == null || snapshot.streamSequence != header.baseSequence ||
                header.streamSequence != header.baseSequence + 1) {
                if (Time.unscaledTime >= resyncAt) {
                    resyncAt = Time.unscaledTime + 1;
                    if (room != null) await room.Send("sync", null);
                }
                return;
            }
            // The current snapshot is serialized, merged with the delta and parsed again as a full
            // snapshot.
            Receive(RealmDeltaMerge.Apply(JsonUtility.ToJson(snapshot), raw));
        } catch {
            if (Time.unscaledTime >= resyncAt) {
                resyncAt = Time.unscaledTime + 1;
                if (room != null) await room.Send("sync", null);
            }
        }
    }
    /// <summary>
    /// Boat input is sent only in a shared world, and send errors are dropped.
    /// </summary>
    public async void SendBoatInput(float throttle, float heading) {
        try {
            if (SharedWorld && room != null)
                await room.Send("boat-input", new Dictionary<string,object> {
                    ["throttle"]=throttle,["heading"]=heading
                });
        } catch {}
    }
    /// <summary>
    /// Forwards a player's travel state to that entity's peer component. The component is only
    /// added once the player is gliding, mounted or in a vehicle; after that every update is
    /// forwarded.
    /// </summary>
    public void UpdateTravelPeer(RealmPlayer state) {
        if (!entities.TryGetValue(state.id, out RealmEntity entity) || !entity) return;
        var peer = entity.GetComponent<RealmTravelPeer>();
        if (!peer) {
            if (!state.gliding && !state.mounted && string.IsNullOrEmpty(state.vehicle)) return;
            peer = entity.gameObject.AddComponent<RealmTravelPeer>();
            peer.Initialize(entity, controls);
        }
        peer.Receive(state);
    }
}
}
