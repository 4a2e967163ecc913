/*
 * Builds an entire screen-space overlay HUD from code in Initialize, then refreshes it every frame
 * from a DivingControls instance and its world's player. Initialize loads the fonts and frame
 * sprites, creates the canvas and calls the builder methods in a fixed order. Each builder stores
 * the widgets that Update and LateUpdate later write to, so those fields stay null until
 * Initialize has run. Update turns keys, health, mana, cooldowns, survival, breath and Cozy time
 * and weather into text and fills; LateUpdate then moves the map and portrait cameras after the
 * hero has moved. Every generated material, sprite, font and render texture is recorded in owned
 * and destroyed in OnDestroy together with the canvas and cameras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;

namespace MeldeMex.LorbeVia
{
    // Late comparison HUD: metal/runecraft frames, clipped spell orbs, live survival readouts,
    // a real orthographic minimap and a world atlas.
    [DefaultExecutionOrder(300)]
    public sealed class DivingHud : MonoBehaviour
    {
        /// <summary>
        /// Any of these may be left unassigned: Art then leaves a transparent placeholder image,
        /// and AtlasFrame adds nothing.
        /// </summary>
        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
        /// <summary>
        /// Initialize replaces whatever is assigned here with the readout on this GameObject,
        /// adding one if none exists.
        /// </summary>
        public DivingSurvivalReadout survival;
        /// <summary>
        /// Shared palette: Iron fills buttons and insets, Gold tints headings and labels, and
        /// TextColor is the default for Text.
        /// </summary>
        private static readonly Color Iron = new Color(.060f, .070f, .080f, .96f), Silver = new Color(.600f, .620f, .630f),
                                    TextColor = new Color(.880f, .880f, .840f), Gold = new Color(.850f, .710f, .430f);
        /// <summary>
        /// Set by SurvivalBar and BuildTooltip; UpdateSurvival rewrites them each frame.
        /// </summary>
        private UnityEngine.UI.Image coldFill, foodFill; private TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText;
        /// <summary>
        /// The three areas double as hover regions: the tooltip appears while the pointer is inside
        /// any of them.
        /// </summary>
        private RectTransform coldArea, foodArea, protectionArea, tooltip;
        private TMP_FontAsset font, titleFont;
        private Sprite panelFrame, slimFrame;
        /// <summary>
        /// Every rect that should count as HUD for PointerBlocked: buttons, panels, the window and
        /// the atlas all add themselves here.
        /// </summary>
        private readonly List<RectTransform> blocks = new List<RectTransform>();
        /// <summary>
        /// Runtime-created assets that have no GameObject of their own, destroyed one by one in
        /// OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Indexed by action slot, with ten entries each, because every slot gets a shade and a
        /// label; Update writes only the first eight.
        /// </summary>
        private readonly List<TMP_Text> cooldowns = new List<TMP_Text>();
        private readonly List<UnityEngine.UI.Image> shades = new List<UnityEngine.UI.Image>();
        /// <summary>
        /// Indexed by the Cast slot number and shown as the notice when a cast succeeds; slot 6
        /// shows "Portal".
        /// </summary>
        private readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        /// <summary>
        /// Maps a slot to the icon file index, so slot 2 loads Icons/spell_4 and slot 6 loads
        /// Icons/spell_2.
        /// </summary>
        private readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 }; // Healing remains the final slot
        /// <summary>
        /// Rich-text chat history; SendChat appends to it and trims it to the last four lines.
        /// </summary>
        private string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        public DivingControls controls;
        public Canvas canvas;
        public RectTransform root;
        /// <summary>
        /// Set by Initialize so the static Typing and PointerBlocked answer for the live HUD;
        /// OnDestroy clears it only if it still points here.
        /// </summary>
        private static DivingHud current;
        private CozyTimeModule cozyTime;
        private CozyWeatherModule cozyWeather;
        /// <summary>
        /// Time.time after which Update blanks the notice; Notify sets it three seconds ahead.
        /// </summary>
        private float noticeUntil;
        /// <summary>
        /// Frame in which a chat message was submitted, so the Return press that sent it does not
        /// refocus the field in the same frame.
        /// </summary>
        private int chatSentFrame = -1;
        /// <summary>
        /// True only while the chat field has focus; Update skips all hotkeys then, so typed
        /// letters do not open menus or cast.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused;

        /// <summary>
        /// Reports whether the mouse is over any active HUD block while the canvas is shown;
        /// entries that were destroyed or are inactive are skipped.
        /// </summary>
        public static bool PointerBlocked()
        {
            return current && current.canvas && current.canvas.enabled &&
                   current.blocks.Any(r => r && r.gameObject.activeInHierarchy &&
                       RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Anchors both corners to one point, bottom-left by default, with a centred pivot, so x
        /// and y give the rect centre's offset from that point and w and h its absolute size. With
        /// anchor (1,1) and x = -152, the centre sits 152 reference units left of the top-right
        /// corner.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = anchor ?? Vector2.zero;
            r.pivot = Vector2.one * .5f;
            r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>
        /// Plain tinted Image that ignores raycasts, so only buttons and the chat field catch
        /// clicks.
        /// </summary>
        UnityEngine.UI.Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null)
        { var i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<UnityEngine.UI.Image>(); i.color = c; i.raycastTarget = false; return i; }

        /// <summary>
        /// Height is raised to at least 1.6 × size so glyphs are not clipped: size 18 with h 20
        /// becomes 28.8, while size 19 with h 42 stays 42. Text at size 18 or above, or marked as a
        /// heading, uses the title font with wider spacing. The GameObject is named after its
        /// initial text.
        /// </summary>
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16, TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null, bool heading = false)
        {
            var t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = (size >= 18f || heading) ? titleFont : font;
            t.text = value; t.fontSize = size; t.alignment = align; t.color = color ?? TextColor; t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
            t.outlineWidth = .09f; t.outlineColor = new Color(0, 0, 0, .95f);
            if (size >= 18f || heading) t.characterSpacing = 1.2f;
            return t;
        }

        /// <summary>
        /// Wraps a texture in a new sprite that is registered in owned. A crop is given in 2056×765
        /// reference pixels and scaled to the real texture: on a 4112×1530 texture, the crop
        /// (0,160,2056,490) becomes (0,320,4112,980).
        /// </summary>
        UnityEngine.UI.Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            var i = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                Rect full = crop ?? new Rect(0, 0, tex.width, tex.height);
                if (crop.HasValue)
                {
                    // Existing atlas coordinates originated from the 2056×765 transparent Wiki panel.
                    float sx = tex.width / 2056f, sy = tex.height / 765f;
                    full = new Rect(full.x * sx, full.y * sy, full.width * sx, full.height * sy);
                }
                var sp = Sprite.Create(tex, full, Vector2.one * .5f, 100f); owned.Add(sp); i.sprite = sp;
            }
            else i.color = Color.clear;
            return i;
        }

        /// <summary>
        /// The iron background is the raycast target and the click graphic; a highlight colour
        /// above 1 brightens its tint on hover. Named buttons at least 70 wide get the sliced metal
        /// frame, 8 units larger than the button; all others get a one-pixel silver top edge. Names
        /// of up to ten characters, the empty name included, become uppercase 13-point headings;
        /// longer names use 15-point body text.
        /// </summary>
        UnityEngine.UI.Button Button(Transform p, string name, float x, float y, float w, float h, Action action)
        {
            var bg = Fill(p, name, x, y, w, h, Iron);
            bg.raycastTarget = true;
            var b = bg.gameObject.AddComponent<UnityEngine.UI.Button>(); b.targetGraphic = bg;
            var colors = b.colors; colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f); colors.pressedColor = new Color(.7f, .8f, .9f); b.colors = colors;
            b.onClick.AddListener(() => action());
            if (w >= 70f && name.Length > 0) MetalFrame(bg.transform, w + 8f, h + 8f);
            else Fill(bg.transform, "top edge", 0, h / 2 - 1, w, 1, Silver, Vector2.one * .5f);
            Text(bg.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h, name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one * .5f, heading: name.Length <= 10);
            blocks.Add(bg.rectTransform);
            return b;
        }

        /// <summary>
        /// Each orb has its own material instance so that its colour and _Fill are independent;
        /// disc is shared by every round render-texture view.
        /// </summary>
        Material healthMat, manaMat, disc;
        /// <summary>
        /// Every material goes through here so that OnDestroy frees it.
        /// </summary>
        Material Mat(Shader shader) { var m = new Material(shader); owned.Add(m); return m; }
        /// <summary>
        /// Round RawImage drawn through the disc material; used for the live portrait and minimap
        /// render textures.
        /// </summary>
        UnityEngine.UI.RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        { var i = Rect(p, name, x, y, size, size).gameObject.AddComponent<UnityEngine.UI.RawImage>(); i.texture = tex; i.material = disc; i.raycastTarget = false; return i; }
        UnityEngine.UI.Image timeIcon, weatherIcon;
        RectTransform mapArrow;
        /// <summary>
        /// Loads a texture by base name from the fixed Resources path; Resources.Load returns null
        /// when nothing matches, and callers check for that.
        /// </summary>
        Texture2D Wiki(string name) => Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);
        /// <summary>
        /// Gold heading arrow with a dark outline; LateUpdate rotates it to follow the hero's yaw.
        /// </summary>
        RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            var r = Rect(parent, "Player heading", x, y, size, size);
            var g = r.gameObject.AddComponent<DivingMapPointer>(); g.color = new Color(1f, .86f, .28f); g.raycastTarget = false;
            var o = r.gameObject.AddComponent<UnityEngine.UI.Outline>(); o.effectColor = new Color(0, 0, 0, .9f); o.effectDistance = new Vector2(1.2f, -1.2f);
            return r;
        }

        /// <summary>
        /// Update calls this every frame once the controls are ready, so the canvas becomes visible
        /// from the first ready frame.
        /// </summary>
        public void Show() { if (canvas) canvas.enabled = true; }
        /// <summary>
        /// Order matters: fonts must exist before any Text call, the frame sprites before
        /// MetalFrame and BuildBreath, disc before Round, and survival before UpdateSurvival can
        /// run. Menus builds the atlas, which UpdateSurvival also reads, so Menus must run before
        /// the first Update.
        /// </summary>
        public void Initialize(DivingControls c)
        {
            controls = c; current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));
            owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));
            owned.Add(titleFont);
            var rewardSheet = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // The Vector4 gives the 9-slice borders as left, bottom, right and top, so sliced
            // images stretch only the middle of the frame.
            panelFrame = Sprite.Create(rewardSheet, new Rect(634, 789, 612, 248), Vector2.one * .5f, 100f, 0, SpriteMeshType.Tight,
                new Vector4(70, 55, 70, 55));
            slimFrame = Sprite.Create(rewardSheet, new Rect(631, 260, 623, 116), Vector2.one * .5f, 100f, 0, SpriteMeshType.Tight,
                new Vector4(80, 32, 80, 32));
            owned.Add(panelFrame); owned.Add(slimFrame);
            var c2 = new GameObject("RUNEWARD HUD v05", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // With sorting order 55 the HUD draws over overlay canvases that have a lower order.
            canvas = c2.GetComponent<Canvas>(); root = (RectTransform)c2.transform; canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 55;
            // All coordinates in this class are in 1600×900 reference units, scaled by a blend of
            // screen width and height at 0.5.
            var s = c2.GetComponent<CanvasScaler>(); s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution = new Vector2(1600, 900); s.matchWidthOrHeight = .5f;
            // Buttons and the chat field need an EventSystem; one is created only if the scene has
            // none.
            if (!FindAnyObjectByType<EventSystem>())
                new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette", .15f);
            survival = GetComponent<DivingSurvivalReadout>();
            if (!survival) survival = gameObject.AddComponent<DivingSurvivalReadout>();
            // A preview is requested only when the readout is in mock mode and has no data yet.
            if (survival.MockData && !survival.HasData) survival.SetPreview(false);
            Bottom(); Portrait(); Map(); Panels(); Menus(); BuildTooltip(); BuildBreath();
            // First lookup of the Cozy modules; Update may replace them with the ones under
            // WestfallEnvironmentComparison.
            cozyTime = FindAnyObjectByType<CozyTimeModule>(); cozyWeather = FindAnyObjectByType<CozyWeatherModule>();
        }

        void Bottom()
        {
            // The bar is anchored at the bottom centre with a bottom pivot, 12 units above the
            // screen edge; its children keep the default bottom-left anchor, so their x and y
            // count from the bar's bottom-left corner.
            var b = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(.5f, 0)); b.pivot = new Vector2(.5f, 0); blocks.Add(b);
            healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color", new Color(.46f, .018f, .018f));
            manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color", new Color(.014f, .120f, .500f));
            // Render this first, then the authentic frame.
            Fill(b, "Health", 96, 104, 125, 125, Color.white).material = healthMat;
            Fill(b, "Mana", 784, 104, 125, 125, Color.white).material = manaMat;
            // Ten slots, 52.25 apart from x = 205, so slot 9 sits at 675.25. Only the first eight
            // get icons and abilities, and Cast reports slots 8 and 9 as empty.
            for (int i = 0; i < 10; i++)
            {
                // n is a fresh copy on each pass; capturing i instead would leave every lambda
                // sharing the one loop variable.
                int n = i; float x = 205 + i * 52.25f;
                var slot = Button(b, "", x, 72, 43, 43, () => Cast(n));
                if (i < 8)
                {
                    Texture2D icon = Resources.Load<Texture2D>("Icons/spell_" + kinds[i]);
                    // The icon is the slot's last child; its anchors are moved to the slot centre
                    // here and on the next line, so its (0,0) position means centred in the slot.
                    Art(slot.transform, icon, 0, 0, 40, 40).rectTransform.anchorMin = Vector2.one * .5f;
                    slot.transform.GetChild(slot.transform.childCount - 1).GetComponent<RectTransform>().anchorMax = Vector2.one * .5f;
                }
                // Starts fully transparent; Update raises its alpha to 0.65 while the slot is
                // cooling down. Drawn above the icon and below the countdown text.
                var shade = Fill(slot.transform, "Cooldown", 0, 0, 41, 41, new Color(0, 0, 0, 0), Vector2.one * .5f);
                shades.Add(shade);
                cooldowns.Add(Text(slot.transform, "", 0, 0, 42, 42, 19, TextAlignmentOptions.Center, null, Vector2.one * .5f));
            }
            // Restore the unmodified 880x210 artwork: no pseudo-3D transforms or glass reflection.
            Art(b, barArt, 440, 105, 880, 210, new Rect(0, 160, 2056, 490));
            // Key labels read 1 to 9 and then 0; Update binds only keys 1 to 8 to Cast.
            for (int i = 0; i < 10; i++)
                Text(b, (i == 9 ? "0" : (i + 1).ToString()), 205 + i * 52.25f, 42, 40, 18, 12, TextAlignmentOptions.Center);
            // Placeholders placed over the orbs; Update rewrites both every frame.
            hp = Text(b, "100 / 100", 96, 104, 119, 26, 15); mp = Text(b, "100 / 100", 784, 104, 119, 26, 15);
            Text(b, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            // Anchored at the bottom centre, 242 units up, above the action bar; Notify fills it
            // and Update clears it.
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(.5f, 0));
        }

        RectTransform breathPanel; UnityEngine.UI.Image breathFill; TMP_Text breathLabel;
        /// <summary>
        /// The panel hangs from the top centre, 156 units down, and starts hidden. The fill has a
        /// left pivot at x = 30, so shrinking its width pulls it toward the left; at full 300 width
        /// it spans 30 to 330, inside the inset's 29 to 331. The frame is drawn after the fill with
        /// a hollow centre, so the fill shows through.
        /// </summary>
        void BuildBreath()
        {
            breathPanel = Rect(root, "Breath meter", 0, -156, 360, 64, new Vector2(.5f, 1f));
            float imageTop = 22f;
            Fill(breathPanel, "Breath inset", 180, 22, 302, 22, new Color(0.02f, 0.055f, 0.06f, .94f));
            breathFill = Fill(breathPanel, "Air remaining", 30, 22, 300, 18, new Color(0.10f, 0.38f, 0.45f));
            breathFill.rectTransform.pivot = new Vector2(0, .5f);
            // The sheen is a child of the fill; UpdateBreath resizes it together with the fill so
            // that both end at the same point.
            Fill(breathFill.transform, "Air sheen", 0, 6, 300, 2, new Color(.49f, .8f, .82f, .46f), new Vector2(0, .5f)).rectTransform.pivot = new Vector2(0, .5f);
            var frame = Fill(breathPanel, "Engraved breath frame", 180, imageTop, 360, 44, Color.white);
            frame.sprite = slimFrame; frame.type = UnityEngine.UI.Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 2f; frame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180, 54, 340, 26, 18, TextAlignmentOptions.Center, Gold);
            breathLabel.characterSpacing = 1.3f;
            breathPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Shows the meter while alive and either submerged or not yet within 0.05 of full
        /// capacity, so it stays up while the hero recovers after surfacing. Both widths are 300 ×
        /// Fraction, so 0.5 gives 150. Below 0.2 the fill turns orange-red. The label prefers
        /// drowning, then seconds left rounded up (7.2 shows "8s"), otherwise a recovery message.
        /// </summary>
        void UpdateBreath()
        {
            var b = controls.breath; bool show = !controls.dead && (controls.submerged || b.remaining < b.capacity - .05f);
            breathPanel.gameObject.SetActive(show); if (!show) return;
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300f * b.Fraction);
            var g = breathFill.transform.GetChild(0).GetComponent<RectTransform>();
            g.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300f * b.Fraction);
            breathFill.color = b.Fraction < .2f ? new Color(.72f, .22f, .08f) : new Color(.18f, .56f, .64f);
            breathLabel.text = b.IsDrowning ? "DROWNING" : controls.submerged ? "BREATH · " + Mathf.CeilToInt(b.remaining) + "s" : "CATCHING BREATH";
        }

        /// <summary>
        /// Hollow sliced frame centred on its parent; a multiplier of 4 draws the slice borders
        /// four times thinner than a multiplier of 1 would.
        /// </summary>
        void MetalFrame(Transform p, float width, float height)
        {
            var f = Fill(p, "Carved iron frame", 0, 0, width, height, new Color(.90f, .93f, .95f), Vector2.one * .5f);
            f.sprite = panelFrame; f.type = UnityEngine.UI.Image.Type.Sliced; f.pixelsPerUnitMultiplier = 4f; f.fillCenter = false;
        }

        /// <summary>
        /// The frame is anchored top-left with a top-left pivot, so children anchored at (0,1) use
        /// negative y to go down. The 82-wide live view sits under the 109-wide ring, both centred
        /// at (55,-55). The portrait camera renders only layer 29, within 1.7 units, into the
        /// 256×256 render texture; LateUpdate aims it at the face.
        /// </summary>
        void Portrait()
        {
            var q = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0, 1)); q.pivot = new Vector2(0, 1); blocks.Add(q);
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 }; owned.Add(portraitTexture);
            // Match the wiki round socket, then set the live camera inside that socket.
            var view = Round(q, "Live Viking portrait", portraitTexture, 55, -55, 82); view.rectTransform.anchorMin = view.rectTransform.anchorMax = new Vector2(0, 1);
            var ring = Art(q, ringArt, 55, -55, 109, 109); ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0, 1);
            Text(q, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0, 1));
            // Cold and hunger bars stack at y = -52 and y = -84; their out parameters are the
            // fields that UpdateSurvival writes.
            SurvivalBar(q, "Cold", coldArt, -52, new Color(.20f, .52f, .69f), out coldArea, out coldFill, out coldLabel);
            SurvivalBar(q, "Hunger", foodArt, -84, new Color(.63f, .32f, .11f), out foodArea, out foodFill, out foodLabel);
            // Small shield box to the right of the bars; its label shows protection points, or a
            // dash without data.
            protectionArea = Rect(q, "Cold protection", 393, -52, 67, 30, new Vector2(0, 1)); blocks.Add(protectionArea);
            Fill(protectionArea, "Protection inset", 33.5f, 15, 67, 30, Iron);
            var shield = Rect(protectionArea, "Protection shield", 13, 15, 21, 24).gameObject.AddComponent<DivingShield>();
            shield.color = Silver; shield.raycastTarget = false;
            protectionLabel = Text(protectionArea, "—", 43, 15, 34, 26, 13, TextAlignmentOptions.Center);
            status = Text(q, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver, new Vector2(0, 1));
            Text(q, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0, 1));
            var pc = new GameObject("New Viking portrait camera").AddComponent<Camera>(); portraitCamera = pc;
            pc.targetTexture = portraitTexture;
            pc.clearFlags = CameraClearFlags.SolidColor; pc.backgroundColor = new Color(.075f, .090f, .105f);
            pc.fieldOfView = 26; pc.nearClipPlane = .025f; pc.farClipPlane = 1.7f;
            pc.cullingMask = 1 << 29; pc.allowHDR = false;
        }

        /// <summary>
        /// Builds one bar out of layered fills and returns its hover area, its left-pivot fill (201
        /// wide at most, starting at x = 29) and its label. The glyph draws the food symbol only
        /// when the label is exactly "Hunger".
        /// </summary>
        void SurvivalBar(RectTransform parent, string label, Texture2D art, float y, Color color, out RectTransform area, out UnityEngine.UI.Image fill, out TMP_Text text)
        {
            area = Rect(parent, label + " indicator", 233, y, 236, 27, new Vector2(0, 1)); blocks.Add(area);
            Fill(area, "Metal rim", 118, 13.5f, 236, 27, new Color(.31f, .34f, .36f));
            Fill(area, "Inset", 118, 13.5f, 232, 23, Iron);
            fill = Fill(area, label + " fill", 29, 13.5f, 201, 17, color);
            fill.rectTransform.pivot = new Vector2(0, .5f);
            var emblem = Rect(area, label + " symbol", 15, 13.5f, 20, 20).gameObject.AddComponent<DivingSurvivalGlyph>();
            emblem.food = label == "Hunger"; emblem.color = label == "Hunger" ? Gold : new Color(.56f, .81f, .96f);
            emblem.raycastTarget = false;
            Fill(area, "Inner highlight", 130, 23, 205, 1, new Color(.72f, .76f, .78f, .55f));
            Fill(area, "Lower bevel", 130, 3, 205, 1, new Color(0, 0, 0, .85f));
            text = Text(area, label + " —", 134, 13.5f, 193, 25, 13, TextAlignmentOptions.Left);
        }

        /// <summary>
        /// Top-left-anchored panel below the portrait; its text wraps and it stays hidden until
        /// UpdateSurvival finds the pointer over a survival area.
        /// </summary>
        void BuildTooltip()
        {
            tooltip = Rect(root, "Survival tooltip", 132, -183, 358, 154, new Vector2(0, 1)); tooltip.pivot = new Vector2(0, 1);
            Fill(tooltip, "Tooltip metal", 179, 77, 358, 154, Silver);
            Fill(tooltip, "Tooltip inset", 179, 77, 354, 150, Iron);
            tooltipText = Text(tooltip, "", 179, 77, 328, 126, 14, TextAlignmentOptions.TopLeft); tooltipText.textWrappingMode = TextWrappingModes.Normal;
            tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Without data, both bars go to zero width and the labels show dashes. Otherwise the width
        /// is 201 × clamped value: ColdExposure 0.37 gives 74.37 units and "Cold · 37%". The label
        /// uses the unclamped value, so 1.2 shows 120% while the bar stays full. Labels turn orange
        /// when the readout flags danger.
        /// </summary>
        void UpdateSurvival()
        {
            bool has(RectTransform r) => RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition);
            bool data = survival && survival.HasData;
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201f * (data ? Mathf.Clamp01(survival.ColdExposure) : 0f));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 201f * (data ? Mathf.Clamp01(survival.FoodRemaining) : 0f));
            coldLabel.text = data ? "Cold · " + (survival.ColdExposure * 100f).ToString("0") + "%" : "Cold —";
            foodLabel.text = data ? "Hunger · " + survival.HungerStage : "Hunger —";
            protectionLabel.text = data ? survival.ProtectionPoints.ToString("0") : "—";
            coldLabel.color = data && survival.ColdDanger ? new Color(1f, .56f, .32f) : TextColor;
            foodLabel.color = data && survival.HungerDanger ? new Color(1f, .56f, .32f) : TextColor;
            // The tooltip shows only while hovering and neither the atlas nor the menu window is
            // open; when areas overlap, protection text wins over cold, and cold over hunger.
            bool cold = has(coldArea), food = has(foodArea), prot = has(protectionArea),
                 show = (cold || food || prot) && !worldMap.gameObject.activeSelf && !window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(show);
            if (show) tooltipText.text = !data ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs."
                : prot ? "Cold protection\n" + survival.ProtectionPoints.ToString("0") + " points from equipment and buffs.\n" + survival.Factors
                : cold ? "Cold exposure · " + survival.ColdStage + "\n" + survival.TemperatureTrend + "\n" + survival.Factors
                : "Hunger · " + survival.HungerStage + "\nFood remaining: " + (survival.FoodRemaining * 100f).ToString("0") + "%\n" + survival.Factors;
        }

        void Map()
        {
            // Anchored top-right, 152 units left and 164 units down. The 512-square render texture
            // appears in a 207-wide disc under the 270-wide ring, with the heading arrow at its
            // centre.
            var m = Rect(root, "Runic minimap", -152, -164, 280, 288, new Vector2(1, 1)); blocks.Add(m);
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 }; owned.Add(mapTexture);
            Round(m, "Map", mapTexture, 140, 146, 207);
            Art(m, ringArt, 140, 146, 270, 270);
            mapArrow = Pointer(m, 140, 146, 22);
            var time = Art(m, Wiki("day"), 251, 40, 26, 26); timeIcon = time;
            var weather = Art(m, Wiki("fog"), 29, 40, 26, 26); weatherIcon = weather;
            clock = Text(m, "", 229, 13, 110, 22, 12); this.weather = Text(m, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            Text(m, "Whalebone Shore", 140, -15, 260, 25, 18, TextAlignmentOptions.Center, Gold);
            // Zoom controls are adjacent to the map they affect.
            Button(m, "−", 244, 90, 23, 23, () => mapCamera.orthographicSize = Mathf.Min(180, mapCamera.orthographicSize + 20));
            Button(m, "+", 244, 118, 23, 23, () => mapCamera.orthographicSize = Mathf.Max(25, mapCamera.orthographicSize - 20));

            // Culls to layer 29 only. Placed 120 above the hero by LateUpdate, a far clip of 210
            // lets it see down to 90 below the hero.
            mapCamera = new GameObject("Norse HUD map camera").AddComponent<Camera>();
            mapCamera.orthographic = true; mapCamera.orthographicSize = 70;
            mapCamera.targetTexture = mapTexture; mapCamera.nearClipPlane = .1f; mapCamera.farClipPlane = 210;
            mapCamera.cullingMask = 1 << 29; mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.10f, .15f, .17f); mapCamera.allowHDR = false;
        }

        TMP_Text hp, mp, clock, weather, notice, chat, status; RectTransform window, worldMap, regionMarker, regionImage; TMP_Text windowTitle, windowText, regionPosition;
        TMP_InputField input; Camera mapCamera, portraitCamera;
        RenderTexture mapTexture, portraitTexture;
        /// <summary>
        /// RegionalPosition maps world x and z between worldSouthWest and worldNorthEast into this
        /// normalised rectangle of the region image.
        /// </summary>
        public Vector2 regionalSouthWest = new Vector2(.13f, .085f), regionalNorthEast = new Vector2(.42f, .30f);
        public Vector2 worldSouthWest = new Vector2(-250, -250), worldNorthEast = new Vector2(250, 250);

        void Panels()
        {
            // Top-right quest tracker; it shows fixed text and does not refresh.
            var q = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1, 1));
            blocks.Add(q); Fill(q, "Quest shade", 141, 52, 282, 104, new Color(.025f, .030f, .035f, .63f));
            Text(q, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(q, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            // Chat panel anchored and pivoted at the bottom-left, 18 and 20 units from the corner.
            var lb = Rect(root, "Local chat", 18, 20, 310, 165); lb.pivot = Vector2.zero; blocks.Add(lb);
            Fill(lb, "Chat shade", 155, 82, 310, 165, new Color(.018f, .025f, .030f, .64f));
            Text(lb, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(lb, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft, null); chat.textWrappingMode = TextWrappingModes.Normal;
            var inputBox = Fill(lb, "Chat input", 155, 20, 286, 30, new Color(.025f, .035f, .045f, .9f));
            inputBox.raycastTarget = true;
            input = inputBox.gameObject.AddComponent<TMP_InputField>();
            var entry = Text(inputBox.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left, null, Vector2.one * .5f);
            // The entry text serves as both the viewport and the text component; submitting with
            // Return calls SendChat.
            input.textViewport = entry.rectTransform; input.textComponent = entry;
            var placeholder = Text(inputBox.transform, "Enter: local message", 0, 0, 266, 28, 14, TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
            input.placeholder = placeholder;
            input.onSubmit.AddListener(SendChat);
        }

        /// <summary>
        /// Blank input is ignored but still clears and unfocuses the field. Angle brackets become ‹
        /// and › so typed text cannot form TMP rich-text tags. Only the last four lines are kept:
        /// the log starts with two lines, so the third message makes five and the first line drops.
        /// The frame number lets Update ignore the same Return press.
        /// </summary>
        void SendChat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                log += "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                var l = log.Split('\n'); log = string.Join("\n", l.Skip(Math.Max(0, l.Length - 4)));
                chat.text = log;
            }
            input.text = ""; input.DeactivateInputField();
            EventSystem.current.SetSelectedGameObject(null);
            chatSentFrame = Time.frameCount;
        }

        void Menus()
        {
            // Button adds its background as root's last child, so GetChild here reaches the same
            // rect that anchorMin was just set on.
            var a = Button(root, "Character", -266, 36, 100, 35, () => Open(1)); a.GetComponent<RectTransform>().anchorMin = new Vector2(1, 0); root.GetChild(root.childCount - 1).GetComponent<RectTransform>().anchorMax = new Vector2(1, 0);
            a = Button(root, "Map", -160, 36, 84, 35, () => Open(2)); a.GetComponent<RectTransform>().anchorMin = a.GetComponent<RectTransform>().anchorMax = new Vector2(1, 0);
            a = Button(root, "Menu", -68, 36, 84, 35, () => Open(3)); a.GetComponent<RectTransform>().anchorMin = a.GetComponent<RectTransform>().anchorMax = new Vector2(1, 0);
            // Centred window that is shared by the equipment and controls views; Open rewrites its
            // title and text.
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * .5f); blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(.025f, .035f, .043f, .98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft); windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            // Equipment toggles flip a flag on the controls, call Equipment, then reopen view 1 so
            // the listed state matches.
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            Button(window, "Split / full screen", 130, 90, 200, 33, () => controls.SetSplit(!controls.world.split));
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            // Reopens view 3 after toggling; the controls text it shows does not depend on the
            // flag.
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
        }
        void BuildAtlas()
        {
            // Centred 1040×790 atlas, hidden until Open(2) or M. The marker is a child of the
            // 650-square region image, so LateUpdate can place it as a fraction of that image.
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * .5f); blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(.026f, .030f, .035f, .98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            // Match the wiki's framed label spanning beside both panels.
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            regionMarker = Pointer(regionImage, 0, 0, 22);
            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            Text(worldMap, "Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live", 850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft); regionPosition.textWrappingMode = TextWrappingModes.Normal;
            // Scales the marker to 1.5; nothing shown here resets the scale.
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () => { regionMarker.localScale = Vector3.one * 1.5f; Notify("Your gold arrow marks the current position"); });
            Text(worldMap, "M or Escape to close", 850, 213, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            // The two widths add up to 1040, the atlas width, so the frames tile side by side.
            // Sibling indices 1 and 2 put them just after the backing fill, behind all other atlas
            // content.
            AtlasFrame(atlasLeft, 0f, 899.4595f, 1);
            AtlasFrame(atlasRight, 899.4595f, 140.54053f, 2);
            worldMap.gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing without a texture. The UV rect's offset and height add up to 1, so it drops
        /// the bottom 0.15234375 of the texture; the right-hand texture also keeps only its left
        /// 0.625.
        /// </summary>
        void AtlasFrame(Texture2D texture, float x, float width, int sibling)
        {
            if (!texture) return;
            var rect = Rect(worldMap, "Classic atlas frame", x + width / 2f, 395, width, 790);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.uvRect = new Rect(0f, .15234375f, texture == atlasRight ? .625f : 1f, .84765625f);
            image.color = new Color(.42f, .47f, .51f, 1f);
            image.raycastTarget = false;
            rect.SetSiblingIndex(sibling);
        }

        /// <summary>
        /// Mathf.InverseLerp clamps to 0..1, so positions outside the world bounds stick to the
        /// region edge; world z drives the vertical axis. With the defaults, world (0,_,0) gives q
        /// (0.5,0.5) and returns (0.275, 0.1925).
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world)
        {
            Vector2 q = new Vector2(Mathf.InverseLerp(worldSouthWest.x, worldNorthEast.x, world.x), Mathf.InverseLerp(worldSouthWest.y, worldNorthEast.y, world.z));
            return new Vector2(Mathf.Lerp(regionalSouthWest.x, regionalNorthEast.x, q.x), Mathf.Lerp(regionalSouthWest.y, regionalNorthEast.y, q.y));
        }

        /// <summary>
        /// Section 2 toggles the atlas and closes the window. Every other value opens the window: 1
        /// shows equipment, and anything else shows the controls list.
        /// </summary>
        public void Open(int section)
        {
            if (section == 2) { worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf); window.gameObject.SetActive(false); return; }
            window.gameObject.SetActive(true);
            windowTitle.text = section == 1 ? "VIKING • EQUIPMENT" : "CONTROLS";
            windowText.text = section == 1
                ? "Body armor: " + (controls.armor ? "equipped" : "removed") + "\nBelt: " + (controls.belt ? "equipped" : "removed") + "\nWeapon: " + (controls.weapon ? "Twinwolf Runeblade" : "unequipped") + "\nHelmet and cloak: empty\nMovement: " + (controls.third ? "purchased Nordic" : "fitted Classic")
                : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";
        }

        /// <summary>
        /// Slot numbers match the names, kinds and Update's cooldown array: n = 6 calls TryPortal,
        /// shows "Portal" on success, and uses icon spell_2. Slots from 8 up and a dead hero are
        /// refused before the player is touched.
        /// </summary>
        public void Cast(int n)
        {
            if (n >= 8) { Notify("Empty action slot"); return; }
            if (controls.dead) { Notify("Revive before using abilities"); return; }
            var p = controls.world.player;
            bool ok = n switch
            {
                0 => p.TryCast(),
                1 => p.TryNova(),
                2 => p.TryThunder(),
                3 => p.TryIce(),
                4 => p.TryInvisible(),
                5 => p.TryLight(),
                6 => p.TryPortal(),
                _ => p.TryHeal()
            };
            Notify(ok ? names[n] : "Ability unavailable — check target, resource or cooldown");
        }

        /// <summary>
        /// The message stays up for three seconds; a newer call replaces it and restarts the timer.
        /// </summary>
        public void Notify(string value) { notice.text = value; noticeUntil = Time.time + 3f; }

        /// <summary>
        /// Does nothing until the controls exist and report Ready, and the canvas exists; that also
        /// covers the frames before Initialize has run.
        /// </summary>
        void Update()
        {
            if (!controls || !controls.Ready || !canvas) return;
            Show(); UpdateSurvival(); UpdateBreath();
            if (!Typing)
            {
                // Focuses chat on Return unless this very frame's Return just submitted a message.
                if (Input.GetKeyDown(KeyCode.Return) && Time.frameCount != chatSentFrame) input.ActivateInputField();
                if (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.B)) Open(1);
                if (Input.GetKeyDown(KeyCode.M)) Open(2);
                // Escape closes the atlas first and resets the map zoom to 70, else closes the
                // window, else opens the controls view.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (worldMap.gameObject.activeSelf) { worldMap.gameObject.SetActive(false); mapCamera.orthographicSize = 70; }
                    else if (window.gameObject.activeSelf) window.gameObject.SetActive(false);
                    else Open(3);
                }
                // Keys 1 to 8 map to slots 0 to 7 because KeyCode.Alpha1 to Alpha8 are consecutive
                // values.
                for (int i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Cast(i);
            }
            var player = controls.world.player;
            // The orb fill is health over max health, forced to 0 while dead; mana is read against
            // a fixed maximum of 100 in both the fill and the text.
            healthMat.SetFloat("_Fill", controls.dead ? 0f : player.Health / player.MaxHealth);
            manaMat.SetFloat("_Fill", player.Mana / 100f);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(player.Health)) + " / " + Mathf.CeilToInt(player.MaxHealth);
            mp.text = Mathf.CeilToInt(player.Mana) + " / 100";
            // Dead wins over swimming, and swimming over the control state; an "Idle" state is
            // shown as "Ready".
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state) + (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            // Same order as the switch in Cast, so index i is slot i's cooldown.
            float[] cd = { player.Cooldown, player.NovaCooldown, player.ThunderCooldown, player.IceCooldown, player.InvisCooldown, player.LightCooldown, player.PortalCooldown, player.HealCooldown };
            for (int i = 0; i < 8; i++)
            {
                // Any cooldown above 0.05 shows whole seconds rounded up (2.3 shows "3") under a
                // dark shade; otherwise both clear.
                cooldowns[i].text = cd[i] > .05f ? Mathf.CeilToInt(cd[i]).ToString() : "";
                shades[i].color = new Color(0, 0, 0, cd[i] > .05f ? .65f : 0);
            }

            // When an environment comparison with a Cozy object exists, its own modules replace
            // the ones found in Initialize, inactive children included.
            var env = FindAnyObjectByType<WestfallEnvironmentComparison>();
            if (env && env.cozy)
            {
                cozyTime = env.cozy.GetComponentInChildren<CozyTimeModule>(true);
                cozyWeather = env.cozy.GetComponentInChildren<CozyWeatherModule>(true);
            }
            if (cozyTime)
            {
                var t = cozyTime.currentTime;
                clock.text = t.ToString() + (cozyTime.perennialProfile.pauseTime ? " · fixed" : "");
                // Hours before 6 or from 18 on pick the night icon.
                string h = t.hours < 6 || t.hours >= 18 ? "night" : "day";
                var cycle = Wiki(h);
                // Comparing textures keeps a new sprite from being created every frame; one is
                // made only when the icon actually changes.
                if (cycle && timeIcon.sprite?.texture != cycle) SetIcon(timeIcon, cycle);
            }
            else clock.text = "—";
            WeatherProfile preset = cozyWeather ? cozyWeather.ecosystem.currentWeather : null;
            string wname = preset ? preset.name.ToLowerInvariant() : "";
            // Substring checks run in priority order, so a profile named "Snow Blizzard" maps to
            // blizzard and "Rain Storm" to rainy; anything unmatched counts as clear sky.
            string wid = wname.Contains("blizzard") ? "blizzard" : wname.Contains("snow") ? "snowfall" : wname.Contains("rain") ? "rainy" : wname.Contains("gale") || wname.Contains("storm") ? "gale" : wname.Contains("cloud") || wname.Contains("fog") ? "fog" : "clear-sky";
            weather.text = !preset ? "—" : wid == "fog" ? "Cloudy" : wid == "clear-sky" ? "Clear" : wid == "snowfall" ? "Snow" : wid == "rainy" ? "Rain" : wid == "gale" ? "Gale" : "Blizzard";
            var wtex = Wiki(wid);
            // The icon changes only when a weather profile exists and an icon of that name loads.
            if (preset && wtex && weatherIcon.sprite?.texture != wtex) SetIcon(weatherIcon, wtex);
        }

        /// <summary>
        /// Builds a full-texture sprite and records it in owned so that OnDestroy frees it.
        /// </summary>
        void SetIcon(UnityEngine.UI.Image i, Texture2D tex)
        {
            var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * .5f);
            owned.Add(s); i.sprite = s;
        }

        /// <summary>
        /// Runs after movement, so the cameras and markers follow the hero's final pose for the
        /// frame.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera) return;
            var h = controls.Hero;
            // Straight-down view with no yaw keeps north at the top of the minimap; only the arrow
            // turns.
            mapCamera.transform.SetPositionAndRotation(h.position + Vector3.up * 120, Quaternion.Euler(90, 0, 0));
            // Negated because UI z rotation turns counter-clockwise while yaw turns clockwise seen
            // from above.
            mapArrow.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
            if (regionMarker)
            {
                Vector2 q = RegionalPosition(h.position);
                // The marker keeps the default bottom-left anchor, so scaling q by the image size
                // places it as a fraction from the image's bottom-left corner.
                regionMarker.anchoredPosition = Vector2.Scale(q, regionImage.sizeDelta);
                regionMarker.localRotation = Quaternion.Euler(0, 0, -h.eulerAngles.y);
                // Shows x as a percentage from the left and y as a percentage from the top: q
                // (0.25, 0.2) reads "25.0 / 80.0".
                regionPosition.text = "Your position\n" + (q.x * 100).ToString("F1") + " / " + ((1 - q.y) * 100).ToString("F1");
            }
            // Looks in subject 2 or subject 1, depending on third, for a bone named "bone_Head" or
            // "head"; without one, the eye point falls back to 1.65 above the hero.
            var face = controls.subjects[controls.third ? 2 : 1].GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "bone_Head" || t.name == "head");
            Vector3 eyes = face ? face.position + Vector3.up * .06f : h.position + Vector3.up * 1.65f;
            // Places the camera 0.92 in front of the eyes along the hero's forward and looks back
            // at them, so the portrait sees the face.
            portraitCamera.transform.position = eyes + h.forward * .92f + Vector3.up * .025f;
            portraitCamera.transform.LookAt(eyes);
        }

        /// <summary>
        /// Destroying the canvas removes every UI object built here; the owned assets are destroyed
        /// separately, and entries already destroyed are skipped.
        /// </summary>
        void OnDestroy()
        {
            if (current == this) current = null;
            if (canvas) Destroy(canvas.gameObject);
            if (mapCamera) Destroy(mapCamera.gameObject);
            if (portraitCamera) Destroy(portraitCamera.gameObject);
            foreach (var q in owned) if (q) Destroy(q);
        }
    }
}
