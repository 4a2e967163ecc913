/*
 * Builds and drives the lower and side parts of the HUD: click-to-move on the minimap with zoom
 * steps, the collapsible quest and chat frames, the online list, the ten-slot hotbar with its EXP
 * bar, the LIFE/MANA orbs, and four menu icons with a shared hover tip and a bag notice dot. Each
 * Build method takes the canvas rect, creates widgets through the Box, Frame, Label and Circle
 * helpers, and keeps the ones that change later in fields such as questFill, chatLines, expFill,
 * healthMat and menuBorders. Collapse state in questCollapsed and chatCollapsed is applied by
 * ApplyCollapse, which reads fields set by BuildQuest and BuildChat, so both must run before any
 * toggle. Menu clicks go to Zoom or ToggleWindow, and the window value then drives
 * RefreshMenuStates and BagUpdated.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex
{
    /// <summary>Player-facing HUD: reference-derived bottom core, LIFE/MANA orbs,
    /// menu icons, attached quest tabs, peer panel and typed chat.</summary>
    public sealed partial class ArenaHud : MonoBehaviour
    {
        /// <summary>
        /// Turns a click inside the round minimap into a move order by mapping it to a world offset
        /// from the player and dropping a ray onto the ground there.
        /// </summary>
        void MinimapClick(RectTransform rect)
        {
            // Uses a null camera for the screen-to-local conversion, and returns with no player or
            // when the mouse point cannot be mapped into the rect.
            if (!player || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, Input.mousePosition, null, out Vector2 local)) return;
            // 118 is the map radius in local units, so clicks in the corners of the rect outside
            // the circle are ignored.
            if (local.magnitude > 118f) return;
            // Scales the click to the unit disc and then by the current zoom, the same value Zoom
            // gives the map camera as orthographicSize. Example: local (59, 0) with a zoom of 40
            // gives pan (20, 0), i.e. 20 world units along +x.
            Vector2 pan = local / 118f * zooms[zoomIndex];
            // Map y becomes world z, and the ray starts 80 above the player, so with a 200 range
            // it can land up to 120 below the player.
            Vector3 point = player.transform.position
                          + new Vector3(pan.x, 0, pan.y) + Vector3.up * 80f;
            // Skips triggers and the Ignore Raycast layer, rejects surfaces steeper than 60
            // degrees (normal.y ≤ 0.5) and any hit under an ArenaObstacle; otherwise the player
            // gets a notice instead of moving.
            if (Physics.Raycast(point, Vector3.down, out var hit, 200f, ~Physics.IgnoreRaycastLayer,
                                QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.5f
                && !hit.collider.GetComponentInParent<ArenaObstacle>())
                player.MoveTo(hit.point);
            else player.Notify("Não dá para andar até lá");
        }
        /// <summary>
        /// With cycle set, direction is ignored and the index wraps (with three zooms, 2 goes to
        /// 0). Otherwise it steps by direction and is clamped to the array ends.
        /// </summary>
        void Zoom(int direction, bool cycle = false)
        {
            zoomIndex = cycle
                ? (zoomIndex + 1) % zooms.Length
                : Mathf.Clamp(zoomIndex + direction, 0, zooms.Length - 1);
            if (mapCamera) mapCamera.orthographicSize = zooms[zoomIndex];
        }
        /// <summary>
        /// Makes a 44×44 round button anchored to the parent's top-right corner at pos. The gold
        /// rim circle, not the dark fill, is passed to MakeButton.
        /// </summary>
        void RoundButton(RectTransform parent, string label, Vector2 pos, UnityEngine.Events.UnityAction click)
        {
            var b = Box(parent, "Map button " + label, Color.clear,
                        new Vector2(1, 1), pos, new Vector2(44, 44), null);
            solid.Add(b);
            var ring = Circle(b, "Rim", Gold, 46, 1);
            Circle(b, "Fill", new Color(0.05f, 0.05f, 0.07f), 38, 0);
            Label(b, label, 22, BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40, 34),
                  TextAlignmentOptions.Center, true);
            MakeButton(ring, click);
        }
        
        /// <summary>
        /// Builds the quest frame at the top-right with a compass and header that stay visible, and
        /// two objective rows whose markers and labels hide when the panel collapses.
        /// </summary>
        void BuildQuest(RectTransform c)
        {
            var q = Frame(c, "Quest", new Vector2(1, 1), new Vector2(-16, -310), QuestSize,
                          new Color(0.025f, 0.022f, 0.018f, 0.88f));
            // The border is the fill's parent; it is kept with its Image so ApplyCollapse can
            // resize it.
            solid.Add((RectTransform)q.parent);
            questFill = q;
            questBorder = (RectTransform)q.parent;
            questBorderImage = questBorder.GetComponent<Image>();
            RectTransform compass = Box(q, "Compass", Gold, new Vector2(0, 1), new Vector2(24, -18),
                                        new Vector2(18, 18), null);
            compass.localRotation = Quaternion.Euler(0, 0, 45);
            TMP_Text header = Label(q, "MISSÃO", 22, BrightGold, new Vector2(0, 1), new Vector2(56, -10),
                                    new Vector2(200, 30), TextAlignmentOptions.MidlineLeft, true);
            var header2 = new List<Transform> { compass, header.transform };
            // Children added after this count (the two diamonds and four labels) are collected
            // into questContent below; the compass and header come before it and so are never
            // hidden.
            int first = q.childCount;
            Diamond(q, new Vector2(24, -64), new Color(1f, 0.62f, 0.18f));
            Diamond(q, new Vector2(24, -128), new Color(0.3f, 0.55f, 1f));
            questTitle1 = Label(q, "", 19, Color.white, new Vector2(0, 1), new Vector2(50, -46),
                                new Vector2(340, 26), TextAlignmentOptions.MidlineLeft, true);
            questSub1 = Label(q, "", 20, Muted, new Vector2(0, 1), new Vector2(50, -76),
                              new Vector2(340, 34), TextAlignmentOptions.MidlineLeft);
            // Rich text lets the subtitles take markup from whoever fills them.
            questSub1.richText = true;
            questTitle2 = Label(q, "", 19, Color.white, new Vector2(0, 1), new Vector2(50, -110),
                                new Vector2(340, 26), TextAlignmentOptions.MidlineLeft, true);
            questSub2 = Label(q, "", 18, Muted, new Vector2(0, 1), new Vector2(50, -138),
                              new Vector2(340, 28), TextAlignmentOptions.MidlineLeft);
            questSub2.richText = true;
            for (int i = first; i < q.childCount; i++) questContent.Add(q.GetChild(i).gameObject);
            // Made after the content loop, so the toggle is not in questContent and remains
            // clickable while collapsed.
            questToggle = CollapseButton(q, () => { questCollapsed = !questCollapsed; ApplyCollapse(); });
        }
        /// <summary>
        /// An objective marker: a 14×14 square turned 45° into a diamond.
        /// </summary>
        void Diamond(RectTransform parent, Vector2 pos, Color color)
        {
            RectTransform d = Box(parent, "Objective", color, new Vector2(0, 1), pos, new Vector2(14, 14), null);
            d.localRotation = Quaternion.Euler(0, 0, 45);
        }
        /// <summary>
        /// A fixed 400×162 panel under the quest frame. It is not collapsible and is not added to
        /// solid.
        /// </summary>
        void BuildOnline(RectTransform c)
        {
            RectTransform o = Frame(c, "Jogadores online", new Vector2(1, 1), new Vector2(-16, -515),
                                    new Vector2(400, 162), new Color(0.025f, 0.022f, 0.018f, 0.88f));
            onlineTitle = Label(o, "JOGADORES ONLINE", 20, BrightGold, new Vector2(0, 1), new Vector2(18, -12),
                                new Vector2(360, 28), TextAlignmentOptions.MidlineLeft, true);
            onlineNames = Label(o, "Conectando...", 18, Color.white, new Vector2(0, 1), new Vector2(20, -48),
                                new Vector2(360, 100), TextAlignmentOptions.TopLeft);
            // Names that overflow the 100-unit-high box are cut off with an ellipsis.
            onlineNames.overflowMode = TextOverflowModes.Ellipsis;
        }
        /// <summary>
        /// Builds the bottom-left chat frame: three tab headers, a message area, an input strip
        /// that starts typing when clicked, and a one-line label shown only while collapsed.
        /// </summary>
        void BuildChat(RectTransform c)
        {
            RectTransform s = Frame(c, "Chat", new Vector2(0, 0), new Vector2(20, 228), ChatSize,
                                    new Color(0.025f, 0.022f, 0.018f, 0.84f));
            solid.Add((RectTransform)s.parent);
            chatFill = s;
            chatBorder = (RectTransform)s.parent;
            // Children created from here on (tabs, message area, input) become chatContent, so
            // collapsing hides all of them.
            int first = s.childCount;
            string[] tabs = { "Geral", "Grupo · em breve", "Guilda · em breve" };
            // Tabs sit 104 apart at x = 4, 108 and 212. Only the first gets the lighter fill and
            // the 18-point white text; the other two are muted and 11-point. None of them is made
            // clickable.
            for (int i = 0; i < 3; i++)
            {
                RectTransform t = Box(s, "Tab " + tabs[i], i == 0 ? new Color(0.16f, 0.18f, 0.24f, 0.95f)
                                                                  : new Color(0.05f, 0.06f, 0.09f, 0.9f),
                                      new Vector2(0, 1), new Vector2(4 + i * 104, -4), new Vector2(100, 30), null);
                Label(t, tabs[i], i == 0 ? 18 : 11, i == 0 ? Color.white : Muted,
                      new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100, 30), TextAlignmentOptions.Center);
            }
            // Sits below the 30-high tab row. Rich text, extra line spacing and an ellipsis on
            // overflow shape how the message history shows.
            chatLines = Label(s, "", 18, Color.white, new Vector2(0, 1), new Vector2(12, -40), new Vector2(516, 150),
                              TextAlignmentOptions.TopLeft);
            chatLines.richText = true;
            chatLines.lineSpacing = 6;
            chatLines.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform input = Box(s, "Input", new Color(0.05f, 0.06f, 0.09f, 0.95f),
                                      new Vector2(0.5f, 0), new Vector2(0, 6), new Vector2(524, 34), null);
            chatInput = Label(input, "", 18, Muted, new Vector2(0f, 0.5f), new Vector2(12, 0),
                              new Vector2(500, 30), TextAlignmentOptions.MidlineLeft);
            // The whole input strip acts as a button that starts typing; chatInput only shows
            // text.
            MakeButton(input.GetComponent<Image>(), () => StartTyping());
            for (int i = first; i < s.childCount; i++) chatContent.Add(s.GetChild(i).gameObject);
            // Created after chatContent is gathered and hidden at first, so ApplyCollapse can swap
            // it with the content.
            chatCollapsedLabel = Label(s, "CHAT  ·  Enter para conversar", 18, BrightGold,
                                       new Vector2(0, 0.5f), new Vector2(14, 0), new Vector2(360, 30),
                                       TextAlignmentOptions.MidlineLeft, true);
            chatCollapsedLabel.gameObject.SetActive(false);
            chatToggle = CollapseButton(s, () => { chatCollapsed = !chatCollapsed; ApplyCollapse(); });
        }
        /// <summary>
        /// Adds a 30×30 gold square inset 6 from the parent's top-right corner. The 26×26 fill
        /// leaves a 2-unit gold rim. It returns the glyph label so ApplyCollapse can flip it
        /// between "–" and "+".
        /// </summary>
        TMP_Text CollapseButton(RectTransform parent, UnityEngine.Events.UnityAction click)
        {
            RectTransform b = Box(parent, "Collapse", Gold, new Vector2(1, 1), new Vector2(-6, -6),
                                  new Vector2(30, 30), null);
            Box(b, "Fill", new Color(0.07f, 0.06f, 0.05f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(26, 26), null);
            TMP_Text t = Label(b, "–", 22, BrightGold, new Vector2(0.5f, 0.5f), new Vector2(0, 1),
                               new Vector2(26, 26), TextAlignmentOptions.Center, true);
            MakeButton(b.GetComponent<Image>(), click);
            return t;
        }
        /// <summary>
        /// Applies both panels' states on every call, whichever one was toggled, so both sets of
        /// fields must exist.
        /// </summary>
        void ApplyCollapse()
        {
            foreach (var go in questContent) go.SetActive(!questCollapsed);
            // Collapsed quest keeps its width and drops to 48 high; the fill is always 4 smaller,
            // keeping a 2-unit border on each side.
            Vector2 qs = questCollapsed ? new Vector2(QuestSize.x, 48) : QuestSize;
            questBorder.sizeDelta = qs;
            questFill.sizeDelta = qs - new Vector2(4, 4);
            questToggle.text = questCollapsed ? "+" : "–";

            foreach (var go in chatContent) go.SetActive(!chatCollapsed);
            chatCollapsedLabel.gameObject.SetActive(chatCollapsed);
            // Collapsed chat shrinks to a fixed 300×46 strip that shows only the hint label and
            // toggle.
            Vector2 cs = chatCollapsed ? new Vector2(300, 46) : ChatSize;
            chatBorder.sizeDelta = cs;
            chatFill.sizeDelta = cs - new Vector2(4, 4);
            chatToggle.text = chatCollapsed ? "+" : "–";
        }
        
        /// <summary>
        /// Builds the 1080×128 bottom bar with ten key slots, an EXP track with badge and level
        /// label, and then the two orbs outside the bar.
        /// </summary>
        void BuildBottom(RectTransform c)
        {
            RectTransform bar = Frame(c, "Hotbar", new Vector2(0.5f, 0), new Vector2(0, 12),
                                      new Vector2(1080, 128), new Color(0.03f, 0.025f, 0.03f, 0.96f));
            solid.Add((RectTransform)bar.parent);
            Box(bar, "Red trim", new Color(0.45f, 0.05f, 0.05f), new Vector2(0.5f, 1), new Vector2(0, -2),
                new Vector2(1070, 3), null);
            string[] keys = { "1", "2", "3", "4", "5", "6", "Q", "E", "R", "F" };
            var by = new Dictionary<string, Slot>();
            // Indexes slots by key; if two slots share a key, the later one wins.
            foreach (Slot s in slots) by[s.key] = s;
            for (int i = 0; i < 10; i++)
            {
                // Slots step 86 apart from -387, so i = 0 is at -387 and i = 9 at +387, centred on
                // the bar.
                float x = -387 + i * 86;
                by.TryGetValue(keys[i], out Slot slot);
                RectTransform frame = Box(bar, "Slot " + keys[i], slot != null ? Gold : DarkGold,
                                          new Vector2(0.5f, 1), new Vector2(x, -12), new Vector2(76, 76), null);
                RectTransform inner = Box(frame, "Back", new Color(0.05f, 0.05f, 0.07f), new Vector2(0.5f, 0.5f),
                                          Vector2.zero, new Vector2(70, 70), null);

                if (slot != null)
                {
                    RectTransform icon = Box(inner, "Icon", Color.white, new Vector2(0.5f, 0.5f), Vector2.zero,
                                             new Vector2(70, 70), Icon(slot.Kind, slot.color));
                    slot.icon = icon.GetComponent<Image>();
                    // The cooldown shade is anchored to the top and starts at zero height, so it
                    // covers nothing until its height is changed.
                    slot.shade = Box(inner, "Cooldown", new Color(0, 0, 0, 0.72f), new Vector2(0.5f, 1),
                                     Vector2.zero, new Vector2(70, 0), null);
                    slot.time = Label(inner, "", 24, Color.white, new Vector2(0.5f, 0.5f), Vector2.zero,
                                      new Vector2(70, 40), TextAlignmentOptions.Center, true);
                    slot.time.outlineWidth = 0.3f; slot.time.outlineColor = Color.black;
                    // The delegate is copied now, so the button keeps calling the cast that was
                    // set at build time even if slot.cast is replaced later.
                    var cast = slot.cast;
                    MakeButton(frame.GetComponent<Image>(), () => cast());
                }
                else
                {
                    Box(inner, "Empty", new Color(0.12f, 0.12f, 0.15f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(20, 20), null).localRotation = Quaternion.Euler(0, 0, 45);
                }

                RectTransform key = Box(bar, "Key " + keys[i], Color.clear,
                                        new Vector2(0.5f, 1), new Vector2(x, -88), new Vector2(76, 22), null);
                // Number keys 1–6 are always bright; the letter keys are muted unless a slot is
                // bound to them.
                Label(key, keys[i], 17, i < 6 || slot != null ? BrightGold : Muted,
                      new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(76, 22), TextAlignmentOptions.Center, true);
            }

            // VIDA/MANA are the floating reference orbs, not panels in the bottom bar.
            RectTransform expTrack = Box(bar, "EXP track", new Color(0.02f, 0.02f, 0.03f), new Vector2(0.5f, 0),
                                         new Vector2(-40, 5), new Vector2(900, 12), null);
            RectTransform expRim = Box(expTrack, "Rim", Gold, new Vector2(0, 0), Vector2.zero, new Vector2(900, 1), null);
            // Starts at zero width with a left pivot, so widening it later fills the bar from the
            // left edge.
            expFill = Box(expTrack, "EXP fill", new Color(1f, 0.75f, 0.18f), new Vector2(0, 0.5f), Vector2.zero,
                          new Vector2(0, 12), null);
            expFill.pivot = new Vector2(0, 0.5f);
            Box(expTrack, "EXP rim top", Gold, new Vector2(0, 1), Vector2.zero, new Vector2(900, 1), null);
            expRim.sizeDelta = new Vector2(900, 1);
            // The EXP badge sits over the middle of the track at the same x offset.
            RectTransform badge = Box(bar, "EXP label", new Color(0.04f, 0.04f, 0.06f), new Vector2(0.5f, 0),
                                      new Vector2(-40, 0), new Vector2(84, 22), null);
            expText = Label(badge, "EXP", 16, BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero,
                            new Vector2(84, 22), TextAlignmentOptions.Center, true);
            levelText = Label(bar, "LV 1", 20, BrightGold, new Vector2(0.5f, 0), new Vector2(485, 2),
                              new Vector2(90, 24), TextAlignmentOptions.MidlineLeft, true);
            // The orbs at ±590 lie outside the bar's ±540 half-width, one on each side.
            BuildOrb(c, -590, "VIDA", new Color(0.75f, 0.04f, 0.03f), out healthMat, out healthValue);
            BuildOrb(c, 590, "MANA", new Color(0.08f, 0.25f, 0.9f), out manaMat, out manaValue);
        }
        /// <summary>
        /// Builds one orb standing on the bottom edge and returns, through out parameters, its
        /// liquid material and value label for later updates.
        /// </summary>
        void BuildOrb(RectTransform c, float x, string caption, Color color,
                      out Material orb, out TMP_Text value)
        {
            RectTransform root = Box(c, caption + " orb", Color.clear, new Vector2(0.5f, 0),
                                     new Vector2(x, 12), new Vector2(190, 190), null);
            // With a bottom pivot, the 190-high root grows upward from y = 12.
            root.pivot = new Vector2(0.5f, 0);
            solid.Add(root);
            RectTransform center = Box(root, "Center", Color.clear, new Vector2(0.5f, 0),
                                       new Vector2(0, 36), new Vector2(170, 170), null);
            // Circles are stacked from largest to smallest, so each later one draws over the
            // earlier one and leaves a ring of it visible.
            Circle(center, "Outer dark", new Color(0.03f, 0.02f, 0.01f), 184, 0);
            Circle(center, "Gold", Gold, 176, 1);
            Circle(center, "Dark gold", new Color(0.16f, 0.1f, 0.04f), 158, 0);
            Ring(center, BrightGold, 158, 2);
            // Each call creates its own material from orbShader, so the two orbs can be set apart;
            // _Color gives the liquid tint.
            orb = new Material(orbShader) { name = caption + " orb liquid" };
            orb.SetColor("_Color", color);
            Box(center, "Orb", Color.white, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(150, 150), whiteSprite).GetComponent<Image>().material = orb;
            // The value text sits 22 below the orb centre with a black outline so it reads over
            // the liquid.
            value = Label(center, "", 22, Color.white, new Vector2(0.5f, 0.5f), new Vector2(0, -22),
                          new Vector2(150, 32), TextAlignmentOptions.Center, true);
            value.outlineWidth = 0.3f; value.outlineColor = Color.black;
            // Three gold squares turned into diamonds on top of the orb. The middle one (i = 0) is
            // larger and 10 higher than the two at ±20.
            for (int i = -1; i <= 1; i++)
                Box(center, "Crown", Gold, new Vector2(0.5f, 1), new Vector2(i * 20, i == 0 ? 16 : 6),
                    new Vector2(i == 0 ? 20 : 14, i == 0 ? 20 : 14), null)
                    .localRotation = Quaternion.Euler(0, 0, 45);
            RectTransform plate = Frame(root, caption + " plate", new Vector2(0.5f, 0), new Vector2(0, 0),
                                        new Vector2(150, 34), new Color(0.03f, 0.025f, 0.03f, 0.98f));
            // "VIDA" is shown as LIFE; any other caption is shown as MANA.
            Label(plate, caption == "VIDA" ? "LIFE" : "MANA", 24, BrightGold, new Vector2(0.5f, 0.5f),
                  Vector2.zero, new Vector2(140, 30), TextAlignmentOptions.Center, true);
        }

        /// <summary>
        /// Loads the menu icon as a Sprite from Resources, or else as a Texture2D wrapped in a new
        /// centred sprite of the full texture. It returns null when neither exists, and the caller
        /// then shows the key letter.
        /// </summary>
        Sprite MenuIcon(string name)
        {
            Sprite sprite = Resources.Load<Sprite>("Icons/menu_" + name);
            if (sprite != null) return sprite;
            Texture2D texture = Resources.Load<Texture2D>("Icons/menu_" + name);
            if (texture == null) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
        /// <summary>
        /// Builds four bottom-right menu icons with key badges and captions, one shared hover tip,
        /// and the bag notice dot on the first icon.
        /// </summary>
        void BuildMenus(RectTransform c)
        {
            string[] keys = { "B", "C", "M", "P" };
            string[] captions = { "BAG", "HERÓI", "MAPA", "MENU" };
            string[] icons = { "bag", "hero", "map", "menu" };
            string[] tips = { "Mochila", "Herói", "Mapa (zoom)", "Menu e ajustes" };
            // The tip is shared by all icons, starts hidden, and is moved to the hovered icon.
            RectTransform tipFill = Frame(c, "Menu tip", new Vector2(1, 0), new Vector2(0, 108),
                                          new Vector2(190, 34), new Color(0.03f, 0.035f, 0.045f, 0.96f));
            menuTip = (RectTransform)tipFill.parent;
            menuTip.pivot = new Vector2(0.5f, 0);
            menuTipText = Label(tipFill, "", 18, BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero,
                                new Vector2(186, 30), TextAlignmentOptions.Center, true);
            menuTip.gameObject.SetActive(false);
            for (int i = 0; i < 4; i++)
            {
                // Holds a per-iteration copy for the click closure, because lambdas inside a for
                // loop share the loop variable i.
                int index = i;
                // Icons are 66 apart from the right edge: i = 0 at -214 and i = 3 at -16.
                float x = -(16 + (3 - i) * 66);
                RectTransform fill = Frame(c, "Menu " + captions[i], new Vector2(1, 0), new Vector2(x, 40),
                                           new Vector2(60, 60), new Color(0.04f, 0.04f, 0.06f, 0.95f));
                RectTransform border = (RectTransform)fill.parent;
                solid.Add(border);
                menuBorders[i] = border.GetComponent<Image>();
                Sprite sprite = MenuIcon(icons[i]);
                if (sprite != null)
                    Box(fill, "Icon", Color.white, new Vector2(0.5f, 0.5f), Vector2.zero,
                        new Vector2(54, 54), sprite).GetComponent<Image>().preserveAspect = true;
                else
                    Label(fill, keys[i], 30, BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero,
                          new Vector2(56, 44), TextAlignmentOptions.Center, true);
                menuGlows[i] = Box(fill, "Glow", new Color(1f, 0.85f, 0.45f, 0f), new Vector2(0.5f, 0.5f),
                                   Vector2.zero, new Vector2(56, 56), null).GetComponent<Image>();
                RectTransform badge = Box(border, "Key badge", Gold, new Vector2(1, 0), new Vector2(-1, 1),
                                          new Vector2(22, 22), null);
                Box(badge, "Fill", new Color(0.03f, 0.035f, 0.045f, 0.95f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(18, 18), null);
                Label(badge, keys[i], 15, BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero,
                      new Vector2(22, 22), TextAlignmentOptions.Center, true);
                Label(border, captions[i], 17, Muted, new Vector2(0.5f, 0), new Vector2(0, -22),
                      new Vector2(66, 20), TextAlignmentOptions.Center);
                MakeButton(menuBorders[i], () =>
                {
                    // The map icon cycles zoom instead of opening a window. The others map index
                    // 0→1, 1→2 and 3→3, the same window numbers RefreshMenuStates checks.
                    if (index == 2) { Zoom(1, true); return; }
                    ToggleWindow(index + 1 - (index > 2 ? 1 : 0));
                });
                // Reads the Button on the border object the click was bound to, so it can brighten
                // on hover and dim when pressed.
                Button button = border.GetComponent<Button>();
                ColorBlock colors = button.colors;
                colors.highlightedColor = Color.white;
                colors.pressedColor = new Color(0.65f, 0.65f, 0.65f);
                button.colors = colors;
                Image glow = menuGlows[i];
                string tip = tips[i] + " (" + keys[i] + ")";
                // HoverRelay reports enter and leave as a bool. Hovering shows the glow at alpha
                // 0.22, shows the shared tip and writes this icon's text into it.
                border.gameObject.AddComponent<HoverRelay>().changed = over =>
                {
                    glow.color = new Color(1f, 0.85f, 0.45f, over ? 0.22f : 0f);
                    menuTip.gameObject.SetActive(over);
                    if (over)
                    {
                        menuTipText.text = tip;
                        // x is declared inside the loop, so each icon's closure puts the tip at
                        // its own position, shifted 30 left.
                        menuTip.anchoredPosition = new Vector2(x - 30f, 108);
                    }
                };
                // Only the bag icon gets the red dot, hidden until BagUpdated shows it.
                if (i == 0)
                {
                    bagDot = Box(border, "New item", Red, new Vector2(1, 1), new Vector2(-2, -2),
                                 new Vector2(16, 16), null);
                    bagDot.pivot = new Vector2(0.5f, 0.5f);
                    Box(bagDot, "Core", new Color(1f, 0.35f, 0.3f), new Vector2(0.5f, 0.5f), Vector2.zero,
                        new Vector2(10, 10), null);
                    bagDot.gameObject.SetActive(false);
                }
            }
        }
        
        /// <summary>
        /// Shows the bag dot on the current HUD only after bagDotAllowedAt has passed, while the
        /// bag window (1) is not open and the dot exists.
        /// </summary>
        public static void BagUpdated()
        {
            if (current != null && Time.time > bagDotAllowedAt && current.window != 1 && current.bagDot) current.bagDot.gameObject.SetActive(true);
        }
        /// <summary>
        /// Highlights the icon whose window is open: window 1, 2 and 3 light icons 0, 1 and 3. The
        /// map icon is never lit. Opening the bag also clears its dot.
        /// </summary>
        void RefreshMenuStates()
        {
            for (int i = 0; i < 4; i++)
            {
                bool active = (i == 0 && window == 1) || (i == 1 && window == 2) || (i == 3 && window == 3);
                if (menuBorders[i]) menuBorders[i].color = active ? BrightGold : Gold;
            }
            if (window == 1 && bagDot) bagDot.gameObject.SetActive(false);
        }
        /// <summary>
        /// Collects an item's name, description and tint from ItemCatalog in one call.
        /// </summary>
        static void ItemInfo(string id, out string name, out string description, out Color tint)
        {
            name = ItemCatalog.Name(id);
            description = ItemCatalog.Describe(id);
            tint = ItemCatalog.Tint(id);
        }
        
        /// <summary>
        /// Builds the 64×64 gem sprite once, with mipmaps and bilinear filtering, and caches it in
        /// a static field for later calls.
        /// </summary>
        static Sprite Gem()
        {
            if (gemSprite) return gemSprite;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "HUD gem" };
            t.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Sharp rotated square with a subtle lit facet (diamond-ish).
                float nx = (x + 0.5f) / 64f * 2 - 1, ny = (y + 0.5f) / 64f * 2 - 1;
                // Pixel centres are mapped to -1..1, and d is a diamond distance whose vertical
                // term is scaled by 0.9, so the gem reaches slightly further up and down than
                // sideways.
                float d = Mathf.Abs(nx) + Mathf.Abs(ny * 0.9f);
                // Alpha is 1 well inside and fades to 0 over about one pixel at d = 0.92. Example:
                // d = 0.90 gives (0.02)·32 = 0.64.
                float edge = Mathf.Clamp01((0.92f - d) * 64f / 2f);
                // Each quadrant gets its own shade. Row 0 is the bottom of a Unity texture, so
                // top-right is brightest (1.0) and bottom-left darkest (0.56).
                float facet = nx > 0 ? (ny > 0 ? 1.0f : 0.72f) : (ny > 0 ? 0.86f : 0.56f);
                // Near the rim, from d = 0.68 to 0.88, the shade is pushed up to 60% of the way to
                // white. Example: d = 0.78 gives highlight 0.5, so 0.56 becomes 0.56 + 0.44·0.3 ≈
                // 0.69.
                float highlight = Mathf.Clamp01((d - 0.68f) * 5f);
                float lit = Mathf.Lerp(facet, 1f, highlight * 0.6f);
                pixels[y * 64 + x] = new Color(lit, lit, lit, edge);
            }
            // Apply uploads the pixels and rebuilds the mip levels before the sprite is created.
            t.SetPixels32(pixels); t.Apply();
            gemSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            return gemSprite;
        }
    }
}
