/*
 * Builds a screen-space overlay HUD entirely in code and keeps it in step with the player each
 * frame. The HUD includes an action bar with health and mana orbs, a portrait with survival bars,
 * a minimap, chat, a menu window, a world atlas, and a dock with backpack and journal windows.
 * Initialize must run first: it loads fonts and frame sprites, creates the canvas, then calls the
 * builders, which store widget references in fields. Update and LateUpdate do nothing until
 * controls reports Ready. After that, Update refreshes readouts from controls, the player,
 * NetworkWorld, the survival component and the Cozy modules, and handles hotkeys, while LateUpdate
 * moves the map and portrait cameras and the atlas marker. Pointer-catching rects are collected in
 * blocks for the static PointerBlocked query, and runtime assets in owned are destroyed with the
 * canvas and cameras in OnDestroy.
 */
using MeldeMex.Net;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Order 300 makes Unity run this component's Update and LateUpdate after scripts with a lower
    /// execution order, so the readouts see values those scripts wrote earlier in the same frame.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class SurfaceHud : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned artwork. A missing texture is tolerated: Art shows a clear image in
        /// its place, and AtlasFrame skips it.
        /// </summary>
        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
        /// <summary>
        /// Filled in by Initialize from this GameObject, adding the component when none is present.
        /// </summary>
        public SurfaceSurvivalReadout survival;
        Image coldFill, foodFill;
        TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText;
        RectTransform coldArea, foodArea, protectionArea, tooltip;
        RectTransform dock, bagWindow, journalWindow, dockTip;
        TMP_Text dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody;
        public SurfaceControls controls;
        public Canvas canvas;
        public RectTransform root;
        /// <summary>
        /// Static handle behind Typing and PointerBlocked; set by Initialize and cleared by
        /// OnDestroy only while it still points at this instance.
        /// </summary>
        static SurfaceHud current;
        TMP_FontAsset font, titleFont;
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
        CozyTimeModule cozyTime;
        CozyWeatherModule cozyWeather;
        /// <summary>
        /// Time.time after which Update blanks the notice line; Notify sets it three seconds ahead.
        /// </summary>
        float noticeUntil;
        /// <summary>
        /// Frame on which a chat line was submitted. Update will not reactivate the field on Return
        /// in that frame, so the Enter press that submitted does not reopen chat at once.
        /// </summary>
        int chatSentFrame = -1;
        /// <summary>
        /// Screen areas paired with tooltip text; UpdateDock tests them in insertion order and the
        /// first hit wins.
        /// </summary>
        readonly List<(RectTransform area, string text)> dockHints = new();
        /// <summary>
        /// bagItems and bagQuantities are parallel lists indexed by inventory slot 0–39; spellRows
        /// holds the eight spellbook entries that OpenJournal shows only for the spellbook.
        /// </summary>
        readonly List<Image> bagItems = new(); readonly List<TMP_Text> bagQuantities = new(); readonly List<GameObject> spellRows = new();
        /// <summary>
        /// journalSection is -1 when no journal page is open, otherwise 0 spellbook, 1 quest log, 2
        /// social. An empty bagSelection means nothing is selected.
        /// </summary>
        int journalSection = -1; string bagSelection = "";
        /// <summary>
        /// Corners of the playable area as fractions of the atlas image, paired with the
        /// world-space x/z bounds below, for RegionalPosition.
        /// </summary>
        public Vector2 regionalSouthWest = new(.13f, .085f), regionalNorthEast = new(.42f, .3f);
        public Vector2 worldSouthWest = new(-250, -250), worldNorthEast = new(250, 250);
        /// <summary>
        /// The null checks let this be read safely before BuildAuxiliaryWindows has created the
        /// windows.
        /// </summary>
        public bool AuxiliaryOpen => (bagWindow && bagWindow.gameObject.activeSelf) ||
            (journalWindow && journalWindow.gameObject.activeSelf);
        /// <summary>
        /// Resetting journalSection makes the next OpenJournal call open a page rather than treat
        /// it as a repeat press that closes it.
        /// </summary>
        public void CloseAuxiliary()
        {
            if (bagWindow) bagWindow.gameObject.SetActive(false);
            if (journalWindow) journalWindow.gameObject.SetActive(false);
            journalSection = -1;
        }
        /// <summary>
        /// Lays out the bottom-right dock: six shortcut buttons, the backpack button and four empty
        /// bag slots, each registering a hover hint in dockHints.
        /// </summary>
        void BuildDock()
        {
            dock = Rect(root, "Bags and shortcuts", -170, 77, 316, 126, new Vector2(1, 0));
            // Adding the dock to blocks makes PointerBlocked report the cursor anywhere over it.
            // Rect anchors children at the parent's bottom-left with a centred pivot, so a fill at
            // (w/2, h/2) of size (w, h) covers the whole parent.
            blocks.Add(dock); Fill(dock, "Dock shadow", 158, 63, 316, 126, new Color(.025f, .035f, .043f, .78f));
            MetalFrame(dock, 322, 130);
            string[] names = { "Character · C", "Spellbook · P", "Quest log · L", "World atlas · M", "Social · O", "Game menu · Escape" };
            string[] letters = { "C", "P", "L", "M", "O", "Esc" };
            // An empty entry gets a drawn SurfaceDockGlyph instead of a loaded icon texture.
            string[] icons = { "hero", "", "", "map", "", "menu" };
            for (int index = 0; index < 6; index++)
            {
                // A per-iteration copy for the click closure; capturing the for variable itself
                // would make every button see its final value.
                int i = index;
                var button = Button(dock, "", 26 + index * 53, 98, 40, 40, () =>
                {
                    // Shortcut 0 opens equipment (section 1), 3 toggles the atlas (2), 5 opens the
                    // controls page (3). The rest map to journal pages: 1→spellbook, 2→quest log,
                    // 4→social.
                    if (i == 0) Open(1); else if (i == 3) Open(2); else if (i == 5) Open(3);
                    else OpenJournal(i == 1 ? 0 : i == 2 ? 1 : 2);
                });
                button.name = "Shortcut " + names[index];
                MetalFrame(button.transform, 44, 44);
                if (icons[i] != "") DockArt(button.transform, Resources.Load<Texture2D>("Icons/menu_" + icons[i]), 0, 5, 27, 27);
                else
                {
                    var glyph = Rect(button.transform, "Shortcut emblem", 0, 5, 25, 25, Vector2.one * .5f).gameObject.AddComponent<SurfaceDockGlyph>();
                    // Uses the same mapping as the click handler, so glyph kind 0, 1 or 2 matches
                    // the journal page the button opens.
                    glyph.kind = i == 1 ? 0 : i == 2 ? 1 : 2; glyph.color = Gold; glyph.raycastTarget = false;
                }
                Text(button.transform, letters[index], 0, -13, 38, 14, 10, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
                dockHints.Add((button.GetComponent<RectTransform>(), names[index]));
            }
            var bag = Button(dock, "", 43, 33, 60, 45, ToggleBackpack); bag.name = "Backpack button";
            MetalFrame(bag.transform, 66, 51);
            DockArt(bag.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9, 3, 31, 31);
            Text(bag.transform, "B", 20, 13, 16, 16, 11, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
            // Placeholder text; UpdateDock rewrites it every frame with the count of occupied
            // slots.
            bagCount = Text(bag.transform, "0 / 40", 4, -15, 58, 15, 10, TextAlignmentOptions.Center, null, Vector2.one * .5f);
            dockHints.Add((bag.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            for (int i = 0; i < 4; i++)
            {
                int slot = i + 1;
                // Bag slots sit at x 107, 163, 219 and 275. The selection is written after
                // ToggleBackpack because ToggleBackpack clears bagSelection; the other order would
                // lose the message.
                var empty = Button(dock, "", 107 + (i * 56), 33, 44, 45, () => { if (!bagWindow.gameObject.activeSelf) ToggleBackpack(); bagSelection = "Bag slot " + slot + " · No bag equipped"; });
                empty.name = "Empty bag slot " + slot;
                MetalFrame(empty.transform, 48, 51);
                // The bag icon is tinted dim grey and translucent to read as an empty slot.
                DockArt(empty.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0, 4, 28, 28).color = new Color(.45f, .48f, .5f, .4f);
                Text(empty.transform, "+", 0, 3, 30, 30, 19, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                Text(empty.transform, slot.ToString(), 0, -14, 30, 16, 10, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                dockHints.Add((empty.GetComponent<RectTransform>(), "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }
        /// <summary>
        /// Centring both anchors makes x and y offsets from the parent's centre instead of Rect's
        /// default bottom-left corner.
        /// </summary>
        Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        { var image = Art(parent, texture, x, y, w, h); image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * .5f; return image; }
        /// <summary>
        /// Shared builder for dock-side panels: the panel goes into blocks, gets an opaque backing
        /// and a carved frame 8 units larger than the panel so the border overhangs the edge.
        /// </summary>
        RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h, Vector2 anchor)
        {
            var panel = Rect(root, name, x, y, w, h, anchor); blocks.Add(panel); Fill(panel, "Dark iron backing", w / 2, h / 2, w, h, new Color(.025f, .034f, .04f, .98f));
            MetalFrame(panel, w + 8, h + 8); return panel;
        }
        void BuildAuxiliaryWindows()
        {
            // Anchored to the bottom-right corner, above the dock.
            bagWindow = AuxiliaryWindow("Backpack window", -253, 376, 470, 460, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172, 422, 260, 35, 23, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398, 422, 80, 28, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235, 378, 380, 27, 15, TextAlignmentOptions.Center, Silver);
            // Forty cells in an 8-column by 5-row grid with a 48-unit pitch. Slot 19 lands in
            // column 3, row 2, at x 65+144=209, y 326-96=230.
            for (int i = 0; i < 40; i++)
            {
                int slot = i;
                var cell = Button(bagWindow, "", 65 + (i % 8) * 48, 326 - (i / 8) * 48, 42, 42, () => SelectBagItem(slot));
                cell.name = "Inventory slot " + i; Fill(cell.transform, "Slot lower edge", 0, -20, 42, 1, Silver, Vector2.one * .5f);
                var item = Rect(cell.transform, "Item emblem", 0, 0, 26, 26, Vector2.one * .5f).gameObject.AddComponent<Image>();
                // Item emblems start hidden; UpdateDock shows them and applies the catalog tint
                // for occupied slots.
                item.color = Silver; item.raycastTarget = false; item.gameObject.SetActive(false); bagItems.Add(item);
                bagQuantities.Add(Text(cell.transform, "", 8, -10, 28, 15, 11, TextAlignmentOptions.Right, null, Vector2.one * .5f));
            }
            bagFooter = Text(bagWindow, "", 235, 82, 420, 24, 14, TextAlignmentOptions.Center, Gold);
            // Wrapping is switched on here because Text creates every label as single-line with
            // ellipsis.
            bagDetail = Text(bagWindow, "", 235, 42, 420, 52, 14, TextAlignmentOptions.Center, null); bagDetail.textWrappingMode = TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);

            // Centred on screen; one window serves all three journal pages, and OpenJournal swaps
            // its title and body.
            journalWindow = AuxiliaryWindow("Journal window", 0, 25, 610, 500, Vector2.one * .5f);
            journalTitle = Text(journalWindow, "SPELLBOOK", 282, 460, 470, 40, 25, TextAlignmentOptions.Center, Gold);
            Button(journalWindow, "Close", 548, 460, 80, 28, CloseAuxiliary);
            journalBody = Text(journalWindow, "", 305, 258, 540, 320, 17, TextAlignmentOptions.TopLeft, null);
            journalBody.textWrappingMode = TextWrappingModes.Normal;
            // Eight spell entries in two columns and four rows. Entry i shares names[i] and
            // kinds[i] with action slot i, so its icon matches the bar button.
            for (int i = 0; i < 8; i++)
            {
                int slot = i, row = i / 2, column = i % 2;
                // Clicking an entry only posts a notice naming the matching action slot; it does
                // not cast.
                var entry = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258, 64, () => Notify(names[slot] + " · Use action slot " + (slot + 1)));
                entry.name = "Spellbook " + names[i];
                DockArt(entry.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), -99, 0, 40, 40);
                Text(entry.transform, names[i], 24, 10, 170, 27, 15, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(entry.transform, "Action slot " + (i + 1), 24, -14, 170, 22, 12, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
                spellRows.Add(entry.gameObject);
            }
            Text(journalWindow, "", 305, 55, 535, 25, 14, TextAlignmentOptions.Center);
            journalWindow.gameObject.SetActive(false);

            // The tooltip panel is hidden at start and positioned above the dock.
            dockTip = AuxiliaryWindow("Dock tooltip", -184, 189, 342, 84, new Vector2(1, 0));
            // AuxiliaryWindow registers every panel in blocks; removing the tooltip keeps it from
            // counting as HUD under the pointer in PointerBlocked.
            blocks.Remove(dockTip); dockTipText = Text(dockTip, "", 171, 42, 312, 66, 14, TextAlignmentOptions.Center);
            dockTipText.textWrappingMode = TextWrappingModes.Normal; dockTip.gameObject.SetActive(false);
        }
        public void ToggleBackpack()
        {
            // The target state is read before CloseAuxiliary hides the window, otherwise the
            // toggle would always open. The menu window and atlas are also closed so only one
            // large panel is visible.
            bool open = !bagWindow.gameObject.activeSelf; CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            bagSelection = ""; bagWindow.gameObject.SetActive(open);
        }
        public void OpenJournal(int section)
        {
            // Pressing the key of the page already showing closes the journal. With the quest log
            // open, L gives open=false, so everything is closed and nothing reopens.
            bool open = !journalWindow.gameObject.activeSelf || journalSection != section; CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
            if (!open) return;
            journalSection = section; journalWindow.gameObject.SetActive(true);
            // Spell rows appear only on the spellbook page, and the free-text body only on the
            // other pages.
            foreach (var row in spellRows) row.SetActive(section == 0);
            journalTitle.text = section == 0 ? "SPELLBOOK" : section == 1 ? "QUEST LOG" : "SOCIAL";
            journalBody.gameObject.SetActive(section != 0);
            // Every section other than 1 receives the social text; on the spellbook page the body
            // is hidden anyway.
            journalBody.text = section == 1
                ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available."
                : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }
        void SelectBagItem(int slot)
        {
            // Slots beyond the array or holding null are reported as empty. The message appears on
            // the next UpdateDock pass via bagSelection.
            var items = NetworkWorld.InventoryItems;
            bagSelection = items != null && slot < items.Length && items[slot] != null
                ? ItemCatalog.Name(items[slot].id) + " ×" + items[slot].count : "Empty inventory slot";
        }
        void UpdateDock()
        {
            // Runs every frame from Update. It mirrors NetworkWorld.InventoryItems into the 40
            // cells and updates the dock tooltip.
            var items = NetworkWorld.InventoryItems; int carried = 0;
            for (int i = 0; i < bagItems.Count; i++)
            {
                bool has = items != null && i < items.Length && items[i] != null;
                // A stack count appears only for stacks larger than one, so single items show a
                // bare emblem.
                bagItems[i].gameObject.SetActive(has); bagQuantities[i].text = has && items[i].count > 1 ? items[i].count.ToString() : "";
                if (has) { carried++; bagItems[i].color = ItemCatalog.Tint(items[i].id); }
            }
            // carried counts occupied slots, not stack sizes: three slots holding five items each
            // read "3 / 40". Gold appears only while NetworkWorld.Active.
            bagCount.text = carried + " / 40"; bagFooter.text = NetworkWorld.Active ? "Gold " + NetworkWorld.Gold + "   ·   " + carried + " / 40 spaces" : "Offline inventory · " + carried + " / 40 spaces";
            // An explicit selection wins; otherwise an empty bag and a bag with items get
            // different prompts.
            bagDetail.text = bagSelection.Length > 0 ? bagSelection : carried == 0 ? "Your backpack is empty." : "Select an item to inspect it.";
            bool hovering = false;
            // The loop stops at the first hint under the mouse, so if areas overlapped, the
            // earlier-registered one would supply the text.
            foreach (var hint in dockHints) if (RectTransformUtility.RectangleContainsScreenPoint(hint.area, Input.mousePosition)) { hovering = true; dockTipText.text = hint.text; break; }
            // The dock tooltip is suppressed whenever the atlas, the menu window or a backpack or
            // journal window is open.
            dockTip.gameObject.SetActive(hovering && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf && !AuxiliaryOpen);
        }
        /// <summary>
        /// Shared palette. Text falls back to TextColor when no colour is passed, and Button uses
        /// Iron for its face.
        /// </summary>
        static readonly Color Iron = new(.06f, .07f, .08f, .96f), Silver = new(.6f, .62f, .63f), TextColor = new(.88f, .88f, .84f), Gold = new(.85f, .71f, .43f);
        /// <summary>
        /// Every rect that should swallow pointer input: panels plus each Button image.
        /// PointerBlocked scans this list.
        /// </summary>
        readonly List<RectTransform> blocks = new();
        /// <summary>
        /// Sprites, materials, fonts and render textures created at runtime, destroyed in
        /// OnDestroy.
        /// </summary>
        readonly List<Object> owned = new();
        /// <summary>
        /// One cooldown label and one shade per action-bar button, ten in all. Update writes only
        /// the first eight, which are the castable slots.
        /// </summary>
        readonly List<TMP_Text> cooldowns = new();
        readonly List<Image> shades = new();
        /// <summary>
        /// Parallel arrays indexed by action slot. kinds picks the icon resource number for that
        /// slot, so slot 2 loads spell_4.
        /// </summary>
        readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 };
        /// <summary>
        /// Chat history as TextMeshPro rich text; SendChat appends to it and keeps only the last
        /// four lines.
        /// </summary>
        string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        /// <summary>
        /// Screen-point test with no camera, which is how rects on a ScreenSpaceOverlay canvas are
        /// hit-tested.
        /// </summary>
        bool hovering(RectTransform area) => RectTransformUtility.RectangleContainsScreenPoint(area, Input.mousePosition);
        /// <summary>
        /// True while the chat field has focus. Update skips all hotkeys then, and other code can
        /// read it statically.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;
        /// <summary>
        /// Reports false when no HUD exists or its canvas is disabled. activeInHierarchy excludes
        /// rects inside hidden windows, so a closed atlas does not block clicks.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled) return false;
            return current.blocks.Any(r => r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }
        /// <summary>
        /// Core layout helper. The default anchor is the parent's bottom-left with a centred pivot,
        /// so (x, y) places the centre of a (w, h) box measured from that corner. SetParent with
        /// false keeps these values local.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            var item = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); item.SetParent(parent, false);
            Vector2 a = anchor ?? Vector2.zero; item.anchorMin = a; item.anchorMax = a; item.pivot = Vector2.one * .5f;
            item.anchoredPosition = new Vector2(x, y); item.sizeDelta = new Vector2(w, h); return item;
        }
        /// <summary>
        /// Fills are created non-raycast so decorative layers never intercept clicks; Button and
        /// the chat field turn raycasting back on for their own image.
        /// </summary>
        Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null)
        { var i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>(); i.color = c; i.raycastTarget = false; return i; }
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16, TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null, bool heading = false)
        {
            // Height is raised to at least 1.6 times the font size. A size-25 title requested 35
            // tall becomes 40, while a size-19 label in a 42-tall box keeps 42.
            var t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>();
            // The title font and wider letter spacing apply to sizes of 18 and up or when heading
            // is set; all other text uses the body font.
            t.font = size >= 18 || heading ? titleFont : font; t.text = value; t.fontSize = size; t.alignment = align; t.color = color ?? TextColor; t.raycastTarget = false;
            // Labels default to a single line that truncates with an ellipsis; callers that need
            // paragraphs switch wrapping on afterwards.
            t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
            t.outlineWidth = .09f; t.outlineColor = new Color(0, 0, 0, .95f);
            if (size >= 18 || heading) t.characterSpacing = 1.2f;
            return t;
        }
        Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            // When the texture is missing, the image keeps its layout but is made fully clear, so
            // the HUD still builds.
            var i = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                // Crop rectangles are given against a 2056×765 baseline and scaled to the texture.
                Rect source = crop ?? new Rect(0, 0, tex.width, tex.height);
                // With the bar crop (0, 160, 2056, 490) and a 4112×1530 texture, both scale
                // factors are 2, giving the source rect (0, 320, 4112, 980).
                if (crop.HasValue) { float sx = tex.width / 2056f, sy = tex.height / 765f; source = new Rect(source.x * sx, source.y * sy, source.width * sx, source.height * sy); }
                // Each call creates a new sprite; it goes into owned so OnDestroy can release it.
                var sprite = Sprite.Create(tex, source, Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect); owned.Add(sprite); i.sprite = sprite;
            }
            else i.color = Color.clear;
            return i;
        }
        Button Button(Transform p, string name, float x, float y, float w, float h, System.Action action)
        {
            // Fill disables raycasting, so it is re-enabled here for the image that acts as the
            // button's hit area.
            var image = Fill(p, name, x, y, w, h, Iron); image.raycastTarget = true;
            // ColorBlock tints multiply the graphic colour, so a highlight above 1 brightens the
            // dark iron face on hover. The lambda wrapper adapts the System.Action to the onClick
            // listener.
            var b = image.gameObject.AddComponent<Button>(); b.targetGraphic = image; var colors = b.colors; colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f); colors.pressedColor = new Color(.7f, .8f, .9f); b.colors = colors; b.onClick.AddListener(() => action());
            // Only labelled buttons at least 70 wide get the full carved frame; icon and small
            // buttons get a one-unit silver top edge.
            if (w >= 70 && name.Length > 0) MetalFrame(image.transform, w + 8, h + 8);
            else Fill(image.transform, "top edge", 0, h / 2 - 1, w, 1, Silver, Vector2.one * .5f);
            // Labels of ten characters or fewer are uppercased in the heading font at size 13, so
            // "Close" shows as CLOSE and "Body armor" as BODY ARMOR. Longer labels keep their case
            // at size 15.
            Text(image.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h, name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one * .5f, name.Length <= 10);
            blocks.Add(image.rectTransform);
            return b;
        }
        /// <summary>
        /// Tracks the material in owned so it is destroyed with the HUD.
        /// </summary>
        Material Mat(Shader shader) { var m = new Material(shader); owned.Add(m); return m; }
        /// <summary>
        /// Applies the shared disc material, so disc must exist before any call; Initialize creates
        /// it before running the builders.
        /// </summary>
        RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        { var i = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>(); i.texture = tex; i.material = disc; i.raycastTarget = false; return i; }
        /// <summary>
        /// Resources.Load returns null for a missing asset, and callers check the result before
        /// using it.
        /// </summary>
        Texture2D Wiki(string name) => Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);
        RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            // Creates the gold heading arrow; LateUpdate rotates it with the hero's yaw on both
            // the minimap and the atlas.
            var pointer = Rect(parent, "Player heading", x, y, size, size);
            Graphic triangle = pointer.gameObject.AddComponent<SurfaceMapPointer>();
            triangle.color = new Color(1f, .86f, .28f); triangle.raycastTarget = false;
            // The Outline is offset down and right to read as a drop shadow under the arrow.
            var shadow = pointer.gameObject.AddComponent<Outline>(); shadow.effectColor = new Color(0, 0, 0, .9f); shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return pointer;
        }
        public void Show() { if (canvas) canvas.enabled = true; }
        /// <summary>
        /// Call order matters. Fonts and frame sprites must load before any builder, since Text and
        /// MetalFrame read them. The canvas must exist before root is used, and disc before Round.
        /// </summary>
        public void Initialize(SurfaceControls c)
        {
            controls = c; current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium")); owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular")); owned.Add(titleFont);
            var wiki = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // Both sprites are cut from one sheet. The Vector4 border (left, bottom, right, top)
            // keeps the carved corners unstretched when images use Image.Type.Sliced.
            panelFrame = Sprite.Create(wiki, new Rect(634, 789, 612, 248), Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect, new Vector4(70, 55, 70, 55));
            slimFrame = Sprite.Create(wiki, new Rect(631, 260, 623, 116), Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect, new Vector4(80, 32, 80, 32));
            owned.Add(panelFrame); owned.Add(slimFrame);
            var go = new GameObject("RUNEWARD HUD v06", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Overlay mode draws on top of the 3D view without a camera; sorting order 55 decides
            // stacking against other overlay canvases.
            canvas = go.GetComponent<Canvas>(); root = (RectTransform)go.transform; canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 55;
            // All layout numbers in this class are reference units for 1600×900. A match of .5
            // blends width and height scaling on other aspect ratios.
            var scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
            // Buttons and the chat field need an EventSystem; one is created only when the scene
            // lacks it.
            if (!FindAnyObjectByType<EventSystem>()) new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette", .15f);
            survival = GetComponent<SurfaceSurvivalReadout>();
            if (!survival) survival = gameObject.AddComponent<SurfaceSurvivalReadout>();
            if (survival.MockData && !survival.HasData) survival.SetPreview(false);
            // Builders run in this order; Menus also builds the dock, atlas and auxiliary windows,
            // so later panels sit above earlier ones in sibling order.
            Bottom(); Portrait(); Map(); Panels(); Menus(); BuildTooltip(); BuildBreath();
            // First lookup of the Cozy modules; Update may replace them every frame from the
            // environment object.
            cozyTime = FindAnyObjectByType<CozyTimeModule>(); cozyWeather = FindAnyObjectByType<CozyWeatherModule>();
        }
        void Bottom()
        {
            // Anchored and pivoted at bottom-centre so the bar grows up from the screen's lower
            // edge. Health and mana get separate material instances so their _Fill values stay
            // independent.
            var bottom = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(.5f, 0)); bottom.pivot = new Vector2(.5f, 0); blocks.Add(bottom); healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color", new Color(.46f, .018f, .018f));
            manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color", new Color(.014f, .12f, .5f));
            Fill(bottom, "Health", 96, 104, 125, 125, Color.white).material = healthMat;
            Fill(bottom, "Mana", 784, 104, 125, 125, Color.white).material = manaMat;
            for (int i = 0; i < 10; i++)
            {
                // Ten slots spaced 52.25 units apart: slot 0 at x 205, slot 9 at 675.25. The loop
                // index is copied for the click closure.
                int n = i; float x = 205 + i * 52.25f; var b = Button(bottom, "", x, 72, 43, 43, () => Cast(n));
                if (i < 8)
                {
                    var icon = Resources.Load<Texture2D>("Icons/spell_" + kinds[i]);
                    var artImage = Art(b.transform, icon, 0, 0, 40, 40); artImage.rectTransform.anchorMin = Vector2.one * .5f;
                    // Art has just appended its image as the button's last child, so this sets
                    // that image's anchorMax and completes centring the spell icon.
                    b.transform.GetChild(b.transform.childCount - 1).GetComponent<RectTransform>().anchorMax = Vector2.one * .5f;
                }
                // The shade starts fully transparent; Update darkens it while the matching ability
                // is on cooldown.
                var shade = Fill(b.transform, "Cooldown", 0, 0, 41, 41, new Color(0, 0, 0, 0), Vector2.one * .5f); shades.Add(shade);
                cooldowns.Add(Text(b.transform, "", 0, 0, 42, 42, 19, TextAlignmentOptions.Center, null, Vector2.one * .5f));
            }
            // The bar artwork is added after the buttons, so it draws above them. Clicks still
            // reach the buttons because the art image does not raycast.
            Art(bottom, barArt, 440, 105, 880, 210, new Rect(0, 160, 2056, 490));
            // Key captions follow the number row: slots 0–8 read 1–9 and the tenth reads 0.
            for (int i = 0; i < 10; i++) Text(bottom, i == 9 ? "0" : (i + 1).ToString(), 205 + i * 52.25f, 42, 40, 18, 12);
            hp = Text(bottom, "100 / 100", 96, 104, 119, 26, 15); mp = Text(bottom, "100 / 100", 784, 104, 119, 26, 15);
            Text(bottom, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            // Parented to root, not the bar, and sits just above the bar; Notify writes it.
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(.5f, 0));
        }
        void BuildBreath()
        {
            // Anchored to the top-centre of the screen and hidden until UpdateBreath finds a
            // reason to show it.
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(.5f, 1));
            Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(.02f, .055f, .06f, .94f));
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18, new Color(.1f, .38f, .45f));
            // With a left pivot, width changes keep the left edge fixed. At x 30 and full width
            // 300 the fill spans 30 to 330 inside the 360-wide panel.
            breathFill.rectTransform.pivot = new Vector2(0, .5f);
            var sheen = Fill(breathFill.transform, "Air sheen", 0, 6, 300, 2, new Color(.49f, .8f, .82f, .46f), new Vector2(0, .5f));
            sheen.rectTransform.pivot = new Vector2(0, .5f);
            var frame = Fill(breathPanel, "Engraved breath frame", 180, 22, 360, 44, Color.white);
            frame.sprite = slimFrame; frame.type = Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 2; frame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18, TextAlignmentOptions.Center, Gold);
            breathLabel.characterSpacing = 1.3f; breathPanel.gameObject.SetActive(false);
        }
        void UpdateBreath()
        {
            SurfaceBreath breath = controls.breath;
            // The meter shows while submerged, and also after surfacing until breath is within .05
            // of capacity, so recovery stays visible. It is always hidden while dead.
            bool visible = !controls.dead && (controls.submerged || breath.remaining < breath.capacity - .05f);
            breathPanel.gameObject.SetActive(visible); if (!visible) return;
            // The fill and its sheen child share one width, 300 times the fraction: half a breath
            // gives 150.
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * breath.Fraction);
            ((RectTransform)breathFill.transform.GetChild(0)).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * breath.Fraction);
            // Below 20 percent the fill turns orange-red as a warning.
            breathFill.color = breath.Fraction < .2f ? new Color(.72f, .22f, .08f) : new Color(.18f, .56f, .64f);
            // Label priority: drowning first, then a rounded-up countdown while submerged (12.2 s
            // shows 13s), then the recovery text.
            breathLabel.text = breath.IsDrowning ? "DROWNING" : controls.submerged ? "BREATH · " + Mathf.CeilToInt(breath.remaining) + "s" : "CATCHING BREATH";
        }
        void MetalFrame(Transform p, float width, float height)
        {
            var image = Fill(p, "Carved iron frame", 0, 0, width, height, new Color(.9f, .93f, .95f), Vector2.one * .5f);
            // A pixelsPerUnitMultiplier of 4 draws the sliced border at a quarter of its sprite
            // size. fillCenter false leaves the middle hollow so content shows through.
            image.sprite = panelFrame; image.type = Image.Type.Sliced; image.pixelsPerUnitMultiplier = 4; image.fillCenter = false;
        }
        void Portrait()
        {
            // Anchored and pivoted top-left, 18 units in from the screen corner.
            var panel = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0, 1)); panel.pivot = new Vector2(0, 1); blocks.Add(panel);
            // The portrait camera renders into this texture, and Round shows it through the disc
            // material.
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 }; owned.Add(portraitTexture);
            var portrait = Round(panel, "Live Viking portrait", portraitTexture, 55, -55, 82); portrait.rectTransform.anchorMin = portrait.rectTransform.anchorMax = new Vector2(0, 1);
            var ring = Art(panel, ringArt, 55, -55, 109, 109); ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0, 1);
            Text(panel, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0, 1));
            // Cold and hunger bars stack at y -52 and -84 beside the portrait.
            SurvivalBar(panel, "Cold", coldArt, -52, new Color(.2f, .52f, .69f), out coldArea, out coldFill, out coldLabel);
            SurvivalBar(panel, "Hunger", foodArt, -84, new Color(.63f, .32f, .11f), out foodArea, out foodFill, out foodLabel);
            // The protection box is in blocks so hovering it both blocks world clicks and triggers
            // the survival tooltip.
            protectionArea = Rect(panel, "Cold protection", 393, -52, 67, 30, new Vector2(0, 1)); blocks.Add(protectionArea);
            Fill(protectionArea, "Protection inset", 33.5f, 15, 67, 30, Iron);
            Graphic shield = Rect(protectionArea, "Protection shield", 13, 15, 21, 24).gameObject.AddComponent<SurfaceShield>(); shield.color = Silver; shield.raycastTarget = false;
            protectionLabel = Text(protectionArea, "—", 43, 15, 34, 26, 13);
            status = Text(panel, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver, new Vector2(0, 1));
            Text(panel, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0, 1));
            // The portrait camera renders only layer 29, like the map camera. Clip planes of
            // .025–1.7 limit it to geometry right in front of the face.
            var cameraObject = new GameObject("New Viking portrait camera"); portraitCamera = cameraObject.AddComponent<Camera>(); portraitCamera.targetTexture = portraitTexture; portraitCamera.clearFlags = CameraClearFlags.SolidColor; portraitCamera.backgroundColor = new Color(.075f, .09f, .105f); portraitCamera.fieldOfView = 26; portraitCamera.nearClipPlane = .025f; portraitCamera.farClipPlane = 1.7f; portraitCamera.cullingMask = 1 << 29; portraitCamera.allowHDR = false;
        }
        void SurvivalBar(RectTransform parent, string label, Texture2D art, float y, Color color, out RectTransform area, out Image fill, out TMP_Text text)
        {
            // The area is registered in blocks and returned through out, so UpdateSurvival can
            // hit-test it for the tooltip.
            area = Rect(parent, label + " indicator", 233, y, 236, 27, new Vector2(0, 1)); blocks.Add(area);
            Fill(area, "Metal rim", 118, 13.5f, 236, 27, new Color(.31f, .34f, .36f));
            Fill(area, "Inset", 118, 13.5f, 232, 23, Iron);
            // Full fill width is 201 with a left pivot; UpdateSurvival resizes it from the left
            // edge.
            fill = Fill(area, label + " fill", 29, 13.5f, 201, 17, color); fill.rectTransform.pivot = new Vector2(0, .5f);
            // Only the label "Hunger" selects the food glyph and gold colour; any other label gets
            // the cold style.
            var glyph = Rect(area, label + " symbol", 15, 13.5f, 20, 20).gameObject.AddComponent<SurfaceSurvivalGlyph>(); glyph.food = label == "Hunger";
            glyph.color = label == "Hunger" ? Gold : new Color(.56f, .81f, .96f); glyph.raycastTarget = false;
            Fill(area, "Inner highlight", 130, 23, 205, 1, new Color(.72f, .76f, .78f, .55f));
            Fill(area, "Lower bevel", 130, 3, 205, 1, new Color(0, 0, 0, .85f));
            text = Text(area, label + " —", 134, 13.5f, 193, 25, 13, TextAlignmentOptions.Left);
        }
        void BuildTooltip()
        {
            // Pivoted top-left, below the portrait, and hidden until a survival area is hovered.
            tooltip = Rect(root, "Survival tooltip", 132, -183, 358, 154, new Vector2(0, 1)); tooltip.pivot = new Vector2(0, 1);
            Fill(tooltip, "Tooltip metal", 179, 77, 358, 154, Silver);
            Fill(tooltip, "Tooltip inset", 179, 77, 354, 150, Iron);
            tooltipText = Text(tooltip, "", 179, 77, 328, 126, 14, TextAlignmentOptions.TopLeft); tooltipText.textWrappingMode = TextWrappingModes.Normal;
            tooltip.gameObject.SetActive(false);
        }
        void UpdateSurvival()
        {
            // Without survival data, both bars collapse to zero width and labels show a dash.
            bool has = survival && survival.HasData;
            // Values are clamped only for width: a cold exposure of .4 gives 80.4 units, while the
            // label prints the unclamped percentage.
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (has ? Mathf.Clamp01(survival.ColdExposure) : 0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (has ? Mathf.Clamp01(survival.FoodRemaining) : 0));
            coldLabel.text = has ? "Cold · " + (survival.ColdExposure * 100).ToString("0") + "%" : "Cold —";
            foodLabel.text = has ? "Hunger · " + survival.HungerStage : "Hunger —";
            protectionLabel.text = has ? survival.ProtectionPoints.ToString("0") : "—";
            coldLabel.color = has && survival.ColdDanger ? new Color(1, .56f, .32f) : TextColor;
            foodLabel.color = has && survival.HungerDanger ? new Color(1, .56f, .32f) : TextColor;
            // Hovering any of the three survival areas shows the tooltip, unless the atlas or menu
            // window is open.
            bool hover = (hovering(coldArea) || hovering(foodArea) || hovering(protectionArea)) && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(hover);
            if (!hover) return;
            // Text priority: a generic explanation without data, then protection, then cold, with
            // hunger as the fallback when the pointer is over the food bar.
            tooltipText.text = !has ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs."
                : hovering(protectionArea) ? "Cold protection\n" + survival.ProtectionPoints.ToString("0") + " points from equipment and buffs.\n" + survival.Factors
                : hovering(coldArea) ? "Cold exposure · " + survival.ColdStage + "\n" + survival.TemperatureTrend + "\n" + survival.Factors
                : "Hunger · " + survival.HungerStage + "\nFood remaining: " + (survival.FoodRemaining * 100).ToString("0") + "%\n" + survival.Factors;
        }
        void Map()
        {
            // Anchored to the top-right corner of the screen.
            var panel = Rect(root, "Runic minimap", -152, -194, 280, 288, new Vector2(1, 1)); blocks.Add(panel);
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 }; owned.Add(mapTexture);
            // The live map texture is clipped to a disc, and the ring artwork is layered over it.
            Round(panel, "Map", mapTexture, 140, 146, 207); Art(panel, ringArt, 140, 146, 270, 270);
            // Centred on the map; the hero always sits at the centre because the map camera
            // follows them.
            mapArrow = Pointer(panel, 140, 146, 22);
            var time = Art(panel, Wiki("day"), 251, 40, 26, 26); timeIcon = time;
            var weatherIcon = Art(panel, Wiki("fog"), 29, 40, 26, 26); this.weatherIcon = weatherIcon;
            clock = Text(panel, "", 229, 13, 110, 22, 12);
            weather = Text(panel, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            Text(panel, "Whalebone Shore", 140, 316, 280, 30, 18, TextAlignmentOptions.Center, Gold).name = "Location title";
            // "−" widens the orthographic view by 20, up to 180; "+" narrows it by 20, down to 25.
            // From the default 70, three presses of + give 50, 30, 25.
            Button(panel, "−", 244, 90, 23, 23, () => mapCamera.orthographicSize = Mathf.Min(180, mapCamera.orthographicSize + 20));
            Button(panel, "+", 244, 118, 23, 23, () => mapCamera.orthographicSize = Mathf.Max(25, mapCamera.orthographicSize - 20));
            // Orthographic top-down view. LateUpdate keeps it 120 units above the hero looking
            // straight down, inside the 210 far clip.
            var cameraObject = new GameObject("Norse HUD map camera"); mapCamera = cameraObject.AddComponent<Camera>(); mapCamera.orthographic = true; mapCamera.orthographicSize = 70;
            mapCamera.targetTexture = mapTexture; mapCamera.nearClipPlane = .1f; mapCamera.farClipPlane = 210; mapCamera.cullingMask = 1 << 29; mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.1f, .15f, .17f); mapCamera.allowHDR = false;
        }
        void Panels()
        {
            var quest = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1, 1)); blocks.Add(quest);
            Fill(quest, "Quest shade", 141, 52, 282, 104, new Color(.025f, .03f, .035f, .63f));
            Text(quest, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(quest, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            // With the default bottom-left anchor and a zero pivot, (18, 20) is the panel's own
            // bottom-left corner.
            var chatPanel = Rect(root, "Local chat", 18, 20, 310, 165); chatPanel.pivot = Vector2.zero; blocks.Add(chatPanel);
            Fill(chatPanel, "Chat shade", 155, 82, 310, 165, new Color(.018f, .025f, .03f, .64f));
            Text(chatPanel, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(chatPanel, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft); chat.textWrappingMode = TextWrappingModes.Normal;
            // Raycasting is enabled so the input field can be clicked to focus.
            var field = Fill(chatPanel, "Chat input", 155, 20, 286, 30, new Color(.025f, .035f, .045f, .9f)); field.raycastTarget = true;
            input = field.gameObject.AddComponent<TMP_InputField>();
            var text = Text(field.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left, null, Vector2.one * .5f);
            // The typed-text label serves as both viewport and text component of the field.
            input.textViewport = text.rectTransform; input.textComponent = text;
            var placeholderText = Text(field.transform, "Enter: local message", 0, 0, 266, 28, 14, TextAlignmentOptions.Left, Silver, Vector2.one * .5f); input.placeholder = placeholderText;
            // Enter in the focused field submits to SendChat.
            input.onSubmit.AddListener(SendChat);
        }
        void SendChat(string value)
        {
            // Blank input adds nothing, but the field is still cleared and released below.
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Angle brackets are swapped for look-alike characters so player text cannot
                // inject TextMeshPro rich-text tags into the log.
                log += "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                // Only the last four lines are kept: with six lines, two are skipped. The two-line
                // greeting is partly pushed out by the third message.
                string[] lines = log.Split('\n'); log = string.Join("\n", lines.Skip(System.Math.Max(0, lines.Length - 4))); chat.text = log;
            }
            // Clearing selection releases focus so hotkeys work again. The frame number stops
            // Update from reopening chat on the same Enter press.
            input.text = ""; input.DeactivateInputField(); EventSystem.current.SetSelectedGameObject(null); chatSentFrame = Time.frameCount;
        }
        void Menus()
        {
            // The dock is built first; the menu window, atlas and auxiliary windows follow, so
            // they draw above the dock.
            BuildDock();
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * .5f); blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(.025f, .035f, .043f, .98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft); windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            // Each equipment button flips a flag, asks controls to apply equipment, then reopens
            // section 1 so the text reflects the change.
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            Button(window, "Split / full screen", 130, 90, 200, 33, () => controls.SetSplit(!controls.world.split));
            // Switches the movement set and refreshes the equipment page, which reports the active
            // movement style.
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            // One button alternates between death and revival depending on controls.dead.
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
        }
        void BuildAtlas()
        {
            // Full-screen panel in blocks, hidden until Open(2) or M toggles it.
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * .5f); blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(.026f, .03f, .035f, .98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            // The marker is a child of the 650×650 region image at its bottom-left anchor, so
            // LateUpdate's anchoredPosition is in image units from that corner.
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            regionMarker = Pointer(regionImage, 0, 0, 22);
            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            Text(worldMap, "Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live", 850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft); regionPosition.textWrappingMode = TextWrappingModes.Normal;
            // Enlarges the marker to 1.5 times its size and posts a notice.
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () => { regionMarker.localScale = Vector3.one * 1.5f; Notify("Your gold arrow marks the current position"); });
            Text(worldMap, "M or Escape to close", 850, 213, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            // The two frames split the 1040-wide panel: the left covers 0 to 899.46 and the right
            // the remaining 140.54, meeting at x 899.46.
            AtlasFrame(atlasLeft, 0, 899.4595f, 1);
            AtlasFrame(atlasRight, 899.4595f, 140.54053f, 2);
            worldMap.gameObject.SetActive(false);
        }
        void AtlasFrame(Texture2D texture, float x, float width, int sibling)
        {
            if (!texture) return;
            var frame = Rect(worldMap, "Classic atlas frame", x + width / 2, 395, width, 790);
            // Both frames show the texture's vertical band from .1523 to 1.0; the right one also
            // uses only the left .625 of its width. The grey tint darkens them behind the content.
            var image = frame.gameObject.AddComponent<RawImage>(); image.texture = texture; image.uvRect = new Rect(0, .15234375f, texture == atlasRight ? .625f : 1, .84765625f); image.color = new Color(.42f, .47f, .51f, 1f); image.raycastTarget = false;
            // Sibling indices 1 and 2 put the frames just after the backing and under every later
            // atlas element.
            frame.SetSiblingIndex(sibling);
        }
        public Vector2 RegionalPosition(Vector3 world)
        {
            // InverseLerp maps world x and z into 0–1 within the configured bounds and clamps, so
            // positions outside the bounds stick to the edge.
            Vector2 normalised = new(Mathf.InverseLerp(worldSouthWest.x, worldNorthEast.x, world.x), Mathf.InverseLerp(worldSouthWest.y, worldNorthEast.y, world.z));
            // With the defaults, the world origin normalises to (.5, .5) and maps to (.275, .1925)
            // of the regional image.
            return new Vector2(Mathf.Lerp(regionalSouthWest.x, regionalNorthEast.x, normalised.x), Mathf.Lerp(regionalSouthWest.y, regionalNorthEast.y, normalised.y));
        }
        public void Open(int section)
        {
            // Opening any menu section first hides the backpack and journal windows.
            CloseAuxiliary();
            // Section 2 toggles the atlas and hides the menu window.
            if (section == 2) { worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf); window.gameObject.SetActive(false); return; }
            // Any section other than 1 or 2 shows the controls page.
            window.gameObject.SetActive(true); windowTitle.text = section == 1 ? "VIKING • EQUIPMENT" : "CONTROLS";
            windowText.text = section == 1
                ? "Body armor: " + (controls.armor ? "equipped" : "removed") + "\nBelt: " + (controls.belt ? "equipped" : "removed") + "\nWeapon: " + (controls.weapon ? "Twinwolf Runeblade" : "unequipped") + "\nHelmet and cloak: empty\nMovement: " + (controls.third ? "purchased Nordic" : "fitted Classic")
                : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";
        }
        public void Cast(int n)
        {
            // Only the eight supported abilities are active; empty action slots remain inert.
            if (n >= 8) { Notify("Empty action slot"); return; }
            // Dead players are stopped before the player is looked up.
            if (controls.dead) { Notify("Revive before using abilities"); return; }
            var player = controls.world.player;
            // Each slot calls its own Try method on the player; slot 7 falls through to healing.
            bool casted = n switch
            {
                0 => player.TryCast(),
                1 => player.TryNova(),
                2 => player.TryThunder(),
                3 => player.TryIce(),
                4 => player.TryInvisible(),
                5 => player.TryLight(),
                6 => player.TryPortal(),
                _ => player.TryHeal(),
            };
            // Success shows the spell name; failure gives one generic reason line.
            Notify(casted ? names[n] : "Ability unavailable — check target, resource or cooldown");
        }
        /// <summary>
        /// Replaces any current notice and keeps it for three seconds.
        /// </summary>
        public void Notify(string value) { notice.text = value; noticeUntil = Time.time + 3; }
        void Update()
        {
            // Nothing runs until controls reports Ready. Show then re-enables the canvas every
            // frame in case something disabled it.
            if (!controls || !controls.Ready || !canvas) return;
            Show(); UpdateSurvival(); UpdateBreath(); UpdateDock();
            // While chat has focus, none of these keys act, so typing letters does not open
            // windows.
            if (!Typing)
            {
                // Return focuses chat except in the frame that just submitted a line.
                if (Input.GetKeyDown(KeyCode.Return) && Time.frameCount != chatSentFrame) input.ActivateInputField();
                if (Input.GetKeyDown(KeyCode.C)) Open(1);
                if (Input.GetKeyDown(KeyCode.B)) ToggleBackpack();
                if (Input.GetKeyDown(KeyCode.P)) OpenJournal(0);
                if (Input.GetKeyDown(KeyCode.L)) OpenJournal(1);
                if (Input.GetKeyDown(KeyCode.O)) OpenJournal(2);
                if (Input.GetKeyDown(KeyCode.M)) Open(2);
                // Escape closes the top layer first: auxiliary windows, then the atlas (also
                // resetting map zoom to 70), then the menu window. With nothing open, it shows the
                // controls page.
                if (Input.GetKeyDown(KeyCode.Escape)) { if (AuxiliaryOpen) CloseAuxiliary(); else if (worldMap.gameObject.activeSelf) { worldMap.gameObject.SetActive(false); mapCamera.orthographicSize = 70; } else if (window.gameObject.activeSelf) window.gameObject.SetActive(false); else Open(3); }
                // KeyCode.Alpha1 through Alpha8 are consecutive values, so i maps key 1 to slot 0
                // through key 8 to slot 7.
                for (int i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Cast(i);
            }
            var player = controls.world.player;
            // The health orb empties while dead. Mana is divided by a fixed 100, matching the "/
            // 100" label.
            healthMat.SetFloat("_Fill", controls.dead ? 0 : player.Health / player.MaxHealth); manaMat.SetFloat("_Fill", player.Mana / 100);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(player.Health)) + " / " + Mathf.CeilToInt(player.MaxHealth); mp.text = Mathf.CeilToInt(player.Mana) + " / 100";
            // A state of Idle reads as Ready; dead and swimming override the state text.
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state) + (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            // Cooldowns listed in action-slot order, so index i feeds slot i's label and shade.
            float[] c = { player.Cooldown, player.NovaCooldown, player.ThunderCooldown, player.IceCooldown, player.InvisCooldown, player.LightCooldown, player.PortalCooldown, player.HealCooldown };
            // Above .05 seconds the slot shows rounded-up seconds under a 65 percent shade: 2.3
            // shows 3.
            for (int i = 0; i < 8; i++) { cooldowns[i].text = c[i] > .05f ? Mathf.CeilToInt(c[i]).ToString() : ""; shades[i].color = new Color(0, 0, 0, c[i] > .05f ? .65f : 0); }
            var world = FindAnyObjectByType<WestfallEnvironmentComparison>();
            // Each frame the Cozy modules are re-read from the environment comparison object when
            // it exposes one, replacing those found in Initialize.
            if (world && world.cozy) { cozyTime = world.cozy.GetComponentInChildren<CozyTimeModule>(true); cozyWeather = world.cozy.GetComponentInChildren<CozyWeatherModule>(true); }
            if (cozyTime)
            {
                var now = cozyTime.currentTime;
                clock.text = now.ToString() + (cozyTime.perennialProfile.pauseTime ? " · fixed" : "");
                // Hours before 6 or from 18 onward select the night icon.
                var dayIcon = Wiki(now.hours < 6 || now.hours >= 18 ? "night" : "day");
                // A new sprite is built only when the texture changes, because every SetIcon call
                // adds a sprite to owned.
                if (dayIcon && timeIcon.sprite?.texture != dayIcon) SetIcon(timeIcon, dayIcon);
            }
            else
            {
                clock.text = "—";
            }
            WeatherProfile current = cozyWeather ? cozyWeather.ecosystem.currentWeather : null;
            string n = current ? current.name.ToLowerInvariant() : "";
            // Keywords are tested in order, so blizzard wins over snow and rain over gale. A
            // profile named "Heavy Rain" yields the rainy icon, and a name with no match falls
            // back to clear sky.
            string icon = n.Contains("blizzard") ? "blizzard" : n.Contains("snow") ? "snowfall" : n.Contains("rain") ? "rainy" : n.Contains("gale") || n.Contains("storm") ? "gale" : n.Contains("cloud") || n.Contains("fog") ? "fog" : "clear-sky";
            // Without a current weather profile, the readout shows a dash and the icon is left
            // unchanged.
            weather.text = !current ? "—" : icon == "fog" ? "Cloudy" : icon == "clear-sky" ? "Clear" : icon == "snowfall" ? "Snow" : icon == "rainy" ? "Rain" : icon == "gale" ? "Gale" : "Blizzard";
            var weatherTexture = Wiki(icon);
            if (current && weatherTexture) { if (weatherIcon.sprite?.texture != weatherTexture) SetIcon(weatherIcon, weatherTexture); }
        }
        /// <summary>
        /// Creates a full-texture sprite and records it in owned for cleanup.
        /// </summary>
        void SetIcon(Image i, Texture2D tex)
        { var spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * .5f); owned.Add(spr); i.sprite = spr; }
        /// <summary>
        /// Runs after Update so cameras and markers follow the hero's position for this frame.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera) return;
            var hero = controls.Hero;
            // The UI arrow is rotated by the negated yaw, because a UI z rotation is
            // counter-clockwise on screen while yaw turns clockwise seen from above.
            mapCamera.transform.SetPositionAndRotation(hero.position + Vector3.up * 120, Quaternion.Euler(90, 0, 0)); mapArrow.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y);
            // The marker position is the regional fraction times the image size: (.275, .1925) on
            // 650×650 gives (178.75, 125.13). The readout shows x percent and the inverted y
            // percent, here about 27.5 / 80.8.
            if (regionMarker) { Vector2 p = RegionalPosition(hero.position); regionMarker.anchoredPosition = Vector2.Scale(p, regionImage.sizeDelta); regionMarker.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y); regionPosition.text = "Your position\n" + (p.x * 100).ToString("F1") + " / " + ((1 - p.y) * 100).ToString("F1"); }
            // Portrait camera sits in front of the avatar and looks at its head.
            Transform head = controls.subjects[controls.third ? 2 : 1].GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "bone_Head" || t.name == "head");
            // Aims slightly above a bone named bone_Head or head; without such a bone it aims 1.65
            // above the hero's root.
            Vector3 target = head ? head.position + Vector3.up * .06f : hero.position + Vector3.up * 1.65f;
            // The camera is placed .92 ahead of the target along the hero's forward and then
            // turned back with LookAt, so it faces the avatar's face.
            portraitCamera.transform.position = target + hero.forward * .92f + Vector3.up * .025f; portraitCamera.transform.LookAt(target);
        }
        /// <summary>
        /// The static handle is cleared only when it still refers to this instance. The canvas,
        /// both cameras and every object in owned are destroyed.
        /// </summary>
        void OnDestroy() { if (current == this) current = null; if (canvas) Destroy(canvas.gameObject); if (mapCamera) Destroy(mapCamera.gameObject); if (portraitCamera) Destroy(portraitCamera.gameObject); foreach (var o in owned) if (o) Destroy(o); }
    }
}
