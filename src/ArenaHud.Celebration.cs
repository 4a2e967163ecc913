/*
 * Builds and animates the full-screen level-up overlay, and runs the per-frame portrait, minimap
 * and nameplate updates and the teardown of runtime-created objects. BuildCelebration must run
 * before UpdateCelebration, because it creates the sparkle arrays that the update walks every
 * frame. UpdateCelebration fires once when the player turns from not won to won, tracked through
 * wasWon. It stamps celebrateStart with unscaled time, and after that every animated value is
 * worked out from the age since then. The static solid list is shared by all instances:
 * PointerOverHud hit-tests against it, and OnDestroy empties it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TM = TMPro;

namespace MeldeMex
{
    /// <summary>MMO-style HUD: portrait, nameplates, minimap, level-up celebration and hotbar.</summary>
    public sealed partial class ArenaHud : MonoBehaviour
    {
        static readonly Color Silver = new Color(0.66f, 0.69f, 0.68f), Pale = new Color(0.89f, 0.85f, 0.73f);
        /// <summary>
        /// UpdatePortrait and UpdateEnemies switch to their wiki variants only when useNorseSkin is
        /// set and this is 3 or more, so the default of 2 keeps the classic path.
        /// </summary>
        public int      norseRevision = 2;
        readonly List<Sprite> norseSprites = new List<Sprite>();
        bool closeCamera = true;
        static readonly Color Ink = new Color(0.03f, 0.035f, 0.045f, 0.9f), Gold = new Color(0.78f, 0.55f, 0.22f), DarkGold = new Color(0.35f, 0.22f, 0.09f);
        static readonly Color BrightGold = new Color(1f, 0.82f, 0.45f), Muted = new Color(0.72f, 0.7f, 0.64f);
        static readonly Color WikiInk = new Color(0.014f, 0.019f, 0.023f, 0.78f), WikiSilver = new Color(0.55f, 0.59f, 0.61f);
        static readonly Color Cyan = new Color(0.3f, 0.78f, 1f), Blue = new Color(0.25f, 0.5f, 1f), Violet = new Color(0.62f, 0.38f, 1f);
        static readonly Color Green = new Color(0.4f, 1f, 0.55f), Red = new Color(0.78f, 0.08f, 0.06f);
        static readonly Vector2 QuestSize = new Vector2(400f, 180f), ChatSize = new Vector2(540f, 236f);
        static readonly string[] SpellNames = { "Raio", "Nova", "Portal", "Cura", "Trovão", "Gelo", "Invisibilidade", "Luz", "Domar dragão" };
        /// <summary>
        /// Materials cached by int key; OnDestroy destroys every non-null value.
        /// </summary>
        readonly Dictionary<int, Material> discMats = new Dictionary<int, Material>();
        readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();
        // Runtime-created sprites/textures, destroyed in OnDestroy.
        readonly List<Sprite> ownedSpellSprites = new List<Sprite>();
        readonly List<Texture2D> ownedSpellTextures = new List<Texture2D>();
        readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Static, so it is shared across instances and outlives any one HUD until OnDestroy clears
        /// it.
        /// </summary>
        static readonly List<RectTransform> solid = new List<RectTransform>();
        /// <summary>
        /// These start as empty arrays, so loops over them see zero elements before the real arrays
        /// are assigned.
        /// </summary>
        RectTransform[] styleButtons = Array.Empty<RectTransform>();
        TMP_Text[] styleLabels = Array.Empty<TMP_Text>();
        RectTransform[] weatherButtons = Array.Empty<RectTransform>();
        TMP_Text[] weatherLabels = Array.Empty<TMP_Text>();
        /// <summary>
        /// Index i here lines up with dots[i], labels[i], names[i], bars[i] and damage[i] in the
        /// minimap and nameplate updates.
        /// </summary>
        ExplorationMob[] mobs = Array.Empty<ExplorationMob>();
        /// <summary>
        /// World-unit radius shown by the minimap for each zoom step; UpdateMinimap divides its
        /// 118-pixel radius by the current entry, so index 1 gives about 3.47 pixels per unit.
        /// </summary>
        readonly float[] zooms = { 18f, 34f, 60f };
        int zoomIndex = 1;
        readonly List<string> chat = new List<string>();
        string typed = "";
        string lastNotice = "";
        int lastLevel = 1, questKilledSeen = -1;
        /// <summary>
        /// Starts far in the past so the computed age is well beyond the 4.4 s display window until
        /// a win stamps a real time.
        /// </summary>
        float celebrateStart = -100f;

        /// <summary>
        /// Creates the overlay hidden; the flash, rays, title, subtitle and sparkles are then
        /// driven only by UpdateCelebration.
        /// </summary>
        void BuildCelebration(RectTransform c)
        {
            // Full-screen level-up overlay: rotating light rays, a bouncing title and rising sparkles.
            celebrate = Box(c, "Level up", Color.clear, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            Stretch(celebrate);
            // The flash starts fully transparent; its alpha is set every frame from the age.
            celebrateFlash = Box(celebrate, "Flash", new Color(1f, 0.82f, 0.4f, 0f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero).GetComponent<Image>();
            Stretch(celebrateFlash.rectTransform);
            // The rays are parented to this small hub 70 units above centre, so rotating or
            // scaling the hub turns and grows all of them together.
            rayHub = Box(celebrate, "Rays", Color.clear, new Vector2(0.5f, 0.5f), new Vector2(0f, 70f), new Vector2(10f, 10f));
            // Fourteen rays alternate 90 and 46 wide and are spaced 360/14, about 25.7 degrees,
            // apart.
            for (int i = 0; i < 14; i++)
            {
                RectTransform ray = Box(rayHub, "Ray", new Color(1f, 0.8f, 0.35f, 0.16f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(i % 2 == 0 ? 90 : 46, 1300f));
                // A bottom-centre pivot makes each ray reach outward from the hub and turn about
                // its base.
                ray.pivot = new Vector2(0.5f, 0f);
                ray.anchoredPosition = Vector2.zero;
                ray.localRotation = Quaternion.Euler(0f, 0f, i * 360f / 14f);
            }
            // Added after the rays, so UI sibling order draws this dark band over them and behind
            // the title.
            Box(celebrate, "Glow", new Color(0.05f, 0.03f, 0.01f, 0.72f), new Vector2(0.5f, 0.5f), new Vector2(0f, 40f), new Vector2(1400f, 300f));
            celebrateTitle = Label(celebrate, "LEVEL UP!", 120f, new Color(1f, 0.86f, 0.38f), new Vector2(0.5f, 0.5f), new Vector2(0f, 80f), new Vector2(1400f, 170f), TM.TextAlignmentOptions.Center, true);
            celebrateTitle.outlineWidth = 0.28f;
            celebrateTitle.outlineColor = new Color(0.35f, 0.15f, 0f);
            celebrateTitle.enableVertexGradient = true;
            // VertexGradient corners are top-left, top-right, bottom-left, bottom-right, so the
            // title runs pale at the top to orange at the bottom.
            celebrateTitle.colorGradient = new VertexGradient(new Color(1f, 0.97f, 0.7f), new Color(1f, 0.97f, 0.7f), new Color(1f, 0.62f, 0.12f), new Color(1f, 0.62f, 0.12f));
            celebrateSub = Label(celebrate, "", 32f, Color.white, new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(1300f, 50f), TM.TextAlignmentOptions.Center, true);
            celebrateSub.richText = true;
            celebrateSub.outlineWidth = 0.2f;
            celebrateSub.outlineColor = Color.black;
            // Every third sparkle is white and the rest BrightGold; each gets a random 8–18 size
            // and a 45-degree turn.
            sparkles = new RectTransform[46];
            sparkleSpeed = new Vector2[sparkles.Length];
            for (int i = 0; i < sparkles.Length; i++)
            {
                sparkles[i] = Box(celebrate, "Sparkle", i % 3 == 0 ? Color.white : BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * UnityEngine.Random.Range(8f, 18f));
                sparkles[i].localRotation = Quaternion.Euler(0f, 0f, 45f);
            }

            // The overlay stays hidden until UpdateCelebration sees a win.
            celebrate.gameObject.SetActive(false);
        }

        /// <summary>
        /// Anchors the rect to the parent's corners with zero offsets, so it fills the parent
        /// whatever its size.
        /// </summary>
        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        void UpdateCelebration()
        {
            // A win counts only while the player is alive.
            bool won = player.IsAlive && player.Won;
            // Rising edge only: wasWon is updated after this block, so the effects and sparkle
            // reset run once per change to won.
            if (won && !wasWon)
            {
                celebrateStart = Time.unscaledTime;
                ArenaVfxLibrary.LevelUp(player.transform);
                ArenaAudio.Play(ArenaSound.Victory);
                for (int i = 0; i < sparkles.Length; i++)
                {
                    // Sparkles restart in a band below centre (y −600 to −380) with upward speeds
                    // of 220–520 units per second and a slight sideways drift.
                    sparkles[i].anchoredPosition = new Vector2(UnityEngine.Random.Range(-900f, 900f), UnityEngine.Random.Range(-600f, -380f));
                    sparkleSpeed[i] = new Vector2(UnityEngine.Random.Range(-60f, 60f), UnityEngine.Random.Range(220f, 520f));
                }
            }
            wasWon = won;
            float age = Time.unscaledTime - celebrateStart;
            // The overlay shows for 4.4 s after the win and hides at once if the player stops
            // counting as won.
            bool show = won && age < 4.4f;
            // SetActive is called only when the state differs, not every frame.
            if (celebrate.gameObject.activeSelf != show)
            {
                celebrate.gameObject.SetActive(show);
            }

            if (!show)
            {
                return;
            }

            // fadeOut stays 1 until the last half second, then falls linearly; at age 4.15 it is
            // 0.25/0.5 = 0.5.
            float fadeOut = Mathf.Clamp01((4.4f - age) / 0.5f);
            // Flash alpha starts at 0.6 and decays as exp(−3.5·age); at age 1 it is about 0.6·0.03
            // ≈ 0.018.
            celebrateFlash.color = new Color(1f, 0.85f, 0.45f, 0.6f * Mathf.Exp(-age * 3.5f) * fadeOut);
            // For the first 0.3 s the title shrinks from 2.6 toward 0.92 (age 0.15 gives 1.76).
            // After that it wobbles in a damped oscillation around 1 plus a small 0.025 sine
            // pulse.
            float scale = age < 0.3f
                ? Mathf.Lerp(2.6f, 0.92f, age / 0.3f)
                : 1f + 0.12f * Mathf.Exp(-(age - 0.3f) * 5f) * Mathf.Sin((age - 0.3f) * 22f) + 0.025f * Mathf.Sin(age * 5f);
            celebrateTitle.rectTransform.localScale = Vector3.one * scale;
            celebrateTitle.alpha = fadeOut;
            // Rebuilt each frame so the score and the countdown stay live; the countdown rounds
            // up, so 3.2 s shows as 4s.
            celebrateSub.text = $"<color=#FFD45E>Level {player.Level} completo!</color>   ·   {ExplorationMob.Score} pontos   ·   <color=#9FE3FF>Level {player.Level + 1} em {Mathf.CeilToInt(player.NextLevelIn)}s</color>";
            // The subtitle fades in over the first 0.5 s and out with fadeOut.
            celebrateSub.alpha = Mathf.Clamp01(age * 2f) * fadeOut;
            rayHub.localRotation = Quaternion.Euler(0f, 0f, age * 18f);
            // The rays turn 18 degrees per second and grow from 0.2 to full scale over 0.4 s.
            rayHub.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, Mathf.Clamp01(age * 2.5f)) * fadeOut;
            for (int i = 0; i < sparkles.Length; i++)
            {
                // Unscaled delta time keeps the sparkles moving even when Time.timeScale is 0.
                Vector2 next = sparkles[i].anchoredPosition + sparkleSpeed[i] * Time.unscaledDeltaTime;
                // Past y 620 a sparkle wraps to y −560 at a new random x and keeps its speed.
                if (next.y > 620f)
                {
                    next = new Vector2(UnityEngine.Random.Range(-900f, 900f), -560f);
                }
                sparkles[i].anchoredPosition = next;
                // Even sparkles spin one way and odd ones the other, at 180 degrees per second.
                sparkles[i].localRotation = Quaternion.Euler(0f, 0f, 45f + age * 180f * (i % 2 == 0 ? 1 : -1));
                // The index offsets the sine phase so the sparkles twinkle out of step.
                sparkles[i].GetComponent<Image>().color = new Color(1f, i % 3 == 0 ? 1f : 0.82f, i % 3 == 0 ? 1f : 0.4f, (0.5f + 0.5f * Mathf.Sin(age * 9f + i)) * fadeOut);
            }
        }
        readonly List<GameObject> questContent = new List<GameObject>();
        readonly List<GameObject> chatContent = new List<GameObject>();

        readonly UnityEngine.UI.Image[] menuBorders = new UnityEngine.UI.Image[4], menuGlows = new UnityEngine.UI.Image[4];
        /// <summary>
        /// Parallel arrays for 40 bag slots share one index for background, icon and count.
        /// </summary>
        readonly UnityEngine.UI.Image[] bagBacks = new UnityEngine.UI.Image[40], bagIcons = new UnityEngine.UI.Image[40];
        readonly TM.TMP_Text[] bagCounts = new TM.TMP_Text[40];
        /// <summary>
        /// −1 means no bag slot is hovered.
        /// </summary>
        int bagHover = -1;
        readonly UnityEngine.UI.Image[] equipBacks = new UnityEngine.UI.Image[3], equipIcons = new UnityEngine.UI.Image[3];
        readonly TM.TMP_Text[] equipNames = new TM.TMP_Text[3];

        /// <summary>
        /// Returns true when the mouse lies inside any registered rect that is still alive and
        /// active in the hierarchy. Destroyed entries fail the Unity null check and are skipped.
        /// The two-argument overload passes no camera, which matches a screen-space overlay canvas.
        /// </summary>
        public static bool PointerOverHud()
        {
            Vector2 pointer = Input.mousePosition;
            foreach (RectTransform rect in solid)
            {
                if (rect && rect.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(rect, pointer))
                {
                    return true;
                }
            }
            return false;
        }

        void OnDestroy()
        {
            Typing = false;
            // Clearing the static list drops this HUD's rects before the canvas holding them is
            // destroyed.
            solid.Clear();
            if (canvas)
            {
                Destroy(canvas.gameObject);
            }
            if (mapCamera)
            {
                Destroy(mapCamera.gameObject);
            }
            if (mapTexture)
            {
                // The texture's GPU resource is released before the object is destroyed.
                mapTexture.Release();
                Destroy(mapTexture);
            }
            if (portraitCam)
            {
                Destroy(portraitCam.gameObject);
            }
            if (portraitTexture)
            {
                portraitTexture.Release();
                Destroy(portraitTexture);
            }
            foreach (Material material in discMats.Values)
            {
                if (material)
                {
                    Destroy(material);
                }
            }
            if (mapMat)
            {
                Destroy(mapMat);
            }
            if (healthMat)
            {
                Destroy(healthMat);
            }
            if (manaMat)
            {
                Destroy(manaMat);
            }
            if (whiteSprite)
            {
                // The backing texture is read first so that both the sprite and its texture get
                // destroyed.
                Texture2D placeholder = whiteSprite.texture;
                Destroy(whiteSprite);
                Destroy(placeholder);
            }
            foreach (Sprite sprite in ownedSpellSprites)
            {
                if (sprite)
                {
                    Destroy(sprite);
                }
            }
            foreach (Texture2D texture in ownedSpellTextures)
            {
                if (texture)
                {
                    Destroy(texture);
                }
            }
            ReleaseNorseSkin();
        }

        void UpdatePortrait()
        {
            if (!portraitCam)
            {
                return;
            }
            // The wiki portrait path takes over completely under the same skin and revision check
            // used for nameplates.
            if (useNorseSkin && norseRevision >= 3)
            {
                UpdateWikiPortrait();
                return;
            }
            // Height comes from the hero renderer's bounds with a floor of 0.5, or 1.5 with no
            // renderer. For height 2 and top 2.0, the target is 1.6, the camera sits 1.9 ahead and
            // 0.08 up, and the far clip is 3.8.
            float height = heroRenderer ? Mathf.Max(0.5f, heroRenderer.bounds.size.y) : 1.5f;
            float topY = heroRenderer ? heroRenderer.bounds.max.y : player.transform.position.y + height;
            Vector3 headTarget = new Vector3(player.transform.position.x, topY - 0.2f * height, player.transform.position.z);
            Transform car = player.transform;
            portraitCam.transform.position = headTarget + car.forward * height * 0.95f + Vector3.up * height * 0.04f;
            portraitCam.transform.LookAt(headTarget);
            portraitCam.nearClipPlane = 0.1f;
            portraitCam.farClipPlane = height * 1.9f;
        }

        void UpdateMinimap()
        {
            Vector3 focus = player.transform.position;
            // The camera stays 80 units above the player looking straight down, so world x/z map
            // directly to minimap x/y.
            mapCamera.transform.position = new Vector3(focus.x, focus.y + 80f, focus.z);
            mapCamera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // The arrow turns by negative yaw because UI z-rotation runs counter-clockwise while
            // world yaw runs clockwise seen from above.
            playerArrow.localRotation = Quaternion.Euler(0f, 0f, -player.transform.eulerAngles.y);
            float radius = 118f;
            float scale = radius / zooms[zoomIndex];
            for (int i = 0; i < mobs.Length; i++)
            {
                ExplorationMob mob = mobs[i];
                bool shown = mob && mob.IsAlive && mob.gameObject.activeInHierarchy;
                dots[i].gameObject.SetActive(shown);
                if (!shown)
                {
                    continue;
                }
                // At zoom 34 a mob 20 units east lands about 69 pixels right. At zoom 18 it would
                // be 131 pixels, so it is clamped to the 118 edge.
                Vector2 relative = new Vector2(mob.transform.position.x - focus.x, mob.transform.position.z - focus.z) * scale;
                if (relative.magnitude > radius)
                {
                    relative = relative.normalized * radius; // edge marker instead of leaving the minimap
                }
                dots[i].anchoredPosition = relative;
            }
        }

        /// <summary>
        /// The ended flag hides every nameplate; target is highlighted in BrightGold.
        /// </summary>
        void UpdateEnemies(ExplorationMob target, bool ended)
        {
            // Nameplates sit above each mob's head.
            Camera camera = Camera.main;
            if (!camera)
            {
                return;
            }
            for (int i = 0; i < mobs.Length; i++)
            {
                ExplorationMob mob = mobs[i];
                if (!mob)
                {
                    labels[i].gameObject.SetActive(false);
                    continue;
                }
                Vector3 screen = camera.WorldToScreenPoint(mob.transform.position + Vector3.up * mob.HeadHeight);
                // A positive screen z means the head point is in front of the camera; points
                // behind it would project mirrored.
                bool shown = mob.IsAlive && screen.z > 0f && !ended;
                if (shown && useNorseSkin && norseRevision >= 3)
                {
                    shown = WikiNameplateClear(screen);
                }
                labels[i].gameObject.SetActive(shown);
                if (!shown)
                {
                    continue;
                }
                // A null camera is what an overlay canvas expects for this conversion.
                RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)canvas.transform, screen, null, out Vector2 local);
                labels[i].anchoredPosition = local;
                names[i].color = target == mob ? BrightGold : Color.white;
                // The bar is 150 wide at full health, so 30 of 120 health gives 37.5.
                SetWidth(bars[i], 150f * mob.Health / mob.MaxHealth);
                // Damage text shows for 0.65 s after a hit using scaled Time.time, unlike the
                // unscaled celebration timer.
                damage[i].text = Time.time - mob.HitTime < 0.65f ? "-" + mob.LastDamage.ToString("0") : "";
            }
        }

        /// <summary>
        /// One hotbar slot: kind is fixed at construction and read through Kind, while cooldown,
        /// active state and casting come from the supplied delegates.
        /// </summary>
        sealed class Slot
        {
            public string key;
            int kind;
            public Color color;
            public Func<float> cooldown;
            public Func<float> active;
            public float total;
            public float cost;
            public Func<bool> cast;
            public RectTransform shade;
            public TMP_Text time;
            public Image icon;
            public RectTransform buff;
            public Image buffIcon;
            public int Kind => kind;
            public float activeTotal = 1f;

            public Slot(int k)
            {
                kind = k;
            }
        }

        /// <summary>
        /// Forwards pointer enter and exit to changed as true and false; with no callback set, the
        /// events do nothing.
        /// </summary>
        sealed class HoverRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Action<bool> changed;

            public void OnPointerEnter(PointerEventData e) => changed?.Invoke(true);

            public void OnPointerExit(PointerEventData e) => changed?.Invoke(false);
        }
    }
}
