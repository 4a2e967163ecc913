/*
 * Restyles an already-built HUD into a dark forged-iron look, using four sprites cut from one
 * atlas loaded from Resources. ApplyNorseSkin runs once over the HUD root: it recolours gold
 * parts, hides ornaments, moves widgets into new places, adds frame art and a few new widgets, and
 * resets the chat. UpdateNorseSkin then rewrites labels and visibility on each call, and reacts to
 * F6 by calling ToggleNorseCamera. norseRing is set only after the atlas loads, so it marks
 * whether the skin was applied. When norseRevision is 3 or more, the wiki layer is applied and
 * updated after the forged one, and ReleaseNorseSkin tears that layer down before destroying the
 * sprites it created.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex
{
    public sealed partial class ArenaHud : MonoBehaviour
    {
        public bool useNorseSkin;
        /// <summary>
        /// Sprites cut from the forged-frames atlas by ApplyNorseSkin; norseRing stays null if the
        /// atlas is missing.
        /// </summary>
        Sprite norseRing, norsePanel, norseSquare, norseBar;
        TMP_Text norseArea;
        TMP_Text norseCameraMode;
        RectTransform norseOnline;

        Sprite wikiRing, wikiPanel, wikiSlot, wikiGauge;
        TMP_Text wikiClock, wikiWeather, wikiPeriod;
        Image wikiWeatherIcon, wikiTimeIcon;
        Sprite wikiDay, wikiNight, wikiClear, wikiRain, wikiFog, wikiSnow, wikiGale, wikiBlizzard;
        Material wikiSourceFrameMaterial;
        DistantLands.Cozy.CozyTimeModule wikiTime;
        DistantLands.Cozy.CozyWeatherModule wikiWeatherModule;
        Transform wikiHead;
        Renderer[] wikiBody;
        Camera wikiTargetCamera;
        RenderTexture wikiTargetTexture;
        ExplorationMob wikiObservedTarget;
        SkinnedMeshRenderer[] wikiTargetMeshes;
        Transform wikiTargetHead;
        RectTransform wikiMapBounds;
        ExplorerController player;
        Canvas canvas;
        TMP_FontAsset font, bold;
        Sprite whiteSprite;
        Shader discShader, orbShader;
        Material mapMat, healthMat, manaMat;
        Camera portraitCam; RenderTexture portraitTexture; SkinnedMeshRenderer heroRenderer;
        TMP_Text healthValue, manaValue, hpBarText, levelBadge, targetName, targetDetail, expText, levelText;
        TMP_Text notice, resultTitle, resultDetail, questTitle1, questSub1, questTitle2, questSub2;
        TMP_Text chatLines, chatInput, windowTitle, windowBody, soundLabel, onlineTitle, onlineNames;
        RectTransform hpFill, mpFill, expFill, targetFill, targetPanel, result, deathShade, windowRoot;
        RectTransform soundButton, restartButton, mapDots, playerArrow, qualityButton, windButton;
        TMP_Text qualityLabel, windLabel;
        Image hurt;
        RectTransform[] labels, bars;
        RectTransform[] dots;
        TMP_Text[] names, damage;
        Camera mapCamera;
        RenderTexture mapTexture;
        int lastDefeated;
        bool announcedDefeat;
        int window;
        RectTransform questBorder, questFill, chatBorder, chatFill; Image questBorderImage;
        TMP_Text questToggle,chatToggle,chatCollapsedLabel;
        bool questCollapsed,chatCollapsed;
        float questFlashUntil;
        RectTransform celebrate, rayHub;
        Image celebrateFlash;
        TMP_Text celebrateTitle,celebrateSub;
        RectTransform[] sparkles;
        Vector2[] sparkleSpeed;
        bool wasWon;
        bool muted;
        RectTransform menuTip, bagDot;
        TMP_Text menuTipText;
        static float bagDotAllowedAt;
        RectTransform windowInner, bagPanel, heroPanel, heroXpFill, heroHpFill, heroMpFill;
        TMP_Text bagFooter, bagDetail, heroName, heroLevel, heroXpText, heroHpText, heroMpText, heroStats;
        static Sprite gemSprite;
        /// <summary>
        /// The bag grid is 8 columns by 5 rows, which matches the 40 slots.
        /// </summary>
        const int BagColumns=8, BagRows=5, BagSlots=40;
        public static Action<string> ChatSubmitted;
        static ArenaHud current;
        TMP_Text perfText;
        float nextPerfText;

        Sprite AtlasSprite(Texture2D atlas, Rect topDown, Vector4 border)
        {
            // Atlas rectangles are written against a 1254-pixel square reference, so they are
            // scaled to the real texture; for a 2508 by 2508 atlas, sx and sy are both 2.
            float sx = atlas.width / 1254f;
            float sy = atlas.height / 1254f;
            // Rects are given top-down, but Sprite.Create measures y from the bottom. For
            // norseRing (y 54, height 550) on a 1254 atlas, yMax is 604, so the pixel rect starts
            // at y 1254 − 604 = 650.
            Rect pixels = new Rect(
                topDown.x * sx,
                atlas.height - topDown.yMax * sy,
                topDown.width * sx,
                topDown.height * sy);
            // Nine-slice borders scale with the same factors, in Unity's left, bottom, right, top
            // order.
            border = new Vector4(
                border.x * sx,
                border.y * sy,
                border.z * sx,
                border.w * sy);
            // Centre pivot, 100 pixels per unit, no extrusion. The FullRect mesh lets sliced
            // Images stretch the middle between the borders.
            Sprite sprite = Sprite.Create(
                atlas,
                pixels,
                Vector2.one * .5f,
                100f,
                0,
                SpriteMeshType.FullRect,
                border);
            // Sprites made with Sprite.Create are separate objects from the atlas, so each one is
            // recorded here for ReleaseNorseSkin to destroy.
            norseSprites.Add(sprite);
            return sprite;
        }

        RectTransform NorseArt(
            RectTransform parent,
            string name,
            Sprite sprite,
            Vector2 size,
            bool sliced = false)
        {
            // The art is centred on its parent at zero offset with the requested size.
            RectTransform art = Box(
                parent,
                name,
                Color.white,
                Vector2.one * .5f,
                Vector2.zero,
                size,
                sprite);
            Image image = art.GetComponent<Image>();
            // Overlay art must not catch raycasts, or it would swallow clicks meant for the
            // buttons and panels it decorates.
            image.raycastTarget = false;
            if (sliced)
            {
                // Sliced drawing keeps the sprite's scaled borders fixed while the centre
                // stretches. A multiplier of 3 draws those borders smaller than the default would.
                image.type = Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = 3f;
            }
            return art;
        }

        void MetalFrame(RectTransform outer)
        {
            // Absent widgets are skipped. Otherwise outer must carry an Image, whose colour is
            // dimmed to a translucent near-black.
            if (!outer) return;
            outer.GetComponent<Image>().color =
                new Color(.015f, .021f, .025f, .75f);
            RectTransform edge = NorseArt(
                outer, "Engraved iron border", norsePanel,
                outer.sizeDelta, true);
            // The edge is stretched to the parent's full rect, so the size passed to NorseArt is
            // overridden and the frame follows later resizing.
            edge.anchorMin = Vector2.zero;
            edge.anchorMax = Vector2.one;
            edge.sizeDelta = Vector2.zero;
        }

        void ApplyNorseSkin(RectTransform root)
        {
            // Anchors and pivot are set to the same point, so position is an offset from that
            // corner or edge. Null rects are ignored.
            void Place(RectTransform rect,
                Vector2 anchor,
                Vector2 position,
                float scale)
            {
                if (!rect) return;
                rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
                rect.anchoredPosition = position;
                rect.localScale = Vector3.one * scale;
            }

            Texture2D atlas = Resources.Load<Texture2D>(
                "FenvetorHUD/v02/forged-frames");
            // Without the atlas nothing is restyled and norseRing stays null, which also turns
            // UpdateNorseSkin into a no-op.
            if (!atlas)
            {
                Debug.LogError("Fenvetor HUD frame atlas is missing.");
                return;
            }
            norseRing = AtlasSprite(
                atlas,
                new Rect(24, 54, 554, 550),
                Vector4.zero);
            norsePanel = AtlasSprite(
                atlas,
                new Rect(597, 190, 650, 331),
                new Vector4(64, 46, 64, 46));
            norseSquare = AtlasSprite(
                atlas,
                new Rect(52, 675, 480, 460),
                Vector4.zero);
            norseBar = AtlasSprite(
                atlas,
                new Rect(564, 849, 690, 161),
                new Vector4(110, 34, 110, 34));

            // Inactive images are included. Colours are compared exactly, so only images set to
            // the Gold, BrightGold or DarkGold constants are recoloured; DarkGold keeps its alpha.
            foreach (Image image in
                     root.GetComponentsInChildren<Image>(true))
            {
                Color color = image.color;
                if (color == Gold || color == BrightGold)
                    image.color = Silver;
                else if (color == DarkGold)
                    image.color = new Color(
                        .10f, .12f, .14f, color.a);
                // Uses the colour read before the recolour above. Fills that were Red, or that
                // draw with a material named "HUD disc", keep their look; other fills become
                // near-black, with alpha capped at .86.
                if (image.gameObject.name == "Fill" &&
                    color != Red &&
                    !image.material.name.Contains("HUD disc"))
                    image.color = new Color(
                        .016f, .024f, .028f,
                        Mathf.Min(.86f, color.a));
                // Ornaments only have their Image disabled; the objects and any children stay
                // active.
                if (image.gameObject.name.StartsWith("Corner ") ||
                    image.gameObject.name == "Gold ornament" ||
                    image.gameObject.name == "Crown" ||
                    image.gameObject.name == "Red trim")
                    image.enabled = false;
            }
            foreach (TMP_Text text in
                     root.GetComponentsInChildren<TMP_Text>(true))
                if (text.color == BrightGold ||
                    text.color == Gold)
                    text.color = Pale;

            RectTransform portrait = Find("Portrait", ref root);
            Place(portrait, new Vector2(0, 1),
                new Vector2(22, -22), .88f);
            // Every portrait child whose name starts with "Portrait " is hidden except the face,
            // and a ring sprite then goes over it.
            for (int i = 0;
                 i < portrait.childCount;
                 i++)
            {
                Transform child = portrait.GetChild(i);
                if (child.name.StartsWith("Portrait ") &&
                    child.name != "Portrait face")
                    child.gameObject.SetActive(false);
            }
            NorseArt(
                portrait, "Portrait knotwork", norseRing,
                new Vector2(132, 132));

            Find("Life and mana", ref root).gameObject.SetActive(false);
            Find("Bar tip", ref root).gameObject.SetActive(false);

            // A transparent container holds two labelled gauges 36 px apart (rows at y 0 and −36),
            // with a caption below them at −74.
            RectTransform survival = Box(root,
                "Survival reference", Color.clear,
                new Vector2(0, 1), new Vector2(140, -24),
                new Vector2(230, 110));
            solid.Add(survival);
            for (int i = 0; i < 2; i++)
            {
                RectTransform row = Box(survival,
                    "Survival channel",
                    new Color(.015f, .022f, .025f, .9f),
                    new Vector2(0, 1), new Vector2(0, -i * 36),
                    new Vector2(230, 30));
                NorseArt(row, "Forged gauge", norseBar,
                    new Vector2(244, 34), true);
                Label(row,
                    i == 0 ? "FRIO  —" : "FOME  —",
                    17,
                    i == 0
                        ? new Color(.65f, .80f, .86f)
                        : new Color(.79f, .69f, .47f),
                    new Vector2(0, .5f), new Vector2(14, 0),
                    new Vector2(200, 28),
                    TextAlignmentOptions.MidlineLeft);
            }
            TMP_Text foodCaption = Label(survival,
                "Indisponíveis nesta demonstração",
                14, Pale,
                new Vector2(0, 1),
                new Vector2(0, -74),
                new Vector2(255, 26),
                TextAlignmentOptions.MidlineLeft);
            // The caption gets a thin black outline so the pale text reads over the world.
            foodCaption.fontSize = 14;
            foodCaption.outlineWidth = .25f;
            foodCaption.outlineColor = Color.black;

            // Buff icons line up from x 142 in 29 px steps, so the third icon sits at 200.
            for (int i = 0; i < slots.Count; i++)
                Place(slots[i].buff, new Vector2(0, 1),
                    new Vector2(142 + i * 29, -134),
                    .60f);

            Place(targetPanel, new Vector2(.5f, 1),
                new Vector2(0, -24), .86f);
            // The Fill child stays 4 px smaller in each direction (426 by 92 inside 430 by 96),
            // which leaves a 2 px inset for the frame.
            targetPanel.sizeDelta = new Vector2(430, 96);
            (targetPanel.Find("Fill") as RectTransform).sizeDelta =
                new Vector2(426, 92);
            MetalFrame(targetPanel);
            MetalFrame(Find("Window", ref root));

            RectTransform map = Find("Minimap", ref root);
            Place(map, new Vector2(1, 1), new Vector2(-25, -25), .75f);
            // Enumerating a Transform visits only its direct children, so only top-level rims and
            // rings of the minimap are hidden.
            foreach (Transform child in map)
                if (child.name.StartsWith("Rim") ||
                    child.name == "Ring")
                    child.gameObject.SetActive(false);
            NorseArt(map, "Compass ironwork", norseRing,
                new Vector2(292, 292));
            // The three map buttons stack in one column at x −244, 35 px apart.
            Place(Find("Map button +", ref root),
                new Vector2(1, 1), new Vector2(-244, -48), .62f);
            Place(Find("Map button -", ref root),
                new Vector2(1, 1), new Vector2(-244, -83), .62f);
            Place(Find("Map button M", ref root),
                new Vector2(1, 1), new Vector2(-244, -118), .62f);

            norseArea = Label(root, "SALTROCK TUNDRA",
                21, Pale, new Vector2(1, 1),
                new Vector2(-24, -240),
                new Vector2(325, 28),
                TextAlignmentOptions.MidlineRight, true);
            Place(questBorder, new Vector2(1, 1),
                new Vector2(-24, -282), .78f);
            MetalFrame(questBorder);
            questFill.GetComponent<Image>().color =
                new Color(.012f, .020f, .025f, .58f);
            // The quest header is found by its exact text; if no label reads "MISSÃO", nothing is
            // renamed.
            var explorationTitle =
                System.Linq.Enumerable.FirstOrDefault(
                    questFill.GetComponentsInChildren<TMP_Text>(),
                    t => t.text == "MISSÃO");
            if (explorationTitle)
                explorationTitle.text = "EXPLORAÇÃO";
            norseOnline = Find("Online players", ref root);
            // Falls back to the grandparent of onlineTitle when no part is named "Online players".
            if (!norseOnline)
                norseOnline = (RectTransform)onlineTitle.transform.parent.parent;
            Place(norseOnline, new Vector2(1, 1),
                new Vector2(-24, -445), .70f);
            MetalFrame(norseOnline);

            Place(chatBorder, new Vector2(0, 0),
                new Vector2(20, 24), .70f);
            MetalFrame(chatBorder);
            chatFill.GetComponent<Image>().color =
                new Color(.010f, .018f, .022f, .60f);
            // Tabs are laid out in child order, 164 px apart. The first becomes "Geral", the
            // second "Grupo", and any later ones "Guilda".
            int tab = 0;
            foreach (Transform child in chatFill)
            {
                if (!child.name.StartsWith("Tab ")) continue;
                RectTransform rect = (RectTransform)child;
                rect.anchoredPosition = new Vector2(10 + tab * 164, -7);
                rect.sizeDelta = new Vector2(156, 28);
                TMP_Text text = child.GetComponentInChildren<TMP_Text>();
                text.text = tab == 0 ? "Geral" :
                    tab == 1 ? "Grupo · em breve" :
                    "Guilda · em breve";
                text.fontSize = 16;
                tab++;
            }

            RectTransform hotbar = Find("Hotbar", ref root);
            Place(hotbar, new Vector2(.5f, 0), new Vector2(0, 35), .72f);
            MetalFrame(hotbar);
            Transform hotbarFill = ((RectTransform)hotbar.Find("Fill"));
            ((RectTransform)hotbarFill.Find("EXP track")).anchoredPosition =
                new Vector2(-40, -20);
            ((RectTransform)hotbarFill.Find("EXP label")).anchoredPosition =
                new Vector2(-40, -24);
            levelText.rectTransform.anchoredPosition = new Vector2(485, -21);
            // Key labels on the hotbar are nudged up 5 px relative to where they were built.
            foreach (Transform child in hotbarFill)
                if (child.name.StartsWith("Key "))
                    ((RectTransform)child).anchoredPosition +=
                        new Vector2(0, 5);

            foreach (Transform child in hotbar.Find("Fill"))
                if (child.name.StartsWith("Slot "))
                    NorseArt((RectTransform)child, "Engraved ability slot", norseSquare, new Vector2(82, 82));

            foreach (string orbName in new[] { "VIDA orb", "MANA orb" })
            {
                RectTransform orb = Find(orbName, ref root);
                // The two orbs mirror each other around the bottom centre, at x −438 for VIDA and
                // +438 for MANA.
                Place(orb, new Vector2(.5f, 0),
                    new Vector2(orbName.StartsWith("VIDA") ? -438 : 438, 20),
                    .72f);
                RectTransform center = (RectTransform)orb.Find("Center");
                foreach (Transform child in center)
                    if (child.name == "Gold" ||
                        child.name == "Dark gold" ||
                        child.name == "Ring" ||
                        child.name == "Crown")
                        child.gameObject.SetActive(false);
                NorseArt(center, "Orb knotwork", norseRing,
                    new Vector2(197, 197));
                foreach (Transform child in orb)
                    if (child.name.EndsWith(" plate"))
                        child.gameObject.SetActive(false);
            }
            string[] menus = { "Menu BAG", "Menu HERÓI",
                "Menu MAPA", "Menu MENU" };
            // Buttons fill from the right: x = −24 − (3 − i) × 58 puts BAG at −198, HERÓI at −140,
            // MAPA at −82 and MENU at −24.
            for (int i = 0; i < menus.Length; i++)
            {
                RectTransform button = Find(menus[i], ref root);
                Place(button, new Vector2(1, 0),
                    new Vector2(-24 - (3 - i) * 58, 38), .78f);
                MetalFrame(button);
                foreach (TMP_Text text in
                         button.GetComponentsInChildren<TMP_Text>())
                {
                    text.color = Pale;
                    text.outlineWidth = .25f;
                    text.outlineColor = Color.black;
                }
            }
            notice.rectTransform.anchoredPosition = new Vector2(0, 200);
            notice.fontSize = 19;
            // The performance readout is re-anchored to the top centre, 142 px down.
            perfText.rectTransform.pivot =
                perfText.rectTransform.anchorMax =
                perfText.rectTransform.anchorMin =
                new Vector2(.5f, 1);
            perfText.rectTransform.anchoredPosition =
                new Vector2(0, -142);
            perfText.fontSize = 14;

            RectTransform cameraButton = Box(root,
                "Camera comparison",
                new Color(.02f, .03f, .04f, .65f),
                new Vector2(0, 1), new Vector2(22, -176),
                new Vector2(225, 34));
            solid.Add(cameraButton);
            norseCameraMode = Label(cameraButton,
                "Câmera: próxima · F6",
                16, Pale,
                Vector2.one * .5f, Vector2.zero,
                new Vector2(215,32),
                TextAlignmentOptions.Center);
            norseCameraMode.fontSize=16;
            // Clicking the new button does the same as pressing F6.
            MakeButton(cameraButton.GetComponent<Image>(),
                ToggleNorseCamera);

            // Earlier chat history is dropped and replaced by three lines fitted to this skin.
            chat.Clear();
            AddChat("Mundo", Pale, "Saltrock — Costa dos Ossos");
            AddChat("Sistema", Muted,
                "WASD mover · roda zoom · F6 comparar câmera");
            AddChat("Sistema", Muted,
                "Selecione o guardião e use uma habilidade.");
            // The wiki layer goes last, because it builds on the panels this method framed and
            // draws through NorseArt.
            if (norseRevision >= 3)
                ApplyWikiSkin(root);
        }

        void ToggleNorseCamera()
        {
            // Each call flips between two rig presets: close is distance 10.5 and pitch 23, far is
            // distance 16 and pitch 28. Without a main camera or an ExplorerCamera on it, only the
            // flag and the label change.
            closeCamera = !closeCamera;
            ExplorerCamera rig = Camera.main
                ? Camera.main.GetComponent<ExplorerCamera>()
                : null;
            if (rig)
            {
                rig.distance = closeCamera ? 10.5f : 16f;
                rig.pitch = closeCamera ? 23 : 28;
            }
            if (norseCameraMode)
                norseCameraMode.text = closeCamera
                    ? "Câmera: próxima · F6"
                    : "Câmera: anterior · F6";
        }

        void UpdateNorseSkin(
            ExplorationMob target,
            int killed,
            int total)
        {
            // Does nothing if the atlas never loaded.
            if (!norseRing) return;
            // Ignored while text is being typed, so F6 typed into chat does not move the camera.
            if (!Typing && Input.GetKeyDown(KeyCode.F6))
                ToggleNorseCamera();
            healthValue.text =
                Mathf.CeilToInt(player.Health) + " / " +
                Mathf.CeilToInt(player.MaxHealth);
            healthValue.fontSize = 18;
            // The maximum shown is a fixed 100 (CeilToInt of 100f), not a value read from the
            // player.
            manaValue.text = Mathf.CeilToInt(player.Mana) + " / " +
                Mathf.CeilToInt(100f);
            manaValue.fontSize = 18;
            // These texts are rewritten on every call, replacing whatever other code put in the
            // quest panel.
            questTitle1.text = "Explore a Costa dos Ossos";
            questSub1.text = "Acampamento · salinas · vestígios da baleia";
            questSub1.fontSize = 16;
            questTitle2.text = "Teste de combate";
            questSub2.text = killed +
                " / " + total + " guardiões · nível de teste " +
                player.Level;
            questSub2.fontSize = 17;
            questBorderImage.color =
                new Color(.025f, .035f, .040f, .70f);
            questBorder.localScale = Vector3.one * .78f;
            expText.text = "TESTE";
            expText.fontSize = 14;
            if (target) targetName.text = "Guardião da costa";
            // The online list is shown only while NetworkWorld.Connected is true.
            if (norseOnline)
                norseOnline.gameObject.SetActive(
                    MeldeMex.Net.NetworkWorld.Connected);
            // A buff icon shows only when its slot has an active delegate that returns a positive
            // value.
            for (int i = 0; i < slots.Count; i++)
                slots[i].buff.gameObject.SetActive(
                    slots[i].active != null &&
                    slots[i].active() > 0);
            // The zone name depends on the sign of the player's x: below 0 is the coast, and 0 or
            // more is the salt flats.
            if (norseArea)
                norseArea.text =
                    player.transform.position.x < 0
                        ? "SALTROCK · COSTA DOS OSSOS"
                        : "SALTROCK · SALINAS DE CRISTAL";
            if (norseRevision >= 3)
                UpdateWikiSkin();
        }

        void ReleaseNorseSkin()
        {
            // The wiki layer is released before the forged sprites it was built on. Clearing the
            // list afterwards means a second release destroys nothing twice.
            ReleaseWikiSkin();
            foreach (Sprite sprite in norseSprites)
                if (sprite) Destroy(sprite);
            norseSprites.Clear();
        }

        static void WikiPlace(
            RectTransform r,
            Vector2 anchor,
            Vector2 at,
            Vector2 size,
            float scale = 1)
        {
            // Like Place but also sets the size, and it has no null check, so r must exist.
            r.anchorMin = r.anchorMax = r.pivot = anchor;
            r.anchoredPosition = at;
            r.sizeDelta = size;
            r.localScale = Vector3.one * scale;
        }

        static void Hide(Transform root, string path)
        {
            // Transform.Find takes a child name or a slash-separated path relative to root; when
            // nothing matches, nothing happens.
            Transform child = root.Find(path);
            if (child) child.gameObject.SetActive(false);
        }

        /// <summary>
        /// Finds a HUD part by name anywhere under root, hidden parts included, since the skin
        /// restyles pieces that are built nested and may not be shown yet. Null when absent.
        /// </summary>
        static RectTransform Find(string name, ref RectTransform root)
        {
            // The true argument includes inactive parts. Root itself is skipped, and with
            // duplicate names the first match in the returned order wins.
            foreach (RectTransform part in root.GetComponentsInChildren<RectTransform>(true))
                if (part != root && part.name == name) return part;
            return null;
        }

        RectTransform WikiFrame(
            RectTransform parent,
            string name,
            Sprite art,
            Vector2 size,
            float ppu = 3f)
        {
            // Same as NorseArt with slicing, but the caller picks the pixels-per-unit multiplier;
            // the default 3 matches NorseArt.
            RectTransform frame = NorseArt(parent, name, art, size, true);
            frame.GetComponent<Image>().pixelsPerUnitMultiplier = ppu;
            return frame;
        }

        void WikiPanel(
            RectTransform panel,
            bool border = true,
            float opacity = .72f)
        {
            // The panel's own Image goes transparent, so only its Fill and the new edge show.
            panel.GetComponent<Image>().color = Color.clear;
            // Removes the edge MetalFrame added, which carries this exact name, so the two frames
            // do not stack.
            Hide(panel, "Engraved iron border");
            var fill = panel.Find("Fill");
            if (fill)
            {
                fill.GetComponent<Image>().color =
                    new Color(.014f, .019f, .023f, opacity);
                // Only direct children of Fill are checked for the gold-era trim.
                foreach (Transform child in fill)
                    if (child.name.StartsWith("Inner ") ||
                        child.name.StartsWith("Corner ") ||
                        child.name == "Gold ornament" ||
                        child.name == "Highlight")
                        child.gameObject.SetActive(false);
            }
            if (border)
            {
                // A multiplier of 5 draws this edge's borders thinner than the forged frames,
                // which use 3. It is stretched over the whole panel the same way.
                RectTransform edge =
                    WikiFrame(panel, "Wiki silver edge",
                        wikiPanel, panel.sizeDelta, 5f);
                edge.anchorMin = Vector2.zero;
                edge.anchorMax = Vector2.one;
                edge.sizeDelta = Vector2.zero;
            }
        }
    }
}
