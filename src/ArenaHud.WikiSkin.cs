/*
 * Restyles an existing HUD hierarchy into a silver-framed skin by cutting four sprites from one
 * atlas and then finding children by name to move, resize, recolor, hide or frame them. It also
 * adds new pieces built with Box, Label, NorseArt and Stroke: a shader-drawn minimap rim, a
 * weather and day/night cluster, and a target portrait fed by its own render texture and camera.
 * ApplyWikiSkin expects the hierarchy names and fields such as questBorder, chatFill, player and
 * mapMat to be in place before it runs. It also caches the Cozy time and weather modules, the
 * player head and the body renderers in fields for code outside this file.
 */
using System;
using System.Linq;
using DistantLands.Cozy;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex
{
public sealed partial class ArenaHud : MonoBehaviour
{
    /// <summary>
    /// The order matters: the four atlas sprites must be assigned before any WikiFrame or NorseArt
    /// call that uses them, and that includes BuildWikiWeather, which draws wikiRing. Lookups
    /// through ByName, First and direct casts throw on a missing or mistyped child, so a renamed
    /// object stops the restyle partway through.
    /// </summary>
    private void ApplyWikiSkin(RectTransform root)
    {
        // Searches the whole subtree again on every call, inactive objects included. With
        // duplicate names, the first match in hierarchy order wins; with no match, First throws.
        RectTransform ByName(string part) => root.GetComponentsInChildren<RectTransform>(true).First(t => t.name == part);
        Texture2D atlas = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
        // Returning here leaves every element in its previous style, because nothing has been
        // changed yet.
        if (!atlas) { Debug.LogError("Wiki HUD atlas missing"); return; }
        wikiRing = AtlasSprite(atlas, new Rect(38, 18, 553, 585), Vector4.zero);
        wikiPanel = AtlasSprite(atlas, new Rect(642, 214, 600, 251), new Vector4(80, 57, 80, 57));
        wikiSlot = AtlasSprite(atlas, new Rect(89, 704, 450, 458), new Vector4(58, 58, 58, 58));
        wikiGauge = AtlasSprite(atlas, new Rect(634, 881, 611, 105), new Vector4(103, 38, 103, 38));
        // Only texts that exist at this point get the dark outline. Labels created later by
        // BuildWikiWeather are not part of this loop.
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true)) { text.outlineColor = new Color(0, 0, 0, .9f); text.outlineWidth = .16f; }
        RectTransform port = ByName("Portrait"); WikiPlace(port, new Vector2(0, 1), new Vector2(18, -18), new Vector2(126, 144));
        Hide(port, "Portrait knotwork");
        ((RectTransform)port.Find("Portrait face")).sizeDelta = new Vector2(111, 111);
        NorseArt(port, "Wiki portrait silver", wikiRing, new Vector2(140, 148));
        RectTransform badge = (RectTransform)port.Find("Level badge"); WikiPlace(badge, Vector2.one * .5f, new Vector2(0, -61), new Vector2(38, 28));
        foreach (Image i in badge.GetComponentsInChildren<Image>()) { i.color = WikiInk; }
        // In Unity UI, later siblings draw on top. The badge is moved last so it sits above the
        // portrait art, and the level text is moved last after the frame is added so the number
        // stays above the frame.
        WikiFrame(badge, "Level badge frame", wikiPanel, new Vector2(43, 31), 7); badge.SetAsLastSibling(); levelBadge.transform.SetAsLastSibling();
        levelBadge.fontSize = 20f;
        RectTransform survival = ByName("Survival reference"); WikiPlace(survival, new Vector2(0, 1), new Vector2(141, -26), new Vector2(275, 112));
        // Only children named "Survival channel" are restyled, and gauge counts them. The first
        // row sits at y 0 and the second at y -38. The first gets the "Frio" text and every later
        // row gets "Fome".
        int gauge = 0; foreach (Transform child in survival) { if (child.name != "Survival channel") { continue; }
            RectTransform row = (RectTransform)child; WikiPlace(row, new Vector2(0, 1), new Vector2(0, -38 * gauge), new Vector2(267, 29)); Hide(row, "Forged gauge");
            WikiFrame(row, "Wiki survival frame", wikiGauge, new Vector2(292, 39), 4); TMP_Text text = row.GetComponentInChildren<TMP_Text>();
            text.text = gauge == 0 ? "Frio  —" : "Fome  —"; text.fontSize = 19f; text.rectTransform.anchoredPosition = new Vector2(19,0); gauge++; }
        // Finds the unavailable-survival caption by its text rather than its name, so changing
        // that wording elsewhere makes First throw.
        TMP_Text cold = survival.GetComponentsInChildren<TMP_Text>().First(t => t.text.Contains("Indisponíveis"));
        cold.text = "Sobrevivência · indisponível no demo"; cold.fontSize = 13f; cold.rectTransform.anchoredPosition = new Vector2(0,-78); cold.rectTransform.sizeDelta = new Vector2(295,24);
        // The minimap rect is kept in wikiMapBounds for use outside this method.
        RectTransform map = ByName("Minimap"); WikiPlace(map, new Vector2(1, 1), new Vector2(-40, -32), new Vector2(276, 276), 1.05f); wikiMapBounds = map;
        Hide(map, "Compass ironwork");
        map.Find("Map image").GetComponent<RawImage>().color = new Color(.85f, .89f, .88f);
        mapMat.SetFloat("_Vignette", .5f);
        // Moved to the first sibling so the dark 278-pixel disc draws beneath the map image and
        // every other map child.
        Circle(map, "Rune band backing", new Color(.035f,.043f,.049f), 278).transform.SetAsFirstSibling();
        BuildWikiSourceMinimapRim(map);
        RectTransform north = (RectTransform)map.Find("North plate"); north.anchoredPosition = new Vector2(0,10); ((Image)north.GetComponent<Image>()).color = WikiInk; north.SetAsLastSibling(); WikiFrame(north, "North crest", wikiPanel, new Vector2(39,34), 6);
        north.GetComponentInChildren<TMP_Text>().transform.SetAsLastSibling();
        // The three zoom and map buttons share an x position near -360 and are spaced 36 pixels
        // apart vertically: -106, -142, -178.
        WikiPlace(ByName("Map button +"), new Vector2(1,1), new Vector2(-359,-106), new Vector2(44,44), .56f);
        WikiPlace(ByName("Map button -"), new Vector2(1,1), new Vector2(-361,-142), new Vector2(44,44), .56f);
        WikiPlace(ByName("Map button M"), new Vector2(1,1), new Vector2(-359,-178), new Vector2(44,44), .56f);
        BuildWikiWeather(root);
        norseArea.rectTransform.anchoredPosition = new Vector2(-30,-400); norseArea.rectTransform.sizeDelta = new Vector2(360,30); norseArea.fontSize=19f;
        WikiPlace(questBorder, new Vector2(1, 1), new Vector2(-27,-438), QuestSize, .89f); WikiPanel(questBorder,false,.32f);
        Hide(questFill, "Compass");
        // Unlike the other lookups this one is optional: FirstOrDefault plus the null check means
        // a quest panel without the "EXPLORAÇÃO" title is left alone.
        TMP_Text title = questFill.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t=>t.text=="EXPLORAÇÃO");
        if (title) { title.text = "A Costa dos Ossos"; title.color = new Color(.8f,.71f,.44f); title.rectTransform.anchoredPosition=new Vector2(15,-6); title.fontSize=22f; }
        foreach (TMP_Text label in new[] { questTitle1, questTitle2 })
        {
            label.fontSize = 18f; label.fontStyle = FontStyles.Normal;
        }
        foreach (Transform child in questFill) { if (child.name == "Diamond") { child.localScale = Vector3.one*.65f; }}
        WikiPanel(ByName("Window"), true, .94f);
        WikiPlace(chatBorder, new Vector2(0, 0), new Vector2(16, 26), ChatSize, .78f); WikiPanel(chatBorder,false,.72f);
        Box(chatFill, "Chat top silver", new Color(.47f,.5f,.51f,.8f), new Vector2(.5f,1), Vector2.zero, new Vector2(534,1), null);
        chatLines.fontSize = 17f;
        chatLines.lineSpacing = 4;
        foreach (Transform child in chatFill){ if(child.name.StartsWith("Tab ")){ ((Image)child.GetComponent<Image>()).color = new Color(.025f,.029f,.034f,.4f); child.GetComponentInChildren<TMP_Text>().fontSize=18f; } }
        ((Image)chatFill.Find("Input").GetComponent<Image>()).color = new Color(.008f,.012f,.016f,.56f);
        RectTransform hotbar = ByName("Hotbar"); WikiPlace(hotbar, new Vector2(.5f,0), new Vector2(0,22), new Vector2(780,118)); WikiPanel(hotbar,true,.91f);
        RectTransform hf = (RectTransform)hotbar.Find("Fill"); hf.sizeDelta = new Vector2(776,114);
        string[] keys = new[] { "1","2","3","4","5","6","Q","E","R","F" };
        // Each slot sits at x = -288 + key*64, so key 0 is at -288 and key 9 ("F") at 288,
        // spreading the ten slots evenly around the bar's center. Each key label is placed at the
        // same x, 61 pixels below its slot.
        for(int key=0; key<keys.Length; key++) { RectTransform slot=(RectTransform)hf.Find("Slot "+keys[key]); WikiPlace(slot,new Vector2(.5f,1),new Vector2(-288+key*64,-12),new Vector2(76,76),.79f);
            ((Image)slot.GetComponent<Image>()).color=new Color(.22f,.23f,.25f);Hide(slot,"Engraved ability slot"); WikiFrame(slot,"Wiki ability rim",wikiSlot,new Vector2(80,80),3);
            RectTransform label=(RectTransform)hf.Find("Key "+keys[key]); label.anchoredPosition=new Vector2(-288+key*64,-73); label.GetComponentInChildren<TMP_Text>().fontSize=15f; }
        // Only the x scale shrinks, narrowing the experience track to about 82% width while
        // keeping its height.
        RectTransform track=(RectTransform)hf.Find("EXP track"); track.anchoredPosition=new Vector2(0,-6); track.localScale=new Vector3(.8244445f,1,1); WikiFrame(track,"Wiki progress edge",wikiGauge,new Vector2(936,25),5);
        // The label's own image is made clear so only the text shows, and the separate levelText
        // is switched off.
        RectTransform label2=(RectTransform)hf.Find("EXP label"); label2.anchoredPosition=new Vector2(0,-10); label2.sizeDelta=new Vector2(218,22); ((Image)label2.GetComponent<Image>()).color=Color.clear; expText.rectTransform.sizeDelta=new Vector2(218,22);expText.fontSize=14f; label2.SetAsLastSibling(); levelText.gameObject.SetActive(false);
        // The name decides the side and the value text: "VIDA orb" goes to x -437 with
        // healthValue, and "MANA orb" goes to x 437 with manaValue.
        foreach (string name in new[]{"VIDA orb","MANA orb"}) { RectTransform orb=ByName(name); WikiPlace(orb,new Vector2(.5f,0),new Vector2(name.StartsWith("VIDA")?-437:437,17),new Vector2(190,190));
            RectTransform ball=(RectTransform)orb.Find("Center"); WikiPlace(ball,Vector2.one*.5f,Vector2.zero,new Vector2(180,180)); Hide(ball,"Orb knotwork"); Hide(ball,"Outer dark");
            ((RectTransform)ball.Find("Orb")).sizeDelta=new Vector2(151,151); NorseArt(ball,"Wiki orb silver",wikiRing,new Vector2(183,194));
            TMP_Text value=name.StartsWith("VIDA")?healthValue:manaValue; value.rectTransform.anchoredPosition=new Vector2(0,-22); value.transform.SetAsLastSibling(); }
        healthMat.SetColor("_Color", new Color(.52f,.025f,.019f)); manaMat.SetColor("_Color", new Color(.018f,.12f,.53f));
        string[] menu = { "Menu BAG", "Menu HERÓI", "Menu MAPA", "Menu MENU" };
        // Buttons are laid out right to left from the corner at x = -27 - (3-i)*75. "Menu BAG"
        // (i=0) lands at -252 and "Menu MENU" (i=3) at -27.
        for (int i=0;i<4;i++) { RectTransform button = ByName(menu[i]); WikiPlace(button,new Vector2(1,0),new Vector2(-27-(3-i)*75,50),new Vector2(60,60));
            Hide(button,"Engraved iron border"); Hide(button,"Key badge"); ((Image)button.GetComponent<Image>()).color=Color.clear;
            ((Image)button.Find("Fill").GetComponent<Image>()).color=Color.clear; Image icon=(Image)button.Find("Fill/Icon").GetComponent<Image>();
            icon.material=Mat(0,0);icon.rectTransform.sizeDelta=new Vector2(52,52); NorseArt(button,"Wiki menu circle",wikiRing,new Vector2(68,72)); }
        ByName("Camera comparison").gameObject.SetActive(false);
        perfText.rectTransform.anchoredPosition=new Vector2(0,-161);perfText.fontSize=12f;
        targetPanel.localScale = Vector3.one; WikiPanel(targetPanel,true,.80f); targetName.fontSize=21f; targetName.color=new Color(.92f,.9f,.84f);
        RectTransform portrait=Box(targetPanel,"Target portrait",Color.clear,new Vector2(0,.5f),new Vector2(-69,0),new Vector2(90,100));
        // A 128×128 target with a 16-bit depth buffer and 2x antialiasing, shown through the
        // RawImage created below.
        wikiTargetTexture = new RenderTexture(128,128,16){name="Wiki target portrait",antiAliasing=2};
        GameObject faceObject=new GameObject("Target face",typeof(RectTransform),typeof(RawImage));
        RectTransform face = (RectTransform)faceObject.transform; face.SetParent(portrait,false); WikiPlace(face,Vector2.one*.5f,Vector2.zero,new Vector2(76,76));
        RawImage raw=faceObject.GetComponent<RawImage>();raw.texture=wikiTargetTexture;raw.material=Mat(0,0);raw.raycastTarget=false; NorseArt(portrait,"Target silver",wikiRing,new Vector2(93,99));
        GameObject cameraObject=new GameObject("Wiki target camera"); cameraObject.transform.SetParent(transform,false); wikiTargetCamera=cameraObject.AddComponent<Camera>();
        // The camera is disabled, so Unity does not render it automatically each frame. The low
        // depth value puts it ahead of higher-depth cameras whenever it does render.
        wikiTargetCamera.targetTexture=wikiTargetTexture; wikiTargetCamera.depth=-12; wikiTargetCamera.clearFlags=CameraClearFlags.SolidColor; wikiTargetCamera.backgroundColor=new Color(.055f,.065f,.075f); wikiTargetCamera.fieldOfView=30; wikiTargetCamera.enabled=false;
        notice.fontSize=17f;notice.rectTransform.anchoredPosition=new Vector2(0,220);
        // Either lookup is null if the scene has no such Cozy module.
        wikiTime = FindAnyObjectByType<CozyTimeModule>(); wikiWeatherModule = FindAnyObjectByType<CozyWeatherModule>();
        // The head is the first transform named "head" in any letter case that carries no
        // Renderer. The result is null if there is none.
        wikiHead=player.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name.ToLowerInvariant()=="head"&&!t.GetComponent<Renderer>());
        // GetComponentsInChildren without an argument skips inactive objects, so hidden skinned
        // meshes are not collected.
        wikiBody=player.GetComponentsInChildren<SkinnedMeshRenderer>().Cast<Renderer>().ToArray();
        portraitCam.backgroundColor = new Color(.11f,.14f,.16f); portraitCam.fieldOfView = 28;
    }

    /// <summary>
    /// Places 36 glyphs every 10 degrees on a 132-pixel circle. Sine drives x and cosine drives y,
    /// so i=0 is at the top (0,132) and i=9 is at the right (132,0), going clockwise. The -i*10
    /// rotation turns each glyph to face outward. Every glyph shares two strokes and adds a third
    /// chosen by i % 3, giving a three-shape cycle.
    /// </summary>
    private void BuildRunicBand(RectTransform map)
    {
        for (int i = 0; i < 36; i++)
        {
            float angle = i * 10 * Mathf.Deg2Rad;
            RectTransform mark = Box(map, "Compass engraving " + i, Color.clear, Vector2.one * .5f,
                new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * 132f, new Vector2(7, 11));
            mark.localRotation = Quaternion.Euler(0, 0, -i * 10);
            Stroke(mark, new Vector2(-2,-5),new Vector2(-2,5),.9f); Stroke(mark, new Vector2(-2,5),new Vector2(3,1),.9f);
            if (i % 3 == 0) Stroke(mark, new Vector2(3,1),new Vector2(-2,-2),.9f);
            else if (i % 3 == 1) Stroke(mark, new Vector2(-2,1),new Vector2(3,-3),.9f);
            else Stroke(mark, new Vector2(3,-4),new Vector2(3,4),.9f);
        }
    }

    /// <summary>
    /// Adds a 280-pixel image, slightly larger than the 276-pixel map, centered over the map. It is
    /// drawn from a reference texture through a custom shader, and its parameters are set once here
    /// on a new material.
    /// </summary>
    private void BuildWikiSourceMinimapRim(RectTransform map)
    {
        Texture2D source = Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/land-hud-reference");
        GameObject frame = new GameObject("Wiki original minimap frame", typeof(RectTransform), typeof(RawImage));
        RectTransform rect = (RectTransform)frame.transform;
        rect.SetParent(map, false); WikiPlace(rect, Vector2.one * .5f, Vector2.zero, new Vector2(280, 280));
        wikiSourceFrameMaterial = new Material(Resources.Load<Shader>("FenvetorHUD/v03/WikiSourceFrame"));
        wikiSourceFrameMaterial.SetVector("_SourceRect", new Vector4(.80377907f, .6901042f, .15697674f, .28125f));
        wikiSourceFrameMaterial.SetFloat("_Inner", .865f);
        RawImage image = frame.GetComponent<RawImage>(); image.texture = source; image.material = wikiSourceFrameMaterial; image.raycastTarget = false;
    }

    /// <summary>
    /// Returns null when the texture is not found, so callers may hold null icons. A found texture
    /// becomes one full-size sprite with a centered pivot at 100 pixels per unit, and it is
    /// recorded in norseSprites.
    /// </summary>
    private Sprite WikiSourceIcon(string name)
    {
        Texture2D t = Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);
        if (!t) { return null; }
        Sprite sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), Vector2.one * .5f, 100);
        norseSprites.Add(sprite); return sprite;
    }

    /// <summary>
    /// Draws a line as a rotated box: centered on the midpoint, as long as the segment, and turned
    /// to its angle. For a=(-2,-5) and b=(-2,5), that gives center (-2,0), length 10 and 90
    /// degrees.
    /// </summary>
    private void Stroke(RectTransform parent, Vector2 a, Vector2 b, float thickness)
    {
        RectTransform line = Box(parent, "Engraved stroke", new Color(.65f,.68f,.68f,.82f), Vector2.one*.5f, (a+b)*.5f, new Vector2((b-a).magnitude, thickness));
        line.localRotation = Quaternion.Euler(0,0,Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg);
    }

    // Compact weather and day/night counter below the minimap.
    private void BuildWikiWeather(RectTransform root)
    {
        // Any of these eight sprites may be null if its texture is absent.
        wikiDay = WikiSourceIcon("day"); wikiNight = WikiSourceIcon("night"); wikiClear = WikiSourceIcon("clear-sky");
        wikiRain = WikiSourceIcon("rainy"); wikiFog = WikiSourceIcon("fog"); wikiSnow = WikiSourceIcon("snowfall");
        wikiGale = WikiSourceIcon("gale"); wikiBlizzard = WikiSourceIcon("blizzard");
        RectTransform plate = Box(root, "Minimap weather", Color.clear, new Vector2(1,1), new Vector2(-280,-304), new Vector2(54,54));
        // The weather icon starts on the fog sprite and the labels start as "—" until some other
        // code updates the wikiWeather, wikiClock and wikiPeriod fields.
        wikiWeatherIcon = Box(plate,"Wiki weather artwork",Color.white,Vector2.one*.5f,Vector2.zero,new Vector2(45,45),wikiFog).GetComponent<Image>();
        wikiWeatherIcon.material=Mat(0,0);wikiWeatherIcon.raycastTarget=false; NorseArt(plate,"Weather silver",wikiRing,new Vector2(57,60));
        wikiWeather = Label(root, "—", 14, Pale, new Vector2(1,1), new Vector2(-210,-362), new Vector2(184,24), TextAlignmentOptions.Center,false);
        wikiWeather.fontSize = 14f;
        // The day/night plate mirrors the weather plate at the same height, 246 pixels further
        // right. The clock and period labels stack beneath it.
        RectTransform ttime = Box(root, "Minimap day night", Color.clear, new Vector2(1,1), new Vector2(-34,-304), new Vector2(54,54));
        wikiTimeIcon = Box(ttime,"Wiki day night artwork",Color.white,Vector2.one*.5f,Vector2.zero,new Vector2(45,45),wikiDay).GetComponent<Image>();
        wikiTimeIcon.material=Mat(0,0);wikiTimeIcon.raycastTarget=false; NorseArt(ttime,"Period silver",wikiRing,new Vector2(57,60));
        wikiClock = Label(root, "—", 16, Color.white, new Vector2(1,1), new Vector2(-16,-363), new Vector2(88,23), TextAlignmentOptions.Center,false);
        wikiClock.fontSize=16f;
        wikiPeriod = Label(root, "", 13, Muted, new Vector2(1,1), new Vector2(-16,-385), new Vector2(88,20), TextAlignmentOptions.Center,false); wikiPeriod.fontSize=13f;
    }
}
}
