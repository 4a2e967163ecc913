/*
 * Builds and refreshes the arena HUD. Helper builders make text labels, round and ring images that
 * share cached shader materials, a plain white sprite, buttons, and spell icons, which come from
 * assets or are drawn procedurally. The chat keeps a rolling log and an in-progress draft typed
 * from raw key input. Update runs every frame once the canvas exists. It redraws the bars,
 * cooldown slots, objectives, target panel and open window from the player and world state. It
 * compares counters from the previous frame (notice, defeats, level, death) so each event posts
 * one chat line.
 */
using System;
using MeldeMex.Net;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MeldeMex
{
    public sealed partial class ArenaHud : MonoBehaviour
    {
        /// <summary>
        /// Builds a diamond ornament. The outer square is turned 45°, and the inset (3 units
        /// smaller) and dark core (35% of size) are its children, so they turn with it and stay
        /// centred.
        /// </summary>
        private void PanelJewel(RectTransform parent, Vector2 anchor, Vector2 pos, float size)
        {
            var outer = Box(parent, "Gold ornament", BrightGold, anchor, pos, new Vector2(size, size), null);
            outer.pivot = new Vector2(0.5f, 0.5f);
            outer.localRotation = Quaternion.Euler(0, 0, 45f);
            Box(outer, "Inset", Gold, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size - 3, size - 3), null);
            Box(outer, "Core", new Color(0.18f, 0.095f, 0.025f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size * 0.35f, size * 0.35f), null);
        }

        private TMP_Text Label(RectTransform parent, string content, float size, Color color, Vector2 anchor,
                               Vector2 pos, Vector2 box, TextAlignmentOptions alignment, bool semibold = false)
        {
            var go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            // Anchors and pivot share one point, so pos is an offset from that point of the
            // parent, and the box grows out from the same point.
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = pos;
            rect.sizeDelta = box;
            var text = go.GetComponent<TextMeshProUGUI>();
            text.font = semibold ? bold : font;
            text.text = content;
            // Sizes below 17 are raised to 17: a request of 14 renders at 17.
            text.fontSize = Mathf.Max(size, 17);
            text.extraPadding = true;
            text.color = color;
            // Labels never take raycasts, so they do not block clicks on the buttons beneath them.
            // Text neither wraps nor clips.
            text.raycastTarget = false;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        // Cached material per (inner, bevel) pair.
        private Material Mat(float inner, float bevel)
        {
            // Packs the pair into one int key: inner rounded to thousandths, times 10, plus
            // bevel*3 rounded. For example, inner 0.8 and bevel 0 give 8000, and inner 0 and bevel
            // 1 give 3.
            int key = Mathf.RoundToInt(inner * 1000f) * 10 + Mathf.RoundToInt(bevel * 3f);
            if (!discMats.TryGetValue(key, out var mat))
            {
                // A material is created only on the first request for a key. Every later image
                // asking for the same pair gets this same instance.
                mat = new Material(discShader) { name = "HUD disc " + key };
                mat.SetFloat("_Inner", inner);
                mat.SetFloat("_Bevel", bevel);
                discMats[key] = mat;
            }
            return mat;
        }

        private Image Circle(RectTransform parent, string name, Color color, float size, float bevel = 0)
        {
            var image = Box(parent, name, color, new Vector2(0.5f, 0.5f), Vector2.zero,
                            new Vector2(size, size), whiteSprite).GetComponent<Image>();
            // An inner value of 0 gives a full disc. The optional bevel only changes which cached
            // material is used.
            image.material = Mat(0f, bevel);
            return image;
        }

        private void Ring(RectTransform parent, Color color, float size, float thickness)
        {
            var image = Box(parent, "Ring", color, new Vector2(0.5f, 0.5f), Vector2.zero,
                            new Vector2(size, size), whiteSprite).GetComponent<Image>();
            // The inner radius is a fraction of the outer radius: (size/2 − thickness)/(size/2) =
            // 1 − 2·thickness/size. For size 100 and thickness 10, this gives 0.8.
            image.material = Mat(1f - 2f * thickness / size, 0f);
        }

        private Sprite WhiteSprite()
        {
            // A 4×4 opaque white texture without mipmaps. The sprite spans it fully at 100 pixels
            // per unit, with a centred pivot.
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "HUD white" };
            var pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        }

        // Make a UI image clickable with a hover highlight.
        private static void MakeButton(Image image, UnityAction click)
        {
            // The image must accept raycasts, or the Button added here never receives clicks.
            image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(click);
            var colors = button.colors;
            // Button tints multiply the graphic's color. Channels above 1 therefore brighten the
            // image on hover, and 0.7 darkens it while pressed.
            colors.highlightedColor = new Color(1.25f, 1.15f, 0.95f);
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f);
            button.colors = colors;
        }

        private static void SetWidth(RectTransform rect, float width)
        {
            // Negative widths are clamped to 0, so callers can pass raw differences without
            // flipping the rect.
            rect.sizeDelta = new Vector2(Mathf.Max(0f, width), rect.sizeDelta.y);
        }

        // Spell icons from Resources/Icons/spell_<n>. If the asset isn't there,
        // fall back to a procedural emblem.
        private Sprite Icon(int kind, Color color)
        {
            // Lookup order is cache, Sprite asset, Texture2D asset, then procedural drawing. Each
            // result is cached by kind, so later calls for a kind return the same sprite.
            if (icons.TryGetValue(kind, out var cached)) return cached;
            var authored = Resources.Load<Sprite>("Icons/spell_" + kind);
            if (authored != null) { icons[kind] = authored; return authored; }
            // Authored PNG as a Texture2D (no asset import needed, runtime-loadable).
            var tex = Resources.Load<Texture2D>("Icons/spell_" + kind);
            if (tex != null)
            {
                var fromTex = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                            new Vector2(0.5f, 0.5f), 100f);
                // Sprites built here are recorded in ownedSpellSprites. Sprites loaded directly as
                // assets are not.
                ownedSpellSprites.Add(fromTex);
                icons[kind] = fromTex;
                return fromTex;
            }

            // The procedural icon is 96×96 with mipmaps and trilinear filtering, so it stays
            // smooth when drawn small.
            const int n = 96;
            var texture = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "HUD icon " + kind };
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 2;
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // u/v in [-1, 1], radius from center.
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float radius = Mathf.Sqrt(u * u + v * v), angle = Mathf.Atan2(v, u);
                // Rounded-square medallion mask.
                float dx = Mathf.Max(Mathf.Abs(u) - 0.72f, 0f), dy = Mathf.Max(Mathf.Abs(v) - 0.72f, 0f);
                // Signed distance to a rounded square with half-size 0.72 and corner radius 0.24.
                // The edge therefore sits at |u| = 0.96 along the axes, and the value is negative
                // inside.
                float sdf = Mathf.Sqrt(dx * dx + dy * dy) - 0.24f;
                // One pixel spans 2/n in uv, so sdf·n/2 is the distance in pixels. Alpha is 0.5
                // exactly on the edge and fades out over about one pixel.
                float alpha = Mathf.Clamp01(-sdf * n / 2f + 0.5f);
                // Background gradient: vertical, lit at top and center.
                var bg = Color.Lerp(color * 0.12f, color * 0.5f, (v + 1f) * 0.3f + 0.1f * (1f - radius));
                bg.a = 1f;
                // Emblem coverage + inner fill, per spell.
                float cov = 0f, fill = 0f;
                // Kinds with no case keep cov and fill at 0 and get only the tinted medallion.
                switch (kind)
                {
                    case 0: // Tormento: four-point star
                        // sqrt|u| + sqrt|v| < 0.95 bounds a star pinched toward the axes. The ×5
                        // factor softens its edge over about 0.2 in that measure.
                        cov = Mathf.Clamp01((0.95f - (Mathf.Sqrt(Mathf.Abs(u)) + Mathf.Sqrt(Mathf.Abs(v)))) * 5f);
                        fill = Mathf.Clamp01((0.28f - radius) * 8f);
                        break;
                    case 1: // Barreira: ring + core
                        // Coverage peaks at radius 0.58 and falls to 0 at ±0.12 from it. A
                        // separate solid core lies inside radius 0.22.
                        cov = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(radius - 0.58f) / 0.12f),
                                        Mathf.Clamp01((0.22f - radius) * 10f));
                        fill = Mathf.Clamp01((0.12f - radius) * 10f);
                        break;
                    case 2: // Ímpeto: spiral
                    {
                        // The stripe value advances 2.2 turns per unit of radius and shifts with
                        // angle, which winds the bands into a spiral. Coverage is positive while
                        // sw lies between 0 and 0.55, and it is cut off near the centre and the
                        // rim.
                        float sw = Mathf.Repeat(radius * 2.2f - angle / (2f * Mathf.PI), 1f);
                        cov = radius < 0.86f && radius > 0.06f ? Mathf.Clamp01(Mathf.Min(sw, 0.55f - sw) * 12f) : 0f;
                        fill = Mathf.Clamp01((0.14f - radius) * 8f);
                        break;
                    }
                    case 3: // Remover: cross
                    {
                        // Each bar has half-width 0.23 and half-length 0.7. The max of the two
                        // bars gives their union.
                        float bar1 = Mathf.Min(0.23f - Mathf.Abs(u), 0.7f - Mathf.Abs(v));
                        float bar2 = Mathf.Min(0.23f - Mathf.Abs(v), 0.7f - Mathf.Abs(u));
                        cov = Mathf.Clamp01(Mathf.Max(bar1, bar2) * 14f);
                        fill = cov * 0.6f;
                        break;
                    }
                    case 8: // Seta de Kubb: horn + rune stroke
                    {
                        // The horn is a thin band, about 0.07 wide, around a stretched arc of
                        // radius 0.42 centred at (−0.08, 0.14). The stroke is a slanted line over
                        // v from −0.82 to −0.12.
                        float horn = Mathf.Clamp01((0.07f - Mathf.Abs(Mathf.Sqrt((u + 0.08f) * (u + 0.08f) + (v - 0.14f) * (v - 0.14f) * 1.6f) - 0.42f)) * 16f);
                        float stroke = v < -0.12f && v > -0.82f
                            ? Mathf.Clamp01((0.06f - Mathf.Abs(u - 0.28f - (v + 0.12f) * 0.35f)) * 18f) : 0f;
                        cov = Mathf.Max(horn, stroke);
                        fill = Mathf.Clamp01((0.1f - Mathf.Abs(u - 0.3f) - Mathf.Abs(v + 0.16f)) * 10f);
                        break;
                    }
                    case 7: // Ilusão: ring petals + center
                    {
                        // |cos 4θ|^18 gives eight narrow lobes around the circle. They are kept
                        // only between radius 0.36 and about 0.86.
                        var petals = Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 4f)), 18f) * Mathf.Clamp01((0.86f - radius) * 6f) * (radius > 0.36f ? 1 : 0);
                        cov = Mathf.Max(Mathf.Clamp01((0.30f - radius) * 14f), petals);
                        fill = Mathf.Clamp01((0.34f - radius) * 5f);
                        break;
                    }
                    case 6: // Fogo-fátuo: flame teardrops + wick
                    {
                        // flame is zero on two parabolas that meet at u = ±0.8, giving a lens
                        // outline. The wick is a strip within 0.065 of the diagonal u = −v.
                        var flame = Mathf.Abs(v) - 0.36f * (1f - (u / 0.8f) * (u / 0.8f));
                        float body = Mathf.Abs(u) < 0.8f ? Mathf.Clamp01((0.06f - Mathf.Abs(flame)) * 18f) : 0f;
                        float core = Mathf.Clamp01((0.17f - radius) * 14f);
                        float wick = Mathf.Abs(u + v) / 1.414f < 0.065f && radius < 0.82f ? 1f : 0f;
                        cov = Mathf.Max(Mathf.Max(body, core), wick);
                        fill = core * 0.7f + wick * 0.5f;
                        break;
                    }
                    case 5: // Maçã da ressurreição: six petals + core
                    {
                        float petal = 0f;
                        for (int a = 0; a < 6; a++)
                        {
                            // Six axes, 60° apart. along and across are the pixel's coordinates in
                            // each axis's own frame. The blade runs 0–0.78 outward, and a slanted
                            // barb sits between 0.3 and 0.62.
                            float th = a * Mathf.PI / 3f, cs = Mathf.Cos(th), sn = Mathf.Sin(th);
                            float along = u * cs + v * sn, across = Mathf.Abs(-u * sn + v * cs);
                            float blade = along > 0f && along < 0.78f ? Mathf.Clamp01((0.07f - across) * 22f) : 0f;
                            float ab = along > 0.3f && along < 0.62f ? Mathf.Clamp01((0.06f - Mathf.Abs(across - (along - 0.3f) * 0.9f)) * 22f) * (along < 0.62f ? 1 : 0) : 0f;
                            petal = Mathf.Max(petal, Mathf.Max(blade, ab));
                        }
                        cov = Mathf.Max(petal, Mathf.Clamp01((0.16f - radius) * 12f));
                        fill = Mathf.Clamp01((0.22f - radius) * 6f);
                        break;
                    }
                    case 4: // Capa invisível: cloud puffs + four swirls
                    {
                        // Three circle distances and a flat box are merged with min, which gives
                        // the union of their shapes. The cloud is where that union is negative.
                        float p1 = Mathf.Sqrt((u + 0.3f) * (u + 0.3f) + (v - 0.22f) * (v - 0.22f)) - 0.30f;
                        float p2 = Mathf.Sqrt((u - 0.08f) * (u - 0.08f) + (v - 0.38f) * (v - 0.38f)) - 0.36f;
                        float p3 = Mathf.Sqrt((u - 0.42f) * (u - 0.42f) + (v - 0.20f) * (v - 0.20f)) - 0.26f;
                        float band = Mathf.Max(Mathf.Abs(u - 0.05f) - 0.62f, Mathf.Abs(v - 0.08f) - 0.14f);
                        float cloud = Mathf.Min(Mathf.Min(p1, p2), Mathf.Min(p3, band));
                        float cc = Mathf.Clamp01(-cloud * 14f);
                        float sw = 0f;
                        for (int t = 0; t < 4; t++)
                        {
                            // The four swirl strokes sit at u = −0.42, −0.14, 0.14 and 0.42. Odd
                            // strokes are shifted 0.12 up, and each stroke leans with v.
                            float tx = -0.42f + t * 0.28f;
                            float ring = Mathf.Max(Mathf.Abs(u - tx + (v + 0.45f) * 0.35f) - 0.045f, Mathf.Abs(v + 0.45f - (t % 2) * 0.12f) - 0.16f);
                            sw = Mathf.Max(sw, Mathf.Clamp01(-ring * 18f));
                        }
                        cov = Mathf.Max(cc * 0.95f, sw);
                        fill = sw * 0.9f + Mathf.Clamp01(-cloud * 4f) * 0.3f;
                        break;
                    }
                }
                // Emblem pixels move toward white as fill and coverage rise, so filled centres
                // read brighter than outlines.
                var emblem = Color.Lerp(color * 1.15f, Color.white, fill * 0.85f + 0.25f * cov);
                var px = Color.Lerp(bg, emblem, cov);
                // Tinted rim around the medallion.
                float rim = Mathf.Clamp01((sdf + 0.06f) * n / 3f + 1f) * alpha;
                px = Color.Lerp(px, new Color(color.r, color.g, color.b) * 0.95f + new Color(0.15f, 0.10f, 0.05f), rim * 0.55f);
                px.a = alpha;
                pixels[y * n + x] = px;
            }
            // Color values were converted to Color32 when stored, which clamps channels above 1
            // from the brightened tints.
            texture.SetPixels32(pixels);
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            ownedSpellSprites.Add(sprite);
            ownedSpellTextures.Add(texture);
            icons[kind] = sprite;
            return sprite;
        }

        private void AddChat(string tag, Color tagColor, string message)
        {
            chat.Add("<color=#" + ColorUtility.ToHtmlStringRGB(tagColor) + ">[" + tag + "]</color> " + message);
            if (chat.Count > 60) chat.RemoveAt(0);
            int from = Mathf.Max(0, chat.Count - 5);
            chatLines.text = string.Join("\n", chat.GetRange(from, chat.Count - from));
        }

        // Static so any client script can show a notice without a hard dependency.
        public static void ShowChat(string from, string text, string channel)
        {
            // Messages are dropped when no HUD instance is current. A "Mundo" sender is always
            // gold, whatever the channel.
            if (!current) return;
            var color = from == "Mundo" ? BrightGold : (channel == "Sistema" ? Green
                : (channel == "Grupo" ? Cyan : new Color(0.85f, 0.85f, 0.9f)));
            current.AddChat(from, color, text);
        }

        private void StartTyping()
        {
            // The chat expands first, so the draft is visible. ResetInputAxes stops the Enter
            // press that started typing from also counting as other input this frame.
            if (chatCollapsed) { chatCollapsed = false; ApplyCollapse(); }
            Typing = true; typed = "";
            Input.ResetInputAxes();
        }

        private void HandleTyping()
        {
            if (!Typing)
            {
                // Returning here keeps the same Enter press out of this frame's inputString loop,
                // which would otherwise submit an empty draft at once.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) StartTyping();
                return;
            }
            // Drain inputString char by char so Backspace can edit the draft.
            string input = Input.inputString;
            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                // Backspace trims one character. Enter sends the trimmed draft only if it is
                // non-blank, then always ends typing. Other control characters are ignored, and
                // input past 60 characters is dropped.
                if (ch == '\b') { if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1); }
                else if (ch == '\n' || ch == '\r')
                {
                    if (typed.Trim().Length > 0)
                    {
                        // With a ChatSubmitted handler the text goes there. Otherwise it is only
                        // echoed locally under the player's name.
                        if (ChatSubmitted != null) ChatSubmitted(typed.Trim());
                        else AddChat(PlayerSession.Name, BrightGold, typed.Trim());
                    }
                    Typing = false;
                }
                else if (!char.IsControl(ch) && typed.Length < 60) typed += ch;
            }
            // Escape leaves the draft text in place, but StartTyping clears it on the next start.
            if (Input.GetKeyDown(KeyCode.Escape)) { Typing = false; }
        }

        private void BuildPerf(RectTransform canvasRoot)
        {
            // PerfMonitor is added only if absent, so rebuilding does not stack duplicates.
            if (!GetComponent<PerfMonitor>()) gameObject.AddComponent<PerfMonitor>();
            perfText = Label(canvasRoot, "", 17, Color.white, new Vector2(0.5f, 1f),
                             new Vector2(0, -4), new Vector2(820, 24),
                             TextAlignmentOptions.Center, true);
            perfText.outlineWidth = 0.25f;
            perfText.outlineColor = Color.black;
        }

        private static string Grade(float value, float good, float ok, bool higherIsBetter)
        {
            // Thresholds flip direction with higherIsBetter. For example, 40 FPS (good 50, ok 30)
            // is yellow, and a 100 ms ping (good 80, ok 150) is also yellow.
            bool isGood = higherIsBetter ? value >= good : value <= good;
            bool isOk = higherIsBetter ? value >= ok : value <= ok;
            return isGood ? "#7CFF8A" : (isOk ? "#FFD45E" : "#FF6B5E");
        }

        private void UpdatePerf()
        {
            // Refreshes at most four times a second on unscaled time, so it keeps updating even
            // when timeScale is 0.
            if (!perfText || Time.unscaledTime < nextPerfText) return;
            nextPerfText = Time.unscaledTime + 0.25f;
            perfText.gameObject.SetActive(PerfMonitor.Visible);
            if (!PerfMonitor.Visible) return;
            string fpsColor = Grade(PerfMonitor.Fps, 50f, 30f, true);
            // Offline overrides everything. A negative ping is shown as a dash instead of a
            // number.
            string pingText = !NetworkWorld.Connected ? "<color=#B8B0A0>offline</color>"
                : PerfMonitor.PingMs < 0 ? "ping —"
                : "<color=" + Grade(PerfMonitor.PingMs, 80f, 150f, false) + ">ping " + Mathf.RoundToInt(PerfMonitor.PingMs) + " ms</color>";
            perfText.text = "<color=" + fpsColor + ">FPS " + Mathf.RoundToInt(PerfMonitor.Fps) + "</color>  ·  "
                          + PerfMonitor.FrameMs.ToString("0.0") + " ms  ·  " + pingText + "  ·  "
                          + PerformanceSettings.Name + "  ·  "
                          + Screen.width + "×" + Screen.height + " @"
                          + Mathf.RoundToInt(PerformanceSettings.RenderScale * 100f) + "%  <size=13><color=#B8B0A0>(F3)</color></size>";
        }

        private void Update()
        {
            // Nothing runs until the canvas has been built, because every field used below belongs
            // to it.
            if (!canvas) return;
            UpdatePerf();
            HandleTyping();
            // Hotkeys are ignored while typing, so letters typed into the chat do not open
            // windows.
            if (!Typing)
            {
                if (Input.GetKeyDown(KeyCode.B)) ToggleWindow(1);
                if (Input.GetKeyDown(KeyCode.C)) ToggleWindow(2);
                if (Input.GetKeyDown(KeyCode.P)) ToggleWindow(3);
                if (Input.GetKeyDown(KeyCode.M)) Zoom(1, true);
                if (Input.GetKeyDown(KeyCode.Escape) && window != 0) ToggleWindow(0);
            }
            // The caret shows during the first half of each second, giving a 1 Hz blink.
            chatInput.text = Typing
                ? "<color=#ffffff>" + typed + (Time.unscaledTime % 1f < 0.5f ? "|" : " ") + "</color>"
                : "Digite uma mensagem... (Enter)";
            chatInput.richText = true;
            float health = Mathf.Clamp01(player.Health / player.MaxHealth);
            // Mana is normalised against a fixed 100, while health uses MaxHealth. Both are
            // clamped to 0–1 for the shader and bars.
            float mana = Mathf.Clamp01(player.Mana / 100f);
            // Liquid fill via the shader.
            healthMat.SetFloat("_Fill", health);
            manaMat.SetFloat("_Fill", mana);
            healthValue.text = Mathf.CeilToInt(player.Health).ToString();
            manaValue.text = Mathf.CeilToInt(player.Mana).ToString();
            // Full bars are 396 units wide, so half health gives 198.
            SetWidth(hpFill, 396f * health);
            SetWidth(mpFill, 396f * mana);
            hpBarText.text = Mathf.CeilToInt(player.Health) + " / " + Mathf.CeilToInt(player.MaxHealth);
            levelBadge.text = player.Level.ToString();
            levelText.text = "LV " + player.Level;
            // total is at least 1, which avoids division by zero. The width uses integer division:
            // 3 of 8 defeated gives 2700/8 = 337.
            int total = Mathf.Max(1, player.EnemyCount);
            int defeated = total - player.AliveCount;
            SetWidth(expFill, 900 * defeated / total);

            foreach (var slot in slots)
            {
                float cooldown = slot.cooldown();
                // f is the fraction of cooldown left, so the shade shrinks from full height to 0
                // as the spell recovers.
                float f = Mathf.Clamp01(cooldown / slot.total);
                float cost = slot.cost;
                // Starved is when the spell is ready but mana is short. It shows a full-height
                // blue-tinted shade instead of the cooldown shade.
                bool starved = cooldown <= 0f && player.Mana < cost; // not enough mana
                slot.shade.sizeDelta = new Vector2(70f, 70f * (starved ? 1f : f));
                slot.shade.GetComponent<Image>().color = starved
                    ? new Color(0f, 0.02f, 0.12f, 0.6f) : new Color(0f, 0f, 0f, 0.72f);
                // Cooldowns of 1 second or more show as rounded-up whole numbers, so 2.3 shows
                // "3". From 0.05 up to 1 they show one decimal, so 0.42 shows "0.4". Below that
                // nothing is shown.
                slot.time.text = cooldown > 0.05f ? (cooldown >= 1f ? Mathf.CeilToInt(cooldown).ToString() : cooldown.ToString("0.0")) : "";
                // Dim the real icon while on cooldown / starved; restore white when ready.
                slot.buffIcon.color = (cooldown > 0f) || starved ? new Color(0.45f, 0.45f, 0.45f) : Color.white;

                // ACTIVE BUFF overlay: a light-blue border/clock that counts down the time
                // left instead of the cooldown.
                float act = slot.active != null ? slot.active() : 0f;
                // An active buff overrides the cooldown display. The shade grows as the buff runs
                // out, and only the timer blinks under 3 seconds, while the icon always pulses.
                if (act > 0f)
                {
                    Color blue = new Color(0.5f, 0.95f, 1f);
                    float blink = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f); // blink near end
                    slot.shade.sizeDelta = new Vector2(70f, 70f * (1f - act / slot.activeTotal));
                    slot.shade.GetComponent<Image>().color = new Color(0f, 0.15f, 0.25f, 0.45f);
                    slot.time.text = Mathf.CeilToInt(act) + "s";
                    slot.time.color = act < 3f ? Color.Lerp(blue, Color.white, blink) : blue;
                    slot.buffIcon.color = Color.Lerp(Color.white, blue, blink);
                }
                else slot.time.color = Color.white;
            }

            // Objetivos.
            questTitle1.text = "Level " + player.Level + ": derrote os guardiões";
            questSub1.text = "<color=#FFD45E><size=30><b>" + defeated + "</b></size></color><size=22> / " + total
                             + "</size>   inimigos eliminados";
            questTitle2.text = "Sobreviva à Arena Sombria";
            questSub2.text = "Pontuação <color=#FFD45E><size=22><b>" + ExplorationMob.Score.ToString("0000") + "</b></size></color>   ·   Vida "
                             + "<b>" + Mathf.CeilToInt(player.Health) + "</b> / " + Mathf.CeilToInt(player.MaxHealth);
            // The active objective flashes gold whenever an enemy falls (and gently
            // pulses otherwise).
            if (questKilledSeen >= 0 && defeated > questKilledSeen)
                questFlashUntil = Time.unscaledTime + 1.6f;
            questKilledSeen = defeated;
            // flash falls linearly from 1 to 0 over the 1.6 s. Squaring it makes the scale bump,
            // at most 6%, ease out.
            float flash = Mathf.Clamp01((questFlashUntil - Time.unscaledTime) / 1.6f);
            float t = Time.unscaledTime;
            // A fast pulse runs during the flash and a slow one otherwise. Either way it drives
            // the border color between gold and pale gold.
            float pulse = flash > 0f ? 0.5f + 0.5f * Mathf.Sin(t * 22f) : 0.3f + 0.3f * Mathf.Sin(t * 3.2f);
            questBorderImage.color = Color.Lerp(Gold, new Color(1f, 0.95f, 0.7f), pulse);
            questBorder.localScale = Vector3.one * (1f + 0.06f * flash * flash);
            var target = player.Target;
            targetPanel.gameObject.SetActive(target);
            if (target)
            {
                targetName.text = target.name;
                targetDetail.text = Mathf.CeilToInt(target.Health) + " / " + Mathf.CeilToInt(target.MaxHealth)
                                    + " VIDA   ·   " + Vector3.Distance(player.transform.position, target.transform.position).ToString("0") + " m";
                // The bar is 400 units at full health. SetWidth clamps it at 0 for negative
                // health.
                SetWidth(targetFill, 400f * target.Health / target.MaxHealth);
            }

            // Chat toasts.
            string notice = player.Notice;
            this.notice.text = notice;
            // A notice is echoed to chat only when it changes to a non-empty value, so a notice
            // that stays up is not repeated every frame.
            if (notice != "" && notice != lastNotice) AddChat("Sistema", Green, notice);
            lastNotice = notice;
            // Counters are compared with last frame's values, so several defeats in one frame post
            // a single message.
            if (ExplorationMob.Defeated > lastDefeated)
                AddChat("Combate", new Color(1f, 0.45f, 0.3f), "Inimigo derrotado! Pontos: " + ExplorationMob.Score);
            lastDefeated = ExplorationMob.Defeated;
            if (player.Level != lastLevel) { AddChat("Mundo", BrightGold, "Level " + player.Level + " iniciado — inimigos mais fortes!"); lastLevel = player.Level; }
            // The announcedDefeat latch posts the defeat line once per death and re-arms when the
            // player is alive again.
            if (!player.IsAlive && !announcedDefeat) { AddChat("Mundo", Red, "Você foi derrotado. Pressione R."); announcedDefeat = true; }
            else if (player.IsAlive) announcedDefeat = false;

            // ----- Windows: populate live content -----
            hurt.color = new Color(1f, 0.02f, 0f, player.HurtFlash * 0.14f);
            // The result text is filled for both outcomes. The death shade and result panel are
            // shown only while the player is dead.
            bool end = !player.IsAlive || player.Won;
            deathShade.gameObject.SetActive(!player.IsAlive);
            result.parent.gameObject.SetActive(!player.IsAlive);
            UpdateCelebration();
            if (end)
            {
                resultTitle.text = player.IsAlive ? "LEVEL " + player.Level + " COMPLETO" : "VOCÊ FOI DERROTADO";
                resultDetail.text = player.IsAlive ? "Próximo level em " + Mathf.CeilToInt(player.NextLevelIn)
                                                   : ExplorationMob.Score + " PONTOS CONQUISTADOS";
            }

            // Window indices follow the hotkeys: 1 is the bag (B), 2 is the hero (C), 3 is the
            // controls (P), and 0 means no window is open.
            if (window == 1) UpdateBag();
            else if (window == 2) UpdateHero();
            else if (window == 3)
            {
                // Controls tab.
                ControlMode mode = ControlStyle.Mode;
                // windowBody is rebuilt from scratch each frame, and the climate line is appended
                // after it.
                windowBody.text = "<color=#E8C477>CÂMERA E CONTROLE: " + ControlStyle.Name(mode).ToUpper() + "</color>\n<size=17>"
                    + ControlStyle.Help(mode) + "\nSHIFT correr  ·  TAB próximo alvo  ·  RODA zoom  ·  ENTER chat</size>";

                // Ambiente: ciclo dia/noite + vento + chuva.
                if (WeatherDirector.Mode == WeatherMode.Auto) WeatherDirector.Set(false, false);
                windowBody.text += "\n<color=#E8C477>CLIMA: " + WeatherDirector.Current.ToUpper() + "</color>";
                weatherLabels[0].text = "Período:  " + (WeatherDirector.IsNight ? "<color=#9FC2FF>NOITE</color>" : "<color=#FFE08A>DIA</color>");
                qualityLabel.text = "Qualidade:  <color=#E8C477>" + PerformanceSettings.Name.ToUpper() + "</color>";
                windLabel.text = "Vento:  " + (WindBoost.On ? "<color=#9FE3FF>LIGADO</color>" : "<color=#BBBBBB>DESLIGADO</color>");
                weatherLabels[1].text = "Chuva:  " + (WeatherDirector.IsRaining ? "<color=#9FE3FF>LIGADA</color>" : "<color=#BBBBBB>DESLIGADA</color>");
                // Highlight the current style in white, the rest in gold.
                for (int i = 0; i < styleLabels.Length; i++)
                {
                    // A label's index matches its ControlMode value. The active mode is marked
                    // with arrows and drawn in white.
                    bool active = (int)mode == i;
                    styleLabels[i].text = (active ? "> " : "") + ControlStyle.Name((ControlMode)i) + (active ? " <" : "");
                    styleLabels[i].color = active ? Color.white : BrightGold;
                }
                soundLabel.text = muted ? "Som: desligado" : "Som: ligado";
            }

            // Always-on "who's online" panel.
            onlineTitle.text = NetworkWorld.Connected
                ? "JOGADORES ONLINE  ·  " + NetworkWorld.PlayersOnline
                : "JOGADORES ONLINE";
            onlineNames.text = NetworkWorld.OnlineNames;

            // These updates run every frame whether or not a window is open. The Norse skin update
            // runs only when useNorseSkin is set.
            UpdatePortrait();
            UpdateMinimap();
            UpdateEnemies(target, end);
            if (useNorseSkin) UpdateNorseSkin(target, defeated, total);
        }

    }
}
