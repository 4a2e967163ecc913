/*
 * Builds a complete screen-space HUD at runtime and refreshes it every frame from the player
 * controls, the survival readout, the network inventory and the Cozy time and weather modules.
 * Initialize must run first: it loads fonts, frames and materials, creates the canvas and builds
 * every panel through the small Rect, Fill, Text, Art and Button helpers. Update then redraws
 * bars, cooldowns, survival, breath, dock, clock and weather and handles hotkeys, while LateUpdate
 * moves the minimap and portrait cameras and the atlas marker. The menu window, atlas, backpack
 * and journal close one another, and a static instance lets other code ask whether the HUD is
 * capturing typing or the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeMex.Net;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Update and LateUpdate run after components with a lower execution-order value, including
    /// those left at the default of zero.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class VoyageHud : MonoBehaviour
    {
        /// <summary>
        /// The tooltip is shown by UpdateDock whenever the cursor is over one of the areas in
        /// dockHints.
        /// </summary>
        RectTransform dock, bagWindow, journalWindow, dockTip;
        TMP_Text dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody;
        /// <summary>
        /// Pairs each dock button with its tooltip text. UpdateDock walks the list in insertion
        /// order and shows the first area that contains the cursor.
        /// </summary>
        readonly List<(RectTransform area, string text)> dockHints = new();
        /// <summary>
        /// Holds one item emblem and one quantity label per backpack cell, both indexed 0 to 39 to
        /// match NetworkWorld.InventoryItems.
        /// </summary>
        readonly List<Image> bagItems = new();
        readonly List<TMP_Text> bagQuantities = new();
        readonly List<GameObject> spellRows = new();
        /// <summary>
        /// Records which journal section is showing: 0 spellbook, 1 quest log, 2 social, -1 closed.
        /// OpenJournal uses it to tell a repeat press, which closes, from a switch to another
        /// section.
        /// </summary>
        int journalSection = -1;
        /// <summary>
        /// An empty string means nothing is selected, so UpdateDock shows a default hint instead.
        /// </summary>
        string bagSelection = "";

        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
        public VoyageSurvivalReadout survival;
        Image coldFill, foodFill;
        TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText;
        RectTransform coldArea, foodArea, protectionArea, tooltip;

        public VoyageControls controls;
        public Canvas canvas;
        public RectTransform root;
        /// <summary>
        /// Set in Initialize and cleared in OnDestroy. The static Typing and PointerBlocked checks
        /// read HUD state through it.
        /// </summary>
        static VoyageHud current;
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
        RectTransform mapArrow;
        RectTransform breathPanel;
        Image breathFill; TMP_Text breathLabel;
        CozyTimeModule cozyTime;
        CozyWeatherModule cozyWeather;
        float noticeUntil;
        int chatSentFrame = -1;

        /// <summary>
        /// Fractions of the regional artwork, from its bottom-left corner, that the world rectangle
        /// below maps onto.
        /// </summary>
        public Vector2 regionalSouthWest = new(0.13f, 0.085f), regionalNorthEast = new(0.42f, 0.30f);
        /// <summary>
        /// World-space X/Z bounds that RegionalPosition maps into the regional fractions above.
        /// </summary>
        public Vector2 worldSouthWest = new(-250f, -250f), worldNorthEast = new(250f, 250f);
        /// <summary>
        /// Every rect that should stop world clicks. PointerBlocked tests the mouse against each
        /// active entry. Every Button adds itself here, and the panels add their outer rect.
        /// </summary>
        readonly List<RectTransform> blocks = new();
        /// <summary>
        /// Runtime-created sprites, materials, fonts and render textures, all destroyed in
        /// OnDestroy.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new();
        /// <summary>
        /// One cooldown label and one dark shade per action-bar slot, ten of each. Update refreshes
        /// only the first eight, which hold spells.
        /// </summary>
        readonly List<TMP_Text> cooldowns = new();
        readonly List<Image> shades = new();

        /// <summary>
        /// Indexed by action slot: names gives the spell label, and kinds gives the icon number
        /// loaded as Icons/spell_N. Slot 6, for example, shows "Portal" with icon spell_2.
        /// </summary>
        readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 };
        string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";

        static readonly Color Iron = new(.06f, .07f, .08f, .96f);
        static readonly Color Silver = new(.6f, .62f, .63f);
        static readonly Color TextColor = new(.88f, .88f, .84f);
        static readonly Color Gold = new(.85f, .71f, .43f);

        /// <summary>
        /// True when the backpack or the journal is showing. The menu window and the atlas are not
        /// counted here.
        /// </summary>
        public bool AuxiliaryOpen => (bagWindow && bagWindow.gameObject.activeSelf) || (journalWindow && journalWindow.gameObject.activeSelf);

        /// <summary>
        /// Resetting journalSection matters: without it, the next OpenJournal for the same section
        /// would read as a repeat press and stay closed.
        /// </summary>
        public void CloseAuxiliary()
        {
            if (bagWindow) bagWindow.gameObject.SetActive(false);
            if (journalWindow) journalWindow.gameObject.SetActive(false);
            journalSection = -1;
        }

        /// <summary>
        /// Builds the bottom-right dock with six shortcut buttons, the backpack button and four
        /// empty bag slots, each registered in dockHints for hover text.
        /// </summary>
        void BuildDock()
        {
            dock = Rect(root, "Bags and shortcuts", -170, 77, 316, 126, new Vector2(1, 0));
            blocks.Add(dock);
            Fill(dock, "Dock shadow", 158, 63, 316, 126, new Color(.025f, .035f, .043f, .78f));
            MetalFrame(dock, 322, 130);
            string[] hints = { "Character · C", "Spellbook · P", "Quest log · L", "World atlas · M", "Social · O", "Game menu · Escape" };
            string[] keys = { "C", "P", "L", "M", "O", "Esc" };
            string[] icons = { "hero", "", "", "map", "", "menu" };
            // The shortcuts sit 53 units apart from x = 26, so the sixth, Escape, is at 26 + 5 ×
            // 53 = 291.
            for (int i = 0; i < 6; i++)
            {
                int index = i;
                var shortcut = Button(dock, "", 26 + i * 53, 98, 40, 40, () =>
                {
                    // Shortcuts 0, 3 and 5 open the character window, the atlas and the controls
                    // window. Indices 1, 2 and 4 open journal sections 0, 1 and 2. The index is
                    // copied per iteration so each lambda keeps its own value.
                    if (index == 0) Open(1);
                    else if (index == 3) Open(2);
                    else if (index == 5) Open(3);
                    else OpenJournal(index == 1 ? 0 : index == 2 ? 1 : 2);
                });
                shortcut.name = "Shortcut " + hints[i];
                MetalFrame(shortcut.transform, 44, 44);
                // Shortcuts with an icon name use a texture from Resources. The others get a
                // VoyageDockGlyph whose kind is chosen with the same 1→0, 2→1, otherwise 2 mapping
                // as the journal section.
                if (icons[i] != "") DockArt(shortcut.transform, Resources.Load<Texture2D>("Icons/menu_" + icons[i]), 0, 5, 27, 27);
                else
                {
                    var glyph = Rect(shortcut.transform, "Shortcut emblem", 0, 5, 25, 25, Vector2.one * .5f).gameObject.AddComponent<VoyageDockGlyph>();
                    glyph.kind = index == 1 ? 0 : index == 2 ? 1 : 2;
                    glyph.color = Gold;
                    glyph.raycastTarget = false;
                }
                Text(shortcut.transform, keys[i], 0, -13, 38, 14, 10, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
                dockHints.Add((shortcut.GetComponent<RectTransform>(), hints[i]));
            }
            // The bagCount label created below shows the used count, which UpdateDock rewrites
            // every frame.
            var backpack = Button(dock, "", 43, 33, 60, 45, ToggleBackpack);
            backpack.name = "Backpack button";
            MetalFrame(backpack.transform, 66, 51);
            DockArt(backpack.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9, 3, 31, 31);
            Text(backpack.transform, "B", 20, 13, 16, 16, 11, TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
            bagCount = Text(backpack.transform, "0 / 40", 4, -15, 58, 15, 10, TextAlignmentOptions.Center, null, Vector2.one * .5f);
            dockHints.Add((backpack.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            // Bag-slot clicks open the backpack only if it is closed, then set the selection text.
            // bagWindow is built later, in BuildAuxiliaryWindows, which is fine because it is read
            // only when the lambda runs.
            for (int j = 0; j < 4; j++)
            {
                int slot = j + 1;
                var bag = Button(dock, "", 107 + j * 56, 33, 44, 45, () =>
                {
                    if (!bagWindow.gameObject.activeSelf) ToggleBackpack();
                    bagSelection = "Bag slot " + slot + " · No bag equipped";
                });
                bag.name = "Empty bag slot " + slot;
                MetalFrame(bag.transform, 48, 51);
                DockArt(bag.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0, 4, 28, 28).color = new Color(.45f, .48f, .5f, .4f);
                Text(bag.transform, "+", 0, 3, 30, 30, 19, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                Text(bag.transform, slot.ToString(), 0, -14, 30, 16, 10, TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                dockHints.Add((bag.GetComponent<RectTransform>(), "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }

        /// <summary>
        /// Re-anchors an Art image to the centre of its parent, so x and y become offsets from the
        /// button's middle rather than from its bottom-left corner.
        /// </summary>
        Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        {
            var image = Art(parent, texture, x, y, w, h);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * .5f;
            return image;
        }

        /// <summary>
        /// Creates a backed, framed panel on the root and adds it to blocks. Callers that must not
        /// block clicks remove it again.
        /// </summary>
        RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h, Vector2 anchor)
        {
            var r = Rect(root, name, x, y, w, h, anchor); blocks.Add(r);
            Fill(r, "Dark iron backing", w / 2, h / 2, w, h, new Color(.025f, .034f, .04f, .98f));
            MetalFrame(r, w + 8, h + 8);
            return r;
        }

        /// <summary>
        /// Builds the 40-cell backpack, the journal with eight spell rows, and the dock tooltip,
        /// leaving all three hidden.
        /// </summary>
        void BuildAuxiliaryWindows()
        {
            bagWindow = AuxiliaryWindow("Backpack window", -253, 376, 470, 460, new Vector2(1, 0));
            Text(bagWindow, "BACKPACK", 172, 422, 260, 35, 23, TextAlignmentOptions.Left, Gold);
            Button(bagWindow, "Close", 398, 422, 80, 28, () => bagWindow.gameObject.SetActive(false));
            Text(bagWindow, "Carried items", 235, 378, 380, 27, 15, TextAlignmentOptions.Center, Silver);
            // Lays out 8 columns by 5 rows, 48 units apart. Cell 13, for example, is column 5, row
            // 1, at (65 + 240, 326 − 48) = (305, 278).
            for (int i = 0; i < 40; i++)
            {
                int slot = i;
                var cell = Button(bagWindow, "", 65 + i % 8 * 48, 326 - i / 8 * 48, 42, 42, () => SelectBagItem(slot));
                cell.name = "Inventory slot " + i;
                Fill(cell.transform, "Slot lower edge", 0, -20, 42, 1, Silver, Vector2.one * .5f);
                var item = Rect(cell.transform, "Item emblem", 0, 0, 26, 26, Vector2.one * .5f).gameObject.AddComponent<Image>();
                item.color = Silver;
                item.raycastTarget = false;
                item.gameObject.SetActive(false);
                bagItems.Add(item);
                bagQuantities.Add(Text(cell.transform, "", 8, -10, 28, 15, 11, TextAlignmentOptions.Right, null, Vector2.one * .5f));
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
            // Spell rows form a two-column grid with 76 units between rows. Clicking a row only
            // posts a notice naming the action slot; casting happens through the action bar.
            for (int i = 0; i < 8; i++)
            {
                int slot = i;
                int row = i / 2, column = i % 2;
                var spell = Button(journalWindow, "", 160 + column * 285, 395 - row * 76, 258, 64, () => Notify(names[slot] + " · Use action slot " + (slot + 1)));
                spell.name = "Spellbook " + names[i];
                DockArt(spell.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), -99, 0, 40, 40);
                Text(spell.transform, names[i], 24, 10, 170, 27, 15, TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(spell.transform, "Action slot " + (i + 1), 24, -14, 170, 22, 12, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
                spellRows.Add(spell.gameObject);
            }
            Text(journalWindow, "", 305, 55, 535, 25, 14, TextAlignmentOptions.Center);
            journalWindow.gameObject.SetActive(false);

            dockTip = AuxiliaryWindow("Dock tooltip", -184, 189, 342, 84, new Vector2(1, 0));
            // The tooltip is taken out of blocks so that hovering it does not count as the pointer
            // being blocked.
            blocks.Remove(dockTip);
            dockTipText = Text(dockTip, "", 171, 42, 312, 66, 14, TextAlignmentOptions.Center);
            dockTipText.textWrappingMode = TextWrappingModes.Normal;
            dockTip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reads the state before CloseAuxiliary hides the backpack, so a second press closes it
        /// and a first press opens it. The menu window and the atlas are also hidden, so only one
        /// panel shows at a time.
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
        /// Pressing the key for the section already shown closes the journal. Pressing another
        /// section's key switches to it: with the quest log (1) open, L closes it, while P opens
        /// the spellbook.
        /// </summary>
        public void OpenJournal(int section)
        {
            bool open = !journalWindow.gameObject.activeSelf || journalSection != section;
            CloseAuxiliary();
            window.gameObject.SetActive(false);
            worldMap.gameObject.SetActive(false);
            if (!open) return;
            journalSection = section;
            journalWindow.gameObject.SetActive(true);
            // Spell rows show only for section 0, and the body text shows for the other sections;
            // any section other than 1 gets the social text.
            foreach (var row in spellRows) row.SetActive(section == 0);
            journalTitle.text = section == 0 ? "SPELLBOOK" : section == 1 ? "QUEST LOG" : "SOCIAL";
            journalBody.gameObject.SetActive(section != 0);
            journalBody.text = section == 1
                ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available."
                : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }

        /// <summary>
        /// Tolerates a null array, an array shorter than 40 and empty entries, so any cell can be
        /// clicked safely.
        /// </summary>
        void SelectBagItem(int slot)
        {
            var items = NetworkWorld.InventoryItems;
            bagSelection = items != null && slot < items.Length && items[slot] != null
                ? ItemCatalog.Name(items[slot].id) + " ×" + items[slot].count
                : "Empty inventory slot";
        }

        /// <summary>
        /// Refreshes all 40 backpack cells, the counts, the footer and the detail text, then picks
        /// the dock tooltip from the cursor position.
        /// </summary>
        void UpdateDock()
        {
            var items = NetworkWorld.InventoryItems;
            int used = 0;
            for (int i = 0; i < 40; i++)
            {
                // A cell counts as filled only when the array exists, is long enough and holds a
                // non-null item. Quantities show only for counts above 1, so a single item shows
                // no number.
                bool filled = items != null && i < items.Length && items[i] != null;
                bagItems[i].gameObject.SetActive(filled);
                bagQuantities[i].text = filled && items[i].count > 1 ? items[i].count.ToString() : "";
                if (filled)
                {
                    used++;
                    bagItems[i].color = ItemCatalog.Tint(items[i].id);
                }
            }
            bagCount.text = used + " / 40";
            bagFooter.text = NetworkWorld.Active ? "Gold " + NetworkWorld.Gold + "   ·   " + used + " / 40 spaces" : "Offline inventory · " + used + " / 40 spaces";
            // A selection wins. Otherwise the text depends on whether anything is carried at all.
            bagDetail.text = bagSelection.Length > 0 ? bagSelection : used == 0 ? "Your backpack is empty." : "Select an item to inspect it.";
            bool hovered = false;
            foreach (var hint in dockHints)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(hint.area, Input.mousePosition))
                {
                    hovered = true;
                    dockTipText.text = hint.text;
                    break;
                }
            }
            // Even while a shortcut is hovered, the tip stays hidden whenever the atlas, the menu
            // window, the backpack or the journal is open.
            dockTip.gameObject.SetActive(hovered && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf && !AuxiliaryOpen);
        }

        /// <summary>
        /// Lets gameplay input code skip hotkeys while the chat field has focus. It is false when
        /// no HUD instance exists.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;

        /// <summary>
        /// Returns false when there is no HUD or its canvas is disabled. Otherwise it is true if
        /// the mouse lies over any active rect in blocks, and destroyed entries are skipped.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled) return false;
            return current.blocks.Any(r => r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Every HUD element comes from here. The anchor defaults to the parent's bottom-left
        /// corner and the pivot is centred, so x and y place the element's centre. A panel of width
        /// w filled at (w/2, h/2) therefore covers it exactly.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            var a = anchor ?? Vector2.zero; r.anchorMin = a; r.anchorMax = a; r.pivot = Vector2.one * .5f; r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h); return r;
        }
        Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null) { var i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>(); i.color = c; i.raycastTarget = false; return i; }

        /// <summary>
        /// The GameObject is named after the initial text. Sizes of 18 or more, or heading = true,
        /// use the title font with wider spacing. Text is single-line with an ellipsis unless a
        /// caller turns wrapping on afterwards.
        /// </summary>
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16, TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null, bool heading = false)
        {
            // The height is raised to at least 1.6 × size so glyphs are not clipped. A size-18
            // label asked for 26 units tall becomes 28.8.
            var t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = (size >= 18f) || heading ? titleFont : font; t.text = value; t.fontSize = size; t.alignment = align; t.color = color ?? TextColor; t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis; t.outlineWidth = 0.09f; t.outlineColor = new Color(0,0,0,.95f);
            if (size >= 18f || heading) t.characterSpacing = 1.2f;
            return t;
        }

        /// <summary>
        /// A null texture yields a transparent placeholder, so missing art leaves no white box.
        /// </summary>
        Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            var image = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                var source = crop ?? new Rect(0, 0, tex.width, tex.height);
                // Crop rectangles are given in a 2056 × 765 reference space and scaled to the real
                // texture. On a 1028 × 765 texture, the crop (0, 160, 2056, 490) becomes (0, 160,
                // 1028, 490).
                if (crop.HasValue) { float sx = tex.width / 2056f, sy = tex.height / 765f; source = new Rect(source.x * sx, source.y * sy, source.width * sx, source.height * sy); }
                var sprite = Sprite.Create(tex, source, Vector2.one * .5f, 100f, 0, SpriteMeshType.FullRect);
                // Sprites made here are tracked in owned so OnDestroy can release them.
                owned.Add(sprite);
                image.sprite = sprite;
            }
            else image.color = Color.clear;
            return image;
        }

        /// <summary>
        /// The clickable area is the Iron fill itself. Labels of up to 10 characters are uppercased
        /// and styled as headings at size 13; longer ones keep their case at size 15. Every button
        /// joins blocks, including the small minimap zoom buttons.
        /// </summary>
        Button Button(Transform p, string name, float x, float y, float w, float h, Action action)
        {
            var i = Fill(p, name, x, y, w, h, Iron); i.raycastTarget = true;
            // A highlight colour above 1 brightens the Iron base on hover, and the pressed tint
            // cools it.
            var b = i.gameObject.AddComponent<Button>(); b.targetGraphic = i; var c = b.colors; c.highlightedColor = new Color(1.35f,1.35f,1.35f); c.pressedColor = new Color(.7f,.8f,.9f); b.colors = c; b.onClick.AddListener(() => action());
            // A button's edge is a metal frame.
            if (w >= 70 && name.Length > 0) MetalFrame(i.transform, w + 8, h + 8);
            else Fill(i.transform, "top edge", 0, h / 2 - 1, w, 1, Silver, Vector2.one * .5f);
            Text(i.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h, name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one * .5f, name.Length <= 10);
            blocks.Add(i.rectTransform);
            return b;
        }

        /// <summary>
        /// Materials are tracked in owned so OnDestroy releases them.
        /// </summary>
        Material Mat(Shader shader) { var m = new Material(shader); owned.Add(m); return m; }

        /// <summary>
        /// Draws a texture through the shared disc material. Initialize must create disc before any
        /// call here.
        /// </summary>
        RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        {
            var r = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>();
            r.texture = tex; r.material = disc; r.raycastTarget = false; return r;
        }

        /// <summary>
        /// Loads icons from a fixed Resources folder by file name. The clock and weather code pass
        /// names such as "day", "night" or "fog".
        /// </summary>
        Texture2D Wiki(string name) => Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);

        /// <summary>
        /// Builds the gold heading arrow used on both the minimap and the atlas. LateUpdate rotates
        /// it to match the hero's yaw.
        /// </summary>
        RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            var pointer = Rect(parent, "Player heading", x, y, size, size);
            var image = pointer.gameObject.AddComponent<VoyageMapPointer>();
            image.color = new Color(1f, .86f, .28f);
            image.raycastTarget = false;
            var outline = pointer.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, .9f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);
            return pointer;
        }

        public void Show() { if (canvas) canvas.enabled = true; }

        /// <summary>
        /// The fonts and the sliced frame sprites are created before any panel, because Text reads
        /// font and titleFont and MetalFrame and BuildBreath read panelFrame and slimFrame.
        /// </summary>
        public void Initialize(VoyageControls c)
        {
            controls = c; current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));
            owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));
            owned.Add(titleFont);
            var slicePack = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // The nine-slice borders (left, bottom, right, top) keep the frame corners unstretched
            // when the sprite is sized to any panel.
            panelFrame = Sprite.Create(slicePack, new Rect(634, 789, 612, 248), Vector2.one * .5f,
                100, 0, SpriteMeshType.FullRect, new Vector4(70, 55, 70, 55));
            slimFrame = Sprite.Create(slicePack, new Rect(631, 260, 623, 116), Vector2.one * .5f,
                100, 0, SpriteMeshType.FullRect, new Vector4(80, 32, 80, 32));
            owned.Add(panelFrame); owned.Add(slimFrame);
            // The overlay canvas with sortingOrder 55 draws above overlay canvases with lower
            // sorting orders.
            var canvasObject = new GameObject("RUNEWARD HUD v06", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = canvasObject.GetComponent<Canvas>(); root = (RectTransform)canvasObject.transform; canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 55;
            // Layout units refer to a 1600 × 900 screen, and width and height count equally when
            // the screen's aspect differs.
            var scaler = canvasObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600,900); scaler.matchWidthOrHeight = .5f;
            // Buttons and the chat field need an EventSystem to receive input, so one is created
            // if the scene has none.
            if (!FindAnyObjectByType<EventSystem>()) new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc"));
            disc.SetFloat("_Vignette", .15f);
            survival = GetComponent<VoyageSurvivalReadout>();
            if (!survival) survival = gameObject.AddComponent<VoyageSurvivalReadout>();
            // If the readout has mock data enabled but nothing to show yet, SetPreview(false) is
            // called before the first UpdateSurvival reads it.
            if (survival.MockData && !survival.HasData) survival.SetPreview(false);
            // Bottom must precede Update because it creates healthMat, the cooldown lists and
            // notice. Menus builds the dock, menu window, atlas and auxiliary windows that Open
            // and ToggleBackpack rely on. BuildTooltip and BuildBreath come after Portrait, which
            // sets up the survival rects they sit beside.
            Bottom(); Portrait(); Map(); Panels(); Menus();
            BuildTooltip();
            BuildBreath();
            cozyTime = FindAnyObjectByType<CozyTimeModule>();
            cozyWeather = FindAnyObjectByType<CozyWeatherModule>();
        }

        /// <summary>
        /// Builds the bottom action bar with the health and mana orbs, ten action slots, the bar
        /// artwork, key labels and the notice line.
        /// </summary>
        void Bottom()
        {
            // The bar is anchored and pivoted at the bottom centre, so it stays centred and 12
            // units above the screen's bottom edge.
            var b = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(.5f,0)); b.pivot = new Vector2(.5f,0);
            blocks.Add(b);
            healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color", new Color(.46f,.018f,.018f));
            manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color", new Color(.014f,.12f,.5f));
            Fill(b, "Health", 96,104,125,125, Color.white).material = healthMat;
            Fill(b, "Mana", 784,104,125,125, Color.white).material = manaMat;
            // Slots are 52.25 units apart starting at 205, so slot 9 sits at 205 + 9 × 52.25 =
            // 675.25. Only slots 0 to 7 get spell icons.
            for (int i = 0; i < 10; i++)
            {
                int n = i;
                float x = 205 + i * 52.25f;
                var button = Button(b, "", x, 72, 43, 43, () => Cast(n));
                if (i < 8)
                {
                    var icon = Art(button.transform, Resources.Load<Texture2D>("Icons/spell_" + kinds[i]), 0, 0, 40, 40);
                    icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = Vector2.one * .5f;
                }
                // Each slot has a fully transparent shade and an empty label that Update fills
                // while that slot's cooldown runs.
                shades.Add(Fill(button.transform, "Cooldown", 0, 0, 41, 41, new Color(0, 0, 0, 0), Vector2.one * .5f));
                cooldowns.Add(Text(button.transform, "", 0, 0, 42, 42, 19, TextAlignmentOptions.Center, null, Vector2.one * .5f));
            }
            // The bar art is added after the slots, so it draws over them. Because Fill turns off
            // raycasts on the art, clicks still reach the slot buttons underneath.
            Art(b, barArt, 440, 105, 880, 210, new Rect(0, 160, 2056, 490));
            // Key labels read 1 to 9 and then 0 for the tenth slot.
            for (int i = 0; i < 10; i++) Text(b, (i == 9 ? "0" : (i + 1).ToString()), 205 + i * 52.25f, 42, 40, 18, 12);
            hp = Text(b, "100 / 100", 96, 104, 119, 26, 15);
            mp = Text(b, "100 / 100", 784, 104, 119, 26, 15);
            Text(b, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(.5f, 0));
        }

        /// <summary>
        /// The breath meter hangs below the top centre of the screen. It is built hidden, and
        /// UpdateBreath decides each frame whether it shows.
        /// </summary>
        void BuildBreath()
        {
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(.5f, 1));
            Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(.020f,.055f,.060f,.94f));
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18, new Color(.100f,.38f,.45f));
            // A left pivot makes width changes shrink the bar toward its left end instead of
            // toward its centre.
            breathFill.rectTransform.pivot = new Vector2(0, .5f);
            Fill(breathFill.transform, "Air sheen", 0, 6, 300, 2, new Color(.49f,.80f,.82f,.46f), new Vector2(0, .5f)).rectTransform.pivot = new Vector2(0, .5f);
            var breathFrame = Fill(breathPanel, "Engraved breath frame", 180, 22, 360, 44, Color.white);
            breathFrame.sprite = slimFrame; breathFrame.type = Image.Type.Sliced; breathFrame.pixelsPerUnitMultiplier = 2f; breathFrame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18, TextAlignmentOptions.Center, Gold);
            breathLabel.characterSpacing = 1.3f;
            breathPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reads controls.breath every frame and resizes, recolours and relabels the meter.
        /// </summary>
        void UpdateBreath()
        {
            var b = controls.breath;
            // The meter stays visible after surfacing until the air is within 0.05 of capacity,
            // and it is always hidden while dead.
            bool show = !controls.dead && (controls.submerged || b.remaining < b.capacity - .05f);
            breathPanel.gameObject.SetActive(show);
            if (!show) return;
            // Both the fill and its sheen, child 0 and the only child, scale with the fraction. At
            // Fraction 0.5 both are 150 units wide, and below 0.2 the fill turns red.
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * b.Fraction);
            breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300 * b.Fraction);
            breathFill.color = b.Fraction < .2f ? new Color(.72f,.22f,.08f) : new Color(.18f,.56f,.64f);
            // Drowning takes priority. Submerged shows the remaining seconds rounded up, so 4.2 s
            // reads "BREATH · 5s". Surfaced but not refilled shows "CATCHING BREATH".
            breathLabel.text = b.IsDrowning ? "DROWNING" : controls.submerged ? "BREATH · " + Mathf.CeilToInt(b.remaining) + "s" : "CATCHING BREATH";
        }

        /// <summary>
        /// Draws only the border of the sliced panelFrame, centred on the parent. Callers pass a
        /// size a few units larger than the parent so the frame rings its edge.
        /// </summary>
        void MetalFrame(Transform p, float w, float h)
        {
            var edge = Fill(p, "Carved iron frame", 0, 0, w, h, new Color(.9f,.93f,.95f), Vector2.one * .5f);
            edge.sprite = panelFrame;
            edge.type = Image.Type.Sliced;
            // A multiplier of 4 draws the slice borders at a quarter of their sprite size, so a
            // 70-pixel border becomes 17.5 units.
            edge.pixelsPerUnitMultiplier = 4f;
            edge.fillCenter = false;
        }

        /// <summary>
        /// Builds the top-left player frame with the live portrait, the cold and hunger bars, the
        /// protection badge and the status line, plus the camera that renders the portrait.
        /// </summary>
        void Portrait()
        {
            var p = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0,1)); p.pivot = new Vector2(0,1);
            blocks.Add(p);
            // The portrait render texture is tracked in owned so OnDestroy releases it.
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 };
            owned.Add(portraitTexture);
            var portrait = Round(p, "Live Viking portrait", portraitTexture, 55, -55, 82);
            portrait.rectTransform.anchorMin = portrait.rectTransform.anchorMax = new Vector2(0,1);
            var rim = Art(p, ringArt, 55, -55, 109, 109);
            rim.rectTransform.anchorMin = rim.rectTransform.anchorMax = new Vector2(0,1);
            Text(p, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0,1));
            SurvivalBar(p, "Cold", coldArt, -52, new Color(.20f,.52f,.69f), out coldArea, out coldFill, out coldLabel);
            SurvivalBar(p, "Hunger", foodArt, -84, new Color(.63f,.32f,.11f), out foodArea, out foodFill, out foodLabel);
            protectionArea = Rect(p, "Cold protection", 393, -52, 67, 30, new Vector2(0, 1));
            blocks.Add(protectionArea);
            Fill(protectionArea, "Protection inset", 33.5f, 15, 67, 30, Iron);
            var shield = Rect(protectionArea, "Protection shield", 13, 15, 21, 24).gameObject.AddComponent<VoyageShield>();
            shield.color = Silver;
            shield.raycastTarget = false;
            protectionLabel = Text(protectionArea, "—", 43, 15, 34, 26, 13, TextAlignmentOptions.Center);
            status = Text(p, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver, new Vector2(0,1));
            Text(p, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0,1));

            portraitCamera = new GameObject("New Viking portrait camera").AddComponent<Camera>();
            portraitCamera.targetTexture = portraitTexture; portraitCamera.clearFlags = CameraClearFlags.SolidColor;
            portraitCamera.backgroundColor = new Color(.075f,.09f,.105f); portraitCamera.fieldOfView = 26;
            // The camera renders only layer 29, with a clip range of 0.025 to 1.7, so just the
            // nearby head area appears. LateUpdate moves it every frame.
            portraitCamera.nearClipPlane = .025f; portraitCamera.farClipPlane = 1.7f; portraitCamera.cullingMask = 1 << 29; portraitCamera.allowHDR = false;
        }

        /// <summary>
        /// Builds one labelled bar and hands its hover area, fill and label back through the out
        /// parameters. The area joins blocks.
        /// </summary>
        void SurvivalBar(RectTransform parent, string label, Texture2D art, float y, Color color, out RectTransform area, out Image fill, out TMP_Text text)
        {
            area = Rect(parent, label + " indicator", 233, y, 236, 27, new Vector2(0, 1));
            blocks.Add(area);
            Fill(area, "Metal rim", 118, 13.5f, 236, 27, new Color(.31f,.34f,.36f));
            Fill(area, "Inset", 118, 13.5f, 232, 23, Iron);
            fill = Fill(area, label + " fill", 29, 13.5f, 201, 17, color);
            // A left pivot lets UpdateSurvival set the width directly from 0 to 201 units.
            fill.rectTransform.pivot = new Vector2(0, .5f);
            var glyph = Rect(area, label + " symbol", 15, 13.5f, 20, 20).gameObject.AddComponent<VoyageSurvivalGlyph>();
            glyph.food = label == "Hunger";
            glyph.color = label == "Hunger" ? Gold : new Color(.56f, .81f, .96f);
            glyph.raycastTarget = false;
            Fill(area, "Inner highlight", 130, 23, 205, 1, new Color(.72f,.76f,.78f,.55f));
            Fill(area, "Lower bevel", 130, 3, 205, 1, new Color(0,0,0,.85f));
            text = Text(area, label + " —", 134, 13.5f, 193, 25, 13, TextAlignmentOptions.Left);
        }

        /// <summary>
        /// Builds the shared survival tooltip below the player frame, hidden until UpdateSurvival
        /// finds a hover.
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
        /// Updates both survival bars, their labels and colours, and the hover tooltip from the
        /// survival readout, falling back to dashes when there is no data.
        /// </summary>
        void UpdateSurvival()
        {
            bool Hovering(RectTransform r) => RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition);
            bool data = survival && survival.HasData;
            // Values are clamped to 0..1 before scaling to the 201-unit width. ColdExposure 0.37
            // gives a bar about 74 units wide.
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (data ? Mathf.Clamp01(survival.ColdExposure) : 0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201 * (data ? Mathf.Clamp01(survival.FoodRemaining) : 0));
            // The label uses the unclamped exposure, so 0.37 reads "Cold · 37%".
            coldLabel.text = data ? "Cold · " + (survival.ColdExposure * 100f).ToString("0") + "%" : "Cold —";
            foodLabel.text = data ? "Hunger · " + survival.HungerStage : "Hunger —";
            protectionLabel.text = data ? survival.ProtectionPoints.ToString("0") : "—";
            var danger = new Color(1f, .56f, .32f);
            coldLabel.color = data && survival.ColdDanger ? danger : TextColor;
            foodLabel.color = data && survival.HungerDanger ? danger : TextColor;
            // Each area is tested on its own. The text chain below gives protection priority over
            // cold, and hunger is the fallback.
            bool cold = Hovering(coldArea);
            bool food = Hovering(foodArea);
            bool protection = Hovering(protectionArea);
            bool visible = (cold || food || protection) && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(visible);
            // The tooltip is hidden while the atlas or the menu window is open. Without data, one
            // generic explanation is shown for all three areas.
            if (visible) tooltipText.text = !data
                ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs."
                : protection ? "Cold protection\n" + survival.ProtectionPoints.ToString("0") + " points from equipment and buffs.\n" + survival.Factors
                : cold ? "Cold exposure · " + survival.ColdStage + "\n" + survival.TemperatureTrend + "\n" + survival.Factors
                : "Hunger · " + survival.HungerStage + "\nFood remaining: " + (survival.FoodRemaining * 100f).ToString("0") + "%\n" + survival.Factors;
        }

        /// <summary>
        /// Builds the top-right minimap: a round render of the map camera, ring art, the heading
        /// arrow, clock and weather icons, and zoom buttons.
        /// </summary>
        void Map()
        {
            var m = Rect(root, "Runic minimap", -152, -194, 280, 288, new Vector2(1, 1));
            blocks.Add(m);
            // The 512 × 512 texture is filled by the orthographic mapCamera created below and
            // shown through the disc material.
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 };
            owned.Add(mapTexture);
            Round(m, "Map", mapTexture, 140, 146, 207);
            Art(m, ringArt, 140, 146, 270, 270);
            mapArrow = Pointer(m, 140, 146, 22);
            timeIcon = Art(m, Wiki("day"), 251, 40, 26, 26);
            weatherIcon = Art(m, Wiki("fog"), 29, 40, 26, 26);
            clock = Text(m, "", 229, 13, 110, 22, 12, TextAlignmentOptions.Center);
            weather = Text(m, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            Text(m, "Whalebone Shore", 140, 316, 280, 30, 18, TextAlignmentOptions.Center, Gold).name = "Location title";
            // The minus button zooms out in steps of 20, up to an orthographic size of 180.
            Button(m, "−", 244, 90, 23, 23, () => mapCamera.orthographicSize = Mathf.Min(180f, mapCamera.orthographicSize + 20f));
            // The plus button zooms in. From the default 70, three presses give 50, 30 and then
            // 25, the floor.
            Button(m, "+", 244, 118, 23, 23, () => mapCamera.orthographicSize = Mathf.Max(25f, mapCamera.orthographicSize - 20f));
            mapCamera = new GameObject("Norse HUD map camera").AddComponent<Camera>();
            mapCamera.orthographic = true; mapCamera.orthographicSize = 70;
            mapCamera.targetTexture = mapTexture;
            // Only layer 29 is drawn. The camera sits 120 units above the hero, so the 210-unit
            // far plane reaches 90 units below the hero's height.
            mapCamera.nearClipPlane = .1f; mapCamera.farClipPlane = 210; mapCamera.cullingMask = 1 << 29;
            mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.1f, .15f, .17f);
            mapCamera.allowHDR = false;
        }

        /// <summary>
        /// Builds the quest tracker placeholder and the local chat box with its input field.
        /// </summary>
        void Panels()
        {
            var quest = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1, 1));
            blocks.Add(quest);
            Fill(quest, "Quest shade", 141, 52, 282, 104, new Color(.025f, .03f, .035f, .63f));
            Text(quest, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(quest, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            var chatBox = Rect(root, "Local chat", 18, 20, 310, 165);
            chatBox.pivot = Vector2.zero;
            blocks.Add(chatBox);
            Fill(chatBox, "Chat shade", 155, 82, 310, 165, new Color(.018f, .025f, .03f, .64f));
            Text(chatBox, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(chatBox, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft);
            chat.textWrappingMode = TextWrappingModes.Normal;
            var field = Fill(chatBox, "Chat input", 155, 20, 286, 30, new Color(.025f, .035f, .045f, .9f));
            field.raycastTarget = true;
            input = field.gameObject.AddComponent<TMP_InputField>();
            var entry = Text(field.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left, null, Vector2.one * .5f);
            input.textViewport = entry.rectTransform;
            input.textComponent = entry;
            var placeholder = Text(field.transform, "Enter: local message", 0, 0, 266, 28, 14, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
            input.placeholder = placeholder;
            // Pressing Enter in the field submits its text to SendChat.
            input.onSubmit.AddListener(SendChat);
        }

        /// <summary>
        /// Appends a non-blank message to the chat log. Whether or not anything was sent, it then
        /// clears the field, drops focus and clears the selected UI object.
        /// </summary>
        void SendChat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Angle brackets are swapped for look-alike characters, so typed text cannot open
                // TextMeshPro rich-text tags.
                log += "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                var lines = log.Split('\n');
                // Only the last four lines are kept. The starting log has two lines, so the third
                // message pushes out the "Local preview" line.
                log = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 4)));
                chat.text = log;
            }
            input.text = "";
            input.DeactivateInputField();
            // Update would otherwise see the same Return press, now that the field is unfocused,
            // and reopen the input in the same frame.
            chatSentFrame = Time.frameCount;
            EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// The dock is built first, then the menu window, and BuildAtlas and BuildAuxiliaryWindows
        /// last.
        /// </summary>
        void Menus()
        {
            BuildDock();
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * .5f);
            blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(.025f, .035f, .043f, .98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft);
            windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            // The equipment buttons flip a flag on the controls, call Equipment to apply it, and
            // call Open(1) so the window text shows the new state.
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            // Each button here acts directly on VoyageControls. The revive and walk buttons choose
            // their action from the current state.
            Button(window, "Split / full screen", 130, 90, 200, 33, () => controls.SetSplit(!controls.world.split));
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
        }

        /// <summary>
        /// Builds the full-screen world atlas with the regional artwork, the position marker, the
        /// side text and optional frame textures, left hidden.
        /// </summary>
        void BuildAtlas()
        {
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * .5f);
            blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(.026f, .03f, .035f, .98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            // The marker uses the default bottom-left anchor of regionImage, so LateUpdate can
            // place it at a fraction times the image size.
            regionMarker = Pointer(regionImage, 0, 0, 22);
            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            Text(worldMap, "Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live", 850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft);
            regionPosition.textWrappingMode = TextWrappingModes.Normal;
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () =>
            {
                regionMarker.localScale = Vector3.one * 1.5f;
                Notify("Your gold arrow marks the current position");
            });
            Text(worldMap, "M or Escape to close", 850, 213, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            // The two widths add up to the atlas's 1040 units, so the frames run edge to edge. The
            // first is centred at 449.73.
            AtlasFrame(atlasLeft, 0, 899.4595f, 1);
            AtlasFrame(atlasRight, 899.4595f, 140.54053f, 2);
            worldMap.gameObject.SetActive(false);
        }

        /// <summary>
        /// Skips a missing texture. Otherwise it stretches a tinted RawImage over part of the
        /// atlas.
        /// </summary>
        void AtlasFrame(Texture2D texture, float x, float width, int sibling)
        {
            if (!texture) return;
            var frame = Rect(worldMap, "Classic atlas frame", x + width / 2, 395, width, 790);
            var image = frame.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            // The right frame shows only part of its texture's width. Both frames use the same
            // vertical band of their textures.
            image.uvRect = new Rect(0, 0.15234375f, texture == atlasRight ? 0.625f : 1f, 0.84765625f);
            image.color = new Color(.42f, .47f, .51f, 1f);
            image.raycastTarget = false;
            // Sibling indices 1 and 2 put the frames just after the backing, which is child 0, so
            // the title, artwork and text draw over them.
            frame.SetSiblingIndex(sibling);
        }

        /// <summary>
        /// Maps the hero's world X and Z to fractions of the regional artwork. With the defaults,
        /// world (250, y, 250) gives (0.42, 0.30).
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world)
        {
            // InverseLerp clamps, so positions outside the world bounds pin the marker to the edge
            // of the regional rectangle.
            var t = new Vector2(Mathf.InverseLerp(worldSouthWest.x, worldNorthEast.x, world.x), Mathf.InverseLerp(worldSouthWest.y, worldNorthEast.y, world.z));
            return new Vector2(Mathf.Lerp(regionalSouthWest.x, regionalNorthEast.x, t.x), Mathf.Lerp(regionalSouthWest.y, regionalNorthEast.y, t.y));
        }

        /// <summary>
        /// Section 2 toggles the atlas and hides the menu window. Section 1 shows equipment, and
        /// any other value shows the controls list.
        /// </summary>
        public void Open(int section)
        {
            CloseAuxiliary();
            // The backpack and journal are always closed first, so only one panel family shows at
            // a time.
            if (section == 2)
            {
                worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);
                window.gameObject.SetActive(false);
                return;
            }
            window.gameObject.SetActive(true);
            windowTitle.text = section == 1 ? "VIKING • EQUIPMENT" : "CONTROLS";
            windowText.text = section == 1
                ? "Body armor: " + (controls.armor ? "equipped" : "removed")
                    + "\nBelt: " + (controls.belt ? "equipped" : "removed")
                    + "\nWeapon: " + (controls.weapon ? "Twinwolf Runeblade" : "unequipped")
                    + "\nHelmet and cloak: empty\nMovement: " + (controls.third ? "purchased Nordic" : "fitted Classic")
                : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";
        }

        /// <summary>
        /// Handles both number keys and slot clicks. Slots 8 and 9 only post a notice, a dead
        /// player is refused, and slots 0 to 7 call the matching player ability.
        /// </summary>
        public void Cast(int n)
        {
            // This check runs first, so the empty slots report as empty even while dead.
            if (n >= 8) { Notify("Empty action slot"); return; }
            if (controls.dead) { Notify("Revive before using abilities"); return; }
            var player = controls.world.player;
            bool cast = n switch
            {
                0 => player.TryCast(),
                1 => player.TryNova(),
                2 => player.TryThunder(),
                3 => player.TryIce(),
                4 => player.TryInvisible(),
                5 => player.TryLight(),
                6 => player.TryPortal(),
                _ => player.TryHeal()
            };
            // The spell name is shown only when the Try call returned true.
            Notify(cast ? names[n] : "Ability unavailable — check target, resource or cooldown");
        }

        /// <summary>
        /// Each call replaces the current notice and restarts its 3-second timer. Update clears the
        /// text once the timer passes.
        /// </summary>
        public void Notify(string value)
        {
            notice.text = value;
            noticeUntil = Time.time + 3f;
        }

        /// <summary>
        /// Drives all per-frame HUD refreshes and hotkeys once the controls report Ready.
        /// </summary>
        void Update()
        {
            // Nothing runs before Initialize has set controls and canvas. Show then enables the
            // canvas every frame after that.
            if (!controls || !controls.Ready || !canvas) return;
            Show();
            UpdateSurvival();
            UpdateBreath();
            UpdateDock();
            // Hotkeys are skipped while the chat field has focus, so typed letters do not open
            // windows or cast spells.
            if (!Typing)
            {
                // The chatSentFrame check stops the Return that just submitted a message from
                // refocusing the field.
                if (Input.GetKeyDown(KeyCode.Return) && Time.frameCount != chatSentFrame) input.ActivateInputField();
                if (Input.GetKeyDown(KeyCode.C)) Open(1);
                if (Input.GetKeyDown(KeyCode.B)) ToggleBackpack();
                if (Input.GetKeyDown(KeyCode.P)) OpenJournal(0);
                if (Input.GetKeyDown(KeyCode.L)) OpenJournal(1);
                if (Input.GetKeyDown(KeyCode.O)) OpenJournal(2);
                if (Input.GetKeyDown(KeyCode.M)) Open(2);
                // Escape closes the topmost panel in this order: backpack or journal, atlas (also
                // resetting minimap zoom to 70), menu window. With nothing open it shows the
                // controls list.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (AuxiliaryOpen) CloseAuxiliary();
                    else if (worldMap.gameObject.activeSelf) { worldMap.gameObject.SetActive(false); mapCamera.orthographicSize = 70; }
                    else if (window.gameObject.activeSelf) window.gameObject.SetActive(false);
                    else Open(3);
                }
                // Keys 1 to 8 cast slots 0 to 7.
                for (int i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Cast(i);
            }
            var player = controls.world.player;
            // Orb fill is health over max health, forced to 0 while dead. Mana is read against a
            // fixed maximum of 100, matching the "/ 100" label.
            healthMat.SetFloat("_Fill", controls.dead ? 0f : player.Health / player.MaxHealth);
            manaMat.SetFloat("_Fill", player.Mana / 100f);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(player.Health)) + " / " + Mathf.CeilToInt(player.MaxHealth);
            mp.text = Mathf.CeilToInt(player.Mana) + " / 100";
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state)
                + (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            float[] cooldown = { player.Cooldown, player.NovaCooldown, player.ThunderCooldown, player.IceCooldown, player.InvisCooldown, player.LightCooldown, player.PortalCooldown, player.HealCooldown };
            for (int i = 0; i < 8; i++)
            {
                cooldowns[i].text = cooldown[i] > .05f ? Mathf.CeilToInt(cooldown[i]).ToString() : "";
                shades[i].color = new Color(0, 0, 0, cooldown[i] > .05f ? .65f : 0f);
            }
            // When an environment comparison with a Cozy object exists, the time and weather
            // modules are read again from its children, including inactive ones, replacing those
            // found in Initialize.
            var comparison = FindAnyObjectByType<WestfallEnvironmentComparison>();
            if (comparison && comparison.cozy)
            {
                cozyTime = comparison.cozy.GetComponentInChildren<CozyTimeModule>(true);
                cozyWeather = comparison.cozy.GetComponentInChildren<CozyWeatherModule>(true);
            }
            if (cozyTime)
            {
                var time = cozyTime.currentTime;
                clock.text = time.ToString() + (cozyTime.perennialProfile.pauseTime ? " · fixed" : "");
                // Hours before 6 or from 18 on show the night icon. The sprite is replaced only
                // when the texture differs, so a new sprite is not made every frame.
                var icon = Wiki(time.hours < 6 || time.hours >= 18 ? "night" : "day");
                if (icon && timeIcon.sprite?.texture != icon) SetIcon(timeIcon, icon);
            }
            else clock.text = "—";
            // Without a weather module or profile, the text shows a dash and the icon is left as
            // it was.
            WeatherProfile profile = cozyWeather ? cozyWeather.ecosystem.currentWeather : null;
            string state = profile ? profile.name.ToLowerInvariant() : "";
            // Keywords are tested in order, so "blizzard" wins over "snow" and "storm" maps to
            // gale. A profile named "Heavy Fog" shows "Cloudy", and any unmatched name shows
            // "Clear".
            string kind = state.Contains("blizzard") ? "blizzard" : state.Contains("snow") ? "snowfall" : state.Contains("rain") ? "rainy"
                : state.Contains("gale") || state.Contains("storm") ? "gale" : state.Contains("cloud") || state.Contains("fog") ? "fog" : "clear-sky";
            weather.text = !profile ? "—" : kind == "fog" ? "Cloudy" : kind == "clear-sky" ? "Clear" : kind == "snowfall" ? "Snow" : kind == "rainy" ? "Rain" : kind == "gale" ? "Gale" : "Blizzard";
            var weatherArt = Wiki(kind);
            if (profile && weatherArt && weatherIcon.sprite?.texture != weatherArt) SetIcon(weatherIcon, weatherArt);
        }

        /// <summary>
        /// Wraps the whole texture in a new sprite, tracked in owned for OnDestroy.
        /// </summary>
        void SetIcon(Image image, Texture2D tex)
        {
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * .5f);
            owned.Add(sprite);
            image.sprite = sprite;
        }

        /// <summary>
        /// Runs after Update so the cameras and markers follow the hero's position for this frame.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera) return;
            var hero = controls.Hero;
            // The map camera looks straight down from 120 units above the hero with a fixed
            // rotation, so the map keeps north up and only the arrow turns.
            mapCamera.transform.SetPositionAndRotation(hero.position + Vector3.up * 120f, Quaternion.Euler(90f, 0f, 0f));
            mapArrow.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y);
            if (regionMarker)
            {
                var position = RegionalPosition(hero.position);
                // With a fraction of (0.42, 0.30) on the 650-unit image, the marker sits at (273,
                // 195) from the image's bottom-left corner.
                regionMarker.anchoredPosition = Vector2.Scale(position, regionImage.sizeDelta);
                regionMarker.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y);
                // The second number counts from the top, so a fraction of (0.42, 0.30) reads "42.0
                // / 70.0".
                regionPosition.text = "Your position\n" + (position.x * 100f).ToString("F1") + " / " + ((1f - position.y) * 100f).ToString("F1");
            }
            // Searches the active movement subject's hierarchy for a head bone. If none is found,
            // the portrait aims 1.65 units above the hero's position.
            var head = controls.subjects[controls.third ? 2 : 1].GetComponentsInChildren<Transform>()
                .FirstOrDefault(t => t.name == "bone_Head" || t.name == "head");
            var focus = head ? head.position + Vector3.up * .06f : hero.position + Vector3.up * 1.65f;
            // The camera stands 0.92 units in front of the focus along the hero's forward vector
            // and then looks back at it, framing the face.
            portraitCamera.transform.position = focus + hero.forward * .92f + Vector3.up * .025f;
            portraitCamera.transform.LookAt(focus);
        }

        /// <summary>
        /// Clears the static instance only if it still points here, then destroys the canvas, both
        /// cameras and everything in owned.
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
