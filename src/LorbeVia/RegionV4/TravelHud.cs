/*
 * Builds a screen-space overlay HUD entirely in code and keeps it in step with the player,
 * vehicles, inventory, survival readout and Cozy time and weather. Initialize loads fonts and
 * frame sprites, creates the canvas, then calls the builders, which lay out every panel as nested
 * RectTransforms through the Rect, Fill, Text, Art and Button helpers. Each frame Update refreshes
 * bars, orbs, cooldowns, dock, travel panel, clock and weather and routes hotkeys while the chat
 * field is unfocused; LateUpdate moves the minimap and portrait cameras and places the atlas
 * markers. Rects registered in blocks back the static PointerBlocked query through the current
 * instance, and every runtime sprite, material, font and render texture goes into owned for
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV4
{
    /// <summary>Connected Viking HUD using the active region terrain and world clock.</summary>
    [DefaultExecutionOrder(300)]
    public sealed class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Shared palette: Iron backs buttons and insets, Silver draws edges and secondary text,
        /// TextColor is what Text uses when no color is passed, and Gold marks headings and key
        /// labels.
        /// </summary>
        static readonly Color Iron = new Color(0.060f, 0.070f, 0.080f, 0.96f);
        static readonly Color Silver = new Color(0.600f, 0.620f, 0.630f, 1);
        static readonly Color TextColor = new Color(0.880f, 0.880f, 0.840f, 1);
        static readonly Color Gold = new Color(0.850f, 0.710f, 0.430f, 1);
        /// <summary>
        /// Marker for the summoned boat, created by BuildBoatMarker as a child of regionImage, so
        /// its anchoredPosition is measured in region-image pixels from the image's bottom-left
        /// corner.
        /// </summary>
        RectTransform boatMarker;
        TMP_Text boatPosition;
        RectTransform dock;
        /// <summary>
        /// bagWindow and journalWindow are the two windows AuxiliaryOpen and CloseAuxiliary act on;
        /// dockTip is the hover tooltip for dock buttons and is not one of them.
        /// </summary>
        RectTransform bagWindow, journalWindow, dockTip;
        TMP_Text dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody;
        RectTransform travelPanel, travelCast, cargoWindow;
        Image travelCastFill;
        TMP_Text travelCastLabel, travelReadout, cargoText;
        Button leaveBoat, crewPreview;
        /// <summary>
        /// Textures supplied from outside the class; the ones handed to Art may be missing, in
        /// which case Art leaves a fully transparent image instead of a sprite.
        /// </summary>
        public UnityEngine.Texture2D barArt;
        public UnityEngine.Texture2D ringArt;
        public UnityEngine.Texture2D classicBar;
        public UnityEngine.Texture2D classicMap;
        public UnityEngine.Texture2D regionArt;
        public UnityEngine.Texture2D atlasLeft;
        public UnityEngine.Texture2D atlasRight;
        public UnityEngine.Texture2D coldArt;
        public UnityEngine.Texture2D foodArt;
        /// <summary>
        /// Survival source; Initialize takes the component on this GameObject or adds one when none
        /// exists.
        /// </summary>
        public TravelSurvivalReadout survival;
        private Image coldFill;
        private Image foodFill;
        private TMP_Text coldLabel;
        private TMP_Text foodLabel;
        private TMP_Text protectionLabel;
        private TMP_Text tooltipText;
        private RectTransform coldArea;
        private RectTransform foodArea;
        private RectTransform protectionArea;
        private RectTransform tooltip;
        public TravelControls controls;
        public Canvas canvas;
        public RectTransform root;
        /// <summary>
        /// Instance the static Typing and PointerBlocked queries read; set in Initialize and
        /// cleared in OnDestroy only while it still points at this object.
        /// </summary>
        static TravelHud current;
        TMP_FontAsset font;
        TMP_FontAsset titleFont;
        /// <summary>
        /// Nine-slice border sprites cut from one silver-frames texture in Initialize; panelFrame
        /// is used by MetalFrame and slimFrame by the breath meter.
        /// </summary>
        Sprite panelFrame, slimFrame;
        TMP_Text hp, mp, clock, weather, notice, chat, status, windowTitle, windowText;
        RectTransform window, worldMap, regionMarker, regionImage;
        TMP_Text regionPosition;
        TMP_InputField input;
        Camera mapCamera, portraitCamera;
        RenderTexture mapTexture, portraitTexture;
        Material healthMat, manaMat, disc;
        Image timeIcon, weatherIcon;
        RectTransform mapArrow, breathPanel;
        Image breathFill;
        TMP_Text breathLabel;
        /// <summary>
        /// Pairs of dock button rect and its tooltip text, scanned in insertion order by
        /// UpdateDock, where the first rect under the mouse supplies the tooltip.
        /// </summary>
        readonly List<(RectTransform, string)> dockHints = new List<(RectTransform, string)>();
        /// <summary>
        /// One entry per backpack slot, 40 each, built in BuildAuxiliaryWindows; index i matches
        /// inventory array index i.
        /// </summary>
        readonly List<Image> bagItems = new List<Image>();
        readonly List<TMP_Text> bagQuantities = new List<TMP_Text>();
        /// <summary>
        /// The eight spellbook entry buttons, shown only while journal section 0 is open.
        /// </summary>
        readonly List<GameObject> spellRows = new List<GameObject>();
        /// <summary>
        /// -1 means no journal section is open; 0 is the spellbook, 1 the quest log, 2 the social
        /// page.
        /// </summary>
        int journalSection = -1;
        /// <summary>
        /// Text shown under the backpack grid; empty means nothing selected, and UpdateDock then
        /// shows a default hint.
        /// </summary>
        string bagSelection = "";
        /// <summary>
        /// Region bounds are fractions of the region image, x to the right and y up from its
        /// bottom-left; the world bounds are world X and Z. RegionalPosition maps one rectangle
        /// onto the other.
        /// </summary>
        public Vector2 regionalSouthWest = new Vector2(0.13f, 0.085f);
        public Vector2 regionalNorthEast = new Vector2(0.42f, 0.30f);
        public Vector2 worldSouthWest = new Vector2(-250, -250), worldNorthEast = new Vector2(250, 250);
        /// <summary>
        /// Rects that count as HUD surface for PointerBlocked; Button and most panel builders add
        /// to it.
        /// </summary>
        readonly List<RectTransform> blocks = new List<RectTransform>();
        /// <summary>
        /// Runtime-created assets that OnDestroy destroys explicitly.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Bottom adds ten entries to cooldowns and to shades, one per action-bar button, while
        /// Update refreshes the first eight.
        /// </summary>
        readonly List<TMP_Text> cooldowns = new List<TMP_Text>();
        readonly List<Image> shades = new List<Image>();
        /// <summary>
        /// names and kinds run parallel to action slots 0 to 7: names feed notices and spellbook
        /// titles, and kinds picks the Icons/spell_N texture, so slot 2, Thunder, loads
        /// Icons/spell_4.
        /// </summary>
        readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 };
        private CozyTimeModule cozyTime;
        private CozyWeatherModule cozyWeather;
        /// <summary>
        /// Chat history as TMP rich text; SendChat appends to it and keeps only the newest four
        /// lines.
        /// </summary>
        string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        /// <summary>
        /// noticeUntil is the Time.time after which Update blanks the notice; chatSentFrame records
        /// the frame of the last submit so that same Return press does not reopen chat.
        /// </summary>
        float noticeUntil;
        int chatSentFrame = -1;

        /// <summary>
        /// Read-only views of the boat marker's current state, beside BoatMarkerExpected, which
        /// recomputes where it should be.
        /// </summary>
        public bool BoatMarkerVisible => boatMarker && boatMarker.gameObject.activeSelf;
        public Vector2 BoatMarkerPosition => boatMarker ? boatMarker.anchoredPosition : Vector2.zero;

        /// <summary>
        /// Zero when there is no boat; otherwise the same mapping UpdateBoatMarker applies,
        /// regional fraction scaled by the region image size.
        /// </summary>
        public Vector2 BoatMarkerExpected =>
            !controls.vehicles.boat
                ? Vector2.zero
                : Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position), regionImage.sizeDelta);
        /// <summary>
        /// Creates the cyan boat marker on the region image and the boat readout beside it in the
        /// atlas; BuildAtlas calls it after regionMarker exists, because the marker's sibling index
        /// is taken from it.
        /// </summary>
        void BuildBoatMarker()
        {
            boatMarker = Rect(regionImage, "Your saved skiff", 0, 0, 24, 24);
            var icon = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
            icon.color = new Color(0.38f, 0.93f, 1f);
            icon.raycastTarget = false;
            var outline = boatMarker.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.02f, 0.08f, 0.10f, 1);
            outline.effectDistance = new Vector2(2, -2);
            // Taking regionMarker's index slots the boat marker just before the player arrow, so
            // the arrow, now a later sibling, draws on top when the two overlap.
            boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
            boatMarker.gameObject.SetActive(false);
            boatPosition = Text(worldMap, "No skiff summoned", 850, 160, 270, 98, 16,
                TextAlignmentOptions.TopLeft, null, null, false);
            boatPosition.textWrappingMode = TextWrappingModes.Normal;
        }

        /// <summary>
        /// Called from LateUpdate; hides the marker and resets the readout whenever there is no
        /// boat or it is inactive in the hierarchy.
        /// </summary>
        void UpdateBoatMarker()
        {
            if (!boatMarker)
                return;
            // The boat is read only when a vehicles component exists, so a missing component reads
            // the same as no boat.
            var boat = controls.vehicles ? controls.vehicles.boat : null;
            bool visible = boat && boat.gameObject.activeInHierarchy;
            boatMarker.gameObject.SetActive(visible);
            if (!visible)
            {
                boatPosition.text = "No skiff summoned";
                return;
            }
            // With the default 650 by 650 image, a regional fraction of (0.275, 0.19) gives an
            // anchoredPosition of (178.75, 123.5).
            var regional = RegionalPosition(boat.transform.position);
            boatMarker.anchoredPosition = Vector2.Scale(regional, regionImage.sizeDelta);
            // Readout lists piloted or moored, distance from the hero in whole metres, and the
            // position in percent, with the second figure counted from the top: regional (0.3,
            // 0.2) prints "30.0 / 80.0".
            boatPosition.text = "YOUR SKIFF · cyan boat\n" +
                (boat.Piloted ? "Underway" : "Moored") + " · " +
                Vector3.Distance(controls.Hero.position, boat.transform.position).ToString("F0") + " m away\n" +
                (regional.x * 100).ToString("F1") + " / " + ((1 - regional.y) * 100).ToString("F1");
        }

        // ---------- metal bottom-right connected dock ----------
        public bool AuxiliaryOpen => (bagWindow && bagWindow.gameObject.activeSelf) ||
                                     (journalWindow && journalWindow.gameObject.activeSelf);

        /// <summary>
        /// Hides both auxiliary windows and resets journalSection, so the next OpenJournal opens a
        /// section rather than toggling it off; the cargo window, menu window and atlas are left
        /// alone.
        /// </summary>
        public void CloseAuxiliary()
        {
            if (bagWindow) bagWindow.gameObject.SetActive(false);
            if (journalWindow) journalWindow.gameObject.SetActive(false);
            journalSection = -1;
        }

        /// <summary>
        /// Builds the bottom-right dock: six shortcut buttons on the upper row, then the backpack
        /// and four bag slots below, each with a tooltip entry in dockHints.
        /// </summary>
        void BuildDock()
        {
            dock = Rect(root, "Bags and shortcuts", -170, 77, 316, 126, new Vector2(1, 0));
            blocks.Add(dock);
            Fill(dock, "Dock shadow", 158, 63, 316, 126, new Color(0.025f, 0.035f, 0.043f, 0.78f));
            MetalFrame(dock, 322, 130);

            string[] labels = { "Character · C", "Spellbook · P", "Quest log · L", "World atlas · M", "Social · O", "Game menu · Escape" };
            string[] keys = { "C", "P", "L", "M", "O", "Esc" };
            string[] icons = { "hero", "", "", "map", "", "menu" };
            for (int i = 0; i < 6; i++)
            {
                // Copying the loop variable gives each click lambda its own index instead of the
                // final value of i.
                int index = i;
                var button = Button(dock, "", 26 + i * 53, 98, 40, 40, () =>
                {
                    // Index 0 opens the character window, 3 toggles the atlas, 5 shows the
                    // controls page through Open(3), and 1, 2 and 4 open journal sections 0, 1 and
                    // 2; index 4, Social, calls OpenJournal(2).
                    if (index == 0) Open(1);
                    else if (index == 3) Open(2);
                    else if (index == 5) Open(3);
                    else OpenJournal(index == 1 ? 0 : index == 2 ? 1 : 2);
                });
                button.name = "Shortcut " + labels[i];
                MetalFrame(button.transform, 44, 44);
                // Shortcuts with an empty icon name get a drawn emblem instead of a Resources
                // texture.
                if (icons[i] != "")
                    DockArt(button.transform, Resources.Load<Texture2D>("Icons/menu_" + icons[i]),
                        0, 5, 27, 27);
                else
                {
                    var glyph = Rect(button.transform, "Shortcut emblem", 0, 5, 25, 25, Vector2.one * 0.5f)
                        .gameObject.AddComponent<TravelDockGlyph>();
                    // Same 1 to 0, 2 to 1, otherwise 2 mapping as the journal sections, so the
                    // Social shortcut, index 4, gets glyph kind 2.
                    glyph.kind = index == 1 ? 0 : index == 2 ? 1 : 2;
                    glyph.color = Gold;
                    glyph.raycastTarget = false;
                }
                Text(button.transform, keys[i], 0, -13, 38, 14, 10, TextAlignmentOptions.Center,
                    Gold, Vector2.one * 0.5f);
                dockHints.Add((button.GetComponent<RectTransform>(), labels[i]));
            }

            // Toggles the backpack window; the count text below is rewritten each frame by
            // UpdateDock.
            var backpack = Button(dock, "", 43, 33, 60, 45, ToggleBackpack);
            backpack.name = "Backpack button";
            MetalFrame(backpack.transform, 66, 51);
            DockArt(backpack.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9, 3, 31, 31);
            Text(backpack.transform, "B", 20, 13, 16, 16, 11, TextAlignmentOptions.Center,
                Gold, Vector2.one * 0.5f);
            bagCount = Text(backpack.transform, "0 / 40", 4, -15, 58, 15, 10,
                TextAlignmentOptions.Center, null, Vector2.one * 0.5f);
            dockHints.Add((backpack.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            for (int i = 0; i < 4; i++)
            {
                // Bag slots are numbered 1 to 4 for display, while i stays 0-based for layout.
                int slot = i + 1;
                var extra = Button(dock, "", 107 + i * 56, 33, 44, 45, () =>
                {
                    if (!bagWindow.gameObject.activeSelf) ToggleBackpack();
                    // Set after the toggle because ToggleBackpack clears bagSelection; setting it
                    // first would lose the message.
                    bagSelection = "Bag slot " + slot + " · No bag equipped";
                });
                extra.name = "Empty bag slot " + slot;
                MetalFrame(extra.transform, 48, 51);
                DockArt(extra.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0, 4, 28, 28).color =
                    new Color(0.45f, 0.48f, 0.50f, 0.4f);
                Text(extra.transform, "+", 0, 3, 30, 30, 19, TextAlignmentOptions.Center,
                    Silver, Vector2.one * 0.5f);
                Text(extra.transform, slot.ToString(), 0, -14, 30, 16, 10,
                    TextAlignmentOptions.Center, Silver, Vector2.one * 0.5f);
                dockHints.Add((extra.GetComponent<RectTransform>(),
                    "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }

        /// <summary>
        /// Art with anchors moved to the parent's centre, so x and y become offsets from the centre
        /// instead of from the bottom-left corner.
        /// </summary>
        Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        {
            var image = Art(parent, texture, x, y, w, h);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * 0.5f;
            return image;
        }

        /// <summary>
        /// Backing sits at (w/2, h/2) under the default bottom-left anchor so it exactly covers the
        /// panel; the centred frame is 8 px larger on each axis so its border rings the backing.
        /// </summary>
        RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h,
            Vector2 anchor)
        {
            var panel = Rect(root, name, x, y, w, h, anchor);
            blocks.Add(panel);
            Fill(panel, "Dark iron backing", w / 2, h / 2, w, h, new Color(0.025f, 0.034f, 0.040f, 0.98f));
            MetalFrame(panel, w + 8, h + 8);
            return panel;
        }

        /// <summary>
        /// Builds the backpack, journal and dock tooltip windows; all start hidden and are shown by
        /// ToggleBackpack, OpenJournal and UpdateDock.
        /// </summary>
        void BuildAuxiliaryWindows()
        {
            bagWindow = AuxiliaryWindow("Backpack window", -253, 376, 470, 460, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172, 422, 260, 35, 23, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398, 422, 80, 28, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235, 378, 380, 27, 15, TextAlignmentOptions.Center,
                Silver);
            // 40-slot grid of 8 columns by 5 rows on a 48 px pitch: slot 13 falls in column 5, row
            // 1, at (305, 278).
            for (int i = 0; i < 40; i++)
            {
                int slot = i;
                var item = Button(bagWindow, "", 65 + i % 8 * 48, 326 - i / 8 * 48, 42, 42,
                    () => SelectBagItem(slot));
                item.name = "Inventory slot " + i;
                Fill(item.transform, "Slot lower edge", 0, -20, 42, 1, Silver, Vector2.one * 0.5f);
                // Emblem stays hidden until UpdateDock finds an item in this slot and tints it.
                var image = Rect(item.transform, "Item emblem", 0, 0, 26, 26, Vector2.one * 0.5f)
                    .gameObject.AddComponent<Image>();
                image.color = Silver;
                image.raycastTarget = false;
                image.gameObject.SetActive(false);
                bagItems.Add(image);
                bagQuantities.Add(Text(item.transform, "", 8, -10, 28, 15, 11, TextAlignmentOptions.Right,
                    null, Vector2.one * 0.5f));
            }
            bagFooter = Text(bagWindow, "", 235, 82, 420, 24, 14, TextAlignmentOptions.Center, Gold);
            bagDetail = Text(bagWindow, "", 235, 42, 420, 52, 14, TextAlignmentOptions.Center);
            bagDetail.textWrappingMode = TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);

            journalWindow = AuxiliaryWindow("Journal window", 0, 25, 610, 500, Vector2.one * 0.5f);
            journalTitle = Text(journalWindow, "SPELLBOOK", 282, 460, 470, 40, 25,
                TextAlignmentOptions.Center, Gold);
            Button(journalWindow, "Close", 548, 460, 80, 28, CloseAuxiliary);
            journalBody = Text(journalWindow, "", 305, 258, 540, 320, 17, TextAlignmentOptions.TopLeft);
            journalBody.textWrappingMode = TextWrappingModes.Normal;
            // Two columns of four rows: slot 5 is row 2, column 1, placed at (445, 243).
            for (int i = 0; i < 8; i++)
            {
                int slot = i;
                int row = i / 2, column = i % 2;
                var entry = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258, 64,
                    () => Notify(names[slot] + " · Use action slot " + (slot + 1)));
                entry.name = "Spellbook " + names[i];
                DockArt(entry.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]),
                    -99, 0, 40, 40);
                Text(entry.transform, names[i], 24, 10, 170, 27, 15, TextAlignmentOptions.Left,
                    Gold, Vector2.one * 0.5f);
                Text(entry.transform, "Action slot " + (i + 1), 24, -14, 170, 22, 12,
                    TextAlignmentOptions.Left, Silver, Vector2.one * 0.5f);
                spellRows.Add(entry.gameObject);
            }
            Text(journalWindow, "", 305, 55, 535, 25, 14, TextAlignmentOptions.Center);
            journalWindow.gameObject.SetActive(false);

            // Built with AuxiliaryWindow for its backing and frame, then taken out of blocks so
            // the tooltip's own area does not make PointerBlocked report the pointer as over the
            // HUD.
            dockTip = AuxiliaryWindow("Dock tooltip", -184, 189, 342, 84, new Vector2(1, 0));
            blocks.Remove(dockTip);
            dockTipText = Text(dockTip, "", 171, 42, 312, 66, 14, TextAlignmentOptions.Center);
            dockTipText.textWrappingMode = TextWrappingModes.Normal;
            dockTip.gameObject.SetActive(false);
        }

        /// <summary>
        /// State is read before CloseAuxiliary hides the window, so a second press closes it; the
        /// menu window and atlas are also hidden, and the selection is cleared on every call.
        /// </summary>
        public void ToggleBackpack()
        {
            bool open = !bagWindow.gameObject.activeSelf;
            CloseAuxiliary();
            window.gameObject.SetActive(false);
            worldMap.gameObject.SetActive(false);
            bagSelection = "";
            bagWindow.gameObject.SetActive(open);
        }

        /// <summary>
        /// Asking for the section that is already open closes the journal; another section switches
        /// to it. With section 1 open, OpenJournal(1) leaves everything closed, while
        /// OpenJournal(2) shows the social page.
        /// </summary>
        public void OpenJournal(int section)
        {
            bool closing = journalWindow.gameObject.activeSelf && journalSection == section;
            CloseAuxiliary();
            window.gameObject.SetActive(false);
            worldMap.gameObject.SetActive(false);
            if (closing)
                return;
            journalSection = section;
            journalWindow.gameObject.SetActive(true);
            foreach (var row in spellRows)
                row.SetActive(section == 0);
            journalTitle.text = section == 0 ? "SPELLBOOK" : section == 1 ? "QUEST LOG" : "SOCIAL";
            // Section 0 shows the spell rows and hides the body; section 1 gets the quest text and
            // any other section the social text.
            journalBody.gameObject.SetActive(section != 0);
            journalBody.text = section == 1
                ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available."
                : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }

        /// <summary>
        /// A null inventory counts as empty, and a slot past the array's end or holding null reads
        /// as an empty slot.
        /// </summary>
        void SelectBagItem(int slot)
        {
            var items = Net.NetworkWorld.InventoryItems ?? Array.Empty<Net.NetworkWorld.InventoryItem>();
            bagSelection = slot < items.Length && items[slot] != null
                ? ItemCatalog.Name(items[slot].id) + " ×" + items[slot].count
                : "Empty inventory slot";
        }

        /// <summary>
        /// Runs every frame: refreshes the 40 slot emblems and counts, the dock count, the footer,
        /// the detail line and the dock tooltip. Inventory entries past index 39 are not shown or
        /// counted.
        /// </summary>
        void UpdateDock()
        {
            var items = Net.NetworkWorld.InventoryItems ?? Array.Empty<Net.NetworkWorld.InventoryItem>();
            int used = 0;
            for (int i = 0; i < 40; i++)
            {
                bool present = i < items.Length && items[i] != null;
                bagItems[i].gameObject.SetActive(present);
                // Quantity text appears only for stacks above one, so a single item shows no
                // number.
                bagQuantities[i].text = present && items[i].count > 1 ? items[i].count.ToString() : "";
                if (present)
                {
                    used++;
                    bagItems[i].color = ItemCatalog.Tint(items[i].id);
                }
            }
            bagCount.text = used + " / 40";
            // Gold appears only while the network world is active; otherwise the footer reads as
            // offline.
            bagFooter.text = Net.NetworkWorld.Active
                ? "Gold " + Net.NetworkWorld.Gold + "   ·   " + used + " / 40 spaces"
                : "Offline inventory · " + used + " / 40 spaces";
            bagDetail.text = bagSelection.Length > 0 ? bagSelection :
                (used == 0 ? "Your backpack is empty." : "Select an item to inspect it.");

            // The first hint rect under the mouse sets the tooltip text; it is shown only while
            // the atlas, menu window and auxiliary windows are all closed.
            bool hovering = false;
            foreach (var hint in dockHints)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(hint.Item1, Input.mousePosition))
                {
                    hovering = true;
                    dockTipText.text = hint.Item2;
                    break;
                }
            }
            dockTip.gameObject.SetActive(hovering && !worldMap.gameObject.activeSelf &&
                                         !window.gameObject.activeSelf && !AuxiliaryOpen);
        }

        // ---------- saltrock travel controls ----------
        void BuildTravel()
        {
            // Travel panel anchored bottom-left and placed just above the chat panel, whose top
            // edge is at y 185 against this panel's bottom at 193.
            travelPanel = Rect(root, "Travel controls", 173, 249, 310, 112, new Vector2(0, 0));
            blocks.Add(travelPanel);
            Fill(travelPanel, "Travel backing", 155, 56, 310, 112, Iron);
            MetalFrame(travelPanel, 316, 118);
            // Each button forwards to controls.vehicles; Leave and the test rower are enabled only
            // while rowing, which UpdateTravel sets each frame.
            Button(travelPanel, "Wolf · Z", 60, 79, 99, 30, () => controls.vehicles.BeginMount());
            Button(travelPanel, "Skiff · R", 173, 79, 108, 30, () => controls.vehicles.SummonBoat());
            Button(travelPanel, "Cargo", 269, 79, 69, 30, ToggleCargo);
            leaveBoat = Button(travelPanel, "Leave · Space", 77, 40, 140, 29,
                () => controls.vehicles.LeaveBoat());
            crewPreview = Button(travelPanel, "Test second rower", 230, 40, 146, 29,
                () => controls.vehicles.ToggleTestCompanion());
            travelReadout = Text(travelPanel, "Right-click a nearby skiff to board", 155, 11, 295, 19, 11,
                TextAlignmentOptions.Center, Silver);

            // Cast bar centred above the action bar, visible only while vehicles.Casting, with its
            // gold fill resized by UpdateTravel.
            travelCast = Rect(root, "Travel interaction bar", 0, 301, 365, 47, new Vector2(0.5f, 0));
            MetalFrame(travelCast, 373, 55);
            Fill(travelCast, "Cast backing", 182, 23, 365, 47, Iron);
            travelCastFill = Fill(travelCast, "Boarding progress", 2, 4, 357, 8, Gold);
            // Moving the pivot to the left edge makes width changes grow the fill rightward from x
            // 2 instead of from its centre.
            travelCastFill.rectTransform.pivot = new Vector2(0, 0.5f);
            travelCastLabel = Text(travelCast, "", 182, 29, 345, 31, 17, TextAlignmentOptions.Center, Gold);
            travelCast.gameObject.SetActive(false);

            cargoWindow = AuxiliaryWindow("Skiff cargo", 0, 45, 470, 330, Vector2.one * 0.5f);
            Text(cargoWindow, "SKIFF CARGO", 200, 292, 340, 38, 22, TextAlignmentOptions.Center, Gold);
            Button(cargoWindow, "Close", 408, 292, 78, 29, () => cargoWindow.gameObject.SetActive(false));
            cargoText = Text(cargoWindow, "", 235, 160, 416, 212, 16, TextAlignmentOptions.TopLeft);
            cargoText.textWrappingMode = TextWrappingModes.Normal;
            cargoWindow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Opens only when a boat exists and the player is within reach or rowing; the cargo text
        /// is rebuilt on every call, including the one that closes the window.
        /// </summary>
        void ToggleCargo()
        {
            var boat = controls.vehicles.boat;
            if (!boat || (!controls.vehicles.WithinReach() && controls.vehicles.mode != TravelVehicles.Mode.Rowing))
            {
                Notify("Move near your boat to inspect cargo.");
                return;
            }
            cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
            cargoText.text = (boat.Contents.Count == 0
                ? "Your skiff's hold is empty."
                : string.Join("\n", boat.Contents.Select(c => c.item + " × " + c.count))) +
                  "\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
        }

        /// <summary>
        /// Does nothing until the vehicles component and the travel panel exist. Remaining time is
        /// (1 - castProgress) times boardingSeconds in Boarding mode, otherwise mountCastSeconds:
        /// progress 0.25 with 2 s gives "1.5 s".
        /// </summary>
        void UpdateTravel()
        {
            var vehicles = controls.vehicles;
            if (!vehicles || !travelPanel)
                return;
            bool rowing = vehicles.mode == TravelVehicles.Mode.Rowing;
            leaveBoat.interactable = crewPreview.interactable = rowing;
            travelCast.gameObject.SetActive(vehicles.Casting);
            // Fill width is 357 px times progress, so half progress draws 178.5 px.
            travelCastFill.rectTransform.sizeDelta = new Vector2(357 * vehicles.castProgress, 8);
            travelCastLabel.text = vehicles.CastLabel + " · " +
                ((1 - vehicles.castProgress) * (vehicles.mode == TravelVehicles.Mode.Boarding
                    ? vehicles.boardingSeconds : vehicles.mountCastSeconds)).ToString("F1") + " s";
            // Readout priority: rowing reports crew size, mounted reports a daze countdown or the
            // dismount hint, and any other mode shows the boarding hint.
            travelReadout.text = rowing
                ? (vehicles.CompanionTest ? "Two rowers · local crew preview · 3.5× swim" : "Solo rower · 2.5× swimming speed")
                : (vehicles.mode == TravelVehicles.Mode.Mounted
                    ? (vehicles.DazedFor > 0
                        ? "Dazed · " + vehicles.DazedFor.ToString("F1") + " s"
                        : "Mounted · Z to dismount")
                    : "Right-click a nearby skiff to board");
        }

        /// <summary>
        /// True only when an instance exists and its chat input has focus; Update reads it to
        /// suppress hotkeys while typing.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;
        /// <summary>
        /// False without an instance or with the canvas missing or disabled; otherwise true when
        /// any registered rect that is active in the hierarchy contains the mouse, so hidden
        /// windows never block.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled)
                return false;
            return current.blocks.Any(r => r && r.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Core layout helper: anchors collapse to one point, the parent's bottom-left by default,
        /// with a centre pivot, so (x, y) is the rect's centre relative to that anchor and (w, h)
        /// its size.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h,
            Vector2? anchor = null)
        {
            var tr = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            tr.SetParent(parent, false);
            Vector2 a = anchor ?? Vector2.zero;
            tr.anchorMin = tr.anchorMax = a;
            tr.pivot = Vector2.one * 0.5f;
            tr.anchoredPosition = new Vector2(x, y);
            tr.sizeDelta = new Vector2(w, h);
            return tr;
        }

        /// <summary>
        /// Decorative image that ignores raycasts so it never swallows clicks; Button turns
        /// raycasting back on for its own background.
        /// </summary>
        Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null)
        {
            var image = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>();
            image.color = c;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Height is raised to at least 1.6 times the font size: size 15 in a 19 px box becomes 24
        /// px tall, size 19 in 42 px stays 42. The title font is used at 18 pt and above or when
        /// heading is set, and text defaults to no wrapping with an ellipsis on overflow.
        /// </summary>
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16,
            TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null,
            Vector2? anchor = null, bool heading = false)
        {
            var text = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor)
                .gameObject.AddComponent<TextMeshProUGUI>();
            text.font = size >= 18 || heading ? titleFont : font;
            text.text = value;
            text.fontSize = size;
            text.alignment = align;
            text.color = color ?? TextColor;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.outlineWidth = 0.090f;
            text.outlineColor = new Color(0, 0, 0, 0.95f);
            if (size >= 18 || heading)
                text.characterSpacing = 1.2f;
            return text;
        }

        /// <summary>
        /// Makes a sprite from the whole texture, or from a crop given in a 2056 by 765 reference
        /// space and scaled to the real texture size: crop (0, 160, 2056, 490) on a 1028 by 765
        /// texture becomes (0, 160, 1028, 490). A missing texture leaves a clear image.
        /// </summary>
        Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            var image = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                Rect source = crop ?? new Rect(0, 0, tex.width, tex.height);
                if (crop.HasValue)
                {
                    float scaleX = tex.width / 2056f, scaleY = tex.height / 765f;
                    source = new Rect(source.x * scaleX, source.y * scaleY,
                        source.width * scaleX, source.height * scaleY);
                }
                var sprite = Sprite.Create(tex, source, Vector2.one * 0.5f, 100, 0, SpriteMeshType.FullRect);
                // Sprites made with Sprite.Create are separate objects, so they are recorded for
                // OnDestroy.
                owned.Add(sprite);
                image.sprite = sprite;
            }
            else
            {
                image.color = Color.clear;
            }
            return image;
        }

        /// <summary>
        /// Iron background that takes raycasts, with hover and press tints. Buttons at least 70
        /// wide with a name get a metal frame, the rest a 1 px silver top edge. Names up to 10
        /// characters are upper-cased at 13 pt in the title font, longer ones stay as written at 15
        /// pt: "Close" shows "CLOSE", "Highlight player" stays 15 pt.
        /// </summary>
        Button Button(Transform p, string name, float x, float y, float w, float h, Action action)
        {
            var image = Fill(p, name, x, y, w, h, Iron);
            image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f);
            colors.pressedColor = new Color(0.7f, 0.8f, 0.9f);
            button.colors = colors;
            button.onClick.AddListener(() => action());
            if (w >= 70 && name.Length > 0)
                MetalFrame(image.transform, w + 8, h + 8);
            else
                Fill(image.transform, "top edge", 0, h / 2 - 1, w, 1, Silver, Vector2.one * 0.5f);
            Text(image.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h,
                name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold,
                Vector2.one * 0.5f, name.Length <= 10);
            // Every button counts as HUD surface for PointerBlocked.
            blocks.Add(image.rectTransform);
            return button;
        }

        /// <summary>
        /// Creates a material from the shader and records it for destruction in OnDestroy.
        /// </summary>
        Material Mat(Shader shader)
        {
            var m = new Material(shader);
            owned.Add(m);
            return m;
        }

        /// <summary>
        /// Round texture view: a RawImage drawn through the shared disc material, anchored at the
        /// parent's bottom-left like Rect's default.
        /// </summary>
        RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        {
            var image = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>();
            image.texture = tex;
            image.material = disc;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Loads an icon by name from the HUD's Resources folder; callers check the result before
        /// using it.
        /// </summary>
        Texture2D Wiki(string name) => Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);
        /// <summary>
        /// Heading arrow on a transparent rect; LateUpdate sets its rotation from the hero's yaw.
        /// </summary>
        RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            var tr = Rect(parent, "Player heading", x, y, size, size);
            var icon = tr.gameObject.AddComponent<TravelMapPointer>();
            icon.color = new Color(1, 0.86f, 0.28f);
            icon.raycastTarget = false;
            var outline = tr.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.9f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);
            return tr;
        }

        /// <summary>
        /// Called every frame by Update once ready, so the canvas stays enabled.
        /// </summary>
        public void Show()
        {
            if (canvas)
                canvas.enabled = true;
        }

        /// <summary>
        /// Must run before Update or LateUpdate do anything. Fonts and frame sprites are made first
        /// because Text and MetalFrame read them, the canvas root before any builder, and the disc
        /// material before Portrait and Map call Round.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c;
            current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));
            owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));
            owned.Add(titleFont);
            Texture2D texture = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            panelFrame = Sprite.Create(texture, new Rect(634, 789, 612, 248), Vector2.one * 0.5f, 100, 0,
                SpriteMeshType.FullRect, new Vector4(70, 55, 70, 55));
            slimFrame = Sprite.Create(texture, new Rect(631, 260, 623, 116), Vector2.one * 0.5f, 100, 0,
                SpriteMeshType.FullRect, new Vector4(80, 32, 80, 32));
            owned.Add(panelFrame);
            owned.Add(slimFrame);

            // Overlay canvas scaled from a 1600 by 900 reference, weighting width and height
            // equally, drawn at sorting order 55.
            var go = new GameObject("RUNEWARD HUD v06",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = go.GetComponent<Canvas>();
            root = (RectTransform)go.transform;
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 55;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);
            scaler.matchWidthOrHeight = 0.5f;
            // An EventSystem is created only when none exists, so the HUD buttons and chat field
            // receive input.
            if (!FindAnyObjectByType<EventSystem>())
                new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc"));
            disc.SetFloat("_Vignette", 0.15f);

            // The survival component is taken from this GameObject, or added when none exists.
            survival = GetComponent<TravelSurvivalReadout>();
            if (!survival)
                survival = gameObject.AddComponent<TravelSurvivalReadout>();
            if (survival.MockData && !survival.HasData)
                survival.SetPreview(false);

            // Builder order matters: Bottom creates the notice text Notify writes, and Menus
            // builds the dock, menu window, atlas, auxiliary windows and travel panel that later
            // code reads.
            Bottom();
            Portrait();
            Map();
            Panels();
            Menus();
            BuildTooltip();
            BuildBreath();
            // Initial lookup only; Update replaces both modules with the ones under
            // RegionEnvironment.cozy whenever that object is found.
            cozyTime = FindAnyObjectByType<CozyTimeModule>();
            cozyWeather = FindAnyObjectByType<CozyWeatherModule>();
        }

        /// <summary>
        /// Connected action bar anchored bottom-centre with a bottom pivot: two orbs whose _Fill
        /// Update sets, ten slot buttons and the key labels.
        /// </summary>
        void Bottom()
        {
            var dock = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(0.5f, 0));
            dock.pivot = new Vector2(0.5f, 0);
            blocks.Add(dock);
            healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));
            healthMat.SetColor("_Color", new Color(0.46f, 0.018f, 0.018f));
            manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));
            manaMat.SetColor("_Color", new Color(0.014f, 0.12f, 0.50f));
            Fill(dock, "Health", 96, 104, 125, 125, Color.white).material = healthMat;
            Fill(dock, "Mana", 784, 104, 125, 125, Color.white).material = manaMat;

            for (int i = 0; i < 10; i++)
            {
                int n = i;
                // Slots are 52.25 px apart, so slot 9 sits at x 675.25.
                float x = 205 + i * 52.25f;
                var b = Button(dock, "", x, 72, 43, 43, () => Cast(n));
                if (i < 8)
                {
                    var icon = Resources.Load<Texture2D>("Icons/spell_" + kinds[i]);
                    // Centres the spell art inside the button: anchorMin is set here, and the next
                    // line sets anchorMax on the button's last child, which is this image.
                    Art(b.transform, icon, 0, 0, 40, 40).rectTransform.anchorMin = Vector2.one * 0.5f;
                    b.transform.GetChild(b.transform.childCount - 1).GetComponent<RectTransform>().anchorMax = Vector2.one * 0.5f;
                }
                // Transparent cooldown shade added after the art so it darkens it; Update raises
                // its alpha to 0.65 while the slot is cooling down.
                var shade = Fill(b.transform, "Cooldown", 0, 0, 41, 41, new Color(0, 0, 0, 0), Vector2.one * 0.5f);
                shades.Add(shade);
                cooldowns.Add(Text(b.transform, "", 0, 0, 42, 42, 19, TextAlignmentOptions.Center, null,
                    Vector2.one * 0.5f));
            }
            // The bar artwork is added after the slot buttons, so it draws over them; it ignores
            // raycasts, so clicks still reach the buttons.
            Art(dock, barArt, 440, 105, 880, 210, new Rect(0, 160, 2056, 490));
            // Key labels read 1 to 9, with 0 under the tenth slot.
            for (int i = 0; i < 10; i++)
                Text(dock, i == 9 ? "0" : (i + 1).ToString(), 205 + i * 52.25f, 42, 40, 18, 12,
                    TextAlignmentOptions.Center);
            hp = Text(dock, "100 / 100", 96, 104, 119, 26, 15, TextAlignmentOptions.Center);
            mp = Text(dock, "100 / 100", 784, 104, 119, 26, 15, TextAlignmentOptions.Center);
            Text(dock, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            // Notice line above the action bar, written by Notify and cleared by Update after
            // three seconds.
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(0.5f, 0));
        }

        /// <summary>
        /// Breath meter at the top centre, hidden until UpdateBreath shows it; the fill has a left
        /// pivot and a 300 px maximum width, with a sheen child resized alongside it.
        /// </summary>
        void BuildBreath()
        {
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(0.5f, 1));
            Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(0.020f, 0.055f, 0.060f, 0.94f));
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18,
                new Color(0.10f, 0.38f, 0.45f));
            breathFill.rectTransform.pivot = new Vector2(0, 0.5f);
            Fill(breathFill.transform, "Air sheen", 0, 6, 300, 2,
                new Color(0.49f, 0.80f, 0.82f, 0.46f), new Vector2(0, 0.5f)).rectTransform.pivot =
                new Vector2(0, 0.5f);
            var frame = Fill(breathPanel, "Engraved breath frame", 180, 22, 360, 44, Color.white);
            frame.sprite = slimFrame;
            frame.type = Image.Type.Sliced;
            frame.pixelsPerUnitMultiplier = 2;
            frame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18,
                TextAlignmentOptions.Center, Gold);
            breathLabel.characterSpacing = 1.3f;
            breathPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shown while alive and either submerged or more than 0.05 below capacity, so it stays up
        /// while breath refills: capacity 30 with 29.9 left shows it, with 29.96 it hides.
        /// </summary>
        void UpdateBreath()
        {
            var breath = controls.breath;
            bool show = !controls.dead && (controls.submerged ||
                breath.remaining < breath.capacity - 0.05f);
            breathPanel.gameObject.SetActive(show);
            if (!show)
                return;
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                300 * breath.Fraction);
            // Child 0 is the sheen strip created in BuildBreath, kept the same width as the fill.
            breathFill.transform.GetChild(0).GetComponent<RectTransform>()
                .SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * breath.Fraction);
            // The fill turns orange-red below 20 percent of capacity.
            breathFill.color = breath.Fraction < 0.20f ? new Color(0.72f, 0.22f, 0.08f) :
                new Color(0.18f, 0.56f, 0.64f);
            // Label priority: drowning, then the submerged countdown rounded up, where 12.2 s
            // reads "BREATH · 13s", then CATCHING BREATH after surfacing.
            breathLabel.text = breath.IsDrowning ? "DROWNING" :
                controls.submerged ? "BREATH · " + Mathf.CeilToInt(breath.remaining) + "s" :
                                     "CATCHING BREATH";
        }

        /// <summary>
        /// Sliced panelFrame centred on the parent with its centre unfilled, so only the border
        /// draws and content beneath stays visible.
        /// </summary>
        void MetalFrame(Transform p, float width, float height)
        {
            var frame = Fill(p, "Carved iron frame", 0, 0, width, height,
                new Color(0.90f, 0.93f, 0.95f), Vector2.one * 0.5f);
            frame.sprite = panelFrame;
            frame.type = Image.Type.Sliced;
            frame.pixelsPerUnitMultiplier = 4;
            frame.fillCenter = false;
        }

        /// <summary>
        /// Top-left player frame: a live portrait rendered into a 256 px texture shown through the
        /// disc material, the ring art, survival bars, protection badge and status line.
        /// </summary>
        void Portrait()
        {
            var panel = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0, 1));
            panel.pivot = new Vector2(0, 1);
            blocks.Add(panel);
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 };
            owned.Add(portraitTexture);
            var portrait = Round(panel, "Live Viking portrait", portraitTexture, 55, -55, 82);
            portrait.rectTransform.anchorMin = portrait.rectTransform.anchorMax = new Vector2(0, 1);
            var ring = Art(panel, ringArt, 55, -55, 109, 109);
            ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0, 1);
            Text(panel, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold,
                new Vector2(0, 1));
            // SurvivalBar hands back each bar's area, fill and label; UpdateSurvival uses the
            // areas for hover tooltips.
            SurvivalBar(panel, "Cold", coldArt, -52, new Color(0.2f, 0.52f, 0.69f),
                out coldArea, out coldFill, out coldLabel);
            SurvivalBar(panel, "Hunger", foodArt, -84, new Color(0.63f, 0.32f, 0.11f),
                out foodArea, out foodFill, out foodLabel);
            protectionArea = Rect(panel, "Cold protection", 393, -52, 67, 30, new Vector2(0, 1));
            blocks.Add(protectionArea);
            Fill(protectionArea, "Protection inset", 33.5f, 15, 67, 30, Iron);
            var shield = Rect(protectionArea, "Protection shield", 13, 15, 21, 24)
                .gameObject.AddComponent<TravelShield>();
            shield.color = Silver;
            shield.raycastTarget = false;
            protectionLabel = Text(protectionArea, "—", 43, 15, 34, 26, 13, TextAlignmentOptions.Center);
            status = Text(panel, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver,
                new Vector2(0, 1));
            Text(panel, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0, 1));
            // Portrait camera renders only layer 29 into portraitTexture; its 0.025 to 1.7 clip
            // range keeps only what is near the head it faces, since LateUpdate places it 0.92 in
            // front of the rider.
            portraitCamera = new GameObject("New Viking portrait camera").AddComponent<Camera>();
            portraitCamera.targetTexture = portraitTexture;
            portraitCamera.clearFlags = CameraClearFlags.Color;
            portraitCamera.backgroundColor = new Color(0.075f, 0.09f, 0.105f);
            portraitCamera.fieldOfView = 26;
            portraitCamera.nearClipPlane = 0.025f;
            portraitCamera.farClipPlane = 1.7f;
            portraitCamera.cullingMask = 1 << 29;
            portraitCamera.allowHDR = false;
        }

        /// <summary>
        /// Builds one survival bar in the player frame: rim, inset, a left-pivoted fill up to 201
        /// px wide, a glyph and a label, and registers the area in blocks.
        /// </summary>
        void SurvivalBar(RectTransform parent, string label, Texture2D art, float y, Color color,
            out RectTransform area, out Image fill, out TMP_Text text)
        {
            area = Rect(parent, label + " indicator", 233, y, 236, 27, new Vector2(0, 1));
            blocks.Add(area);
            Fill(area, "Metal rim", 118, 13.5f, 236, 27, new Color(0.31f, 0.34f, 0.36f));
            Fill(area, "Inset", 118, 13.5f, 232, 23, Iron);
            fill = Fill(area, label + " fill", 29, 13.5f, 201, 17, color);
            fill.rectTransform.pivot = new Vector2(0, 0.5f);
            var glyph = Rect(area, label + " symbol", 15, 13.5f, 20, 20)
                .gameObject.AddComponent<TravelSurvivalGlyph>();
            // The glyph draws its food variant only for the Hunger label; any other label gets the
            // cold colour.
            glyph.food = label == "Hunger";
            glyph.color = label == "Hunger" ? Gold : new Color(0.56f, 0.81f, 0.96f);
            glyph.raycastTarget = false;
            Fill(area, "Inner highlight", 130, 23, 205, 1,
                new Color(0.72f, 0.76f, 0.78f, 0.55f));
            Fill(area, "Lower bevel", 130, 3, 205, 1, new Color(0, 0, 0, 0.85f));
            text = Text(area, label + " —", 134, 13.5f, 193, 25, 13, TextAlignmentOptions.Left);
        }

        /// <summary>
        /// Survival tooltip below the player frame, hidden until UpdateSurvival finds the mouse
        /// over a bar or the protection badge.
        /// </summary>
        void BuildTooltip()
        {
            tooltip = Rect(root, "Survival tooltip", 132, -183, 358, 154, new Vector2(0, 1));
            tooltip.pivot = new Vector2(0, 1);
            Fill(tooltip, "Tooltip metal", 179, 77, 358, 154, Silver);
            Fill(tooltip, "Tooltip inset", 179, 77, 354, 150, Iron);
            tooltipText = Text(tooltip, "", 179, 77, 328, 126, 14, TextAlignmentOptions.TopLeft);
            tooltipText.textWrappingMode = TextWrappingModes.Normal;
            tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills are 201 px times the clamped value, or zero without data, while the percent label
        /// uses the raw value: exposure 0.374 gives a 75.2 px fill and "Cold · 37%". Tooltip text
        /// priority is no data, then protection, then cold, then hunger.
        /// </summary>
        void UpdateSurvival()
        {
            bool Hover(RectTransform r) => RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition);
            bool has = survival && survival.HasData;
            coldFill.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal, 201 * (has ? Mathf.Clamp01(survival.ColdExposure) : 0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal, 201 * (has ? Mathf.Clamp01(survival.FoodRemaining) : 0));
            coldLabel.text = has ? "Cold · " + (survival.ColdExposure * 100).ToString("0") + "%" : "Cold —";
            foodLabel.text = has ? "Hunger · " + survival.HungerStage : "Hunger —";
            protectionLabel.text = has ? survival.ProtectionPoints.ToString("0") : "—";
            coldLabel.color = has && survival.ColdDanger ? new Color(1, 0.56f, 0.32f) : TextColor;
            foodLabel.color = has && survival.HungerDanger ? new Color(1, 0.56f, 0.32f) : TextColor;
            bool showCold = Hover(coldArea), showFood = Hover(foodArea), showProtection =
                Hover(protectionArea);
            // The tooltip shows only while the atlas and menu window are closed.
            bool show = (showCold || showFood || showProtection) &&
                        !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(show);
            if (show)
                tooltipText.text = !has
                    ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs."
                    : showProtection
                        ? "Cold protection\n" + survival.ProtectionPoints.ToString("0") +
                          " points from equipment and buffs.\n" + survival.Factors
                        : showCold
                            ? "Cold exposure · " + survival.ColdStage + "\n" +
                              survival.TemperatureTrend + "\n" + survival.Factors
                            : "Hunger · " + survival.HungerStage + "\nFood remaining: " +
                              (survival.FoodRemaining * 100).ToString("0") + "%\n" + survival.Factors;
        }

        // ---------- live Saltrock golden-ring minimap ----------
        void Map()
        {
            // Top-right minimap: the camera's render texture drawn as a disc, the ring art, a
            // centred heading arrow, time and weather icons, and the zoom buttons.
            var panel = Rect(root, "Runic minimap", -152, -194, 280, 288, new Vector2(1, 1));
            blocks.Add(panel);
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 };
            owned.Add(mapTexture);
            Round(panel, "Map", mapTexture, 140, 146, 207);
            Art(panel, ringArt, 140, 146, 270, 270);
            mapArrow = Pointer(panel, 140, 146, 22);
            timeIcon = Art(panel, Wiki("day"), 251, 40, 26, 26);
            weatherIcon = Art(panel, Wiki("fog"), 29, 40, 26, 26);
            clock = Text(panel, "", 229, 13, 110, 22, 12);
            weather = Text(panel, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            // Named so LateUpdate can find it by the path "Runic minimap/Location title" and write
            // the area name.
            Text(panel, "Whalebone Shore", 140, 316, 280, 30, 18, TextAlignmentOptions.Center, Gold).name = "Location title";
            // Zoom steps by 20 between 25 and 180: from the starting 70, three presses of "+" give
            // 50, 30, then 25.
            Button(panel, "−", 244, 90, 23, 23, () => mapCamera.orthographicSize = Mathf.Min(180, mapCamera.orthographicSize + 20));
            Button(panel, "+", 244, 118, 23, 23, () => mapCamera.orthographicSize = Mathf.Max(25, mapCamera.orthographicSize - 20));

            // Orthographic camera rendering layer 29 into mapTexture; LateUpdate holds it 120
            // above the hero looking straight down, so the 210 far plane reaches 90 below the
            // hero's height.
            mapCamera = new GameObject("Norse HUD map camera").AddComponent<Camera>();
            mapCamera.orthographic = true;
            mapCamera.orthographicSize = 70;
            mapCamera.targetTexture = mapTexture;
            mapCamera.nearClipPlane = 0.1f;
            mapCamera.farClipPlane = 210;
            mapCamera.cullingMask = 1 << 29;
            mapCamera.clearFlags = CameraClearFlags.Color;
            mapCamera.backgroundColor = new Color(0.10f, 0.15f, 0.17f);
            mapCamera.allowHDR = false;
        }

        /// <summary>
        /// Builds the quest tracker under the minimap and the bottom-left chat panel with its log
        /// text and input field.
        /// </summary>
        void Panels()
        {
            var quest = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1, 1));
            blocks.Add(quest);
            Fill(quest, "Quest shade", 141, 52, 282, 104, new Color(0.025f, 0.030f, 0.035f, 0.63f));
            Text(quest, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(quest, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            
            var chatPanel = Rect(root, "Local chat", 18, 20, 310, 165, Vector2.zero);
            chatPanel.pivot = Vector2.zero;
            blocks.Add(chatPanel);
            Fill(chatPanel, "Chat shade", 155, 82, 310, 165, new Color(0.018f, 0.025f, 0.030f, 0.64f));
            Text(chatPanel, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(chatPanel, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft);
            chat.textWrappingMode = TextWrappingModes.Normal;
            var entry = Fill(chatPanel, "Chat input", 155, 20, 286, 30, new Color(0.025f, 0.035f, 0.045f, 0.9f));
            entry.raycastTarget = true;
            input = entry.gameObject.AddComponent<TMP_InputField>();
            var text = Text(entry.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left,
                null, Vector2.one * 0.5f);
            // The input's text component doubles as its viewport.
            input.textViewport = text.rectTransform;
            input.textComponent = text;
            var placeholder = Text(entry.transform, "Enter: local message", 0, 0, 266, 28, 14,
                TextAlignmentOptions.Left, Silver, Vector2.one * 0.5f);
            input.placeholder = placeholder;
            // Submitting the field, usually with Return, calls SendChat.
            input.onSubmit.AddListener(SendChat);
        }

        /// <summary>
        /// Non-blank text is appended with angle brackets swapped for look-alike characters so it
        /// is never parsed as TMP rich-text tags; the log then keeps its last four lines, so a
        /// fifth line drops the oldest.
        /// </summary>
        void SendChat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                log = log + "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                var lines = log.Split('\n');
                log = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 4)));
                chat.text = log;
            }
            // The field is cleared and unfocused even for blank input, so Return on an empty field
            // just leaves chat.
            input.text = "";
            input.DeactivateInputField();
            EventSystem.current.SetSelectedGameObject(null);
            // Update compares this frame number so the Return press that submitted does not
            // refocus the field in the same frame.
            chatSentFrame = Time.frameCount;
        }

        // ---------- clean icon menus and connected atlas ----------
        void Menus()
        {
            BuildDock();
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * 0.5f);
            blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(0.025f, 0.035f, 0.043f, 0.98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft);
            windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            // Equipment buttons flip a flag on controls, apply it through Equipment(), then call
            // Open(1) so the window text shows the new state.
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            Button(window, "Region tour", 130, 90, 200, 33, () => RegionTour.Toggle());
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            // One button serves both ways: it revives when dead and kills the character otherwise.
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
            BuildTravel();
        }

        /// <summary>
        /// Full-screen atlas centred on the canvas with the 650 by 650 region image, the player
        /// marker, the boat marker and side text; it is toggled by Open(2).
        /// </summary>
        void BuildAtlas()
        {
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * 0.5f);
            blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(0.026f, 0.030f, 0.035f, 0.98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            regionMarker = Pointer(regionImage, 0, 0, 22);
            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            Text(worldMap, "Full region blockout\n\n64 planning tiles\nOriginal Saltrock geography\n\nLandmark placement: review\nLocal movement: live",
                850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft);
            regionPosition.textWrappingMode = TextWrappingModes.Normal;
            // Enlarges the player arrow to 1.5 times and posts a notice.
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () => { regionMarker.localScale = Vector3.one * 1.5f; Notify("Your gold arrow marks the current position"); });
            Text(worldMap, "M or Escape to close", 850, 79, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            BuildBoatMarker();
            worldMap.gameObject.SetActive(false);
        }
        /// <summary>
        /// Adds a tinted, non-raycasting frame image to the atlas at the given sibling index;
        /// skipped when the texture is missing. The UV rect starts 234/1536 up and spans 1302/1536
        /// of the height, and atlasRight shows only its left 62.5 percent.
        /// </summary>
        void AtlasFrame(Texture2D texture, float x, float width, int sibling)
        {
            if (!texture)
                return;
            var frame = Rect(worldMap, "Classic atlas frame", x + width / 2, 395, width, 790);
            var image = frame.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.uvRect = new Rect(0, 234f / 1536f, texture == atlasRight ? 0.625f : 1, 1302f / 1536f);
            image.color = new Color(0.42f, 0.47f, 0.51f, 1);
            image.raycastTarget = false;
            frame.SetSiblingIndex(sibling);
        }

        /// <summary>
        /// World X and Z are normalised inside the world bounds, clamping outside them, then placed
        /// inside the regional bounds. With the defaults, world (0, 0) maps to (0.275, 0.1925), and
        /// any x beyond 250 clamps to 0.42.
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world)
        {
            var unit = new Vector2(
                Mathf.InverseLerp(worldSouthWest.x, worldNorthEast.x, world.x),
                Mathf.InverseLerp(worldSouthWest.y, worldNorthEast.y, world.z));
            return new Vector2(
                Mathf.Lerp(regionalSouthWest.x, regionalNorthEast.x, unit.x),
                Mathf.Lerp(regionalSouthWest.y, regionalNorthEast.y, unit.y));
        }

        /// <summary>
        /// Hides the auxiliary windows first. Section 2 toggles the atlas and hides the menu
        /// window; any other section shows the menu window, section 1 as equipment and the rest as
        /// controls, and calling it again leaves the window open.
        /// </summary>
        public void Open(int section)
        {
            CloseAuxiliary();
            if (section == 2)                 // full screen only when the atlas is requested
            {
                worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);
                window.gameObject.SetActive(false);
                return;
            }
            window.gameObject.SetActive(true);
            windowTitle.text = section == 1 ? "VIKING • EQUIPMENT" : "CONTROLS";
            windowText.text = section == 1
                ? "Body armor: " + (controls.armor ? "equipped" : "removed") + "\nBelt: " + (controls.belt ? "equipped" : "removed") + "\nWeapon: " + (controls.weapon ? "Twinwolf Runeblade" : "unequipped") + "\nHelmet and cloak: empty\nMovement: " + (controls.third ? "purchased Nordic" : "fitted Classic")
                : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run\nV  Bird’s-eye view   •   F8  Region tour";
        }

        /// <summary>
        /// Slots 8 and 9 only post an empty-slot notice, and casting is refused while dead. Slots 0
        /// to 6 dispatch to their Try method and slot 7 to TryHeal; the notice shows the spell name
        /// on success.
        /// </summary>
        public void Cast(int n)
        {
            if (n >= 8) { Notify("Empty action slot"); return; }
            if (controls.dead) { Notify("Revive before using abilities"); return; }
            var p = controls.world.player;
            bool ok = n == 0 ? p.TryCast() : n == 1 ? p.TryNova() : n == 2 ? p.TryThunder() : n == 3 ? p.TryIce() : n == 4 ? p.TryInvisible() : n == 5 ? p.TryLight() : n == 6 ? p.TryPortal() : p.TryHeal();
            Notify(ok ? names[n] : "Ability unavailable — check target, resource or cooldown");
        }

        /// <summary>
        /// Shows the message and schedules Update to blank it three seconds later; a new call
        /// restarts that timer.
        /// </summary>
        public void Notify(string value)
        {
            notice.text = value;
            noticeUntil = Time.time + 3;
        }

        // ---------- live updates ----------
        void Update()
        {
            if (!controls || !controls.Ready || !canvas)
                return;
            Show();
            UpdateSurvival();
            UpdateBreath();
            UpdateDock();
            UpdateTravel();
            if (!Typing)
            {
                // Return opens chat except on the frame a message was just sent.
                if (Input.GetKeyDown(KeyCode.Return) && Time.frameCount != chatSentFrame)
                    input.ActivateInputField();
                if (Input.GetKeyDown(KeyCode.C)) Open(1);
                if (Input.GetKeyDown(KeyCode.B)) ToggleBackpack();
                if (Input.GetKeyDown(KeyCode.P)) OpenJournal(0);
                if (Input.GetKeyDown(KeyCode.L)) OpenJournal(1);
                if (Input.GetKeyDown(KeyCode.O)) OpenJournal(2);
                if (Input.GetKeyDown(KeyCode.M)) Open(2);
                // Escape closes the innermost layer: auxiliary windows first, then the atlas, with
                // minimap zoom reset to 70, then the menu window; with nothing open it shows the
                // controls page.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (AuxiliaryOpen) CloseAuxiliary();
                    else if (worldMap.gameObject.activeSelf)
                    {
                        worldMap.gameObject.SetActive(false);
                        mapCamera.orthographicSize = 70;
                    }
                    else if (window.gameObject.activeSelf) window.gameObject.SetActive(false);
                    else Open(3);
                }
                // KeyCode.Alpha1 through Alpha8 are consecutive values, so keys 1 to 8 cast slots
                // 0 to 7.
                for (int k = 0; k < 8; k++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + k)) Cast(k);
            }

            var p = controls.world.player;
            // Both orbs are emptied and the health text reads 0 while dead; mana uses a fixed
            // maximum of 100 for both the fill and the text.
            healthMat.SetFloat("_Fill", controls.dead ? 0 : p.Health / p.MaxHealth);
            manaMat.SetFloat("_Fill", p.Mana / 100);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(p.Health)) + " / " + Mathf.CeilToInt(p.MaxHealth);
            mp.text = Mathf.CeilToInt(p.Mana) + " / 100";
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state) + (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            // Timers follow slot order; above 0.05 s the slot shows whole seconds rounded up and a
            // dark shade, so 2.3 s shows "3".
            var timers = new[] { p.Cooldown, p.NovaCooldown, p.ThunderCooldown, p.IceCooldown, p.InvisCooldown, p.LightCooldown, p.PortalCooldown, p.HealCooldown };
            for (int i = 0; i < 8; i++)
            {
                cooldowns[i].text = timers[i] > 0.05f ? Mathf.CeilToInt(timers[i]).ToString() : "";
                shades[i].color = new Color(0, 0, 0, timers[i] > 0.05f ? 0.65f : 0);
            }
            // Searched every frame; when present, its cozy object's time and weather modules,
            // inactive ones included, replace those found in Initialize.
            var regionEnvironment = FindAnyObjectByType<RegionEnvironment>();
            if (regionEnvironment && regionEnvironment.cozy)
            {
                cozyTime = regionEnvironment.cozy.GetComponentInChildren<CozyTimeModule>(true);
                cozyWeather = regionEnvironment.cozy.GetComponentInChildren<CozyWeatherModule>(true);
            }
            if (cozyTime)
            {
                var now = cozyTime.currentTime;
                clock.text = now.ToString() + (cozyTime.perennialProfile.pauseTime ? " · fixed" : "");
                // Night icon before 06 and from 18 onward; the sprite is replaced only when the
                // texture differs, so a new sprite is made only on a change.
                var icon = Wiki(now.hours < 6 || now.hours >= 18 ? "night" : "day");
                if (icon && timeIcon.sprite?.texture != icon) SetIcon(timeIcon, icon);
            }
            else clock.text = "—";
            WeatherProfile weatherProfile = cozyWeather ? cozyWeather.ecosystem.currentWeather : null;
            string profile = weatherProfile ? weatherProfile.name.ToLowerInvariant() : "";
            // Profile names are matched by substring in a fixed order, so a name holding both
            // "snow" and "storm" counts as snowfall, and anything unmatched is clear sky.
            string weatherKind = profile.Contains("blizzard") ? "blizzard" :
                profile.Contains("snow") ? "snowfall" : profile.Contains("rain") ? "rainy" :
                (profile.Contains("gale") || profile.Contains("storm")) ? "gale" :
                (profile.Contains("cloud") || profile.Contains("fog")) ? "fog" : "clear-sky";
            weather.text = !weatherProfile ? "—" : weatherKind == "fog" ? "Cloudy" :
                weatherKind == "clear-sky" ? "Clear" : weatherKind == "snowfall" ? "Snow" :
                weatherKind == "rainy" ? "Rain" : weatherKind == "gale" ? "Gale" : "Blizzard";
            // The icon is loaded by the same kind name, so each kind needs a matching texture; the
            // weather icon is left as it is when no profile exists.
            var icon2 = Wiki(weatherKind);
            if (weatherProfile && icon2 && weatherIcon.sprite?.texture != icon2) SetIcon(weatherIcon, icon2);
        }

        /// <summary>
        /// Every icon change adds another sprite to owned; all of them are destroyed in OnDestroy.
        /// </summary>
        void SetIcon(Image i, Texture2D tex)
        {
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * 0.5f);
            owned.Add(sprite);
            i.sprite = sprite;
        }

        /// <summary>
        /// Runs after movement: holds the minimap camera 120 above the hero looking straight down
        /// with a fixed north-up rotation, and turns the arrows by the negative of the hero's yaw
        /// so world turns show as matching turns on the map.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera)
                return;
            var h = controls.Hero;
            mapCamera.transform.SetPositionAndRotation(h.position + Vector3.up * 120, Quaternion.Euler(90, 0, 0));
            mapArrow.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
            if (regionMarker)
            {
                // The atlas marker uses the same mapping as the boat marker, so the two stay
                // comparable on the region image.
                var regional = RegionalPosition(h.position);
                regionMarker.anchoredPosition = Vector2.Scale(regional, regionImage.sizeDelta);
                regionMarker.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
                regionPosition.text = "Your position\n" + (regional.x * 100).ToString("F1") + " / " + ((1 - regional.y) * 100).ToString("F1");
            }
            UpdateBoatMarker();
            // Found by path every frame; the title is left unchanged when the lookup fails.
            var location = root.Find("Runic minimap/Location title");
            if (location)
                location.GetComponent<TMP_Text>().text = RegionLayout.Area(h.position.x, h.position.z);
            // The portrait follows the visible vehicle rider when there is one, otherwise subjects
            // index 2 in third mode and index 1 otherwise.
            var rider = controls.vehicles && controls.vehicles.VisibleRider
                ? controls.vehicles.VisibleRider
                : controls.subjects[controls.third ? 2 : 1];
            // Head found by the bone names "bone_Head" or "head"; without one, the target is 1.65
            // above the hero's position.
            var head = rider.GetComponentsInChildren<Transform>()
                .FirstOrDefault(t => t.name == "bone_Head" || t.name == "head");
            Vector3 target = head
                ? head.position + Vector3.up * 0.06f
                : h.position + Vector3.up * 1.65f;
            // Placed 0.92 along the rider's forward axis and looking back at the head, so the
            // portrait shows the face.
            portraitCamera.transform.position = target + rider.transform.forward * 0.92f +
                                                Vector3.up * 0.025f;
            portraitCamera.transform.LookAt(target);
        }

        /// <summary>
        /// Clears the static instance only if it is still this object, then destroys the canvas,
        /// both cameras and every owned asset.
        /// </summary>
        void OnDestroy()
        {
            if (current == this) current = null;
            if (canvas) Destroy(canvas.gameObject);
            if (mapCamera) Destroy(mapCamera.gameObject);
            if (portraitCamera) Destroy(portraitCamera.gameObject);
            foreach (var o in owned) if (o) Destroy(o);
        }
    }
}
