/*
 * Runs a self-contained combat preview on top of the travel controls and HUD. Initialize waits for
 * a ready TravelControls, loads the ability and presentation catalogs, attaches a StudyUnit to the
 * hero, swaps in combat animator controllers and builds the HUD and a 20-slot action bar persisted
 * in PlayerPrefs. Each frame Update reads keys and the mouse, then drives casts through TryCast,
 * TryCastOn, ResolveCast and Apply under a global cooldown, a short input queue and the castToken,
 * motionToken and actionRevision counters, which make stale coroutines stop. Spawned visuals go
 * into liveEffects, and area fields are pulsed once a second by TickFields. While a realm
 * connection is active, casts are forwarded to it and the Realm* methods replay server-driven
 * poses, visuals and HUD values instead of resolving combat locally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.VFX;

namespace MeldeMex.LorbeVia.RegionV7.CombatV1
{
    /// <summary>
    /// Execution order 250 makes Unity run this component's Update and LateUpdate after scripts at
    /// the default order 0 in the same frame. Initialize must run as a coroutine before Ready turns
    /// true, and OnDestroy puts back every controller, speed and HUD change it made.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class StudyCombat : MonoBehaviour
    {
        /// <summary>
        /// Every action-bar PlayerPrefs key starts with this prefix. ActionBarKey and BarLockKey
        /// are built from it, and EnsureBarLayout also reads the key made from this prefix plus the
        /// current family name as a fallback.
        /// </summary>
        public const string BarPrefsPrefix = "RUNEWARD.ActionBar.v01.";
        /// <summary>
        /// Holds the lock flag as an int. 1 means locked, and 1 is also the default when the key is
        /// absent, so a fresh install starts with the bar locked.
        /// </summary>
        const string BarLockKey = BarPrefsPrefix + "Locked";
        /// <summary>
        /// Uses TalentBarKey, which is declared further down. C# constants resolve regardless of
        /// their order in the file, so the single saved talent-bar layout lives under the prefix
        /// plus that key.
        /// </summary>
        const string ActionBarKey = BarPrefsPrefix + TalentBarKey;
        /// <summary>
        /// Stays null until EnsureBarLayout loads or builds it. ReloadActionBar sets it back to
        /// null so the next refresh re-reads PlayerPrefs.
        /// </summary>
        ActionBarLayout barLayout;
        TMP_Text barLockLabel;
        Image barLockFace;
        RectTransform barGhost;
        /// <summary>
        /// A non-null barDragSource is the only signal that a drag is active (see BarDragging).
        /// barDragFamily records the family at drag start so the drag can be dropped if the family
        /// changes mid-drag.
        /// </summary>
        ActionBarDragHandle barDragSource;
        string barDragAbility, barDragFamily;
        /// <summary>
        /// Clicks on any frame up to and including this one are ignored by UseBarSlot. This stops
        /// the mouse release that ends a drag from also casting the slot's ability.
        /// </summary>
        int barSuppressClickFrame = -1;

        public bool CoastEnabled;
        public static StudyCombat Current;
        public TravelControls controls;
        public StudyCatalog catalog;
        public StudyUnit player, target;
        public bool Ready, autoAttack, practiceAttacks;
        /// <summary>
        /// Absolute Time.time values. globalUntil ends the global cooldown, and castStart and
        /// castEnd bound the current cast for the cast bar's fill and countdown.
        /// </summary>
        public float globalUntil, castStart, castEnd;
        public StudyAbility casting;
        public StudyUnit castTarget;
        /// <summary>
        /// Position where the cast began. Update cancels casts of 0.2 s or longer once the player
        /// moves more than 0.15 m away from it.
        /// </summary>
        Vector3 castOrigin;
        float autoAt, poseUntil;
        /// <summary>
        /// castToken rises with every new cast or cancel, so a ResolveCast coroutine holding an
        /// older token quits. actionRevision rises on resets and talent changes, so in-flight
        /// projectiles, heals, leaps and auto-attacks holding an older revision stop.
        /// </summary>
        int castToken, actionRevision;
        public bool rushing;
        /// <summary>
        /// These hold the controls' testInput flag and injected frame from before the first rush.
        /// ClearRealmPresentation writes them back after stopping coroutines that would otherwise
        /// have restored them in their finally blocks.
        /// </summary>
        bool rushInput;
        TravelControls.InputFrame rushFrame;
        LineRenderer selectionRing;
        Material selectionMaterial;
        public GameObject crabPrefab;
        public AnimationClip crabWalk, crabAttack;
        public GameObject[] effectPrefabs;
        public GameObject hammerPrefab, axePrefab;
        public Texture2D thrownAlbedo, thrownNormal;
        public Texture2D[] icons;
        public RuntimeAnimatorController classicCombatController, nordicCombatController;
        float oldRunSpeed, oldWalkSpeed;
        bool autoWinding;
        public RectTransform hudRoot;
        TMP_FontAsset font;
        TMP_Text targetLabel, castLabel, buildLabel;
        Image targetFill, castFill;
        RectTransform castBar, tip, combatTools;
        TMP_Text tipLabel;
        /// <summary>
        /// Length of the global cooldown in seconds. Every local cast sets globalUntil this far
        /// ahead, and the slot sweep shows GlobalRemaining divided by it.
        /// </summary>
        public const float GlobalDuration = 1f;
        /// <summary>
        /// A press is buffered by TryQueue only when the ability will be usable within this many
        /// seconds. Earlier presses get the normal refusal message instead.
        /// </summary>
        public const float QueueWindow = 0.25f;
        StudyAbility queuedAbility;
        StudyUnit queuedTarget;
        /// <summary>
        /// queuedExpires is when a buffered ability is dropped. rightClickTime and rightClickDrag
        /// measure a right-click so SampleCombatPointer can tell a quick click from a camera drag.
        /// </summary>
        float queuedExpires, rightClickTime, rightClickDrag;
        StudyUnit rightClickUnit;
        SpellMotionLibrary motionLibrary;
        /// <summary>
        /// Raised by PrepareAbilityMotion, ReleaseAbilityMotion and ResetAbilityMotion. A pending
        /// CompleteWindup compares against it and skips its second animation phase if any newer
        /// motion started.
        /// </summary>
        int motionToken;
        bool movingSpell;
        /// <summary>
        /// While Time.time is below this, TickUpperBody blends the MovingSpell animator layer
        /// toward full weight. Otherwise it blends the layer back to zero.
        /// </summary>
        float upperUntil;
        SpellCastCue castCue;
        StudyAbility groundAbility;
        /// <summary>
        /// Frame on which ground targeting started. TickGroundTarget ignores a left-click on that
        /// same frame so the click that picked the ability does not also confirm a landing.
        /// </summary>
        int groundPickFrame;
        Vector3 groundDestination;
        LineRenderer groundMarker;
        Material groundMaterial;
        public SpellPresentationCatalog presentations;
        public bool useOriginalEffects;
        /// <summary>
        /// Rage runs from 0 to 100. GainRage adds to it, TickTalentCombat drains it at 5 per second
        /// out of combat, and Hammerer abilities spend it. thunderSurgeUntil gates the 1.15
        /// attack-speed bonus.
        /// </summary>
        public float rage, thunderSurgeUntil;
        public WeaponKind equippedWeaponKind;
        int meleeTalentHits;
        bool sonOfOdinUsed, wasInTalentCombat;
        RectTransform nameplateLayer;

        /// <summary>
        /// Rolling diagnostic log of action-bar input. TraceBarInput keeps it at 40 entries or
        /// fewer.
        /// </summary>
        public readonly List<string> BarInputTrace = new List<string>();
        public bool BarLocked { get; private set; } = true;
        /// <summary>
        /// Every spawned visual is added here so ResetPractice, SyncTalents and OnDestroy can
        /// destroy it. TickFields removes entries that Unity has already destroyed.
        /// </summary>
        public readonly List<GameObject> liveEffects = new List<GameObject>();
        public readonly List<Field> fields = new List<Field>();
        public readonly List<StudyCrab> crabs = new List<StudyCrab>();
        readonly List<StudyUnit> practiceUnits = new List<StudyUnit>();
        readonly List<Vector3> coastalSites = new List<Vector3>();
        readonly List<bool> coastalSocial = new List<bool>();
        /// <summary>
        /// Maps an index in coastalSites to the crab spawned there. CoastLoop uses it to despawn
        /// distant crabs and to spawn crabs at sites that have none.
        /// </summary>
        readonly Dictionary<int, StudyCrab> coastalInstances = new Dictionary<int, StudyCrab>();
        public readonly List<StudyUnit> units = new List<StudyUnit>();
        /// <summary>
        /// Ability id mapped to the Time.time at which the ability is ready again. A missing entry
        /// counts as ready.
        /// </summary>
        public readonly Dictionary<string, float> cooldowns = new Dictionary<string, float>();
        public readonly List<string> events = new List<string>();
        public readonly List<string> errors = new List<string>();
        public string family = "Hammerer";
        public string message = "Tab: enemy · click: select · Shift + number: Thor skills";
        int escapeFrame = -1;
        public float mana = 100f;
        /// <summary>
        /// Original animator controllers and TwoHandSwordFit settings, captured in Initialize.
        /// OnDestroy restores them, and ResidentController reads them back.
        /// </summary>
        readonly Dictionary<Animator, RuntimeAnimatorController> oldControllers = new Dictionary<Animator, RuntimeAnimatorController>();
        readonly Dictionary<TwoHandSwordFit, (RuntimeAnimatorController, RuntimeAnimatorController, bool)> oldFits = new Dictionary<TwoHandSwordFit, (RuntimeAnimatorController, RuntimeAnimatorController, bool)>();
        readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// False only while a non-physical or Throw motion is playing. Update feeds it, through
        /// UsesWeaponGrip, into whether TwoHandSwordFit applies its grip.
        /// </summary>
        bool spellGrip = true;
        /// <summary>
        /// Caches presentation prefabs by spell id, including ids whose load returned nothing, so
        /// each path is loaded at most once.
        /// </summary>
        readonly Dictionary<string, GameObject> presentationPrefabs = new Dictionary<string, GameObject>();
        readonly HashSet<string> selectedTalents = new HashSet<string>();
        readonly Dictionary<string, TalentOption> selectedOptions = new Dictionary<string, TalentOption>();
        /// <summary>
        /// Catalog costs captured once in InitializeTalents, before SyncTalents starts overwriting
        /// StudyAbility.cost. AbilityCost reads these snapshots.
        /// </summary>
        readonly Dictionary<string, float> baseCosts = new Dictionary<string, float>();
        public int TalentLevel { get; private set; } = 1;

        public void TraceBarInput(string value)
        {
            // Drops the oldest entry once 40 are held, so the list keeps only the newest 40, each
            // prefixed with its frame number.
            if (BarInputTrace.Count >= 40) BarInputTrace.RemoveAt(0);
            BarInputTrace.Add(Time.frameCount + ": " + value);
        }

        public bool BarDragging => barDragSource != null;
        /// <summary>
        /// Returns a copy of the 20 stored ids, with "" for empty slots, or an empty array before
        /// any layout has been loaded.
        /// </summary>
        public string[] BarContents => barLayout?.slots.ToArray() ?? Array.Empty<string>();
        public RectTransform BarLockRect { get; private set; }
        public RectTransform BarSlotRect(int i) => i < 0 || i >= slots.Count ? null : (RectTransform)slots[i].button.transform;
        /// <summary>
        /// Returns null for indices outside 0 to 19, before a layout exists, or when the stored id
        /// is unknown or not learned. A saved but unlearned ability therefore stays in the layout
        /// and simply shows as empty.
        /// </summary>
        public StudyAbility BarAbility(int i) => barLayout == null || i < 0 || i >= 20 ? null : LearnedBarAbility(barLayout.slots[i]);

        const string TalentBarKey = "Talents";

        /// <summary>
        /// Returns null when the catalog has no ability with this id, which includes the "" used
        /// for empty slots.
        /// </summary>
        private StudyAbility FindBarAbility(string id) =>
            catalog.abilities.FirstOrDefault(a => a.id == id);

        private StudyAbility LearnedBarAbility(string id)
        {
            var a = FindBarAbility(id);
            return IsLearned(a) ? a : null;
        }

        /// <summary>
        /// Called from BuildHud after the 20 slots exist. Each slot button gets a drag handle that
        /// knows its index, the lock toggle is placed 187 px above the bottom centre of the HUD,
        /// and ActionBarInput is attached to feed drag input back into this class.
        /// </summary>
        void InitializeActionBar()
        {
            BarLocked = PlayerPrefs.GetInt(BarLockKey, 1) != 0;
            for (int i = 0; i < slots.Count; i++)
            {
                var drag = slots[i].button.gameObject.AddComponent<ActionBarDragHandle>();
                drag.combat = this; drag.slot = i;
            }
            // The button is created with empty text so that barLockLabel, added separately below,
            // can be rewritten by RefreshBarLock on every lock change.
            var lockButton = Button(hudRoot, "", Vector2.zero, new Vector2(152f,25f), () => SetBarLocked(!BarLocked));
            lockButton.name = "Lock action bars"; BarLockRect = (RectTransform)lockButton.transform;
            BarLockRect.anchorMax = BarLockRect.anchorMin = new Vector2(0.5f, 0f);
            BarLockRect.anchoredPosition = new Vector2(0f, 187f);
            barLockFace = lockButton.GetComponent<Image>();
            controls.hud.FrameCombatPanel(lockButton.transform, 152f, 25f);
            barLockLabel = Label(lockButton.transform, "", Vector2.zero, new Vector2(145f, 23f), 12);
            controls.hud.AddCombatBlock(BarLockRect);
            gameObject.AddComponent<ActionBarInput>().combat = this;
            RefreshBarLock();
        }

        /// <summary>
        /// Fills the bar with learned Viking abilities first, then learned Thor abilities, cut to
        /// 20 and padded with "". For example, 6 Viking and 9 Thor abilities give 15 ids followed
        /// by 5 empty slots.
        /// </summary>
        private ActionBarLayout DefaultBar() => new ActionBarLayout {
            family = TalentBarKey,
            slots = Viking.Select(a => a.id).Concat(Thor.Select(a => a.id)).Take(20).Concat(Enumerable.Repeat("", 20)).Take(20).ToArray()
        };

        private void EnsureBarLayout()
        {
            // Only a layout already tagged with the talent key counts as loaded. Any other state
            // discards the layout and any drag in progress, then reloads.
            if (barLayout != null && barLayout.family == TalentBarKey) return;
            CancelBarDrag(); barLayout = null;
            // Reads the talent-bar key first, and if that key is missing, the key built from the
            // prefix and the current family. Malformed JSON throws ArgumentException, which is
            // caught so the checks below can fall back to the default.
            try { barLayout = JsonUtility.FromJson<ActionBarLayout>(PlayerPrefs.GetString(ActionBarKey,
                PlayerPrefs.GetString(BarPrefsPrefix + family, ""))); }
            catch (ArgumentException) { }
            // A layout with the wrong version, no slot array or a slot count other than exactly 20
            // is replaced with DefaultBar, so every later index from 0 to 19 is valid.
            if (barLayout == null || barLayout.version != 1 || barLayout.slots == null || barLayout.slots.Length != 20)
                barLayout = DefaultBar();
            barLayout.family = TalentBarKey;
            // Clears ids the catalog no longer contains. This checks only that the id exists, not
            // that it is learned, and BarAbility hides unlearned entries.
            for (int i = 0; i < 20; i++)
                if (FindBarAbility(barLayout.slots[i]) == null) barLayout.slots[i] = "";
        }

        private void SaveBar()
        {
            // Writes the layout under the talent key and calls PlayerPrefs.Save so the arrangement
            // persists immediately.
            PlayerPrefs.SetString(ActionBarKey, JsonUtility.ToJson(barLayout)); PlayerPrefs.Save();
        }

        public void ReloadActionBar()
        {
            // Cancels any drag, then nulls the layout so RefreshSlots goes through EnsureBarLayout
            // and re-reads the stored layout and lock state.
            CancelBarDrag(); barLayout = null;
            BarLocked = PlayerPrefs.GetInt(BarLockKey, 1) != 0;
            RefreshSlots(); RefreshBarLock();
        }

        public void SetBarLocked(bool locked)
        {
            // Cancels the drag first so a half-finished drag cannot be dropped after the lock
            // state changes. The new state is saved as 1 or 0.
            CancelBarDrag(); BarLocked = locked;
            PlayerPrefs.SetInt(BarLockKey, locked ? 1 : 0); PlayerPrefs.Save();
            RefreshBarLock();
            Say(locked ? "Action bars locked" :
                "Bars unlocked · drag to rearrange · P opens spellbook · right-click a slot to clear");
        }
        private void RefreshBarLock()
        {
            if (barLockLabel) barLockLabel.text = BarLocked ? "Unlock action bars" : "Lock action bars";
            // The locked state uses the dark face colour and the unlocked state a warm tint, so
            // the mode is visible without reading the label.
            if (barLockFace) barLockFace.color = BarLocked ?
                new Color(0.09f, 0.11f, 0.13f, 0.97f) : new Color(0.27f, 0.2f, 0.09f, 0.98f);
        }

        public bool SwapBarSlots(int from, int to)
        {
            EnsureBarLayout();
            // EnsureBarLayout runs first so the slot array exists even when the lock check fails.
            // A locked bar or an out-of-range index returns false and changes nothing.
            if (BarLocked || from < 0 || from >= 20 || to < 0 || to >= 20) return false;
            (barLayout.slots[from], barLayout.slots[to]) = (barLayout.slots[to], barLayout.slots[from]);
            SaveBar(); RefreshSlots(); return true;
        }

        public bool AssignBarSlot(int to, string id)
        {
            EnsureBarLayout();
            // A null or empty id clears the slot. Any other id must name a learned ability, or
            // nothing changes.
            if (BarLocked || to < 0 || to >= 20 ||
                (!string.IsNullOrEmpty(id) && LearnedBarAbility(id) == null)) return false;
            barLayout.slots[to] = id ?? "";
            SaveBar(); RefreshSlots(); return true;
        }

        /// <summary>Pure mapping from the existing native-number scheme.</summary>
        public static int BarIndexForKey(int numberSlot, bool shifted)
        {
            // Number keys 0 to 11 map straight to slots 0 to 11. With shift, keys 0 to 7 map to
            // slots 12 to 19 and keys 8 to 11 map to nothing, for example shift with key 2 gives
            // slot 14.
            if (numberSlot < 0 || numberSlot >= 12) return -1;
            if (!shifted) return numberSlot;
            return numberSlot >= 8 ? -1 : 12 + numberSlot;
        }

        public bool UseBarSlot(int i)
        {
            // Refuses clicks during a drag and on the suppressed frames that follow one, so
            // finishing a drag never casts.
            if (BarDragging || Time.frameCount <= barSuppressClickFrame) return false;
            var a = BarAbility(i);
            if (a == null) { Say("Empty action slot · unlock the bar and drag a spell here"); return false; }
            // TryCast picks the target from the ability's target type, so a bar click casts
            // exactly as a key press would.
            return TryCast(a);
        }

        public void BindSpellbookDrag(UnityEngine.UI.Button button, StudyAbility ability)
        {
            var drag = button.gameObject.AddComponent<ActionBarDragHandle>();
            drag.combat = this;
            // Slot -1 marks a spellbook source. DropBarDrag then assigns abilityId into the
            // destination slot instead of swapping two slots.
            drag.slot = -1; drag.abilityId = ability.id;
            button.name = "Spellbook · " + ability.name;
        }

        public bool BeginBarDrag(ActionBarDragHandle source, PointerEventData data)
        {
            TraceBarInput("begin " + source.slot + " " + source.abilityId +
                " locked=" + BarLocked);
            // Only left-button drags count. Marking the event as not eligible for a click and
            // setting barSuppressClickFrame keep the press from also firing the button, even when
            // the bar is locked and the drag is refused.
            if (data.button != PointerEventData.InputButton.Left) return false;
            data.eligibleForClick = false;
            barSuppressClickFrame = Time.frameCount;
            if (BarLocked) { Say("Unlock action bars to rearrange skills"); return false; }
            // A bar source uses whatever its slot currently holds. A spellbook source must name a
            // learned ability, and an empty or unlearned source starts no drag.
            var ability = source.slot >= 0 ? BarAbility(source.slot) : LearnedBarAbility(source.abilityId);
            if (ability == null) return false;
            CancelBarDrag();
            barDragSource = source; barDragFamily = family; barDragAbility = ability.id;
            if (tip) tip.gameObject.SetActive(false);
            // The ghost gets its own Canvas with override sorting at order 1000 so it draws above
            // the HUD. Its images have raycastTarget off so the slot under the pointer, not the
            // ghost, receives the drop.
            barGhost = R(controls.hud.root, "Dragged skill", Vector2.one*0.5f, Vector2.zero, new Vector2(44,44));
            var ghostCanvas = barGhost.gameObject.AddComponent<Canvas>();
            ghostCanvas.overrideSorting = true; ghostCanvas.sortingOrder = 1000;
            var ghost = barGhost.gameObject.AddComponent<Image>();
            ghost.color = new Color(0.9f,0.72f,0.35f,0.9f); ghost.raycastTarget = false;
            var glyph = R(barGhost, "Skill", Vector2.one*0.5f, Vector2.zero, new Vector2(40,40));
            var img = glyph.gameObject.AddComponent<RawImage>();
            // icons is built in the same order as catalog.abilities, so the ability's catalog
            // index selects its texture.
            img.texture = icons[Array.IndexOf(catalog.abilities, ability)];
            img.color = new Color(1,1,1,0.9f); img.raycastTarget = false;
            MoveBarDrag(data);
            return true;
        }

        public void MoveBarDrag(PointerEventData data)
        {
            if (!barGhost) return;
            // Converts the pointer's screen position into the ghost parent's local space, using
            // the press event camera, so the ghost follows the cursor.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)barGhost.parent, data.position, data.pressEventCamera, out var point))
                barGhost.localPosition = point;
        }

        public bool DropBarDrag(int destination, PointerEventData data)
        {
            TraceBarInput("drop " + destination + " active=" + BarDragging);
            // Ignores drops from other drag operations (pointerDrag must be this source), drops
            // made after the family changed, and drops on a locked bar.
            if (!BarDragging || data.pointerDrag != barDragSource.gameObject ||
                barDragFamily != family || BarLocked) return false;
            bool changed = barDragSource.slot >= 0
                ? SwapBarSlots(barDragSource.slot, destination)
                : AssignBarSlot(destination, barDragAbility);
            // The drag is cleared whether or not the swap or assign succeeded, so a rejected drop
            // never leaves the ghost on screen.
            CancelBarDrag();
            return changed;
        }

        public void CancelBarDrag()
        {
            // If a drag was active, clicks are also suppressed on the following frame, because the
            // release that ends the drag can reach the button one frame later.
            if (BarDragging) barSuppressClickFrame = Time.frameCount + 1;
            barDragSource = null; barDragAbility = barDragFamily = null;
            // The ghost is hidden before Destroy because Destroy only takes effect at the end of
            // the frame.
            if (barGhost) { barGhost.gameObject.SetActive(false); Destroy(barGhost.gameObject); barGhost = null; }
        }

        public void TickBarInput()
        {
            if (!BarDragging) return;
            // Recording escapeFrame makes EscapeConsumed true for this frame, so Update does not
            // also clear the target and cancel the cast on the same Escape press.
            if (Input.GetKeyDown(KeyCode.Escape)) { escapeFrame = Time.frameCount; CancelBarDrag(); return; }
            // Drops the drag if its source was disabled, the family changed, or the player died.
            if (!barDragSource.isActiveAndEnabled || barDragFamily != family ||
                !player.Alive || controls.dead) CancelBarDrag();
        }

        void DisposeActionBar()
        {
            CancelBarDrag();
            // Removes only the drag handles added by InitializeActionBar. The buttons belong to
            // the HUD and are left in place.
            foreach (var s in slots) if (s.button)
            {
                var drag = s.button.GetComponent<ActionBarDragHandle>();
                if (drag) Destroy(drag);
            }
        }


        /// <summary>
        /// A unit counts when the distance to its centre is under r plus its own radius. For
        /// example, a crab of radius 0.85 is caught by r = 7 up to 7.85 m away. With friends true
        /// the result includes the player.
        /// </summary>
        IEnumerable<StudyUnit> Near(Vector3 p,float r,bool friends)=>units.Where(u=>u && u.Alive && u.friendly==friends && Vector3.Distance(u.transform.position,p)<r+u.radius);

        /// <summary>
        /// Scales the base amount by the player's DamageScale and the talent damage scale before
        /// StudyUnit.Hit. Shock and melee side effects (rage, hit counting) run only when the hit
        /// actually dealt damage.
        /// </summary>
        float Strike(StudyUnit t,float amount,bool shock,bool melee=false)
        {
            if(!t||!t.Alive)return 0;
            float applied=amount*player.DamageScale*TalentDamageScale;
            float dealt=t.Hit(applied,player,shock);
            if(dealt>0){if(shock)ApplyTalentShock(t);if(melee){GainRage();RegisterMeleeHit(t);}}
            return dealt;
        }

        void Apply(StudyAbility a,StudyUnit t)
        {
            // Dispatches on ability id. An id with no case does nothing, and cost and cooldown
            // have already been paid in ResolveCast.
            switch(a.id)
            {
                case "strike":
                    // jump is read before the hit because a shock applied by this Strike must not
                    // count. Only a target already carrying shock chains lightning to 2 more
                    // enemies.
                    bool jump=HasTalent("thunder-strike")&&t.shock>0; Strike(t,25,HasTalent("thunder-strike"),true);
                    if(jump)JumpShock(t,2);
                    SpellFx(a.id,t.Aim,.8f,1,null,0);
                    break;
                case "sling-stone":StartCoroutine(Projectile(t,10,4,false,a.id));break;
                case "hearth-rune":AddField(a.id,player.transform.position,5,20,5);break;
                // With thunder-surge, Second Wind also resets Mjolnir Leap's cooldown and opens a
                // 6 s window in which TalentAttackSpeed multiplies by 1.15.
                case "second-wind":if(HasTalent("thunder-surge")){cooldowns["mjolnir-leap"]=0;thunderSurgeUntil=Time.time+6;}StartCoroutine(HealOverTime(player));SpellFx(a.id,player.transform.position,6,1,player.transform,2);break;
                case "guard":CastTalentGuard();break;
                case "axe-throw":StartCoroutine(HasTalent("bouncing-bolt")?BouncingAxe(t):Projectile(t,22,0,false,a.id));break;
                // Buffs every friendly unit, the player included, inside the talent-scaled radius
                // of 12.
                case "war-cry":foreach(var u in Near(player.transform.position,BuffRadius(12),true))u.warCryUntil=Time.time+10;SpellFx(a.id,player.transform.position,1.5f,1,player.transform,5);break;
                case "seidr-spark":StartCoroutine(Projectile(t,30,1,true,a.id));break;
                // Sets brace and immune to the same end time, so Push and any other immunity
                // checks are skipped for 4 s.
                case "brace":player.braceUntil=player.immuneUntil=Time.time+4;SpellFx(a.id,player.transform.position,4,1,player.transform,3);break;
                // Clears any slow at once, grants 5 s of speed and 2 s of slow immunity.
                // storm-legs also gives nearby allies 5 s of dodge.
                case "sea-legs":player.slowUntil=0;player.speedUntil=Time.time+5;player.slowImmuneUntil=Time.time+2;if(HasTalent("storm-legs"))foreach(var u in Near(player.transform.position,BuffRadius(8),true))u.dodgeUntil=Time.time+5;SpellFx(a.id,player.transform.position,5,1,player.transform,4);break;
                case "ward-of-the-ancestors":CastTalentWard(t);break;
                case "mjolnir-leap":StartCoroutine(Rush(t,true));break;
                case "hammer-toss":StartCoroutine(HammerToss(t));break;
                // Clears the player's slow, then hits every enemy within 7 m for 18 with shock and
                // pushes it 3 m outward.
                case "thunderclap":player.slowUntil=0;foreach(var u in Near(player.transform.position,7,false)){Strike(u,18,true);Push(u,3);}SpellFx(a.id,player.transform.position,.9f,1,null,6);break;
                // Hits enemies within 18 m and within 17° of the player's facing, a narrow cone.
                // Enemies that were shocked before the hit become electrified for 6 s, which
                // doubles Giant Breaker's damage.
                case "earthshaker":foreach(var u in Near(player.transform.position,18,false))if(Vector3.Angle(player.transform.forward,u.transform.position-player.transform.position)<17){bool shocked=u.shock>0;Strike(u,36,true,true);if(shocked)u.electrifiedUntil=Time.time+6;}StartCoroutine(EarthshakerVisual());break;
                // Deals 84 to an electrified target and 42 otherwise.
                case "giant-breaker":Strike(t,Time.time<t.electrifiedUntil?84:42,true,true);SpellFx(a.id,t.Aim,.9f,1,null,1);break;
                case "thor-s-stride":StartCoroutine(Rush(t,false));break;
                case "megingjord":player.beltUntil=player.immuneUntil=Time.time+10;SpellFx(a.id,player.transform.position,10,1,player.transform,3);break;
                // Each enemy within 11 m takes 65 and is electrified for 4 s. A lingering 11 m
                // field then keeps pulsing 15 damage each second (see TickFields).
                case "ragnarok-swing":foreach(var u in Near(player.transform.position,11,false)){Strike(u,65,true,true);u.electrifiedUntil=Time.time+4;}AddField(a.id,player.transform.position,11,4,6);break;
                case "thunderhead":AddField(a.id,t.transform.position,7,10,8);break;
                case "tailwind":
                    // Combines friendlies within the talent-scaled radius of 25 with enemies
                    // within 12 m, and keeps those inside a 50° half-angle ahead of the player,
                    // plus the player regardless of angle. Friendlies gain speed and enemies are
                    // pushed 4 m.
                    foreach(var u in Near(player.transform.position,BuffRadius(25),true).Concat(Near(player.transform.position,12,false)))
                        if(Vector3.Angle(player.transform.forward,u.transform.position-player.transform.position)<50||u==player)
                        {if(u.friendly)u.speedUntil=Time.time+5;else Push(u,4);}
                    SpellFx(a.id,player.transform.position,2,1,null,4);break;
                // Placed 2 m in front of the player with 3 charges. AbsorbSpell spends a charge
                // each time it cancels a hostile spell against a friendly unit standing inside.
                case "grounding-rod":AddField(a.id,player.transform.position+player.transform.forward*2,8,15,5).charges=3;break;
                case "chain-lightning":StartCoroutine(Chain(t));break;
                case "eye-of-the-storm":AddField(a.id,t.transform.position,8,6,8);break;
                case "lightning-tether":
                    // Picks the friendly unit nearest the target, other than the target itself,
                    // within the talent-scaled radius of 20. With no such unit nothing is linked.
                    var coTethered=Near(t.transform.position,BuffRadius(20),true).Where(u=>u!=t).OrderBy(u=>Vector3.Distance(t.transform.position,u.transform.position)).FirstOrDefault();
                    if(!coTethered)break;t.tether=coTethered;coTethered.tether=t;t.tetherUntil=coTethered.tetherUntil=Time.time+8;StartCoroutine(Tether(t,coTethered));break;
                case "storm-of-asgard":AddField(a.id,t.transform.position,10,10,8);break;
                // Also copies the overcharge talent and the 15-row Stormcaller flag onto each
                // blessed unit, so their charged effects use the build that cast the blessing.
                case "thor-s-blessing":foreach(var u in Near(player.transform.position,BuffRadius(30),true)){u.blessingUntil=Time.time+12;u.overcharged=HasTalent("overcharge");u.chargedShocks=StormcallerRows>=15;}BlessingVisual();break;
            }
        }
        IEnumerator HealOverTime(StudyUnit u)
        {
            int revision=actionRevision;
            // Six 1-second ticks of 2.5% max health each, 15% in total. The heal stops on a reset,
            // on death, or as soon as the unit enters combat.
            for(int i=0;i<6;i++){yield return new WaitForSeconds(1);if(revision!=actionRevision||!u.Alive||u.InCombat)yield break;u.Heal(u.maxHealth*.025f);}
        }
        IEnumerator Projectile(StudyUnit t,float damage,int effect,bool shock,string spell)
        {
            // Every projectile except seidr-spark leaves from the right hand. Capturing the
            // revision lets ResetPractice or SyncTalents stop the flight.
            int revision=actionRevision;Vector3 start=SpellReleasePoint(spell!="seidr-spark");
            // effect 0 throws an axe model, effect 4 a sling stone, and any other value plays the
            // spell's presentation with that legacy effect index.
            GameObject fx=effect==0?ThrownWeapon(axePrefab,start):effect==4?SlingStone(start):SpellFx(spell,start,2,1,null,effect);
            // The projectile chases the target's current Aim each frame. Travel time is fixed at
            // launch from the starting distance, and the flight ends early if the target dies or
            // is destroyed.
            float age=0,travel=ProjectileTravelSeconds(start,t.Aim);while(t&&t.Alive&&age<travel){if(revision!=actionRevision)yield break;age+=Time.deltaTime;if(fx)fx.transform.position=Vector3.Lerp(start,t.Aim,Mathf.Clamp01(age/travel));yield return null;}
            if(revision!=actionRevision)yield break;
            // Line of sight is checked again on arrival, so a target that moved behind cover takes
            // no hit. Seidr Spark strips the shield and Axe Throw slows for 3 s before damage is
            // dealt.
            if(t&&t.Alive&&Visible(player,t)){if(spell=="seidr-spark")t.shield=0;if(spell=="axe-throw")t.slowUntil=Time.time+3;float gated=Strike(t,damage,shock);
                if(gated>0&&(spell=="axe-throw"||spell=="sling-stone"))GainRage();
                // With thunder-spark, the friendly unit nearest the struck target gets a 4 s
                // shield worth half the damage dealt, shown by a connecting arc.
                if(spell=="seidr-spark"&&HasTalent("thunder-spark")){var second=Near(t.transform.position,BuffRadius(20),true).OrderBy(u=>Vector3.Distance(u.transform.position,t.transform.position)).FirstOrDefault();if(second){Line(t.Aim,second.Aim,.3f,.1f);second.Shield(gated*.5f,4);SpellFx("ward-of-the-ancestors",second.Aim,4,1,second.transform,-1);}}
                SpellFx(spell,t.Aim,.45f,.5f,null,shock?1:0);}
            if(fx)Destroy(fx);
        }
        IEnumerator HammerToss(StudyUnit t)
        {
            int revision=actionRevision;
            // The outbound end point is the target's Aim at launch. The return leg heads for the
            // player's current Aim, so the hammer comes back to wherever the player has moved.
            Vector3 end=t.Aim,origin=SpellReleasePoint(true);
            GameObject fx=ThrownWeapon(hammerPrefab,origin);var hit=new HashSet<StudyUnit>();
            for(int leg=0;leg<2;leg++)
            {
                // The hit set is cleared per leg, so one enemy can be struck once going out and
                // once coming back, for 19 damage each time.
                float age=0;hit.Clear();
                while(age<.45f)
                {
                    if(revision!=actionRevision)yield break;
                    age+=Time.deltaTime;Vector3 p=Vector3.Lerp(leg==0?origin:end,leg==0?end:player.Aim,age/.45f);
                    if(fx){fx.transform.position=p;fx.transform.Rotate(0,0,720*Time.deltaTime);}
                    // Any enemy within 2 m of the hammer counts. Enemies already shocked when hit
                    // are electrified for 6 s before the new hit lands.
                    foreach(var u in Near(p,2,false))if(hit.Add(u)){if(u.shock>0)u.electrifiedUntil=Time.time+6;Strike(u,19,true);SpellFx("hammer-toss",u.Aim,.5f);}
                    yield return null;
                }
            }
            if(fx)Destroy(fx);
        }
        GameObject ThrownWeapon(GameObject prefab,Vector3 origin)
        {
            // Without a prefab, legacy effect 5 stands in, scaled to 0.25 and lasting 2 s.
            if(!prefab)return Fx(5,origin,2,.25f);
            var weapon=Instantiate(prefab,origin,Quaternion.identity);weapon.name="Viking thrown weapon";weapon.transform.localScale*=.7f;
            // Children move to layer 29, the layer every physics query here masks with 1<<29, and
            // their colliders are disabled so the flying weapon never blocks ground, sight or
            // landing checks.
            foreach(var t in weapon.GetComponentsInChildren<Transform>(true))t.gameObject.layer=29;
            foreach(var c in weapon.GetComponentsInChildren<Collider>(true))c.enabled=false;
            // A runtime lit material carries the thrown-weapon textures with a faint emission. It
            // is destroyed after 2 s, together with the weapon.
            var m=new Material(Shader.Find("Universal Render Pipeline/Lit"));m.SetTexture("_BaseMap",thrownAlbedo);m.SetTexture("_BumpMap",thrownNormal);m.EnableKeyword("_NORMALMAP");m.SetColor("_BaseColor",Color.white);m.SetFloat("_Metallic",0.3f);m.SetFloat("_Smoothness",0.35f);m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",new Color(0.025f,0.11f,0.18f));foreach(var r in weapon.GetComponentsInChildren<Renderer>(true))r.sharedMaterial=m;Destroy(m,2);
            var trail=weapon.AddComponent<TrailRenderer>();trail.time=.18f;trail.startWidth=.1f;trail.endWidth=0;
            var unlit=new Material(Shader.Find("Universal Render Pipeline/Unlit"));unlit.color=new Color(0.3f,0.7f,1);trail.sharedMaterial=unlit;Destroy(unlit,2);
            // Every thrown weapon is destroyed after 2 s, even if its coroutine stops early.
            liveEffects.Add(weapon);Destroy(weapon,2);return weapon;
        }
        GameObject SlingStone(Vector3 origin)
        {
            // A 0.18-scale sphere with its collider disabled, so it never blocks the casts that
            // use layer 29.
            var stone=GameObject.CreatePrimitive(PrimitiveType.Sphere);stone.name="Sling stone";stone.layer=29;stone.transform.position=origin;stone.transform.localScale=Vector3.one*0.18f;stone.GetComponent<Collider>().enabled=false;
            var m=new Material(Shader.Find("Universal Render Pipeline/Lit"));m.color=new Color(0.42f,0.43f,0.46f);stone.GetComponent<Renderer>().sharedMaterial=m;
            liveEffects.Add(stone);Destroy(stone,2);Destroy(m,2);return stone;
        }
        IEnumerator Chain(StudyUnit first)
        {
            // Takes up to 5 enemies within 15 m of the first target, nearest first, so the first
            // target itself leads the list at distance 0.
            var targets=Near(first.transform.position,15,false).OrderBy(u=>Vector3.Distance(first.transform.position,u.transform.position)).Take(5).ToArray();
            Vector3 from=player.Aim;
            foreach(var u in targets)
            {
                // Units out of the player's sight are skipped without breaking the chain, and the
                // next arc starts from the last unit hit.
                if(!Visible(player,u))continue;
                Line(from,u.Aim,0.22f,0.1f);
                SpellFx("chain-lightning",u.Aim,.55f,1,null,1);
                Strike(u,32,true);from=u.Aim;yield return new WaitForSeconds(.12f);
            }
            // After the chain, the two friendly units nearest the first target within 20 m become
            // charged for 10 s.
            foreach(var u in Near(first.transform.position,20,true).OrderBy(u=>Vector3.Distance(first.transform.position,u.transform.position)).Take(2))
                GrantCharged(u,10);
        }
        IEnumerator Tether(StudyUnit a,StudyUnit b){
            SpellFx("lightning-tether",a.Aim,8,1,a.transform,-1);
            SpellFx("lightning-tether",b.Aim,8,1,b.transform,-1);
            // Redraws a fresh 0.15 s arc every 0.12 s, so consecutive arcs overlap until either
            // unit dies or the tether time ends.
            while(a&&b&&a.Alive&&b.Alive&&Time.time<a.tetherUntil){Line(a.Aim,b.Aim,.15f,.035f,true);yield return new WaitForSeconds(.12f);}
        }

        /// <summary>Lets a Grounding Rod around a friendly unit absorb a hostile spell, consuming one charge.</summary>
        public bool AbsorbSpell(StudyUnit u)
        {
            if(!u.friendly)return false;
            // Only a live rod with charges whose radius covers the friendly unit's position can
            // absorb the spell.
            var rod=fields.FirstOrDefault(f=>f.id=="grounding-rod"&&f.charges>0&&Time.time<f.until
                &&Vector3.Distance(f.center,u.transform.position)<f.radius);
            if(rod==null)return false;rod.charges--;
            if(rod.visual)rod.visual.GetComponent<SpellVisualMotion>()?.SetCharges(rod.charges);
            // Spending the last charge sets until to now, so TickFields removes the rod and its
            // visual on a following frame.
            if(rod.charges==0)rod.until=Time.time;return true;
        }

        bool Ground(Vector3 from,out Vector3 point)
        {
            // Casts 65 m straight down from 30 m above the point on layer 29, ignores triggers and
            // any unit's own colliders, and sorts the hits so the nearest surface decides.
            var ground=Physics.RaycastAll(from+Vector3.up*30,Vector3.down,65,1<<29,QueryTriggerInteraction.Ignore)
                .Where(h=>!h.collider.GetComponentInParent<StudyUnit>()).OrderBy(h=>h.distance).ToArray();
            // Accepts only surfaces whose normal has y above 0.7, slopes under about 45°, and
            // which lie no more than 0.5 below the water level. The point is lifted 0.03. On
            // failure point is left as the input.
            if(ground.Length>0&&ground[0].normal.y>0.7f&&ground[0].point.y>controls.waterLevel-.5f){point=ground[0].point+Vector3.up*.03f;return true;}
            point=from;return false;
        }
        bool Landing(StudyUnit t,out Vector3 dest)
        {
            // Aims for a spot on the side of the target facing the player, the target's radius
            // plus 1.4 m out from its centre.
            dest=t.transform.position+(player.transform.position-t.transform.position).normalized*(t.radius+1.4f);
            if(!Ground(dest,out dest))return false;
            var from=player.transform.position;
            // Samples the path about once per metre, so a 10 m rush checks 10 points. Each must be
            // on ground, rise or fall no more than 1.2 m from the previous one, and leave a 0.28 m
            // capsule free of non-unit colliders.
            int steps=Mathf.CeilToInt(Vector3.Distance(from,dest));
            float last=from.y;
            for(int i=1;i<=steps;i++)
            {
                var p=Vector3.Lerp(from,dest,i/(float)steps);
                if(!Ground(p,out p)||Mathf.Abs(p.y-last)>1.2f)return false;
                last=p.y;
                if(Physics.OverlapCapsule(p+Vector3.up*.45f,p+Vector3.up*1.5f,0.28f,1<<29,QueryTriggerInteraction.Ignore)
                    .Any(c=>!c.GetComponentInParent<StudyUnit>()))return false;
            }
            return true;
        }

        IEnumerator Rush(StudyUnit t,bool leap)
        {
            Vector3 dest;if(!Landing(t,out dest))yield break;
            yield return RushTo(dest,leap);
        }

        IEnumerator RushTo(Vector3 end,bool leap)
        {
            // Holding the revision lets a reset end the rush mid-flight. previousInput and
            // previousFrame are restored in finally.
            int revision=actionRevision;
            Vector3 start=player.transform.position;float age=0;bool descending=false;
            if(leap)HoldLeapWeapon();
            var body=player.GetComponent<CharacterController>();
            bool previousInput=controls.testInput;var previousFrame=controls.injected;
            // Only the first of overlapping rushes records the input state, so a nested rush does
            // not save the already-overridden values.
            if(!rushing){rushInput=previousInput;rushFrame=previousFrame;}
            rushing=true;
            if(!leap)SpellFx("thor-s-stride",player.transform.position+Vector3.up*.1f,2,1,player.transform,-1);
            // testInput with an empty injected frame takes player input away, so the character
            // controller moves only by the Move calls below.
            controls.testInput=true;controls.injected=default(TravelControls.InputFrame);
            try{
            while(age<.45f)
            {
                if(revision!=actionRevision||!player.Alive)yield break;
                age+=Time.deltaTime;float u=Mathf.Clamp01(age/.45f);
                // The leap starts lowering the weapon after 65% of its 0.45 s, over whatever time
                // remains but at least 0.03 s.
                if(leap&&!descending&&u>.65f){descending=true;LowerLeapWeapon((.45f-age)>0.03f?.45f-age:0.03f);}
                // Linear travel, plus a sine arc up to 2 m high when leaping. Thor's Stride stays
                // flat and shocks each enemy within 2 m on every frame.
                Vector3 point=Vector3.Lerp(start,end,u)+Vector3.up*(leap?Mathf.Sin(u*Mathf.PI)*2:0);
                body.Move(point-player.transform.position);
                if(!leap)foreach(var near in Near(player.transform.position,2,false))ApplyTalentShock(near);
                yield return null;
            }
            // A final Move snaps to the exact end point, because the last frame's progress may
            // stop just short of 1.
            body.Move(end-player.transform.position);
            // The landing position is re-read after the move. Enemies within 6 m take 28 melee
            // damage, and 10 or more Hammerer rows add an extra shock.
            if(leap){end=player.transform.position;LandLeapWeapon();foreach(var hitUnit in Near(end,6,false)){Strike(hitUnit,28,true,true);if(HammererRows>=10)ApplyTalentShock(hitUnit);}SpellFx("mjolnir-leap",end,1.5f,1,null,6);}
            }finally{rushing=false;controls.testInput=previousInput;controls.injected=previousFrame;}
        }

        void Push(StudyUnit u,float distance)
        {
            // Immune units are not moved. The push direction runs away from the player.
            if(Time.time<u.immuneUntil)return;var away=(u.transform.position-player.transform.position).normalized;var to=u.transform.position+away*distance;
            // The unit moves only when the destination has ground and the line from its Aim to a
            // point 0.7 m above the destination crosses no layer-29 collider. The move sets the
            // position directly.
            if(Ground(to,out to)&&!Physics.Linecast(u.Aim,to+Vector3.up*.7f,1<<29,QueryTriggerInteraction.Ignore))u.transform.position=to;
        }

        public GameObject Fx(int index,Vector3 p,float lifetime,float scale)
        {
            // A null array, an index past its end or an empty entry yields null, and callers test
            // for that.
            if(effectPrefabs==null||index>=effectPrefabs.Length||!effectPrefabs[index])return null;
            var f=Instantiate(effectPrefabs[index],p,player?player.transform.rotation:Quaternion.identity);
            f.name="Ability effect · "+effectPrefabs[index].name;f.transform.localScale*=scale;
            // Copies are neutralised: their colliders, audio and scripts are turned off, lights
            // lose shadows and are capped at intensity 2, and particles are capped at 350 before
            // play.
            foreach(var t in f.GetComponentsInChildren<Transform>(true))t.gameObject.layer=29;
            foreach(var c in f.GetComponentsInChildren<Collider>(true))c.enabled=false;
            foreach(var source in f.GetComponentsInChildren<AudioSource>(true))source.enabled=false;
            foreach(var behaviour in f.GetComponentsInChildren<MonoBehaviour>(true))behaviour.enabled=false;
            foreach(var l in f.GetComponentsInChildren<Light>(true)){l.shadows=LightShadows.None;l.intensity=Mathf.Min(2,l.intensity);}
            foreach(var ps in f.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main=ps.main;
                main.maxParticles=Mathf.Min(350,main.maxParticles);
                ps.Play();
            }
            liveEffects.Add(f);Destroy(f,lifetime);return f;
        }

        /// <summary>Owned animating arc between two points.</summary>
        void Line(Vector3 a,Vector3 b,float duration,float width=.1f,bool tether=false)
        {
            // Builds 33 points between a and b with a SoftSpellLink that presumably fades it over
            // duration. The GameObject is destroyed after duration regardless.
            var line=new GameObject(tether?"Ally lightning tether":"Chain lightning arc");
            line.layer=29;var l=line.AddComponent<LineRenderer>();
            l.positionCount=33;l.useWorldSpace=true;l.widthMultiplier=width;l.numCapVertices=6;l.numCornerVertices=5;
            l.widthCurve=new AnimationCurve(new Keyframe(0,.2f),new Keyframe(.15f,1),new Keyframe(.75f,.7f),new Keyframe(1,.12f));
            var soft=line.AddComponent<SoftSpellLink>();soft.line=l;soft.lifetime=duration;
            soft.texture=SpellSoftSurface.Texture(false);
            soft.material=SpellSoftSurface.Material(soft.texture);
            soft.tint = tether ? new Color(.5f,.78f,1,.7f) : new Color(.3f,.65f,1,.9f);
            l.sharedMaterial=soft.material;
            // side is horizontal and perpendicular to the line. The offset mixes two sine waves
            // scaled by sin(u·π), so it is zero at both ends and the arc always meets a and b.
            Vector3 d=b-a,side=Vector3.Cross((d.normalized),Vector3.up).normalized;
            for(int i=0;i<33;i++){float u=i/32f;
                // Tethers wobble at 0.045 and chain arcs at 0.12. Adding Time.time makes each new
                // arc differ from the one before.
                Vector3 offset=(side*Mathf.Sin(u*18+Time.time*3)+Vector3.up*Mathf.Sin(u*31+Time.time*4))*(tether?.045f:.12f)*Mathf.Sin(u*Mathf.PI);
                l.SetPosition(i,Vector3.Lerp(a,b,u)+offset);}
            liveEffects.Add(line);Destroy(line,duration);
        }

        public int CoastalSites => coastalSites.Count;

        public void EnableCoast()
        {
            // Runs once. Later calls return at once, so sites are never generated twice.
            if(CoastEnabled)return;
            CoastEnabled=true;
            // Ten fixed map points forming one open coastline polyline. Spawn sites are laid along
            // its nine segments.
            var coast=new[]{new Vector2(-1400,-120),new Vector2(-1620,-500),new Vector2(-1450,-1040),new Vector2(-1150,-1520),new Vector2(-480,-1640),
                new Vector2(80,-1540),new Vector2(640,-1420),new Vector2(1080,-1150),new Vector2(1340,-750),new Vector2(1410,-300)};
            int site=0;
            for(int i=0;i<coast.Length-1;i++)
            {
                Vector2 a=coast[i],b=coast[i+1];
                // One site per 120 units of segment length, rounded up. A 400-unit segment gives 4
                // candidates, at 0.35/4, 1.35/4 and so on along it.
                int steps=Mathf.CeilToInt(Vector2.Distance(a,b)/120);
                for(int s=0;s<steps;s++)
                {
                    var p=Vector2.Lerp(a,b,(s+.35f)/steps);
                    // Moves each candidate 12 units toward the map origin before testing roads and
                    // cities.
                    p+=(-p).normalized*12;
                    if(RegionLayout.Road(p.x,p.y)<20||RegionLayout.City(p.x,p.y))continue;
                    // site is incremented only for accepted spots. Every third accepted spot,
                    // starting with the first, gets a group of 3 crabs marked social, and the
                    // others get one.
                    int group=site++%3==0?3:1;
                    for(int k=0;k<group;k++)
                    {
                        // Crab k of a group is offset by k·4 units in a direction derived from the
                        // site number, so k = 0 sits on the spot itself.
                        var q=p+new Vector2(Mathf.Sin(site*7+k*2.7f),Mathf.Cos(site*5+k*2.7f))*k*4;
                        float h=RegionLayout.Height(q.x,q.y);
                        // Keeps only sites whose terrain height lies between -0.4 and 12, stored
                        // 0.05 above the surface.
                        if(h>-.4f&&h<12){coastalSites.Add(new Vector3(q.x,h+.05f,q.y));coastalSocial.Add(group>1);}
                    }
                }
            }
            StartCoroutine(CoastLoop());
        }

        IEnumerator CoastLoop()
        {
            while(CoastEnabled)
            {
                // Skips all spawning and despawning while the world reports busy, then re-checks
                // every 2 s.
                if(!controls.world.busy)
                    for(int i=0;i<coastalSites.Count;i++)
                    {
                        var site=coastalSites[i];
                        float d=Vector3.Distance(site,player.transform.position);
                        // A crab that Unity has destroyed fails the test and falls through to the
                        // spawn branch, so its site can be refilled.
                        if(coastalInstances.TryGetValue(i,out var crab)&&crab)
                        {
                            // Despawning starts at 220 m but spawning only inside 155 m, so a
                            // player near one limit does not make crabs flicker in and out. Crabs
                            // in combat stay.
                            if(d>220&&!crab.unit.InCombat){units.Remove(crab.unit);crabs.Remove(crab);Destroy(crab.gameObject);coastalInstances.Remove(i);}
                        }
                        else if(d<155&&Ground(site,out var ground)&&Mathf.Abs(ground.y-site.y)<3&&
                            !Physics.OverlapSphere(ground+Vector3.up*.7f,.5f,1<<29,QueryTriggerInteraction.Ignore).Any(c=>!c.GetComponentInParent<StudyUnit>()))
                            coastalInstances[i]=SpawnCrab(ground,false,coastalSocial[i]);
                    }
                yield return new WaitForSeconds(2);
            }
        }

        public StudyCrab SpawnCrab(Vector3 p,bool practice,bool social=true)
        {
            var root=new GameObject("Azure Clawed Crab");root.transform.position=p;root.layer=29;
            var model=Instantiate(crabPrefab,root.transform);model.transform.localPosition=Vector3.zero;model.transform.localRotation=Quaternion.identity;
            foreach(var t in model.GetComponentsInChildren<Transform>(true))t.gameObject.layer=29;
            // The model's own colliders are removed. The trigger capsule added below is what
            // UnitAtPointer hits, since it casts with QueryTriggerInteraction.Collide, while
            // ground and sight casts ignore triggers.
            foreach(var c in model.GetComponentsInChildren<Collider>())Destroy(c);
            var unit=root.AddComponent<StudyUnit>();unit.combat=this;unit.displayName="Azure Clawed Crab";
            unit.health=unit.maxHealth=100;unit.radius=.85f;units.Add(unit);
            var body=root.AddComponent<CapsuleCollider>();body.radius=.85f;body.height=1.2f;body.center=Vector3.up*.6f;body.isTrigger=true;
            var crab=root.AddComponent<StudyCrab>();crab.combat=this;crab.unit=unit;crab.home=p;crab.model=model;
            crab.animator=model.GetComponentInChildren<Animator>();crab.practice=practice;crab.social=social;
            // Practice crabs are also listed in practiceUnits so SpawnPractice can remove them
            // before placing a new group.
            crabs.Add(crab);if(practice)practiceUnits.Add(unit);
            return crab;
        }

        public void SpawnPractice()
        {
            if(player.InCombat){Say("Leave combat before placing a practice group");return;}
            // Removes the previous practice group, then drops any crabs already destroyed from the
            // crab list.
            foreach(var u in practiceUnits)if(u){units.Remove(u);Destroy(u.gameObject);}
            practiceUnits.Clear();crabs.RemoveAll(c=>!c);
            Vector3 origin=player.transform.position,forward=player.transform.forward,right=player.transform.right;
            // Three crabs go ahead of the player at 12, 15 and 12 m, 4 m apart sideways. Any spot
            // without ground is skipped.
            for(int i=0;i<3;i++){var p=origin+forward*(12+i%2*3)+right*(i-1)*4;if(Ground(p,out p))SpawnCrab(p,true,true);}
            for(int i=0;i<2;i++)
            {
                // Two allies stand 3 m to each side and 1.5 m forward, facing the player's
                // direction.
                var p=origin+right*(i==0?-3:3)+forward*1.5f;
                if(!Ground(p,out p))continue;
                var ally=new GameObject(i==0?"Practice shieldbearer":"Practice companion");ally.layer=29;
                ally.transform.SetPositionAndRotation(p,player.transform.rotation);
                var subject=Instantiate(controls.subjects[controls.third?2:1],ally.transform);
                subject.transform.localPosition=Vector3.zero;subject.transform.localRotation=Quaternion.identity;subject.gameObject.SetActive(true);
                subject.SetState("Idle",0,true);subject.SetEquipment(true,false,true);
                // Allies start at 70 of 140 health, half, so healing and shields have room to
                // show.
                var unit=ally.AddComponent<StudyUnit>();unit.combat=this;unit.friendly=true;unit.displayName=ally.name;unit.health=70;unit.maxHealth=140;
                units.Add(unit);practiceUnits.Add(unit);
                var body=ally.AddComponent<CapsuleCollider>();body.center=Vector3.up;body.height=1.8f;body.radius=.4f;body.isTrigger=true;
                ally.AddComponent<StudyPracticeAlly>().unit=unit;
            }
            Say("Practice group placed on nearby ground · crabs retaliate when attacked");
        }

        public bool EscapeConsumed => escapeFrame==Time.frameCount;
        /// <summary>
        /// Both lists are rebuilt from the catalog on every access, so they always reflect the
        /// current learned state. Anything that is not Viking counts as Thor.
        /// </summary>
        public StudyAbility[] Viking => catalog.abilities.Where(a=>a.family=="Viking"&&IsLearned(a)).ToArray();
        public StudyAbility[] Thor => catalog.abilities.Where(a=>a.family!="Viking"&&IsLearned(a)).ToArray();
        /// <summary>
        /// Uses First, so an id missing from the catalog throws.
        /// </summary>
        public StudyAbility Ability(string id)=>catalog.abilities.First(a=>a.id==id);
        /// <summary>
        /// Returns seconds left, never below 0. An ability with no cooldown entry reads 0.
        /// </summary>
        public float Cooldown(StudyAbility a)=>Mathf.Max(0,(cooldowns.TryGetValue(a.id,out var until)?until:0)-Time.time);
        /// <summary>
        /// True while a cast resolves, a rush moves the player, or an auto-attack swing winds up.
        /// </summary>
        public bool Busy => casting!=null||rushing||autoWinding;

        public IEnumerator Initialize()
        {
            while(!(controls=FindAnyObjectByType<TravelControls>())||!controls.Ready)yield return null;
            Current=this;
            gameObject.AddComponent<CombatPointerInput>().combat=this;
            Application.logMessageReceived+=Log;
            InitializePresentations();
            // ConfigureGroundAbilities must follow the catalog load, because it edits the leap
            // entry in place. The icons array is built in catalog order.
            catalog=JsonUtility.FromJson<StudyCatalog>(Resources.Load<TextAsset>("CombatStudy/v01/ability-catalog").text);
            ConfigureGroundAbilities();
            icons=catalog.abilities.Select(a=>Resources.Load<Texture2D>("CombatStudy/v01/Icons/"+a.icon)).ToArray();
            player=controls.Hero.gameObject.AddComponent<StudyUnit>();
            player.combat=this;player.player=player.friendly=true;player.displayName="Viking";
            player.health=player.maxHealth=240;units.Add(player);
            // Runs before the controller swap below, because it may replace the classic and nordic
            // controllers with loaded ones.
            InitializeSpellAnimations();
            oldRunSpeed=controls.runSpeed;oldWalkSpeed=controls.walkSpeed;
            foreach(var s in controls.subjects)
            {
                // The original controller is saved before being replaced so OnDestroy and
                // ResidentController can get it back. A subject without a matching controller
                // keeps its own.
                var animator=s.animator;oldControllers[animator]=animator.runtimeAnimatorController;
                var controller=s.classicRig?classicCombatController:nordicCombatController;
                if(!controller)continue;
                animator.runtimeAnimatorController=controller;
                var fit=s.GetComponent<TwoHandSwordFit>();
                if(fit){oldFits[fit]=(fit.armedController,fit.unarmedController,fit.applyFit);fit.armedController=fit.unarmedController=controller;}
            }
            // Talents sync before the HUD is built, because RefreshSlots needs TalentLevel and the
            // learned set.
            InitializeTalents();
            controls.hud.InstallCombat(this);
            BuildHud();
            var ring=new GameObject("Selected target ground ring");ring.transform.SetParent(transform);ring.layer=29;
            selectionRing=ring.AddComponent<LineRenderer>();selectionRing.loop=true;selectionRing.positionCount=40;
            selectionRing.startWidth=selectionRing.endWidth=.05f;
            selectionMaterial=new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            selectionRing.sharedMaterial=selectionMaterial;selectionRing.enabled=false;
            // Ready is set last, so Update, LateUpdate and RefreshRealmHud stay idle until the
            // HUD, selection ring and talents all exist.
            Ready=true;
        }

        void Log(string text,string trace,LogType kind)
        {
            // Collects only error, exception and assert messages. The handler is removed in
            // OnDestroy.
            if(kind==LogType.Error||kind==LogType.Exception||kind==LogType.Assert)errors.Add(text);
        }

        public void SetFamily(string next)
        {
            // Refused mid-cast and in combat. Otherwise the queue and auto-attack are cleared
            // before the bar refreshes.
            if(Busy){Say("Finish the current cast first");return;}
            if(player.InCombat){Say("Leave combat before changing builds");return;}
            family=next;ClearQueue();autoAttack=false;RefreshSlots();Say("Thor · "+family);
        }

        public void Select(StudyUnit unit)
        {
            // Dead or destroyed units select nothing.
            target=unit&&unit.Alive?unit:null;
            RefreshTarget();
        }

        public void CycleTarget(bool allies=false)
        {
            // Enemies must be within 45 m, inside the camera view and in sight. Allies skip the
            // view test but still need sight. The player is never cycled.
            var list=units.Where(u=>u&&u.Alive&&u.friendly==allies&&u!=player&&
                    Vector3.Distance(u.transform.position,player.transform.position)<45&&(allies||InTargetView(u))&&Visible(player,u))
                .OrderBy(u=>TargetPriority(u)).ThenBy(u=>units.IndexOf(u)).ToList();
            // With no candidates, ally cycling falls back to selecting the player and enemy
            // cycling clears the target.
            if(list.Count==0){Select(allies?player:null);return;}
            // If the current target is not in the list, IndexOf gives -1 and the wrap picks the
            // first, best-priority entry.
            int index=list.IndexOf(target);
            Select(list[(index+1)%list.Count]);
        }

        public void Say(string text)
        {
            message=text;
            controls.hud.Notify(text);
        }

        /// <summary>
        /// Also counts a shift key pressed on this very frame, so shift and a number pressed
        /// together are read as shifted.
        /// </summary>
        static bool ShiftChord => Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift)||
            Input.GetKeyDown(KeyCode.LeftShift)||Input.GetKeyDown(KeyCode.RightShift);

        public bool KeySlot(int slot)
        {
            // SpellInputModifiers.ForSlot decides whether this slot's key counts as shifted. Keys
            // that map to no slot do nothing, but the method still returns true.
            int index=BarIndexForKey(slot,SpellInputModifiers.ForSlot(slot,ShiftChord));
            if(index>=0)UseBarSlot(index);
            return true;
        }

        void Update()
        {
            if(!Ready)return;
            // A dead travel controller stops auto-attack and cancels the cast. A combat unit that
            // died while the controller lives is reset in place.
            if(controls.dead){autoAttack=false;CancelCast("Fallen");}
            else if(!player.Alive)player.ResetVitals();
            // Mana regenerates at 4 per second in combat and 10 out of it, capped at 100, and is
            // pushed to the world player's vitals every frame.
            mana=Mathf.Min(100,mana+Time.deltaTime*(player.InCombat?4:10));
            var explorer=controls.world.player;
            explorer.ApplyServerVitals(player.health,mana,explorer.Level,player.maxHealth);
            // Speeds are recomputed from the values saved at start, so buffs and slows scale the
            // originals rather than compounding.
            controls.runSpeed=oldRunSpeed*player.MoveScale;
            controls.walkSpeed=oldWalkSpeed*player.MoveScale;
            // Ground targeting takes over the mouse and Escape. While it runs, or while typing or
            // in god mode, the ordinary combat keys below are skipped.
            if(!TickGroundTarget()&&!TravelHud.Typing&&(!RegionGodMode.Current||!RegionGodMode.Current.God))
            {
                if(Input.GetKeyDown(KeyCode.Tab))CycleTarget(ShiftChord);
                var extraKeys=new[]{KeyCode.Alpha9,KeyCode.Alpha0,KeyCode.Minus,KeyCode.Equals};
                // Keys 9, 0, minus and equals map to number slots 8 to 11.
                for(int i=0;i<extraKeys.Length;i++)if(Input.GetKeyDown(extraKeys[i]))KeySlot(i+8);
                if(Input.GetKeyDown(KeyCode.Escape)&&!EscapeConsumed&&!TravelHud.MenuOpen)
                {
                    // Escape is marked consumed only when there was a target or an action to
                    // cancel, so other handlers can still use an idle Escape.
                    if(target||Busy)escapeFrame=Time.frameCount;
                    Select(null);autoAttack=false;CancelCast("Cast cancelled");
                }
                // A left-click on open world selects whatever unit is under the pointer, or clears
                // the target when there is none.
                if(Input.GetMouseButtonDown(0)&&!BarDragging&&!TravelHud.PointerBlocked())
                    Select(UnitAtPointer(controls.cameraControl.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition)));
            }
            // Casts of 0.2 s or longer break if the player moves more than 0.15 m from where they
            // started, and any cast breaks when its target dies or is destroyed.
            if(casting!=null&&((casting.cast>=.2f&&Vector3.Distance(castOrigin,player.transform.position)>.15f)||!castTarget||!castTarget.Alive))
                CancelCast("Cast interrupted");
            TickTalentCombat();
            TickCombatFlow();
            if(autoAttack&&Time.time>=autoAt&&!Busy&&!GroundTargeting)
            {
                var attack=Ability("auto-attack");
                if(Validate(attack,target,out _))
                {
                    // The swing interval is 2 s, or 1.8 under haste, divided by TalentAttackSpeed.
                    // With 5 or more Hammerer rows during Thunder Surge, 2 / (1.05 × 1.15) gives
                    // about 1.66 s.
                    autoAt=Time.time+(Time.time<player.hasteUntil?1.8f:2)/TalentAttackSpeed;
                    StartCoroutine(AutoAttackMotion(attack,target));
                }
            }
            foreach(var pair in oldFits)if(pair.Key)
                pair.Key.applyFit=pair.Value.Item3&&((!pair.Key.subject.state.StartsWith("Study")&&!UpperSpellActive)||UsesWeaponGrip);
            TickUpperBody();
            TickFields();
            UpdateHud();
            selectionRing.enabled=target&&target.Alive;
            if(selectionRing.enabled)
            {
                selectionMaterial.color=target.friendly?new Color(.2f,.8f,.45f):new Color(.85f,.19f,.08f);
                // Draws 40 points at the target's radius plus 0.2. Each point is dropped onto the
                // ground found within 3 m below a spot 1.5 m above it, then lifted 0.07.
                for(int i=0;i<40;i++)
                {
                    float angle=i*Mathf.PI*2/40;
                    var p=target.transform.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*(target.radius+.2f);
                    if(Physics.Raycast(p+Vector3.up*1.5f,Vector3.down,out var hit,3,1<<29,QueryTriggerInteraction.Ignore))p.y=hit.point.y;
                    selectionRing.SetPosition(i,p+Vector3.up*.07f);
                }
            }
            // Once the last spell pose has run out, subjects still in a Study state blend back
            // into the controller's locomotion state.
            if(Time.time>poseUntil&&controls.subjects!=null)
                foreach(var s in controls.subjects)if(s&&s.state.StartsWith("Study"))s.SetState(controls.state,.2f,false);
        }

        public bool Validate(StudyAbility a,StudyUnit t,out string why)
        {
            why="";
            // Checks run in this order, and why carries the first failure. Learned state comes
            // first, then being alive, being on foot, the target, faction, range, sight and the
            // out-of-combat rule.
            if(!IsLearned(a)){why="Select this ability in your talents first";return false;}
            if(!Ready||!player.Alive||controls.dead){why="You are fallen";return false;}
            if(controls.Gliding||controls.swimming||(controls.vehicles&&controls.vehicles.Active)||(RegionGodMode.Current&&RegionGodMode.Current.God))
            {why="Return to ground on foot to use abilities";return false;}
            if(!t||!t.Alive){why="Select a living target";return false;}
            if(a.target=="Enemy"&&t.friendly){why="Select an enemy";return false;}
            if(a.target=="Ally"&&!t.friendly){why="Select an ally";return false;}
            // A range of 0 means no range limit. Otherwise the distance to the target's centre may
            // exceed the range by the target's radius, and ally spells use the talent-scaled
            // range.
            if(a.range>0&&Vector3.Distance(player.transform.position,t.transform.position)>AbilityRange(a)+t.radius){why="Out of range";return false;}
            // Self casts skip the sight check.
            if(t!=player&&!Visible(player,t)){why="Line of sight blocked";return false;}
            if(a.id=="second-wind"&&player.InCombat){why="Second Wind requires being out of combat";return false;}
            return true;
        }

        public bool Visible(StudyUnit from,StudyUnit to)
        {
            var d=to.Aim-from.Aim;
            // Blocked only by layer-29 colliders that do not belong to a unit, so units never
            // block each other's sight. Trigger colliders are ignored.
            return !Physics.RaycastAll(from.Aim,d.normalized,d.magnitude,1<<29,QueryTriggerInteraction.Ignore)
                .Any(h=>h.collider.GetComponentInParent<StudyUnit>()==null);
        }

        /// <summary>
        /// Self abilities target the player. Ally abilities use the selected target if it is
        /// friendly, otherwise the player. All others use the current selection, which Validate
        /// rejects when empty.
        /// </summary>
        public bool TryCast(StudyAbility a)=>TryCastOn(a,a.target=="Self"?player:a.target=="Ally"?(target&&target.friendly?target:player):target);

        bool TryCastOn(StudyAbility a,StudyUnit t)
        {
            // While connected, the realm decides. The request is forwarded and counted as
            // accepted, and nothing is resolved locally.
            if(controls&&controls.hud&&controls.hud.realm&&controls.hud.realm.Connected){controls.hud.realm.Attack(a.id);return true;}
            if(!IsLearned(a)){Say("This spell is not learned in your selected talents");return false;}
            // Mjolnir Leap never casts directly. It enters ground targeting, and the actual cast
            // starts in ConfirmGroundTarget.
            if(a.id=="mjolnir-leap")return BeginGroundTarget(a);
            CancelGroundTarget();
            if(a.id=="auto-attack")
            {
                // Auto-attack toggles. A second press stops it, and a first press only arms it
                // against the target.
                if(autoAttack){autoAttack=false;Say("Auto-attack stopped");return true;}
                bool armed=ArmAutoAttack(t);
                Say(armed?"Auto-attack ready · approach your target":"Select a living enemy");
                return armed;
            }
            if(!Validate(a,t,out var why)){Say(why);return false;}
            // Queueing is tried after validation but before the busy and cooldown checks, so a
            // valid press made up to QueueWindow early is buffered instead of refused.
            if(TryQueue(a,t))return true;
            if(casting!=null||rushing){Say("Already casting");return false;}
            if(Cooldown(a)>0){Say(a.name+" is on cooldown");return false;}
            if(Time.time<globalUntil){Say("Global cooldown");return false;}
            if(AbilityResource(a)<AbilityCost(a)){Say("Not enough "+ResourceName(a));return false;}
            if(a.id=="thor-s-stride"&&!Landing(t,out _)){Say("No clear, supported approach to target");return false;}
            ClearQueue();
            // An auto-attack swing still winding up is dropped and its pose reset, so the
            // ability's motion can take over.
            if(autoWinding){autoWinding=false;ResetAbilityMotion();}
            globalUntil=Time.time+GlobalDuration;
            casting=a;castTarget=t;castOrigin=player.transform.position;
            castStart=Time.time;castEnd=Time.time+ActionWindup(a);
            // The token identifies this cast. Any later cast or cancel raises castToken and makes
            // this cast's ResolveCast quit.
            int token=++castToken;
            if(t!=player)
            {
                var look=t.transform.position-player.transform.position;look.y=0;
                // Turns the player flat toward the target, unless the target is almost exactly on
                // top of the player.
                if(look.sqrMagnitude>.01f)player.transform.rotation=Quaternion.LookRotation(look);
            }
            PrepareAbilityMotion(a);
            BeginCastPresentation(a);
            StartCoroutine(ResolveCast(a,t,token));
            return true;
        }

        IEnumerator ResolveCast(StudyAbility a,StudyUnit t,int token)
        {
            // Waits ActionWindup, which for instant abilities is a short animation windup rather
            // than zero, so every hit lands on its animation's contact frame.
            yield return new WaitForSeconds(ActionWindup(a));
            if(token!=castToken)yield break;
            EndCastPresentation();casting=null;
            // The ability is validated again at release, because range, sight or the target may
            // have changed during the cast. A failure costs nothing.
            if(!Validate(a,t,out var why)){Say(why);yield break;}
            // The resource is spent and the cooldown started only here, at release.
            SpendAbilityResource(a);
            cooldowns[a.id]=Time.time+a.cooldown;
            events.Add(a.id+" -> "+t.displayName);
            Say(a.name);
            ReleaseAbilityMotion(a);
            Apply(a,t);
            AfterTalentAbility(a,t);
        }

        public void CancelCast(string why)
        {
            // The queue and ground targeting are cleared even when nothing is being cast. Only an
            // active cast raises the token and shows the message.
            ClearQueue();CancelGroundTarget();
            if(casting==null)return;
            castToken++;EndCastPresentation();casting=null;ResetAbilityMotion();Say(why);
        }

        public void ResetPractice()
        {
            rage=0;thunderSurgeUntil=0;meleeTalentHits=0;sonOfOdinUsed=false;wasInTalentCombat=false;
            // Raising actionRevision stops every in-flight projectile, heal, leap and swing that
            // captured the old value.
            actionRevision++;autoWinding=false;
            if(controls.dead)controls.Revive();
            CancelCast("Practice reset");autoAttack=false;
            // Every unit, not only practice units, returns to full vitals, and crabs also reset
            // their encounter state.
            foreach(var u in units)if(u)
            {
                u.ResetVitals();
                var crab=u.GetComponent<StudyCrab>();
                if(crab)crab.ResetEncounter();
            }
            mana=100;cooldowns.Clear();globalUntil=0;
            foreach(var f in fields)if(f.visual)Destroy(f.visual);
            fields.Clear();
            foreach(var fx in liveEffects)if(fx)Destroy(fx);
            liveEffects.Clear();
        }

        public void FloatText(StudyUnit u,string text,Color color)
        {
            var go=new GameObject("Combat feedback");go.transform.position=u.Aim+Vector3.up*.8f;
            var label=go.AddComponent<TextMeshPro>();
            label.text=text;label.fontSize=3;label.color=color;label.alignment=TextAlignmentOptions.Center;
            label.rectTransform.sizeDelta=new Vector2(6,1);
            // StudyFloat receives the label and an end time 1.2 s away. The text spawns 0.8 above
            // the unit's Aim.
            var motion=go.AddComponent<StudyFloat>();motion.label=label;motion.until=Time.time+1.2f;
            go.layer=29;
        }

        public void OnKilled(StudyUnit u)
        {
            // The queue is cleared when its target or the player dies. Killing the current target
            // also stops auto-attack and cancels a cast aimed at it.
            if(u==queuedTarget||u==player)ClearQueue();
            if(u==target){autoAttack=false;if(castTarget==u)CancelCast("Target defeated");}
            if(u.player)controls.Die();
        }

        void OnDestroy()
        {
            // Teardown order: bar handles, ground marker and pose fits first, then the log handler
            // and coroutines, then the saved speeds, grips and controllers are restored.
            DisposeActionBar();
            CancelGroundTarget();
            RemoveSpellPoseFits();
            Application.logMessageReceived-=Log;
            StopAllCoroutines();
            if(Current==this)Current=null;
            if(controls)
            {
                controls.runSpeed=oldRunSpeed;controls.walkSpeed=oldWalkSpeed;
                if(controls.hud)controls.hud.RemoveCombat();
            }
            foreach(var pair in oldFits)if(pair.Key)
            {
                pair.Key.armedController=pair.Value.Item1;pair.Key.unarmedController=pair.Value.Item2;pair.Key.applyFit=pair.Value.Item3;
            }
            foreach(var pair in oldControllers)if(pair.Key)pair.Key.runtimeAnimatorController=pair.Value;
            // Iterates over a copy. On the player only the added StudyUnit component is destroyed,
            // while other units lose their whole GameObject.
            foreach(var u in units.ToArray())if(u){if(u.player)Destroy(u);else Destroy(u.gameObject);}
            if(hudRoot)Destroy(hudRoot.gameObject);
            foreach(var fx in liveEffects)if(fx)Destroy(fx);
            if(selectionMaterial)Destroy(selectionMaterial);
        }

        RectTransform R(Transform p,string name,Vector2 anchor,Vector2 position,Vector2 size)
        {
            // Helper that makes a centred-pivot RectTransform anchored at a single point, with its
            // offset and size set directly.
            var rect=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(p,false);
            rect.anchorMin=rect.anchorMax=anchor;
            rect.pivot=Vector2.one*.5f;rect.anchoredPosition=position;rect.sizeDelta=size;
            return rect;
        }

        Image Panel(Transform p,string name,Vector2 pos,Vector2 size,Color color,Vector2? anchor=null)
        {
            var image=R(p,name,anchor??Vector2.one*.5f,pos,size).gameObject.AddComponent<Image>();
            // Panels are decorative and do not catch raycasts. Button turns raycasts back on for
            // its face.
            image.color=color;image.raycastTarget=false;
            return image;
        }

        TMP_Text Label(Transform p,string value,Vector2 pos,Vector2 size,int points=16,Color? c=null)
        {
            // The label's GameObject is named after its initial text, so labels created with ""
            // have empty names.
            var label=R(p,value,Vector2.one*.5f,pos,size).gameObject.AddComponent<TextMeshProUGUI>();
            label.font=font;label.text=value;label.fontSize=points;
            label.color=c??new Color(.88f,.88f,.84f);
            label.alignment=TextAlignmentOptions.Center;label.raycastTarget=false;
            return label;
        }

        UnityEngine.UI.Button Button(Transform p,string value,Vector2 pos,Vector2 size,Action action)
        {
            var face=Panel(p,value,pos,size,new Color(.1f,.13f,.16f,.98f));
            face.raycastTarget=true;
            var button=face.gameObject.AddComponent<UnityEngine.UI.Button>();
            button.onClick.AddListener(()=>action());
            // Text is added only when the caption is non-empty. Callers pass "" when they supply
            // their own label, as the lock button does.
            if(value.Length>0)Label(face.transform,value,Vector2.zero,size-Vector2.one*4,13);
            return button;
        }

        public void BuildHud()
        {
            // Borrows the font of the first TMP text under the HUD root. First throws if there is
            // none.
            font=controls.hud.root.GetComponentsInChildren<TMP_Text>().First().font;
            hudRoot=R(controls.hud.root,"Combat overlays",new Vector2(.5f,0),Vector2.zero,new Vector2(880,210));
            hudRoot.pivot=new Vector2(.5f,0);
            var firstRow=controls.hud.OriginalCombatButtons;
            var secondRow=controls.hud.CreateSecondCombatRow();
            for(int i=0;i<20;i++)
            {
                int index=i;
                var slot=new Slot();slots.Add(slot);
                // Slots 0 to 9 reuse the HUD's original combat buttons and slots 10 to 19 a second
                // row it creates. Their existing listeners are replaced.
                slot.button=i<10?firstRow[i]:secondRow[i-10];
                slot.button.onClick.RemoveAllListeners();
                // The loop variable is copied into index so each closure keeps its own slot
                // number.
                slot.button.onClick.AddListener(()=>UseBarSlot(index));
                var icon=R(slot.button.transform,"Active wiki icon",Vector2.one*.5f,Vector2.zero,new Vector2(40,40)).gameObject.AddComponent<RawImage>();
                icon.raycastTarget=false;slot.icon=icon;
                slot.cooldown=Panel(slot.button.transform,"Active cooldown",Vector2.zero,new Vector2(41,41),Color.clear);
                slot.timer=Label(slot.button.transform,"",Vector2.zero,new Vector2(42,42),19);
                var sweep=R(slot.button.transform,"Global cooldown",Vector2.one*.5f,Vector2.zero,new Vector2(41,41));
                sweep.gameObject.AddComponent<CanvasRenderer>();
                slot.globalCooldown=sweep.gameObject.AddComponent<CombatCooldownSweep>();
                slot.globalCooldown.raycastTarget=false;
                slot.queue=Panel(slot.button.transform,"Queued input",new Vector2(0,-18),new Vector2(39,3),Color.clear);
                // Moves the timer label after the cooldown shade, sweep and queue marker so the
                // countdown draws on top.
                slot.timer.transform.SetAsLastSibling();
                slot.hover=slot.button.gameObject.AddComponent<StudyHover>();
                // The tooltip shows whatever ability the slot holds at hover time, because
                // RefreshSlots rewrites slot.ability.
                slot.hover.enter=()=>Tooltip(slot.ability);
                slot.hover.exit=()=>tip.gameObject.SetActive(false);
            }
            combatTools=R(hudRoot,"Combat practice controls",new Vector2(.5f,0),new Vector2(0,435),new Vector2(530,245));
            controls.hud.AddCombatBlock(combatTools);
            Panel(combatTools,"Practice inset",Vector2.zero,new Vector2(530,245),new Color(.025f,.035f,.043f,.98f));
            controls.hud.FrameCombatPanel(combatTools,530,245);
            buildLabel=Label(combatTools,"",new Vector2(0,91),new Vector2(500,28),18,new Color(.85f,.71f,.43f));
            Button(combatTools,"Choose talents · N",new Vector2(-128,49),new Vector2(174,30),()=>controls.hud.OpenCore(2,false));
            Button(combatTools,"Spellbook · P",new Vector2(91,49),new Vector2(174,30),()=>controls.hud.OpenCore(1,false));
            Button(combatTools,"Self",new Vector2(-185,3),new Vector2(102,30),()=>Select(player));
            Button(combatTools,"Next ally",new Vector2(-55,3),new Vector2(140,30),()=>CycleTarget(true));
            Button(combatTools,"Practice group",new Vector2(140,3),new Vector2(190,30),()=>SpawnPractice());
            Button(combatTools,"Reset practice",new Vector2(-117,-42),new Vector2(210,30),()=>
            {
                if(player.InCombat){Say("Leave combat before resetting");return;}
                ResetPractice();
            });
            Button(combatTools,"Incoming attacks",new Vector2(117,-42),new Vector2(210,30),()=>
            {
                practiceAttacks=!practiceAttacks;
                Say(practiceAttacks?"Practice incoming attacks on":"Practice incoming attacks off");
            });
            Button(combatTools,"Close · F10",new Vector2(0,-90),new Vector2(180,30),()=>combatTools.gameObject.SetActive(false));
            // The practice tools start hidden until F10 or another toggle shows them.
            combatTools.gameObject.SetActive(false);

            var frame=R(controls.hud.root,"Selected combat target",new Vector2(.5f,1),new Vector2(0,-116),new Vector2(410,64));
            // The frame is created under the HUD root for its position, then reparented into
            // hudRoot keeping its world position, so destroying hudRoot also removes it.
            frame.SetParent(hudRoot,true);
            controls.hud.AddCombatBlock(frame);
            Panel(frame,"Target frame",Vector2.zero,new Vector2(410,64),new Color(.025f,.035f,.05f,.9f));
            targetFill=Panel(frame,"Target health",new Vector2(0,8),new Vector2(398,28),new Color(.55f,.1f,.08f));
            targetLabel=Label(frame,"",Vector2.zero,new Vector2(394,62));
            controls.hud.FrameCombatPanel(frame,410,64);

            castBar=R(hudRoot,"Cast progress",new Vector2(.5f,0),new Vector2(0,226),new Vector2(470,27));
            Panel(castBar,"Cast back",Vector2.zero,new Vector2(472,29),new Color(.06f,.08f,.1f,.95f));
            castFill=Panel(castBar,"Cast fill",Vector2.zero,new Vector2(466,23),new Color(.25f,.5f,.66f));
            castLabel=Label(castBar,"",Vector2.zero,new Vector2(460,24),14);
            castFill.rectTransform.pivot=new Vector2(0,.5f);
            // With a left pivot and an x of -233, half of the full 466 width, the fill grows
            // rightward from the bar's left edge.
            castFill.rectTransform.anchoredPosition=new Vector2(-233,0);

            tip=R(hudRoot,"Ability description",new Vector2(.5f,0),new Vector2(255,380),new Vector2(390,265));
            Panel(tip,"Description",Vector2.zero,new Vector2(390,265),new Color(.025f,.035f,.045f,.98f));
            controls.hud.FrameCombatPanel(tip,394,269);
            tipLabel=Label(tip,"",Vector2.zero,new Vector2(362,243),15);
            tipLabel.alignment=TextAlignmentOptions.TopLeft;
            tipLabel.textWrappingMode=TextWrappingModes.Normal;
            tip.gameObject.SetActive(false);
            // Action-bar setup needs the 20 slots created above.
            InitializeActionBar();
            RefreshSlots();
        }

        void RefreshSlots()
        {
            if(slots.Count==0)return;
            // Rebinds every slot from the layout. Empty or unlearned slots lose their icon, timer,
            // shading and sweep, so nothing from the old ability remains.
            EnsureBarLayout();
            for(int i=0;i<20;i++)
            {
                var ability=BarAbility(i);
                var slot=slots[i];
                slot.ability=ability;
                slot.button.interactable=true;
                // icons is indexed in catalog order, so the ability's catalog position selects its
                // texture.
                slot.icon.texture=ability==null?null:icons[Array.IndexOf(catalog.abilities,ability)];
                slot.icon.color=ability==null?Color.clear:Color.white;
                if(ability==null)
                {
                    slot.timer.text="";
                    slot.cooldown.color=slot.queue.color=Color.clear;
                    slot.globalCooldown.fraction=0;
                    slot.globalCooldown.SetVerticesDirty();
                }
            }
            buildLabel.text=TalentSummary.ToUpperInvariant();
        }

        void Tooltip(StudyAbility a)
        {
            // No tooltip while a menu is open or a drag is under way.
            if(a==null||TravelHud.MenuOpen||BarDragging)return;
            tip.gameObject.SetActive(true);
            tipLabel.text="<color=#e9ce87><b>"+a.name+"</b></color>\n"+a.family+" · "+a.target+"\n\n"+a.wiki+TalentNotes(a)+
                "\n\n<color=#a2bcd2>Preview: "+(a.range>0?a.range+" m · ":"")+AbilityCost(a)+" "+ResourceName(a)+" · "+a.cooldown+"s cooldown"+
                (a.cast>0?" · "+a.cast+"s cast":"")+"</color>";
        }

        void UpdateHud()
        {
            if(!TravelHud.Typing&&(!RegionGodMode.Current||!RegionGodMode.Current.God)&&Input.GetKeyDown(KeyCode.F10))
                combatTools.gameObject.SetActive(!combatTools.gameObject.activeSelf);
            // The cast bar appears only for casts of 0.2 s or longer, the same threshold used for
            // movement interruption.
            castBar.gameObject.SetActive(!TravelHud.MenuOpen&&casting!=null&&casting.cast>=.2f);
            if(casting!=null)
            {
                // The countdown label shows one decimal. The fill width maps castStart to castEnd
                // onto 0 to 466 px.
                castLabel.text=casting.name+"  "+Mathf.Max(0,castEnd-Time.time).ToString("F1");
                castFill.rectTransform.sizeDelta=new Vector2(466*Mathf.InverseLerp(castStart,castEnd,Time.time),23);
            }
            foreach(var slot in slots)
            {
                if(slot.ability==null)continue;
                float cooldown=Cooldown(slot.ability);
                // Whole seconds are rounded up, so 0.3 s left shows "1". Below 0.05 s the text is
                // blank.
                slot.timer.text=cooldown>.05f?Mathf.CeilToInt(cooldown).ToString():"";
                slot.cooldown.color=new Color(0,0,0,cooldown>0?.65f:0);
                bool far=slot.ability.target=="Enemy"&&target&&
                    Vector3.Distance(player.transform.position,target.transform.position)>slot.ability.range+target.radius;
                // Red means the enemy target is beyond the ability's range plus its radius. Blue
                // means too little rage or mana.
                slot.icon.color=far?new Color(1,.4f,.4f):AbilityResource(slot.ability)<AbilityCost(slot.ability)?new Color(.45f,.5f,.8f):Color.white;
                // Auto-attack never shows the global cooldown sweep, because swings ignore it.
                slot.globalCooldown.fraction=slot.ability.id=="auto-attack"?0:GlobalRemaining/GlobalDuration;
                slot.globalCooldown.SetVerticesDirty();
                // Gold marks the queued ability, and orange marks auto-attack while it is armed.
                slot.queue.color=QueuedAbilityId==slot.ability.id?new Color(1,.8f,.25f):
                    slot.ability.id=="auto-attack"&&autoAttack?new Color(.95f,.55f,.15f):Color.clear;
            }
            if(TravelHud.MenuOpen)tip.gameObject.SetActive(false);
            RefreshTarget();
        }

        void RefreshTarget()
        {
            if(!targetLabel)return;
            var frame=(RectTransform)targetLabel.transform.parent;
            // The frame is re-anchored every call to the bottom centre, at the HUD height minus
            // 116, which keeps it near the top even if the HUD is resized.
            frame.anchorMin=frame.anchorMax=new Vector2(.5f,0);
            frame.anchoredPosition=new Vector2(0,controls.hud.root.rect.height-116);
            // Hidden for no target, for the player as target, and while a menu is open.
            frame.gameObject.SetActive(target&&target!=player&&!TravelHud.MenuOpen);
            if(target)
            {
                targetLabel.text=target.displayName+"    "+Mathf.CeilToInt(target.health)+" / "+target.maxHealth+"\n<size=12>"+target.StatusText()+"</size>";
                targetFill.color=target.friendly?new Color(.1f,.38f,.23f):new Color(.5f,.1f,.075f);
                // The bar width is proportional to health. 60 of 240 health gives 99.5 of 398 px.
                targetFill.rectTransform.sizeDelta=new Vector2(398*target.health/target.maxHealth,28);
                return;
            }
            targetLabel.text="Tab or click to select an enemy";
            targetFill.rectTransform.sizeDelta=new Vector2(0,28);
        }

        public string PointerDiagnostic { get; private set; }
        public string QueuedAbilityId => queuedAbility?.id;
        public float GlobalRemaining => Mathf.Max(0,globalUntil-Time.time);
        public bool FlowRevision => true;

        void ClearQueue(){queuedAbility=null;queuedTarget=null;}

        /// <summary>
        /// Takes the latest of the global cooldown end, the current cast end and the ability's
        /// cooldown end. For example, a global cooldown ending in 0.1 s with a cast ending in 0.2 s
        /// gives 0.2.
        /// </summary>
        float ReadyIn(StudyAbility a)=>Mathf.Max(0,Mathf.Max(globalUntil,Mathf.Max(casting!=null?castEnd:0,Time.time+Cooldown(a)))-Time.time);

        bool TryQueue(StudyAbility a,StudyUnit t)
        {
            float wait=ReadyIn(a);
            // Only abilities that become usable within (0, QueueWindow] are queued. A ready
            // ability casts directly, and rushing or lacking the resource prevents queueing.
            if(rushing||wait<=0||wait>QueueWindow||AbilityResource(a)<AbilityCost(a))return false;
            // The queued press expires 0.4 s after its expected ready time.
            queuedAbility=a;queuedTarget=t;queuedExpires=Time.time+wait+.4f;
            return true;
        }

        void TickCombatFlow()
        {
            // Swimming, gliding, riding, god mode or death clears the queue, stops auto-attack and
            // cancels the cast every frame.
            if(controls.dead||!player.Alive||controls.swimming||controls.Gliding||(controls.vehicles&&controls.vehicles.Active)||(RegionGodMode.Current&&RegionGodMode.Current.God))
            {ClearQueue();autoAttack=false;CancelCast("Action interrupted");return;}
            if(queuedAbility==null)return;
            if(Time.time>queuedExpires||!queuedTarget||!queuedTarget.Alive){ClearQueue();return;}
            if(casting==null&&!rushing&&ReadyIn(queuedAbility)<=0)
            {
                var a=queuedAbility;var t=queuedTarget;
                // The queue is cleared before recasting so TryCastOn cannot queue the same press
                // again.
                ClearQueue();TryCastOn(a,t);
            }
        }

        public bool ArmAutoAttack(StudyUnit t)
        {
            if(!t||!t.Alive||t.friendly||!player.Alive||controls.dead)return false;
            if(controls.swimming||controls.Gliding||(controls.vehicles&&controls.vehicles.Active)||(RegionGodMode.Current&&RegionGodMode.Current.God))return false;
            // The Min pulls the next swing time to now at the latest, so arming always allows an
            // immediate first swing.
            Select(t);autoAttack=true;autoAt=Mathf.Min(autoAt,Time.time);
            return true;
        }

        public StudyUnit UnitAtPointer(Ray ray)
        {
            // Keeps the camera's culling mask and removes layer 2. Triggers are included so the
            // units' trigger capsules can be clicked.
            int mask=~(1<<2)&controls.cameraControl.GetComponent<Camera>().cullingMask;
            return Physics.Raycast(ray,out var hit,1000,mask,QueryTriggerInteraction.Collide)?hit.collider.GetComponentInParent<StudyUnit>():null;
        }

        public void SampleCombatPointer()
        {
            // Pointer sampling is off during injected input, ground targeting, typing or god mode,
            // and any half-finished right-click is forgotten.
            if(!Ready||controls.testInput||GroundTargeting||TravelHud.Typing||(RegionGodMode.Current&&RegionGodMode.Current.God)){rightClickUnit=null;return;}
            if(Input.GetMouseButtonDown(1))
            {
                PointerDiagnostic="down "+Input.mousePosition+" blocked="+TravelHud.PointerBlocked();
                rightClickUnit=null;rightClickDrag=0;rightClickTime=Time.unscaledTime;
                if(!TravelHud.PointerBlocked())
                {
                    rightClickUnit=UnitAtPointer(controls.cameraControl.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition));
                    PointerDiagnostic+=" unit="+(rightClickUnit?rightClickUnit.displayName:"none");
                }
            }
            else if(rightClickUnit)rightClickDrag+=Mathf.Abs(Input.GetAxisRaw("Mouse X"))+Mathf.Abs(Input.GetAxisRaw("Mouse Y"));
            if(Input.GetMouseButtonUp(1))
            {
                PointerDiagnostic+=" up elapsed="+(Time.unscaledTime-rightClickTime)+" drag="+rightClickDrag+" blocked="+TravelHud.PointerBlocked();
                // Only a release within 0.35 s with under 1.8 accumulated movement, not over UI,
                // arms auto-attack.
                if(rightClickUnit&&Time.unscaledTime-rightClickTime<.35f&&rightClickDrag<1.8f&&!TravelHud.PointerBlocked())ArmAutoAttack(rightClickUnit);
                rightClickUnit=null;
            }
        }

        public void CancelCombatPointer(){rightClickUnit=null;}

        bool InTargetView(StudyUnit u)
        {
            var v=controls.cameraControl.GetComponent<Camera>().WorldToViewportPoint(u.Aim);
            // The unit's Aim must be in front of the camera and inside the viewport, with a 2%
            // margin on every side.
            return v.z>0&&v.x>.02f&&v.x<.98f&&v.y>.02f&&v.y<.98f;
        }

        /// <summary>
        /// Horizontal distance from the screen centre, weighted by 30, plus world distance. A
        /// centred unit at 10 m scores 10, while one at viewport x 0.8 and 5 m scores 0.3 × 30 + 5
        /// = 14, so the centred unit is picked first.
        /// </summary>
        float TargetPriority(StudyUnit u)=>Mathf.Abs(controls.cameraControl.GetComponent<Camera>().WorldToViewportPoint(u.Aim).x-.5f)*30+
            Vector3.Distance(player.transform.position,u.transform.position);

        /// <summary>
        /// 28 m per second, clamped to between 0.12 and 0.9 s. 14 m takes 0.5 s, and 2 m is raised
        /// to 0.12 s.
        /// </summary>
        public float ProjectileTravelSeconds(Vector3 from,Vector3 to)=>Mathf.Clamp(Vector3.Distance(from,to)/28,.12f,.9f);

        public RuntimeAnimatorController ResidentController(NewVikingSubject source)
        {
            var fit=source.GetComponent<TwoHandSwordFit>();
            // The saved unarmed controller of the sword fit wins, then the animator's original
            // controller. With neither available this throws.
            if(fit&&oldFits.TryGetValue(fit,out var saved)&&saved.Item2)return saved.Item2;
            if(oldControllers.TryGetValue(source.animator,out var controller)&&controller)return controller;
            throw new InvalidOperationException("The preserved resident locomotion controller is unavailable");
        }

        public void InitializeSpellAnimations()
        {
            var clips=Resources.Load<TextAsset>("Presentation/v01/animation-clips");
            // Without the clip data the library stays null, so Motion returns null and
            // PlaySpellMotion does nothing.
            if(!clips)return;
            motionLibrary=JsonUtility.FromJson<SpellMotionLibrary>(clips.text);
            var classic=SharedAssetLibrary.Load<RuntimeAnimatorController>("Assets/LorbeVia/SaltrockRegion/v07/CombatFlow/v01/Animation/ClassicFlow.controller");
            var nordic=SharedAssetLibrary.Load<RuntimeAnimatorController>("Assets/LorbeVia/SaltrockRegion/v07/CombatFlow/v01/Animation/NordicFlow.controller");
            // Loaded controllers replace the assigned ones only when both load.
            if(classic&&nordic){classicCombatController=classic;nordicCombatController=nordic;}
            foreach(var s in controls.subjects)
            {
                var fit=s.gameObject.AddComponent<SpellPoseFit>();
                fit.combat=this;fit.subject=s;fit.Initialize();
            }
        }

        string MotionKind(string id)
        {
            // Maps each ability to the animation family that drives its windup, contact and
            // release timing. Unlisted ids use Magic.
            switch(id)
            {
                case "mjolnir-leap":return "Overhead";
                case "ragnarok-swing":return "Sweep";
                case "giant-breaker":case "thunderclap":return "Slam";
                case "auto-attack":case "strike":return "Strike";
                case "sling-stone":case "hammer-toss":case "axe-throw":return "Throw";
                case "thor-s-stride":case "guard":case "brace":return "Parry";
                case "thunderhead":case "storm-of-asgard":case "thor-s-blessing":return "Call";
                case "grounding-rod":case "hearth-rune":case "eye-of-the-storm":return "Ground";
                case "second-wind":case "war-cry":case "megingjord":case "sea-legs":return "Omni";
                case "earthshaker":case "tailwind":return "Both";
                default:return "Magic";
            }
        }

        SpellMotionClip Motion(string key)=>motionLibrary?.clips.FirstOrDefault(c=>c.state==key);

        /// <summary>
        /// Normalised clip position of weapon contact. Overhead reads the clip's peak from the
        /// library, defaulting to 0.35 and clamped to 0.1 to 0.7.
        /// </summary>
        float ContactPhase(string kind)
        {
            if(kind=="Overhead")return Mathf.Clamp(Motion(kind)?.peak??.35f,.1f,.7f);
            if(kind=="Slam")return .43f;
            if(kind=="Sweep")return .3f;
            if(kind=="Throw")return .44f;
            return .34f;
        }

        /// <summary>
        /// Physical kinds play a single clip split at contact and impact. Other kinds play separate
        /// Load and Release clips.
        /// </summary>
        static bool PhysicalMotion(string kind)=>kind=="Overhead"||kind=="Sweep"||kind=="Slam"||kind=="Strike"||kind=="Throw"||kind=="Parry";

        public bool UsesWeaponGrip => spellGrip;
        public bool UpperSpellActive => Time.time<upperUntil;

        public Vector3 SpellReleasePoint(bool right)
        {
            var subject=controls.subjects.FirstOrDefault(s=>s&&s.gameObject.activeInHierarchy);
            // Looks for a hand bone by either of two naming schemes. Without one, the player's Aim
            // is used.
            var hand=subject?subject.GetComponentsInChildren<Transform>().FirstOrDefault(t=>
                t.name==(right?"bone_HandR":"bone_HandL")||t.name==(right?"hand.R":"hand.L")):null;
            return hand?hand.position:player.Aim;
        }

        public void RemoveSpellPoseFits()
        {
            if(!controls||controls.subjects==null)return;
            foreach(var s in controls.subjects)if(s)
                foreach(var fit in s.GetComponents<SpellPoseFit>())if(fit.combat==this)Destroy(fit);
        }

        bool PlaySpellMotion(string key,float seconds,float start=0,float end=1,float blend=.14f)
        {
            var clip=Motion(key);
            if(clip==null)return false;
            // Keeps Study poses alive 0.12 s past the motion. The weapon grip stays only for
            // physical motions other than Throw.
            poseUntil=Time.time+seconds+.12f;
            spellGrip=PhysicalMotion(key)&&key!="Throw";
            foreach(var s in controls.subjects)
            {
                if(!s||!s.gameObject.activeInHierarchy||!s.animator.HasState(0,Animator.StringToHash("StudyAnim"+key)))continue;
                // Moving spells play on the MovingSpell layer when the controller has it, and fall
                // back to the base layer otherwise.
                int layer=movingSpell?s.animator.GetLayerIndex("MovingSpell"):0;
                if(layer<0)layer=0;
                string state="StudyAnim"+key;
                // The speed fits the chosen clip segment into seconds. For a 1.2 s clip played
                // from 0 to 0.44 over 0.22 s, the speed is 1.2 × 0.44 / 0.22 = 2.4. Zero seconds
                // freezes the clip.
                s.animator.SetFloat("PresentationSpeed",seconds>0?clip.length*(end-start)/seconds:0);
                if(layer>0)
                {
                    upperUntil=Time.time+seconds+.05f;
                    // The upper-body path keeps legs in locomotion. A subject still in a full-body
                    // Study state is sent back to the controller's state.
                    if(s.state.StartsWith("Study"))s.SetState(controls.state,.12f,true);
                }
                else
                {
                    // The full-body path takes over the subject's state and zeroes the upper layer
                    // so the two never mix.
                    s.state=state;
                    int upper=s.animator.GetLayerIndex("MovingSpell");
                    if(upper>=0)s.animator.SetLayerWeight(upper,0);
                    upperUntil=0;
                }
                // Re-entering the same state jumps straight to start. Otherwise it cross-fades
                // over the blend time, capped at 45% of the motion.
                if(s.animator.GetCurrentAnimatorStateInfo(layer).IsName(state))s.animator.Play(state,layer,start);
                else s.animator.CrossFadeInFixedTime(state,Mathf.Min(blend,seconds*.45f),layer,clip.length*start);
            }
            return true;
        }

        public float ActionWindup(StudyAbility a)
        {
            // Real casts of 0.2 s or longer wait their full cast time. Shorter ones get a windup
            // by motion kind.
            if(a.cast>=.2f)return a.cast;
            switch(MotionKind(a.id))
            {
                case "Strike":return .34f;
                case "Slam":return .4f;
                case "Sweep":return .38f;
                case "Parry":return .18f;
                default:return .3f;
            }
        }

        float ImpactPhase(string kind)
        {
            // Normalised clip position where the hit lands. It is later than the contact phase for
            // the same kind.
            if(kind=="Throw")return .6f;
            if(kind=="Sweep")return .57f;
            if(kind=="Slam")return .65f;
            if(kind=="Parry")return .22f;
            return .58f;
        }

        public void PrepareAbilityMotion(StudyAbility a)
        {
            // Instant abilities, except the leap, animate on the upper body so the player can keep
            // moving.
            movingSpell=a.cast<.2f&&a.id!="mjolnir-leap";
            int token=++motionToken;
            string kind=MotionKind(a.id);
            float windup=ActionWindup(a);
            if(kind=="Overhead"){PlaySpellMotion(kind,windup,0,ContactPhase(kind));return;}
            if(kind=="Parry"){PlaySpellMotion(kind,windup,0,ImpactPhase(kind));return;}
            // The windup splits into a lead-in and a contact segment of at most 0.18 s or 38% of
            // the windup. Strike's 0.34 s gives 0.129 s contact after a 0.211 s lead-in from 0 to
            // 0.34 of the clip.
            float contact=Mathf.Min(.18f,windup*.38f);
            if(PhysicalMotion(kind))PlaySpellMotion(kind,windup-contact,0,ContactPhase(kind));
            else PlaySpellMotion(kind+"Load",windup-contact);
            // The token lets a release or reset that happens before the lead-in ends skip the
            // contact segment.
            StartCoroutine(CompleteWindup(kind,windup,contact,token));
        }

        IEnumerator CompleteWindup(string kind,float duration,float contact,int token)
        {
            yield return new WaitForSeconds(duration-contact);
            if(token!=motionToken)yield break;
            // Physical kinds continue from contact to impact. Spells play the first 20% of their
            // Release clip.
            if(PhysicalMotion(kind))PlaySpellMotion(kind,contact,ContactPhase(kind),ImpactPhase(kind),.04f);
            else PlaySpellMotion(kind+"Release",contact,0,.2f,.06f);
        }

        public void ReleaseAbilityMotion(StudyAbility a)
        {
            // Raising the token cancels any pending CompleteWindup so it cannot replay over the
            // release.
            motionToken++;
            string kind=MotionKind(a.id);
            bool physical=PhysicalMotion(kind);
            // Physical releases resume from impact, or from contact for Overhead. Spell releases
            // resume at 0.2, where CompleteWindup stopped.
            float start=physical?(kind=="Overhead"?ContactPhase(kind):ImpactPhase(kind)):.2f;
            float seconds=kind=="Throw"?.42f:kind=="Slam"?.52f:kind=="Sweep"?.55f:kind=="Parry"?.55f:.48f;
            PlaySpellMotion(physical?kind:kind+"Release",seconds,start,1,.06f);
        }

        IEnumerator AutoAttackMotion(StudyAbility a,StudyUnit victim)
        {
            int revision=actionRevision;
            // autoWinding makes Busy true for the swing, which blocks a second swing and is
            // cleared by finally when the coroutine ends.
            autoWinding=true;
            PrepareAbilityMotion(a);
            int token=motionToken;
            try
            {
                yield return new WaitForSeconds(ActionWindup(a));
                // The swing lands only if no reset, newer motion or disarm happened and the target
                // is still valid.
                if(revision!=actionRevision||token!=motionToken||!autoAttack||!Validate(a,victim,out _))yield break;
                ReleaseAbilityMotion(a);
                Strike(victim,9,false,true);
                SpellFx(a.id,victim.Aim,.65f,1,null,0);
            }
            finally{autoWinding=false;}
        }

        void TickUpperBody()
        {
            foreach(var s in controls.subjects)
            {
                if(!s||!s.gameObject.activeInHierarchy)continue;
                int layer=s.animator.GetLayerIndex("MovingSpell");
                if(layer<0)continue;
                float goal=Time.time<upperUntil?1:0;
                // Moves the layer weight at 12 per second, so a full blend in or out takes about
                // 0.083 s.
                s.animator.SetLayerWeight(layer,Mathf.MoveTowards(s.animator.GetLayerWeight(layer),goal,Time.deltaTime*12));
            }
        }

        public void HoldLeapWeapon()
        {
            movingSpell=false;
            float contact=ContactPhase("Overhead");
            // Start and end are both the contact phase, so the speed becomes 0 and the pose holds
            // at the raised weapon.
            PlaySpellMotion("Overhead",.6f,contact,contact);
        }

        public void LowerLeapWeapon(float seconds)=>PlaySpellMotion("Overhead",seconds,ContactPhase("Overhead"),.68f);

        public void LandLeapWeapon()=>PlaySpellMotion("Overhead",.3f,.68f,1);

        public void ResetAbilityMotion()
        {
            // Clears every pending motion. Raising the token stops CompleteWindup, and Study poses
            // return to locomotion at once.
            upperUntil=0;movingSpell=false;motionToken++;spellGrip=true;poseUntil=0;
            foreach(var s in controls.subjects)
                if(s&&s.gameObject.activeInHierarchy&&s.state.StartsWith("Study"))s.SetState(controls.state,.2f,true);
        }

        public void BeginCastPresentation(StudyAbility a)
        {
            EndCastPresentation();
            // Only casts of 0.2 s or longer get a buildup cue, anchored on the right hand for
            // physical kinds and the left hand otherwise.
            if(a.cast<.2f)return;
            var cue=new GameObject("Cast buildup · "+a.name);cue.layer=29;
            castCue=cue.AddComponent<SpellCastCue>();
            castCue.owner=this;castCue.ability=a;
            var subject=controls.subjects.FirstOrDefault(s=>s&&s.gameObject.activeInHierarchy);
            bool right=PhysicalMotion(MotionKind(a.id));
            castCue.anchor=subject?subject.GetComponentsInChildren<Transform>().FirstOrDefault(t=>
                t.name==(right?"bone_HandR":"bone_HandL")||t.name==(right?"hand.R":"hand.L")):null;
            castCue.Build();
            liveEffects.Add(cue);
        }

        public void EndCastPresentation()
        {
            // Finish lets the cue end itself. It stays in liveEffects until destroyed.
            if(castCue)castCue.Finish();
            castCue=null;
        }

        public bool GroundTargeting => groundAbility!=null;

        public void ConfigureGroundAbilities()
        {
            var leap=Ability("mjolnir-leap");
            // Changes the shared catalog entry, so Validate's Enemy and Ally checks do not apply
            // and the tooltip shows this text.
            leap.target="Ground";
            leap.adaptation="Choose a landing point with the ground marker, then left-click to leap. Right-click or Escape cancels. Range, footing and the jump arc must be clear.";
        }

        bool GroundReady(StudyAbility a,out string why)
        {
            // Validates against the player as the target, so the usual target and range checks
            // pass and only state, cooldown and resource can fail.
            if(!Validate(a,player,out why))return false;
            if(Busy){why="Already casting";return false;}
            if(Cooldown(a)>0){why=a.name+" is on cooldown";return false;}
            if(Time.time<globalUntil){why="Global cooldown";return false;}
            if(AbilityResource(a)<AbilityCost(a)){why="Not enough "+ResourceName(a);return false;}
            return true;
        }

        public bool BeginGroundTarget(StudyAbility a)
        {
            if(!GroundReady(a,out var why)){Say(why);return false;}
            CancelGroundTarget();
            // Starting ground targeting also disarms auto-attack. The marker stays hidden until
            // the pointer finds ground.
            groundAbility=a;groundPickFrame=Time.frameCount;autoAttack=false;
            var marker=new GameObject("Mjolnir Leap · choose landing");marker.layer=29;
            groundMarker=marker.AddComponent<LineRenderer>();
            groundMarker.loop=true;groundMarker.positionCount=80;groundMarker.widthMultiplier=.065f;groundMarker.numCornerVertices=4;
            groundMaterial=SpellSoftSurface.Material(Texture2D.whiteTexture);
            groundMarker.sharedMaterial=groundMaterial;groundMarker.enabled=false;
            Say("Mjölnir Leap: choose ground · left-click to leap · right-click / Esc to cancel");
            return true;
        }

        public void CancelGroundTarget()
        {
            groundAbility=null;
            if(groundMarker)Destroy(groundMarker.gameObject);
            if(groundMaterial)Destroy(groundMaterial);
            groundMarker=null;groundMaterial=null;
        }

        bool TickGroundTarget()
        {
            // True means ground targeting consumed this frame's input, and Update skips its normal
            // key and click handling.
            if(!GroundTargeting)return false;
            if(!player.Alive||controls.dead||TravelHud.MenuOpen||TravelHud.Typing||(RegionGodMode.Current&&RegionGodMode.Current.God)){CancelGroundTarget();return true;}
            if(Input.GetKeyDown(KeyCode.Escape)||Input.GetMouseButtonDown(1))
            {
                // Right-click or Escape cancels. escapeFrame stops the same Escape from clearing
                // the target too.
                escapeFrame=Time.frameCount;CancelGroundTarget();Say("Ground targeting cancelled");return true;
            }
            if(TravelHud.PointerBlocked()){groundMarker.enabled=false;return true;}
            var ray=controls.cameraControl.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition);
            // Nearest non-unit hit under the cursor on layer 29. With no hit the default result
            // has no collider and the marker stays hidden.
            var hit=Physics.RaycastAll(ray,600,1<<29,QueryTriggerInteraction.Ignore)
                .Where(h=>!h.collider.GetComponentInParent<StudyUnit>()).OrderBy(h=>h.distance).FirstOrDefault();
            groundMarker.enabled=hit.collider;
            if(!hit.collider)return true;
            bool valid=ValidateLeapPoint(hit.point,out var landing,out var why);
            groundDestination=landing;
            var color=valid?new Color(.3f,.82f,1,.85f):new Color(1,.19f,.1f,.85f);
            groundMarker.startColor=groundMarker.endColor=color;
            for(int i=0;i<80;i++)
            {
                float angle=i*Mathf.PI*2/80;
                // The 6 m ring matches the 6 m landing strike in RushTo. Points are snapped to
                // ground within 3 m of the landing height.
                var p=landing+new Vector3(Mathf.Cos(angle)*6,0,Mathf.Sin(angle)*6);
                if(Ground(p,out var g)&&Mathf.Abs(g.y-landing.y)<3)p.y=g.y;
                groundMarker.SetPosition(i,p+Vector3.up*.09f);
            }
            // The click that started targeting is ignored. An invalid spot shows its reason
            // instead of leaping.
            if(Time.frameCount>groundPickFrame&&Input.GetMouseButtonDown(0))
            {
                if(valid)ConfirmGroundTarget(groundDestination);
                else Say(why);
            }
            return true;
        }

        public bool ValidateLeapPoint(Vector3 point,out Vector3 destination,out string why)
        {
            destination=point;why="";
            var leap=Ability("mjolnir-leap");
            // Range is measured from the player to the picked point, with no radius allowance.
            if(Vector3.Distance(player.transform.position,point)>leap.range){why="Landing is out of range";return false;}
            // The ground found must sit within 1 m of the picked height.
            if(!Ground(point,out destination)||Mathf.Abs(point.y-destination.y)>1){why="Choose supported, dry, gently sloping ground";return false;}
            // Only the player's own colliders may overlap the 0.3 m landing capsule.
            if(Physics.OverlapCapsule(destination+Vector3.up*.45f,destination+Vector3.up*1.5f,.3f,1<<29,QueryTriggerInteraction.Ignore)
                .Any(c=>c.GetComponentInParent<StudyUnit>()!=player)){why="Not enough room to land";return false;}
            Vector3 start=player.transform.position,previous=start+Vector3.up*.85f;
            // The arc is split into 24 sphere casts of 0.3 m, rising from 0.85 m to a peak of 2.85
            // m, which matches the 2 m sine arc of RushTo.
            for(int i=1;i<=24;i++)
            {
                float u=i/24f;
                var p=Vector3.Lerp(start,destination,u)+Vector3.up*(.85f+Mathf.Sin(u*Mathf.PI)*2);
                if(Physics.SphereCastAll(previous,.3f,(p-previous).normalized,(p-previous).magnitude,1<<29,QueryTriggerInteraction.Ignore)
                    .Any(h=>!h.collider.GetComponentInParent<StudyUnit>())){why="Jump path is blocked";return false;}
                previous=p;
            }
            return true;
        }

        public bool ConfirmGroundTarget(Vector3 point)
        {
            if(groundAbility==null)return false;
            var a=groundAbility;
            // Readiness and the landing are checked again at confirmation.
            if(!GroundReady(a,out var why)||!ValidateLeapPoint(point,out var landing,out why)){Say(why);return false;}
            if(controls.hud.realm&&controls.hud.realm.Connected)
            {
                CancelGroundTarget();
                controls.hud.realm.ConfirmLeap(landing);
                return true;
            }
            CancelGroundTarget();
            casting=a;castTarget=player;castOrigin=player.transform.position;
            // The cast lasts at least 0.05 s. Unlike TryCastOn, the global cooldown is set only
            // when the leap resolves.
            castStart=Time.time;castEnd=Time.time+Mathf.Max(.05f,a.cast);
            int token=++castToken;
            var look=landing-player.transform.position;look.y=0;
            if(look.sqrMagnitude>.001f)player.transform.rotation=Quaternion.LookRotation(look);
            PrepareAbilityMotion(a);
            BeginCastPresentation(a);
            StartCoroutine(ResolveGroundLeap(a,landing,token));
            return true;
        }

        IEnumerator ResolveGroundLeap(StudyAbility a,Vector3 destination,int token)
        {
            yield return new WaitForSeconds(Mathf.Max(.05f,a.cast));
            if(token!=castToken)yield break;
            EndCastPresentation();casting=null;
            // The landing is validated a third time after the cast, and the corrected destination
            // replaces the stored one.
            if(!GroundReady(a,out var why)||!ValidateLeapPoint(destination,out destination,out why)){Say(why);yield break;}
            SpendAbilityResource(a);
            cooldowns[a.id]=Time.time+a.cooldown;
            globalUntil=Time.time+GlobalDuration;
            events.Add(a.id+" -> ground");
            Say(a.name);
            // The leap runs inside this coroutine, so the cast token no longer guards it.
            // actionRevision still does.
            yield return RushTo(destination,true);
        }

        public void InitializePresentations()
        {
            presentations=JsonUtility.FromJson<SpellPresentationCatalog>(Resources.Load<TextAsset>("Presentation/v01/spell-effects").text);
            if(!GetComponent<SpellInputModifiers>())gameObject.AddComponent<SpellInputModifiers>();
        }

        public GameObject PresentationPrefab(string id)
        {
            if(presentationPrefabs.TryGetValue(id,out var prefab))return prefab;
            // Missing ids throw. A null load result is still cached.
            prefab=SharedAssetLibrary.Load<GameObject>(presentations.entries.First(e=>e.id==id).path);
            presentationPrefabs[id]=prefab;
            return prefab;
        }

        public GameObject SpellFx(string id,Vector3 point,float seconds,float size=1,Transform follow=null,int legacy=-1,float radius=0)
        {
            // With useOriginalEffects on, any call that names a legacy index uses Fx instead.
            if(useOriginalEffects&&legacy>=0)return Fx(legacy,point,seconds,size);
            var entry=presentations.entries.First(x=>x.id==id);
            var prefab=PresentationPrefab(id);
            var root=new GameObject("Spell visual · "+entry.name);root.layer=29;
            root.transform.SetPositionAndRotation(point,player?player.transform.rotation:Quaternion.identity);
            // Clap, swing and eye effects are laid onto ground found within 5 m below, with slopes
            // under about 49° (normal y above 0.65), and tilted to the surface.
            if(entry.kind=="clap"||entry.kind=="swing"||entry.kind=="eye")
            {
                var ground=Physics.RaycastAll(point+Vector3.up*2,Vector3.down,5,1<<29,QueryTriggerInteraction.Ignore)
                    .Where(h=>!h.collider.GetComponentInParent<StudyUnit>()&&h.normal.y>.65f).OrderBy(h=>h.distance).FirstOrDefault();
                if(ground.collider)
                    root.transform.SetPositionAndRotation(ground.point+ground.normal*.12f,Quaternion.FromToRotation(Vector3.up,ground.normal)*root.transform.rotation);
            }
            var motion=root.AddComponent<SpellVisualMotion>();
            motion.id=id;motion.kind=entry.kind;motion.seconds=seconds;
            motion.unit=follow?follow.GetComponent<StudyUnit>():null;
            // An explicit radius wins. Otherwise Thunderclap uses 7, Ragnarok Swing 11 and
            // everything else 3.
            motion.radius=radius>0?radius:id=="thunderclap"?7:id=="ragnarok-swing"?11:3;
            motion.follow=follow;
            // A followed effect keeps its starting offset from the followed transform.
            motion.offset=follow?point-follow.position:Vector3.zero;
            if(prefab)
            {
                var fx=Instantiate(prefab,root.transform);
                fx.name="Purchased effect · "+prefab.name;
                fx.transform.localPosition=Vector3.zero;fx.transform.localRotation=Quaternion.identity;
                fx.transform.localScale*=entry.scale*size;
                foreach(var t in fx.GetComponentsInChildren<Transform>(true))t.gameObject.layer=29;
                foreach(var c in fx.GetComponentsInChildren<Collider>(true))c.enabled=false;
                foreach(var source in fx.GetComponentsInChildren<AudioSource>(true))source.enabled=false;
                foreach(var behaviour in fx.GetComponentsInChildren<MonoBehaviour>(true))behaviour.enabled=false;
                foreach(var l in fx.GetComponentsInChildren<Light>(true)){l.shadows=LightShadows.None;l.intensity=Mathf.Min(1.5f,l.intensity);}
                if(entry.kind=="cloud")
                {
                    fx.transform.localPosition=Vector3.up*5;
                    fx.transform.localScale=Vector3.Scale(fx.transform.localScale,new Vector3(3,.55f,3));
                }
                if(entry.kind=="clap")fx.transform.localScale=Vector3.Scale(fx.transform.localScale,new Vector3(1,.12f,1));
                if(entry.kind=="swing")
                {
                    fx.transform.localScale=Vector3.Scale(fx.transform.localScale,new Vector3(1,.1f,1));
                    fx.transform.localPosition=Vector3.up*.55f;
                }
                if(entry.id=="guard")fx.transform.localPosition=Vector3.forward*.65f;
                if(entry.kind=="cone")
                {
                    fx.transform.localPosition=Vector3.up*.7f;
                    fx.transform.localScale=Vector3.Scale(fx.transform.localScale,new Vector3(1,.55f,1));
                }
                if(entry.kind=="belt")fx.transform.localPosition=Vector3.up*.85f;
                if(entry.kind=="eye")
                {
                    fx.transform.localScale=Vector3.Scale(fx.transform.localScale,new Vector3(2,.45f,2));
                    fx.transform.localPosition=Vector3.up*.25f;
                }
                foreach(var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Systems are stopped and cleared before their settings change, then
                    // restarted, so no particles from the prefab's defaults remain.
                    ps.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main=ps.main;
                    main.maxParticles=Mathf.Min(220,main.maxParticles);
                    main.scalingMode=ParticleSystemScalingMode.Hierarchy;
                    main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
                    if(entry.kind=="cloud")main.startColor=new Color(.2f,.27f,.35f,.55f);
                    if(entry.kind=="clap")main.startColor=new Color(.4f,.78f,1,.7f);
                    if(entry.id=="mjolnir-leap"&&ps.name=="Smoke")motion.SoftenLandingDust(ps);
                    if((entry.kind=="cloud"||entry.kind=="eye")&&ps.name.IndexOf("Smoke",StringComparison.OrdinalIgnoreCase)>=0)motion.SoftenStormSmoke(ps);
                    // One-shot kinds stop looping. Clap bursts fire at 20% and swing bursts at 12%
                    // of their delays, start delays are capped at 0.08 and clap lifetimes at 0.6.
                    if(entry.kind=="contact"||entry.kind=="chain"||entry.kind=="clap"||entry.kind=="swing"||entry.kind=="line"||entry.kind=="cone"||id=="mjolnir-leap")
                    {
                        main.loop=false;
                        var emission=ps.emission;
                        var bursts=new ParticleSystem.Burst[emission.burstCount];
                        emission.GetBursts(bursts);
                        for(int i=0;i<bursts.Length;i++)
                        {
                            if(entry.kind=="clap")bursts[i].time*=.2f;
                            else if(entry.kind=="swing")bursts[i].time*=.12f;
                        }
                        emission.SetBursts(bursts);
                        main.startDelayMultiplier=Mathf.Min(main.startDelayMultiplier,.08f);
                        if(entry.kind=="clap")main.startLifetimeMultiplier=Mathf.Min(main.startLifetimeMultiplier,.6f);
                        if(ps.gameObject==fx&&entry.kind=="contact")main.startLifetimeMultiplier=Mathf.Max(main.startLifetimeMultiplier,.16f);
                    }
                    if(entry.kind=="storm")main.duration=1.35f;
                    ps.Play(false);
                }
                motion.particles=fx.GetComponentsInChildren<ParticleSystem>(true);
                motion.PrepareFade(fx);
            }
            else Debug.LogError("Spell presentation prefab missing: "+entry.name);
            motion.Build();
            liveEffects.Add(root);
            // An infinite duration is never auto-destroyed. The caller owns the object, as guard
            // visuals and persistent realm visuals do.
            if(!float.IsPositiveInfinity(seconds))Destroy(root,seconds);
            return root;
        }

        public void ContactVisual(string id,StudyUnit unit,float seconds=.8f)
        {
            if(unit)SpellFx(id,unit.Aim,seconds);
        }

        Field AddField(string id,Vector3 center,float radius,float duration,int effect)
        {
            // Stormcaller fields get the talent radius scale. Other fields keep the radius given.
            if(id=="thunderhead"||id=="storm-of-asgard"||id=="eye-of-the-storm")radius=BuffRadius(radius);
            var field=new Field{
            id=id,center=center,radius=radius,until=Time.time+duration,
            visual=SpellFx(id,center,duration,1,null,effect,radius)};
            fields.Add(field);
            return field;
        }
        void TickFields()
        {
            // Iterates backward so RemoveAt does not skip elements.
            for(int i=fields.Count-1;i>=0;i--)
            {
                var f=fields[i];
                if(Time.time>f.until){if(f.visual)Destroy(f.visual);fields.RemoveAt(i);continue;}
                // Each live field pulses at most once per second.
                if(Time.time<f.next)continue;f.next=Time.time+1;
                if(f.id=="hearth-rune")foreach(var u in Near(f.center,f.radius,true))u.warmUntil=Time.time+2;
                else if(f.id=="grounding-rod"){}
                else
                {
                    foreach(var u in Near(f.center,f.radius,true)){
                        // Eye of the Storm grants 1.2 s of immunity. Other fields grant 1.2 s of
                        // haste, and Storm of Asgard charges allies for 2 s every 2 s.
                        if(f.id=="eye-of-the-storm")u.immuneUntil=Time.time+1.2f;
                        else{u.hasteUntil=Time.time+1.2f;
                        if(f.id=="storm-of-asgard"&&Time.time>=f.nextCharge)GrantCharged(u,2);}
                    }
                    if(f.id=="storm-of-asgard"&&Time.time>=f.nextCharge)f.nextCharge=Time.time+2;
                    foreach(var u in Near(f.center,f.radius,false))
                        if(f.id=="eye-of-the-storm")u.slowUntil=Time.time+1.2f;
                        else{Strike(u,f.id=="ragnarok-swing"?15:8,true);
                            // A Ragnarok Swing pulse also arcs to one other electrified enemy
                            // within 7 m for 7.
                            if(f.id=="ragnarok-swing"){var n=Near(u.transform.position,7,false).FirstOrDefault(u2=>u2!=u&&Time.time<u2.electrifiedUntil);if(n){Line(u.Aim,n.Aim,.3f,.1f);Strike(n,7,true);}}}
                }
            }
            // Removes effects already destroyed by their own timers.
            liveEffects.RemoveAll(o=>!o);
        }

        IEnumerator EarthshakerVisual()
        {
            Vector3 origin=player.transform.position,forward=player.transform.forward;
            int revision=actionRevision;
            // Seven bursts, 2.4 m apart from 1 m ahead, out to 15.4 m, 0.055 s apart. Stops on
            // reset.
            for(int i=0;i<7;i++)
            {
                if(revision!=actionRevision)yield break;
                Vector3 p=origin+forward*(1+i*2.4f),g;
                if(Ground(p,out g))SpellFx("earthshaker",g,1.4f);
                yield return new WaitForSeconds(.055f);
            }
        }

        /// <summary>
        /// Uses the unscaled 30 m radius, while the buff itself uses the scaled radius.
        /// </summary>
        void BlessingVisual(){foreach(var u in Near(player.transform.position,30,true))SpellFx("thor-s-blessing",u.transform.position,12,1,u.transform,6);}

        public string RealmMotionKind(string ability)
        {
            return MotionKind(ability);
        }

        public void RefreshRealmTalents()
        {
            SyncTalents(false);
            RefreshSlots();
        }

        public bool RealmGroundInput()
        {
            return TickGroundTarget();
        }

        public void RealmBeam(Vector3 a,Vector3 b)
        {
            Line(a,b,0.35f,0.1f);
        }

        public GameObject RealmFieldVisual(string ability,Vector3 at,float duration)
        {
            var visual=SpellFx(ability,at,duration);
            // Clearing unit keeps the visual from tracking the combat unit.
            if(visual && visual.GetComponent<SpellVisualMotion>())visual.GetComponent<SpellVisualMotion>().unit=null;
            return visual;
        }

        public void RealmTravelPose(string phase)
        {
            // Maps the realm's up, down and other phases onto raise, lower and land.
            if(phase=="up")HoldLeapWeapon();
            else if(phase=="down")LowerLeapWeapon(.22f);
            else LandLeapWeapon();
        }

        public void RealmTravel(RealmTravel travel,SaltrockRealm realm)
        {
            StartCoroutine(RealmTravelMotion(travel,realm));
        }

        IEnumerator RealmTravelMotion(RealmTravel travel,SaltrockRealm realm)
        {
            bool previous=controls.testInput;var frame=controls.injected;
            // Saves input only for the first rush, the same as RushTo.
            if(!rushing){rushInput=previous;rushFrame=frame;}
            controls.testInput=true;controls.injected=default(TravelControls.InputFrame);
            rushing=true;bool lowered=false;
            var body=controls.Hero.GetComponent<CharacterController>();
            bool leap=travel.ability=="mjolnir-leap";if(leap)HoldLeapWeapon();
            Vector3 start=new Vector3(travel.origin.x,travel.origin.y,travel.origin.z);
            Vector3 end=new Vector3(travel.destination.x,travel.destination.y,travel.destination.z);
            try{
                while(realm.Connected&&realm.Self.hp>0&&realm.ServerNow<travel.end){
                    // Progress comes from server time, so the motion stays in step with the realm
                    // even when frames stall.
                    float u=Mathf.Clamp01((float)((realm.ServerNow-travel.start)/(travel.end-travel.start)));
                    if(leap&&!lowered&&u>.65f){lowered=true;LowerLeapWeapon(.22f);}
                    Vector3 p=Vector3.Lerp(start,end,u)+Vector3.up*(leap?Mathf.Sin(u*Mathf.PI)*3:0);
                    // Moves the body only when the realm does not hold input authority. The leap
                    // arc here peaks at 3 m.
                    if(!realm.InputAuthority)body.Move(p-controls.Hero.position);
                    yield return null;
                }
                if(realm.Connected&&realm.Self.hp>0){
                    if(!realm.InputAuthority)body.Move(end-controls.Hero.position);
                    if(leap)LandLeapWeapon();
                }
            }finally{rushing=false;controls.testInput=previous;controls.injected=frame;}
        }

        public void RealmHammer(Vector3 origin,Vector3 destination,Transform owner)
        {
            StartCoroutine(RealmHammerFlight(origin,destination,owner));
        }

        IEnumerator RealmHammerFlight(Vector3 origin,Vector3 destination,Transform owner)
        {
            var weapon=ThrownWeapon(hammerPrefab,origin);
            float start=Time.time;
            while(weapon&&Time.time-start<.9f)
            {
                // 0.45 s out and 0.45 s back, toward the owner 1 m up, or toward the origin if the
                // owner is gone.
                float u=(Time.time-start)/.45f;
                weapon.transform.position=u<=1?Vector3.Lerp(origin,destination,u):Vector3.Lerp(destination,owner?owner.position+Vector3.up:origin,u-1);
                weapon.transform.Rotate(0,0,720*Time.deltaTime);
                yield return null;
            }
            if(weapon)Destroy(weapon);
        }

        public void RealmImpactVisual(string ability,Vector3 point)
        {
            SpellFx(ability,point,ability=="hearth-rune"?20:.65f);
        }

        public GameObject RealmPersistentVisual(string ability,Transform subject)
        {
            // The visual never expires. The caller owns and destroys it.
            var visual=SpellFx(ability,subject.position+Vector3.up*.7f,float.PositiveInfinity,1,subject);
            visual.GetComponent<SpellVisualMotion>().unit=null;return visual;
        }

        public void RealmProjectile(string ability,Vector3 origin,Vector3 destination,Transform target,float duration,bool local)
        {
            // Local casts start at the player's hand. Remote ones use the server origin. The
            // duration is at least 0.05 s.
            StartCoroutine(RealmProjectileFlight(ability,local?SpellReleasePoint(ability!="seidr-spark"):origin,destination,target,Mathf.Max(.05f,duration)));
        }

        IEnumerator RealmProjectileFlight(string ability,Vector3 origin,Vector3 destination,Transform target,float duration)
        {
            var weapon=ability=="axe-throw"?ThrownWeapon(axePrefab,origin):ability=="sling-stone"?SlingStone(origin):
                SpellFx(ability,origin,duration+.2f);
            float start=Time.time;
            while(weapon&&Time.time-start<duration)
            {
                // A live target is tracked 0.7 m above its position.
                if(target)destination=target.position+Vector3.up*.7f;
                weapon.transform.position=Vector3.Lerp(origin,destination,(Time.time-start)/duration);
                yield return null;
            }
            if(weapon)Destroy(weapon);
        }

        public void RealmCast(RealmCastEvent message)
        {
            var a=catalog.abilities.FirstOrDefault(x=>x.id==message.ability);
            if(a==null)return;
            // start begins the cast motion. release ends it, except for the leap, whose pose
            // RealmTravel drives. Any other phase resets the motion.
            if(message.phase=="start"){
                casting=a;castStart=Time.time;castEnd=Time.time+message.duration;PrepareAbilityMotion(a);
            }else if(message.phase=="release"){
                casting=null;Say(a.name);
                if(a.id!="mjolnir-leap")ReleaseAbilityMotion(a);
            }else{casting=null;ResetAbilityMotion();}
        }

        public void RefreshRealmHud(RealmPlayer self,RealmEntity selected,double serverNow)
        {
            if(!Ready)return;
            mana=self.mana;rage=self.rage;
            if(TalentLevel!=self.level){TalentLevel=self.level;RefreshSlots();}
            // Server times are in milliseconds. An until 2500 ms after serverNow gives a local end
            // 2.5 s from now.
            if(self.cooldowns!=null)foreach(var c in self.cooldowns)cooldowns[c.ability]=Time.time+(float)Math.Max(0,(c.until-serverNow)/1000);
            globalUntil=Time.time+(float)Math.Max(0,(self.globalUntil-serverNow)/1000);
            // A realm entity gets a StudyUnit view the first time it is selected, and that view is
            // refreshed from server values.
            if(selected){if(!selected.combatView){selected.combatView=selected.gameObject.AddComponent<StudyUnit>();selected.combatView.combat=this;}
                var view=selected.combatView;view.displayName=selected.displayName;
                view.health=selected.health;view.maxHealth=selected.maxHealth;
                view.friendly=!selected.attackable;target=view;}else target=null;
            TickUpperBody();UpdateHud();
            if(casting==null&&!rushing&&Time.time>poseUntil)foreach(var s in controls.subjects)if(s&&s.state.StartsWith("Study"))s.SetState(controls.state,.2f,false);
            // Abilities the server has not marked learned are greyed on the bar.
            foreach(var slot in slots)if(slot.ability!=null&&!self.learned.Contains(slot.ability.id))slot.icon.color=new Color(.22f,.22f,.22f);
        }

        public void ResetRealmActions()
        {
            // Raises both counters so every pending coroutine and resolve stops, then clears all
            // local action state.
            actionRevision++;castToken++;autoAttack=autoWinding=rushing=false;casting=null;ClearQueue();CancelGroundTarget();EndCastPresentation();ResetAbilityMotion();
        }

        public void ClearRealmPresentation()
        {
            // Input is restored here because the rush coroutines are about to be stopped.
            if(rushing){controls.testInput=rushInput;controls.injected=rushFrame;}
            StopAllCoroutines();ResetRealmActions();target=null;cooldowns.Clear();
            globalUntil=0;SyncTalents(false);RefreshSlots();UpdateHud();
        }

        public int HammererRows { get; private set; }
        public int StormcallerRows { get; private set; }
        /// <summary>
        /// Needs Midgard's Hand, rage, a hammer or axe, and a Hammerer ability or Strike being
        /// cast.
        /// </summary>
        public bool MidgardProtected => HasTalent("midgard-s-hand") && rage > 0 && controls.weapon &&
            (equippedWeaponKind==WeaponKind.Hammer || equippedWeaponKind==WeaponKind.Axe) &&
            casting!=null && (casting.family=="Hammerer" || casting.id=="strike");
        /// <summary>Only this combat study's current/reserved action can be interrupted.</summary>
        public bool TryHostileInterrupt()
        {
            // A protected cast is immune. Otherwise only an active cast can be interrupted.
            if(MidgardProtected)return false;
            if(casting==null)return false;
            CancelCast("Interrupted");
            return true;
        }
        public bool HasTalent(string id)=>selectedTalents.Contains(id);
        public string TalentSummary => "Viking + selected talents";
        public string[] SelectedTalentIds => selectedTalents.ToArray();
        public StudyAbility[] LearnedAbilities=>catalog.abilities.Where(IsLearned).OrderBy(a=>a.family=="Viking"?0:1).ThenBy(a=>a.level).ToArray();
        public bool IsLearned(StudyAbility a)
        {
            // Once connected, the realm's learned list is authoritative.
            var realm=controls&&controls.hud?controls.hud.realm:null;
            if(realm&&realm.Connected&&realm.Self!=null)return a!=null&&realm.Self.learned.Contains(a.id);
            // Offline, an ability is learned at or below TalentLevel when it is Viking or its
            // talent is selected.
            return a != null && a.level<=TalentLevel && (a.family=="Viking" || HasTalent(a.id));
        }
        /// <summary>
        /// Talents change only when alive, out of combat, idle and not ground targeting.
        /// </summary>
        public bool CanChangeTalents => player && player.Alive && !controls.dead && !player.InCombat && !Busy && !GroundTargeting;
        /// <summary>
        /// 5 or more Hammerer rows give ×1.05, and Thunder Surge ×1.15.
        /// </summary>
        public float TalentAttackSpeed=>(HammererRows>=5?1.05f:1)*(Time.time<thunderSurgeUntil?1.15f:1);
        /// <summary>
        /// storm-blooded adds 10% damage below 40% health.
        /// </summary>
        public float TalentDamageScale=>HasTalent("storm-blooded") && player.health<player.maxHealth*.4f?1.1f:1;
        /// <summary>
        /// 5 or more Stormcaller rows add 10% radius.
        /// </summary>
        public float BuffRadius(float radius)=>radius*(StormcallerRows>=5?1.1f:1);
        public float AbilityRange(StudyAbility a)=>a.target=="Ally"?BuffRadius(a.range):a.range;
        public bool UsesRage(StudyAbility a)=>a.family=="Hammerer";
        /// <summary>
        /// Viking abilities are free. Others use the snapshot from baseCosts, falling back to the
        /// current cost.
        /// </summary>
        public float AbilityCost(StudyAbility a)=>a.family=="Viking"?0:System.Collections.Generic.CollectionExtensions.GetValueOrDefault(baseCosts,a.id,a.cost);
        public float AbilityResource(StudyAbility a)
        {
            var realm=controls.hud.realm;
            // While connected, server rage or mana is used. Hammerer abilities spend rage.
            if(realm&&realm.Connected&&realm.Self!=null)return UsesRage(a)?realm.Self.rage:realm.Self.mana;
            return UsesRage(a)?rage:mana;
        }
        public string ResourceName(StudyAbility a)=>a.family=="Viking"?"no resource":UsesRage(a)?"Rage":"Mana";
        /// <summary>
        /// Spending is clamped at 0.
        /// </summary>
        public void SpendAbilityResource(StudyAbility a){if(UsesRage(a))rage=Mathf.Max(0,rage-AbilityCost(a));else mana=Mathf.Max(0,mana-AbilityCost(a));}

        void InitializeTalents()
        {
            // Costs are captured before SyncTalents rewrites them.
            foreach(var a in catalog.abilities)baseCosts[a.id]=a.cost;
            SyncTalents(false);
            gameObject.AddComponent<TalentResourceHud>().combat=this;
        }
        public void SyncTalents(bool refresh=true)
        {
            var p=controls.hud;var plan=p.talentPlan;
            // Rebuilds the talent state from the HUD plan, normalised against the talent catalog.
            var cat=p.talentCatalog;plan.Normalize(cat);selectedTalents.Clear();selectedOptions.Clear();HammererRows=StormcallerRows=0;
            TalentLevel=plan.level;
            for(int r=0;r<plan.choices.Length;r++){int choice=plan.choices[r];
                // Rows whose choice is out of range or unlocked, or whose level exceeds
                // TalentLevel, are skipped.
                if(choice<0||choice>=plan.UnlockedSlots||cat.rows[r].level>TalentLevel)continue;
                int tree=plan.specializations[choice];if(tree<0||tree>=cat.specializations.Length)continue;
                var spec=cat.specializations[tree];if(spec.god!="Thor")continue;
                // The option icon is the talent id. Rows count toward the 5, 10 and 15 thresholds.
                var option=spec.options[r];selectedTalents.Add(option.icon);selectedOptions[option.icon]=option;
                if(spec.name=="Hammerer")HammererRows++;if(spec.name=="Stormcaller")StormcallerRows++;
            }
            foreach(var a in catalog.abilities)a.cost=AbilityCost(a);
            // During init and realm refresh only the talents are recomputed. Otherwise every
            // effect and action resets.
            if(!refresh)return;
            CancelCast("Talents updated");CancelBarDrag();autoAttack=false;actionRevision++;meleeTalentHits=0;thunderSurgeUntil=0;
            foreach(var f in fields)if(f.visual)Destroy(f.visual);
            fields.Clear();foreach(var fx in liveEffects)if(fx)Destroy(fx);
            liveEffects.Clear();
            foreach(var friend in units.Where(u=>u&&u.friendly))friend.ClearTalentEffects();
            RefreshSlots();
        }
        void TickTalentCombat()
        {
            bool combat=player.InCombat;
            // Leaving combat re-arms Son of Odin and clears the hit count. Rage decays at 5 per
            // second out of combat.
            if(!combat && wasInTalentCombat){sonOfOdinUsed=false;meleeTalentHits=0;}
            wasInTalentCombat=combat;if(!combat)rage=Mathf.Max(0,rage-Time.deltaTime*5);
        }
        public string TalentNotes(StudyAbility a)
        {
            // Names the talent that modifies each listed ability.
            var ids=a.id=="second-wind"?new[]{"thunder-surge"}:a.id=="axe-throw"?new[]{"bouncing-bolt"}:a.id=="strike"?new[]{"thunder-strike"}:a.id=="ward-of-the-ancestors"?new[]{"storm-ward"}:a.id=="sea-legs"?new[]{"storm-legs"}:a.id=="seidr-spark"?new[]{"thunder-spark"}:a.id=="guard"?new[]{"thor-s-aegis"}:new string[0];
            var notes=ids.Where(HasTalent).Select(id=>selectedOptions[id].name+": "+selectedOptions[id].text).ToList();
            if(HasTalent("midgard-s-hand") && (a.id=="strike" || a.family=="Hammerer"))notes.Add("Midgard's Hand requires a two-handed hammer or axe. The current Runeblade is a sword.");
            return notes.Count==0?"":"\n\n<color=#d9b56e>Selected talent effects</color>\n"+string.Join("\n\n",notes);
        }
        public string TalentOptionStatus(TalentSpecialization spec,TalentOption option)
        {
            if(spec.god!="Thor")return "Planner only: this specialization has no playable ability implementation yet.";
            if(option.icon=="midgard-s-hand")return "Requires a two-handed hammer or axe and Rage. The currently equipped Runeblade is a sword; this talent does not apply to it.";
            var realm=controls.hud.realm;
            return realm&&realm.Connected?"Applied by the realm server when selected.":"Connected to this local combat preview when selected.";
        }
        /// <summary>
        /// Each gain adds 8 rage, 12 below 40% health with storm-blooded, capped at 100.
        /// </summary>
        void GainRage(){float gain=8;if(HasTalent("storm-blooded")&&player.health<player.maxHealth*.4f)gain*=1.5f;rage=Mathf.Min(100,rage+gain);}
        void RegisterMeleeHit(StudyUnit target)
        {
            meleeTalentHits++;
            // Every third melee hit jumps a shock with charged-blows.
            if(HasTalent("charged-blows")&&meleeTalentHits%3==0)JumpShock(target,1);
        }
        public void ApplyTalentShock(StudyUnit target,int count=1)
        {
            if(!target || !target.Alive)return;
            for(int i=0;i<count;i++)target.Shock();
            if(HasTalent("static-bond"))
            {
                // static-bond charges the nearest friendly unit within 30 m for 10 s.
                var other=Near(target.transform.position,30,true).OrderBy(u=>Vector3.Distance(u.transform.position,target.transform.position)).FirstOrDefault();
                if(other)GrantCharged(other,10);
            }
        }
        public void GrantCharged(StudyUnit ally,float duration)
        {
            // 10 or more Stormcaller rows add 4 s.
            ally.chargedUntil=Time.time+duration+(StormcallerRows>=10?4:0);
            ally.overcharged=HasTalent("overcharge");ally.chargedShocks=StormcallerRows>=15;
        }
        void JumpShock(StudyUnit source,int baseJumps)
        {
            // conduit adds a jump. Each jump goes up to 8 m from the last unit hit, to a unit in
            // sight of it.
            int jumps=baseJumps+(HasTalent("conduit")?1:0);var hit=new HashSet<StudyUnit>{source};StudyUnit from=source;
            for(int i=0;i<jumps;i++)
            {
                var next=Near(from.transform.position,8,false).Where(u=>!hit.Contains(u)&&Visible(from,u)).OrderBy(u=>Vector3.Distance(u.transform.position,from.transform.position)).FirstOrDefault();
                if(!next)break;hit.Add(next);Line(from.Aim,next.Aim,.3f,.1f);
                // conduit scales jump damage by 1.2 per jump: 9.6, then 11.52.
                float damage=8*(HasTalent("conduit")?Mathf.Pow(1.2f,i+1):1);next.Hit(damage*player.DamageScale*TalentDamageScale,player,true);ApplyTalentShock(next);from=next;
            }
        }
        void AfterTalentAbility(StudyAbility a,StudyUnit target)
        {
            if(HasTalent("rolling-thunder") && (a.target=="Ally"||a.target=="Self") && target&&target.friendly)
                foreach(var other in catalog.abilities.Where(x=>x.family=="Stormcaller"))if(cooldowns.ContainsKey(other.id))cooldowns[other.id]=Mathf.Max(Time.time,cooldowns[other.id]-1);
        }
        public bool TrySurviveWithOdin(float damage)
        {
            // Needs 15 Hammerer rows, works once per combat, and only against lethal damage.
            if(HammererRows<15 || sonOfOdinUsed || damage<player.health)return false;
            // Leaves the player at 1 health in combat for 6 s and triggers a thunderclap.
            sonOfOdinUsed=true;player.health=1;player.combatUntil=Time.time+6;wasInTalentCombat=true;player.slowUntil=0;
            foreach(var u in Near(player.transform.position,7,false)){Strike(u,18,true);Push(u,3);}
            SpellFx("thunderclap",player.transform.position,.9f);FloatText(player,"SON OF ODIN",new Color(1,.8f,.3f));
            return true;
        }
        IEnumerator BouncingAxe(StudyUnit first)
        {
            int revision=actionRevision;var hit=new HashSet<StudyUnit>();StudyUnit next=first;Vector3 from=SpellReleasePoint(true);
            // Up to 3 throws. Each next target must be within 10 m of the last hit and in the
            // player's sight.
            for(int i=0;i<3&&next&&next.Alive;i++)
            {
                var weapon=ThrownWeapon(axePrefab,from);float age=0,travel=ProjectileTravelSeconds(from,next.Aim);
                while(next&&next.Alive&&age<travel)
                {
                    if(revision!=actionRevision){if(weapon)Destroy(weapon);yield break;}
                    age+=Time.deltaTime;if(weapon)weapon.transform.position=Vector3.Lerp(from,next.Aim,age/travel);yield return null;
                }
                if(weapon)Destroy(weapon);if(revision!=actionRevision)yield break;
                if(!next||!next.Alive)yield break;
                // Each hit slows for 3 s and deals 22, gaining rage.
                next.slowUntil=Time.time+3;if(Strike(next,22,true)>0)GainRage();hit.Add(next);from=next.Aim;
                next=Near(next.transform.position,10,false).Where(u=>!hit.Contains(u)&&Visible(player,u)).OrderBy(u=>Vector3.Distance(from,u.Aim)).FirstOrDefault();
            }
        }
        void CastTalentWard(StudyUnit target)
        {
            // storm-ward wards up to 3 units, the target first and then the nearest.
            var targets=HasTalent("storm-ward")
                ?Near(target.transform.position,BuffRadius(12),true).OrderBy(u=>u==target?0:1).ThenBy(u=>Vector3.Distance(u.transform.position,target.transform.position)).Take(3)
                :new[]{target};
            foreach(var u in targets){u.Shield(45,4);u.stormShield=HasTalent("storm-ward");SpellFx("ward-of-the-ancestors",u.transform.position,4,1,u.transform,3);}
        }
        void CastTalentGuard()
        {
            // Guards the player, plus with thor-s-aegis allies within 50° behind. The guard never
            // expires.
            foreach(var u in Near(player.transform.position,BuffRadius(12),true).Where(u=>u==player ||
                (HasTalent("thor-s-aegis")&&Vector3.Angle(-player.transform.forward,u.transform.position-player.transform.position)<=50)))
            {
                u.guardUntil=float.PositiveInfinity;SpellFx("guard",u.Aim,float.PositiveInfinity,1,u.transform,3);
            }
        }

        readonly Dictionary<StudyUnit,WorldPlate> worldPlates=new Dictionary<StudyUnit,WorldPlate>();
        void LateUpdate()
        {
            if(Ready)RefreshWorldNameplates();
        }
        void RefreshWorldNameplates()
        {
            if(!controls||!controls.hud||!controls.hud.root)return;
            // The layer is built lazily and placed first so the other HUD draws above the
            // nameplates.
            if(!nameplateLayer)
            {
                nameplateLayer=R(controls.hud.root,"World unit nameplates",Vector2.one*.5f,Vector2.zero,Vector2.zero);
                nameplateLayer.anchorMin=Vector2.zero;nameplateLayer.anchorMax=Vector2.one;
                nameplateLayer.offsetMin=nameplateLayer.offsetMax=Vector2.zero;
                nameplateLayer.SetAsFirstSibling();
            }
            nameplateLayer.gameObject.SetActive(Ready&&!TravelHud.MenuOpen);
            if(!nameplateLayer.gameObject.activeSelf)return;
            // Plates of units gone from the units list are destroyed.
            foreach(var stale in worldPlates.Keys.Where(u=>!u||!units.Contains(u)).ToArray())
            {
                if(worldPlates[stale].root)Destroy(worldPlates[stale].root.gameObject);worldPlates.Remove(stale);
            }
            var cam=controls.cameraControl.GetComponent<Camera>();
            foreach(var u in units)
            {
                if(!u || u==player)continue;
                var screen=cam.WorldToScreenPoint(u.Aim+Vector3.up*.8f);
                // Plates show for live units within 45 m of the camera and on screen.
                bool visible=u.Alive&&u.gameObject.activeInHierarchy&&
                    Vector3.Distance(cam.transform.position,u.transform.position)<=45&&screen.z>0&&
                    cam.pixelRect.Contains(screen);
                if(!worldPlates.TryGetValue(u,out var plate))
                {
                    // A plate is created only once its unit is visible.
                    if(!visible)continue;
                    plate=new WorldPlate();
                    plate.root=R(nameplateLayer,"Nameplate · "+u.displayName,Vector2.one*.5f,Vector2.zero,new Vector2(170,46));
                    plate.border=Panel(plate.root,"Iron border",Vector2.zero,new Vector2(170,46),new Color(.34f,.31f,.25f));
                    Panel(plate.root,"Dark inset",Vector2.zero,new Vector2(166,42),new Color(.025f,.023f,.025f,.94f));
                    Panel(plate.root,"Health track",new Vector2(0,-9),new Vector2(154,12),new Color(.09f,.018f,.018f));
                    plate.fill=Panel(plate.root,"Health",new Vector2(-75,-9),new Vector2(150,8),new Color(.65f,.055f,.035f));
                    plate.fill.rectTransform.pivot=new Vector2(0,.5f);
                    Panel(plate.fill.transform,"Health sheen",new Vector2(0,2.5f),new Vector2(150,2),new Color(1,1,1,.12f),new Vector2(0,.5f)).rectTransform.pivot=new Vector2(0,.5f);
                    plate.name=Label(plate.root,u.displayName,new Vector2(0,10),new Vector2(162,22),14,Color.white);
                    plate.name.fontStyle=FontStyles.Bold;plate.name.outlineWidth=.18f;
                    plate.name.outlineColor=Color.black;plate.name.textWrappingMode=TextWrappingModes.NoWrap;
                    plate.name.overflowMode=TextOverflowModes.Ellipsis;
                    worldPlates.Add(u,plate);
                }
                plate.root.gameObject.SetActive(visible);
                if(!visible)continue;
                var canvas=controls.hud.canvas;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(nameplateLayer,
                    screen,canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera,
                    out var local);
                plate.root.anchoredPosition=local;
                bool selected=u==target;
                plate.border.color=selected?new Color(.95f,.77f,.32f):new Color(.34f,.31f,.25f);
                plate.name.text=u.displayName;
                plate.name.color=selected?new Color(1,.85f,.39f):u.friendly?new Color(.65f,1,.7f):Color.white;
                plate.fill.color=u.friendly?new Color(.08f,.48f,.19f):new Color(.65f,.055f,.035f);
                // 30 of 100 health gives a 45 px bar. Max(1) avoids division by zero.
                float width=150*Mathf.Clamp01(u.health/Mathf.Max(1,u.maxHealth));
                plate.fill.rectTransform.sizeDelta=new Vector2(width,8);
                plate.fill.transform.GetChild(0).GetComponent<RectTransform>().sizeDelta=new Vector2(width,2);
            }
        }

        /// <summary>
        /// A timed area effect pulsed by TickFields. next and nextCharge pace its pulses and charge
        /// grants.
        /// </summary>
        public sealed class Field
        {
            public string id;
            public Vector3 center;
            public float radius, until, next, nextCharge;
            public int charges;
            public GameObject visual;
        }

        /// <summary>
        /// Holds the UI parts of one of the 20 bar slots.
        /// </summary>
        sealed class Slot
        {
            public UnityEngine.UI.Button button;
            public RawImage icon;
            public Image cooldown;
            public CombatCooldownSweep globalCooldown;
            public Image queue;
            public TMP_Text timer;
            public StudyAbility ability;
            public StudyHover hover;
        }

        /// <summary>
        /// Holds the UI parts of one world nameplate.
        /// </summary>
        sealed class WorldPlate
        {
            public RectTransform root; public Image border, fill; public TMP_Text name;
        }

        /// <summary>
        /// Weapon kinds. Only hammer and axe enable Midgard's Hand.
        /// </summary>
        public enum WeaponKind
        {
            Sword = 0,
            Hammer = 1,
            Axe = 2,
        }
    }
}
