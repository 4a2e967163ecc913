/*
 * Builds and refreshes the travel HUD's secondary panels: the 40-slot backpack, the spellbook
 * page, the dock tooltip, the equipment page with its portrait camera, and the travel and
 * skiff-cargo controls. BuildAuxiliaryWindows and BuildTravel create the widgets once and leave
 * most of them hidden. UpdateDock, RefreshEquipmentStats and UpdateEquipmentCamera rewrite them
 * from current game state each time they are called. Inventory reads come from realm.Self when a
 * realm is connected and has a self, and otherwise from Net.NetworkWorld. The field bagSelection
 * is shared: SelectBagItem sets it, ToggleBackpack clears it, and UpdateDock shows it.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed partial class TravelHud : MonoBehaviour
    {
        void BuildAuxiliaryWindows()
        {
            bagWindow = AuxiliaryWindow("Backpack window", -253, 376, 470, 460, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172, 422, 260, 35, 23, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398, 422, 80, 28, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235, 378, 380, 27, 15, TextAlignmentOptions.Center, Silver);
            // The 40 slots form an 8-column by 5-row grid at 48-unit pitch; slot 9, for example,
            // lands in column 1, row 1, at x 113, y 278. bagItems and bagQuantities are filled in
            // slot order, and UpdateDock indexes them 0–39, so both lists must keep exactly this
            // count.
            for (int i = 0; i < 40; i++)
            {
                // A per-iteration copy, so each click lambda keeps its own slot number instead of
                // sharing the loop counter.
                int slot = i;
                var button = Button(bagWindow, "", 65 + i % 8 * 48, 326 - i / 8 * 48, 42, 42, () => SelectBagItem(slot));
                button.name = "Inventory slot " + i;
                Fill(button.transform, "Slot lower edge", 0, -20, 42, 1, Silver, Vector2.one * .5f);
                var emblem = Rect(button.transform, "Item emblem", 0, 0, 26, 26, Vector2.one * .5f).gameObject.AddComponent<Image>();
                emblem.color = Silver;
                // The emblem ignores raycasts so clicks fall through to the slot button beneath
                // it.
                emblem.raycastTarget = false;
                emblem.gameObject.SetActive(false);
                bagItems.Add(emblem);
                bagQuantities.Add(Text(button.transform, "", 8, -10, 28, 15, 11, TextAlignmentOptions.Right, null, Vector2.one * .5f));
            }
            bagFooter = Text(bagWindow, "", 235, 82, 420, 24, 14, TextAlignmentOptions.Center, Gold);
            bagDetail = Text(bagWindow, "", 235, 42, 420, 52, 14, TextAlignmentOptions.Center);
            bagDetail.textWrappingMode = TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);

            journalWindow = AuxiliaryWindow("Journal window", 0, 25, 610, 500, Vector2.one * .5f);
            journalTitle = Text(journalWindow, "SPELLBOOK", 282, 460, 470, 40, 25, TextAlignmentOptions.Center, Gold);
            Button(journalWindow, "Close", 548, 460, 80, 28, CloseAuxiliary);
            journalBody = Text(journalWindow, "", 305, 258, 540, 320, 17, TextAlignmentOptions.TopLeft);
            journalBody.textWrappingMode = TextWrappingModes.Normal;
            // Eight spell buttons in two columns of four rows; slot 5 gives row 2, column 1, so x
            // 445, y 243. names and kinds need at least eight entries, and each icon loads from
            // Resources at "Icons/spell_" plus the kind.
            for (int i = 0; i < 8; i++)
            {
                int slot = i, row = i / 2, column = i % 2;
                var button = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258, 64, () => Notify(names[slot] + " · Use action slot " + (slot + 1)));
                button.name = "Spellbook " + names[i];
                DockArt(button.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), -99, 0, 40, 40);
                Text(button.transform, names[i], 24, 10, 170, 27, 15, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(button.transform, "Action slot " + (i + 1), 24, -14, 170, 22, 12, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
                spellRows.Add(button.gameObject);
            }
            Text(journalWindow, "", 305, 55, 535, 25, 14, TextAlignmentOptions.Center);
            journalWindow.gameObject.SetActive(false);

            dockTip = AuxiliaryWindow("Dock tooltip", -184, 189, 342, 84, new Vector2(1, 0));
            // The tooltip is taken out of blocks, the list that BuildTravel adds travelPanel to,
            // so it is handled apart from those entries.
            blocks.Remove(dockTip);
            dockTipText = Text(dockTip, "", 171, 42, 312, 66, 14, TextAlignmentOptions.Center);
            dockTipText.textWrappingMode = TextWrappingModes.Normal;
            dockTip.gameObject.SetActive(false);
        }
        /// <summary>
        /// Toggles the backpack and hides the core window, the world map and any auxiliary window,
        /// so the bag opens alone.
        /// </summary>
        public void ToggleBackpack()
        {
            // Read before CloseAuxiliary and the other SetActive calls run, so the toggle follows
            // the state the player saw when clicking.
            bool open = !bagWindow.gameObject.activeSelf;
            CloseAuxiliary();
            // Clearing the selection makes UpdateDock fall back to its default prompt on the
            // freshly opened or closed bag.
            window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false); bagSelection = "";
            bagWindow.gameObject.SetActive(open);
        }
        public void OpenJournal(int section)
        {
            // Maps journal sections to core pages: 0 opens page 1, 1 opens page 3, and any other
            // value opens page 4.
            OpenCore(section == 1 ? 3 : section == 0 ? 1 : 4, true);
        }

        /// <summary>
        /// Writes the detail line for a clicked slot; UpdateDock shows it on its next call.
        /// </summary>
        void SelectBagItem(int slot)
        {
            // Realm data takes precedence, and the early return keeps the offline inventory from
            // overwriting that text.
            if (realm && realm.Connected && realm.Self != null)
            {
                var stacks = realm.Self.inventory;
                // A slot past the end of the realm stacks array reads as empty, since realm
                // inventories can be shorter than the 40-slot grid.
                bagSelection = slot < stacks.Length
                    ? ItemName(stacks[slot].item) + " ×" + stacks[slot].count +
                        (stacks[slot].bound ? " · Soulbound" : " · Tradeable")
                    : "Empty inventory slot";
                return;
            }
            var inventory = Net.NetworkWorld.InventoryItems;
            // Offline, the array may be null or hold null entries, and either case, like an index
            // past its end, counts as an empty slot.
            bagSelection = inventory != null && slot < inventory.Length && inventory[slot] != null
                ? ItemCatalog.Name(inventory[slot].id) + " ×" + inventory[slot].count : "Empty inventory slot";
        }
        /// <summary>
        /// Syncs the backpack grid, its counters and the dock tooltip with current state; a
        /// connected realm hands the grid off to UpdateRealmBackpack.
        /// </summary>
        void UpdateDock()
        {
            if (realm && realm.Connected && realm.Self != null) { UpdateRealmBackpack(); return; }
            var items = Net.NetworkWorld.InventoryItems;
            int occupied = 0;
            for (int i = 0; i < 40; i++)
            {
                // Slots past the end of the array or holding null hide their emblem, so stale
                // icons from earlier calls are cleared.
                bool item = items != null && i < items.Length && items[i] != null;
                bagItems[i].gameObject.SetActive(item);
                // Quantity shows only for stacks above one: count 1 leaves the label blank, count
                // 3 shows "3".
                bagQuantities[i].text = item && items[i].count > 1 ? items[i].count.ToString() : "";
                if (item)
                {
                    occupied++;
                    bagItems[i].color = ItemCatalog.Tint(items[i].id);
                }
            }
            bagCount.text = occupied + " / 40";
            bagFooter.text = Net.NetworkWorld.Active
                ? "Gold " + Net.NetworkWorld.Gold + "   ·   " + occupied + " / 40 spaces"
                : "Offline inventory · " + occupied + " / 40 spaces";
            // Precedence is the player's selection, then the empty-bag message, then the prompt to
            // select.
            bagDetail.text = bagSelection.Length > 0 ? bagSelection
                : occupied == 0 ? "Your backpack is empty." : "Select an item to inspect it.";
            bool hint = false;
            // The first hint rectangle under the mouse wins; when none matches, dockTipText keeps
            // its last text and only visibility changes.
            foreach (var entry in dockHints)
                if (RectTransformUtility.RectangleContainsScreenPoint(entry.Item1, Input.mousePosition))
                {
                    hint = true;
                    dockTipText.text = entry.Item2;
                    break;
                }
            // The tooltip stays hidden while the world map, the core window or any auxiliary
            // window is open, even with the mouse over a hint area.
            dockTip.gameObject.SetActive(hint && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf && !AuxiliaryOpen);
        }
        /// <summary>
        /// Lays out the equipment page inside coreBody; the slot clicks call RenderCore, which is
        /// expected to rebuild the page so labels reflect the new flags.
        /// </summary>
        void EquipmentPage()
        {
            // The portrait camera, its render texture and its fill light are created once and
            // reused on later page builds.
            if (!equipmentCamera)
            {
                equipmentTexture = new RenderTexture(512, 640, 24) { name = "Full character equipment portrait", antiAliasing = 2 };
                owned.Add(equipmentTexture);
                equipmentCamera = new GameObject("Equipment portrait camera").AddComponent<Camera>();
                equipmentCamera.targetTexture = equipmentTexture;
                equipmentCamera.clearFlags = CameraClearFlags.SolidColor;
                equipmentCamera.backgroundColor = new Color(.035f, .047f, .055f);
                // Camera and fill light both use mask 1 << 28, so they see and light only objects
                // on layer 28; the two masks must agree.
                equipmentCamera.cullingMask = 1 << 28;
                equipmentCamera.fieldOfView = 27;
                equipmentCamera.nearClipPlane = .03f;
                equipmentCamera.farClipPlane = 15;
                equipmentCamera.allowHDR = false;
                var isolation = equipmentCamera.gameObject.AddComponent<PortraitIsolation>();
                isolation.includeWeapons = true;
                var fill = new GameObject("Equipment portrait fill").AddComponent<Light>();
                fill.transform.SetParent(equipmentCamera.transform, false);
                fill.transform.localPosition = new Vector3(-.8f, 1, 0);
                fill.type = LightType.Point;
                fill.range = 12;
                fill.intensity = 6;
                fill.color = new Color(1, .91f, .78f);
                fill.cullingMask = 1 << 28;
                fill.shadows = LightShadows.None;
            }
            Text(coreBody, "VIKING", 520, 521, 380, 32, 24, TextAlignmentOptions.Center, Gold);
            var display = Rect(coreBody, "Full-body equipment view", 520, 354, 264, 310);
            var image = display.gameObject.AddComponent<RawImage>();
            image.texture = equipmentTexture;
            image.raycastTarget = false;
            MetalFrame(display.transform, 272, 318);
            Text(coreBody, "EQUIPMENT", 164, 510, 220, 29, 16, TextAlignmentOptions.Center, Silver);
            Text(coreBody, "ARMAMENT", 871, 510, 220, 29, 16, TextAlignmentOptions.Center, Silver);

            // Helmet and cloak have no-op handlers, and EquipmentSlot also makes kinds 0 and 2
            // non-interactive.
            EquipmentSlot("Helmet", "Empty", 0, 164, 437, false, () => { });
            EquipmentSlot("Body armor", controls.armor ? "Equipped" : "Unequipped", 1, 164, 319, controls.armor, () => {
                controls.armor = !controls.armor; controls.Equipment(); RenderCore();
            });
            EquipmentSlot("Cloak", "Empty", 2, 164, 201, false, () => { });
            EquipmentSlot("Special belt", controls.belt ? "Equipped" : "Unequipped", 3, 871, 422, controls.belt, () => {
                controls.belt = !controls.belt; controls.Equipment(); RenderCore();
            });
            EquipmentSlot("Weapon", controls.weapon ? "Twinwolf Runeblade" : "Unequipped", 4, 871, 275, controls.weapon, () => {
                controls.weapon = !controls.weapon; controls.Equipment(); RenderCore();
            });

            Button(coreBody, "Turn left", 405, 174, 113, 28, () => equipmentAngle -= 30);
            Button(coreBody, "Front", 520, 174, 78, 28, () => equipmentAngle = 0);
            Button(coreBody, "Turn right", 635, 174, 113, 28, () => equipmentAngle += 30);
            Divider(520, 141, 964);
            Text(coreBody, "CHARACTER STATS", 520, 127, 900, 24, 15, TextAlignmentOptions.Center, Gold);

            equipmentVitals = BodyText("", 195, 70, 292, 90);
            equipmentCombat = BodyText("", 520, 70, 292, 90);
            equipmentAttributes = BodyText("", 845, 70, 292, 90);
            RefreshEquipmentStats();
            coreFooter.text = "Click equipped armor, belt or weapon to preview its appearance. Helmet and cloak are empty.";
            UpdateEquipmentCamera();
        }
        /// <summary>
        /// Returns before the page has been built, since the three stat labels exist only after
        /// EquipmentPage.
        /// </summary>
        void RefreshEquipmentStats()
        {
            if (!equipmentVitals) return;
            var player = controls.world.player;
            // Combat figures need a ready combat preview; without one, absorption shows 0 and the
            // combat column shows a fallback line.
            var unit = combatPreview && combatPreview.Ready ? combatPreview.player : null;
            equipmentVitals.text = "Level  " + player.Level + "\n" +
                "Health  " + Mathf.CeilToInt(player.Health) + " / " + Mathf.CeilToInt(player.MaxHealth) + "\n" +
                "Mana  " + Mathf.CeilToInt(player.Mana) + " / 100\n" +
                "Absorption  " + (unit != null ? Mathf.CeilToInt(unit.shield) : 0);
            // DamageScale 1.25 displays as "25%". Reduction reads 30% and the attack interval 1.8
            // s only while Time.time is before braceUntil or hasteUntil.
            equipmentCombat.text = unit != null
                ? "Damage bonus  " + (((unit.DamageScale) - 1) * 100).ToString("0") + "%\n" +
                  "Damage reduction  " + (Time.time < unit.braceUntil ? "30%" : "0%") + "\n" +
                  "Attack interval  " + (Time.time < unit.hasteUntil ? "1.8 s" : "2.0 s") + "\n" +
                  "Movement  " + (controls.walking ? controls.walkSpeed : controls.runSpeed).ToString("0.0") + " m/s"
                : "Combat stats unavailable";
            equipmentAttributes.text = "Strength  —    Dexterity  —\n" +
                "Intelligence  —    Vitality  —\n" +
                "Armor  —    Critical chance  —\n" +
                "Gear stats not connected yet.";
        }
        /// <summary>
        /// Builds one slot: a framed button with a silhouette glyph, a title and a state label,
        /// plus a hover handler that writes to coreFooter.
        /// </summary>
        void EquipmentSlot(string title, string state, int kind, float x, float y, bool equipped, System.Action click)
        {
            // Anything right of the portrait's center x of 520 is a right-column slot, and its
            // button is placed outward and its labels inward. Helmet at x 164 puts the button at
            // 110 and the labels at 242; Weapon at x 871 puts them at 925 and 793.
            bool right = x > 520;
            float slotX = x + (right ? 54 : -54), labelX = x + (right ? -78 : 78);
            var button = Button(coreBody, "", slotX, y, 79, 79, click);
            button.name = "Equipment slot · " + title;
            MetalFrame(button.transform, 86, 86);
            var glyph = Rect(button.transform, "Equipment silhouette", 0, 0, 62, 62, Vector2.one * .5f).gameObject.AddComponent<EquipmentSlotGlyph>();
            glyph.kind = kind; glyph.color = equipped ? Gold : new Color(.35f, .39f, .42f); glyph.raycastTarget = false;
            button.interactable = kind != 0 && kind != 2;
            Text(coreBody, title, labelX, y + 16, 180, 24, 16, TextAlignmentOptions.Center, Gold);
            Text(coreBody, state, labelX, y - 14, 180, 24, 13, TextAlignmentOptions.Center, equipped ? TextColor : Silver);
            button.gameObject.AddComponent<CoreWikiHover>().show = () => {
                coreFooter.text = kind == 0 || kind == 2 ? title + " · No item equipped." :
                    kind == 1 ? "Body armor · Complete appearance set. Click to equip or remove." :
                    kind == 3 ? "Special belt · Click to equip or remove." :
                    "Twinwolf Runeblade · Two-handed weapon. Click to equip or remove.";
            };
        }
        /// <summary>
        /// Points the portrait camera at the active character; it renders only while the core
        /// window shows section 0.
        /// </summary>
        void UpdateEquipmentCamera()
        {
            if (!equipmentCamera) return;
            bool visible = CoreOpen && CoreSection == 0;
            equipmentCamera.enabled = visible;
            if (!visible || !controls.Ready) return;
            // Subject index 2 is used when controls.third is set, and index 1 otherwise.
            var subject = controls.subjects[controls.third ? 2 : 1];
            equipmentCamera.GetComponent<PortraitIsolation>().SetSubject(subject);
            var weapons = subject.appearance.weapon ?? System.Array.Empty<Renderer>();
            // Weapon renderers and disabled or inactive parts are left out of the bounds, so the
            // framing follows the body rather than a long blade.
            var renderers = subject.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy && !weapons.Contains(r)).ToArray();
            // With nothing visible to frame, the camera keeps its last position.
            if (renderers.Length == 0) return;
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            // Sets distance so about 61% of the subject's height, at least 1.7, fills half the
            // view height. For a 1.8 m subject at 27° FOV: 1.098 / tan 13.5° ≈ 4.57 m.
            float distance = Mathf.Max(1.7f, bounds.size.y) * .61f / Mathf.Tan(equipmentCamera.fieldOfView * Mathf.Deg2Rad * .5f);
            // equipmentAngle moves in 30° steps from the turn buttons and rotates about world up
            // from the subject's facing.
            Vector3 direction = Quaternion.AngleAxis(equipmentAngle, Vector3.up) * subject.transform.forward;
            equipmentCamera.transform.position = bounds.center + direction * distance + Vector3.up * .03f;
            equipmentCamera.transform.LookAt(bounds.center);
        }

        /// <summary>
        /// "Storm Caller" becomes "storm-caller" to match resource file names.
        /// </summary>
        string ArtKey(string name) { return name.ToLowerInvariant().Replace(" ", "-"); }
        /// <summary>
        /// Draws a god emblem with a half-size path badge offset down and right. At size 80, the
        /// badge is 40 wide and centered at x + 29.6, y − 24.8.
        /// </summary>
        void PathIdentity(Transform parent, string god, string spec, float x, float y, float size)
        {
            var emblem = CoreIcon(parent, "Presentation/v01/Gods/" + ArtKey(god), x, y, size);
            emblem.rectTransform.anchorMin = emblem.rectTransform.anchorMax = Vector2.one * .5f;
            MetalFrame(emblem.transform, size + 4, size + 4);
            var second = CoreIcon(parent, "Presentation/v01/Paths/" + ArtKey(spec), x + size * .37f, y - size * .31f, size * .5f);
            second.rectTransform.anchorMin = second.rectTransform.anchorMax = Vector2.one * .5f;
            MetalFrame(second.transform, size * .5f + 3, size * .5f + 3);
        }
        void BuildTravel()
        {
            travelPanel = Rect(root, "Travel controls", 173, 249, 310, 112, new Vector2(0, 0));
            // The travel panel joins blocks, the same list the dock tooltip was taken out of.
            blocks.Add(travelPanel);
            Fill(travelPanel, "Travel backing", 155, 56, 310, 112, Iron);
            MetalFrame(travelPanel, 316, 118);
            Button(travelPanel, "Wolf · Z", 60, 79, 99, 30, () => controls.vehicles.BeginMount());
            Button(travelPanel, "Skiff · R", 173, 79, 108, 30, () => controls.vehicles.SummonBoat());
            Button(travelPanel, "Cargo", 269, 79, 69, 30, ToggleCargo);
            leaveBoat = Button(travelPanel, "Leave · Space", 77, 40, 140, 29, () => controls.vehicles.LeaveBoat());
            crewPreview = Button(travelPanel, "Test second rower", 230, 40, 146, 29, () => controls.vehicles.ToggleTestCompanion());
            travelReadout = Text(travelPanel, "Right-click a nearby skiff to board", 155, 11, 295, 19, 11, TextAlignmentOptions.Center, Silver);

            travelCast = Rect(root, "Travel interaction bar", 0, 301, 365, 47, new Vector2(.5f, 0));
            MetalFrame(travelCast, 373, 55);
            Fill(travelCast, "Cast backing", 182, 23, 365, 47, Iron);
            travelCastFill = Fill(travelCast, "Boarding progress", 2, 4, 357, 8, Gold);
            // Left-center pivot, so changing the bar's width or x-scale grows it from its left end
            // as a progress fill.
            travelCastFill.rectTransform.pivot = new Vector2(0, .5f);
            travelCastLabel = Text(travelCast, "", 182, 29, 345, 31, 17, TextAlignmentOptions.Center, Gold);
            travelCast.gameObject.SetActive(false);

            cargoWindow = AuxiliaryWindow("Skiff cargo", 0, 45, 470, 330, Vector2.one * .5f);
            Text(cargoWindow, "SKIFF CARGO", 200, 292, 340, 38, 22, TextAlignmentOptions.Center, Gold);
            Button(cargoWindow, "Close", 408, 292, 78, 29, () => cargoWindow.gameObject.SetActive(false));
            Button(cargoWindow, "Repair hull · test", 235, 43, 230, 29, () => {
                var skiff = controls.vehicles.boat;
                // Repair needs a summoned skiff, and the player must be within reach or rowing.
                // SharedView decides whether the message says a repair was requested or done
                // locally.
                if (skiff && (controls.vehicles.WithinReach() || controls.vehicles.mode == TravelVehicles.Mode.Rowing)) { skiff.RepairHull(); Notify(skiff.SharedView ? "Repair requested." : "Skiff repaired for testing."); }
            });
            cargoText = Text(cargoWindow, "", 235, 160, 416, 212, 16, TextAlignmentOptions.TopLeft);
            cargoText.textWrappingMode = TextWrappingModes.Normal;
            cargoWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Opens or closes the cargo window under the same reach-or-rowing rule as the repair
        /// button, and otherwise only notifies.
        /// </summary>
        void ToggleCargo()
        {
            var skiff = controls.vehicles.boat;
            if (!skiff || (!controls.vehicles.WithinReach() && controls.vehicles.mode != TravelVehicles.Mode.Rowing)) { Notify("Move near your boat to inspect cargo."); return; }
            cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
            // The text is rebuilt on every toggle, including when closing, with one "item × count"
            // line per content entry and a footer chosen by SharedView.
            cargoText.text = (skiff.Contents.Count == 0 ? "Your skiff's hold is empty." : string.Join("\n", skiff.Contents.Select(c => c.item + " × " + c.count))) +
                (skiff.SharedView ? "\n\nShared skiff. Cargo transfers are not available in this test." : "\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.");
        }
    }
}
