/*
 * Builds a screen-space HUD in code and keeps it in step with the game each frame. The HUD has an
 * action bar with health and mana orbs, a portrait with survival bars, a minimap, chat, a dock
 * with backpack and journal windows, a character/controls window, a world atlas, a travel panel
 * and a breath meter. Initialize must run first: it creates the canvas, fonts, frame sprites and
 * every section, and records created assets in a list so OnDestroy can release them. Update reads
 * TravelControls, the player, NetworkWorld inventory and Cozy time and weather, and handles
 * hotkeys; LateUpdate moves the minimap and portrait cameras and the atlas markers. Static members
 * expose the live instance so callers can ask whether chat is being typed in or the pointer is
 * over the HUD.
 */
using MeldeMex.Net;
using DistantLands.Cozy;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.TravelV2
{
    /// <summary>
    /// An execution order of 300 makes Update and LateUpdate here run after scripts with a lower
    /// order, such as the default 0, in the same frame, so the values read here have already been
    /// updated by those scripts.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Regional bounds are fractions (0 to 1) of the regional atlas image: the south-west and
        /// north-east corners of the area that the world bounds map onto.
        /// </summary>
        public Vector2 regionalSouthWest = new Vector2(.130f, .085f);
        public Vector2 regionalNorthEast = new Vector2(.420f, .300f);
        /// <summary>
        /// World bounds are in world units; the x component pairs with world X and the y component
        /// with world Z. RegionalPosition clamps anything outside them to the nearest edge.
        /// </summary>
        public Vector2 worldSouthWest = new Vector2(-250, -250);
        public Vector2 worldNorthEast = new Vector2(250, 250);
        /// <summary>
        /// Rectangles that count as solid HUD for PointerBlocked; Button, AuxiliaryWindow and most
        /// panel builders append to it as they create elements.
        /// </summary>
        readonly List<RectTransform> blocks = new List<RectTransform>();
        /// <summary>
        /// Sprites, materials, fonts and render textures created at runtime; OnDestroy destroys
        /// every entry, so anything created with new or Sprite.Create should be added here.
        /// </summary>
        readonly List<Object> owned = new List<Object>();
        TMP_FontAsset font;
        TMP_FontAsset titleFont;
        Sprite panelFrame, slimFrame;
        TMP_Text hp, mp, clock, weather, notice, chat, status, windowTitle, windowText;
        readonly List<TMP_Text> cooldowns = new List<TMP_Text>();
        readonly List<Image> shades = new List<Image>();
        /// <summary>
        /// Both arrays are indexed by action slot: names gives the text that Cast and the spellbook
        /// show, and kinds gives the N in the icon resource "Icons/spell_N". For example, slot 2
        /// "Thunder" loads spell_4.
        /// </summary>
        readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 };
        /// <summary>
        /// Chat history as rich text; SendChat appends to it and trims it to the last four lines.
        /// </summary>
        string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        RectTransform window, worldMap, regionMarker, regionImage, mapArrow;
        TMP_Text regionPosition;
        TMP_InputField input;
        Camera mapCamera, portraitCamera;
        RenderTexture mapTexture, portraitTexture;
        Material healthMat, manaMat, disc;
        public TravelControls controls;
        public Canvas canvas;
        public RectTransform root;
        Image timeIcon, weatherIcon;
        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight;
        public Texture2D coldArt, foodArt;
        public TravelSurvivalReadout survival;
        Image coldFill, foodFill;
        TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText;
        RectTransform coldArea, foodArea, protectionArea, tooltip;
        /// <summary>
        /// Pairs each dock button with its tooltip text; UpdateDock shows the text of the first
        /// entry under the mouse.
        /// </summary>
        readonly List<(RectTransform rect, string text)> dockHints = new List<(RectTransform, string)>();
        readonly List<Image> bagItems = new List<Image>();
        readonly List<TMP_Text> bagQuantities = new List<TMP_Text>();
        readonly List<GameObject> spellRows = new List<GameObject>();
        /// <summary>
        /// -1 means no journal section is open; OpenJournal compares against it to decide between
        /// switching sections and closing.
        /// </summary>
        int journalSection = -1;
        /// <summary>
        /// An empty string means nothing is selected, and UpdateDock then shows a default line
        /// instead.
        /// </summary>
        string bagSelection = "";
        RectTransform travelPanel, travelCast, cargoWindow;
        Image travelCastFill;
        TMP_Text travelCastLabel, travelReadout, cargoText;
        Button leaveBoat, crewPreview;
        RectTransform boatMarker;
        TMP_Text boatPosition;
        RectTransform dock, bagWindow, journalWindow, dockTip;
        TMP_Text dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody;
        RectTransform breathPanel;
        Image breathFill;
        TMP_Text breathLabel;
        /// <summary>
        /// Update calls this on every ready frame, so the canvas is re-enabled even if something
        /// else disabled it.
        /// </summary>
        public void Show() { if (canvas) canvas.enabled = true; }
        /// <summary>
        /// BoatMarkerExpected recomputes, from the boat's current position, the anchored position
        /// that UpdateBoatMarker assigns, and returns zero when there is no boat;
        /// BoatMarkerPosition returns the value last assigned, so the two can be compared.
        /// </summary>
        public bool BoatMarkerVisible => boatMarker && boatMarker.gameObject.activeSelf;
        public Vector2 BoatMarkerPosition => boatMarker ? boatMarker.anchoredPosition : Vector2.zero;
        public Vector2 BoatMarkerExpected => controls.vehicles.boat
            ? Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position), regionImage.sizeDelta)
            : Vector2.zero;
        /// <summary>
        /// Creates the skiff marker on the regional image and its coordinate readout on the atlas;
        /// BuildAtlas calls it only after regionImage and regionMarker exist.
        /// </summary>
        void BuildBoatMarker()
        {
            // The default bottom-left anchor means an anchored position of RegionalPosition ×
            // image size lands on the matching point of the artwork.
            boatMarker = Rect(regionImage, "Your saved skiff", 0, 0, 24, 24);
            var marker = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
            marker.color = new Color(0.38f, .93f, 1f); marker.raycastTarget = false;
            var shadow = boatMarker.gameObject.AddComponent<Outline>();
            shadow.effectColor = new Color(.02f, .08f, .10f); shadow.effectDistance = new Vector2(2,-2);
            // Inserting at the player arrow's index pushes the arrow one place later, so the arrow
            // draws on top of the skiff marker.
            boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
            // Stays hidden until UpdateBoatMarker finds an active boat.
            boatMarker.gameObject.SetActive(false);
            boatPosition = Text(worldMap, "No skiff summoned", 850, 160, 270, 98, 16, TextAlignmentOptions.TopLeft);
            boatPosition.textWrappingMode = TextWrappingModes.Normal;
        }
        /// <summary>
        /// Called from LateUpdate; hides the marker and resets the readout whenever the boat is
        /// missing or inactive in the hierarchy.
        /// </summary>
        void UpdateBoatMarker()
        {
            if (!boatMarker) return;
            // A missing vehicles component is treated the same as having no boat.
            var boat = controls.vehicles ? controls.vehicles.boat : null;
            bool shown = boat && boat.gameObject.activeInHierarchy;
            boatMarker.gameObject.SetActive(shown);
            if (!shown) {
                boatPosition.text = "No skiff summoned";
                return;
            }
            // The second figure is printed as (1 - y) so it grows toward the bottom of the image.
            // For example, regional (0.13, 0.085) prints "13.0 / 91.5".
            var p = RegionalPosition(boat.transform.position);
            boatMarker.anchoredPosition = Vector2.Scale(p, regionImage.sizeDelta);
            boatPosition.text = "YOUR SKIFF · cyan boat\n" + (boat.Piloted ? "Underway" : "Moored") + " · "
                + Vector3.Distance(controls.Hero.position, boat.transform.position).ToString("F0") + " m away\n"
                + (p.x * 100).ToString("F1") + " / " + ((1 - p.y) * 100).ToString("F1");
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when either window exists and is
        /// active.
        /// </summary>
        public bool AuxiliaryOpen => bagWindow && bagWindow.gameObject.activeSelf ||
            journalWindow && journalWindow.gameObject.activeSelf;
        /// <summary>
        /// Resetting journalSection makes the next OpenJournal call open rather than toggle off;
        /// the cargo window and the character window are not touched here.
        /// </summary>
        public void CloseAuxiliary()
        {
            if (bagWindow) bagWindow.gameObject.SetActive(false);
            if (journalWindow) journalWindow.gameObject.SetActive(false);
            journalSection = -1;
        }
        /// <summary>
        /// Builds the bottom-right dock: six shortcut buttons, the backpack button with its
        /// used-space count, and four empty bag slots, each registered in dockHints for the hover
        /// tooltip.
        /// </summary>
        void BuildDock()
        {
            // Anchored to the bottom-right corner, so x = -170 puts the dock's centre 170 units
            // left of the right edge.
            dock = Rect(root, "Bags and shortcuts", -170, 77, 316, 126, new Vector2(1,0)); blocks.Add(dock);
            // Children use the parent's bottom-left as origin, so a centre of half the width and
            // height (158, 63 for 316 × 126) fills the dock.
            Fill(dock, "Dock shadow", 158, 63, 316, 126, new Color(.025f,.035f,.043f,.78f));
            MetalFrame(dock, 322, 130);
            var shortcuts = new[] { "Character · C", "Spellbook · P", "Quest log · L", "World atlas · M", "Social · O", "Game menu · Escape" };
            var glyphs = new[] { "C", "P", "L", "M", "O", "Esc" };
            var sprites = new[] { "hero", "", "", "map", "", "menu" };
            // Six shortcut buttons spaced 53 units apart, starting at x = 26.
            for (int i = 0; i < shortcuts.Length; i++)
            {
                // Copies the loop variable so each click lambda keeps its own index instead of
                // sharing the loop counter.
                int index = i;
                var b = Button(dock, "", 26 + i * 53, 98, 40, 40, () =>
                {
                    // Index 0 opens the character window, 3 toggles the world atlas and 5 opens
                    // the controls window; indexes 1, 2 and 4 open the spellbook, quest log and
                    // social journal sections.
                    if (index == 0) Open(1); else if (index == 3) Open(2);
                    else if (index == 5) Open(3); else OpenJournal(index == 1 ? 0 : index == 2 ? 1 : 2);
                });
                b.name = "Shortcut " + shortcuts[i];
                MetalFrame(b.transform, 44, 44);
                // Entries with an empty sprite name get a drawn glyph instead of a loaded icon,
                // chosen by the same index.
                if (sprites[i] != "")
                    DockArt(b.transform, Resources.Load<Texture2D>("Icons/menu_" + sprites[i]), 0f, 5f, 27f, 27f);
                else
                {
                    var glyph = Rect(b.transform, "Shortcut emblem", 0, 5, 25, 25, Vector2.one * .5f).gameObject.AddComponent<TravelDockGlyph>();
                    glyph.kind = index == 1 ? TravelDockGlyph.Kind.Spellbook :
                        index == 2 ? TravelDockGlyph.Kind.Quest : TravelDockGlyph.Kind.Social;
                    glyph.color = Gold; glyph.raycastTarget = false;
                }
                Text(b.transform, glyphs[i], 0, -13, 38, 14, 10, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
                dockHints.Add((b.GetComponent<RectTransform>(), shortcuts[i]));
            }
            // The backpack button toggles the backpack window, and bagCount under it is rewritten
            // every frame by UpdateDock.
            var bag = Button(dock, "", 43, 33, 60, 45, ToggleBackpack);
            bag.name = "Backpack button";
            MetalFrame(bag.transform, 66, 51);
            DockArt(bag.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9f, 3f, 31f, 31f);
            Text(bag.transform, "B", 20, 13, 16, 16, 11, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
            bagCount = Text(bag.transform, "0 / 40", 4, -15, 58, 15, 10, TextAlignmentOptions.Center, null, Vector2.one * .5f);
            dockHints.Add((bag.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            // Four bag slots numbered 1–4, spaced 56 units apart to the right of the backpack
            // button.
            for (int i = 0; i < 4; i++)
            {
                int slot = i + 1;
                // The click opens the backpack first and only then sets the selection, because
                // ToggleBackpack clears bagSelection. It only toggles when the window is closed,
                // so clicking while it is open keeps it open.
                var b = Button(dock, "", 107 + i * 56, 33, 44, 45,
                    () => { if (!bagWindow.gameObject.activeSelf) ToggleBackpack(); bagSelection = "Bag slot " + slot + " · No bag equipped"; });
                b.name = "Empty bag slot " + slot;
                MetalFrame(b.transform, 48, 51);
                DockArt(b.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0f, 4f, 28f, 28f).color = new Color(.45f,.48f,.5f,.4f);
                Text(b.transform, "+", 0, 3, 30, 30, 19, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                Text(b.transform, slot.ToString(), 0, -14, 30, 16, 10, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                dockHints.Add((b.GetComponent<RectTransform>(), "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }
        /// <summary>
        /// Same as Art but with centred anchors, so x and y are offsets from the parent's centre.
        /// </summary>
        Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        {
            var image = Art(parent, texture, x, y, w, h);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * .5f;
            return image;
        }
        /// <summary>
        /// Creates a dark backed, metal-framed panel on the root and registers it as a pointer
        /// blocker; the caller positions it using the given anchor.
        /// </summary>
        RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h, Vector2 anchor)
        {
            var panel = Rect(root, name, x, y, w, h, anchor); blocks.Add(panel);
            Fill(panel, "Dark iron backing", w / 2, h / 2, w, h, new Color(.025f, .034f, .04f, .98f));
            MetalFrame(panel, w + 8, h + 8);
            return panel;
        }
        /// <summary>
        /// Builds the backpack, journal and dock tooltip windows, all hidden until opened.
        /// </summary>
        void BuildAuxiliaryWindows()
        {
            bagWindow = AuxiliaryWindow("Backpack window", -253, 376, 470, 460, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172, 422, 260, 35, 23, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398, 422, 80, 28, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235, 378, 380, 27, 15, TextAlignmentOptions.Center, Silver);
            // 40 slots in an 8-wide grid: slot i goes to column i % 8 and row i / 8. Slot 13, for
            // example, is column 5, row 1, centred at (305, 278).
            for (int i = 0; i < 40; i++)
            {
                int slot = i;
                var cell = Button(bagWindow, "", 65 + (i % 8) * 48, 326 - (i / 8) * 48, 42, 42, () => SelectBagItem(slot));
                cell.name = "Inventory slot " + i;
                Fill(cell.transform, "Slot lower edge", 0, -20, 42, 1, Silver, Vector2.one * .5f);
                // The item emblem starts hidden; UpdateDock shows and tints it when the matching
                // inventory entry is filled.
                var icon = Rect(cell.transform, "Item emblem", 0, 0, 26, 26, Vector2.one * .5f).gameObject.AddComponent<Image>();
                icon.color = Silver; icon.raycastTarget = false; icon.gameObject.SetActive(false);
                bagItems.Add(icon);
                // bagItems and bagQuantities are filled in the same order, so index i in each list
                // refers to inventory slot i.
                bagQuantities.Add(Text(cell.transform, "", 8, -10, 28, 15, 11, TextAlignmentOptions.Right, null, Vector2.one * .5f));
            }
            bagFooter = Text(bagWindow, "", 235, 82, 420, 24, 14, TextAlignmentOptions.Center, Gold);
            bagDetail = Text(bagWindow, "", 235, 42, 420, 52, 14);
            bagDetail.textWrappingMode = TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);

            journalWindow = AuxiliaryWindow("Journal window", 0, 25, 610, 500, Vector2.one * .5f);
            journalTitle = Text(journalWindow, "SPELLBOOK", 282, 460, 470, 40, 25, TextAlignmentOptions.Center, Gold);
            Button(journalWindow, "Close", 548, 460, 80, 28, CloseAuxiliary);
            journalBody = Text(journalWindow, "", 305, 258, 540, 320, 17, TextAlignmentOptions.TopLeft);
            journalBody.textWrappingMode = TextWrappingModes.Normal;
            // Spell rows form a two-column grid. Spell i sits at row i / 2 and column i % 2, so
            // spell 5 is centred at (445, 243).
            for (int i = 0; i < kinds.Length; i++)
            {
                int slot = i, row = i / 2, column = i % 2;
                var b = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258, 64, () =>
                    Notify(names[slot] + " · Use action slot " + (slot + 1)));
                b.name = "Spellbook " + names[i];
                DockArt(b.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), -99, 0, 40, 40);
                Text(b.transform, names[i], 24, 10, 170, 27, 15, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(b.transform, "Action slot " + (i + 1), 24, -14, 170, 22, 12, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
                // Kept so OpenJournal can show the rows only in the spellbook section.
                spellRows.Add(b.gameObject);
            }
            Text(journalWindow, "", 305, 55, 535, 25, 14);
            journalWindow.gameObject.SetActive(false);

            dockTip = AuxiliaryWindow("Dock tooltip", -184, 189, 342, 84, new Vector2(1, 0));
            // The tooltip is removed from blocks so its panel does not make PointerBlocked report
            // the HUD under the pointer.
            blocks.Remove(dockTip);
            dockTipText = Text(dockTip, "", 171, 42, 312, 66, 14, TextAlignmentOptions.Center);
            dockTipText.textWrappingMode = TextWrappingModes.Normal;
            dockTip.gameObject.SetActive(false);
        }
        /// <summary>
        /// Shows or hides the backpack and closes the journal, the character window and the world
        /// atlas in either case.
        /// </summary>
        public void ToggleBackpack()
        {
            // Read before CloseAuxiliary hides the backpack; otherwise every call would see it
            // closed and reopen it.
            bool show = !bagWindow.gameObject.activeSelf;
            CloseAuxiliary();
            window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            bagSelection = "";
            bagWindow.gameObject.SetActive(show);
        }
        /// <summary>
        /// Opens a journal section (0 spellbook, 1 quest log, any other value social), or closes
        /// the journal if that section is already showing.
        /// </summary>
        public void OpenJournal(int section)
        {
            // For example, with the spellbook open, pressing P again gives reopen = false and only
            // closes; pressing L instead gives true and switches to the quest log.
            bool reopen = !journalWindow.gameObject.activeSelf || journalSection != section;
            CloseAuxiliary();
            // The character window and atlas are closed even when the call ends up only closing
            // the journal.
            window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            if (!reopen) return;
            journalSection = section; journalWindow.gameObject.SetActive(true);
            foreach (var row in spellRows) row.SetActive(section == 0);
            journalTitle.text = section == 0 ? "SPELLBOOK" : section == 1 ? "QUEST LOG" : "SOCIAL";
            // The spellbook shows its spell rows and hides the text body; the other sections show
            // only the body text.
            journalBody.gameObject.SetActive(section != 0);
            journalBody.text = section == 1 ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available."
                : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }
        /// <summary>
        /// Stores a description for the clicked slot; a null inventory, a slot past the array's end
        /// or a null entry all count as empty.
        /// </summary>
        void SelectBagItem(int slot)
        {
            var items = NetworkWorld.InventoryItems;
            bagSelection = items != null && slot < items.Length && items[slot] != null
                ? ItemCatalog.Name(items[slot].id) + " ×" + items[slot].count : "Empty inventory slot";
        }
        /// <summary>
        /// Runs every frame: refreshes the 40 backpack cells, the counts and footer, the selection
        /// text and the dock tooltip.
        /// </summary>
        void UpdateDock()
        {
            var items = NetworkWorld.InventoryItems; int used = 0;
            for (int i = 0; i < 40; i++)
            {
                // An inventory array shorter than 40 leaves the remaining cells empty, and entries
                // beyond 40 are never shown.
                bool filled = items != null && i < items.Length && items[i] != null;
                bagItems[i].gameObject.SetActive(filled);
                // Quantity text appears only for stacks larger than one.
                bagQuantities[i].text = filled && items[i].count > 1 ? items[i].count.ToString() : "";
                if (filled) { used++; bagItems[i].color = ItemCatalog.Tint(items[i].id); }
            }
            bagCount.text = used + " / 40";
            // With an active network session the footer shows gold; otherwise it labels the
            // inventory as offline.
            bagFooter.text = NetworkWorld.Active ? "Gold " + NetworkWorld.Gold + "   ·   " + used + " / 40 spaces"
                : "Offline inventory · " + used + " / 40 spaces";
            // A selection wins, then an empty-bag message when no slot is used, then a prompt to
            // select.
            bagDetail.text = bagSelection.Length > 0 ? bagSelection : used == 0 ? "Your backpack is empty." : "Select an item to inspect it.";
            bool hovered = false;
            // Stops at the first hovered hint, so where hint rectangles overlap, the one added
            // earlier wins.
            foreach (var hint in dockHints)
                if (RectTransformUtility.RectangleContainsScreenPoint(hint.rect, Input.mousePosition))
                { hovered = true; dockTipText.text = hint.text; break; }
            // The tooltip is suppressed while the atlas, the character window, the backpack or the
            // journal is open.
            dockTip.gameObject.SetActive(hovered && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf && !AuxiliaryOpen);
        }
        /// <summary>
        /// Builds the travel button panel, the centred boarding/mount progress bar and the hidden
        /// cargo window; their state is driven by UpdateTravel and ToggleCargo.
        /// </summary>
        void BuildTravel()
        {
            travelPanel = Rect(root, "Travel controls", 173, 249, 310, 112, new Vector2(0,0)); blocks.Add(travelPanel);
            Fill(travelPanel, "Travel backing", 155, 56, 310, 112, Iron);
            MetalFrame(travelPanel, 316, 118);
            Button(travelPanel, "Wolf · Z", 60, 79, 99, 30, () => controls.vehicles.BeginMount());
            Button(travelPanel, "Skiff · R", 173, 79, 108, 30, () => controls.vehicles.SummonBoat());
            Button(travelPanel, "Cargo", 269, 79, 69, 30, ToggleCargo);
            leaveBoat = Button(travelPanel, "Leave · Space", 77, 40, 140, 29, () => controls.vehicles.LeaveBoat());
            crewPreview = Button(travelPanel, "Test second rower", 230, 40, 146, 29, () => controls.vehicles.ToggleTestCompanion());
            travelReadout = Text(travelPanel, "Right-click a nearby skiff to board", 155, 11, 295, 19, 11, TextAlignmentOptions.Center, Silver);

            // Hidden at first; UpdateTravel shows it while the vehicles component reports it is
            // casting.
            travelCast = Rect(root, "Travel interaction bar", 0, 301, 365, 47, new Vector2(.5f,0));
            MetalFrame(travelCast, 373, 55);
            Fill(travelCast, "Cast backing", 182, 23, 365, 47, Iron);
            travelCastFill = Fill(travelCast, "Boarding progress", 2, 4, 357, 8, Gold);
            // The left pivot makes width changes grow from the left edge, so UpdateTravel can set
            // the width in proportion to progress.
            travelCastFill.rectTransform.pivot = new Vector2(0,.5f);
            travelCastLabel = Text(travelCast, "", 182, 29, 345, 31, 17, TextAlignmentOptions.Center, Gold);
            travelCast.gameObject.SetActive(false);

            cargoWindow = AuxiliaryWindow("Skiff cargo", 0, 45, 470, 330, Vector2.one * .5f);
            Text(cargoWindow, "SKIFF CARGO", 200, 292, 340, 38, 22, TextAlignmentOptions.Center, Gold);
            Button(cargoWindow, "Close", 408, 292, 78, 29, () => cargoWindow.gameObject.SetActive(false));
            cargoText = Text(cargoWindow, "", 235, 160, 416, 212, 16, TextAlignmentOptions.TopLeft);
            cargoText.textWrappingMode = TextWrappingModes.Normal;
            cargoWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Toggles the cargo window only when a boat exists and the hero is within reach of it or
        /// is rowing; otherwise it just posts a notice.
        /// </summary>
        void ToggleCargo()
        {
            var boat = controls.vehicles.boat;
            if (!boat || (!controls.vehicles.WithinReach() && controls.vehicles.mode != TravelVehicles.Mode.Rowing))
            { Notify("Move near your boat to inspect cargo."); return; }
            cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
            // The text is rebuilt on every toggle, listing each cargo entry as "item × count" on
            // its own line, followed by the fixed note.
            cargoText.text = (boat.Contents.Count == 0 ? "Your skiff's hold is empty."
                : string.Join("\n", boat.Contents.Select(c => c.item + " × " + c.count)))
                + "\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
        }
        /// <summary>
        /// Runs every frame once the travel panel exists; reads all of its state from the vehicles
        /// component.
        /// </summary>
        void UpdateTravel()
        {
            var boat = controls.vehicles;
            if (!boat || !travelPanel) return;
            bool rowing = boat.mode == TravelVehicles.Mode.Rowing;
            // Leaving the boat and the second-rower test are only clickable while rowing.
            leaveBoat.interactable = crewPreview.interactable = rowing;
            travelCast.gameObject.SetActive(boat.Casting);
            // Progress 0–1 scales the 357-unit bar, so castProgress 0.25 gives a bar 89.25 wide.
            travelCastFill.rectTransform.sizeDelta = new Vector2(357 * boat.castProgress, 8);
            // Remaining time is (1 - progress) × the duration of the current cast: boarding
            // seconds while boarding, otherwise mount seconds. For example, 0.25 progress with 4
            // boarding seconds reads "3.0 s".
            travelCastLabel.text = boat.CastLabel + " · " +
                ((1 - boat.castProgress) * (boat.mode == TravelVehicles.Mode.Boarding ? boat.boardingSeconds : boat.mountCastSeconds)).ToString("F1") + " s";
            // Rowing text wins, then mounted (showing a daze countdown when DazedFor > 0), then
            // the default boarding hint.
            travelReadout.text = rowing
                ? (boat.CompanionTest ? "Two rowers · local crew preview · 3.5× swim" : "Solo rower · 2.5× swimming speed")
                : boat.mode == TravelVehicles.Mode.Mounted ? (boat.DazedFor > 0 ? "Dazed · " + boat.DazedFor.ToString("F1") + " s" : "Mounted · Z to dismount")
                : "Right-click a nearby skiff to board";
        }
        /// <summary>
        /// True while the chat field has focus; Update skips all hotkeys then.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;
        /// <summary>
        /// Returns false when there is no live HUD or its canvas is disabled; otherwise returns
        /// true if the mouse is inside any active registered block.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled) return false;
            foreach (var r in current.blocks)
                if (r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition)) return true;
            return false;
        }
        /// <summary>
        /// Set in Initialize and cleared in OnDestroy only if it still refers to this instance, so
        /// the static accessors see the most recently initialized HUD.
        /// </summary>
        static TravelHud current;
        /// <summary>
        /// Both anchors sit on one point (bottom-left unless given) with a centred pivot, so x and
        /// y place the element's centre relative to that point. For example, (155, 56) with size
        /// 310 × 112 exactly fills a parent of that size.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            Vector2 a = anchor ?? Vector2.zero; r.anchorMin = a; r.anchorMax = a; r.pivot = Vector2.one * .5f;
            r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h); return r;
        }
        /// <summary>
        /// Shared palette: Iron for backings, Silver for secondary text and edges, TextColor as the
        /// default text colour, Gold for headings and labels.
        /// </summary>
        static readonly Color Iron = new Color(.06f, .07f, .08f, .96f);
        static readonly Color Silver = new Color(.6f, .62f, .63f);
        static readonly Color TextColor = new Color(.88f, .88f, .84f);
        static readonly Color Gold = new Color(.85f, .71f, .43f);
        /// <summary>
        /// A plain coloured rectangle that ignores raycasts; Button re-enables raycasts on its own
        /// fill.
        /// </summary>
        Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null)
        {
            var i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>(); i.color = c; i.raycastTarget = false; return i;
        }
        /// <summary>
        /// Creates a TextMeshPro label named after its initial text, using no wrapping with
        /// ellipsis overflow by default; callers switch wrapping on where they need several lines.
        /// </summary>
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16, TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null, bool heading = false)
        {
            // The height is raised to at least 1.6 × the font size, so a size 25 title asked for
            // at 38 high becomes 40.
            var t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>();
            // Sizes of 18 and above, or labels flagged as headings, use the title font with extra
            // letter spacing; everything else uses the body font.
            t.font = size >= 18 || heading ? titleFont : font; t.text = value; t.fontSize = size; t.alignment = align; t.color = color ?? TextColor;
            t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
            t.outlineWidth = .09f; t.outlineColor = new Color(0, 0, 0, .95f);
            if (size >= 18 || heading) t.characterSpacing = 1.2f;
            return t;
        }
        /// <summary>
        /// An image showing the whole texture, or a cropped part of it, with a transparent image
        /// when the texture is null.
        /// </summary>
        Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            var i = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                var r = crop ?? new Rect(0, 0, tex.width, tex.height);
                // The crop is given in a 2056 × 765 coordinate space and scaled to the real
                // texture size. A 1028-wide texture halves every x and width.
                if (crop != null) { float sx = tex.width / 2056f, sy = tex.height / 765f; r = new Rect(r.x * sx, r.y * sy, r.width * sx, r.height * sy); }
                var sprite = Sprite.Create(tex, r, Vector2.one * .5f, 100f, 0, SpriteMeshType.FullRect);
                // Each sprite is tracked in owned so OnDestroy frees it.
                owned.Add(sprite); i.sprite = sprite;
            }
            else i.color = Color.clear; return i;
        }
        /// <summary>
        /// A clickable iron tile with a label; the click calls action, and the tile is registered
        /// as a pointer blocker.
        /// </summary>
        Button Button(Transform p, string name, float x, float y, float w, float h, System.Action action)
        {
            var image = Fill(p, name, x, y, w, h, Iron); image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            // Button tints multiply the graphic's colour, so 1.35 brightens the iron fill on hover
            // and the bluish value darkens it on press.
            var colors = button.colors; colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f); colors.pressedColor = new Color(.7f, .8f, .9f);
            button.colors = colors; button.onClick.AddListener(() => action());
            // Wide named buttons (70 units or more) get a full metal frame; narrow or unnamed ones
            // get only a one-unit silver top edge.
            if (w >= 70 && name.Length > 0) MetalFrame(image.transform, w + 8, h + 8);
            else Fill(image.transform, "top edge", 0, h / 2 - 1, w, 1, Silver, Vector2.one * .5f);
            // Names of 10 characters or fewer are uppercased at size 13 in the title font; longer
            // names keep their case at size 15 in the body font. "Close" shows as "CLOSE";
            // "Highlight player" stays as written.
            Text(image.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h,
                name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one * .5f, heading: name.Length <= 10);
            blocks.Add(image.rectTransform); return button;
        }
        /// <summary>
        /// Creates a material from the shader and tracks it for destruction.
        /// </summary>
        Material Mat(Shader shader)
        {
            var m = new Material(shader); owned.Add(m); return m;
        }
        /// <summary>
        /// A square raw image drawn with the disc material, used for the portrait and the minimap
        /// feeds.
        /// </summary>
        RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        {
            var i = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>(); i.texture = tex; i.material = disc; i.raycastTarget = false; return i;
        }
        /// <summary>
        /// Loads a named icon texture from Resources; Resources.Load returns null when none exists,
        /// and callers check for that before use.
        /// </summary>
        Texture2D Wiki(string name) => Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);
        /// <summary>
        /// Creates a heading arrow with a dark outline; LateUpdate rotates it to match the hero's
        /// yaw.
        /// </summary>
        RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            var r = Rect(parent, "Player heading", x, y, size, size);
            var arrow = r.gameObject.AddComponent<TravelMapPointer>();
            arrow.color = new Color(1f, .86f, .28f); arrow.raycastTarget = false;
            var shade = r.gameObject.AddComponent<Outline>();
            shade.effectColor = new Color(0, 0, 0, .9f); shade.effectDistance = new Vector2(1.2f, -1.2f);
            return r;
        }
        /// <summary>
        /// Must be called before the HUD does anything, since Update and LateUpdate return early
        /// until controls is ready and the canvas and map camera exist.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c; current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium")); owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular")); owned.Add(titleFont);
            var atlas = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // Both frames are cut from one atlas texture with 9-slice borders (left, bottom,
            // right, top), so sliced images can stretch them to any panel size without distorting
            // the corners.
            panelFrame = Sprite.Create(atlas, new Rect(634, 789, 612, 248), Vector2.one * .5f, 100f, 0, SpriteMeshType.FullRect, new Vector4(70,55,70,55));
            slimFrame = Sprite.Create(atlas, new Rect(631, 260, 623, 116), Vector2.one * .5f, 100f, 0, SpriteMeshType.FullRect, new Vector4(80,32,80,32));
            owned.Add(panelFrame); owned.Add(slimFrame);
            var go = new GameObject("RUNEWARD HUD v06", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = go.GetComponent<Canvas>(); root = (RectTransform)go.transform;
            // Screen-space overlay at sorting order 55, so it draws over any overlay canvases with
            // a lower order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 55;
            var scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout is authored for 1600 × 900; at 3200 × 1800 everything scales by 2, and the
            // 0.5 match blends width and height for other aspect ratios.
            scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
            // Buttons and the chat field need an EventSystem, so one is created only when the
            // scene has none.
            if (!FindAnyObjectByType<EventSystem>())
                new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette", .15f);
            survival = GetComponent<TravelSurvivalReadout>();
            if (!survival) survival = gameObject.AddComponent<TravelSurvivalReadout>();
            // With mock data and nothing loaded yet, a preview is set up so the survival bars have
            // values to show.
            if (survival.MockData && !survival.HasData) survival.SetPreview(false);
            // Build order matters: Bottom creates the notice text that Notify writes to, Menus
            // builds the dock, the character window, the atlas (which needs regionImage before the
            // boat marker), the auxiliary windows and the travel panel, and BuildBreath needs
            // slimFrame from above.
            Bottom(); Portrait(); Map(); Panels(); Menus(); BuildTooltip(); BuildBreath();
            // These first lookups may be replaced each frame in Update when the environment object
            // exposes its own Cozy instance.
            cozyTime = FindAnyObjectByType<CozyTimeModule>();
            cozyWeather = FindAnyObjectByType<CozyWeatherModule>();
        }
        /// <summary>
        /// Builds the bottom action bar: health and mana orbs, ten action buttons with icons,
        /// cooldown shades and key numbers, the bar artwork and the notice line.
        /// </summary>
        void Bottom()
        {
            var bottom = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(.5f,0));
            bottom.pivot = new Vector2(.5f, 0);
            blocks.Add(bottom);
            healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color", new Color(.46f,.018f,.018f));
            manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color", new Color(.014f,.12f,.5f));
            // The orb images use the orb shader materials; Update drives their "_Fill" value from
            // health and mana.
            Fill(bottom, "Health", 96, 104, 125, 125, Color.white).material = healthMat;
            Fill(bottom, "Mana", 784, 104, 125, 125, Color.white).material = manaMat;
            for (int i = 0; i < 10; i++)
            {
                // Ten slots 52.25 units apart, so slot 9 is centred at x = 675.25.
                int n = i; float x = 205 + i * 52.25f;
                var b = Button(bottom, "", x, 72, 43, 43, () => Cast(n));
                if (i < 8)
                {
                    var hand = Resources.Load<Texture2D>("Icons/spell_" + kinds[i]);
                    // The icon is the newest child of the button (after the top edge and label
                    // made by Button), so fetching the last child right after Art returns this
                    // same image and completes its centred anchors.
                    Art(b.transform, hand, 0, 0, 40, 40).rectTransform.anchorMin = Vector2.one * .5f; // centered
                    b.transform.GetChild(b.transform.childCount - 1).GetComponent<RectTransform>().anchorMax = Vector2.one * .5f;
                }
                // The shade starts fully transparent; Update darkens it while the slot is cooling
                // down.
                var shade = Fill(b.transform, "Cooldown", 0, 0, 41, 41, new Color(0, 0, 0, 0), Vector2.one * .5f); shades.Add(shade);
                cooldowns.Add(Text(b.transform, "", 0, 0, 42, 42, 19, TextAlignmentOptions.Center, null, Vector2.one * .5f));
            }
            // Added after the buttons so it draws over them; it ignores raycasts, so clicks still
            // reach the buttons beneath.
            Art(bottom, barArt, 440, 105, 880, 210, new Rect(0, 160, 2056, 490));
            // The tenth slot is labelled "0"; only keys 1–8 cast, and slots 9 and 10 only report
            // an empty slot when clicked.
            for (int i = 0; i < 10; i++)
                Text(bottom, i == 9 ? "0" : (i + 1).ToString(), 205 + i * 52.25f, 42, 40, 18, 12, TextAlignmentOptions.Center);
            hp = Text(bottom, "100 / 100", 96, 104, 119, 26, 15, TextAlignmentOptions.Center);
            mp = Text(bottom, "100 / 100", 784, 104, 119, 26, 15, TextAlignmentOptions.Center);
            Text(bottom, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            // Notify writes here, and Update clears it once the three-second timer runs out.
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(.5f,0));
        }
        /// <summary>
        /// Builds the top-centre breath meter with an inset, a fill with a sheen stripe, a sliced
        /// frame and a label, hidden until UpdateBreath shows it.
        /// </summary>
        void BuildBreath()
        {
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(.5f,1));
            Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(.02f,.055f,.06f,.94f));
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18, new Color(.1f,.38f,.45f));
            // The left pivot lets UpdateBreath shrink the fill toward its left end; the sheen
            // child is anchored and pivoted the same way for the same reason.
            breathFill.rectTransform.pivot = new Vector2(0,.5f);
            Fill(breathFill.transform, "Air sheen", 0, 6, 300, 2, new Color(.49f,.8f,.82f,.46f), new Vector2(0,.5f)).rectTransform.pivot = new Vector2(0,.5f);
            var frame = Fill(breathPanel, "Engraved breath frame", 180, 22, 360, 44, Color.white);
            frame.sprite = slimFrame; frame.type = Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 2; frame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18, TextAlignmentOptions.Center, Gold);
            breathLabel.characterSpacing = 1.3f;
            breathPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Shows the meter while the hero is alive and either submerged or still refilling air, and
        /// hides it otherwise.
        /// </summary>
        void UpdateBreath()
        {
            var b = controls.breath;
            // The 0.05 margin hides the meter once air is within 0.05 of capacity, so a nearly
            // full value does not keep it visible.
            bool visible = !controls.dead && (controls.submerged || b.remaining < b.capacity - .05f);
            breathPanel.gameObject.SetActive(visible);
            if (!visible) return;
            // Both the fill and its sheen child are sized to 300 × Fraction, so half the air gives
            // 150 units.
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * b.Fraction);
            breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * b.Fraction);
            // Below 20% air the fill turns red-orange.
            breathFill.color = b.Fraction < .2f ? new Color(.72f,.22f,.08f) : new Color(.18f,.56f,.64f);
            // Drowning takes priority; underwater the seconds left are rounded up, so 7.2
            // remaining reads "BREATH · 8s". At the surface while refilling it reads "CATCHING
            // BREATH".
            breathLabel.text = b.IsDrowning ? "DROWNING" : controls.submerged ? "BREATH · " + Mathf.CeilToInt(b.remaining) + "s" : "CATCHING BREATH";
        }
        /// <summary>
        /// Adds a centred, hollow sliced frame of the given size; callers pass the panel size plus
        /// a margin so the frame overhangs the edges.
        /// </summary>
        void MetalFrame(Transform p, float width, float height)
        {
            var frame = Fill(p, "Carved iron frame", 0, 0, width, height, new Color(.9f,.93f,.95f), Vector2.one * .5f);
            frame.sprite = panelFrame; frame.type = Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 4f; frame.fillCenter = false;
        }
        /// <summary>
        /// Builds the top-left player frame: a live portrait in a ring, a name, cold and hunger
        /// bars, the protection box, the status line, and the camera that renders the portrait.
        /// </summary>
        void Portrait()
        {
            var portrait = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0,1));
            portrait.pivot = new Vector2(0,1); blocks.Add(portrait);
            // A 256 × 256 render texture with a depth buffer and 2× anti-aliasing, tracked for
            // destruction.
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 };
            owned.Add(portraitTexture);
            var portraitImage = Round(portrait, "Live Viking portrait", portraitTexture, 55, -55, 82);
            portraitImage.rectTransform.anchorMin = portraitImage.rectTransform.anchorMax = new Vector2(0,1);
            var ring = Art(portrait, ringArt, 55, -55, 109, 109);
            ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0,1);
            Text(portrait, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0,1));
            SurvivalBar(portrait, "Cold", coldArt, -52, new Color(.2f,.52f,.69f), out coldArea, out coldFill, out coldLabel);
            SurvivalBar(portrait, "Hunger", foodArt, -84, new Color(.63f,.32f,.11f), out foodArea, out foodFill, out foodLabel);
            // The protection box is a pointer blocker and a hover target for the survival tooltip.
            protectionArea = Rect(portrait, "Cold protection", 393, -52, 67, 30, new Vector2(0,1)); blocks.Add(protectionArea);
            Fill(protectionArea, "Protection inset", 33.5f, 15, 67, 30, Iron);
            var shield = Rect(protectionArea, "Protection shield", 13, 15, 21, 24).gameObject.AddComponent<TravelShield>();
            shield.color = Silver; shield.raycastTarget = false;
            protectionLabel = Text(protectionArea, "—", 43, 15, 34, 26, 13, TextAlignmentOptions.Center);
            status = Text(portrait, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver, new Vector2(0,1));
            Text(portrait, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0,1));

            portraitCamera = new GameObject("New Viking portrait camera").AddComponent<Camera>();
            portraitCamera.targetTexture = portraitTexture; portraitCamera.clearFlags = CameraClearFlags.SolidColor;
            portraitCamera.backgroundColor = new Color(.075f,.09f,.105f); portraitCamera.fieldOfView = 26; portraitCamera.nearClipPlane = .025f; portraitCamera.farClipPlane = 1.7f;
            // Renders only layer 29 with a clip range up to 1.7, so only objects on that layer
            // close to the face appear.
            portraitCamera.cullingMask = 1 << 29; portraitCamera.allowHDR = false;
        }
        /// <summary>
        /// Creates one survival bar and returns its hover area, fill image and label through out
        /// parameters; the area is registered as a pointer blocker.
        /// </summary>
        void SurvivalBar(RectTransform parent, string label, Texture2D art, float y, Color color,
            out RectTransform area, out Image fill, out TMP_Text text)
        {
            area = Rect(parent, label + " indicator", 233, y, 236, 27, new Vector2(0,1)); blocks.Add(area);
            Fill(area, "Metal rim", 118, 13.5f, 236, 27, new Color(.31f,.34f,.36f));
            Fill(area, "Inset", 118, 13.5f, 232, 23, Iron);
            // The left pivot lets UpdateSurvival set the width to 201 × value, growing from the
            // left.
            fill = Fill(area, label + " fill", 29, 13.5f, 201, 17, color); fill.rectTransform.pivot = new Vector2(0,.5f);
            var symbol = Rect(area, label + " symbol", 15, 13.5f, 20, 20).gameObject.AddComponent<TravelSurvivalGlyph>();
            // The "Hunger" label switches the glyph to its food form and gold colour; any other
            // label gets the cold glyph in pale blue.
            symbol.food = label == "Hunger"; symbol.color = label == "Hunger" ? Gold : new Color(.56f,.81f,.96f); symbol.raycastTarget = false;
            Fill(area, "Inner highlight", 130, 23f, 205, 1, new Color(.72f,.76f,.78f,.55f));
            Fill(area, "Lower bevel", 130, 3, 205, 1, new Color(0,0,0,.85f));
            text = Text(area, label + " —", 134, 13.5f, 193, 25, 13, TextAlignmentOptions.Left);
        }
        /// <summary>
        /// Builds the hidden survival tooltip below the portrait; UpdateSurvival fills and shows it
        /// on hover.
        /// </summary>
        void BuildTooltip()
        {
            tooltip = Rect(root, "Survival tooltip", 132, -183, 358, 154, new Vector2(0,1));
            tooltip.pivot = new Vector2(0,1);
            Fill(tooltip, "Tooltip metal", 179, 77, 358, 154, Silver);
            Fill(tooltip, "Tooltip inset", 179, 77, 354, 150, Iron);
            tooltipText = Text(tooltip, "", 179, 77, 328, 126, 14, TextAlignmentOptions.TopLeft);
            tooltipText.textWrappingMode = TextWrappingModes.Normal;
            tooltip.gameObject.SetActive(false);
        }
        /// <summary>
        /// Every frame: sizes and labels the cold and hunger bars and protection points, colours
        /// labels when in danger, and manages the hover tooltip.
        /// </summary>
        void UpdateSurvival()
        {
            bool hovering(RectTransform r) => RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition);
            // stats is null when there is no readout or it has no data, and every field below then
            // falls back to empty bars and dashes.
            var stats = survival && survival.HasData ? survival : null;
            // Values are clamped to 0–1 before scaling the 201-unit bar; labels use the raw value,
            // so ColdExposure 0.374 reads "Cold · 37%".
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (stats ? Mathf.Clamp01(stats.ColdExposure) : 0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (stats ? Mathf.Clamp01(stats.FoodRemaining) : 0));
            coldLabel.text = stats ? "Cold · " + (stats.ColdExposure * 100).ToString("0") + "%" : "Cold —";
            foodLabel.text = stats ? "Hunger · " + stats.HungerStage : "Hunger —";
            protectionLabel.text = stats ? stats.ProtectionPoints.ToString("0") : "—";
            coldLabel.color = stats && stats.ColdDanger ? new Color(1,.56f,.32f) : TextColor;
            foodLabel.color = stats && stats.HungerDanger ? new Color(1,.56f,.32f) : TextColor;
            bool cold = hovering(coldArea), hunger = hovering(foodArea), protection = hovering(protectionArea);
            bool mapOpen = worldMap.gameObject.activeSelf || window.gameObject.activeSelf;
            // The tooltip shows while any of the three areas is hovered, unless the atlas or the
            // character window is open.
            bool isOpen = (cold || hunger || protection) && !mapOpen;
            tooltip.gameObject.SetActive(isOpen);
            // Without data a generic explanation is shown; with data protection wins, then cold,
            // then hunger, and each appends the shared Factors text.
            if (isOpen) tooltipText.text = !stats ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs."
                : protection ? "Cold protection\n" + stats.ProtectionPoints.ToString("0") + " points from equipment and buffs.\n" + stats.Factors
                : cold ? "Cold exposure · " + stats.ColdStage + "\n" + stats.TemperatureTrend + "\n" + stats.Factors
                : "Hunger · " + stats.HungerStage + "\nFood remaining: " + (stats.FoodRemaining * 100).ToString("0") + "%\n" + stats.Factors;
        }
        /// <summary>
        /// Builds the top-right minimap: a round render-texture feed in a ring, a heading arrow,
        /// time and weather icons and labels, the location title, zoom buttons, and the overhead
        /// camera.
        /// </summary>
        void Map()
        {
            var map = Rect(root, "Runic minimap", -152, -194, 280, 288, new Vector2(1,1)); blocks.Add(map);
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 };
            owned.Add(mapTexture);
            // Drawn in order feed, ring, arrow, so the ring frames the feed and the arrow sits on
            // top.
            Round(map, "Map", mapTexture, 140, 146, 207);
            Art(map, ringArt, 140, 146, 270, 270);
            mapArrow = Pointer(map, 140, 146, 22);
            timeIcon = Art(map, Wiki("day"), 251, 40, 26, 26);
            weatherIcon = Art(map, Wiki("fog"), 29, 40, 26, 26);
            clock = Text(map, "", 229, 13, 110, 22, 12); weather = Text(map, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            Text(map, "Whalebone Shore", 140, 316, 280, 30, 18, TextAlignmentOptions.Center, Gold).name = "Location title";
            // Each click changes the orthographic size by 20, kept between 25 and 180; a larger
            // size shows more ground. Closing the atlas with Escape resets it to 70.
            Button(map, "−", 244, 90, 23, 23, () => mapCamera.orthographicSize = Mathf.Min(180, mapCamera.orthographicSize + 20));
            Button(map, "+", 244, 118, 23, 23, () => mapCamera.orthographicSize = Mathf.Max(25, mapCamera.orthographicSize - 20));
            // Created after the zoom buttons, which only read mapCamera when clicked.
            mapCamera = new GameObject("Norse HUD map camera").AddComponent<Camera>();
            // The camera is placed 120 units above the hero in LateUpdate, so a far plane of 210
            // still reaches ground well below the hero.
            mapCamera.orthographic = true; mapCamera.orthographicSize = 70; mapCamera.targetTexture = mapTexture; mapCamera.nearClipPlane = .1f; mapCamera.farClipPlane = 210;
            mapCamera.cullingMask = 1 << 29; mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.1f,.15f,.17f); mapCamera.allowHDR = false;
        }
        /// <summary>
        /// Builds the quest tracker and the local chat box with its input field.
        /// </summary>
        void Panels()
        {
            var quest = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1,1)); blocks.Add(quest);
            Fill(quest, "Quest shade", 141, 52, 282, 104, new Color(.025f, .03f, .035f, .63f));
            Text(quest, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(quest, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            // A zero pivot with the default bottom-left anchor puts the box's corner 18 and 20
            // units in from the screen's bottom-left.
            var chatTabs = Rect(root, "Local chat", 18, 20, 310, 165); chatTabs.pivot = Vector2.zero; blocks.Add(chatTabs);
            Fill(chatTabs, "Chat shade", 155, 82, 310, 165, new Color(.018f, .025f, .03f, .64f));
            Text(chatTabs, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(chatTabs, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft);
            chat.textWrappingMode = TextWrappingModes.Normal;
            var chatEntry = Fill(chatTabs, "Chat input", 155, 20, 286, 30, new Color(.025f,.035f,.045f,.9f)); chatEntry.raycastTarget = true;
            // The input field is attached to the backing image, and the two text objects below act
            // as its viewport and placeholder.
            input = chatEntry.gameObject.AddComponent<TMP_InputField>();
            var viewport = Text(chatEntry.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left, null, Vector2.one * .5f);
            input.textViewport = viewport.rectTransform; input.textComponent = viewport;
            var placeholder = Text(chatEntry.transform, "Enter: local message", 0, 0, 266, 28, 14, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
            // Submitting (Enter) calls SendChat with the entered text.
            input.placeholder = placeholder; input.onSubmit.AddListener(SendChat);
        }
        /// <summary>
        /// Adds a non-blank message to the local log and always clears, unfocuses and deselects the
        /// field.
        /// </summary>
        void SendChat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Angle brackets are swapped for look-alike characters so typed text cannot form
                // rich-text tags in the chat label.
                log += "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                // Keeps the last four lines: a log of 5 lines skips 1; a log of 3 skips none.
                var lines = log.Split('\n'); log = string.Join("\n", lines.Skip(Mathf.Max(0, lines.Length - 4)));
                chat.text = log;
            }
            input.text = ""; input.DeactivateInputField(); EventSystem.current.SetSelectedGameObject(null);
            // Records the frame so Update does not treat the same Return press as a request to
            // refocus the field.
            chatSubmitFrame = Time.frameCount;
        }
        /// <summary>
        /// Builds the dock first, then the character/controls window, the atlas, the auxiliary
        /// windows and the travel panel, in that sibling order on the root.
        /// </summary>
        void Menus()
        {
            BuildDock();
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * .5f); blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(.025f,.035f,.043f,.98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft);
            windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            // Each equipment button flips a flag on the controls, asks it to re-apply equipment,
            // and redraws the equipment text with Open(1).
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            Button(window, "Split / full screen", 130, 90, 200, 33, () => controls.SetSplit(!controls.world.split));
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            // Toggles between dying and reviving depending on the current state.
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            // After toggling walking it opens the controls section, which lists the walk/run key.
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
            BuildTravel();
        }
        /// <summary>
        /// Builds the hidden full-screen atlas: title, close button, regional artwork with the
        /// player arrow and skiff marker, a side panel with the position readout, and the frame
        /// artwork.
        /// </summary>
        void BuildAtlas()
        {
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * .5f); blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(.026f, .03f, .035f, .98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            // The region image is 650 × 650; markers are placed by scaling RegionalPosition by
            // this size.
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            regionMarker = Pointer(regionImage, 0, 0, 22);
            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            var desc = Text(worldMap, "Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live", 850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft);
            desc.textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft); regionPosition.textWrappingMode = TextWrappingModes.Normal;
            // Enlarges the player arrow to 1.5× and posts a notice.
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () => { regionMarker.localScale = Vector3.one * 1.5f; Notify("Your gold arrow marks the current position"); });
            Text(worldMap, "M or Escape to close", 850, 79, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            // Frames are inserted at sibling indexes 1 and 2, just after the backing fill, so they
            // draw behind every other atlas element.
            AtlasFrame(atlasLeft, 0, 899.4595f, 1); AtlasFrame(atlasRight, 899.4595f, 140.54053f, 2);
            BuildBoatMarker();
            worldMap.gameObject.SetActive(false);
        }
        /// <summary>
        /// Adds one tinted frame page spanning the given horizontal range of the atlas; it does
        /// nothing when the texture is missing.
        /// </summary>
        void AtlasFrame(Texture2D texture, float x, float width, int sibling)
        {
            if (!texture) return;
            var page = Rect(worldMap, "Classic atlas frame", x + width / 2, 395, width, 790);
            var image = page.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            // Shows only the vertical band starting at the given UV offset, and for the right page
            // only part of its width.
            image.uvRect = new Rect(0, 0.15234375f, texture == atlasRight ? .625f : 1f, 0.84765625f);
            image.color = new Color(.42f, .47f, .51f, 1f);
            image.raycastTarget = false; page.SetSiblingIndex(sibling);
        }
        /// <summary>
        /// Maps a world position (X and Z) into the regional image's 0–1 space. InverseLerp clamps,
        /// so positions outside the world bounds pin to the edge. With the defaults, world (-250,
        /// y, -250) gives (0.13, 0.085), and (0, y, 0) gives (0.275, 0.1925).
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world)
        {
            var normalized = new Vector2(Mathf.InverseLerp(worldSouthWest.x, worldNorthEast.x, world.x),
                Mathf.InverseLerp(worldSouthWest.y, worldNorthEast.y, world.z));
            return new Vector2(Mathf.Lerp(regionalSouthWest.x, regionalNorthEast.x, normalized.x),
                Mathf.Lerp(regionalSouthWest.y, regionalNorthEast.y, normalized.y));
        }
        /// <summary>
        /// Section 2 toggles the world atlas and closes the character window; section 1 shows
        /// equipment; any other value shows the controls text. The journal and backpack close in
        /// every case.
        /// </summary>
        public void Open(int section)
        {
            CloseAuxiliary();
            if (section == 2) { worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf); window.gameObject.SetActive(false); return; }
            window.gameObject.SetActive(true);
            windowTitle.text = section == 1 ? "VIKING • EQUIPMENT" : "CONTROLS";
            windowText.text = section == 1 ? "Body armor: " + (controls.armor ? "equipped" : "removed") + "\nBelt: " + (controls.belt ? "equipped" : "removed") + "\nWeapon: " + (controls.weapon ? "Twinwolf Runeblade" : "unequipped") + "\nHelmet and cloak: empty\nMovement: " + (controls.third ? "purchased Nordic" : "fitted Classic")
                : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";
        }
        /// <summary>
        /// Slots 0–7 map in order to the player's cast methods; a dead hero or a slot of 8 or
        /// higher only posts a notice.
        /// </summary>
        public void Cast(int n)
        {
            if (n >= 8) { Notify("Empty action slot"); return; }
            if (controls.dead) { Notify("Revive before using abilities"); return; }
            var p = controls.world.player;
            bool ok = n == 0 ? p.TryCast() : n == 1 ? p.TryNova() : n == 2 ? p.TryThunder() : n == 3 ? p.TryIce() : n == 4 ? p.TryInvisible() : n == 5 ? p.TryLight() : n == 6 ? p.TryPortal() : p.TryHeal();
            // On success the slot's name is shown; on failure a generic message, since the Try
            // methods only report success or failure.
            Notify(ok ? names[n] : "Ability unavailable — check target, resource or cooldown");
        }
        /// <summary>
        /// Shows the message for three seconds; a newer notice replaces it and restarts the timer.
        /// </summary>
        public void Notify(string value) { notice.text = value; noticeUntil = Time.time + 3; }
        float noticeUntil;
        int chatSubmitFrame = -1;
        DistantLands.Cozy.CozyTimeModule cozyTime;
        DistantLands.Cozy.CozyWeatherModule cozyWeather;
        /// <summary>
        /// Per-frame refresh: survival, breath, dock and travel, then hotkeys, orbs, status,
        /// cooldowns, clock and weather.
        /// </summary>
        void Update()
        {
            // Does nothing until controls report ready and the canvas exists, so Initialize must
            // have run.
            if (!controls || !controls.Ready || !canvas) return; Show();
            UpdateSurvival();
            UpdateBreath();
            UpdateDock();
            UpdateTravel();
            // Hotkeys are ignored while the chat field has focus, so typed letters do not open
            // windows or cast.
            if (!Typing)
            {
                // chatSubmitFrame stops the Return press that just submitted a message from
                // reopening the field in the same frame.
                if (Input.GetKeyDown(KeyCode.Return) && chatSubmitFrame != Time.frameCount) input.ActivateInputField();
                if (Input.GetKeyDown(KeyCode.C)) Open(1);
                if (Input.GetKeyDown(KeyCode.B)) ToggleBackpack();
                if (Input.GetKeyDown(KeyCode.P)) OpenJournal(0);
                if (Input.GetKeyDown(KeyCode.L)) OpenJournal(1);
                if (Input.GetKeyDown(KeyCode.O)) OpenJournal(2);
                if (Input.GetKeyDown(KeyCode.M)) Open(2);
                // Escape closes the first thing found, in order: backpack or journal, then the
                // atlas (also resetting minimap zoom), then the character window. With nothing
                // open, it opens the controls window.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (AuxiliaryOpen) CloseAuxiliary();
                    else if (worldMap.gameObject.activeSelf) { worldMap.gameObject.SetActive(false); mapCamera.orthographicSize = 70; }
                    else if (window.gameObject.activeSelf) window.gameObject.SetActive(false);
                    else Open(3);
                }
                // KeyCode.Alpha1 to Alpha8 are consecutive values, so Alpha1 + i maps keys 1–8 to
                // slots 0–7.
                for (int i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Cast(i);
            }
            var player = controls.world.player;
            // Health is shown as 0 while dead, whatever the player's stored value; mana is read
            // against a fixed maximum of 100.
            healthMat.SetFloat("_Fill", controls.dead ? 0 : player.Health / player.MaxHealth);
            manaMat.SetFloat("_Fill", player.Mana / 100);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(player.Health)) + " / " + Mathf.CeilToInt(player.MaxHealth);
            mp.text = Mathf.CeilToInt(player.Mana) + " / 100";
            // An "Idle" state reads "Ready"; other states are shown as given, with a suffix while
            // survival data is a preview.
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state) + (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            // The order matches the action slot order used by Cast, so cd[i] belongs to slot i.
            var cd = new[] { player.Cooldown, player.NovaCooldown, player.ThunderCooldown, player.IceCooldown, player.InvisCooldown, player.LightCooldown, player.PortalCooldown, player.HealCooldown };
            // Above 0.05 seconds the time is rounded up and the slot is shaded: 2.3 shows "3" with
            // a 0.65 alpha shade.
            for (int i = 0; i < 8; i++) { cooldowns[i].text = cd[i] > .05f ? Mathf.CeilToInt(cd[i]).ToString() : ""; shades[i].color = new Color(0, 0, 0, cd[i] > .05f ? .65f : 0); }
            // The environment is looked up every frame, so a Cozy instance created or replaced
            // later is picked up.
            var environment = FindAnyObjectByType<WestfallEnvironmentComparison>();
            if (environment && environment.cozy)
            {
                // Poll the instantiated module, not the prefab asset or hierarchy
                // position, so source Schedule/Weather changes are reflected live.
                cozyTime = environment.cozy.GetComponentInChildren<CozyTimeModule>(true);
                cozyWeather = environment.cozy.GetComponentInChildren<CozyWeatherModule>(true);
            }
            if (cozyTime)
            {
                // A paused time profile is marked as fixed next to the clock.
                var now = cozyTime.currentTime; clock.text = now + (cozyTime.perennialProfile.pauseTime ? " · fixed" : "");
                // Hours before 6 or from 18 onward count as night; for example, 17 shows the day
                // icon and 18 the night icon.
                var iconTexture = Wiki(now.hours < 6 || now.hours >= 18 ? "night" : "day");
                // The icon is replaced only when the wanted texture differs from the current
                // sprite's, so a new sprite is not made every frame.
                if (iconTexture && timeIcon.sprite?.texture != iconTexture) SetIcon(timeIcon, iconTexture);
            }
            else clock.text = "—";
            var cozy = cozyWeather ? cozyWeather.ecosystem.currentWeather : null;
            string name = cozy ? cozy.name.ToLowerInvariant() : "";
            // Keywords are checked in order, so "blizzard" wins over "snow", and "storm" maps to
            // the gale icon. A name such as "Light Snow" becomes "snowfall" and shows "Snow"; an
            // unmatched name is "clear-sky".
            string weatherIcon = name.Contains("blizzard") ? "blizzard" : name.Contains("snow") ? "snowfall" : name.Contains("rain") ? "rainy" : name.Contains("gale") || name.Contains("storm") ? "gale" : name.Contains("cloud") || name.Contains("fog") ? "fog" : "clear-sky";
            weather.text = !cozy ? "—" : weatherIcon == "fog" ? "Cloudy" : weatherIcon == "clear-sky" ? "Clear" : weatherIcon == "snowfall" ? "Snow" : weatherIcon == "rainy" ? "Rain" : weatherIcon == "gale" ? "Gale" : "Blizzard";
            var iconTex = Wiki(weatherIcon);
            // The local string shadows the field, so this.weatherIcon refers to the Image; the
            // icon changes only when a weather entry exists.
            if (cozy && iconTex && this.weatherIcon.sprite?.texture != iconTex) SetIcon(this.weatherIcon, iconTex);
        }
        /// <summary>
        /// Creates a full-texture sprite and tracks it for destruction; earlier sprites stay in
        /// owned until OnDestroy.
        /// </summary>
        void SetIcon(Image i, Texture2D tex)
        {
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * .5f);
            owned.Add(sprite); i.sprite = sprite;
        }
        /// <summary>
        /// Runs after every Update, then positions the minimap camera, rotates the arrows, moves
        /// the atlas markers and aims the portrait camera at the current subject.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera) return;
            var hero = controls.Hero;
            // Straight down with no yaw keeps world +Z at the top of the minimap, so the map stays
            // north-up and only the arrow turns.
            mapCamera.transform.SetPositionAndRotation(hero.position + Vector3.up * 120, Quaternion.Euler(90, 0, 0));
            // UI rotation about z is counter-clockwise while yaw is clockwise seen from above,
            // hence the negated angle.
            mapArrow.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y);
            if (regionMarker)
            {
                var regional = RegionalPosition(hero.position);
                regionMarker.anchoredPosition = Vector2.Scale(regional, regionImage.sizeDelta);
                regionMarker.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y);
                // Same percentages as the skiff readout: x across, then (1 - y) down the image.
                regionPosition.text = "Your position\n" + (regional.x * 100).ToString("F1") + " / " + ((1 - regional.y) * 100).ToString("F1");
            }
            UpdateBoatMarker();
            // A visible rider takes priority; otherwise subject index 2 or 1 is chosen by the
            // third-movement flag.
            var subject = controls.vehicles && controls.vehicles.VisibleRider ? controls.vehicles.VisibleRider : controls.subjects[controls.third ? 2 : 1];
            // Searches the whole subject hierarchy every frame for a transform named "bone_Head"
            // or "head".
            var head = subject.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "bone_Head" || t.name == "head");
            // Without a head bone the portrait aims 1.65 units above the hero's position.
            var faceAnchor = head ? head.position + Vector3.up * .06f : hero.position + Vector3.up * 1.65f;
            // Closer and slightly higher: a shoulder-head portrait, not a whole body.
            portraitCamera.transform.position = faceAnchor + subject.transform.forward * .92f + Vector3.up * .025f;
            // The camera sits 0.92 units in front of the face anchor, following the subject's
            // forward direction, and turns back to face it.
            portraitCamera.transform.LookAt(faceAnchor);
        }
        /// <summary>
        /// Destroys the canvas, both cameras and every tracked asset, and clears the static
        /// instance only if it still refers to this one.
        /// </summary>
        void OnDestroy()
        {
            if (current == this) current = null;
            if (canvas) Destroy(canvas.gameObject); if (mapCamera) Destroy(mapCamera.gameObject);
            if (portraitCamera) Destroy(portraitCamera.gameObject);
            foreach (var item in owned) if (item) Destroy(item);
        }
    }
}
