/*
 * Builds and refreshes travel HUD pieces: the revised atlas with its cold-biome overlay and area
 * labels, camp and skiff markers on the atlas and the minimap, the camp window, and the extra
 * combat skill row. BuildAtlasRevision relies on regionImage, regionMarker, worldMap,
 * regionPosition, boatPosition and a "Runic minimap" child of root already existing.
 * RefreshAtlasRevision does nothing until that build has created campAtlasMarker. The cold overlay
 * flag is stored in PlayerPrefs and shared by the atlas and minimap toggles. InstallCombat must
 * run before CreateSecondCombatRow, because it sets the action bar that the row is parented to.
 */
using System.Linq;
using DistantLands.Cozy;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7 {
[DefaultExecutionOrder(300)]
public sealed partial class TravelHud : MonoBehaviour {
    /// <summary>
    /// Created hidden by BuildAtlasRevision; RefreshAtlasRevision shows and places them while a
    /// skiff or camp exists.
    /// </summary>
    RectTransform campAtlasMarker, campMiniMarker, skiffMiniMarker;
    TMP_Text atlasCampInfo, atlasClimateInfo, miniClimateInfo, coldButtonText, miniColdButtonText, atlasHoverInfo;
    RawImage atlasCold; AtlasColdDisc miniCold; GameObject areaLabels; Texture2D coldTexture;
    /// <summary>
    /// coldShown is the persisted overlay flag; nextAtlasRefresh is the unscaled time before which
    /// the climate texts are not rebuilt.
    /// </summary>
    bool coldShown; float nextAtlasRefresh;
    public CampController camping;
    RectTransform campWindow; TMP_Text campDetail, campHint; Button campPitch, campMove, campFire, campPack, campClose;
    StudyCombat combatPreview;
    Transform priorCombatBar;
    RectTransform extraCombatRow;
    Button[] originalCombatButtons;
    public SaltrockRealm realm;
    int realmTab, realmPage, realmBagPage; bool realmDirty, showIgnored;
    TMP_Text realmQuestTracker, realmLevelLabel, realmCharacterName;
    const string TalentSaveKey = "RUNEWARD.CoreMenus.v01.TalentPlan";
    RectTransform coreWindow, coreBody;
    TMP_Text coreTitle, coreDetail, coreFooter;
    ScrollRect coreDetailScroll;
    public TalentCatalog talentCatalog;
    public TalentPlan talentPlan;
    TalentCatalog offlineTalentCatalog;
    TalentPlan offlineTalentPlan;
    bool realmTalentsBound;
    float coreRefreshAt;
    StudyAbility spellChoice;
    RectTransform boatMarker;
    TMP_Text boatPosition;
    RectTransform dock, bagWindow, journalWindow, dockTip;
    TMP_Text dockTipText, bagFooter, bagDetail, bagCount, journalTitle, journalBody;
    Camera equipmentCamera;
    RenderTexture equipmentTexture;
    float equipmentAngle;
    TMP_Text equipmentVitals, equipmentCombat, equipmentAttributes;
    const string PresentationArt = "Presentation/v01/";
    void ArrangeActionBarSpellbook() {
        if (!coreWindow) return;
        // Only section 1 gets fitted; every other section resets to full scale at a fixed offset
        // of 26 units up.
        if (CoreSection != 1) { coreWindow.localScale = Vector3.one; coreWindow.anchoredPosition = new Vector2(0, 26); return; }
        // Fits a 1040 x 674 window into the root minus margins, never above full size. With a 1280
        // x 720 root: (720-220)/674 = 0.742 and (1280-32)/1040 = 1.2, so fit = 0.742.
        float fit = Mathf.Min(1f, (root.rect.height - 220f) / 674f, (root.rect.width - 32f) / 1040f);
        // Floor of 0.4 so the spellbook stays usable on very small roots, even if it then
        // overflows.
        fit = Mathf.Max(.4f, fit);
        coreWindow.localScale = Vector3.one * fit;
        // The y offset is half the root height minus half the scaled window height minus 12. For
        // the 720-high example: 360 - 250.05 - 12 = 97.95.
        coreWindow.anchoredPosition = new Vector2(0, root.rect.height * .5f - 674f * fit * .5f - 12f);
    }
    TMP_Text chatHeading, chatHint;
    TMP_FontAsset font, titleFont;
    Sprite panelFrame, slimFrame;
    TMP_Text hp, mp, clock, weather, notice, chat, status;
    TMP_Text windowTitle, windowText;
    RectTransform window, worldMap;
    RectTransform regionMarker;
    RectTransform travelPanel, travelCast, cargoWindow, regionImage;
    Image travelCastFill;
    TMP_Text travelCastLabel, travelReadout, regionPosition, cargoText;
    TMP_InputField input;
    ScrollRect chatScroll;
    RectTransform chatContent;
    Camera mapCamera, portraitCamera;
    RenderTexture mapTexture, portraitTexture;
    Material healthMat, manaMat, disc;
    Image timeIcon, weatherIcon;
    Button leaveBoat, crewPreview;
    public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
    public TravelSurvivalReadout survival;
    Image coldFill, foodFill;
    TMP_Text coldLabel, foodLabel, protectionLabel, tooltipText;
    RectTransform coldArea, foodArea, protectionArea, mapArrow, tooltip, breathPanel;
    Image breathFill;
    TMP_Text breathLabel;
    CozyTimeModule cozyTime;
    CozyWeatherModule cozyWeather;
    float noticeUntil;
    int chatSentFrame = -1;
    public TravelControls controls;
    public Canvas canvas;
    public RectTransform root;
    static TravelHud current;
    public bool ColdOverlayShown => coldShown;
    /// <summary>
    /// False when the atlas revision was never built, because the marker is then null.
    /// </summary>
    public bool CampAtlasVisible => campAtlasMarker && campAtlasMarker.gameObject.activeSelf;
    public Vector2 CampAtlasPosition => campAtlasMarker ? campAtlasMarker.anchoredPosition : Vector2.zero;
    public bool CampMiniVisible => campMiniMarker && campMiniMarker.gameObject.activeSelf;
    public bool SkiffMiniVisible => skiffMiniMarker && skiffMiniMarker.gameObject.activeSelf;
    public bool RevisedAtlasLoaded { get; private set; }
    void BuildAtlasRevision() {
        // Deactivated before Destroy because Destroy takes effect only at the end of the frame,
        // and the old marker would otherwise still draw once.
        if (boatMarker) { boatMarker.gameObject.SetActive(false); Destroy(boatMarker.gameObject); }
        boatMarker = AtlasIcon(regionImage, "Your saved skiff", true, 24);
        // Inserting at the region marker's index pushes that marker one slot later, so the skiff
        // draws beneath it.
        boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
        Texture2D atlas = Resources.Load<Texture2D>("Atlas/v01/SaltrockAtlas");
        // Without the resource, the existing sprite stays and RevisedAtlasLoaded remains false.
        if (atlas) {
            regionImage.GetComponent<Image>().sprite = Sprite.Create(atlas, new Rect(0, 0, atlas.width, atlas.height), Vector2.one * .5f);
            owned.Add(regionImage.GetComponent<Image>().sprite);
            RevisedAtlasLoaded = true;
        }
        coldTexture = Resources.Load<Texture2D>("Atlas/v01/ColdOverlay");
        // A 650 x 650 layer matching the 650-unit atlas space used for the labels. Index 0 puts it
        // behind every other atlas child. If coldTexture failed to load, ApplyColdOverlay keeps
        // the layer hidden.
        RectTransform coldLayer = Rect(regionImage,"Cold biome overlay",325,325,650,650);
        atlasCold = coldLayer.gameObject.AddComponent<RawImage>(); atlasCold.texture = coldTexture; atlasCold.raycastTarget = false;
        coldLayer.SetSiblingIndex(0);
        areaLabels = new GameObject("Sub-biome names", typeof(RectTransform));
        areaLabels.transform.SetParent(regionImage, false);
        RectTransform labels = areaLabels.GetComponent<RectTransform>();
        // Pivot and anchors at the bottom-left, so label positions of u*650 run from that corner.
        labels.anchorMin = labels.anchorMax = labels.pivot = Vector2.zero; labels.sizeDelta = regionImage.sizeDelta;
        foreach (var part in AtlasClimate.Labels) {
            // Label anchors are 2D; their y is passed as world z so AtlasClimate.UV reads them as
            // ground positions.
            Vector2 u = AtlasClimate.UV(new Vector3(part.anchor.x, 0, part.anchor.y));
            TMP_Text label = Text(labels, part.text, u.x*650f, u.y*650f, 118, 25, 10.8f, TextAlignmentOptions.Center, new Color(.97f,.93f,.81f));
            label.textWrappingMode = TextWrappingModes.Normal; label.font = font; label.outlineWidth = .2f;
        }
        // The toggle listener is added first and the caption listener second, so the caption reads
        // the state after the flip. The starting text "on" matches the new label container being
        // active.
        Button labelButton = Button(worldMap, "Area names: on", 850, 617, 270, 28, () => { areaLabels.SetActive(!areaLabels.activeSelf); });
        labelButton.onClick.AddListener(() => labelButton.GetComponentInChildren<TMP_Text>().text = areaLabels.activeSelf ? "Area names: on" : "Area names: off");
        Button coldButton = Button(worldMap, "Show cold biomes", 850, 580, 270, 32, ToggleColdOverlay);
        coldButtonText = coldButton.GetComponentInChildren<TMP_Text>();
        atlasClimateInfo = Text(worldMap, "", 850, 474, 270, 165, 14, TextAlignmentOptions.TopLeft);
        atlasClimateInfo.textWrappingMode = TextWrappingModes.Normal;
        atlasHoverInfo = Text(worldMap, "", 850, 365, 270, 48, 13, TextAlignmentOptions.TopLeft);
        atlasHoverInfo.textWrappingMode = TextWrappingModes.Normal;
        // Moves the existing region and skiff readouts into the right-hand column at x = 850 with
        // the other atlas texts.
        regionPosition.rectTransform.anchoredPosition = new Vector2(850,315); regionPosition.rectTransform.sizeDelta = new Vector2(270,44); regionPosition.fontSize = 13;
        boatPosition.rectTransform.anchoredPosition = new Vector2(850,210); boatPosition.rectTransform.sizeDelta = new Vector2(270,62); boatPosition.fontSize = 13;
        atlasCampInfo = Text(worldMap, "No camp placed", 850, 133, 270, 64, 13, TextAlignmentOptions.TopLeft);
        atlasCampInfo.textWrappingMode = TextWrappingModes.Normal;
        campAtlasMarker = AtlasIcon(regionImage, "Your camp", false, 24);
        campAtlasMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
        Transform minimap = root.Find("Runic minimap");
        // Centred at (140,146), the same centre PlaceMini uses, so the cold disc lines up with the
        // minimap markers.
        RectTransform miniColdLayer = Rect(minimap, "Local cold biomes", 140, 146, 207, 207);
        miniCold = miniColdLayer.gameObject.AddComponent<AtlasColdDisc>(); miniCold.texture = coldTexture; miniCold.raycastTarget = false;
        miniCold.transform.SetSiblingIndex(1);
        campMiniMarker = AtlasIcon(minimap, "Camp direction", false, 19);
        skiffMiniMarker = AtlasIcon(minimap, "Skiff direction", true, 19);
        Fill(minimap, "Cold reading backdrop", 140, -18, 254, 23, new Color(.025f,.04f,.05f,.85f));
        miniClimateInfo = Text(minimap, "", 140, -18, 250, 23, 12, TextAlignmentOptions.Center, new Color(.95f,.94f,.84f));
        Button miniColdButton = Button(minimap, "Cold: off", 140, 262, 112, 24, ToggleColdOverlay);
        miniColdButtonText = miniColdButton.GetComponentInChildren<TMP_Text>();
        // Restores the saved preference; a missing key reads as 0, which means off.
        coldShown = PlayerPrefs.GetInt("Saltrock.ColdMap.v01", 0) == 1;
        ApplyColdOverlay();
    }
    /// <summary>
    /// Returns an inactive icon: a cyan TravelSkiffMarker when skiff is true, otherwise an amber
    /// TravelCampMarker. It has a dark offset outline and raycasts off so it never blocks map
    /// clicks.
    /// </summary>
    RectTransform AtlasIcon(Transform parent, string name, bool skiff, float size) {
        RectTransform icon = Rect(parent, name, 0, 0, size, size);
        icon.gameObject.AddComponent<CanvasRenderer>();
        Graphic glyph = skiff
            ? (Graphic)icon.gameObject.AddComponent<TravelSkiffMarker>()
            : icon.gameObject.AddComponent<TravelCampMarker>();
        glyph.color = skiff
            ? new Color(.38f,.93f,1f,1f)
            : new Color(1f,.66f,.24f,1f);
        glyph.raycastTarget = false;
        Outline outline = icon.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(.025f,.025f,.035f,1); outline.effectDistance = new Vector2(1.5f,-1.5f);
        icon.gameObject.SetActive(false);
        return icon;
    }
    /// <summary>
    /// Both the atlas button and the minimap button call this, and ApplyColdOverlay updates both
    /// captions together.
    /// </summary>
    public void ToggleColdOverlay() {
        coldShown = !coldShown;
        PlayerPrefs.SetInt("Saltrock.ColdMap.v01", coldShown ? 1 : 0);
        ApplyColdOverlay();
    }
    void ApplyColdOverlay() {
        // Layers show only when the flag is on and the texture loaded; the null checks let this
        // run before the layers are built.
        if (atlasCold) atlasCold.gameObject.SetActive(coldShown && coldTexture);
        if (miniCold) miniCold.gameObject.SetActive(coldShown && coldTexture);
        if (coldButtonText) coldButtonText.text = coldShown ? "Hide cold biomes" : "Show cold biomes";
        if (miniColdButtonText) miniColdButtonText.text = coldShown ? "Cold: on" : "Cold: off";
    }
    /// <summary>
    /// Converts the world XZ offset to minimap units at 103.5 per orthographic half-size, capped at
    /// radius 90. With ortho 50, a target 20 east and 10 north gives (41.4, 20.7). A target 100
    /// east gives 207, which is clamped to (90, 0) on the rim.
    /// </summary>
    public static Vector2 MiniMarkerOffset(Vector3 target, Vector3 player, float ortho) {
        Vector2 raw = new(target.x - player.x, target.z - player.z);
        return Vector2.ClampMagnitude(raw * (103.5f / ortho), 90f);
    }
    void PlaceMini(RectTransform icon, Vector3 p) {
        icon.anchoredPosition = new Vector2(140,146) + MiniMarkerOffset(p, controls.Hero.position, mapCamera.orthographicSize);
    }
    public void RefreshAtlasRevision() {
        if (!campAtlasMarker) return;
        // The skiff marker is hidden when there is no vehicles component, no map boat, or the boat
        // is inactive in the hierarchy.
        TravelBoat skiff = controls.vehicles ? controls.vehicles.MapBoat : null;
        bool skiffVisible = skiff && skiff.gameObject.activeInHierarchy;
        skiffMiniMarker.gameObject.SetActive(skiffVisible);
        if (skiffVisible) PlaceMini(skiffMiniMarker, skiff.transform.position);
        bool campVisible = camping && camping.Camp;
        campAtlasMarker.gameObject.SetActive(campVisible);
        campMiniMarker.gameObject.SetActive(campVisible);
        if (campVisible) {
            // RegionalPosition's result is multiplied component-wise by the atlas size to give the
            // marker's position on the atlas.
            campAtlasMarker.anchoredPosition = Vector2.Scale(RegionalPosition(camping.Camp.transform.position), regionImage.sizeDelta);
            PlaceMini(campMiniMarker, camping.Camp.transform.position);
            atlasCampInfo.text = "YOUR CAMP · amber tent\n" + (camping.Lit ? "Fire lit" : "Fire out")
                + " · " + Vector3.Distance(controls.Hero.position, camping.Camp.transform.position).ToString("F0") + " m away";
        } else atlasCampInfo.text = "No camp placed · F to set up";
        // Markers above update on every call; the climate texts below rebuild at most every 0.15 s
        // of unscaled time, so they still refresh while time is paused.
        if (Time.unscaledTime < nextAtlasRefresh) return;
        nextAtlasRefresh = Time.unscaledTime + .15f;
        Vector3 p = controls.Hero.position;
        int playerZone = AtlasClimate.At(p);
        // Names, Multipliers and Colors are parallel arrays indexed by the zone number from
        // AtlasClimate.At.
        string playerCold = AtlasClimate.Names[playerZone] + " · ×" + AtlasClimate.Multipliers[playerZone].ToString("0.#");
        miniClimateInfo.text = coldShown ? playerCold : "";
        // The disc follows the player's UV. Its span is the minimap's world width over the
        // 4000-unit atlas extent, so ortho 100 gives 200/4000 = 0.05.
        if (miniCold) { miniCold.center = AtlasClimate.UV(p); miniCold.span = mapCamera.orthographicSize*2f/4000f; miniCold.SetVerticesDirty(); }
        string table = "";
        for (int i=0;i<AtlasClimate.Names.Length;i++)
            table += "<color=#" + ColorUtility.ToHtmlStringRGB(AtlasClimate.Colors[i]) + ">■</color> "
                + AtlasClimate.Names[i] + " ×" + AtlasClimate.Multipliers[i].ToString("0.#") + "\n";
        atlasClimateInfo.text = coldShown ? table + "\nYou: " + playerCold
            : "Your camp and skiff stay marked.\nOff-range minimap markers sit on its rim.\n\nShow cold biomes to compare regional exposure.";
        atlasHoverInfo.text = coldShown ? "Base biome cold · weather and time stack separately." : "";
        // Hover readout only while the overlay is on, the world map is open, and the mouse is over
        // the atlas image.
        if (coldShown && worldMap.gameObject.activeInHierarchy
            && RectTransformUtility.RectangleContainsScreenPoint(regionImage, Input.mousePosition)) {
            // A null camera is the form used for a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(regionImage, Input.mousePosition, null, out Vector2 local);
            // The local point is relative to the image pivot; with a centred pivot, adding half
            // the size maps it to 0..1, so the centre gives uv (0.5, 0.5).
            Vector2 uv = (local + regionImage.sizeDelta * .5f) / regionImage.sizeDelta;
            // Maps uv onto the -2000..2000 world square, so uv (0.5, 0.5) is the world origin and
            // (1, 1) is (2000, 2000).
            Vector3 hover = new(uv.x * 4000f - 2000f, 0, uv.y * 4000f - 2000f);
            int bandIndex = AtlasClimate.At(hover);
            atlasHoverInfo.text = "Here: " + AtlasClimate.Names[bandIndex] + " ×" + AtlasClimate.Multipliers[bandIndex].ToString("0.#")
                + "\nBase biome cold";
        }
    }
    public bool CampOpen => campWindow && campWindow.gameObject.activeSelf;
    void BuildCamping() {
        // The controller is added to this HUD's own GameObject and set up with the shared controls
        // before any window button can reach it.
        camping = gameObject.AddComponent<CampController>();
        camping.Initialize(controls);
        campWindow = AuxiliaryWindow("Camp controls", 0, -155, 450, 216, new Vector2(.5f,1));
        Text(campWindow,"WILDERNESS CAMP · F",225,187,400,30,21,TextAlignmentOptions.Center,Gold);
        campDetail = Text(campWindow,"",225,134,406,60,14,TextAlignmentOptions.Center,TextColor);
        campDetail.textWrappingMode = TextWrappingModes.Normal;
        // Pitch and Close share a row with Move, Fire and Pack; RefreshCampHud shows only one of
        // these sets at a time.
        campPitch = Button(campWindow,"Pitch camp · F",145,65,252,34,PitchCamp);
        campClose = Button(campWindow,"Close · Esc",355,65,140,34,CloseAuxiliary);
        campMove = Button(campWindow,"Move camp",86,66,123,34,()=>camping.BeginPlacement());
        campFire = Button(campWindow,"Tend fire",225,66,134,34,()=>camping.SetLit(!camping.Lit));
        campPack = Button(campWindow,"Pack camp",363,66,123,34,()=>{ if(camping.Pack(true)) CloseAuxiliary(); });
        campHint = Text(campWindow,"",225,25,410,26,12,TextAlignmentOptions.Center,Silver);
        campWindow.gameObject.SetActive(false);
    }
    public void OpenCamp() {
        // Pressing F with the window open confirms a pending placement, or closes the window when
        // nothing is being placed.
        if (CampOpen) { if (camping.Placing) PitchCamp(); else CloseAuxiliary(); return; }
        CloseAuxiliary();
        // Other auxiliary windows, the main window and the world map are closed first, so only the
        // camp window is open.
        window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
        campWindow.gameObject.SetActive(true); campWindow.SetAsLastSibling();
        // With no camp yet, opening goes straight into placement mode.
        if (!camping.Camp) camping.BeginPlacement();
        RefreshCampHud();
    }
    /// <summary>
    /// Closes only when the controller accepts the spot; it refreshes either way so a rejection
    /// message shows.
    /// </summary>
    void PitchCamp() { if (camping.ConfirmPlacement()) CloseAuxiliary(); RefreshCampHud(); }
    /// <summary>
    /// Also cancels any placement in progress, so hiding the window never leaves a ghost camp being
    /// positioned.
    /// </summary>
    void CloseCamp() { if (campWindow) campWindow.gameObject.SetActive(false); if (camping) camping.CancelPlacement(); }
    void UpdateCamping() {
        if (!camping) return;
        // Ignored while Typing so an F typed into chat does not toggle the camp.
        if (!Typing && Input.GetKeyDown(KeyCode.F)) OpenCamp();
        if (CampOpen) RefreshCampHud();
    }
    void RefreshCampHud() {
        if (!camping || !campWindow) return;
        bool placing = camping.Placing;
        // Pitch and Close show while placing or when no camp exists; Move, Fire and Pack show only
        // for a placed camp outside placement.
        campClose.gameObject.SetActive(placing || !camping.Camp);
        campPitch.gameObject.SetActive(placing || !camping.Camp);
        // Pitch stays visible but disabled while the controller reports the current spot as
        // invalid.
        campPitch.interactable = placing && camping.Valid;
        campMove.gameObject.SetActive(!placing && camping.Camp);
        campFire.gameObject.SetActive(!placing && camping.Camp);
        campPack.gameObject.SetActive(!placing && camping.Camp);
        // Placing or no camp shows the controller's message; a placed camp shows its fire state
        // and whether the hero is warming.
        campDetail.text = placing ? camping.Message : camping.Camp
            ? (camping.Lit ? "Fire lit · 6 metre warmth circle" : "Fire out · no warmth") + "\n" + (camping.Warming ? "You are warming up" : "Step inside the gold circle to warm up")
            : camping.Message;
        campHint.text = placing ? "Move and turn to position · F to pitch · Esc to cancel" : "Local camp test · material costs waived";
    }
    public Button[] OriginalCombatButtons => originalCombatButtons;
    /// <summary>
    /// Turns on the existing action bar and takes its direct child buttons sorted left to right by
    /// x. Each button's children are hidden, and every child is recorded in originalSlotChildren
    /// with its earlier active state.
    /// </summary>
    public void InstallCombat(StudyCombat combat) {
        combatPreview = combat;
        priorCombatBar = root.Find("Connected action bar");
        priorCombatBar.gameObject.SetActive(true);
        originalCombatButtons = priorCombatBar.GetComponentsInChildren<Button>()
            .Where(b => b.transform.parent == priorCombatBar).OrderBy(b => ((RectTransform)b.transform).anchoredPosition.x).ToArray();
        foreach (Button button in originalCombatButtons)
            foreach (Transform child in button.transform) { originalSlotChildren.Add((child.gameObject, child.gameObject.activeSelf)); child.gameObject.SetActive(false); }
    }
    public Button[] CreateSecondCombatRow() {
        // Parented to the bar that InstallCombat found, so that call must come first.
        extraCombatRow = Rect(priorCombatBar, "Second skill row", 0, 0, 880, 210);
        extraCombatRow.pivot = Vector2.zero;
        Button[] buttons = new Button[10];
        for (int slot=0; slot<10; slot++) {
            // Ten slots 52.25 units apart starting at x 205, so slot 9 sits at 675.25. Click
            // handlers are empty and are left to the caller.
            buttons[slot] = Button(extraCombatRow,"",205+slot*52.25f,146,43,43,()=>{});
            // Slot 0 is "−", slot 1 is "=", and slots 2 to 9 read "S+1" to "S+8"; slot 4, for
            // example, gives "S+3".
            string label = slot==0?"−":slot==1?"=":"S+"+(slot-1);
            Text(extraCombatRow,label,205+slot*52.25f,116,48,18,12,TextAlignmentOptions.Center);
        }
        Art(extraCombatRow, barArt, 441.3f, 148.4f, 526.5f, 77.14f, new Rect(416,245,1230,180));
        // The bar art was added after the buttons, so only the slot labels directly under the row
        // are moved last to draw above it. Button captions are nested under buttons and stay where
        // they are.
        foreach (TMP_Text text in extraCombatRow.GetComponentsInChildren<TMP_Text>())
            if (text.transform.parent == extraCombatRow) text.transform.SetAsLastSibling();
        return buttons;
    }
    public void FrameCombatPanel(Transform panel, float width, float height) => MetalFrame(panel, width, height);
    public void AddCombatBlock(RectTransform r) { blocks.Add(r); }
}
}
