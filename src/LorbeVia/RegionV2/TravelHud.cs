/*
 * Builds a screen-space HUD entirely from code and refreshes it every frame. Initialize creates
 * the overlay canvas, fonts and frame sprites, then calls the builders for the action bar,
 * portrait card, minimap, chat, menu window, atlas, dock, backpack, journal and travel panels.
 * Update refreshes the readouts, handles hotkeys and polls time and weather, and LateUpdate moves
 * the minimap and portrait cameras and the atlas markers. Whether a panel is open is the active
 * flag of its GameObject, so the open and toggle methods hide sibling panels before showing one.
 * Runtime assets collected in one list are destroyed in OnDestroy.
 */
using MeldeMex.Net;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace MeldeMex.LorbeVia.RegionV2
{
    /// <summary>
    /// Unity runs this component's Update and LateUpdate after those with a lower execution order,
    /// including the default of zero, so within a frame it reads state after those scripts have
    /// run.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Shared palette: Iron backs buttons and panels, Silver draws edges and secondary text,
        /// TextColor is the default label colour in Text, and Gold marks titles and highlights.
        /// </summary>
        static readonly Color Iron = new Color(0.06f, 0.07f, 0.08f, 0.96f);
        static readonly Color Silver = new Color(0.60f, 0.62f, 0.63f);
        static readonly Color TextColor = new Color(0.88f, 0.88f, 0.84f);
        static readonly Color Gold = new Color(0.85f, 0.71f, 0.43f);
        // Existing X/Z corners of the supplied Saltrock image. Adjust only these
        // values if the final bake or world bounds are replaced.
        public Vector2 regionalSouthWest = new Vector2(0.13f, 0.085f);
        /// <summary>
        /// RegionalPosition interpolates between these two corners, given as fractions of the atlas
        /// image, with y growing from the image's lower edge.
        /// </summary>
        public Vector2 regionalNorthEast = new Vector2(0.42f, 0.30f);
        // Actual landscape XZ bounds, independent of actor positions.
        public Vector2 worldSouthWest = new Vector2(-250f, -250f);
        /// <summary>
        /// World bounds fed to Mathf.InverseLerp in RegionalPosition; the second component of each
        /// is compared with world Z, not Y. Positions beyond them are clamped, so a hero or skiff
        /// outside sits pinned on the atlas border.
        /// </summary>
        public Vector2 worldNorthEast = new Vector2(250f, 250f);
        /// <summary>
        /// Artwork assigned from outside. Art turns its image transparent when given no texture, so
        /// a missing asset leaves an empty area rather than a white block.
        /// </summary>
        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
        /// <summary>
        /// Taken from this GameObject in Initialize, and added there when absent.
        /// </summary>
        public TravelSurvivalReadout survival;
        /// <summary>
        /// Assigned in Initialize; Update and LateUpdate do nothing until it is set and reports
        /// Ready.
        /// </summary>
        public TravelControls controls;
        public Canvas canvas;
        public RectTransform root;
        /// <summary>
        /// Pieces of the dock, backpack, journal, tooltip, travel and cargo panels, assigned by the
        /// builders that Menus calls; they stay null until Initialize has run.
        /// </summary>
        RectTransform boatMarker, dock, bagWindow, journalWindow, dockTip, travelPanel, travelCast, cargoWindow;
        TMP_Text boatPosition, dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody, travelCastLabel, travelReadout, cargoText;
        Image travelCastFill;
        Button leaveBoat, crewPreview;
        Image coldFill, foodFill;
        TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText;
        RectTransform coldArea, foodArea, protectionArea, tooltip;
        TMP_FontAsset font, titleFont;
        Sprite panelFrame, slimFrame;
        TMP_Text hp, mp, clock, weather, notice, chat, status, windowTitle, windowText;
        RectTransform window, worldMap, regionMarker, regionImage;
        TMP_Text regionPosition;
        TMP_InputField input;
        Camera mapCamera, portraitCamera;
        /// <summary>
        /// Targets for the off-screen minimap and portrait cameras, recorded in owned so OnDestroy
        /// releases them.
        /// </summary>
        RenderTexture mapTexture, portraitTexture;
        /// <summary>
        /// The orb materials get their fill through _Fill every frame; disc is shared by every
        /// Round image and must exist before those are built.
        /// </summary>
        Material healthMat, manaMat, disc;
        Image timeIcon, weatherIcon;
        RectTransform mapArrow, breathPanel;
        Image breathFill;
        TMP_Text breathLabel;
        /// <summary>
        /// Found once in Initialize, then replaced each frame when a RegionEnvironment with a cozy
        /// object is present.
        /// </summary>
        DistantLands.Cozy.CozyTimeModule cozyTime;
        DistantLands.Cozy.CozyWeatherModule cozyWeather;
        /// <summary>
        /// Time.time after which Update clears the notice line; Notify sets it three seconds ahead.
        /// </summary>
        float noticeUntil;
        /// <summary>
        /// Frame in which SendChat ran. Update will not refocus chat on Return in that same frame,
        /// so the key press that submitted a message does not reopen the field.
        /// </summary>
        int chatSentFrame = -1;
        /// <summary>
        /// Rectangles that count as HUD surface for PointerBlocked. Button and most panel builders
        /// add to it; the dock tooltip is removed again after AuxiliaryWindow adds it.
        /// </summary>
        readonly List<RectTransform> blocks = new List<RectTransform>();
        /// <summary>
        /// Runtime-created sprites, materials, fonts and textures, destroyed in OnDestroy.
        /// </summary>
        readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// One cooldown label and shade per action-bar slot, in slot order; Bottom adds ten of each
        /// and Update writes only the first eight.
        /// </summary>
        readonly List<TMP_Text> cooldowns = new List<TMP_Text>();
        readonly List<Image> shades = new List<Image>();
        /// <summary>
        /// Ability names by action slot, used in notices, spellbook rows and Cast; index n matches
        /// the n passed to Cast.
        /// </summary>
        readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        /// <summary>
        /// Icon number per slot, loaded as Icons/spell_N: slot 2 (Thunder) shows spell_4 and slot 6
        /// (Portal) shows spell_2.
        /// </summary>
        readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 };
        /// <summary>
        /// Hover area of each dock button paired with its tooltip text; UpdateDock shows the first
        /// entry under the mouse.
        /// </summary>
        readonly List<(RectTransform area, string text)> dockHints = new List<(RectTransform, string)>();
        /// <summary>
        /// Forty slot emblems, indexed like NetworkWorld.InventoryItems, with bagQuantities below
        /// holding the matching count labels.
        /// </summary>
        readonly List<Image> bagItems = new List<Image>();
        readonly List<TMP_Text> bagQuantities = new List<TMP_Text>();
        /// <summary>
        /// Spellbook ability buttons, shown only while journal section 0 is open.
        /// </summary>
        readonly List<GameObject> spellRows = new List<GameObject>();
        /// <summary>
        /// Open journal section, or -1 when none; OpenJournal uses it to close the window when the
        /// same section is requested again.
        /// </summary>
        int journalSection = -1;
        /// <summary>
        /// Selected-item text for the backpack; empty makes UpdateDock show a default based on how
        /// many slots are filled.
        /// </summary>
        string bagSelection = "";
        /// <summary>
        /// Chat history shown in the chat label; SendChat trims it to the last four lines.
        /// </summary>
        string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        /// <summary>
        /// Read-only views of the atlas skiff marker. BoatMarkerExpected recomputes the position
        /// from the boat's transform with the same mapping UpdateBoatMarker uses, so the two can be
        /// compared.
        /// </summary>
        public bool BoatMarkerVisible => boatMarker && boatMarker.gameObject.activeSelf;
        public Vector2 BoatMarkerPosition => boatMarker ? boatMarker.anchoredPosition : Vector2.zero;
        public Vector2 BoatMarkerExpected => controls.vehicles.boat ? Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position), regionImage.sizeDelta) : Vector2.zero;

        /// <summary>
        /// Creates the cyan skiff marker inside the atlas image and the skiff status text beside
        /// it. It needs regionMarker to exist: taking the arrow's sibling index moves the marker
        /// just before the arrow, so the arrow draws on top. The marker starts hidden until
        /// UpdateBoatMarker finds an active boat.
        /// </summary>
        void BuildBoatMarker()
        {
            boatMarker = Rect(regionImage, "Your saved skiff", 0, 0, 24, 24); var shape = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
            shape.color = new Color(.38f, .93f, 1f); shape.raycastTarget = false; var outline = boatMarker.gameObject.AddComponent<Outline>(); outline.effectColor = new Color(.02f, .08f, .1f); outline.effectDistance = new Vector2(2, -2);
            boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex()); boatMarker.gameObject.SetActive(false);
            boatPosition = Text(worldMap, "No skiff summoned", 850, 160, 270, 98, 16, TextAlignmentOptions.TopLeft);
            boatPosition.textWrappingMode = TextWrappingModes.Normal;
        }
        /// <summary>
        /// Called from LateUpdate. A boat counts as placed only when it exists and is active in the
        /// hierarchy; otherwise the marker hides and the text resets. The readout gives piloted
        /// state, distance to the hero in whole metres, and the same percentages as the player
        /// readout, with y flipped so 0 is the top of the image.
        /// </summary>
        void UpdateBoatMarker()
        {
            if (!boatMarker) return; var boat = controls.vehicles ? controls.vehicles.boat : null; bool placed = boat && boat.gameObject.activeInHierarchy;
            boatMarker.gameObject.SetActive(placed); if (!placed) { boatPosition.text = "No skiff summoned"; return; }
            var p = RegionalPosition(boat.transform.position); boatMarker.anchoredPosition = Vector2.Scale(p, regionImage.sizeDelta);
            boatPosition.text = "YOUR SKIFF · cyan boat\n" + (boat.Piloted ? "Underway" : "Moored") + " · " + Vector3.Distance(controls.Hero.position, boat.transform.position).ToString("F0") + " m away\n" + (p.x * 100).ToString("F1") + " / " + ((1 - p.y) * 100).ToString("F1");
        }
        /// <summary>
        /// Only the backpack and journal count; the cargo window, menu window and atlas are tracked
        /// separately.
        /// </summary>
        public bool AuxiliaryOpen => (bagWindow && bagWindow.gameObject.activeSelf) || (journalWindow && journalWindow.gameObject.activeSelf);
        /// <summary>
        /// Hides both auxiliary windows and resets the journal section, which ToggleBackpack and
        /// OpenJournal account for by reading their state first.
        /// </summary>
        public void CloseAuxiliary()
        {
            if (bagWindow) bagWindow.gameObject.SetActive(false);
            if (journalWindow) journalWindow.gameObject.SetActive(false);
            journalSection = -1;
        }
        /// <summary>
        /// Lays out the dock at the lower-right corner: six shortcut buttons 53 px apart, then the
        /// backpack button and four empty bag slots below. Shortcut indexes 0, 3 and 5 call Open
        /// with 1 (character), 2 (atlas) and 3 (controls). Indexes 1, 2 and 4 call OpenJournal with
        /// sections 0, 1 and 2. Every button registers its rectangle and text in dockHints.
        /// </summary>
        void BuildDock()
        {
            dock = Rect(root, "Bags and shortcuts", -170, 77, 316, 126, new Vector2(1, 0));
            blocks.Add(dock);
            Fill(dock, "Dock shadow", 158, 63, 316, 126, new Color(.025f, .035f, .043f, .78f));
            MetalFrame(dock, 322, 130);
            string[] windows =
            {
                "Character · C", "Spellbook · P", "Quest log · L", "World atlas · M",
                "Social · O", "Game menu · Escape"
            };
            string[] labels = { "C", "P", "L", "M", "O", "Esc" };
            string[] icons = { "hero", "", "", "map", "", "menu" };
            for (int i = 0; i < 6; i++)
            {
                // Copied per iteration because a C# for loop shares one variable across
                // iterations; without the copy every lambda would see 6.
                int index = i;
                var button = Button(dock, "", 26 + i * 53, 98, 40, 40, () =>
                {
                    if (index == 0) Open(1);
                    else if (index == 3) Open(2);
                    else if (index == 5) Open(3);
                    else OpenJournal(index == 1 ? 0 : index == 2 ? 1 : 2);
                });
                button.name = "Shortcut " + windows[i];
                MetalFrame(button.transform, 44, 44);
                // Shortcuts with an icon name load Icons/menu_<name>. The three without one draw a
                // TravelDockGlyph whose kind follows the same 0, 1, 2 mapping as the journal
                // sections.
                if (icons[i] != "") DockArt(button.transform, Resources.Load<Texture2D>("Icons/menu_" + icons[i]), 0, 5, 27, 27);
                else
                {
                    var glyph = new GameObject("Shortcut emblem", typeof(RectTransform)).AddComponent<TravelDockGlyph>();
                    glyph.transform.SetParent(button.transform, false);
                    var rt = glyph.GetComponent<RectTransform>();
                    rt.anchorMin = rt.anchorMax = Vector2.one * .5f; rt.anchoredPosition = new Vector2(0, 5); rt.sizeDelta = new Vector2(25, 25);
                    glyph.kind = index == 1 ? 0 : index == 2 ? 1 : 2; glyph.color = Gold; glyph.raycastTarget = false;
                }
                Text(button.transform, labels[i], 0, -13, 38, 14, 10, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
                dockHints.Add((button.GetComponent<RectTransform>(), windows[i]));
            }
            var bag = Button(dock, "", 43, 33, 60, 45, ToggleBackpack);
            bag.name = "Backpack button"; MetalFrame(bag.transform, 66, 51);
            DockArt(bag.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9, 3, 31, 31);
            Text(bag.transform, "B", 20, 13, 16, 16, 11, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
            // Rewritten every frame by UpdateDock with the number of filled slots.
            bagCount = Text(bag.transform, "0 / 40", 4, -15, 58, 15, 10, TextAlignmentOptions.Center, anchor: Vector2.one * .5f);
            dockHints.Add((bag.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            for (int i = 0; i < 4; i++)
            {
                int slot = i + 1;
                var v = Button(dock, "", 107 + i * 56, 33, 44, 45, () =>
                {
                    // The backpack is opened first because ToggleBackpack clears bagSelection;
                    // setting the text before the toggle would lose it.
                    if (!bagWindow.gameObject.activeSelf) ToggleBackpack();
                    bagSelection = "Bag slot " + slot + " · No bag equipped";
                });
                v.name = "Empty bag slot " + slot; MetalFrame(v.transform, 48, 51);
                DockArt(v.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0, 4, 28, 28).color = new Color(.45f, .48f, .5f, .4f);
                Text(v.transform, "+", 0, 3, 30, 30, 19, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                Text(v.transform, slot.ToString(), 0, -14, 30, 16, 10, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                dockHints.Add((v.GetComponent<RectTransform>(), "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }
        /// <summary>
        /// Art centred on its parent by moving both anchors to the middle, so x and y become
        /// offsets from the parent's centre.
        /// </summary>
        Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        {
            var image = Art(parent, texture, x, y, w, h);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * .5f;
            return image;
        }
        /// <summary>
        /// Creates a panel under root with a near-opaque backing and a frame 8 px larger than the
        /// panel, and adds it to blocks so the pointer over it counts as HUD.
        /// </summary>
        RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h, Vector2 anchor)
        {
            var panel = Rect(root, name, x, y, w, h, anchor);
            blocks.Add(panel);
            Fill(panel, "Dark iron backing", w * .5f, h * .5f, w, h, new Color(.025f, .034f, .04f, .98f));
            MetalFrame(panel, w + 8, h + 8);
            return panel;
        }
        /// <summary>
        /// Builds the backpack, the journal and the dock tooltip, all hidden. The backpack grid has
        /// 40 cells in 8 columns and 5 rows at a 48 px pitch, counted from the top-left: slot 17 is
        /// column 1, row 2, centred at x 65+48 = 113 and y 326-96 = 230. Each cell's emblem stays
        /// hidden until UpdateDock finds an item in that slot.
        /// </summary>
        void BuildAuxiliaryWindows()
        {
            bagWindow = AuxiliaryWindow("Backpack window", -253, 376, 470, 460, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172, 422, 260, 35, 23, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398, 422, 80, 28, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235, 378, 380, 27, 15, TextAlignmentOptions.Center, Silver);
            for (int i = 0; i < 40; i++)
            {
                int slot = i;
                var cell = Button(bagWindow, "", 65 + (i % 8) * 48, 326 - (i / 8) * 48, 42, 42, () => SelectBagItem(slot));
                cell.name = "Inventory slot " + i;
                Fill(cell.transform, "Slot lower edge", 0, -20, 42, 1, Silver, Vector2.one * .5f);
                var emblem = new GameObject("Item emblem", typeof(RectTransform)).AddComponent<Image>(); emblem.transform.SetParent(cell.transform, false);
                var erect = emblem.rectTransform; erect.anchorMin = erect.anchorMax = Vector2.one * .5f; erect.anchoredPosition = Vector2.zero;
                erect.sizeDelta = new Vector2(26, 26);
                emblem.color = Silver; emblem.raycastTarget = false; emblem.gameObject.SetActive(false);
                bagItems.Add(emblem);
                bagQuantities.Add(Text(cell.transform, "", 8, -10, 28, 15, 11, TextAlignmentOptions.Right, anchor: Vector2.one * .5f));
            }
            bagFooter = Text(bagWindow, "", 235, 82, 420, 24, 14, TextAlignmentOptions.Center, Gold);
            bagDetail = Text(bagWindow, "", 235, 42, 420, 52, 14, TextAlignmentOptions.Center); bagDetail.textWrappingMode = TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);

            journalWindow = AuxiliaryWindow("Journal window", 0, 25, 610, 500, Vector2.one * .5f);
            journalTitle = Text(journalWindow, "SPELLBOOK", 282, 460, 470, 40, 25, TextAlignmentOptions.Center, Gold);
            Button(journalWindow, "Close", 548, 460, 80, 28, CloseAuxiliary);
            journalBody = Text(journalWindow, "", 305, 258, 540, 320, 17, TextAlignmentOptions.TopLeft); journalBody.textWrappingMode = TextWrappingModes.Normal;
            // Spellbook rows fill two columns and four rows. Slot 5 is row 2, column 1, so it sits
            // at x 160+285 = 445 and y 395-152 = 243. Clicking a row only posts a notice naming
            // its action slot.
            for (int i = 0; i < 8; i++)
            {
                int slot = i, row = i / 2, column = i % 2;
                var ability = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258, 64, () => Notify(names[slot] + " · Use action slot " + (slot + 1)));
                ability.name = "Spellbook " + names[i];
                DockArt(ability.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), -99, 0, 40, 40);
                Text(ability.transform, names[i], 24, 10, 170, 27, 15, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(ability.transform, "Action slot " + (i + 1), 24, -14, 170, 22, 12, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
                spellRows.Add(ability.gameObject);
            }
            Text(journalWindow, "", 305, 55, 535, 25, 14);
            journalWindow.gameObject.SetActive(false);
            dockTip = AuxiliaryWindow("Dock tooltip", -184, 189, 342, 84, new Vector2(1, 0));
            // Taken back out of blocks, where AuxiliaryWindow put it, so the hover tooltip is not
            // counted by PointerBlocked.
            blocks.Remove(dockTip); dockTipText = Text(dockTip, "", 171, 42, 312, 66, 14); dockTipText.textWrappingMode = TextWrappingModes.Normal;
            dockTip.gameObject.SetActive(false);
        }
        /// <summary>
        /// The new state is read before CloseAuxiliary hides the backpack; reading it afterwards
        /// would always reopen the window. Both opening and closing also hide the menu window and
        /// atlas and clear the selected-item text.
        /// </summary>
        public void ToggleBackpack()
        {
            bool open = !bagWindow.gameObject.activeSelf;
            CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false); bagSelection = "";
            bagWindow.gameObject.SetActive(open);
        }
        /// <summary>
        /// Requesting the section that is already open closes it, so sameOpenSection must be read
        /// before CloseAuxiliary resets journalSection to -1. Otherwise the window shows the spell
        /// rows for section 0 or a text body for any other section. Section 1 is the quest log;
        /// every other value gets the social title and text.
        /// </summary>
        public void OpenJournal(int section)
        {
            var sameOpenSection = journalWindow.gameObject.activeSelf && journalSection == section;
            CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            if (sameOpenSection) return;
            journalSection = section; journalWindow.gameObject.SetActive(true);
            foreach (var row in spellRows) row.SetActive(section == 0);
            journalTitle.text = section == 0 ? "SPELLBOOK" : section == 1 ? "QUEST LOG" : "SOCIAL";
            journalBody.gameObject.SetActive(section != 0);
            journalBody.text = section == 1 ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available." : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }
        /// <summary>
        /// A null array, a slot past its end or a null entry gives the empty-slot text. Otherwise
        /// the text is the catalogue name followed by × and the count.
        /// </summary>
        void SelectBagItem(int slot)
        {
            var items = NetworkWorld.InventoryItems;
            bagSelection = items != null && slot < items.Length && items[slot] != null ? ItemCatalog.Name(items[slot].id) + " ×" + items[slot].count : "Empty inventory slot";
        }
        /// <summary>
        /// Runs every frame. For each of the first 40 slots it shows an emblem tinted by item id,
        /// writes a count only above 1, and counts filled slots for the badge and footer. Gold
        /// appears in the footer only while NetworkWorld is active. The dock tooltip follows the
        /// first hovered hint but stays hidden while the atlas, menu window, backpack or journal is
        /// open.
        /// </summary>
        void UpdateDock()
        {
            var items = NetworkWorld.InventoryItems; int used = 0;
            for (int i = 0; i < 40; i++)
            {
                bool present = items != null && i < items.Length && items[i] != null;
                bagItems[i].gameObject.SetActive(present);
                bagQuantities[i].text = present && items[i].count > 1 ? items[i].count.ToString() : "";
                if (present) { used++; bagItems[i].color = ItemCatalog.Tint(items[i].id); }
            }
            bagCount.text = used + " / 40";
            bagFooter.text = NetworkWorld.Active ? "Gold " + NetworkWorld.Gold + "   ·   " + used + " / 40 spaces" : "Offline inventory · " + used + " / 40 spaces";
            bagDetail.text = bagSelection.Length > 0 ? bagSelection : (used == 0 ? "Your backpack is empty." : "Select an item to inspect it.");
            bool hover = false;
            foreach (var hint in dockHints)
                if (RectTransformUtility.RectangleContainsScreenPoint(hint.area, Input.mousePosition)) { hover = true; dockTipText.text = hint.text; break; }
            dockTip.gameObject.SetActive(hover && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf && !AuxiliaryOpen);
        }
        /// <summary>
        /// Builds the travel panel at the lower left, the centred boarding and mount progress bar,
        /// and the hidden cargo window. The buttons call controls.vehicles when clicked, so they
        /// rely on Initialize having assigned controls.
        /// </summary>
        void BuildTravel()
        {
            travelPanel = Rect(root, "Travel controls", 173, 249, 310, 112, new Vector2(0, 0));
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
            MetalFrame(travelCast, 373, 55); Fill(travelCast, "Cast backing", 182, 23, 365, 47, Iron);
            travelCastFill = Fill(travelCast, "Boarding progress", 2, 4, 357, 8, Gold);
            // With a left pivot, the width set in UpdateTravel grows the bar from its left end
            // instead of from its centre.
            travelCastFill.rectTransform.pivot = new Vector2(0, .5f);
            travelCastLabel = Text(travelCast, "", 182, 29, 345, 31, 17, TextAlignmentOptions.Center, Gold);
            travelCast.gameObject.SetActive(false);

            cargoWindow = AuxiliaryWindow("Skiff cargo", 0, 45, 470, 330, Vector2.one * .5f);
            Text(cargoWindow, "SKIFF CARGO", 200, 292, 340, 38, 22, TextAlignmentOptions.Center, Gold);
            Button(cargoWindow, "Close", 408, 292, 78, 29, () => cargoWindow.gameObject.SetActive(false));
            cargoText = Text(cargoWindow, "", 235, 160, 416, 212, 16, TextAlignmentOptions.TopLeft); cargoText.textWrappingMode = TextWrappingModes.Normal;
            cargoWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Needs a boat, and either reach to it or rowing it; otherwise it only posts a notice. The
        /// text is rebuilt on every call, closing included, with one 'item × count' line per hold
        /// entry, followed by the fixed offline note.
        /// </summary>
        void ToggleCargo()
        {
            var boat = controls.vehicles.boat;
            if (!boat || !(controls.vehicles.WithinReach() || controls.vehicles.mode == TravelVehicles.Mode.Rowing))
            { Notify("Move near your boat to inspect cargo."); return; }
            cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
            cargoText.text = (boat.Contents.Count == 0 ? "Your skiff's hold is empty."
                : string.Join("\n", System.Linq.Enumerable.Select(boat.Contents, c => c.item + " × " + c.count)))
                + "\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
        }
        /// <summary>
        /// Leave and crew buttons are usable only while rowing. The bar is 357 px times
        /// castProgress wide. Remaining time is (1 - progress) times the boarding or mount cast
        /// length, chosen by mode: at progress 0.25 with 4 s boarding the label reads 3.0 s. The
        /// readout line picks rowing, mounted or dazed, or the boarding hint.
        /// </summary>
        void UpdateTravel()
        {
            var vehicles = controls.vehicles; if (!vehicles || travelPanel == null) return;
            bool rowing = vehicles.mode == TravelVehicles.Mode.Rowing;
            leaveBoat.interactable = crewPreview.interactable = rowing;
            travelCast.gameObject.SetActive(vehicles.Casting);
            travelCastFill.rectTransform.sizeDelta = new Vector2(357 * vehicles.castProgress, 8);
            travelCastLabel.text = vehicles.CastLabel + " · " + ((1 - vehicles.castProgress) * (vehicles.mode == TravelVehicles.Mode.Boarding ? vehicles.boardingSeconds : vehicles.mountCastSeconds)).ToString("F1") + " s";
            travelReadout.text = rowing ? (vehicles.CompanionTest ? "Two rowers · local crew preview · 3.5× swim" : "Solo rower · 2.5× swimming speed")
                : vehicles.mode == TravelVehicles.Mode.Mounted ? (vehicles.DazedFor > 0 ? "Dazed · " + vehicles.DazedFor.ToString("F1") + " s" : "Mounted · Z to dismount")
                : "Right-click a nearby skiff to board";
        }
        /// <summary>
        /// The HUD most recently initialised, used by the static helpers; OnDestroy clears it only
        /// if it still points at that instance.
        /// </summary>
        static TravelHud current;
        /// <summary>
        /// True while the chat field has keyboard focus; Update skips every hotkey then.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;
        /// <summary>
        /// Reports whether the mouse is over any rectangle in blocks that is active in the
        /// hierarchy. It returns false when there is no HUD or its canvas is disabled, and a closed
        /// panel stops counting because its GameObject is inactive.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled) return false;
            return System.Linq.Enumerable.Any(current.blocks, r => r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Base factory for every element: both anchors sit at one point, bottom-left unless given,
        /// with a centred pivot. So x and y place the element's centre relative to that anchor, and
        /// w and h give its size.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false);
            Vector2 a = anchor ?? Vector2.zero; r.anchorMin = r.anchorMax = a; r.pivot = Vector2.one * .5f;
            r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h); return r;
        }
        /// <summary>
        /// Solid-colour image that ignores raycasts; Button turns raycasts back on for its own
        /// image.
        /// </summary>
        Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null) { var i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>(); i.color = c; i.raycastTarget = false; return i; }
        /// <summary>
        /// Labels are never shorter than 1.6 times the font size, so a 25 pt title asked for 38 px
        /// gets 40 px. A size of 18 or more, or the heading flag, switches to the title font with
        /// wider spacing. Text does not wrap and ends in an ellipsis unless a caller later changes
        /// the wrapping mode.
        /// </summary>
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16, TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null, bool heading = false)
        {
            var t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = size >= 18 || heading ? titleFont : font;
            t.text = value; t.fontSize = size; t.alignment = align; t.color = color ?? TextColor; t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
            t.outlineWidth = .09f; t.outlineColor = new Color(0, 0, 0, .95f);
            if (size >= 18 || heading) t.characterSpacing = 1.2f;
            return t;
        }
        /// <summary>
        /// Makes a sprite from the whole texture, or from crop after scaling it by texture width /
        /// 2056 and height / 765; a 1028-px-wide texture halves crop's x and width. Without a
        /// texture the image turns transparent. Sprites go into owned for cleanup.
        /// </summary>
        Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            var i = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                var source = crop ?? new Rect(0, 0, tex.width, tex.height);
                if (crop.HasValue)
                {
                    float sx = tex.width / 2056f, sy = tex.height / 765f;
                    source = new Rect(source.x * sx, source.y * sy, source.width * sx, source.height * sy);
                }
                var sprite = Sprite.Create(tex, source, Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect);
                owned.Add(sprite);
                i.sprite = sprite;
            }
            else i.color = Color.clear;
            return i;
        }
        /// <summary>
        /// Builds an Iron image with a Button that lightens on hover, tints on press and calls
        /// action on click. Named buttons at least 70 px wide get a metal frame; others get a 1 px
        /// silver top edge. Names of up to ten characters are upper-cased at 13 pt in the title
        /// font, longer ones stay at 15 pt in the body font. Every button joins blocks.
        /// </summary>
        Button Button(Transform p, string name, float x, float y, float w, float h, System.Action action)
        {
            var image = Fill(p, name, x, y, w, h, Iron); image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            var colors = button.colors; colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f); colors.pressedColor = new Color(.7f, .8f, .9f); button.colors = colors;
            button.onClick.AddListener(() => action());
            if (w >= 70 && name.Length > 0) MetalFrame(image.transform, w + 8, h + 8);
            else Fill(image.transform, "top edge", 0, h * .5f - 1, w, 1, Silver, Vector2.one * .5f);
            Text(image.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h, name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one * .5f, name.Length <= 10);
            blocks.Add(image.rectTransform); return button;
        }
        Material Mat(Shader shader) { var m = new Material(shader); owned.Add(m); return m; }
        /// <summary>
        /// Square RawImage that uses the shared disc material, so disc must be created before
        /// Portrait and Map call this.
        /// </summary>
        RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        {
            var i = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>();
            i.texture = tex; i.material = disc; i.raycastTarget = false; return i;
        }
        /// <summary>
        /// Loads a texture from the WikiSource resource folder by name; Resources.Load gives null
        /// when no asset of that name exists, which the icon code checks.
        /// </summary>
        Texture2D Wiki(string name) => Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);
        /// <summary>
        /// Gold heading arrow with a dark outline; LateUpdate rotates it by the negative hero yaw
        /// so it points the way the hero faces on the north-up map.
        /// </summary>
        RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            var r = Rect(parent, "Player heading", x, y, size, size);
            var shape = r.gameObject.AddComponent<TravelMapPointer>(); shape.color = new Color(1, .86f, .28f); shape.raycastTarget = false;
            var outline = r.gameObject.AddComponent<Outline>(); outline.effectColor = new Color(0, 0, 0, .9f); outline.effectDistance = new Vector2(1.2f, -1.2f);
            return r;
        }
        /// <summary>
        /// Update calls this every frame once ready, so the canvas is switched back on if it was
        /// disabled.
        /// </summary>
        public void Show() { if (canvas) canvas.enabled = true; }
        /// <summary>
        /// Must run once before the HUD does anything. Order matters: fonts and frame sprites come
        /// first because Text, MetalFrame and BuildBreath read them. The disc material must exist
        /// before the Round images in Portrait and Map. The survival component is set up before any
        /// update reads it. An EventSystem is created only if none exists, so buttons and the chat
        /// field get input.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c; current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium")); owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular")); owned.Add(titleFont);
            var wikiFrames = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // Two nine-slice sprites cut from one frame sheet; each Vector4 gives the left,
            // bottom, right and top borders that sliced images keep unstretched.
            panelFrame = Sprite.Create(wikiFrames, new Rect(634, 789, 612, 248), Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect, new Vector4(70, 55, 70, 55));
            slimFrame = Sprite.Create(wikiFrames, new Rect(631, 260, 623, 116), Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect, new Vector4(80, 32, 80, 32));
            owned.Add(panelFrame); owned.Add(slimFrame);
            var go = new GameObject("RUNEWARD HUD v06", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = go.GetComponent<Canvas>(); root = (RectTransform)go.transform; canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 55;
            // Scales the layout from a 1600×900 reference, weighing width and height equally, so
            // every pixel coordinate in the builders is in that reference space.
            var scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
            if (!Object.FindAnyObjectByType<EventSystem>()) new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette", .15f);
            survival = GetComponent<TravelSurvivalReadout>(); if (!survival) survival = gameObject.AddComponent<TravelSurvivalReadout>();
            // Calls SetPreview(false) only when mock data is flagged and no data has arrived yet.
            if (survival.MockData && !survival.HasData) survival.SetPreview(false);
            Bottom(); Portrait(); Map(); Panels(); Menus();
            BuildTooltip();
            BuildBreath();
            cozyTime = Object.FindAnyObjectByType<DistantLands.Cozy.CozyTimeModule>();
            cozyWeather = Object.FindAnyObjectByType<DistantLands.Cozy.CozyWeatherModule>();
        }
        /// <summary>
        /// Builds the bottom-centre action bar: health and mana orbs with their own orb materials,
        /// then ten slot buttons 52.25 px apart that call Cast. The bar art, hotkey numbers, orb
        /// readouts and the notice line follow. Each slot gets a cooldown shade and label at the
        /// same index, and the tenth slot is labelled 0.
        /// </summary>
        void Bottom()
        {
            var dock = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(.5f, 0)); dock.pivot = new Vector2(.5f, 0); blocks.Add(dock);
            healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color", new Color(.46f, .018f, .018f));
            manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color", new Color(.014f, .12f, .5f));
            Fill(dock, "Health", 96, 104, 125, 125, Color.white).material = healthMat;
            Fill(dock, "Mana", 784, 104, 125, 125, Color.white).material = manaMat;
            for (int i = 0; i < 10; i++)
            {
                int n = i;
                float x = 205 + i * 52.25f;
                var slot = Button(dock, "", x, 72, 43, 43, () => Cast(n));
                if (i < 8)
                {
                    var icon = Resources.Load<Texture2D>("Icons/spell_" + kinds[i]);
                    // Centres the icon. anchorMin is set here, and anchorMax on the slot's last
                    // child, which is this same icon because Art has just appended it.
                    Art(slot.transform, icon, 0, 0, 40, 40).rectTransform.anchorMin = Vector2.one * .5f;
                    slot.transform.GetChild(slot.transform.childCount - 1).GetComponent<RectTransform>().anchorMax = Vector2.one * .5f;
                }
                var shade = Fill(slot.transform, "Cooldown", 0, 0, 41, 41, new Color(0, 0, 0, 0), Vector2.one * .5f); shades.Add(shade);
                cooldowns.Add(Text(slot.transform, "", 0, 0, 42, 42, 19, TextAlignmentOptions.Center, anchor: Vector2.one * .5f));
            }
            // Drawn after the slot buttons so the frame art lies over their edges. Fill makes it
            // ignore raycasts, so the buttons underneath stay clickable.
            Art(dock, barArt, 440, 105, 880, 210, new Rect(0, 160, 2056, 490));
            for (int i = 0; i < 10; i++) Text(dock, i == 9 ? "0" : (i + 1).ToString(), 205 + i * 52.25f, 42, 40, 18, 12, TextAlignmentOptions.Center);
            hp = Text(dock, "100 / 100", 96, 104, 119, 26, 15, TextAlignmentOptions.Center);
            mp = Text(dock, "100 / 100", 784, 104, 119, 26, 15, TextAlignmentOptions.Center);
            Text(dock, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(.5f, 0));
        }
        /// <summary>
        /// Hidden breath meter near the top centre: a 300 px fill with a thin sheen child, inside
        /// the slim sliced frame with its centre left empty.
        /// </summary>
        void BuildBreath()
        {
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(.5f,1));
            var backing = Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(.02f, .055f, .06f, .94f));
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18, new Color(.10f,.38f,.45f)); breathFill.rectTransform.pivot = new Vector2(0,.5f);
            Fill(breathFill.transform, "Air sheen", 0,6,300,2,new Color(.49f,.8f,.82f,.46f), new Vector2(0,.5f)).rectTransform.pivot = new Vector2(0,.5f);
            var trim = Fill(breathPanel, "Engraved breath frame", 180, 22, 360, 44, Color.white);
            trim.sprite = slimFrame; trim.type = Image.Type.Sliced; trim.pixelsPerUnitMultiplier = 2; trim.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18, TextAlignmentOptions.Center, Gold); breathLabel.characterSpacing = 1.3f;
            breathPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Visible while alive and either submerged or more than 0.05 below capacity. Both fill and
        /// sheen are 300 px times Fraction, and the fill turns red under 0.2. The label shows
        /// drowning first, then a rounded-up seconds countdown while submerged, then recovery. The
        /// sheen is found as the fill's first child.
        /// </summary>
        void UpdateBreath()
        {
            var breath = controls.breath;
            bool visible = !controls.dead && (controls.submerged || breath.remaining < breath.capacity - .05f); breathPanel.gameObject.SetActive(visible); if (!visible) return;
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * breath.Fraction); breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * breath.Fraction);
            breathFill.color = breath.Fraction < .2f ? new Color(.72f,.22f,.08f) : new Color(.18f,.56f,.64f);
            breathLabel.text = breath.IsDrowning ? "DROWNING" : controls.submerged ? "BREATH · " + Mathf.CeilToInt(breath.remaining) + "s" : "CATCHING BREATH";
        }
        /// <summary>
        /// Adds the sliced panel frame centred on its parent with fillCenter off, so only the
        /// border draws; callers pass a size a few pixels larger than the area it surrounds.
        /// </summary>
        void MetalFrame(Transform p, float width, float height)
        {
            var frame = Fill(p, "Carved iron frame", 0, 0, width, height, new Color(.9f, .93f, .95f), Vector2.one * .5f);
            frame.sprite = panelFrame; frame.type = Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 4; frame.fillCenter = false;
        }
        /// <summary>
        /// Builds the top-left card: a round live portrait, ring art, name, cold and hunger bars,
        /// the protection shield and the status line. The portrait camera renders only layer 29
        /// into a 256 px texture and clips between 0.025 and 1.7 units, so it draws only what is
        /// close to it. LateUpdate places the camera each frame.
        /// </summary>
        void Portrait()
        {
            var card = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0, 1)); card.pivot = new Vector2(0, 1); blocks.Add(card);
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 }; owned.Add(portraitTexture);
            var portrait = Round(card, "Live Viking portrait", portraitTexture, 55, -55, 82);
            portrait.rectTransform.anchorMin = portrait.rectTransform.anchorMax = new Vector2(0, 1);
            var ring = Art(card, ringArt, 55, -55, 109, 109);
            ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0, 1);
            Text(card, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0, 1));
            SurvivalBar(card, "Cold", coldArt, -52, new Color(.20f, .52f, .69f), out coldArea, out coldFill, out coldLabel);
            SurvivalBar(card, "Hunger", foodArt, -84, new Color(.63f, .32f, .11f), out foodArea, out foodFill, out foodLabel);
            protectionArea = Rect(card, "Cold protection", 393, -52, 67, 30, new Vector2(0, 1)); blocks.Add(protectionArea);
            Fill(protectionArea, "Protection inset", 67 * .5f, 15, 67, 30, Iron);
            var shieldShape = Rect(protectionArea, "Protection shield", 13, 15, 21, 24).gameObject.AddComponent<TravelShield>(); shieldShape.color = Silver; shieldShape.raycastTarget = false;
            protectionLabel = Text(protectionArea, "—", 43, 15, 34, 26, 13);
            status = Text(card, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver, new Vector2(0,1));
            Text(card, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0, 1));
            portraitCamera = new GameObject("New Viking portrait camera").AddComponent<Camera>();
            portraitCamera.targetTexture = portraitTexture; portraitCamera.clearFlags = CameraClearFlags.SolidColor;
            portraitCamera.backgroundColor = new Color(.075f, .09f, .105f); portraitCamera.fieldOfView = 26; portraitCamera.nearClipPlane = .025f; portraitCamera.farClipPlane = 1.7f;
            portraitCamera.cullingMask = 1<<29; portraitCamera.allowHDR = false;
        }
        /// <summary>
        /// Builds one bar and returns its hover area, its fill and its label. The fill is 201 px at
        /// full and anchored at its left end. The glyph takes its food form only when the label is
        /// exactly "Hunger".
        /// </summary>
        void SurvivalBar(RectTransform parent, string label, Texture2D art, float y, Color color, out RectTransform area, out Image fill, out TMP_Text text)
        {
            area = Rect(parent, label + " indicator", 233, y, 236, 27, new Vector2(0, 1)); blocks.Add(area);
            Fill(area, "Metal rim", 118, 13.5f, 236, 27, new Color(.31f,.34f,.36f)); Fill(area, "Inset", 118, 13.5f, 232, 23, Iron);
            fill = Fill(area, label + " fill", 29, 13.5f, 201, 17, color); fill.rectTransform.pivot = new Vector2(0, .5f);
            var glyph = Rect(area, label + " symbol", 15, 13.5f, 20, 20).gameObject.AddComponent<TravelSurvivalGlyph>(); glyph.food = label == "Hunger"; glyph.color = label == "Hunger" ? Gold : new Color(.56f,.81f,.96f); glyph.raycastTarget = false;
            Fill(area, "Inner highlight", 130, 23, 205, 1, new Color(.72f,.76f,.78f,.55f)); Fill(area, "Lower bevel", 130, 3, 205, 1, new Color(0,0,0,.85f));
            text = Text(area, label + " —", 134, 13.5f, 193, 25, 13, TextAlignmentOptions.Left);
        }
        void BuildTooltip()
        {
            tooltip = Rect(root, "Survival tooltip", 132, -183, 358, 154, new Vector2(0,1)); tooltip.pivot = new Vector2(0,1);
            Fill(tooltip, "Tooltip metal", 179, 77, 358, 154, Silver); Fill(tooltip, "Tooltip inset", 179, 77, 354, 150, Iron);
            tooltipText = Text(tooltip, "", 179, 77, 328, 126, 14, TextAlignmentOptions.TopLeft); tooltipText.textWrappingMode = TextWrappingModes.Normal; tooltip.gameObject.SetActive(false);
        }
        /// <summary>
        /// Without live data both fills are empty and the labels show dashes. With data the fills
        /// use clamped values but the cold label prints the raw percentage, so an exposure of 1.2
        /// shows a full bar and reads 120%. The tooltip shows on hover of any of the three areas
        /// unless the atlas or menu window is open. Its text prefers the shield, then cold, then
        /// hunger.
        /// </summary>
        void UpdateSurvival()
        {
            bool Hovered(RectTransform area) => RectTransformUtility.RectangleContainsScreenPoint(area, Input.mousePosition);
            bool live = survival && survival.HasData;
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (live ? Mathf.Clamp01(survival.ColdExposure) : 0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (live ? Mathf.Clamp01(survival.FoodRemaining) : 0));
            coldLabel.text = live ? "Cold · " + (survival.ColdExposure * 100).ToString("0") + "%" : "Cold —";
            foodLabel.text = live ? "Hunger · " + survival.HungerStage : "Hunger —";
            protectionLabel.text = live ? survival.ProtectionPoints.ToString("0") : "—";
            coldLabel.color = live && survival.ColdDanger ? new Color(1, .56f, .32f) : TextColor;
            foodLabel.color = live && survival.HungerDanger ? new Color(1, .56f, .32f) : TextColor;
            bool cold = Hovered(coldArea), food = Hovered(foodArea), shield = Hovered(protectionArea);
            bool show = (cold || food || shield) && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(show);
            if (show) tooltipText.text = !live ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs."
                : shield ? "Cold protection\n" + survival.ProtectionPoints.ToString("0") + " points from equipment and buffs.\n" + survival.Factors
                : cold ? "Cold exposure · " + survival.ColdStage + "\n" + survival.TemperatureTrend + "\n" + survival.Factors
                : "Hunger · " + survival.HungerStage + "\nFood remaining: " + (survival.FoodRemaining * 100).ToString("0") + "%\n" + survival.Factors;
        }
        /// <summary>
        /// Builds the top-right minimap: a round image fed by an orthographic camera that sees only
        /// layer 29, plus the ring, heading arrow, time and weather icons and the location title.
        /// The zoom buttons move orthographicSize by 20 within 25 to 180. Minus raises it to show
        /// more ground, so from 170 it stops at 180.
        /// </summary>
        void Map()
        {
            var map = Rect(root, "Runic minimap", -152, -194, 280, 288, new Vector2(1, 1)); blocks.Add(map);
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 }; owned.Add(mapTexture);
            Round(map, "Map", mapTexture, 140, 146, 207);
            Art(map, ringArt, 140, 146, 270, 270);
            mapArrow = Pointer(map, 140, 146, 22);
            Image timeArt = Art(map, Wiki("day"), 251, 40, 26, 26); timeIcon = timeArt;
            Image weatherArt = Art(map, Wiki("fog"), 29, 40, 26, 26); weatherIcon = weatherArt;
            clock = Text(map, "", 229, 13, 110, 22, 12);
            weather = Text(map, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            // Named so LateUpdate can find it by the path Runic minimap/Location title; renaming
            // either object loses the per-frame area name.
            Text(map, "Whalebone Shore", 140, 316, 280, 30, 18, TextAlignmentOptions.Center, Gold).name = "Location title";
            Button(map, "−", 244, 90, 23, 23, () => { mapCamera.orthographicSize = Mathf.Min(180, mapCamera.orthographicSize + 20); });
            Button(map, "+", 244, 118, 23, 23, () => { mapCamera.orthographicSize = Mathf.Max(25, mapCamera.orthographicSize - 20); });
            mapCamera = new GameObject("Norse HUD map camera").AddComponent<Camera>(); mapCamera.orthographic = true; mapCamera.orthographicSize = 70; mapCamera.targetTexture = mapTexture;
            mapCamera.nearClipPlane = .1f; mapCamera.farClipPlane = 210; mapCamera.cullingMask = 1 << 29; mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.10f,.15f,.17f); mapCamera.allowHDR = false;
        }
        /// <summary>
        /// Builds the quest tracker and the chat box. The input field uses its text label as its
        /// viewport, and submitting calls SendChat.
        /// </summary>
        void Panels()
        {
            var quest = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1, 1)); blocks.Add(quest); Fill(quest, "Quest shade", 141, 52, 282, 104, new Color(.025f,.03f,.035f,.63f));
            Text(quest, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(quest, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            var chatRect = Rect(root, "Local chat", 18, 20, 310, 165); chatRect.pivot = Vector2.zero; blocks.Add(chatRect);
            Fill(chatRect, "Chat shade", 155, 82, 310, 165, new Color(.018f,.025f,.03f,.64f));
            Text(chatRect, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(chatRect, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft); chat.textWrappingMode = TextWrappingModes.Normal;
            var inputImage = Fill(chatRect, "Chat input", 155, 20, 286, 30, new Color(.025f, .035f, .045f, .9f)); inputImage.raycastTarget = true;
            input = inputImage.gameObject.AddComponent<TMP_InputField>();
            var inputText = Text(inputImage.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left, anchor: Vector2.one * .5f);
            input.textViewport = inputText.rectTransform; input.textComponent = inputText;
            var placeholder = Text(inputImage.transform, "Enter: local message", 0, 0, 266, 28, 14, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
            input.placeholder = placeholder;
            input.onSubmit.AddListener(SendChat);
        }
        /// <summary>
        /// Blank input only clears and unfocuses the field. Otherwise the line is appended with
        /// angle brackets replaced, so typed rich-text tags show as text. The log is then cut to
        /// its last four lines: with five lines, one is skipped. Recording the frame stops Update
        /// from refocusing chat on the same Return press.
        /// </summary>
        void SendChat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                log += "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                var lines = log.Split('\n'); log = string.Join("\n", System.Linq.Enumerable.Skip(lines, System.Math.Max(0, lines.Length - 4)));
                chat.text = log;
            }
            input.text = ""; input.DeactivateInputField(false); EventSystem.current.SetSelectedGameObject(null); chatSentFrame = Time.frameCount;
        }
        /// <summary>
        /// Builds the dock, then the shared menu window that Open fills for equipment or controls,
        /// then the atlas, auxiliary windows and travel panel. The equipment buttons flip a flag,
        /// reapply equipment and redraw the equipment text, and the walk button redraws the
        /// controls page.
        /// </summary>
        void Menus()
        {
            BuildDock();
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * .5f); blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(.025f,.035f,.043f,.98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft); windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            Button(window, "Region tour", 130, 90, 200, 33, () => RegionTour.Toggle());
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            // Toggles between the two states, depending on whether the hero is currently dead.
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
            BuildTravel();
        }
        /// <summary>
        /// Builds the hidden world atlas: the regional art at 650 px with the player arrow anchored
        /// at its lower-left corner, the information column and the skiff marker. BuildBoatMarker
        /// runs after regionMarker exists because it uses the arrow's sibling index.
        /// </summary>
        void BuildAtlas()
        {
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * .5f); blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(.026f,.030f,.035f,.98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            regionMarker = Pointer(regionImage, 0, 0, 22);

            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            var regionInfo = Text(worldMap, "Full region blockout\n\n64 planning tiles\nOriginal Saltrock geography\n\nLandmark placement: review\nLocal movement: live", 850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft);
            regionInfo.textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft);
            regionPosition.textWrappingMode = TextWrappingModes.Normal;
            // Only enlarges the arrow to 1.5 times its size; nothing here sets it back.
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () => { regionMarker.localScale = Vector3.one * 1.50f; Notify("Your gold arrow marks the current position"); });
            Text(worldMap, "M or Escape to close", 850, 79, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            BuildBoatMarker();
            worldMap.gameObject.SetActive(false);
        }
        /// <summary>
        /// Adds a dimmed RawImage the full height of the atlas at the given sibling position. Its
        /// UV rect starts at 0.15234375 and is 0.84765625 tall, so it reaches the top of the
        /// texture; for atlasRight only the left 0.625 of the width is used.
        /// </summary>
        void AtlasFrame(Texture2D texture, float x, float width, int sibling)
        {
            if (!texture) return;
            var rect = Rect(worldMap, "Classic atlas frame", x + width * .5f, 395, width, 790);
            var raw = rect.gameObject.AddComponent<RawImage>(); raw.texture = texture;
            raw.uvRect = new Rect(0, .15234375f, texture == atlasRight ? .625f : 1, .84765625f);
            raw.color = new Color(.42f, .47f, .51f, 1); raw.raycastTarget = false; rect.SetSiblingIndex(sibling);
        }
        /// <summary>
        /// Normalises world X and Z against the world bounds, clamped to 0..1, then interpolates
        /// between the regional corners. With the defaults, world (0, any, 250) normalises to (0.5,
        /// 1) and maps to (0.275, 0.30). On the 650 px image that is (178.75, 195) from its
        /// lower-left corner, and the readout shows 27.5 / 70.0.
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world)
        {
            Vector2 normalized = new Vector2(Mathf.InverseLerp(worldSouthWest.x, worldNorthEast.x, world.x), Mathf.InverseLerp(worldSouthWest.y, worldNorthEast.y, world.z));
            return new Vector2(Mathf.Lerp(regionalSouthWest.x, regionalNorthEast.x, normalized.x), Mathf.Lerp(regionalSouthWest.y, regionalNorthEast.y, normalized.y));
        }
        /// <summary>
        /// The backpack and journal always close first. Section 2 toggles the atlas and hides the
        /// menu window; any other section opens the menu window, showing equipment for 1 and the
        /// controls list for every other value. Closing the atlas this way keeps the minimap zoom,
        /// unlike Escape.
        /// </summary>
        public void Open(int section)
        {
            CloseAuxiliary();
            if (section == 2)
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
        /// Slots 8 and 9 hold no ability and only post a notice, and a dead hero cannot cast.
        /// Otherwise the matching Try method on the player decides, and the notice names the
        /// ability on success or gives a generic failure.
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
        /// Shows the message for three seconds; a newer call replaces the text and restarts the
        /// timer.
        /// </summary>
        public void Notify(string value) { notice.text = value; noticeUntil = Time.time + 3; }
        /// <summary>
        /// Waits until controls is set and Ready and the canvas exists. Hotkeys are read only while
        /// chat is not focused. Several keys pressed in one frame are handled in the order below,
        /// so a later panel call can close what an earlier one opened.
        /// </summary>
        void Update()
        {
            if (!controls || !controls.Ready || !canvas) return; Show();
            UpdateSurvival(); UpdateBreath();
            UpdateDock(); UpdateTravel();
            if (!Typing)
            {
                if (Input.GetKeyDown(KeyCode.Return) && Time.frameCount != chatSentFrame) input.ActivateInputField();
                // Panel hotkeys; skipped while the chat field owns keyboard input.
                if (Input.GetKeyDown(KeyCode.C)) Open(1);                 // Character / Viking
                if (Input.GetKeyDown(KeyCode.B)) ToggleBackpack();        // Bags
                if (Input.GetKeyDown(KeyCode.P)) OpenJournal(0);          // Spellbook
                if (Input.GetKeyDown(KeyCode.L)) OpenJournal(1);          // Quest log
                if (Input.GetKeyDown(KeyCode.O)) OpenJournal(2);          // Social
                if (Input.GetKeyDown(KeyCode.M)) Open(2);                 // World atlas/map
                // Escape closes one layer per press: backpack or journal first, then the atlas
                // with minimap zoom reset to 70, then the menu window; with nothing open it opens
                // the controls page.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (AuxiliaryOpen) CloseAuxiliary();
                    else if (worldMap.gameObject.activeSelf) { worldMap.gameObject.SetActive(false); mapCamera.orthographicSize = 70; }
                    else if (window.gameObject.activeSelf) window.gameObject.SetActive(false);
                    else Open(3);
                }
                // Keys 1 to 8 cast slots 0 to 7; the last two slots have no key here.
                for (int i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Cast(i);
            }
            var player = controls.world.player;
            // Mana fill and label treat 100 as the maximum, while health uses MaxHealth; a dead
            // hero shows an empty health orb.
            healthMat.SetFloat("_Fill", controls.dead ? 0 : player.Health / player.MaxHealth); manaMat.SetFloat("_Fill", player.Mana / 100);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(player.Health)) + " / " + Mathf.CeilToInt(player.MaxHealth);
            mp.text = Mathf.CeilToInt(player.Mana) + " / 100";
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state) + (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            // Cooldowns above 0.05 s show rounded up with a dark shade, so 2.3 s reads 3. The
            // order matches names and the Try calls in Cast.
            float[] cds = { player.Cooldown, player.NovaCooldown, player.ThunderCooldown, player.IceCooldown, player.InvisCooldown, player.LightCooldown, player.PortalCooldown, player.HealCooldown };
            for (int i = 0; i < 8; i++)
            {
                cooldowns[i].text = cds[i] > .05f ? Mathf.CeilToInt(cds[i]).ToString() : "";
                shades[i].color = new Color(0, 0, 0, cds[i] > .05f ? .65f : 0);
            }
            // Each frame, a RegionEnvironment with a cozy object replaces the time and weather
            // modules found at startup with the ones under it, inactive children included.
            var environment = FindAnyObjectByType<RegionEnvironment>();
            if (environment && environment.cozy) { cozyTime = environment.cozy.GetComponentInChildren<DistantLands.Cozy.CozyTimeModule>(true); cozyWeather = environment.cozy.GetComponentInChildren<DistantLands.Cozy.CozyWeatherModule>(true); }
            // The time icon shows night before hour 6 and from hour 18; a new sprite is made only
            // when the wanted texture differs from the current one.
            if (cozyTime) { var time = cozyTime.currentTime; clock.text = time.ToString() + (cozyTime.perennialProfile.pauseTime ? " · fixed" : ""); var timeArt = Wiki(time.hours < 6 || time.hours >= 18 ? "night" : "day"); if (timeArt && timeIcon.sprite?.texture != timeArt) SetIcon(timeIcon, timeArt); }
            else clock.text = "—";
            var live = cozyWeather ? cozyWeather.ecosystem.currentWeather : null;
            string profile = live ? live.name.ToLowerInvariant() : "";
            // Order of checks matters: blizzard is tested before snow and snow before storm, so a
            // profile named 'snowstorm' counts as snowfall. Anything unmatched is clear-sky. With
            // no weather at all the label shows a dash and the icon is left unchanged.
            string kind = profile.Contains("blizzard") ? "blizzard" : profile.Contains("snow") ? "snowfall" : profile.Contains("rain") ? "rainy" : (profile.Contains("gale") || profile.Contains("storm")) ? "gale" : (profile.Contains("cloud") || profile.Contains("fog")) ? "fog" : "clear-sky";
            weather.text = !live ? "—" : kind == "fog" ? "Cloudy" : kind == "clear-sky" ? "Clear" : kind == "snowfall" ? "Snow" : kind == "rainy" ? "Rain" : kind == "gale" ? "Gale" : "Blizzard";
            var weatherArt = Wiki(kind);
            if (live && weatherArt && weatherIcon.sprite?.texture != weatherArt) SetIcon(weatherIcon, weatherArt);
        }
        /// <summary>
        /// Makes a sprite from the whole texture and records it in owned; sprites it replaces stay
        /// in owned until OnDestroy.
        /// </summary>
        void SetIcon(Image i, Texture2D tex)
        {
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * .5f);
            owned.Add(sprite); i.sprite = sprite;
        }
        /// <summary>
        /// Keeps the minimap camera 120 units above the hero, looking straight down with north up.
        /// It rotates the minimap and atlas arrows by the negative hero yaw, moves the atlas marker
        /// and its readout, updates the skiff marker and sets the minimap title from
        /// RegionLayout.Area.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera) return;
            var h = controls.Hero;
            mapCamera.transform.SetPositionAndRotation(h.position + Vector3.up * 120, Quaternion.Euler(90, 0, 0));
            mapArrow.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
            if (regionMarker)
            {
                Vector2 normalized = RegionalPosition(h.position);
                regionMarker.anchoredPosition = Vector2.Scale(normalized, regionImage.sizeDelta);
                regionMarker.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
                regionPosition.text = "Your position\n" + (normalized.x * 100).ToString("F1") + " / " + ((1 - normalized.y) * 100).ToString("F1");
            }
            UpdateBoatMarker();
            var title = root.Find("Runic minimap/Location title");
            if (title) title.GetComponent<TMP_Text>().text = RegionLayout.Area(h.position.x, h.position.z);
            // The portrait shows the visible rider when vehicles has one, otherwise subject 2 or 1
            // depending on the third movement option. The camera sits 0.92 in front of that
            // subject and looks at its head bone raised 0.06, or at 1.65 above the hero when no
            // head bone matches.
            var actor = controls.vehicles && controls.vehicles.VisibleRider ? controls.vehicles.VisibleRider : controls.subjects[controls.third ? 2 : 1];
            var head = System.Linq.Enumerable.FirstOrDefault(actor.GetComponentsInChildren<Transform>(), t => t.name == "bone_Head" || t.name == "head");
            var eye = head ? head.position + Vector3.up * .06f : h.position + Vector3.up * 1.65f;
            portraitCamera.transform.position = eye + actor.transform.forward * .92f + Vector3.up * .025f;
            portraitCamera.transform.LookAt(eye);
        }
        /// <summary>
        /// Destroys the canvas, both cameras and every recorded runtime object. The static
        /// reference is cleared only if it still points here, so a newer HUD stays registered.
        /// </summary>
        void OnDestroy()
        {
            if (current == this) current = null;
            if (canvas) Destroy(canvas.gameObject);
            if (mapCamera) Destroy(mapCamera.gameObject);
            if (portraitCamera) Destroy(portraitCamera.gameObject);
            foreach (var item in owned) if (item) Destroy(item);
        }
    }
}
