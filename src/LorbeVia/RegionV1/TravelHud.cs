/*
 * Builds and drives a screen-space heads-up display entirely from code: an action bar with health
 * and mana orbs, a portrait with survival bars, a live minimap, chat, a shortcut dock with
 * backpack and journal windows, a world atlas and skiff travel controls. Initialize must run
 * first; it creates the canvas, fonts, frame sprites and shared materials that every builder
 * method depends on, then calls the builders in an order where later ones reuse earlier widgets.
 * Each frame Update refreshes bars, text, keyboard shortcuts and weather, and LateUpdate moves the
 * map and portrait cameras and the atlas markers after the hero has moved. Panels that should
 * swallow clicks are collected in a shared list that the static PointerBlocked query tests, and
 * every sprite, material, font and render texture created here is tracked so OnDestroy can release
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DistantLands.Cozy;

namespace MeldeMex.LorbeVia.RegionV1
{
    /// <summary>
    /// A value of 300 makes Unity run this component's Update and LateUpdate after scripts left at
    /// the default order of 0, so the values it reads for the current frame have already been
    /// written.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Widgets are created at runtime by the builder methods rather than assigned in the
        /// inspector, so every private reference stays null until Initialize has run.
        /// </summary>
        private RectTransform boatMarker; private TMP_Text boatPosition; private RectTransform dock, bagWindow, journalWindow, dockTip; private TMP_Text dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody;
        private RectTransform travelPanel, travelCast, cargoWindow; private Image travelCastFill; private TMP_Text travelCastLabel; private TMP_Text travelReadout, cargoText;
        private Button leaveBoat, crewPreview;
        /// <summary>
        /// Artwork slots set from outside; Art and Round treat a missing texture as a transparent
        /// image, so a null here leaves an empty area instead of throwing.
        /// </summary>
        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
        public TravelSurvivalReadout survival;
        private Image coldFill, foodFill; private TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText; private RectTransform coldArea, foodArea, protectionArea, tooltip;
        /// <summary>
        /// The static instance is set by Initialize and cleared only by the same instance in
        /// OnDestroy; the static Typing and PointerBlocked queries read it, so with several HUDs
        /// they answer for the one initialized last.
        /// </summary>
        public TravelControls controls; public Canvas canvas; public RectTransform root; private static TravelHud current;
        private TMP_FontAsset font, titleFont; private Sprite panelFrame, slimFrame;
        private TMP_Text hp, mp, clock, weather, notice, chat, status, windowTitle, windowText;
        private RectTransform window, worldMap, regionMarker, regionImage; private TMP_Text regionPosition; private TMP_InputField input;
        private Camera mapCamera, portraitCamera; private RenderTexture mapTexture, portraitTexture; private Material healthMat, manaMat, disc;
        private Image timeIcon, weatherIcon; private RectTransform mapArrow;
        /// <summary>
        /// chatSentFrame starts at -1 so it can never equal a real frame count until a message has
        /// been sent.
        /// </summary>
        private CozyTimeModule cozyTime; private CozyWeatherModule cozyWeather; private float noticeUntil; private int chatSentFrame = -1;
        /// <summary>
        /// Each entry pairs a dock control with the tooltip shown while the mouse is over it;
        /// UpdateDock checks them in insertion order and uses the first hit.
        /// </summary>
        private readonly List<(RectTransform rect, string text)> dockHints = new List<(RectTransform, string)>();
        /// <summary>
        /// bagItems and bagQuantities are filled together, one entry per backpack cell, so index i
        /// in both always refers to inventory slot i.
        /// </summary>
        private readonly List<Image> bagItems = new List<Image>();
        private readonly List<TMP_Text> bagQuantities = new List<TMP_Text>();
        private readonly List<GameObject> spellRows = new List<GameObject>();
        /// <summary>
        /// A journalSection of -1 means no journal page is open; an empty bagSelection makes the
        /// backpack fall back to a generic hint.
        /// </summary>
        private int journalSection = -1; private string bagSelection = "";
        /// <summary>
        /// The regional corners are fractions of the atlas image, while the world corners on the
        /// next line are world X and Z coordinates; RegionalPosition maps one rectangle onto the
        /// other.
        /// </summary>
        public Vector2 regionalSouthWest = new Vector2(.130f, .085f), regionalNorthEast = new Vector2(.420f, .300f);
        public Vector2 worldSouthWest = new Vector2(-250f, -250f), worldNorthEast = new Vector2(250f, 250f);
        /// <summary>
        /// Any active rectangle in blocks that lies under the mouse makes PointerBlocked report
        /// true; Button, AuxiliaryWindow and the panel builders add to it.
        /// </summary>
        private readonly List<RectTransform> blocks = new List<RectTransform>();
        /// <summary>
        /// Runtime-created assets that Unity does not free with the GameObjects; OnDestroy destroys
        /// each entry.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// Both lists gain one entry per action-bar button, ten in all, while Update writes to the
        /// first eight only.
        /// </summary>
        private readonly List<TMP_Text> cooldowns = new List<TMP_Text>();
        private readonly List<Image> shades = new List<Image>();
        /// <summary>
        /// The chat history is one rich-text string that starts with two lines; SendChat trims it
        /// to the last four lines.
        /// </summary>
        private string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        private static readonly Color Iron = new Color(.06f, .07f, .08f, .96f), Silver = new Color(.6f, .62f, .63f), TextColor = new Color(.88f, .88f, .84f), Gold = new Color(.85f, .71f, .43f);
        public bool BoatMarkerVisible => boatMarker && boatMarker.gameObject.activeSelf;
        public Vector2 BoatMarkerPosition => boatMarker ? boatMarker.anchoredPosition : Vector2.zero;
        /// <summary>
        /// Uses the same projection and scaling as UpdateBoatMarker, so it can be compared with
        /// BoatMarkerPosition to check the drawn marker.
        /// </summary>
        public Vector2 BoatMarkerExpected => controls.vehicles.boat ? Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position), regionImage.sizeDelta) : Vector2.zero;

        /// <summary>
        /// Must run after the region image and the player arrow exist, because it parents the skiff
        /// marker to the image and borrows the arrow's sibling slot.
        /// </summary>
        private void BuildBoatMarker()
        {
            boatMarker = Rect(regionImage, "Your saved skiff", 0f, 0f, 24f, 24f);
            var marker = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
            marker.color = new Color(0.38f, 0.93f, 1f); marker.raycastTarget = false;
            var outline = boatMarker.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.02f, 0.08f, 0.1f, 1f); outline.effectDistance = new Vector2(2f, -2f);
            // Taking the arrow's sibling index pushes the arrow one place later, so the player
            // arrow is drawn over the skiff marker when they overlap.
            boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
            boatMarker.gameObject.SetActive(false);
            boatPosition = Text(worldMap, "No skiff summoned", 850f, 160f, 270f, 98f, 16f, TextAlignmentOptions.TopLeft);
            boatPosition.textWrappingMode = TextWrappingModes.Normal;
        }
        /// <summary>
        /// Called from LateUpdate so the marker follows the skiff after it has moved this frame.
        /// </summary>
        private void UpdateBoatMarker()
        {
            if (!boatMarker) return;
            var boat = controls.vehicles ? controls.vehicles.boat : null;
            // A skiff that exists but is inactive counts as not summoned and hides both the marker
            // and its details.
            bool saved = boat && boat.gameObject.activeInHierarchy;
            boatMarker.gameObject.SetActive(saved);
            if (!saved) { boatPosition.text = "No skiff summoned"; return; }
            Vector2 normalized = RegionalPosition(boat.transform.position);
            // The marker is anchored at the image's lower-left corner, so scaling the normalized
            // point by the image size gives its pixel position; a point of (0.42, 0.085) on a 650
            // by 650 image lands at (273, 55.25).
            boatMarker.anchoredPosition = Vector2.Scale(normalized, regionImage.sizeDelta);
            // The second coordinate is printed as 1 minus the normalized y, matching the player
            // readout in LateUpdate.
            boatPosition.text = "YOUR SKIFF · cyan boat\n" + (boat.Piloted ? "Underway" : "Moored") + " · " + Vector3.Distance(controls.Hero.position, boat.transform.position).ToString("F0") + " m away\n" + (normalized.x * 100f).ToString("F1") + " / " + ((1f - normalized.y) * 100f).ToString("F1");
        }

        /// <summary>
        /// Only the backpack and journal count here; the menu window, atlas and cargo window are
        /// tracked separately.
        /// </summary>
        public bool AuxiliaryOpen => (bagWindow && bagWindow.gameObject.activeSelf) || (journalWindow && journalWindow.gameObject.activeSelf);

        /// <summary>
        /// Resetting journalSection ensures the next OpenJournal call for any page opens it instead
        /// of treating it as a second press.
        /// </summary>
        public void CloseAuxiliary()
        {
            if (bagWindow) bagWindow.gameObject.SetActive(false);
            if (journalWindow) journalWindow.gameObject.SetActive(false);
            journalSection = -1;
        }

        /// <summary>
        /// Six shortcut buttons across the top row, then the backpack button and four bag slots
        /// along the bottom row; every control also registers a hover hint.
        /// </summary>
        private void BuildDock()
        {
            dock = Rect(root, "Bags and shortcuts", -170f, 77f, 316f, 126f, new Vector2(1, 0));
            blocks.Add(dock); Fill(dock, "Dock shadow", 158f, 63f, 316f, 126f, new Color(.025f,.035f,.043f,.78f));
            MetalFrame(dock, 322f, 130f);
            string[] names = { "Character · C", "Spellbook · P", "Quest log · L", "World atlas · M", "Social · O", "Game menu · Escape" };
            string[] labels = { "C", "P", "L", "M", "O", "Esc" };
            string[] icons = { "hero", "", "", "map", "", "menu" };
            for (int i = 0; i < 6; i++)
            {
                // The loop counter is copied because each lambda would otherwise capture the
                // single shared variable and see 6 when clicked.
                int index = i;
                // Shortcut 0 opens the character window, 3 toggles the atlas, 5 opens the controls
                // list, and the rest open journal pages: 1 the spellbook, 2 the quest log, 4 the
                // social page.
                var b = Button(dock, "", 26 + i * 53, 98f, 40f, 40f, () => { if (index == 0) Open(1); else if (index == 3) Open(2); else if (index == 5) Open(3); else OpenJournal(index == 1 ? 0 : index == 2 ? 1 : 2); });
                b.name = "Shortcut " + names[i]; MetalFrame(b.transform, 44f, 44f);
                // Buttons with no icon name get a drawn glyph instead, using the same page number
                // as the journal mapping above.
                if (icons[i].Length > 0) DockArt(b.transform, Resources.Load<Texture2D>("Icons/menu_" + icons[i]), 0f, 5f, 27f, 27f);
                else { var emblem = Rect(b.transform, "Shortcut emblem", 0f, 5f, 25f, 25f, Vector2.one * .5f).gameObject.AddComponent<TravelDockGlyph>(); emblem.kind = i == 1 ? 0 : i == 2 ? 1 : 2; emblem.color = Gold; emblem.raycastTarget = false; }
                Text(b.transform, labels[i], 0f, -13f, 38f, 14f, 10f, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
                dockHints.Add((b.GetComponent<RectTransform>(), names[i]));
            }
            var bag = Button(dock, "", 43f, 33f, 60f, 45f, ToggleBackpack); bag.name = "Backpack button"; MetalFrame(bag.transform, 66f, 51f);
            DockArt(bag.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9f, 3f, 31f, 31f);
            Text(bag.transform, "B", 20f, 13f, 16f, 16f, 11f, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
            // Placeholder text that UpdateDock overwrites every frame with the real occupied
            // count.
            bagCount = Text(bag.transform, "0 / 40", 4f, -15f, 58f, 15f, 10f, TextAlignmentOptions.Center, default, Vector2.one * .5f);
            dockHints.Add((bag.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            for (int b = 0; b < 4; b++)
            {
                int slot = b + 1;
                // ToggleBackpack clears bagSelection, so the selection text must be assigned after
                // the window has been opened, not before.
                var empty = Button(dock, "", 107 + b * 56, 33f, 44f, 45f, () => { if (!bagWindow.gameObject.activeSelf) ToggleBackpack(); bagSelection = "Bag slot " + slot + " · No bag equipped"; });
                empty.name = "Empty bag slot " + slot; MetalFrame(empty.transform, 48f, 51f);
                DockArt(empty.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0f, 4f, 28f, 28f).color = new Color(.45f, .48f, .50f, .4f);
                Text(empty.transform, "+", 0f, 3f, 30f, 30f, 19f, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                Text(empty.transform, slot.ToString(), 0f, -14f, 30f, 16f, 10f, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                dockHints.Add((empty.GetComponent<RectTransform>(), "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }

        /// <summary>
        /// Centers the anchors so the given offsets are measured from the middle of the parent
        /// button instead of its lower-left corner.
        /// </summary>
        private Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        {
            var image = Art(parent, texture, x, y, w, h); image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * .5f; return image;
        }

        /// <summary>
        /// Every auxiliary window is added to blocks so clicks on it do not reach the world;
        /// callers that want a non-blocking panel must remove it again.
        /// </summary>
        private RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h, Vector2 anchor)
        {
            var panel = Rect(root, name, x, y, w, h, anchor); blocks.Add(panel);
            Fill(panel, "Dark iron backing", w / 2f, h / 2f, w, h, new Color(.025f, .034f, .04f, .98f)); MetalFrame(panel, w + 8f, h + 8f);
            return panel;
        }

        /// <summary>
        /// Builds the backpack, journal and dock tooltip panels; each starts hidden and is shown
        /// only by the toggle methods or UpdateDock.
        /// </summary>
        private void BuildAuxiliaryWindows()
        {
            bagWindow = AuxiliaryWindow("Backpack window", -253f, 376f, 470f, 460f, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172f, 422f, 260f, 35f, 23f, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398f, 422f, 80f, 28f, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235f, 378f, 380f, 27f, 15f, TextAlignmentOptions.Center, Silver);
            for (int i = 0; i < 40; i++)
            {
                int slot = i;
                // Cells form an 8 by 5 grid filled row by row from the top; slot 13 is column 5,
                // row 1, centered at x 305 and y 278.
                var cell = Button(bagWindow, "", 65 + (i % 8) * 48, 326 - (i / 8) * 48, 42f, 42f, () => SelectBagItem(slot));
                cell.name = "Inventory slot " + i; Fill(cell.transform, "Slot lower edge", 0f, -20f, 42f, 1f, Silver, Vector2.one * .5f);
                var emblem = Rect(cell.transform, "Item emblem", 0f, 0f, 26f, 26f, Vector2.one * .5f).gameObject.AddComponent<Image>();
                // Item icons start hidden and are tinted and shown by UpdateDock when the matching
                // inventory slot holds an item.
                emblem.color = Silver; emblem.raycastTarget = false; emblem.gameObject.SetActive(false); bagItems.Add(emblem);
                bagQuantities.Add(Text(cell.transform, "", 8f, -10f, 28f, 15f, 11f, TextAlignmentOptions.Right, anchor: Vector2.one * .5f));
            }
            bagFooter = Text(bagWindow, "", 235f, 82f, 420f, 24f, 14f, TextAlignmentOptions.Center, Gold);
            bagDetail = Text(bagWindow, "", 235f, 42f, 420f, 52f, 14f, TextAlignmentOptions.Center);
            bagDetail.textWrappingMode = TextWrappingModes.Normal; bagWindow.gameObject.SetActive(false);

            journalWindow = AuxiliaryWindow("Journal window", 0f, 25f, 610f, 500f, Vector2.one * .5f);
            journalTitle = Text(journalWindow, "SPELLBOOK", 282f, 460f, 470f, 40f, 25f, TextAlignmentOptions.Center, Gold);
            Button(journalWindow, "Close", 548f, 460f, 80f, 28f, CloseAuxiliary);
            journalBody = Text(journalWindow, "", 305f, 258f, 540f, 320f, 17f, TextAlignmentOptions.TopLeft);
            journalBody.textWrappingMode = TextWrappingModes.Normal;
            for (int i = 0; i < 8; i++)
            {
                // The eight spell rows sit in two columns and four rows, so slot 5 is row 2,
                // column 1.
                int slot = i, row = i / 2, column = i % 2;
                // The action reads the names array declared further down; field initializers run
                // before this method, so it is already filled.
                var action = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258f, 64f, () => Notify(names[slot] + " · Use action slot " + (slot + 1)));
                action.name = "Spellbook " + names[i];
                DockArt(action.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), -99f, 0f, 40f, 40f);
                Text(action.transform, names[i], 24f, 10f, 170f, 27f, 15f, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(action.transform, "Action slot " + (i + 1), 24f, -14f, 170f, 22f, 12f, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
                spellRows.Add(action.gameObject);
            }
            Text(journalWindow, "", 305f, 55f, 535f, 25f, 14f, TextAlignmentOptions.Center);
            journalWindow.gameObject.SetActive(false);

            // The tooltip uses the window styling but must not block clicks, so it is taken back
            // out of blocks right after creation.
            dockTip = AuxiliaryWindow("Dock tooltip", -184f, 189f, 342f, 84f, new Vector2(1, 0)); blocks.Remove(dockTip);
            dockTipText = Text(dockTip, "", 171f, 42f, 312f, 66f, 14f, TextAlignmentOptions.Center);
            dockTipText.textWrappingMode = TextWrappingModes.Normal;
            dockTip.gameObject.SetActive(false);
        }

        /// <summary>
        /// The visibility is read before CloseAuxiliary hides the backpack, otherwise every press
        /// would see a hidden window and keep reopening it.
        /// </summary>
        public void ToggleBackpack()
        {
            bool show = !bagWindow.gameObject.activeSelf;
            // Opening the backpack also closes the journal, menu window and atlas, so only one of
            // these panels is ever up.
            CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false); bagSelection = "";
            bagWindow.gameObject.SetActive(show);
        }

        /// <summary>
        /// Pressing the key of the page already open closes the journal; any other page switches to
        /// it.
        /// </summary>
        public void OpenJournal(int section)
        {
            // The comparison must happen before CloseAuxiliary, which resets journalSection to -1
            // and hides the window.
            bool same = journalWindow.gameObject.activeSelf && journalSection == section; CloseAuxiliary();
            window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            if (same) return;
            journalSection = section; journalWindow.gameObject.SetActive(true);
            // Spell rows are visible only on the spellbook page, and the body text is visible only
            // on the other two pages.
            foreach (var row in spellRows) row.SetActive(section == 0);
            journalTitle.text = section == 0 ? "SPELLBOOK" : section == 1 ? "QUEST LOG" : "SOCIAL";
            journalBody.gameObject.SetActive(section != 0);
            // Any section other than 0 or 1 falls through to the social text.
            journalBody.text = section == 1 ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available." : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }

        /// <summary>
        /// A slot past the end of the inventory array, a null array or a null entry all show as an
        /// empty slot rather than failing.
        /// </summary>
        private void SelectBagItem(int slot)
        {
            var inventory = MeldeMex.Net.NetworkWorld.InventoryItems;
            bagSelection = inventory != null && slot < inventory.Length && inventory[slot] != null ? ItemCatalog.Name(inventory[slot].id) + " ×" + inventory[slot].count : "Empty inventory slot";
        }

        /// <summary>
        /// Runs every frame and rebuilds all forty cells from the network inventory, so the
        /// backpack needs no change events.
        /// </summary>
        private void UpdateDock()
        {
            var inventory = MeldeMex.Net.NetworkWorld.InventoryItems;
            int occupied = 0;
            for (int i = 0; i < 40; i++)
            {
                // The inventory may be null or shorter than forty; an array of three with two
                // non-null entries shows two items and reads 2 / 40.
                bool used = inventory != null && i < inventory.Length && inventory[i] != null;
                // Stack counts are shown only above 1, so single items carry no number.
                bagItems[i].gameObject.SetActive(used); bagQuantities[i].text = used && inventory[i].count > 1 ? inventory[i].count.ToString() : "";
                if (used) { occupied++; bagItems[i].color = ItemCatalog.Tint(inventory[i].id); }
            }
            bagCount.text = occupied + " / 40";
            bagFooter.text = MeldeMex.Net.NetworkWorld.Active ? "Gold " + MeldeMex.Net.NetworkWorld.Gold + "   ·   " + occupied + " / 40 spaces" : "Offline inventory · " + occupied + " / 40 spaces";
            // An explicit selection takes priority, then the empty-backpack message, then the
            // generic prompt.
            bagDetail.text = bagSelection.Length > 0 ? bagSelection : occupied == 0 ? "Your backpack is empty." : "Select an item to inspect it.";
            bool hovering = false;
            foreach (var hint in dockHints)
                if (RectTransformUtility.RectangleContainsScreenPoint(hint.rect, Input.mousePosition)) { hovering = true; dockTipText.text = hint.text; break; }
            // The dock tooltip is suppressed whenever the atlas, menu window, backpack or journal
            // is open, even if the mouse is over a shortcut.
            dockTip.gameObject.SetActive(hovering && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf && !AuxiliaryOpen);
        }

        /// <summary>
        /// Creates the travel button panel, a centered progress bar for boarding and mounting, and
        /// a hidden cargo window.
        /// </summary>
        private void BuildTravel()
        {
            travelPanel = Rect(root, "Travel controls", 173f, 249f, 310f, 112f, new Vector2(0f, 0f));
            blocks.Add(travelPanel); Fill(travelPanel, "Travel backing", 155f, 56f, 310f, 112f, Iron); MetalFrame(travelPanel, 316f, 118f);
            Button(travelPanel, "Wolf · Z", 60f, 79f, 99f, 30f, () => controls.vehicles.BeginMount()); Button(travelPanel, "Skiff · R", 173f, 79f, 108f, 30f, () => controls.vehicles.SummonBoat()); Button(travelPanel, "Cargo", 269f, 79f, 69f, 30f, ToggleCargo);
            leaveBoat = Button(travelPanel, "Leave · Space", 77f, 40f, 140f, 29f, () => controls.vehicles.LeaveBoat()); crewPreview = Button(travelPanel, "Test second rower", 230f, 40f, 146f, 29f, () => controls.vehicles.ToggleTestCompanion());
            travelReadout = Text(travelPanel, "Right-click a nearby skiff to board", 155f, 11f, 295f, 19f, 11, TextAlignmentOptions.Center, Silver);

            travelCast = Rect(root, "Travel interaction bar", 0f, 301f, 365f, 47f, new Vector2(.5f, 0f));
            MetalFrame(travelCast, 373f, 55f); Fill(travelCast, "Cast backing", 182f, 23f, 365f, 47f, Iron);
            // The fill's pivot is moved to its left edge so shrinking its width in UpdateTravel
            // keeps the bar anchored on the left.
            travelCastFill = Fill(travelCast, "Boarding progress", 2f, 4f, 357f, 8f, Gold); travelCastFill.rectTransform.pivot = new Vector2(0, .5f);
            travelCastLabel = Text(travelCast, "", 182f, 29f, 345f, 31f, 17f, TextAlignmentOptions.Center, Gold); travelCast.gameObject.SetActive(false);

            cargoWindow = AuxiliaryWindow("Skiff cargo", 0f, 45f, 470f, 330f, Vector2.one * .5f);
            Text(cargoWindow, "SKIFF CARGO", 200f, 292f, 340f, 38f, 22f, TextAlignmentOptions.Center, Gold);
            Button(cargoWindow, "Close", 408f, 292f, 78f, 29f, () => cargoWindow.gameObject.SetActive(false));
            cargoText = Text(cargoWindow, "", 235f, 160f, 416f, 212f, 16f, TextAlignmentOptions.TopLeft);
            cargoText.textWrappingMode = TextWrappingModes.Normal; cargoWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Inspecting cargo requires a skiff and either being within reach of it or already rowing;
        /// otherwise only a notice is shown.
        /// </summary>
        private void ToggleCargo()
        {
            var boat = controls.vehicles.boat;
            if (!boat || (!controls.vehicles.WithinReach() && controls.vehicles.mode != TravelVehicles.Mode.Rowing)) { Notify("Move near your boat to inspect cargo."); return; }
            cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
            // The text is rebuilt on each toggle, including when closing, so reopening always
            // shows the hold's current contents.
            cargoText.text = (boat.Contents.Count == 0 ? "Your skiff's hold is empty." : string.Join("\n", boat.Contents.Select(c => c.item + " × " + c.count))) + "\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
        }
        /// <summary>
        /// Polled every frame; the leave and crew buttons are usable only while rowing.
        /// </summary>
        private void UpdateTravel()
        {
            var v = controls.vehicles; if (!v || !travelPanel) return;
            bool rowing = v.mode == TravelVehicles.Mode.Rowing;
            leaveBoat.interactable = crewPreview.interactable = rowing;
            travelCast.gameObject.SetActive(v.Casting);
            // The fill is 357 units wide at full progress, so a progress of 0.4 draws it 142.8
            // wide.
            travelCastFill.rectTransform.sizeDelta = new Vector2(357f * v.castProgress, 8f);
            // Remaining time is the unfinished fraction of the active cast length; boarding uses
            // boardingSeconds and every other mode uses mountCastSeconds, so a boarding progress
            // of 0.4 with a 2.5 second board reads 1.5 s.
            travelCastLabel.text = v.CastLabel + " · " + ((1f - v.castProgress) * (v.mode == TravelVehicles.Mode.Boarding ? v.boardingSeconds : v.mountCastSeconds)).ToString("F1") + " s";
            // Rowing wins first, then mounted with an optional daze timer, and every other mode
            // shows the boarding prompt.
            travelReadout.text = rowing ? v.CompanionTest ? "Two rowers · local crew preview · 3.5× swim" : "Solo rower · 2.5× swimming speed" : v.mode == TravelVehicles.Mode.Mounted ? v.DazedFor > 0f ? "Dazed · " + v.DazedFor.ToString("F1") + " s" : "Mounted · Z to dismount" : "Right-click a nearby skiff to board";
        }

        /// <summary>
        /// While the chat field has focus, Update skips every keyboard shortcut so typed letters do
        /// not open windows.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;
        /// <summary>
        /// Returns false with no live HUD or a disabled canvas; otherwise true when any active
        /// blocking rectangle contains the mouse.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled) return false;
            return current.blocks.Any(r => r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Anchors default to the parent's lower-left corner and the pivot is always centered, so x
        /// and y give the center of the new element relative to that anchor.
        /// </summary>
        private RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false);
            Vector2 a = anchor ?? Vector2.zero; r.anchorMin = r.anchorMax = a; r.pivot = Vector2.one / 2f; r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h); return r;
        }
        /// <summary>
        /// Plain images ignore raycasts so they never steal clicks; Button turns raycasting back on
        /// for its own background.
        /// </summary>
        private Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null) { var i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>(); i.color = c; i.raycastTarget = false; return i; }
        private TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16f, TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null, bool heading = false)
        { var t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>(); t.font = size >= 18 || heading ? titleFont : font; t.text = value; t.fontSize = size; t.alignment = align; t.color = color ?? TextColor; t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis; t.outlineWidth = .09f; t.outlineColor = new Color(0, 0, 0, .95f); if (size >= 18 || heading) t.characterSpacing = 1.2f; return t; }
        private Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        { var img = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white); if (tex) { Rect r = crop ?? new Rect(0, 0, tex.width, tex.height); if (crop.HasValue) { float sx=tex.width/2056f, sy=tex.height/765f; r = new Rect(r.x*sx,r.y*sy,r.width*sx,r.height*sy); } Sprite s = Sprite.Create(tex, r, Vector2.one/2f, 100, 0, SpriteMeshType.FullRect); owned.Add(s); img.sprite = s;} else img.color = Color.clear; return img; }
        private Button Button(Transform p, string name, float x, float y, float w, float h, System.Action action)
        {
            // The click listener wraps the action in a lambda, and every button is added to blocks
            // so clicks on it do not pass through to the world.
            var image = Fill(p, name, x, y, w, h, Iron); image.raycastTarget = true; var b = image.gameObject.AddComponent<Button>(); b.targetGraphic = image; var colors = b.colors; colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f); colors.pressedColor = new Color(.7f, .8f, .9f); b.colors = colors; b.onClick.AddListener(() => action());
            // Wide named buttons get the full metal frame while small or unnamed ones get a thin
            // top edge; labels of ten characters or fewer, including an empty one, are uppercased
            // and drawn at size 13 in the heading font.
            if (w >= 70f && name.Length > 0) MetalFrame(image.transform, w + 8f, h + 8f); else Fill(image.transform, "top edge", 0, h / 2f - 1, w, 1, Silver, Vector2.one/2f); Text(image.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h, name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one/2f, name.Length <= 10); blocks.Add(image.rectTransform); return b;
        }
        private Material Mat(Shader shader) { var m = new Material(shader); owned.Add(m); return m; }
        /// <summary>
        /// Uses the shared disc material, so Initialize must create it before any round image is
        /// built.
        /// </summary>
        private RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        { var i = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>(); i.texture = tex; i.material = disc; i.raycastTarget = false; return i; }
        private Texture2D Wiki(string name) { return Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name); }

        /// <summary>
        /// Builds the gold heading arrow used both on the minimap and on the atlas; callers rotate
        /// it by the hero's yaw.
        /// </summary>
        private RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            var pointer = Rect(parent, "Player heading", x, y, size, size);
            var marker = pointer.gameObject.AddComponent<TravelMapPointer>(); marker.color = new Color(1f, .86f, .28f); marker.raycastTarget = false;
            var outline = pointer.gameObject.AddComponent<Outline>(); outline.effectColor = new Color(0, 0, 0, .9f); outline.effectDistance = new Vector2(1.2f, -1.2f);
            return pointer;
        }
        public void Show() { if (canvas) canvas.enabled = true; }

        /// <summary>
        /// Sets up all shared resources before the builders run: fonts, the two frame sprites, the
        /// canvas and the disc material that several later builders rely on.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c; current = this; font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium")); owned.Add(font); titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular")); owned.Add(titleFont);
            // Silver border from the mage-HUD wiki, loaded locally from MeldeMex resources (no web/runtime download).
            Texture2D wiki = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // The last argument of each sprite is its slice border, which keeps the carved corners
            // unscaled when an image draws it as Sliced; both sprites are tracked so OnDestroy
            // frees them.
            panelFrame = Sprite.Create(wiki, new Rect(634, 789, 612, 248), Vector2.one*.5f, 100, 0, SpriteMeshType.FullRect, new Vector4(70,55,70,55)); slimFrame = Sprite.Create(wiki, new Rect(631, 260, 623, 116), Vector2.one*.5f, 100, 0, SpriteMeshType.FullRect, new Vector4(80,32,80,32)); owned.Add(panelFrame); owned.Add(slimFrame);
            // The scaler fits a 1600 by 900 layout to the screen, weighting width and height
            // equally, and the sorting order places this overlay above overlay canvases with a
            // lower order.
            var o = new GameObject("RUNEWARD HUD v06", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)); canvas = o.GetComponent<Canvas>(); root = (RectTransform)o.transform; canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 55; var s = o.GetComponent<CanvasScaler>(); s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution = new Vector2(1600, 900); s.matchWidthOrHeight = .5f;
            // UI buttons need an EventSystem; one is created only if the scene does not already
            // have one.
            if (!Object.FindAnyObjectByType<EventSystem>()) new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette", .15f);
            // The survival readout is reused if present and added otherwise; the builders then run
            // in an order where BuildBreath can use slimFrame and Menus can build on the atlas and
            // windows.
            survival = GetComponent<TravelSurvivalReadout>(); if (!survival) survival = gameObject.AddComponent<TravelSurvivalReadout>(); if (survival.MockData && !survival.HasData) survival.SetPreview(false); Bottom(); Portrait(); Map(); Panels(); Menus(); BuildTooltip(); BuildBreath(); cozyTime = Object.FindAnyObjectByType<CozyTimeModule>(); cozyWeather = Object.FindAnyObjectByType<CozyWeatherModule>();
        }
        /// <summary>
        /// Both arrays are indexed by action slot: names supplies labels and notices, kinds picks
        /// the spell icon file for the bar and spellbook.
        /// </summary>
        private readonly string[] names={"Arcane bolt","Frost nova","Thunder","Ice shard","Invisibility","Guiding light","Portal","Healing"};
        private readonly int[] kinds={0,1,4,5,6,7,2,3};
        private void Bottom()
        {
            // The bar's pivot sits on its bottom edge so it grows upward from 12 units above the
            // screen bottom.
            RectTransform b=Rect(root,"Connected action bar",0,12,880,210,new Vector2(.5f,0)); b.pivot=new Vector2(.5f,0); blocks.Add(b);
            // Health and mana use separate instances of the same orb shader so each can keep its
            // own color and fill value.
            healthMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color",new Color(.46f,.018f,.018f)); manaMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color",new Color(.014f,.12f,.5f));
            Fill(b,"Health",96,104,125,125,Color.white).material=healthMat; Fill(b,"Mana",784,104,125,125,Color.white).material=manaMat;
            // Ten buttons step 52.25 units apart; only the first eight get spell icons, and every
            // button gets a cooldown shade and number, in that order, in the shades and cooldowns
            // lists.
            for(int i=0;i<10;i++){int n=i;float x=205+i*52.25f;var action=Button(b,"",x,72,43,43,()=>Cast(n));if(i<8){var iconTexture=Resources.Load<Texture2D>("Icons/spell_"+kinds[i]);Art(action.transform,iconTexture,0,0,40,40).rectTransform.anchorMin=Vector2.one*.5f;action.transform.GetChild(action.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;}var f=Fill(action.transform,"Cooldown",0,0,41,41,new Color(0,0,0,0),Vector2.one*.5f);shades.Add(f);cooldowns.Add(Text(action.transform,"",0,0,42,42,19,TextAlignmentOptions.Center,anchor:Vector2.one*.5f));}
            // The decorative bar art is added after the buttons and draws over them, but like all
            // Fill images it ignores raycasts, so the buttons stay clickable.
            Art(b,barArt,440,105,880,210,new Rect(0,160,2056,490));
            // Key labels read 1 to 9 and then 0 for the tenth slot.
            for(int i=0;i<10;i++)Text(b,((i+1)<10?(i+1).ToString():"0"),205+i*52.25f,42,40,18,12,TextAlignmentOptions.Center);
            // The notice line lives on the root, not on the bar, so it sits centered above the
            // action bar.
            hp=Text(b,"100 / 100",96,104,119,26,15);mp=Text(b,"100 / 100",784,104,119,26,15);Text(b,"Level 1",440,26,450,20,12,TextAlignmentOptions.Center,Gold); notice=Text(root,"",0,242,740,32,18,TextAlignmentOptions.Center,Gold,new Vector2(.5f,0));
        }

        private Image breathFill; private TMP_Text breathLabel; private RectTransform breathPanel;
        /// <summary>
        /// The breath meter hangs from the top center of the screen and starts hidden until
        /// UpdateBreath shows it.
        /// </summary>
        private void BuildBreath()
        {
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(.5f, 1));
            Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(.02f,.055f,.06f,.94f));
            // The left pivot lets the width shrink toward the left edge as breath runs out.
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18, new Color(.1f,.38f,.45f)); breathFill.rectTransform.pivot = new Vector2(0,.5f);
            Fill(breathFill.transform, "Air sheen", 0, 6, 300, 2, new Color(.49f,.8f,.82f,.46f), new Vector2(0,.5f)).rectTransform.pivot = new Vector2(0,.5f);
            var frame = Fill(breathPanel, "Engraved breath frame", 180, 22, 360, 44, Color.white); frame.sprite = slimFrame; frame.type = Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 2; frame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18, TextAlignmentOptions.Center, Gold); breathLabel.characterSpacing = 1.3f;
            breathPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// The meter shows while submerged and stays up after surfacing until breath is back within
        /// 0.05 of capacity; it is always hidden while dead.
        /// </summary>
        private void UpdateBreath()
        {
            TravelBreath b = controls.breath; bool show = !controls.dead && (controls.submerged || b.remaining < b.capacity - .05f);
            breathPanel.gameObject.SetActive(show); if (!show) return;
            ((RectTransform)breathFill.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * b.Fraction);
            ((RectTransform)breathFill.transform.GetChild(0)).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * b.Fraction);
            // Below 20 percent breath the fill turns from teal to a warning red.
            breathFill.color = b.Fraction < .2f ? new Color(.72f,.22f,.08f) : new Color(.18f,.56f,.64f);
            // Drowning overrides everything; underwater shows whole seconds left, rounded up, and
            // above water shows the recovery label.
            breathLabel.text = b.IsDrowning ? "DROWNING" : (controls.submerged ? "BREATH · " + Mathf.CeilToInt(b.remaining) + "s" : "CATCHING BREATH");
        }

        /// <summary>
        /// Draws only the sliced border of the carved frame, with the center left unfilled so the
        /// panel beneath stays visible.
        /// </summary>
        private void MetalFrame(Transform p, float width, float height)
        {
            var f=Fill(p,"Carved iron frame",0,0,width,height,new Color(.90f,.93f,.95f),Vector2.one*.5f);
            f.sprite=panelFrame;f.type=Image.Type.Sliced;f.pixelsPerUnitMultiplier=4;f.fillCenter=false;
        }

        /// <summary>
        /// The portrait is a live render: a camera that sees only layer 29 draws into a 256 pixel
        /// texture shown in a round frame, and LateUpdate aims it at the current character's head.
        /// </summary>
        private void Portrait()
        {
            var frame=Rect(root,"Player frame",18,-18,340,130,new Vector2(0,1));frame.pivot=new Vector2(0,1);blocks.Add(frame);
            portraitTexture=new RenderTexture(256,256,16){name="Viking portrait",antiAliasing=2};owned.Add(portraitTexture);
            var portrait=Round(frame,"Live Viking portrait",portraitTexture,55,-55,82);portrait.rectTransform.anchorMin=portrait.rectTransform.anchorMax=new Vector2(0,1);
            var ring=Art(frame,ringArt,55,-55,109,109);ring.rectTransform.anchorMin=ring.rectTransform.anchorMax=new Vector2(0,1);
            Text(frame,"Viking",198,-18,166,36,20,TextAlignmentOptions.Left,Gold,new Vector2(0,1));
            SurvivalBar(frame,"Cold",coldArt,-52,new Color(.20f,.52f,.69f),out coldArea,out coldFill,out coldLabel);
            SurvivalBar(frame,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f),out foodArea,out foodFill,out foodLabel);
            // The protection box is a blocking area so its hover tooltip can be shown by
            // UpdateSurvival.
            protectionArea=Rect(frame,"Cold protection",393,-52,67,30,new Vector2(0,1)); blocks.Add(protectionArea);
            Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron);
            var shield=Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<TravelShield>();shield.color=Silver;shield.raycastTarget=false;
            protectionLabel=Text(protectionArea,"—",43,15,34,26,13);
            status=Text(frame,"Ready",233,-119,236,24,14,TextAlignmentOptions.Left,Silver,new Vector2(0,1));Text(frame,"1",55,-103,36,24,16,TextAlignmentOptions.Center,Gold,new Vector2(0,1));
            var cam=new GameObject("New Viking portrait camera").AddComponent<Camera>();portraitCamera=cam;cam.targetTexture=portraitTexture;cam.clearFlags=CameraClearFlags.SolidColor;
            // The very short clip range limits the portrait camera to a small space around the
            // face.
            cam.backgroundColor=new Color(.075f,.09f,.105f);cam.fieldOfView=26;cam.nearClipPlane=.025f;cam.farClipPlane=1.7f;cam.cullingMask=1<<29;cam.allowHDR=false;
        }


        /// <summary>
        /// Returns the hover area, the fill and the label through out parameters so UpdateSurvival
        /// can resize and relabel each bar.
        /// </summary>
        private void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text)
        {
            // Outer silver link, dark engraved surround, recessed black track, filled value.
            area=Rect(parent,label+" indicator",233,y,236,27,new Vector2(0,1)); blocks.Add(area);
            Fill(area,"Metal rim",118,13.5f,236,27,new Color(.31f,.34f,.36f));
            Fill(area,"Inset",118,13.5f,232,23,Iron);
            // The fill is 201 units wide when full and pivots on its left edge, matching the width
            // used in UpdateSurvival.
            fill=Fill(area,label+" fill",29,13.5f,201,17,color); fill.rectTransform.pivot=new Vector2(0,.5f);
            // The glyph switches to its food form only when the label is exactly Hunger.
            var symbol=Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<TravelSurvivalGlyph>(); symbol.food=label=="Hunger"; symbol.color=label=="Hunger"?Gold:new Color(.56f,.81f,.96f); symbol.raycastTarget=false;
            // Directional trim: lit top and shadowed lower edge.
            Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));
            Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));
            text=Text(area,label+" —",134,13.5f,193,25,13,TextAlignmentOptions.Left);
        }
        /// <summary>
        /// One tooltip serves all three survival indicators; UpdateSurvival picks its text.
        /// </summary>
        private void BuildTooltip()
        {
            tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1)); tooltip.pivot=new Vector2(0,1);
            Fill(tooltip,"Tooltip metal",179,77,358,154,Silver); Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);
            tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft); tooltipText.textWrappingMode=TextWrappingModes.Normal; tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Without survival data the bars are drawn empty and the labels show dashes instead of
        /// numbers.
        /// </summary>
        private void UpdateSurvival()
        {
            bool Hover(RectTransform r)=> RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);
            bool ready=survival && survival.HasData;
            // Both values are 0=empty, 1=full: exposure rises in the cold; food drains by hunger.
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(ready?Mathf.Clamp01(survival.ColdExposure):0));
            // Values are clamped so the bars never exceed 201 units; an exposure of 0.37 draws the
            // cold fill about 74 units wide and labels it 37%.
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(ready?Mathf.Clamp01(survival.FoodRemaining):0));
            coldLabel.text=ready?"Cold · "+(survival.ColdExposure*100f).ToString("0")+"%":"Cold —"; foodLabel.text=ready?"Hunger · "+survival.HungerStage:"Hunger —"; protectionLabel.text=ready?survival.ProtectionPoints.ToString("0"):"—";
            coldLabel.color=ready&&survival.ColdDanger?new Color(1f,.56f,.32f):TextColor;
            foodLabel.color=ready&&survival.HungerDanger?new Color(1f,.56f,.32f):TextColor;
            bool c=Hover(coldArea),f=Hover(foodArea),p=Hover(protectionArea);
            // The tooltip is hidden whenever the atlas or menu window covers the screen, even if
            // the mouse is over a bar.
            bool show=(c||f||p)&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(show);
            // When several areas are hovered the protection text wins, then cold, then hunger.
            if(show)tooltipText.text=!ready ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs." : p ? "Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors : c ? "Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors : "Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100f).ToString("0")+"%\n"+survival.Factors;
        }

        /// <summary>
        /// The round minimap shows a render texture filled by an orthographic camera that sees only
        /// layer 29; LateUpdate keeps it above the hero.
        /// </summary>
        private void Map()
        {
            RectTransform m=Rect(root,"Runic minimap",-152,-194,280,288,new Vector2(1,1));blocks.Add(m);
            mapTexture=new RenderTexture(512,512,16){name="Live Saltrock minimap",antiAliasing=2};owned.Add(mapTexture);
            Round(m,"Map",mapTexture,140,146,207);Art(m,ringArt,140,146,270,270);mapArrow=Pointer(m,140,146,22);
            timeIcon=Art(m,Wiki("day"),251,40,26,26); weatherIcon=Art(m,Wiki("fog"),29,40,26,26);
            // The location title is named so LateUpdate can find it by path and replace its text
            // with the area name.
            clock=Text(m,"",229,13,110,22,12);weather=Text(m,"",58,13,102,22,13,TextAlignmentOptions.Left);Text(m,"Whalebone Shore",140,316,280,30,18,TextAlignmentOptions.Center,Gold).name="Location title";
            // Each press changes the view size by 20, limited to 25 to 180; from the default 70,
            // six presses of minus reach 180, and Escape on the atlas restores 70.
            Button(m,"−",244,90,23,23,()=>mapCamera.orthographicSize=Mathf.Min(180,mapCamera.orthographicSize+20));Button(m,"+",244,118,23,23,()=>mapCamera.orthographicSize=Mathf.Max(25,mapCamera.orthographicSize-20));
            mapCamera=new GameObject("Norse HUD map camera").AddComponent<Camera>();mapCamera.orthographic=true;mapCamera.orthographicSize=70;mapCamera.targetTexture=mapTexture;mapCamera.nearClipPlane=.1f;mapCamera.farClipPlane=210;mapCamera.cullingMask=1<<29;mapCamera.clearFlags=CameraClearFlags.SolidColor;mapCamera.backgroundColor=new Color(.1f,.15f,.17f);mapCamera.allowHDR=false;
        }

        /// <summary>
        /// Builds the quest tracker and the local chat box; the chat input sends its text to
        /// SendChat when submitted.
        /// </summary>
        private void Panels()
        {
            RectTransform quest=Rect(root,"Quest tracker",-158,-401,282,104,new Vector2(1,1));blocks.Add(quest);Fill(quest,"Quest shade",141,52,282,104,new Color(.025f,.03f,.035f,.63f));Text(quest,"QUEST LOG",141,84,258,27,15,TextAlignmentOptions.Left,Gold);Text(quest,"No tracked quests",141,48,258,32,14,TextAlignmentOptions.Left,Silver);
            var chatRoot=Rect(root,"Local chat",18,20,310,165); chatRoot.pivot=Vector2.zero; blocks.Add(chatRoot); Fill(chatRoot,"Chat shade",155,82,310,165,new Color(.018f,.025f,.03f,.64f)); Text(chatRoot,"Local",48,147,75,25,14,TextAlignmentOptions.Center,Gold); chat=Text(chatRoot,log,155,84,282,94,14,TextAlignmentOptions.TopLeft); chat.textWrappingMode=TextWrappingModes.Normal;
            // The input field uses a text object as its viewport and another as its placeholder;
            // submitting calls SendChat.
            var inputImage=Fill(chatRoot,"Chat input",155,20,286,30,new Color(.025f,.035f,.045f,.9f)); inputImage.raycastTarget=true; input=inputImage.gameObject.AddComponent<TMP_InputField>();var viewport=Text(inputImage.transform,"",0,0,268,28,14,TextAlignmentOptions.Left,null,Vector2.one/2f);input.textViewport=viewport.rectTransform;input.textComponent=viewport;var placeholder=Text(inputImage.transform,"Enter: local message",0,0,266,28,14,TextAlignmentOptions.Left,Silver,Vector2.one/2f);input.placeholder=placeholder;input.onSubmit.AddListener(SendChat);
        }
        /// <summary>
        /// Blank input is dropped but still clears and releases the field.
        /// </summary>
        private void SendChat(string value)
        {
            if(!string.IsNullOrWhiteSpace(value))
            {
                // Angle brackets are swapped for look-alike characters so typed text is not read
                // as rich-text tags by the chat label.
                log=log+"\nYou: "+value.Replace("<","‹").Replace(">","›");
                string[] lines=log.Split('\n');
                // Only the last four lines are kept; after a fifth line is added, the first one is
                // skipped.
                log=string.Join("\n",lines.Skip(System.Math.Max(0,lines.Length-4)));
                chat.text=log;
            }
            input.text="";
            input.DeactivateInputField();
            EventSystem.current.SetSelectedGameObject(null);
            // Recording the frame stops Update from reopening the chat field on the same Return
            // press that just submitted it.
            chatSentFrame=Time.frameCount;
        }

        /// <summary>
        /// BuildDock runs before the window and atlas exist; its click handlers only use them when
        /// clicked, after Menus has finished.
        /// </summary>
        private void Menus()
        {
            BuildDock();
            window=Rect(root,"Menu window",0,40,490,410,Vector2.one*.5f);blocks.Add(window);Fill(window,"Background",245,205,490,410,new Color(.025f,.035f,.043f,.98f));Fill(window,"Top silver",245,409,490,2,Silver);windowTitle=Text(window,"Character",245,370,410,38,25,TextAlignmentOptions.Center,Gold);windowText=Text(window,"",245,250,410,170,16,TextAlignmentOptions.TopLeft);windowText.textWrappingMode=TextWrappingModes.Normal;Button(window,"Close",423,372,80,31,()=>window.gameObject.SetActive(false));
            // Each equipment button flips a flag on the controls, reapplies the equipment and
            // reopens the character window so its text shows the new state.
            Button(window,"Body armor",100,136,140,35,()=>{controls.armor=!controls.armor;controls.Equipment();Open(1);});Button(window,"Belt",247,136,120,35,()=>{controls.belt=!controls.belt;controls.Equipment();Open(1);});Button(window,"Twinwolf sword",389,136,150,35,()=>{controls.weapon=!controls.weapon;controls.Equipment();Open(1);});Button(window,"Region tour",130,90,200,33,()=>RegionTour.Toggle());Button(window,"Compare movements · F6",355,90,230,33,()=>{controls.SelectThird(!controls.third);Open(1);});
            // One button toggles death and revival depending on the current state; walk or run
            // refreshes the controls page.
            Button(window,"Death / revive",130,47,200,30,()=>{if(controls.dead)controls.Revive();else controls.Die();});Button(window,"Walk / run",355,47,230,30,()=>{controls.walking=!controls.walking;Open(3);});
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
            BuildTravel();
        }

        /// <summary>
        /// The atlas shows the region image with the player arrow and skiff marker on it, plus a
        /// side column of text; it starts hidden.
        /// </summary>
        private void BuildAtlas()
        {
            worldMap=Rect(root,"World atlas",0,0,1040,790,Vector2.one*.5f); blocks.Add(worldMap); Fill(worldMap,"Atlas backing",520,395,1040,790,new Color(.026f,.030f,.035f,.98f)); Text(worldMap,"WORLD ATLAS",520,754,760,35,25,TextAlignmentOptions.Center,Gold);
            Button(worldMap,"Close · M",955,754,125,31,()=>worldMap.gameObject.SetActive(false));
            Text(worldMap,"RUNEWARD  ›  SALTROCK TUNDRA",370,708,650,31,17,TextAlignmentOptions.Left,Gold);
            // The image is anchored at the atlas's lower-left corner and the arrow at the image's
            // lower-left corner, so marker positions are plain fractions of the image size.
            regionImage=Art(worldMap,regionArt,344,376,650,650).rectTransform; regionMarker=Pointer(regionImage,0,0,22);
            Text(worldMap,"Saltrock Tundra",850,651,270,35,24,TextAlignmentOptions.Center,Gold);
            var description=Text(worldMap,"Full region blockout\n\n64 planning tiles\nOriginal Saltrock geography\n\nLandmark placement: review\nLocal movement: live",850,504,270,244,17,TextAlignmentOptions.TopLeft);description.textWrappingMode=TextWrappingModes.Normal;
            // The highlight button scales the arrow up to 1.5 and nothing here sets it back.
            regionPosition=Text(worldMap,"",850,338,270,80,16,TextAlignmentOptions.TopLeft);regionPosition.textWrappingMode=TextWrappingModes.Normal;Button(worldMap,"Highlight player",850,263,270,36,()=>{regionMarker.localScale=Vector3.one*1.5f;Notify("Your gold arrow marks the current position");});
            Text(worldMap,"M or Escape to close",850,79,270,28,15,TextAlignmentOptions.Center,Silver);Text(worldMap,"Wiki regional artwork • northern orientation preserved",520,25,940,24,14,TextAlignmentOptions.Center,Silver);
            BuildBoatMarker();
            worldMap.gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing without a texture; otherwise adds a non-interactive raw image behind the
        /// atlas content at the given sibling index.
        /// </summary>
        private void AtlasFrame(Texture2D texture,float x,float width,int sibling)
        {
            if(!texture)return;
            // Classic atlas art has transparent corners; a raw image draws the carved frame.
            var frame=Rect(worldMap,"Classic atlas frame",x+width/2f,395,width,790);
            // The right-hand texture shows only part of its width while other textures use their
            // full width, and both are cut vertically by the same fixed fraction and dimmed by the
            // tint.
            var raw=frame.gameObject.AddComponent<RawImage>();raw.texture=texture;raw.uvRect=new Rect(0,.15234375f,texture==atlasRight?.625f:1,.84765625f);raw.color=new Color(.42f,.47f,.51f,1);raw.raycastTarget=false;
            frame.SetSiblingIndex(sibling);
        }

        public Vector2 RegionalPosition(Vector3 world)
        {
            // Normalized game position: x is world east, y is world south. The projection is intentionally editable so it can
            // later follow an accepted landmark/compass calibration without changing the HUD marker logic.
            Vector2 n=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));
            // InverseLerp clamps, so positions outside the world bounds pin to the edge; with the
            // default bounds, world X 250 and Z -250 map to (1, 0) and then to (0.42, 0.085).
            return new Vector2(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,n.x),Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,n.y));
        }

        /// <summary>
        /// Section 2 toggles the atlas and hides the menu window; section 1 shows the equipment
        /// summary and every other section shows the controls list, always after closing the
        /// backpack and journal.
        /// </summary>
        public void Open(int section){CloseAuxiliary();if(section==2){worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);window.gameObject.SetActive(false);return;}window.gameObject.SetActive(true);windowTitle.text=section==1?"VIKING • EQUIPMENT":"CONTROLS";windowText.text=section==1?"Body armor: "+(controls.armor?"equipped":"removed")+"\nBelt: "+(controls.belt?"equipped":"removed")+"\nWeapon: "+(controls.weapon?"Twinwolf Runeblade":"unequipped")+"\nHelmet and cloak: empty\nMovement: "+(controls.third?"purchased Nordic":"fitted Classic"):"W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run\nV  Bird’s-eye view   •   F8  Region tour";}

        /// <summary>
        /// Slots 8 and 9 are empty and dead players cannot cast; otherwise each slot calls its
        /// matching Try method and the notice shows the spell name on success.
        /// </summary>
        public void Cast(int n){ if(n>=8){Notify("Empty action slot");return;} if(controls.dead){Notify("Revive before using abilities");return;} var p=controls.world.player; bool ok=n==0?p.TryCast():n==1?p.TryNova():n==2?p.TryThunder():n==3?p.TryIce():n==4?p.TryInvisible():n==5?p.TryLight():n==6?p.TryPortal():p.TryHeal(); Notify(ok?names[n]:"Ability unavailable — check target, resource or cooldown"); }
        /// <summary>
        /// A notice stays for three seconds; Update clears the text once that time has passed.
        /// </summary>
        public void Notify(string value){notice.text=value;noticeUntil=Time.time+3;}

        /// <summary>
        /// Nothing runs until the controls report ready and the canvas exists; the canvas is
        /// enabled here, so the HUD appears on the first ready frame.
        /// </summary>
        private void Update()
        {
            if(!controls||!controls.Ready||!canvas)return;
            Show();
            UpdateSurvival();
            UpdateBreath();
            UpdateDock();
            UpdateTravel();
            if(!Typing)
            {
                // Return focuses the chat field unless a message was submitted on this same frame.
                if(Input.GetKeyDown(KeyCode.Return)&&Time.frameCount!=chatSentFrame)input.ActivateInputField();
                if(Input.GetKeyDown(KeyCode.C))Open(1);
                if(Input.GetKeyDown(KeyCode.B))ToggleBackpack();
                if(Input.GetKeyDown(KeyCode.P))OpenJournal(0);
                if(Input.GetKeyDown(KeyCode.L))OpenJournal(1);
                if(Input.GetKeyDown(KeyCode.O))OpenJournal(2);
                if(Input.GetKeyDown(KeyCode.M))Open(2);
                // Escape closes one thing per press in priority order: backpack or journal, then
                // the atlas with the zoom reset, then the menu window, and with nothing open it
                // shows the controls list.
                if(Input.GetKeyDown(KeyCode.Escape))
                {
                    if(AuxiliaryOpen)CloseAuxiliary(); else if(worldMap.gameObject.activeSelf){worldMap.gameObject.SetActive(false);mapCamera.orthographicSize=70;}
                    else if(window.gameObject.activeSelf)window.gameObject.SetActive(false); else Open(3);
                }
                // Number keys 1 to 8 map to action slots 0 to 7, following KeyCode's consecutive
                // digit values.
                for(int i=0;i<8;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))Cast(i);
            }
            var p=controls.world.player;
            // Health fills as a fraction of maximum health and shows zero while dead, while mana
            // is always measured against 100.
            healthMat.SetFloat("_Fill",controls.dead?0:p.Health/p.MaxHealth);manaMat.SetFloat("_Fill",p.Mana/100);
            hp.text=(controls.dead?0:Mathf.CeilToInt(p.Health))+" / "+Mathf.CeilToInt(p.MaxHealth);mp.text=Mathf.CeilToInt(p.Mana)+" / 100";
            // An idle state reads Ready, and the survival preview note is appended whenever the
            // readout is using mock data.
            status.text=(controls.dead?"Fallen":controls.swimming?"Swimming":controls.state=="Idle"?"Ready":controls.state)+(survival.MockData?" · Survival preview":"");
            if(Time.time>noticeUntil)notice.text="";
            // Cooldown order matches the action slots, so index 2 is the thunder slot.
            float[] cd={p.Cooldown,p.NovaCooldown,p.ThunderCooldown,p.IceCooldown,p.InvisCooldown,p.LightCooldown,p.PortalCooldown,p.HealCooldown};
            // A remaining cooldown above 0.05 seconds shows as whole seconds rounded up with a
            // dark shade; 2.1 seconds reads 3.
            for(int i=0;i<8;i++){cooldowns[i].text=cd[i]>.05f?Mathf.CeilToInt(cd[i]).ToString():"";shades[i].color=new Color(0,0,0,cd[i]>.05f?.65f:0);}

            // Prefer the live simulated region. The older scene fallback remains for direct testing the RegionEnvironment in isolation.
            var source=FindAnyObjectByType<RegionEnvironment>(); if(source&&source.cozy){cozyTime=source.cozy.GetComponentInChildren<CozyTimeModule>(true);cozyWeather=source.cozy.GetComponentInChildren<CozyWeatherModule>(true);}            if(cozyTime){var t=cozyTime.currentTime;clock.text=t.ToString()+(cozyTime.perennialProfile.pauseTime?" · fixed":"");Texture2D tex=Wiki(t.hours<6||t.hours>=18?"night":"day");if(tex&&timeIcon.sprite?.texture!=tex)SetIcon(timeIcon,tex);}else clock.text="—";
            // Keywords are tested in a fixed order, so a weather named heavy snow storm becomes
            // snowfall because snow is checked before storm; unmatched names count as clear sky.
            var current=cozyWeather?cozyWeather.ecosystem.currentWeather:null;string n=current?current.name.ToLowerInvariant():"";string w=n.Contains("blizzard")?"blizzard":n.Contains("snow")?"snowfall":n.Contains("rain")?"rainy":(n.Contains("gale")||n.Contains("storm"))?"gale":(n.Contains("cloud")||n.Contains("fog"))?"fog":"clear-sky";
            // The icon key is turned into a short label, and a missing weather reads as a dash.
            weather.text=!current?"—":w=="fog"?"Cloudy":w=="clear-sky"?"Clear":w=="snowfall"?"Snow":w=="rainy"?"Rain":w=="gale"?"Gale":"Blizzard";
            // The icon is replaced only when its texture differs, since SetIcon creates and keeps
            // a new sprite on every call.
            Texture2D icon=Wiki(w);if(current&&icon&&weatherIcon.sprite?.texture!=icon)SetIcon(weatherIcon,icon);
        }

        /// <summary>
        /// Each sprite covers the whole texture and is added to owned so OnDestroy frees it.
        /// </summary>
        private void SetIcon(Image i,Texture2D tex){Sprite s=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),Vector2.one*.5f);owned.Add(s);i.sprite=s;}

        /// <summary>
        /// Runs after Update so the cameras and markers use the hero's final position for the
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if(!controls||!controls.Ready||!mapCamera)return;
            // The map camera sits 120 units above the hero looking straight down with a fixed
            // north-up rotation, so the arrow turns by the negative yaw instead.
            var h=controls.Hero;mapCamera.transform.SetPositionAndRotation(h.position+Vector3.up*120f,Quaternion.Euler(90,0,0));mapArrow.localRotation=Quaternion.Euler(0,0,-h.eulerAngles.y);
            // The player readout prints x as a percentage and y as 1 minus the normalized value,
            // the same form used for the skiff.
            if(regionMarker){Vector2 n=RegionalPosition(h.position);regionMarker.anchoredPosition=Vector2.Scale(n,regionImage.sizeDelta);regionMarker.localRotation=Quaternion.Euler(0,0,-h.eulerAngles.y);regionPosition.text="Your position\n"+(n.x*100f).ToString("F1")+" / "+((1f-n.y)*100f).ToString("F1");}
            UpdateBoatMarker();
            // The title is found by the names given when the minimap was built, so renaming either
            // object stops this update.
            var loc=root.Find("Runic minimap/Location title");if(loc)loc.GetComponent<TMP_Text>().text=RegionLayout.Area(h.position.x,h.position.z);
            // A visible rider takes priority; otherwise the portrait follows subject 2 in third
            // mode and subject 1 otherwise.
            var subject=controls.vehicles&&controls.vehicles.VisibleRider?controls.vehicles.VisibleRider:controls.subjects[controls.third?2:1];
            // The head is found by bone name each frame; without a match the camera falls back to
            // a point 1.65 units above the hero.
            var head=subject.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="bone_Head"||t.name=="head");
            // The camera is placed 0.92 units in front of the face along the subject's forward
            // direction and then turned to look back at it.
            Vector3 face=head?head.position+Vector3.up*.06f:h.position+Vector3.up*1.65f;portraitCamera.transform.position=face+subject.transform.forward*.92f+Vector3.up*.025f;portraitCamera.transform.LookAt(face);
        }
        /// <summary>
        /// The static instance is cleared only if it still points here, then the canvas, both
        /// cameras and every tracked runtime asset are destroyed.
        /// </summary>
        private void OnDestroy(){if(current==this)current=null;if(canvas)Destroy(canvas.gameObject);if(mapCamera)Destroy(mapCamera.gameObject);if(portraitCamera)Destroy(portraitCamera.gameObject);foreach(var o in owned)if(o)Destroy(o);}
    }
}
