/*
 * Builds and refreshes a screen-space HUD from code: Initialize loads fonts and frame sprites,
 * creates the overlay canvas, then calls the builder methods that lay out the action bar,
 * portrait, breath meter and other panels. Every widget comes from the Rect/Fill/Text/Art/Button
 * helpers, which share fonts, frame sprites and colours. Generated sprites, materials, fonts and
 * the render texture are recorded in owned. Rects added to blocks are what PointerBlocked tests
 * the mouse against, and the static current instance lets Typing and PointerBlocked be queried
 * without a reference. The Update methods rewrite widget state from the controls snapshot each
 * call.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed partial class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Refreshes the travel panel from the vehicle state; it does nothing until both the
        /// vehicles reference and the panel exist.
        /// </summary>
        private void UpdateTravel()
        {
            TravelVehicles v = controls.vehicles;
            if(!v || !travelPanel) return;
            bool row = v.mode == TravelVehicles.Mode.Rowing;
            // Leaving the boat is only possible while rowing, and the crew preview button is
            // hidden entirely in shared mode rather than merely disabled.
            leaveBoat.interactable=row; crewPreview.interactable=row&&!v.SharedMode; crewPreview.gameObject.SetActive(!v.SharedMode);
            // The cast bar is 357 units wide at full progress, so castProgress 0.5 draws a
            // 178.5-wide fill.
            travelCast.gameObject.SetActive(v.Casting); travelCastFill.rectTransform.sizeDelta=new Vector2(357f*v.castProgress,8f);
            // Remaining time is (1 - progress) times the active cast length: boarding uses
            // boardingSeconds, any other mode mountCastSeconds; progress 0.25 with 4 boarding
            // seconds shows "3.0 s".
            travelCastLabel.text = v.CastLabel + " · " + ((1f-v.castProgress)*(v.mode==TravelVehicles.Mode.Boarding?v.boardingSeconds:v.mountCastSeconds)).ToString("F1") + " s";
            travelReadout.text = row ? (v.CompanionTest ? (v.SharedMode ? "Two rowers · shared skiff" : "Two rowers · local crew preview · 3.5× swim") : "Solo rower · 2.5× swimming speed")
                : (v.mode == TravelVehicles.Mode.Mounted ? (v.DazedFor>0f?"Dazed · "+v.DazedFor.ToString("F1")+" s":"Mounted · Z to dismount") : "Right-click a nearby skiff to board");
            // When a boat exists and the player is rowing or within reach, hull status replaces
            // the readout chosen above; the checks run in order broken, anchored, underway, then
            // the anchoring countdown.
            if(v.boat && (row || v.WithinReach())) travelReadout.text = $"Hull {v.boat.HullHealth:0}/300 · " + (v.boat.Broken?"Disabled · repair in Cargo":v.boat.Anchored?"Anchored":row?"Underway":$"Anchoring in {v.boat.AnchorIn:F1}s");
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true if this HUD's own input field is
        /// focused, or if the EventSystem's selected object carries any TMP_InputField.
        /// </summary>
        public static bool Typing => current && current.input && current.input.isFocused ||
            EventSystem.current && EventSystem.current.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>();

        public static bool PointerBlocked()
        {
            if(!current || !current.canvas || !current.canvas.enabled) return false;
            // Destroyed or inactive block rects are skipped; the result is true when the mouse
            // lies inside any remaining one.
            return current.blocks.Any(r => r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Both anchors sit on one point (bottom-left by default) and the pivot is centred, so x
        /// and y place the rect's centre relative to that anchor point.
        /// </summary>
        private RectTransform Rect(Transform parent,string name,float x,float y,float w,float h,Vector2? anchor=null)
        {
            var r = new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent,false);
            Vector2 a=anchor ?? Vector2.zero; r.anchorMin=r.anchorMax=a; r.pivot=Vector2.one*.5f; r.anchoredPosition=new Vector2(x,y); r.sizeDelta=new Vector2(w,h); return r;
        }
        /// <summary>
        /// Fills ignore raycasts by default; Button re-enables them on its own background.
        /// </summary>
        private Image Fill(Transform p,string n,float x,float y,float w,float h,Color c,Vector2? a=null){ var i=Rect(p,n,x,y,w,h,a).gameObject.AddComponent<Image>(); i.color=c; i.raycastTarget=false; return i; }
        private TMP_Text Text(Transform p,string value,float x,float y,float w,float h,float size=16,TextAlignmentOptions align=TextAlignmentOptions.Center,Color? color=null,Vector2? anchor=null,bool heading=false)
        {
            // Height is raised to at least 1.6 times the font size, so an 18-point label asked for
            // 18 units gets 28.8.
            var t=Rect(p,value,x,y,w,Mathf.Max(h,size*1.6f),anchor).gameObject.AddComponent<TextMeshProUGUI>();
            // Sizes of 18 and above, or any heading, use the title font, and the same condition
            // adds extra letter spacing below.
            t.font=(size>=18f||heading)?titleFont:font; t.text=value; t.fontSize=size; t.alignment=align;
            t.color=color ?? TextColor; t.raycastTarget=false; t.textWrappingMode=TextWrappingModes.NoWrap; t.overflowMode=TextOverflowModes.Ellipsis;
            t.outlineWidth=.09f; t.outlineColor=new Color(0,0,0,.95f);
            if(size>=18f||heading) t.characterSpacing=1.2f;
            return t;
        }
        /// <summary>
        /// A missing texture still yields a named Image, but a transparent one.
        /// </summary>
        private Image Art(Transform p, Texture2D tex, float x,float y,float w,float h,Rect? crop=null)
        {
            var i=Fill(p,tex?tex.name:"art",x,y,w,h,Color.white); if(tex)
            {
                Rect r=crop ?? new Rect(0,0,tex.width,tex.height);
                if(crop.HasValue)
                {
                    // Crop rectangles are given against a 2056 by 765 reference layout and scaled
                    // to the real texture, so on a 1028-wide texture every x value and width is
                    // halved.
                    float xs=tex.width/2056f, ys=tex.height/765f;
                    r=new Rect(r.x*xs,r.y*ys,r.width*xs,r.height*ys);
                }
                Sprite s=Sprite.Create(tex,r,Vector2.one*.5f,100f);
                owned.Add(s); i.sprite=s;
            } else i.color=Color.clear; return i;
        }
        /// <summary>
        /// Backed by an Iron-coloured fill that, unlike other fills, receives raycasts so the
        /// button can be clicked.
        /// </summary>
        private Button Button(Transform p,string name,float x,float y,float w,float h,System.Action action)
        {
            var i=Fill(p,name,x,y,w,h,Iron); i.raycastTarget=true;
            var b=i.gameObject.AddComponent<Button>(); b.targetGraphic=i; var colors=b.colors;
            colors.highlightedColor=new Color(1.35f,1.35f,1.35f); colors.pressedColor=new Color(.7f,.8f,.9f); b.colors=colors;
            b.onClick.AddListener(()=>action());
            // Named buttons at least 70 wide get a sliced metal frame 8 units larger on each axis;
            // narrower or unnamed ones get only a 1-unit silver line along the top edge.
            if(w>=70f && name.Length>0) MetalFrame(i.transform,w+8f,h+8f); else Fill(i.transform,"top edge",0,h/2f-1f,w,1f,Silver,Vector2.one*.5f);
            // Names of up to 10 characters are upper-cased at size 13 in the heading font; longer
            // names keep their case at size 15.
            Text(i.transform,name.Length<=10?name.ToUpperInvariant():name,0,0,w-12f,h,name.Length<=10?13:15,TextAlignmentOptions.Center,Gold,Vector2.one*.5f,name.Length<=10);
            // Registering the button in blocks makes PointerBlocked report the mouse as over the
            // HUD.
            blocks.Add(i.rectTransform); return b;
        }

        private Texture2D Wiki(string name) => Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);

        private Material Mat(Shader shader) { Material material = new(shader); owned.Add(material); return material; }

        /// <summary>
        /// Draws a square texture through the shared disc material, which Initialize must create
        /// before any call here.
        /// </summary>
        private RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        {
            RawImage image = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>();
            image.texture = tex; image.material = disc; image.raycastTarget = false; return image;
        }

        private RectTransform Pointer(Transform parent, float x, float y, float size)
        {
            RectTransform r = Rect(parent, "Player heading", x, y, size, size);
            Graphic g = r.gameObject.AddComponent<TravelMapPointer>(); g.color = new Color(1f, .86f, .28f, 1f); g.raycastTarget = false;
            Outline o = r.gameObject.AddComponent<Outline>(); o.effectColor=new Color(0,0,0,.9f); o.effectDistance=new Vector2(1.2f,-1.2f);
            return r;
        }

        public void Show()
        {
            if (canvas) canvas.enabled = true;
        }

        /// <summary>
        /// Order matters: current is set first for the static queries, fonts, frame sprites,
        /// canvas, root and disc must exist before the builders that use them, and the survival
        /// readout is ensured before the panels are built.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c; current = this; font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium")); owned.Add(font);
            titleFont=HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular")); owned.Add(titleFont);
            var source = Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // The final Vector4 gives the slice borders that let the frame stretch as a sliced
            // Image without distorting its corners.
            panelFrame = Sprite.Create(source, new Rect(634,789,612,248), Vector2.one*.5f, 100f, 0, SpriteMeshType.Tight, new Vector4(70,55,70,55));
            slimFrame = Sprite.Create(source, new Rect(631,260,623,116), Vector2.one*.5f, 100f, 0, SpriteMeshType.Tight, new Vector4(80,32,80,32));
            owned.Add(panelFrame); owned.Add(slimFrame);
            var r=new GameObject("RUNEWARD HUD v06",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
            canvas=r.GetComponent<Canvas>(); root=(RectTransform)r.transform; canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=55;
            // Layout is authored at 1600 by 900, and a match of 0.5 scales by a blend of width and
            // height changes.
            var s=r.GetComponent<CanvasScaler>(); s.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution=new Vector2(1600,900); s.matchWidthOrHeight=.5f;
            // Buttons need an EventSystem to receive clicks, so one is created only when the scene
            // has none.
            if(!FindAnyObjectByType<EventSystem>()) new GameObject("HUD EventSystem",typeof(EventSystem),typeof(StandaloneInputModule));
            disc=Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette",.15f);
            survival=GetComponent<TravelSurvivalReadout>(); if(!survival) survival=gameObject.AddComponent<TravelSurvivalReadout>();
            if(survival.MockData && !survival.HasData) survival.SetPreview(false);
            Bottom(); Portrait(); Map(); Panels(); Menus(); BuildTooltip(); BuildBreath(); BuildCamping(); InitializeRealm();
            // FindAnyObjectByType returns null when no such module is in the scene, so both fields
            // may be empty.
            cozyTime=FindAnyObjectByType<DistantLands.Cozy.CozyTimeModule>(); cozyWeather=FindAnyObjectByType<DistantLands.Cozy.CozyWeatherModule>();
        }

        private void Bottom()
        {
            // Anchored and pivoted at bottom centre, so the bar sits 12 units above the screen's
            // bottom edge.
            var panel=Rect(root,"Connected action bar",0f,12f,880f,210f,new Vector2(.5f,0)); panel.pivot=new Vector2(.5f,0); blocks.Add(panel);
            healthMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color",new Color(.46f,.018f,.018f));
            manaMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color",new Color(.014f,.12f,.50f));
            Fill(panel,"Health",96,104,125,125,Color.white).material=healthMat;
            Fill(panel,"Mana",784,104,125,125,Color.white).material=manaMat;
            for(int i=0;i<10;i++)
            {
                // The loop index is copied so each click handler casts its own slot; slots run
                // from x 205 to 675.25 in steps of 52.25.
                int captured=i; float x=205+i*52.25f;
                var b=Button(panel,"",x,72,43,43,()=>Cast(captured));
                // Only the first eight slots get icons; the icon is the button's last child at
                // this point, so these two assignments centre it.
                if(i<8){Texture2D t=Resources.Load<Texture2D>("Icons/spell_"+kinds[i]);var art=Art(b.transform,t,0,0,40,40);art.rectTransform.anchorMin=Vector2.one*.5f;b.transform.GetChild(b.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;}
                // Shades and cooldown labels are appended in slot order, so index i in either list
                // belongs to slot i.
                var s=Fill(b.transform,"Cooldown",0,0,41,41,new Color(0,0,0,0),Vector2.one*.5f); shades.Add(s);
                cooldowns.Add(Text(b.transform,"",0,0,42,42,19,TextAlignmentOptions.Center,null,Vector2.one*.5f));
            }
            // Added after the buttons, the bar artwork draws over them; the key numbers added next
            // draw over the artwork.
            Art(panel,barArt,440,105,880,210,new Rect(0,160,2056,490));
            for(int i=0;i<10;i++)
            {
                // Slot ten is labelled "0", matching the top row of number keys.
                string n=i==9?"0":(i+1).ToString();
                Text(panel,n,205+i*52.25f,42,40,18,12);
            }
            hp=Text(panel,"100 / 100",96,104,119,26,15,TextAlignmentOptions.Center);
            mp=Text(panel,"100 / 100",784,104,119,26,15,TextAlignmentOptions.Center);
            realmLevelLabel = Text(panel, "Level 1", 440, 26, 450, 20, 12, TextAlignmentOptions.Center, Gold);
            notice=Text(root,"",0,242,740,32,18,TextAlignmentOptions.Center,Gold,new Vector2(.5f,0));
        }

        private void BuildBreath()
        {
            // Anchored to the top centre and kept hidden until UpdateBreath decides to show it.
            breathPanel = Rect(root, "Breath meter", 0f, -156f, 360f, 64f, new Vector2(.5f,1f));
            Fill(breathPanel, "Breath inset", 180f, 22f, 302f, 22f, new Color(.02f,.055f,.06f,.94f));
            breathFill = Fill(breathPanel, "Air remaining", 30f, 22f, 300f, 18f, new Color(.10f,.38f,.45f));
            // A left pivot at x 30 keeps the fill's left edge fixed inside the inset, which spans
            // 29 to 331, so shrinking the width empties it from the right.
            breathFill.rectTransform.pivot = new Vector2(0f,.5f);
            Fill(breathFill.transform, "Air sheen", 0f, 6f, 300f, 2f, new Color(.49f,.80f,.82f,.46f), new Vector2(0,.5f)).rectTransform.pivot = new Vector2(0f,.5f);
            var frame = Fill(breathPanel, "Engraved breath frame", 180f, 22f, 360f, 44f, Color.white);
            frame.sprite = slimFrame; frame.type = Image.Type.Sliced; frame.pixelsPerUnitMultiplier = 2f; frame.fillCenter = false;
            breathLabel = Text(breathPanel, "BREATH", 180f, 54f, 340f, 26f, 18f, TextAlignmentOptions.Center, Gold);
            breathLabel.characterSpacing = 1.3f; breathPanel.gameObject.SetActive(false);
        }

        private void UpdateBreath()
        {
            // Shown while alive and either submerged or still more than 0.05 below capacity, so
            // the meter stays up while air refills on the surface.
            var v = controls.breath; bool show = !controls.dead && (controls.submerged || v.remaining < v.capacity - .05f);
            breathPanel.gameObject.SetActive(show); if(!show) return;
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300f * v.Fraction);
            // The sheen, the fill's first child, is resized to the same width as the fill, e.g.
            // 150 at Fraction 0.5.
            breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 300f * v.Fraction);
            breathFill.color = v.Fraction < .2f ? new Color(.72f,.22f,.08f) : new Color(.18f,.56f,.64f);
            // Drowning takes priority; underwater the seconds are rounded up, so 7.2 remaining
            // shows "8s".
            breathLabel.text = v.IsDrowning ? "DROWNING" : controls.submerged ? "BREATH · " + Mathf.CeilToInt(v.remaining) + "s" : "CATCHING BREATH";
        }

        private void MetalFrame(Transform p,float width,float height)
        {
            Image i = Fill(p,"Carved iron frame",0,0,width,height,new Color(.9f,.93f,.95f),Vector2.one*.5f);
            i.sprite=panelFrame; i.type=Image.Type.Sliced; i.pixelsPerUnitMultiplier=4f; i.fillCenter=false;
        }

        private void Portrait()
        {
            // Anchored and pivoted at the top-left corner, 18 units in from both edges.
            RectTransform p=Rect(root,"Player frame",18,-18,340,130,new Vector2(0,1)); p.pivot=new Vector2(0,1); blocks.Add(p);
            // 256-square target with a 16-bit depth buffer and 2x anti-aliasing, fed by the
            // portrait camera created below.
            portraitTexture = new RenderTexture(256,256,16){ name="Viking portrait", antiAliasing=2 }; owned.Add(portraitTexture);
            RawImage image = Round(p,"Live Viking portrait",portraitTexture,55,-55,82); image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0,1);
            Image ring = Art(p,ringArt,55,-55,109,109); ring.rectTransform.anchorMin=ring.rectTransform.anchorMax=new Vector2(0,1);
            realmCharacterName = Text(p, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0,1));
            realmCharacterName.fontStyle = FontStyles.Bold; realmCharacterName.outlineWidth = .16f;
            SurvivalBar(p,"Cold",coldArt,-52,new Color(.20f,.52f,.69f), out coldArea, out coldFill, out coldLabel);
            SurvivalBar(p,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f), out foodArea, out foodFill, out foodLabel);
            protectionArea=Rect(p,"Cold protection",393,-52,67,30,new Vector2(0,1)); blocks.Add(protectionArea);
            Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron);
            Graphic shield=Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<TravelShield>(); shield.color=Silver; shield.raycastTarget=false;
            protectionLabel=Text(protectionArea,"—",43,15,34,26,13,TextAlignmentOptions.Center);
            status=Text(p,"Ready",233,-119,236,24,14,TextAlignmentOptions.Left,Silver,new Vector2(0,1));
            Text(p,"1",55,-103,36,24,16,TextAlignmentOptions.Center,Gold,new Vector2(0,1));
            portraitCamera=new GameObject("New Viking portrait camera").AddComponent<Camera>(); portraitCamera.targetTexture=portraitTexture;
            portraitCamera.clearFlags=CameraClearFlags.SolidColor; portraitCamera.backgroundColor=new Color(.075f,.09f,.105f);
            // The culling mask is a single bit, so this camera renders only layer 28, within a
            // 0.025 to 1.7 clip range.
            portraitCamera.fieldOfView=26; portraitCamera.nearClipPlane=.025f; portraitCamera.farClipPlane=1.7f; portraitCamera.cullingMask=1<<28;
            portraitCamera.gameObject.AddComponent<PortraitIsolation>(); portraitCamera.allowHDR=false;
        }
    }
}
