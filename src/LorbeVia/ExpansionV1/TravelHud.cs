/*
 * Builds a screen-space overlay HUD entirely in code when Initialize is called, then refreshes it
 * every frame from the player, vehicle, breath, survival and inventory state held by
 * TravelControls and NetworkWorld. Initialize must run first: it loads fonts, cuts the frame
 * sprites, makes the canvas and then calls the builders in a fixed order, because later builders
 * use fields set by earlier ones. Update handles keyboard shortcuts, bars, cooldowns, clock and
 * weather, while LateUpdate moves the minimap and portrait cameras and the atlas markers. Rects
 * added to blocks make PointerBlocked report the mouse as over the HUD. Sprites, materials, fonts
 * and render textures created here go into owned so OnDestroy can destroy them. A static current
 * instance backs the static Typing and PointerBlocked members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;
using MeldeMex.Net;

namespace MeldeMex.LorbeVia.ExpansionV1
{
    /// <summary>
    /// An order of 300 makes Update and LateUpdate run after scripts with the default order of 0,
    /// so the HUD reads player and vehicle state after they have changed it this frame.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Shared palette: Iron fills button faces and insets, Silver draws edges and secondary
        /// text, TextColor is the default for Text, and Gold marks titles and labels.
        /// </summary>
        static readonly Color Iron = new Color(.06f, .07f, .08f, .96f);
        static readonly Color Silver = new Color(.60f, .62f, .63f);
        static readonly Color TextColor = new Color(.88f, .88f, .84f);
        static readonly Color Gold = new Color(.85f, .71f, .43f);
        /// <summary>
        /// Set by Initialize and cleared in OnDestroy only if it still points at this instance, so
        /// when two HUDs initialize, the static members follow the later one.
        /// </summary>
        static TravelHud current;
        /// <summary>
        /// Both frame sprites are nine-sliced cuts of one sheet made in Initialize; MetalFrame uses
        /// panelFrame and the breath meter uses slimFrame, so both must exist before any builder
        /// runs.
        /// </summary>
        TMP_FontAsset font, titleFont; Sprite panelFrame, slimFrame;
        TMP_Text hp, mp, clock, weather, notice, chat, status;
        TMP_Text windowTitle, windowText; RectTransform window, worldMap, regionMarker; TMP_InputField input;
        RectTransform boatMarker; TMP_Text boatPosition;
        RectTransform regionImage; TMP_Text regionPosition;
        RectTransform dock; RectTransform bagWindow, journalWindow, dockTip;
        TMP_Text dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody;
        /// <summary>
        /// Textures assigned from outside; a null one is tolerated because Art turns it into a
        /// transparent image and AtlasFrame skips it.
        /// </summary>
        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight;
        RectTransform travelPanel, travelCast, cargoWindow;
        Image travelCastFill; TMP_Text travelCastLabel, travelReadout, cargoText; Button leaveBoat, crewPreview;
        /// <summary>
        /// Initialize reuses a TravelSurvivalReadout already on this GameObject or adds one, so
        /// this is non-null once the HUD is initialized.
        /// </summary>
        public Texture2D coldArt, foodArt; public TravelSurvivalReadout survival;
        Image coldFill, foodFill; TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText;
        RectTransform coldArea, foodArea, protectionArea, tooltip;
        Camera mapCamera, portraitCamera; RenderTexture mapTexture, portraitTexture;
        Material healthMat, manaMat, disc; Image timeIcon, weatherIcon; RectTransform mapArrow;
        /// <summary>
        /// Each entry pairs a dock button's rect with its tooltip text; UpdateDock shows the first
        /// entry in list order whose rect contains the mouse.
        /// </summary>
        readonly List<ValueTuple<RectTransform, string>> dockHints = new List<ValueTuple<RectTransform, string>>();
        /// <summary>
        /// bagItems and bagQuantities are filled in step, forty entries each, and index i in both
        /// stands for inventory slot i.
        /// </summary>
        readonly List<Image> bagItems = new List<Image>();
        readonly List<TMP_Text> bagQuantities = new List<TMP_Text>();
        /// <summary>
        /// The eight spellbook rows, shown only while journal section 0 is open.
        /// </summary>
        readonly List<GameObject> spellRows = new List<GameObject>();
        /// <summary>
        /// A journalSection of -1 means no journal section is open, so the next OpenJournal call
        /// always opens; an empty bagSelection makes UpdateDock fall back to its default detail
        /// line.
        /// </summary>
        int journalSection = -1; string bagSelection = "";
        RectTransform breathPanel; Image breathFill; TMP_Text breathLabel;
        /// <summary>
        /// RegionalPosition maps world X/Z between worldSouthWest and worldNorthEast onto this
        /// fraction of the region image; with these defaults the world centre (0, 0) lands at
        /// (.275, .1925).
        /// </summary>
        public Vector2 regionalSouthWest = new Vector2(.13f, .085f);
        public Vector2 regionalNorthEast = new Vector2(.42f, .30f);
        public Vector2 worldSouthWest = new Vector2(-250, -250), worldNorthEast = new Vector2(250, 250);
        /// <summary>
        /// Rects tested by PointerBlocked; every Button and most panels add themselves here.
        /// </summary>
        readonly List<RectTransform> blocks = new List<RectTransform>();
        /// <summary>
        /// Objects created at runtime that OnDestroy destroys: fonts, sprites, materials and render
        /// textures.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// One countdown text and one shade per action button, ten in all; Update writes only the
        /// first eight.
        /// </summary>
        readonly List<TMP_Text> cooldowns = new List<TMP_Text>();
        readonly List<Image> shades = new List<Image>();
        /// <summary>
        /// names is indexed by action slot; kinds maps the same slot to the number in its
        /// "Icons/spell_N" icon, so slot 2 (Thunder) loads spell_4.
        /// </summary>
        readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 };
        /// <summary>
        /// Chat history in TMP rich text; SendChat appends to it and trims it to its last four
        /// lines.
        /// </summary>
        string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        DistantLands.Cozy.CozyTimeModule cozyTime; DistantLands.Cozy.CozyWeatherModule cozyWeather;
        /// <summary>
        /// chatSentFrame holds the frame of the last chat submit so the same Return press does not
        /// reopen the input field in Update.
        /// </summary>
        public TravelControls controls; public Canvas canvas; public RectTransform root; float noticeUntil; int chatSentFrame = -1;
        /// <summary>
        /// Public readouts of the skiff marker; BoatMarkerExpected recomputes where the marker
        /// should sit from the boat's world position, for comparison with BoatMarkerPosition.
        /// </summary>
        public bool BoatMarkerVisible =>
            boatMarker && boatMarker.gameObject.activeSelf;
        /// <summary>
        /// Returns zero when the marker has not been built.
        /// </summary>
        public Vector2 BoatMarkerPosition =>
            boatMarker ? boatMarker.anchoredPosition : Vector2.zero;
        /// <summary>
        /// Uses regionImage.sizeDelta, so it is only meaningful after BuildAtlas has run.
        /// </summary>
        public Vector2 BoatMarkerExpected => controls.vehicles.boat
            ? Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position),
                regionImage.sizeDelta)
            : Vector2.zero;

        /// <summary>
        /// Needs regionImage, regionMarker and worldMap, so BuildAtlas calls it after creating
        /// them.
        /// </summary>
        void BuildBoatMarker()
        {
            boatMarker = Rect(regionImage, "Your saved skiff", 0, 0, 24, 24);
            Graphic skiff = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
            skiff.color = new Color(.38f, .93f, 1f);
            skiff.raycastTarget = false;
            Outline edge = boatMarker.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(.02f, .08f, .10f); edge.effectDistance = new Vector2(2, -2);
            // Moving the skiff to the player arrow's sibling index shifts the arrow one place
            // later, so the arrow is drawn on top of the skiff.
            boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
            // Hidden until UpdateBoatMarker finds an active boat.
            boatMarker.gameObject.SetActive(false);
            boatPosition = Text(worldMap, "No skiff summoned", 850, 160, 270, 98,
                16, TextAlignmentOptions.TopLeft); boatPosition.textWrappingMode = TextWrappingModes.Normal;
        }

        /// <summary>
        /// Called from LateUpdate; the marker shows only while a boat exists and is active in the
        /// hierarchy, otherwise the readout resets to the placeholder text.
        /// </summary>
        void UpdateBoatMarker()
        {
            if (!boatMarker) return;
            TravelBoat boat = controls.vehicles ? controls.vehicles.boat : null;
            bool present = boat && boat.gameObject.activeInHierarchy;
            boatMarker.gameObject.SetActive(present);
            if (!present) { boatPosition.text = "No skiff summoned"; return; }
            // The marker is anchored at the image's bottom-left, so fraction times image size is
            // its offset: with a 650x650 image, place (.275, .1925) gives (178.75, 125.125).
            Vector2 place = RegionalPosition(boat.transform.position);
            boatMarker.anchoredPosition = Vector2.Scale(place, regionImage.sizeDelta);
            // The second coordinate is printed as (1 - y) so it grows southward; place (.13, .085)
            // reads "13.0 / 91.5". Distance is measured to controls.Hero in metres, rounded to
            // whole numbers.
            boatPosition.text = "YOUR SKIFF · cyan boat\n" + (boat.Piloted ? "Underway" : "Moored") +
                " · " + Vector3.Distance(controls.Hero.position, boat.transform.position).ToString("F0") +
                " m away\n" + (place.x * 100).ToString("F1") + " / " +
                ((1 - place.y) * 100).ToString("F1");
        }

        /// <summary>
        /// True while the backpack or journal is visible; the cargo window, menu window and atlas
        /// do not count.
        /// </summary>
        public bool AuxiliaryOpen => (bagWindow && bagWindow.gameObject.activeSelf) ||
            (journalWindow && journalWindow.gameObject.activeSelf);
        /// <summary>
        /// Resetting journalSection here means any path that closes the journal also lets the next
        /// OpenJournal call open it again.
        /// </summary>
        public void CloseAuxiliary()
        { if (bagWindow) bagWindow.gameObject.SetActive(false);
          if (journalWindow) journalWindow.gameObject.SetActive(false); journalSection = -1; }

        /// <summary>
        /// Anchored to the bottom-right corner: six shortcut buttons spaced 53 px apart on top,
        /// then the backpack and four bag-slot buttons below.
        /// </summary>
        void BuildDock()
        {
            dock = Rect(root, "Bags and shortcuts", -170, 77, 316, 126, new Vector2(1, 0));
            blocks.Add(dock);
            Fill(dock, "Dock shadow", 158, 63, 316, 126, new Color(.025f, .035f, .043f, .78f));
            MetalFrame(dock, 322, 130);
            string[] labels = { "Character · C", "Spellbook · P", "Quest log · L", "World atlas · M", "Social · O", "Game menu · Escape" };
            string[] glyphs = { "C", "P", "L", "M", "O", "Esc" };
            string[] artKinds = { "hero", "", "", "map", "", "menu" };
            for (int i = 0; i < 6; i++)
            {
                // A copy per iteration, because a for-loop variable is shared by every lambda
                // created in the loop and would read 6 in all of them.
                int index = i;
                Button b = Button(dock, "", 26 + i * 53, 98, 40, 40, () =>
                {
                    // Shortcut 0 opens the character window, 3 the atlas and 5 the controls page;
                    // 1, 2 and 4 open journal sections 0, 1 and 2.
                    if (index == 0) Open(1);
                    else if (index == 3) Open(2); else if (index == 5) Open(3);
                    else OpenJournal(index == 1 ? 0 : index == 2 ? 1 : 2);
                });
                b.name = "Shortcut " + labels[i]; MetalFrame(b.transform, 44, 44);
                // Entries with an art name load a menu icon; the rest get a drawn glyph whose kind
                // uses the same 0/1/2 mapping as the journal sections.
                if (artKinds[i].Length > 0)
                    DockArt(b.transform, Resources.Load<Texture2D>("Icons/menu_" + artKinds[i]), 0, 5, 27, 27);
                else
                {
                    TravelDockGlyph mark = Rect(b.transform, "Shortcut emblem", 0, 5, 25, 25,
                        Vector2.one * .5f).gameObject.AddComponent<TravelDockGlyph>();
                    mark.kind = index == 1 ? 0 : index == 2 ? 1 : 2; mark.color = Gold; mark.raycastTarget = false;
                }
                Text(b.transform, glyphs[i], 0, -13, 38, 14, 10, TextAlignmentOptions.Center,
                    Gold, Vector2.one * .5f);
                dockHints.Add(new ValueTuple<RectTransform, string>(b.GetComponent<RectTransform>(), labels[i]));
            }
            Button backpack = Button(dock, "", 43, 33, 60, 45, ToggleBackpack);
            backpack.name = "Backpack button"; MetalFrame(backpack.transform, 66, 51);
            DockArt(backpack.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9, 3, 31, 31);
            Text(backpack.transform, "B", 20, 13, 16, 16, 11, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
            bagCount = Text(backpack.transform, "0 / 40", 4, -15, 58, 15, 10,
                TextAlignmentOptions.Center, null, Vector2.one * .5f);
            // The backpack hint text refers to the forty inventory slots built in
            // BuildAuxiliaryWindows.
            dockHints.Add(new ValueTuple<RectTransform, string>(backpack.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            for (int i = 0; i < 4; i++)
            {
                // Bag slots are numbered 1 to 4 for display.
                int slot = i + 1;
                var b = Button(dock, "", 107 + i * 56, 33, 44, 45, () =>
                {
                    // ToggleBackpack clears bagSelection, so it must run before the selection text
                    // is set; if the backpack is already open it is left open.
                    if (!bagWindow.gameObject.activeSelf) ToggleBackpack();
                    bagSelection = "Bag slot " + slot + " · No bag equipped";
                });
                b.name = "Empty bag slot " + slot; MetalFrame(b.transform, 48, 51);
                // The bag icon is drawn grey at 40% alpha to mark the slot as empty.
                Image icon = DockArt(b.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0, 4, 28, 28); icon.color = new Color(.45f, .48f, .50f, .4f);
                Text(b.transform, "+", 0, 3, 30, 30, 19, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                Text(b.transform, slot.ToString(), 0, -14, 30, 16, 10, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                dockHints.Add(new ValueTuple<RectTransform, string>(b.GetComponent<RectTransform>(), "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }

        /// <summary>
        /// Re-anchors Art's image to the parent's centre, so x and y become offsets from the middle
        /// of the button rather than from its bottom-left.
        /// </summary>
        Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        { Image image = Art(parent, texture, x, y, w, h);
          image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * .5f; return image; }

        /// <summary>
        /// Children of the returned panel are positioned from its bottom-left, which is why the
        /// backing sits at (w/2, h/2); the frame is 8 px larger so its edge wraps the backing.
        /// </summary>
        RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h, Vector2 anchor)
        {
            RectTransform panel = Rect(root, name, x, y, w, h, anchor); blocks.Add(panel);
            Fill(panel, "Dark iron backing", w / 2, h / 2, w, h,
                new Color(.025f, .034f, .040f, .98f));
            MetalFrame(panel, w + 8, h + 8);
            return panel;
        }

        void BuildAuxiliaryWindows()
        {
            bagWindow = AuxiliaryWindow("Backpack window", -253, 376, 470, 460, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172, 422, 260, 35, 23, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398, 422, 80, 28, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235, 378, 380, 27, 15, TextAlignmentOptions.Center, Silver);
            // Eight columns by five rows at a 48 px pitch: slot 13 is column 5, row 1, placed at
            // (305, 278).
            for (int i = 0; i < 40; i++)
            {
                int slot = i;
                var b = Button(bagWindow, "", 65 + (i % 8) * 48, 326 - (i / 8) * 48, 42, 42,
                    () => SelectBagItem(slot));
                b.name = "Inventory slot " + i;
                Fill(b.transform, "Slot lower edge", 0, -20, 42, 1, Silver, Vector2.one * .5f);
                var mark = Rect(b.transform, "Item emblem", 0, 0, 26, 26, Vector2.one * .5f).gameObject.AddComponent<Image>();
                // The emblem stays hidden until UpdateDock finds an item in that slot.
                mark.color = Silver; mark.raycastTarget = false; mark.gameObject.SetActive(false);
                bagItems.Add(mark);
                bagQuantities.Add(Text(b.transform, "", 8, -10, 28, 15, 11,
                    TextAlignmentOptions.Right, null, Vector2.one * .5f));
            }
            bagFooter = Text(bagWindow, "", 235, 82, 420, 24, 14, TextAlignmentOptions.Center, Gold);
            bagDetail = Text(bagWindow, "", 235, 42, 420, 52, 14); bagDetail.textWrappingMode = TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);
            journalWindow = AuxiliaryWindow("Journal window", 0, 25, 610, 500, Vector2.one * .5f);
            journalTitle = Text(journalWindow, "SPELLBOOK", 282, 460, 470, 40, 25, TextAlignmentOptions.Center, Gold);
            Button(journalWindow, "Close", 548, 460, 80, 28, CloseAuxiliary);
            journalBody = Text(journalWindow, "", 305, 258, 540, 320, 17, TextAlignmentOptions.TopLeft);
            journalBody.textWrappingMode = TextWrappingModes.Normal;
            for (int i = 0; i < 8; i++)
            {
                // Two columns of spell rows: slot 5 is row 2, column 1, centred at (445, 243).
                int slot = i, row = i / 2, column = i % 2;
                // These rows only show a notice naming the slot; casting is done from the action
                // bar or number keys.
                var b = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258, 64, () =>
                    Notify(names[slot] + " · Use action slot " + (slot + 1)));
                b.name = "Spellbook " + names[i];
                DockArt(b.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), -99, 0, 40, 40);
                Text(b.transform, names[i], 24, 10, 170, 27, 15, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(b.transform, "Action slot " + (i + 1), 24, -14, 170, 22, 12, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
                spellRows.Add(b.gameObject);
            }
            Text(journalWindow, "", 305, 55, 535, 25, 14);
            journalWindow.gameObject.SetActive(false);
            // Built as a framed window but removed from blocks at once, so hovering the tooltip
            // never counts as the pointer being over the HUD.
            dockTip = AuxiliaryWindow("Dock tooltip", -184, 189, 342, 84, new Vector2(1, 0));
            blocks.Remove(dockTip); dockTipText = Text(dockTip, "", 171, 42, 312, 66, 14); dockTipText.textWrappingMode = TextWrappingModes.Normal;
            dockTip.gameObject.SetActive(false);
        }

        /// <summary>
        /// The open state is read before CloseAuxiliary hides the backpack; the menu window and
        /// atlas are closed too, so at most one of these is visible afterwards.
        /// </summary>
        public void ToggleBackpack()
        {
            bool open = !bagWindow.gameObject.activeSelf; CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            bagSelection = ""; bagWindow.gameObject.SetActive(open);
        }

        /// <summary>
        /// Opens the given section, or closes the journal when that same section is already
        /// showing: toggle is false only in that case, and CloseAuxiliary has hidden it by then.
        /// </summary>
        public void OpenJournal(int section)
        {
            bool toggle = !journalWindow.gameObject.activeSelf || journalSection != section;
            CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            if (!toggle) return;
            journalSection = section; journalWindow.gameObject.SetActive(true);
            // Section 0 shows the spell rows and hides the body text; 1 is the quest log and any
            // other value is the social page.
            foreach (GameObject row in spellRows) row.SetActive(section == 0);
            journalTitle.text = section == 0 ? "SPELLBOOK" : section == 1 ? "QUEST LOG" : "SOCIAL";
            journalBody.gameObject.SetActive(section != 0);
            journalBody.text = section == 1 ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available."
                : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }

        /// <summary>
        /// A null inventory array, a slot past its end or a null entry all give "Empty inventory
        /// slot"; otherwise the catalogue name and count, such as a count of 3 giving "×3".
        /// </summary>
        void SelectBagItem(int slot)
        {
            var items = NetworkWorld.InventoryItems;
            bagSelection = items != null && slot < items.Length && items[slot] != null
                ? ItemCatalog.Name(items[slot].id) + " ×" + items[slot].count
                : "Empty inventory slot";
        }

        /// <summary>
        /// Runs each frame: mirrors all forty inventory slots, counts filled ones, refreshes the
        /// footer and detail line and shows the dock tooltip.
        /// </summary>
        void UpdateDock()
        {
            var items = NetworkWorld.InventoryItems; int carried = 0;
            for (int i = 0; i < 40; i++)
            {
                bool present = items != null && i < items.Length && items[i] != null;
                bagItems[i].gameObject.SetActive(present);
                // A quantity is printed only for stacks above one, so a single item shows just its
                // emblem.
                bagQuantities[i].text = present && items[i].count > 1 ? items[i].count.ToString() : "";
                if (present) { carried++; bagItems[i].color = ItemCatalog.Tint(items[i].id); }
            }
            bagCount.text = carried + " / 40";
            // The footer shows gold only when NetworkWorld reports an active session.
            bagFooter.text = NetworkWorld.Active ? "Gold " + NetworkWorld.Gold + "   ·   " + carried + " / 40 spaces"
                : "Offline inventory · " + carried + " / 40 spaces";
            bagDetail.text = bagSelection.Length > 0 ? bagSelection : carried == 0 ? "Your backpack is empty." : "Select an item to inspect it.";
            bool hovering = false;
            foreach (ValueTuple<RectTransform, string> hint in dockHints)
                if (RectTransformUtility.RectangleContainsScreenPoint(hint.Item1, Input.mousePosition))
                { hovering = true; dockTipText.text = hint.Item2; break; }
            // The dock tooltip is suppressed while the atlas, menu window, backpack or journal is
            // open, even if the mouse is on a dock button.
            dockTip.gameObject.SetActive(hovering && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf && !AuxiliaryOpen);
        }

        void BuildTravel()
        {
            // Travel panel at the bottom-left; its buttons call straight into controls.vehicles,
            // so vehicles must be set before they are clicked.
            travelPanel = Rect(root, "Travel controls", 173, 249, 310, 112, new Vector2(0, 0));
            blocks.Add(travelPanel); Fill(travelPanel, "Travel backing", 155, 56, 310, 112, Iron);
            MetalFrame(travelPanel, 316, 118);
            Button(travelPanel, "Wolf · Z", 60, 79, 99, 30, () => controls.vehicles.BeginMount());
            Button(travelPanel, "Skiff · R", 173, 79, 108, 30, () => controls.vehicles.SummonBoat());
            Button(travelPanel, "Cargo", 269, 79, 69, 30, ToggleCargo);
            leaveBoat = Button(travelPanel, "Leave · Space", 77, 40, 140, 29, () => controls.vehicles.LeaveBoat());
            crewPreview = Button(travelPanel, "Test second rower", 230, 40, 146, 29,
                () => controls.vehicles.ToggleTestCompanion());
            travelReadout = Text(travelPanel, "Right-click a nearby skiff to board", 155, 11, 295, 19, 11,
                TextAlignmentOptions.Center, Silver);

            // Centred progress bar for boarding or mounting, shown only while vehicles.Casting is
            // true.
            travelCast = Rect(root, "Travel interaction bar", 0, 301, 365, 47, new Vector2(.5f, 0));
            MetalFrame(travelCast, 373, 55);
            Fill(travelCast, "Cast backing", 182, 23, 365, 47, Iron);
            travelCastFill = Fill(travelCast, "Boarding progress", 2, 4, 357, 8, Gold);
            // The pivot change leaves the fill's left edge at x = 2, so widening it in
            // UpdateTravel grows the bar rightward.
            travelCastFill.rectTransform.pivot = new Vector2(0, .5f);
            travelCastLabel = Text(travelCast, "", 182, 29, 345, 31, 17, TextAlignmentOptions.Center, Gold);
            travelCast.gameObject.SetActive(false);
            cargoWindow = AuxiliaryWindow("Skiff cargo", 0, 45, 470, 330, Vector2.one * .5f);
            Text(cargoWindow, "SKIFF CARGO", 200, 292, 340, 38, 22,
                TextAlignmentOptions.Center, Gold);
            Button(cargoWindow, "Close", 408, 292, 78, 29, () => cargoWindow.gameObject.SetActive(false));
            cargoText = Text(cargoWindow, "", 235, 160, 416, 212, 16, TextAlignmentOptions.TopLeft);
            cargoText.textWrappingMode = TextWrappingModes.Normal;
            cargoWindow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Refuses with a notice unless a boat exists and the player is within reach or already
        /// rowing; the text is rebuilt on every call, including when the window closes.
        /// </summary>
        void ToggleCargo()
        {
            TravelBoat boat = controls.vehicles.boat;
            if (!boat || (!controls.vehicles.WithinReach() && controls.vehicles.mode != TravelVehicles.Mode.Rowing))
            { Notify("Move near your boat to inspect cargo."); return; }
            cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
            cargoText.text = (boat.Contents.Count == 0 ? "Your skiff's hold is empty." :
                string.Join("\n", boat.Contents.Select(c => c.item + " × " + c.count))) +
                "\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
        }

        /// <summary>
        /// Runs each frame after Initialize; returns early when there is no vehicles component or
        /// the travel panel was never built.
        /// </summary>
        void UpdateTravel()
        {
            TravelVehicles vehicles = controls.vehicles;
            if (!vehicles || !travelPanel) return;
            bool rowing = vehicles.mode == TravelVehicles.Mode.Rowing;
            // Leave and the crew preview can be clicked only while rowing.
            leaveBoat.interactable = crewPreview.interactable = rowing;
            travelCast.gameObject.SetActive(vehicles.Casting);
            // The bar's full width of 357 px is scaled by castProgress, so a progress of .5 draws
            // 178.5 px.
            travelCastFill.rectTransform.sizeDelta = new Vector2(357 * vehicles.castProgress, 8);
            // Remaining time is (1 - progress) times the active cast length: boarding with
            // boardingSeconds of 2 at progress .25 reads "1.5 s"; any other mode uses
            // mountCastSeconds.
            travelCastLabel.text = vehicles.CastLabel + " · " +
                ((1 - vehicles.castProgress) * (vehicles.mode == TravelVehicles.Mode.Boarding
                    ? vehicles.boardingSeconds : vehicles.mountCastSeconds)).ToString("F1") + " s";
            // Rowing shows the crew speed, mounted shows a daze countdown when DazedFor is above
            // zero, and every other mode shows the boarding hint.
            travelReadout.text = rowing
                ? (vehicles.CompanionTest ? "Two rowers · local crew preview · 3.5× swim" : "Solo rower · 2.5× swimming speed")
                : vehicles.mode == TravelVehicles.Mode.Mounted
                    ? (vehicles.DazedFor > 0 ? "Dazed · " + vehicles.DazedFor.ToString("F1") + " s" : "Mounted · Z to dismount")
                    : "Right-click a nearby skiff to board";
        }
        /// <summary>
        /// True only while the current HUD's chat field has focus; Update uses it to ignore
        /// shortcut keys while typing.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;
        /// <summary>
        /// False when there is no HUD or its canvas is disabled; otherwise true if any active rect
        /// in blocks contains the mouse, skipping destroyed entries.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled) return false;
            return current.blocks.Any(r => r && r.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Anchors both corners to one point (bottom-left unless given) with a centred pivot, so
        /// (x, y) is the element's centre measured from that point; the dock at (-170, 77) with
        /// anchor (1, 0) sits 170 px left of and 77 px above the bottom-right corner.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = anchor ?? Vector2.zero; r.pivot = Vector2.one * .5f;
            r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h);
            return r;
        }
        /// <summary>
        /// A plain coloured rect that never takes raycasts, so it cannot swallow clicks meant for
        /// buttons beneath it.
        /// </summary>
        Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null)
        { var i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>(); i.color = c; i.raycastTarget = false; return i; }
        /// <summary>
        /// The GameObject is named after the initial text. Height is raised to at least 1.6 times
        /// the font size, so size 16 with h 14 becomes 25.6. Sizes of 18 or more, or heading,
        /// switch to the title font with wider spacing. Text starts unwrapped with ellipsis
        /// overflow, and callers turn wrapping on where needed.
        /// </summary>
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16,
            TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null,
            bool heading = false)
        {
            var t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = size >= 18 || heading ? titleFont : font; t.text = value; t.fontSize = size; t.alignment = align;
            t.color = color ?? TextColor; t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
            t.outlineWidth = .09f; t.outlineColor = new Color(0, 0, 0, .95f);
            if (size >= 18 || heading) t.characterSpacing = 1.2f; return t;
        }
        /// <summary>
        /// A null texture yields a transparent image named "art" rather than an error.
        /// </summary>
        Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            Image i = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                Rect source = crop ?? new Rect(0, 0, tex.width, tex.height);
                // Crops are scaled to the texture's real size: the action bar's (0, 160, 2056,
                // 490) on a 1028x765 texture becomes (0, 160, 1028, 490).
                if (crop != null)
                {   // The classic atlas slices were measured on a 2056x765 source.
                    float sx = tex.width / 2056f, sy = tex.height / 765f;
                    source = new Rect(source.x * sx, source.y * sy, source.width * sx, source.height * sy); }
                Sprite s = Sprite.Create(tex, source, Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect);
                owned.Add(s); i.sprite = s;
            }
            else i.color = Color.clear;
            return i;
        }
        /// <summary>
        /// Every button is registered in blocks, so it counts for PointerBlocked wherever it sits.
        /// </summary>
        Button Button(Transform p, string name, float x, float y, float w, float h, Action action)
        {
            var i = Fill(p, name, x, y, w, h, Iron); i.raycastTarget = true;
            var b = i.gameObject.AddComponent<Button>(); b.targetGraphic = i;
            // ColorBlock tints multiply the graphic's colour, so 1.35 brightens the iron face on
            // hover and the bluish value darkens it when pressed.
            var colors = b.colors; colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f); colors.pressedColor = new Color(.7f, .8f, .9f); b.colors = colors;
            b.onClick.AddListener(() => action());
            // Only labelled buttons at least 70 px wide get the carved frame; small or unlabelled
            // ones get a 1 px silver top edge.
            if (w >= 70 && name.Length > 0) MetalFrame(i.transform, w + 8, h + 8);
            else Fill(i.transform, "top edge", 0, h / 2 - 1, w, 1, Silver, Vector2.one * .5f);
            // Labels of ten characters or fewer are upper-cased at size 13 in the title font
            // ("Close" becomes "CLOSE"); longer ones stay as written at size 15 in the body font.
            Text(i.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h,
                name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one * .5f, name.Length <= 10);
            blocks.Add(i.rectTransform); return b;
        }
        Material Mat(Shader shader) { var m = new Material(shader); owned.Add(m); return m; }
        /// <summary>
        /// Uses the disc material, so disc must be created before any call; Initialize does this
        /// before running the builders.
        /// </summary>
        RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        {
            var i = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>();
            i.texture = tex; i.material = disc; i.raycastTarget = false; return i;
        }
        /// <summary>
        /// Resources.Load returns null when the file is missing, and callers pass that on to Art or
        /// check it before SetIcon.
        /// </summary>
        Texture2D Wiki(string name) =>
            Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);

        /// <summary>
        /// The arrow is anchored at its parent's bottom-left; LateUpdate rotates it to the hero's
        /// heading.
        /// </summary>
        RectTransform Pointer(Transform parent,
            float x, float y, float size)
        {
            RectTransform rt = Rect(parent, "Player heading", x, y, size, size);
            Graphic image = rt.gameObject.AddComponent<TravelMapPointer>();
            image.color = new Color(1, .86f, .28f); image.raycastTarget = false;
            Outline edge = rt.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(0, 0, 0, .90f);
            edge.effectDistance = new Vector2(1.2f, -1.2f); return rt;
        }

        /// <summary>
        /// Called every Update, so the canvas is re-enabled even if something else disabled it.
        /// </summary>
        public void Show() { if (canvas) canvas.enabled = true; }

        /// <summary>
        /// Must run once before Update does anything useful. Later steps depend on earlier ones:
        /// the builders need the fonts, the frame sprites, root and the disc material, so the order
        /// below matters.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c; current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium")); owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular")); owned.Add(titleFont);
            Texture2D sheet = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // The last argument is the nine-slice border (left, bottom, right, top) in sheet
            // pixels, which keeps the carved corners from stretching when frames are resized.
            panelFrame = Sprite.Create(sheet, new Rect(634f, 789f, 612f, 248f), Vector2.one * .5f, 100, 0,
                SpriteMeshType.FullRect, new Vector4(70, 55, 70, 55));
            slimFrame = Sprite.Create(sheet, new Rect(631, 260, 623, 116), Vector2.one * .5f, 100, 0,
                SpriteMeshType.FullRect, new Vector4(80, 32, 80, 32));
            owned.Add(panelFrame); owned.Add(slimFrame);
            var cGO = new GameObject("RUNEWARD HUD v06", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = cGO.GetComponent<Canvas>(); root = (RectTransform)cGO.transform; canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 55 draws this canvas above overlay canvases with a lower order.
            canvas.sortingOrder = 55;
            var scaler = cGO.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 1600x900 layout and weighs width and height equally, so all the
            // pixel positions in this class are in that reference space.
            scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
            // Buttons and the chat field need an EventSystem; one is created only when the scene
            // has none.
            if (!FindAnyObjectByType<EventSystem>()) new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette", .15f);
            survival = GetComponent<TravelSurvivalReadout>(); if (!survival) survival = gameObject.AddComponent<TravelSurvivalReadout>();
            // When the readout is in mock mode with no data, SetPreview(false) is called so it
            // starts from a known preview state.
            if (survival.MockData && !survival.HasData) survival.SetPreview(false);
            // Menus also builds the dock, atlas, auxiliary windows and travel panel, and
            // BuildBreath needs slimFrame, so these calls must stay after the sprite and material
            // setup above.
            Bottom(); Portrait(); Map(); Panels(); Menus();
            BuildTooltip();
            BuildBreath();
            // Found once here; Update looks the Cozy modules up again each frame.
            cozyTime = FindAnyObjectByType<DistantLands.Cozy.CozyTimeModule>();
            cozyWeather = FindAnyObjectByType<DistantLands.Cozy.CozyWeatherModule>();
        }

        /// <summary>
        /// The action bar is centred at the bottom with a bottom pivot; the two orbs use the orb
        /// shader, whose _Fill Update sets from health and mana.
        /// </summary>
        void Bottom()
        {
            RectTransform panel = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(.5f, 0)); panel.pivot = new Vector2(.5f, 0); blocks.Add(panel);
            healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color", new Color(.46f, .018f, .018f));
            manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color", new Color(.014f, .12f, .50f));
            Fill(panel, "Health", 96, 104, 125, 125, Color.white).material = healthMat;
            Fill(panel, "Mana", 784, 104, 125, 125, Color.white).material = manaMat;
            for (int i = 0; i < 10; i++)
            {   // Ten action buttons; only eight abilities are currently defined.
                // Slots are 52.25 px apart from x = 205, so the tenth slot sits at 675.25.
                int index = i; float x = 205 + i * 52.25f;
                var b = Button(panel, "", x, 72, 43, 43, () => Cast(index));
                if (i < 8)
                {
                    Texture2D art = Resources.Load<Texture2D>("Icons/spell_" + kinds[i]);
                    // Art anchors its image at the bottom-left; these two lines move both anchors
                    // to the button centre so the icon sits in the middle of the button.
                    Art(b.transform, art, 0, 0, 40, 40).rectTransform.anchorMin = Vector2.one * .5f;
                    b.transform.GetChild(b.transform.childCount - 1).GetComponent<RectTransform>().anchorMax = Vector2.one * .5f;
                }
                // Transparent until Update darkens it while that slot is cooling down.
                var shade = Fill(b.transform, "Cooldown", 0, 0, 41, 41, new Color(0, 0, 0, 0), Vector2.one * .5f); shades.Add(shade);
                cooldowns.Add(Text(b.transform, "", 0, 0, 42, 42, 19, TextAlignmentOptions.Center, null, Vector2.one * .5f));
            }
            // Added after the buttons, so as a later sibling it is drawn over them wherever the
            // bar texture is opaque.
            Art(panel, barArt, 440, 105, 880, 210, new Rect(0, 160, 2056, 490));
            // The tenth key label is "0", matching the number row's order.
            for (int i = 0; i < 10; i++) Text(panel, i == 9 ? "0" : (i + 1).ToString(), 205 + i * 52.25f, 42, 40, 18, 12);
            hp = Text(panel, "100 / 100", 96, 104, 119, 26, 15); mp = Text(panel, "100 / 100", 784, 104, 119, 26, 15);
            Text(panel, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(.5f, 0));
        }

        /// <summary>
        /// Top-centre meter, hidden at start; UpdateBreath shows it and sets its width.
        /// </summary>
        void BuildBreath()
        {
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(.5f, 1));
            Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(.02f, .055f, .06f, .94f));
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18, new Color(.10f, .38f, .45f));
            // The left pivot keeps the air fill's left edge fixed at x = 30 while its width
            // changes.
            breathFill.rectTransform.pivot = new Vector2(0, .5f);
            Fill(breathFill.transform, "Air sheen", 0, 6, 300, 2, new Color(.49f, .80f, .82f, .46f), new Vector2(0, .5f)).rectTransform.pivot = new Vector2(0, .5f);
            var frame = Fill(breathPanel, "Engraved breath frame", 180, 22, 360, 44, Color.white);
            // Only the slim frame's border is drawn, with its centre left hollow so the fill shows
            // through.
            frame.sprite = slimFrame; frame.type = Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 2f; frame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18, TextAlignmentOptions.Center, Gold);
            breathLabel.characterSpacing = 1.3f;
            breathPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shown while alive and either underwater or not yet refilled: with a capacity of 30, a
        /// remaining 29.9 still shows it and 29.96 hides it.
        /// </summary>
        void UpdateBreath()
        {
            TravelBreath breath = controls.breath;
            bool shown = !controls.dead && (controls.submerged || breath.remaining < breath.capacity - .05f);
            breathPanel.gameObject.SetActive(shown); if (!shown) return;
            // The fill and its sheen child are both set to 300 px times the breath fraction, so
            // they always end together.
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * breath.Fraction);
            breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * breath.Fraction);
            // The bar turns orange-red below 20% of capacity.
            breathFill.color = breath.Fraction < .2f ? new Color(.72f, .22f, .08f) : new Color(.18f, .56f, .64f);
            // Drowning takes priority, then the seconds left while submerged, rounded up (12.2
            // reads "BREATH · 13s"), then "CATCHING BREATH" while refilling at the surface.
            breathLabel.text = breath.IsDrowning ? "DROWNING" :
                controls.submerged ? "BREATH · " + Mathf.CeilToInt(breath.remaining) + "s" : "CATCHING BREATH";
        }

        /// <summary>
        /// Centred on its parent with a hollow centre; the multiplier of 4 draws the slice borders
        /// at a quarter of their sprite size so they stay thin on small buttons.
        /// </summary>
        void MetalFrame(Transform p, float width, float height)
        {
            Image frame = Fill(p, "Carved iron frame", 0, 0, width, height, new Color(.90f, .93f, .95f), Vector2.one * .5f);
            frame.sprite = panelFrame; frame.type = Image.Type.Sliced;
            frame.pixelsPerUnitMultiplier = 4; frame.fillCenter = false;
        }

        /// <summary>
        /// Top-left player frame: a live portrait in a ring, cold and hunger bars, a protection box
        /// and a status line.
        /// </summary>
        void Portrait()
        {
            RectTransform panel = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0, 1)); panel.pivot = new Vector2(0, 1); blocks.Add(panel);
            // The portrait camera renders into this texture, and the disc material shows it as a
            // round image.
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 }; owned.Add(portraitTexture);
            RawImage i = Round(panel, "Live Viking portrait", portraitTexture, 55, -55, 82);
            i.rectTransform.anchorMin = i.rectTransform.anchorMax = new Vector2(0, 1);
            var metal = Art(panel, ringArt, 55, -55, 109, 109);
            metal.rectTransform.anchorMin = metal.rectTransform.anchorMax = new Vector2(0, 1);
            Text(panel, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0, 1));
            SurvivalBar(panel, "Cold", coldArt, -52, new Color(.20f, .52f, .69f), out coldArea, out coldFill, out coldLabel);
            SurvivalBar(panel, "Hunger", foodArt, -84, new Color(.63f, .32f, .11f), out foodArea, out foodFill, out foodLabel);
            protectionArea = Rect(panel, "Cold protection", 393, -52, 67, 30, new Vector2(0, 1));
            blocks.Add(protectionArea);
            Fill(protectionArea, "Protection inset", 33.5f, 15, 67, 30, Iron);
            Graphic shield = Rect(protectionArea, "Protection shield", 13, 15, 21, 24).gameObject.AddComponent<TravelShield>();
            shield.color = Silver; shield.raycastTarget = false;
            protectionLabel = Text(protectionArea, "—", 43, 15, 34, 26, 13);
            status = Text(panel, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver, new Vector2(0, 1));
            Text(panel, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0, 1));
            portraitCamera = new GameObject("New Viking portrait camera").AddComponent<Camera>();
            portraitCamera.targetTexture = portraitTexture; portraitCamera.clearFlags = CameraClearFlags.SolidColor;
            portraitCamera.backgroundColor = new Color(.075f, .09f, .105f); portraitCamera.fieldOfView = 26;
            portraitCamera.nearClipPlane = .025f; portraitCamera.farClipPlane = 1.7f;
            // Renders only layer 29, and the 1.7 m far plane keeps the view to the area around the
            // face that LateUpdate aims at.
            portraitCamera.cullingMask = 1 << 29; portraitCamera.allowHDR = false;
        }

        /// <summary>
        /// The area is registered in blocks and tested for hover by UpdateSurvival; the fill has a
        /// left pivot and a full width of 201 px.
        /// </summary>
        void SurvivalBar(RectTransform parent, string label, Texture2D art, float y, Color color,
            out RectTransform area, out Image fill, out TMP_Text text)
        {
            area = Rect(parent, label + " indicator", 233, y, 236, 27, new Vector2(0, 1));
            blocks.Add(area);
            Fill(area, "Metal rim", 118, 13.5f, 236, 27, new Color(.31f, .34f, .36f));
            Fill(area, "Inset", 118, 13.5f, 232, 23, Iron);
            fill = Fill(area, label + " fill", 29, 13.5f, 201, 17, color);
            fill.rectTransform.pivot = new Vector2(0, .5f);
            Graphic symbol = Rect(area, label + " symbol", 15, 13.5f, 20, 20).gameObject.AddComponent<TravelSurvivalGlyph>();
            ((TravelSurvivalGlyph)symbol).food = label == "Hunger"; symbol.color = label == "Hunger" ? Gold : new Color(.56f, .81f, .96f);
            symbol.raycastTarget = false;
            Fill(area, "Inner highlight", 130, 23, 205, 1, new Color(.72f, .76f, .78f, .55f));
            Fill(area, "Lower bevel", 130, 3, 205, 1, new Color(0, 0, 0, .85f));
            text = Text(area, label + " —", 134, 13.5f, 193, 25, 13, TextAlignmentOptions.Left);
        }

        /// <summary>
        /// Pivot at the top-left, so the tooltip hangs down from its anchor under the survival
        /// bars.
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
        /// live needs a readout that reports data; without it both bars are empty and labels show
        /// dashes.
        /// </summary>
        void UpdateSurvival()
        {
            bool Hovering(RectTransform r) => RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition);
            bool live = survival && survival.HasData;
            // Exposure is clamped for the bar only: an exposure of .37 draws 74.37 px and reads
            // "Cold · 37%", and a value over 1 fills the bar while the label shows more than 100%.
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                201 * (live ? Mathf.Clamp01(survival.ColdExposure) : 0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                201 * (live ? Mathf.Clamp01(survival.FoodRemaining) : 0));
            coldLabel.text = live ? "Cold · " + (survival.ColdExposure * 100).ToString("0") + "%" : "Cold —";
            foodLabel.text = live ? "Hunger · " + survival.HungerStage : "Hunger —";
            protectionLabel.text = live ? survival.ProtectionPoints.ToString("0") : "—";
            coldLabel.color = live && survival.ColdDanger ? new Color(1, .56f, .32f) : TextColor;
            foodLabel.color = live && survival.HungerDanger ? new Color(1, .56f, .32f) : TextColor;
            bool hoverCold = Hovering(coldArea), hoverFood = Hovering(foodArea),
                hoverProtection = Hovering(protectionArea);
            // The tooltip is hidden while the atlas or menu window is open; the backpack and
            // journal do not hide it.
            bool show = (hoverCold || hoverFood || hoverProtection) &&
                !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(show);
            // Without data a fixed explanation is shown; otherwise protection wins over cold, and
            // cold over hunger, when more than one area is hovered.
            if (show) tooltipText.text = !live ?
                "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs." :
                hoverProtection ? "Cold protection\n" + survival.ProtectionPoints.ToString("0") + " points from equipment and buffs.\n" + survival.Factors :
                hoverCold ? "Cold exposure · " + survival.ColdStage + "\n" + survival.TemperatureTrend + "\n" + survival.Factors :
                "Hunger · " + survival.HungerStage + "\nFood remaining: " + (survival.FoodRemaining * 100).ToString("0") + "%\n" + survival.Factors;
        }

        /// <summary>
        /// Top-right minimap that shows the map camera's render texture through the disc material,
        /// with clock, weather and zoom buttons.
        /// </summary>
        void Map()
        {
            RectTransform panel = Rect(root, "Runic minimap", -152, -194, 280, 288, new Vector2(1, 1)); blocks.Add(panel);
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 }; owned.Add(mapTexture);
            Round(panel, "Map", mapTexture, 140, 146, 207);
            Art(panel, ringArt, 140, 146, 270, 270);
            mapArrow = Pointer(panel, 140, 146, 22);
            Image dayIcon = Art(panel, Wiki("day"), 251, 40, 26, 26); timeIcon = dayIcon;
            Image cloudIcon = Art(panel, Wiki("fog"), 29, 40, 26, 26); weatherIcon = cloudIcon;
            clock = Text(panel, "", 229, 13, 110, 22, 12);
            weather = Text(panel, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            Text(panel, "Whalebone Shore", 140, 316, 280, 30, 18, TextAlignmentOptions.Center, Gold).name = "Location title";
            // "−" zooms out by 20 world units up to 180 and "+" zooms in down to 25; the lambdas
            // read mapCamera at click time, so creating the camera after them is fine.
            Button(panel, "−", 244, 90, 23, 23, () => mapCamera.orthographicSize = Mathf.Min(180, mapCamera.orthographicSize + 20));
            Button(panel, "+", 244, 118, 23, 23, () => mapCamera.orthographicSize = Mathf.Max(25, mapCamera.orthographicSize - 20));
            mapCamera = new GameObject("Norse HUD map camera").AddComponent<Camera>();
            mapCamera.orthographic = true; mapCamera.orthographicSize = 70; mapCamera.targetTexture = mapTexture;
            // Orthographic size 70 shows 140 world units top to bottom; only layer 29 is drawn,
            // and with the camera 120 above the hero a 210 far plane reaches 90 below the hero.
            mapCamera.nearClipPlane = .1f; mapCamera.farClipPlane = 210; mapCamera.cullingMask = 1 << 29;
            mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.10f, .15f, .17f);
            mapCamera.allowHDR = false;
        }

        /// <summary>
        /// Static quest tracker at the top-right and the local chat panel at the bottom-left.
        /// </summary>
        void Panels()
        {
            RectTransform quest = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1, 1)); blocks.Add(quest);
            Fill(quest, "Quest shade", 141, 52, 282, 104, new Color(.025f, .03f, .035f, .63f));
            Text(quest, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(quest, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            RectTransform chatPanel = Rect(root, "Local chat", 18, 20, 310, 165); chatPanel.pivot = Vector2.zero; blocks.Add(chatPanel);
            Fill(chatPanel, "Chat shade", 155, 82, 310, 165, new Color(.018f, .025f, .03f, .64f));
            Text(chatPanel, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(chatPanel, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft, null);
            chat.textWrappingMode = TextWrappingModes.Normal;
            Image inputImage = Fill(chatPanel, "Chat input", 155, 20, 286, 30, new Color(.025f, .035f, .045f, .9f)); inputImage.raycastTarget = true;
            input = inputImage.gameObject.AddComponent<TMP_InputField>();
            TMP_Text inputText = Text(inputImage.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left, null, Vector2.one * .5f);
            // The field needs a viewport and a text component to display typing; the placeholder
            // is shown while it is empty.
            input.textViewport = inputText.rectTransform; input.textComponent = inputText;
            TMP_Text placeholder = Text(inputImage.transform, "Enter: local message", 0, 0, 266, 28, 14, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
            input.placeholder = placeholder; input.onSubmit.AddListener(SendChat);
        }
        /// <summary>
        /// Blank or whitespace input is dropped; anything else is appended with angle brackets
        /// swapped so typed text cannot form rich-text tags, and the log keeps only its last four
        /// lines.
        /// </summary>
        void SendChat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) { log += "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                string[] lines = log.Split('\n'); log = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 4))); chat.text = log; }
            // Clears and blurs the field and records the frame, so the Return press that submitted
            // does not reopen it in Update.
            input.text = ""; input.DeactivateInputField(); EventSystem.current.SetSelectedGameObject(null); chatSentFrame = Time.frameCount;
        }

        /// <summary>
        /// The dock is built first, then the menu window, the atlas, the backpack, journal and
        /// tooltip windows, and the travel panel.
        /// </summary>
        void Menus()
        {
            BuildDock();
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * .5f); blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(.025f, .035f, .043f, .98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft);
            windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            // Each equipment toggle flips its flag, asks controls to reapply equipment, then
            // reopens the character page so its text shows the new state.
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            Button(window, "Split / full screen", 130, 90, 200, 33, () => controls.SetSplit(!controls.world.split));
            // Switches movement comparison and refreshes the character page, which prints the
            // movement set.
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            // Revives when dead, otherwise kills the player.
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
            BuildTravel();
        }

        /// <summary>
        /// The region image is 650x650 and centred at (344, 376); markers placed in it are anchored
        /// at its bottom-left, which RegionalPosition's fractions rely on.
        /// </summary>
        void BuildAtlas()
        {
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * .5f); blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(.026f, .030f, .035f, .98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            regionMarker = Pointer(regionImage, 0, 0, 22);
            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            Text(worldMap, "Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live", 850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft); regionPosition.textWrappingMode = TextWrappingModes.Normal;
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () => { regionMarker.localScale = Vector3.one * 1.5f; Notify("Your gold arrow marks the current position"); });
            Text(worldMap, "M or Escape to close", 850, 79, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            // The two frames meet at 899.4595 and together span the atlas's 1040 px width.
            AtlasFrame(atlasLeft, 0, 899.4595f, 1);
            AtlasFrame(atlasRight, 899.4595f, 140.54053f, 2);
            BuildBoatMarker();
            worldMap.gameObject.SetActive(false);
        }

        /// <summary>
        /// Skipped when the texture is null. Sibling 1 and 2 put the frames just after the backing,
        /// behind the title, map and text added before them.
        /// </summary>
        void AtlasFrame(Texture2D texture, float x, float width, int sibling)
        {
            if (!texture) return;
            RectTransform area = Rect(worldMap, "Classic atlas frame", x + width / 2, 395, width, 790);
            RawImage image = area.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            // The v range starts at .15234375 and covers the rest of the texture, so a 1024 px
            // tall texture loses its bottom 156 px; the right frame also uses only the left .625
            // of its width.
            image.uvRect = new Rect(0, .15234375f, texture == atlasRight ? .625f : 1, .84765625f);
            image.color = new Color(.42f, .47f, .51f, 1f);
            image.raycastTarget = false;
            area.SetSiblingIndex(sibling);
        }
        /// <summary>
        /// InverseLerp clamps, so positions outside the world bounds stick to the region's edge:
        /// world x -300 gives 0 and maps to .13. World Z drives the vertical axis.
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world)
        {
            Vector2 n = new Vector2(Mathf.InverseLerp(worldSouthWest.x, worldNorthEast.x, world.x),
                Mathf.InverseLerp(worldSouthWest.y, worldNorthEast.y, world.z));
            return new Vector2(Mathf.Lerp(regionalSouthWest.x, regionalNorthEast.x, n.x),
                Mathf.Lerp(regionalSouthWest.y, regionalNorthEast.y, n.y));
        }

        /// <summary>
        /// Always closes the backpack and journal first. Section 2 toggles the atlas and hides the
        /// menu window; any other section shows the menu window, where 1 is equipment and other
        /// values are the controls page, so calling it again keeps the window open.
        /// </summary>
        public void Open(int section)
        { CloseAuxiliary(); if (section == 2) { worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf); window.gameObject.SetActive(false); return; }
            window.gameObject.SetActive(true); windowTitle.text = section == 1 ? "VIKING • EQUIPMENT" : "CONTROLS";
            windowText.text = section == 1 ? "Body armor: " + (controls.armor ? "equipped" : "removed") + "\nBelt: " + (controls.belt ? "equipped" : "removed") + "\nWeapon: " + (controls.weapon ? "Twinwolf Runeblade" : "unequipped") + "\nHelmet and cloak: empty\nMovement: " + (controls.third ? "purchased Nordic" : "fitted Classic")
                : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";
        }

        /// <summary>
        /// Slots 8 and 9 only report an empty slot; being dead blocks every ability.
        /// </summary>
        public void Cast(int n)
        {
            if (n >= 8) { Notify("Empty action slot"); return; }
            if (controls.dead) { Notify("Revive before using abilities"); return; }
            ExplorerController player = controls.world.player;
            // Slots 0 to 6 map to named abilities and any other slot below 8, which is 7, heals.
            bool result = n switch
            {
                0 => player.TryCast(), 1 => player.TryNova(), 2 => player.TryThunder(), 3 => player.TryIce(),
                4 => player.TryInvisible(), 5 => player.TryLight(), 6 => player.TryPortal(), _ => player.TryHeal()
            };
            Notify(result ? names[n] : "Ability unavailable — check target, resource or cooldown");
        }

        /// <summary>
        /// The notice clears itself in Update three seconds later.
        /// </summary>
        public void Notify(string value) { notice.text = value; noticeUntil = Time.time + 3; }

        void Update()
        {
            // Nothing updates until controls is set and ready and the canvas exists.
            if (!controls || !controls.Ready || !canvas) return;
            Show(); UpdateSurvival(); UpdateBreath(); UpdateDock(); UpdateTravel();
            if (!Typing)
            {
                if (Input.GetKeyDown(KeyCode.Return) && Time.frameCount != chatSentFrame) input.ActivateInputField();
                if (Input.GetKeyDown(KeyCode.C)) Open(1);
                if (Input.GetKeyDown(KeyCode.B)) ToggleBackpack();
                if (Input.GetKeyDown(KeyCode.P)) OpenJournal(0);
                if (Input.GetKeyDown(KeyCode.L)) OpenJournal(1);
                if (Input.GetKeyDown(KeyCode.O)) OpenJournal(2);
                if (Input.GetKeyDown(KeyCode.M)) Open(2);
                // Escape closes one layer per press, in order: backpack or journal, then the atlas
                // (also resetting minimap zoom to 70), then the menu window; with nothing open it
                // shows the controls page.
                if (Input.GetKeyDown(KeyCode.Escape))
                    if (AuxiliaryOpen) CloseAuxiliary();
                    else if (worldMap.gameObject.activeSelf) { worldMap.gameObject.SetActive(false); mapCamera.orthographicSize = 70; }
                    else if (window.gameObject.activeSelf) window.gameObject.SetActive(false);
                    else Open(3);
                for (int i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Cast(i);
            }
            var hero = controls.world.player;
            // Health is shown against MaxHealth and drawn empty when dead; mana is always shown
            // against a fixed 100.
            healthMat.SetFloat("_Fill", controls.dead ? 0 : hero.Health / hero.MaxHealth);
            manaMat.SetFloat("_Fill", hero.Mana / 100f);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(hero.Health)) + " / " + Mathf.CeilToInt(hero.MaxHealth);
            mp.text = Mathf.CeilToInt(hero.Mana) + " / 100";
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state) +
                (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            // The order must match names and kinds so each countdown lines up with its slot.
            float[] cds = { hero.Cooldown, hero.NovaCooldown, hero.ThunderCooldown, hero.IceCooldown, hero.InvisCooldown, hero.LightCooldown, hero.PortalCooldown, hero.HealCooldown };
            // Cooldowns above .05 s show rounded up with a dark shade, so 2.3 reads "3"; shorter
            // ones are treated as ready.
            for (int i = 0; i < 8; i++) { cooldowns[i].text = cds[i] > .05f ? Mathf.CeilToInt(cds[i]).ToString() : "";
                shades[i].color = new Color(0, 0, 0, cds[i] > .05f ? .65f : 0); }
            // Cozy is added after the HUD by the comparison builder; finding it
            // lazily prevents a cached "missing" reference.
            WestfallEnvironmentComparison environment = FindAnyObjectByType<WestfallEnvironmentComparison>();
            if (environment && environment.cozy)
            { cozyTime = environment.cozy.GetComponentInChildren<DistantLands.Cozy.CozyTimeModule>(true);
              cozyWeather = environment.cozy.GetComponentInChildren<DistantLands.Cozy.CozyWeatherModule>(true); }
            // Hours 6 to 17 use the day icon; the sprite is replaced only when the wanted texture
            // differs from the current one.
            if (cozyTime) { MeridiemTime mt = cozyTime.currentTime; clock.text = mt.ToString() + (cozyTime.perennialProfile.pauseTime ? " · fixed" : "");
                Texture2D icon = Wiki(mt.hours >= 6 && mt.hours < 18 ? "day" : "night");
                if (icon) { if (timeIcon.sprite?.texture != icon) SetIcon(timeIcon, icon); } }
            else clock.text = "—";
            WeatherProfile wp = cozyWeather ? cozyWeather.ecosystem.currentWeather : null;
            string raw = wp ? wp.name.ToLowerInvariant() : "";
            // Keywords are checked in this order, so a profile name with both "snow" and "storm"
            // counts as snow, "Thunderstorm" counts as gale and an unmatched name counts as clear
            // sky.
            string weatherArt = raw.Contains("blizzard") ? "blizzard" : raw.Contains("snow") ? "snowfall" :
                raw.Contains("rain") ? "rainy" : raw.Contains("gale") || raw.Contains("storm") ? "gale" :
                raw.Contains("cloud") || raw.Contains("fog") ? "fog" : "clear-sky";
            // Shows a dash when there is no current weather profile.
            weather.text = !wp ? "—" : weatherArt == "fog" ? "Cloudy" : weatherArt == "clear-sky" ? "Clear" : weatherArt == "snowfall" ? "Snow" : weatherArt == "rainy" ? "Rain" : weatherArt == "gale" ? "Gale" : "Blizzard";
            Texture2D mark = Wiki(weatherArt); if (wp && mark) { if (weatherIcon.sprite?.texture != mark) SetIcon(weatherIcon, mark); }
        }
        /// <summary>
        /// Each new sprite goes into owned so OnDestroy releases it.
        /// </summary>
        void SetIcon(Image i, Texture2D tex) { Sprite s = Sprite.Create(tex, new Rect(0,0,tex.width,tex.height), Vector2.one * .5f); owned.Add(s); i.sprite = s; }
        /// <summary>
        /// Runs after movement so the cameras and markers use this frame's final hero position.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera) return;
            Transform h = controls.Hero;
            // The map camera sits 120 units above the hero looking straight down, giving a
            // north-up map that follows the player.
            mapCamera.transform.SetPositionAndRotation(h.position + Vector3.up * 120, Quaternion.Euler(90, 0, 0));
            // The arrow's z rotation is the negated yaw, so a yaw of 90 gives -90, a clockwise
            // quarter turn on screen.
            mapArrow.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
            if (regionMarker)
            {
                Vector2 n = RegionalPosition(h.position);
                regionMarker.anchoredPosition = Vector2.Scale(n, regionImage.sizeDelta);
                regionMarker.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
                regionPosition.text = "Your position\n" + (n.x * 100).ToString("F1") + " / " + ((1 - n.y) * 100).ToString("F1");
            }
            UpdateBoatMarker();
            // The portrait follows the visible rider when vehicles provides one, otherwise subject
            // 2 in the third movement set and subject 1 in the other.
            NewVikingSubject subject = controls.vehicles && controls.vehicles.VisibleRider
                ? controls.vehicles.VisibleRider
                : controls.subjects[controls.third ? 2 : 1];
            // Looks for a head bone by name; without one the face is assumed 1.65 above the hero.
            Transform head = subject.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "bone_Head" || t.name == "head");
            Vector3 face = head ? head.position + Vector3.up * .06f : h.position + Vector3.up * 1.65f;
            // The camera sits .92 in front of the face along the subject's forward and slightly
            // above it, then turns to look back at the face.
            portraitCamera.transform.position = face + subject.transform.forward * .92f + Vector3.up * .025f;
            portraitCamera.transform.LookAt(face);
        }
        /// <summary>
        /// Clears the static reference only if it still points here, then destroys the canvas, both
        /// cameras and every owned runtime object.
        /// </summary>
        void OnDestroy()
        {
            if (current == this) current = null;
            if (canvas) Destroy(canvas.gameObject); if (mapCamera) Destroy(mapCamera.gameObject); if (portraitCamera) Destroy(portraitCamera.gameObject);
            foreach (UnityEngine.Object o in owned) if (o) Destroy(o);
        }
    }
}
