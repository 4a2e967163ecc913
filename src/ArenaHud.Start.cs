/*
 * Builds a screen-space HUD on the player's object and keeps its off-screen cameras and status
 * labels current. Start caches the ExplorerController, loads fonts and shaders, and makes sure an
 * EventSystem exists. It then creates one overlay canvas and runs the Build methods in a fixed
 * order, which also sets how the panels stack. BuildTopLeft and BuildMinimap create render
 * textures with dedicated cameras. UpdateWikiPortrait and UpdateWikiSkin aim those cameras using
 * cached renderers and targets, and ReleaseWikiSkin destroys the target camera, texture and
 * material. The shared solid list gathers the main panels, and the slots list holds one entry per
 * ability key.
 */
using System.Linq;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex
{
public sealed partial class ArenaHud : MonoBehaviour
{
    /// <summary>
    /// Restyles fixed HUD elements, then refreshes the area name, clock, weather and target camera.
    /// Each block checks its own source, so a missing clock or weather module only blanks that
    /// part.
    /// </summary>
    void UpdateWikiSkin()
    {
        questBorderImage.color = Color.clear;
        questBorder.localScale = Vector3.one * 0.89f;
        foreach (Image border in menuBorders) border.color = Color.clear;
        healthValue.fontSize = 17; manaValue.fontSize = 17;
        expText.text = "PROGRESSO DO TESTE"; expText.fontSize = 13;
        // The area label depends only on the sign of the player's world x. Any negative x gives
        // the first name; zero or positive gives the second.
        norseArea.text = player.transform.position.x < 0 ? "Costa dos Ossos" : "Salinas de Cristal";
        if (wikiTime)
        {
            MeridiemTime time = wikiTime.currentTime;
            wikiClock.text = time.ToString();
            // Hours 0–5 and 18–23 count as night. For example, hour 5 or 18 is night, and hour 17
            // is day.
            bool night = time.hours < 6 || time.hours >= 18;
            wikiTimeIcon.sprite = night ? wikiNight : wikiDay;
            wikiTimeIcon.enabled = true;
            // A paused perennial profile shows the fixed-time label whatever the hour. Day or
            // night is used only while time runs.
            wikiPeriod.text = wikiTime.perennialProfile.pauseTime ? "Hora fixa" : night ? "Noite" : "Dia";
        }
        else
        {
            wikiClock.text = "—";
            wikiPeriod.text = "Sem relógio";
            wikiTimeIcon.enabled = false;
        }
        // Unity's null check on the module means weather is null when no module is assigned, and
        // every later weather step branches on that.
        WeatherProfile weather = wikiWeatherModule ? wikiWeatherModule.ecosystem.currentWeather : null;
        // Profile names beginning with "Saltrock" are shown under a substituted label. Other names
        // are shown as they are.
        wikiWeather.text = weather ? (weather.name.StartsWith("Saltrock") ? "Nuvens costeiras" : weather.name) : "Clima indisponível";
        wikiWeatherIcon.enabled = weather;
        if (weather)
        {
            string key = weather.name.ToLowerInvariant();
            // The tests run in order on the lowercased name, so the first match wins. A name with
            // both "blizzard" and "snow" gets the blizzard icon, "storm" or "gale" share one icon,
            // and anything unmatched falls back to clear.
            wikiWeatherIcon.sprite = key.Contains("blizzard") ? wikiBlizzard : key.Contains("snow") ? wikiSnow : key.Contains("rain") ? wikiRain : key.Contains("storm") || key.Contains("gale") ? wikiGale : key.Contains("saltrock") || key.Contains("fog") || key.Contains("cloud") ? wikiFog : wikiClear;
        }
        if (wikiTargetCamera)
        {
            ExplorationMob target = player.Target;
            // The target camera renders only while the player has a target.
            wikiTargetCamera.enabled = target;
            if (target)
            {
                // Meshes and the head bone are searched for only when the target changes. Later
                // calls reuse the cached arrays.
                if (target != wikiObservedTarget)
                {
                    wikiObservedTarget = target;
                    wikiTargetMeshes = target.GetComponentsInChildren<SkinnedMeshRenderer>();
                    // The head is the first child transform whose lowercased name contains "head"
                    // and that carries no Renderer, so a mesh named like a head is not chosen.
                    wikiTargetHead = target.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name.ToLowerInvariant().Contains("head") && !t.GetComponent<Renderer>());
                }
                SkinnedMeshRenderer[] meshes = wikiTargetMeshes;
                // With no skinned meshes, the camera keeps its last pose.
                if (meshes.Length != 0)
                {
                    // The bounds start from the first mesh and grow to cover every mesh, giving
                    // the whole body's extent.
                    Bounds bounds = meshes[0].bounds;
                    foreach (SkinnedMeshRenderer mesh in meshes) bounds.Encapsulate(mesh.bounds);
                    // Height is at least 1, which keeps distance and far plane from collapsing on
                    // tiny bounds.
                    float height = Mathf.Max(1, bounds.size.y);
                    Vector3 focus = wikiTargetHead ? wikiTargetHead.position : target.AimPoint;
                    // Distance is 42% of height, clamped to 0.85–2.5. Height 1 gives 0.42, raised
                    // to 0.85; height 4 gives 1.68; height 10 gives 4.2, cut to 2.5.
                    float distance = Mathf.Clamp(height * 0.42f, 0.85f, 2.5f);
                    // The camera sits on the target's forward side, facing back at the focus, and
                    // is lifted by 15% of the distance.
                    wikiTargetCamera.transform.position = focus + target.transform.forward * distance + Vector3.up * distance * 0.15f;
                    wikiTargetCamera.transform.LookAt(focus);
                    wikiTargetCamera.nearClipPlane = 0.025f;
                    wikiTargetCamera.farClipPlane = height * 2;
                }
            }
        }
    }
    /// <summary>
    /// Frames the player's own portrait camera from the combined bounds of the wikiBody renderers.
    /// It falls back to a zero-size box one unit above the player's position when none apply.
    /// </summary>
    void UpdateWikiPortrait()
    {
        Bounds bounds = new Bounds(player.transform.position + Vector3.up, Vector3.zero);
        bool first = true;
        if (wikiBody != null)
        {
            foreach (Renderer part in wikiBody)
            {
                // Destroyed or disabled renderers are skipped. The first valid one replaces the
                // fallback bounds rather than being added to them.
                if (part && part.enabled)
                {
                    if (first) { bounds = part.bounds; first = false; }
                    else bounds.Encapsulate(part.bounds);
                }
            }
        }
        // Height is at least 1.4. This keeps the framing usable when only the fallback point or a
        // small part is found.
        float height = Mathf.Max(1.4f, bounds.size.y);
        // The focus keeps the player's x and z and sits 14% of height below the top of the bounds.
        // With height 2 and a top at y 2, the focus y is 1.72.
        Vector3 focus = new Vector3(player.transform.position.x, bounds.max.y - height * 0.14f, player.transform.position.z);
        // The head replaces the bounds-based focus only when it sits above 55% of height over the
        // player's feet. With height 2, that is more than 1.1 up.
        if (wikiHead && wikiHead.position.y > player.transform.position.y + height * 0.55f)
            focus = wikiHead.position + Vector3.up * height * 0.025f;
        // The camera stands in front of the player along its forward, at 0.69 × height (1.38 for
        // height 2), and is raised 3.5% of height.
        portraitCam.transform.position = focus + player.transform.forward * height * 0.69f + Vector3.up * height * 0.035f;
        portraitCam.transform.LookAt(focus);
        portraitCam.nearClipPlane = 0.025f;
        portraitCam.farClipPlane = height * 2.2f;
    }
    /// <summary>
    /// Tears down the objects the target view created. Each one is checked first, so parts never
    /// created are skipped.
    /// </summary>
    void ReleaseWikiSkin()
    {
        if (wikiTargetCamera) Destroy(wikiTargetCamera.gameObject);
        // The render texture is released before it is destroyed, which frees its GPU surface
        // first.
        if (wikiTargetTexture) { wikiTargetTexture.Release(); Destroy(wikiTargetTexture); }
        if (wikiSourceFrameMaterial) Destroy(wikiSourceFrameMaterial);
    }
    /// <summary>
    /// Reports whether a screen point lies outside the map area padded by 180 units left and right
    /// and 32 above and below. With no map bounds set, every point counts as clear.
    /// </summary>
    bool WikiNameplateClear(Vector2 screenPoint)
    {
        if (!wikiMapBounds) return true;
        // A null camera is passed because the HUD canvas renders in screen-space overlay mode.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(wikiMapBounds, screenPoint, null, out Vector2 local);
        Rect area = wikiMapBounds.rect;
        area.xMin -= 180; area.xMax += 180; area.yMin -= 32; area.yMax += 32;
        return !area.Contains(local);
    }
    /// <summary>
    /// The setter is private, so only this class changes Typing. Other code can read it statically.
    /// </summary>
    public static bool Typing { get; private set; }
    /// <summary>
    /// Maps each listed WeatherMode to a display name. Any other value gets the combined
    /// night-and-rain label.
    /// </summary>
    static string WeatherName(WeatherMode mode) { switch (mode) { case WeatherMode.Night: return "Noite"; case WeatherMode.Storm: return "Chuva"; case WeatherMode.Day: return "Dia"; case WeatherMode.Auto: return "Auto"; default: return "Noite+Chuva"; } }
    /// <summary>
    /// Builds the whole HUD once, when the component starts. Every Build call needs player, fonts,
    /// shaders and the cleared solid list, so those are set up first.
    /// </summary>
    void Start()
    {
        player = GetComponent<ExplorerController>(); current = this; bagDotAllowedAt = Time.time + 5f;
        font = HudFonts.Create(Resources.Load<Font>("Fonts/SegoeUI"));
        // Falls back to the regular font asset when the semibold font cannot be loaded.
        Font semibold = Resources.Load<Font>("Fonts/SegoeUISemibold"); bold = semibold ? HudFonts.Create(semibold) : font;
        whiteSprite = WhiteSprite();
        discShader = Resources.Load<Shader>("Shaders/CanopyUIDisc");
        orbShader = Resources.Load<Shader>("Shaders/CanopyUIOrb");
        // Creates an EventSystem only if the scene has none. Without one, the HUD buttons would
        // get no clicks.
        if (!FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>())
            new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.EventSystems.StandaloneInputModule));
        // The list is cleared before the builders add their panels, so restarting does not keep
        // stale entries.
        solid.Clear();
        GameObject co = new GameObject("Fantasy Arena HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvas = co.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30;
        // UI scales against 1920×1080 and weighs width and height equally, with 0.5 as the match
        // value.
        var scaler = co.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = 0.5f;
        RectTransform root = (RectTransform)canvas.transform;
        // Later builders make later siblings, and Unity UI draws later siblings on top. Reordering
        // these calls changes which panels overlap which.
        BuildTopLeft(root); BuildMinimap(root); BuildQuest(root); BuildOnline(root); BuildChat(root); BuildBottom(root); BuildMenus(root); BuildWindow(root); BuildPerf(root);
        notice = Label(root, "", 22, BrightGold, new Vector2(0.5f, 0), new Vector2(0, 232), new Vector2(900, 34), TextAlignmentOptions.Center, true);
        notice.outlineWidth = 0.25f; notice.outlineColor = Color.black;
        // A translucent black shade is stretched over the whole screen and starts hidden.
        deathShade = Box(root, "Defeat backdrop", new Color(0, 0, 0, 0.54f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, null);
        deathShade.anchorMin = Vector2.zero; deathShade.anchorMax = Vector2.one; deathShade.offsetMin = deathShade.offsetMax = Vector2.zero; deathShade.gameObject.SetActive(false);
        result = Frame(root, "Level result", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700, 350), new Color(0.025f, 0.022f, 0.018f, 0.97f));
        resultTitle = Label(result, "", 36, BrightGold, new Vector2(0.5f, 1), new Vector2(0, -50), new Vector2(620, 52), TextAlignmentOptions.Center, true);
        Box(result, "Divider left", Gold, new Vector2(0.5f, 1), new Vector2(-164, -112), new Vector2(244, 1), null);
        Box(result, "Divider right", Gold, new Vector2(0.5f, 1), new Vector2(164, -112), new Vector2(244, 1), null);
        PanelJewel(result, new Vector2(0.5f, 1), new Vector2(0, -112), 12);
        resultDetail = Label(result, "", 24, Color.white, new Vector2(0.5f, 1), new Vector2(0, -150), new Vector2(580, 72), TextAlignmentOptions.Center, false);
        // The retry button restarts the round with ResetRound(false). Its label is then recoloured
        // dark on a light fill.
        RectTransform retry = TextButton(result, new Vector2(195, 62), "TENTAR NOVAMENTE", () => player.ResetRound(false), out TMP_Text retryLabel, 310);
        retry.GetChild(0).GetComponent<Image>().color = new Color(0.83f, 0.63f, 0.33f);
        retry.GetComponentInChildren<TMP_Text>().color = new Color(0.09f, 0.07f, 0.04f);
        Label(result, "ou pressione R", 17, Muted, new Vector2(0.5f, 0), new Vector2(0, 28), new Vector2(360, 24), TextAlignmentOptions.Center, false);
        // The outer parent of the result content is hidden, so the whole result frame starts
        // invisible.
        result.parent.gameObject.SetActive(false);
        // The damage flash starts with alpha 0 and covers the full screen, so it stays invisible
        // until its colour is changed.
        hurt = Box(root, "Damage flash", new Color(1, 0.03f, 0, 0), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, null).GetComponent<Image>();
        hurt.rectTransform.anchorMin = Vector2.zero; hurt.rectTransform.anchorMax = Vector2.one; hurt.rectTransform.offsetMin = hurt.rectTransform.offsetMax = Vector2.zero;
        BuildCelebration(root);
        // Records the current defeat count and level as the starting values in lastDefeated and
        // lastLevel.
        lastDefeated = ExplorationMob.Defeated; lastLevel = player.Level;
        AddChat("Mundo", BrightGold, "Bem-vindo à Arena Sombria!");
        AddChat("Grupo", Cyan, "Selecione um inimigo e ataque com 1, 2, Q ou E.");
        AddChat("Guilda", Green, "Pressione Enter para conversar.");
        RefreshEnemies();
        // The Norse skin is applied after every element exists, so it can restyle all of them.
        if (useNorseSkin)
            ApplyNorseSkin(root);
    }
    /// <summary>
    /// Builds the portrait, life and mana bars, one ability slot per key with its status icon, and
    /// the target panel. Outer frames are added to solid.
    /// </summary>
    void BuildTopLeft(RectTransform c)
    {
        RectTransform portrait = Box(c, "Portrait", Color.clear, new Vector2(0, 1), new Vector2(10, -10), new Vector2(116, 116), null);
        solid.Add(portrait);
        Circle(portrait, "Portrait rim", new Color(0.04f, 0.025f, 0.01f), 118, 0);
        Circle(portrait, "Portrait gold", Gold, 112, 1);
        Circle(portrait, "Portrait dark", new Color(0.05f, 0.035f, 0.02f), 98, 0);
        // Live portrait rendered by a dedicated camera into a texture.
        portraitTexture = new RenderTexture(256, 256, 16) { name = "Portrait RT", antiAliasing = 4 };
        portraitTexture.filterMode = FilterMode.Bilinear;
        GameObject face = new GameObject("Portrait face", typeof(RectTransform), typeof(RawImage));
        RectTransform fr = (RectTransform)face.transform; fr.SetParent(portrait, false);
        fr.pivot = new Vector2(0.5f, 0.5f); fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 0.5f); fr.sizeDelta = new Vector2(94, 94);
        RawImage fi = face.GetComponent<RawImage>(); fi.texture = portraitTexture; fi.raycastTarget = false; fi.material = Mat(0, 0);
        // The camera is parented to this object, so it moves with the player until repositioned.
        GameObject camGo = new GameObject("Portrait Camera"); camGo.transform.SetParent(transform, false);
        portraitCam = camGo.AddComponent<Camera>(); portraitCam.targetTexture = portraitTexture;
        portraitCam.clearFlags = CameraClearFlags.SolidColor; portraitCam.backgroundColor = new Color(0.16f, 0.2f, 0.30f);
        // Depth −11 sits below the minimap camera's −10, so the portrait camera renders first. Its
        // output goes only to the portrait texture.
        portraitCam.depth = -11; portraitCam.fieldOfView = 30; portraitCam.allowHDR = false; portraitCam.allowMSAA = true;
        heroRenderer = player.GetComponentInChildren<SkinnedMeshRenderer>();
        RectTransform lvl = Box(portrait, "Level badge", Color.clear, new Vector2(0.5f, 0.5f), new Vector2(-38, -44), new Vector2(40, 40), null);
        Circle(lvl, "Rim", Gold, 42, 1); Circle(lvl, "Fill", new Color(0.05f, 0.05f, 0.07f), 34, 0);
        levelBadge = Label(lvl, "1", 20, Color.white, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40, 30), TextAlignmentOptions.Center, true);
        RectTransform bars = Frame(c, "Life and mana", new Vector2(0, 1), new Vector2(120, -32), new Vector2(408, 44), new Color(0.02f, 0.02f, 0.03f, 0.95f));
        solid.Add((RectTransform)bars.parent);
        RectTransform hpTrack = Box(bars, "HP track", new Color(0.09f, 0.02f, 0.02f), new Vector2(0, 1), new Vector2(4, -4), new Vector2(396, 20), null);
        // The fill starts at full track width (396). Its size is what shows the current value.
        hpFill = Box(hpTrack, "HP", Red, new Vector2(0, 1), Vector2.zero, new Vector2(396, 20), null);
        RectTransform shine = Box(hpFill, "Shine", new Color(1, 0.6f, 0.5f, 0.28f), new Vector2(0.5f, 1), Vector2.zero, new Vector2(0, 6), null);
        // The shine is stretched across the fill's full width, 6 units high at its top edge.
        shine.anchorMin = new Vector2(0, 1); shine.anchorMax = new Vector2(1, 1); shine.sizeDelta = new Vector2(0, 6);
        hpBarText = Label(hpTrack, "", 14, Color.white, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(396, 20), TextAlignmentOptions.Center, true);
        hpBarText.outlineWidth = 0.2f; hpBarText.outlineColor = Color.black;
        RectTransform mpTrack = Box(bars, "MP track", new Color(0.02f, 0.04f, 0.1f), new Vector2(0, 1), new Vector2(4, -26), new Vector2(396, 12), null);
        mpFill = Box(mpTrack, "MP", new Color(0.1f, 0.3f, 0.85f), new Vector2(0, 1), Vector2.zero, new Vector2(396, 12), null);
        RectTransform tip = Box(c, "Bar tip", Gold, new Vector2(0, 1), new Vector2(512, -40), new Vector2(26, 26), null);
        tip.localRotation = Quaternion.Euler(0, 0, 45); Box(tip, "Tip fill", DarkGold, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(14, 14), null);
        slots.Clear();
        // Each slot takes its key, icon kind, colour, a cooldown reader, the full cooldown, a cost
        // and a cast action. Key 1 has a 0.55 cooldown and costs 6.
        AddSlot("1", 0, Cyan, () => player.Cooldown, 0.55f, 6, () => player.TryCast());
        AddSlot("2", 1, Blue, () => player.NovaCooldown, 6, 20, () => player.TryNova());
        AddSlot("3", 4, new Color(0.35f, 0.62f, 1f), () => player.ThunderCooldown, 12, 35, () => player.TryThunder());
        AddSlot("4", 5, new Color(0.55f, 0.9f, 1f), () => player.IceCooldown, 5, 25, () => player.TryIce());
        AddSlot("5", 6, new Color(0.5f, 0.95f, 1f), () => player.InvisCooldown, 30, 30, () => player.TryInvisible());
        // slots[Count - 1] is the slot just added, so this line must directly follow its AddSlot.
        // It gives the invisibility slot a 15-unit active timer.
        slots[slots.Count - 1].active = () => player.InvisibleLeft; slots[slots.Count - 1].activeTotal = 15;
        AddSlot("6", 7, new Color(1f, 0.9f, 0.55f), () => player.LightCooldown, 40, 20, () => player.TryLight());
        slots[slots.Count - 1].active = () => player.LightLeft; slots[slots.Count - 1].activeTotal = 30;
        AddSlot("Q", 2, Violet, () => player.PortalCooldown, 8, 30, () => player.TryPortal());
        AddSlot("E", 3, Green, () => player.HealCooldown, 20, 50, () => player.TryHeal());
        // The F slot never cools down and costs 0. Its cast wrapper always reports success,
        // whatever TryTame does.
        AddSlot("F", 8, new Color(1, 0.6f, 0.25f), () => 0, 1, 0, () => { player.TryTame(); return true; });
        for (int i = 0; i < slots.Count; i++)
        {
            Slot s = slots[i];
            // Status icons sit in a row 48 units apart, starting at x 122. The ninth slot (i = 8)
            // lands at x 506.
            RectTransform buff = Box(c, "Status " + s.key, Gold, new Vector2(0, 1), new Vector2(122 + i * 48, -84), new Vector2(42, 42), null);
            s.buff = buff;
            s.buffIcon = Box(buff, "Icon", Color.white, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(38, 38), Icon(s.Kind, s.color)).GetComponent<Image>();
        }
        RectTransform target = Frame(c, "Target", new Vector2(0, 1), new Vector2(12, -138), new Vector2(430, 76), new Color(0.02f, 0.02f, 0.03f, 0.92f));
        // Frame returns the inner content, so the outer frame is its parent. That parent is what
        // gets stored and added to solid.
        targetPanel = (RectTransform)target.parent;
        solid.Add(targetPanel);
        targetName = Label(target, "", 22, BrightGold, new Vector2(0.5f, 1), new Vector2(0, -6), new Vector2(410, 28), TextAlignmentOptions.Center, true);
        RectTransform targetTrack = Box(target, "Target track", new Color(0.1f, 0.02f, 0.02f), new Vector2(0.5f, 1), new Vector2(0, -38), new Vector2(400, 12), null);
        targetFill = Box(targetTrack, "Fill", Red, new Vector2(0, 1), Vector2.zero, new Vector2(400, 12), null);
        targetDetail = Label(target, "", 14, Muted, new Vector2(0.5f, 1), new Vector2(0, -52), new Vector2(410, 20), TextAlignmentOptions.Center, false);
    }
    /// <summary>
    /// Appends in call order, so a slot's index, and with it its status icon position, follows the
    /// order of AddSlot calls.
    /// </summary>
    void AddSlot(string key, int kind, Color color, System.Func<float> cooldown, float total, float cost, System.Func<bool> cast)
    {
        slots.Add(new Slot(kind) { key = key, color = color, cooldown = cooldown, total = total, cost = cost, cast = cast });
    }
    /// <summary>
    /// Builds the round minimap: a rim, a 512×512 render texture on a vignetted disc material, a
    /// clickable image, a dots layer with the player arrow, a north plate and zoom buttons.
    /// </summary>
    void BuildMinimap(RectTransform c)
    {
        RectTransform root = Box(c, "Minimap", Color.clear, new Vector2(1, 1), new Vector2(-24, -20), new Vector2(276, 276), null);
        solid.Add(root);
        Circle(root, "Rim dark", new Color(0.04f, 0.025f, 0.01f), 280, 0);
        Circle(root, "Rim gold", Gold, 272, 1);
        Circle(root, "Rim inner", new Color(0.05f, 0.035f, 0.02f), 252, 0);
        Ring(root, BrightGold, 254, 2);
        mapTexture = new RenderTexture(512, 512, 16) { name = "Minimap RT", antiAliasing = 4 };
        mapTexture.filterMode = FilterMode.Bilinear;
        GameObject d = new GameObject("Map image", typeof(RectTransform), typeof(RawImage));
        RectTransform rr = (RectTransform)d.transform; ((Transform)rr).SetParent(root, false);
        rr.pivot = new Vector2(0.5f, 0.5f); rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 0.5f);
        rr.sizeDelta = new Vector2(246, 246);
        mapMat = new Material(discShader) { name = "Minimap disc" };
        mapMat.SetFloat("_Vignette", 0.8f);
        // raycastTarget is on so the Button on this image can receive clicks.
        RawImage e = d.GetComponent<RawImage>(); e.texture = mapTexture; e.raycastTarget = true; e.color = new Color(0.85f, 0.95f, 1f);
        e.material = mapMat;
        Button mapButton = d.AddComponent<Button>(); mapButton.targetGraphic = e; mapButton.transition = Selectable.Transition.None;
        // The click handler gets the image's RectTransform, so the click can be read relative to
        // the map picture.
        mapButton.onClick.AddListener(() => MinimapClick(rr));
        // The dots layer matches the 246-unit map image, so markers share its coordinate space.
        mapDots = Box(root, "Dots", Color.clear, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(246, 246), null);
        playerArrow = Box(mapDots, "Player", BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(11, 18), null);
        RectTransform north = Box(root, "North plate", Gold, new Vector2(0.5f, 1), new Vector2(0, 4), new Vector2(28, 24), null);
        Box(north, "Fill", new Color(0.05f, 0.05f, 0.07f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(24, 20), null);
        Label(north, "N", 17, BrightGold, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(24, 20), TextAlignmentOptions.Center, true);
        GameObject camGo = new GameObject("Minimap Camera"); camGo.transform.SetParent(transform, false);
        // The orthographic size comes from the zooms entry at zoomIndex, so the map opens at the
        // current zoom step.
        mapCamera = camGo.AddComponent<Camera>(); mapCamera.orthographic = true; mapCamera.orthographicSize = zooms[zoomIndex]; mapCamera.targetTexture = mapTexture;
        mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(0.03f, 0.1f, 0.18f);
        mapCamera.nearClipPlane = 0.3f; mapCamera.farClipPlane = 220; mapCamera.depth = -10; mapCamera.allowHDR = false; mapCamera.allowMSAA = false;
        // A 90° pitch points the camera straight down for a top-down map. The clip planes cover
        // 0.3 to 220 units below it.
        mapCamera.transform.rotation = Quaternion.Euler(90, 0, 0);
        // "+" passes −1 and "−" passes +1 to Zoom; "M" passes +1 with its second flag set to true.
        RoundButton(c, "+", new Vector2(-306, -52), () => Zoom(-1, false));
        RoundButton(c, "-", new Vector2(-314, -104), () => Zoom(1, false));
        RoundButton(c, "M", new Vector2(-306, -156), () => Zoom(1, true));
    }
}

}
