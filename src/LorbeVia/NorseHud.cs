/*
 * Builds and drives a screen-space HUD entirely from code. Initialize creates the canvas and every
 * panel: action bar, health and mana orbs, portrait frame with survival bars, minimap, quest and
 * chat panels, menu window, world atlas and tooltip. Update reads the player, survival readout and
 * Cozy time and weather each frame and pushes their values into the widgets. LateUpdate moves the
 * map and portrait cameras to follow the hero. Created sprites, materials, render textures and the
 * font go into one list and are destroyed with the component.
 */
using DistantLands.Cozy.Data; using DistantLands.Cozy;
using System; using System.Collections.Generic; using System.Linq;
using TMPro; using UnityEngine; using UnityEngine.UI; using UnityEngine.EventSystems;
namespace MeldeMex.LorbeVia {
/// <summary>
/// An execution order of 300 runs this Update and LateUpdate after scripts left at the default
/// order of 0.
/// </summary>
[DefaultExecutionOrder(300)]
public sealed class NorseHud:MonoBehaviour{
 static readonly Color Iron=new(.06f,.07f,.08f,.96f),Silver=new(.60f,.62f,.63f),TextColor=new(.88f,.88f,.84f),Gold=new(.85f,.71f,.43f);
 public Texture2D barArt,ringArt,classicBar,classicMap,regionArt,atlasLeft,atlasRight,coldArt,foodArt;
 public NorseSurvivalReadout survival;Image coldFill,foodFill;TMP_Text coldLabel,foodLabel,protectionLabel,tooltipText;RectTransform coldArea,foodArea,protectionArea,tooltip;
 /// <summary>
 /// The static current lets Typing and PointerBlocked answer without a reference; Initialize sets
 /// it and OnDestroy clears it only if it still points here.
 /// </summary>
 static NorseHud current;public NorseControls controls;public Canvas canvas;public RectTransform root;TMP_FontAsset font;TMP_Text hp,mp,clock,weather,notice,chat,status,windowTitle,windowText;
 /// <summary>
 /// blocks holds every rect that should swallow mouse input for PointerBlocked; owned holds engine
 /// objects this HUD created and must destroy itself.
 /// </summary>
 RectTransform window,worldMap,regionMarker,regionImage;TMP_Text regionPosition;TMP_InputField input;readonly List<RectTransform> blocks=new();readonly List<UnityEngine.Object> owned=new();
 readonly List<TMP_Text>cooldowns=new();Camera mapCamera,portraitCamera;RenderTexture mapTexture,portraitTexture;
 /// <summary>
 /// Both arrays are indexed by action slot: names supplies the notice text in Cast, and kinds gives
 /// the icon number loaded for that slot, so slot 6 loads Icons/spell_2.
 /// </summary>
 readonly string[] names={"Arcane bolt","Frost nova","Thunder","Ice shard","Invisibility","Guiding light","Portal","Healing"};readonly int[] kinds={0,1,4,5,6,7,2,3};readonly List<Image>shades=new();
 Material healthMat,manaMat,disc;Image timeIcon,weatherIcon;RectTransform mapArrow;CozyTimeModule cozyTime;CozyWeatherModule cozyWeather;string log="<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
 /// <summary>
 /// sentFrame records the frame a chat message was submitted, so the same Return press cannot
 /// refocus the input; -1 matches no frame.
 /// </summary>
 float noticeUntil;int sentFrame=-1;
 public static bool Typing=>current&&current.input&&current.input.isFocused;
 /// <summary>
 /// True only while the canvas is shown and the mouse lies inside an active registered rect, which
 /// lets world input ignore clicks aimed at the HUD.
 /// </summary>
 public static bool PointerBlocked()=>current&&current.canvas&&current.canvas.enabled&&current.blocks.Any(r=>r&&r.gameObject.activeInHierarchy&&RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition));

 RectTransform Rect(Transform parent,string name,float x,float y,float w,float h,Vector2?anchor=null){
  // Both anchors are set to one point, bottom-left by default, and the pivot is centred, so x and
  // y place the rect's centre relative to that anchor.
  var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);r.anchorMin=r.anchorMax=anchor??Vector2.zero;r.pivot=Vector2.one*.5f;r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new(w,h);return r;}
 Image Fill(Transform p,string n,float x,float y,float w,float h,Color c,Vector2?a=null){var i=Rect(p,n,x,y,w,h,a).gameObject.AddComponent<Image>();i.color=c;i.raycastTarget=false;return i;}
 TMP_Text Text(Transform p,string value,float x,float y,float w,float h,float size=16,TextAlignmentOptions align=TextAlignmentOptions.Center,Color?color=null,Vector2?anchor=null){
  // Height is raised to at least 1.6 times the font size so glyphs are not clipped; size 16 gives
  // a minimum of 25.6.
  var t=Rect(p,value,x,y,w,Mathf.Max(h,size*1.6f),anchor).gameObject.AddComponent<TextMeshProUGUI>();t.font=font;t.text=value;t.fontSize=size;t.alignment=align;t.color=color??TextColor;t.raycastTarget=false;
  t.textWrappingMode=TextWrappingModes.NoWrap;t.overflowMode=TextOverflowModes.Ellipsis;t.outlineWidth=.12f;t.outlineColor=new Color(0,0,0,.9f);return t;}
 /// <summary>
 /// A crop is written in a 2056 by 765 reference space and scaled to the real texture; on a
 /// 1028-wide texture the bar crop's width 2056 becomes 1028. With no texture the image is made
 /// transparent.
 /// </summary>
 Image Art(Transform p,Texture2D tex,float x,float y,float w,float h,Rect?crop=null){var i=Fill(p,tex?tex.name:"art",x,y,w,h,Color.white);if(tex){Rect rect=crop??new(0,0,tex.width,tex.height);if(crop!=null){float sx=tex.width/2056f,sy=tex.height/765f;rect=new(rect.x*sx,rect.y*sy,rect.width*sx,rect.height*sy);}var sprite=Sprite.Create(tex,rect,Vector2.one*.5f,100,0,SpriteMeshType.FullRect);owned.Add(sprite);i.sprite=sprite;}else i.color=Color.clear;return i;}
 Button Button(Transform p,string name,float x,float y,float w,float h,Action action){
  // Highlight channels above 1 brighten the Iron tint on hover; the listener wraps the action so
  // each button calls its own delegate.
  var i=Fill(p,name,x,y,w,h,Iron);i.raycastTarget=true;var b=i.gameObject.AddComponent<Button>();b.targetGraphic=i;var cb=b.colors;cb.highlightedColor=new(1.35f,1.35f,1.35f);cb.pressedColor=new(.7f,.8f,.9f);b.colors=cb;b.onClick.AddListener(()=>action());
  // Each button is added to blocks so clicks on it are reported by PointerBlocked.
  Fill(i.transform,"top edge",0,h/2-1,w,1,Silver,Vector2.one*.5f);Text(i.transform,name,0,0,w-8,h,15,TextAlignmentOptions.Center,null,Vector2.one*.5f);blocks.Add(i.rectTransform);return b;}
 Material Mat(Shader shader){var m=new Material(shader);owned.Add(m);return m;}
 /// <summary>
 /// Discs use the disc material, so Initialize must create it before Portrait and Map call this.
 /// </summary>
 RawImage Round(Transform p,string name,Texture tex,float x,float y,float size){var i=Rect(p,name,x,y,size,size).gameObject.AddComponent<RawImage>();i.texture=tex;i.material=disc;i.raycastTarget=false;return i;}
 /// <summary>
 /// Loads a HUD icon by file name from Resources; Resources.Load returns null when the asset is
 /// missing, which Art and the icon updates check for.
 /// </summary>
 Texture2D Wiki(string name)=>Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/"+name);
 RectTransform Pointer(Transform parent,float x,float y,float size){
  var r=Rect(parent,"Player heading",x,y,size,size);var g=r.gameObject.AddComponent<NorseMapPointer>();g.color=new(1f,.86f,.28f);g.raycastTarget=false;
  var o=r.gameObject.AddComponent<Outline>();o.effectColor=new(0,0,0,.9f);o.effectDistance=new(1.2f,-1.2f);return r;}

 public void Show(){if(canvas)canvas.enabled=true;}
 /// <summary>
 /// Must be called once with the controls before Update does anything; the build calls below depend
 /// on one another, since UpdateSurvival reads window and worldMap made in Menus.
 /// </summary>
 public void Initialize(NorseControls c){controls=c;current=this;
  font=HudFonts.Create(Resources.Load<Font>("Fonts/SegoeUI"));owned.Add(font);
  var go=new GameObject("RUNEWARD HUD v04",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));canvas=go.GetComponent<Canvas>();root=(RectTransform)go.transform;
  // The scaler treats 1600 by 900 as the design size and weighs width and height equally, so all
  // pixel values in this class are in that space.
  canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=55;var scaler=go.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new(1600,900);scaler.matchWidthOrHeight=.5f;
  // Buttons and the chat field need an EventSystem; one is created only when none exists in the
  // scene.
  if(!UnityEngine.Object.FindAnyObjectByType<EventSystem>())new GameObject("HUD EventSystem",typeof(EventSystem),typeof(StandaloneInputModule));
  disc=Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc"));disc.SetFloat("_Vignette",.15f);
  // The tooltip is built last so it is root's last child and draws over the other panels.
  survival=GetComponent<NorseSurvivalReadout>();if(!survival)survival=gameObject.AddComponent<NorseSurvivalReadout>();if(survival.MockData&&!survival.HasData)survival.SetPreview(false);Bottom();Portrait();Map();Panels();Menus();BuildTooltip();
  cozyTime=UnityEngine.Object.FindAnyObjectByType<CozyTimeModule>();cozyWeather=UnityEngine.Object.FindAnyObjectByType<CozyWeatherModule>();}
 void Bottom(){
  // The bar is anchored and pivoted at bottom centre, sitting 12 units above the screen's lower
  // edge.
  var bar=Rect(root,"Connected action bar",0,12,880,210,new Vector2(.5f,0));bar.pivot=new(.5f,0);blocks.Add(bar);
  healthMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));healthMat.SetColor("_Color",new(.46f,.018f,.018f));manaMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));manaMat.SetColor("_Color",new(.014f,.12f,.5f));
  Fill(bar,"Health",96,104,125,125,Color.white).material=healthMat;Fill(bar,"Mana",784,104,125,125,Color.white).material=manaMat;
  // slot copies i so each click lambda keeps its own index. Slots are 52.25 apart, from x 205 to
  // 675.25. Only slots 0 to 7 get icons; the icon is the button's last child then, so its
  // anchorMax is centred too. Each slot gets a dark shade and a countdown label that Update
  // drives.
  for(int i=0;i<10;i++){int slot=i;float x=205+i*52.25f;var b=Button(bar,"",x,72,43,43,()=>Cast(slot));if(i<8){var tex=Resources.Load<Texture2D>("Icons/spell_"+kinds[i]);Art(b.transform,tex,0,0,40,40).rectTransform.anchorMin=Vector2.one*.5f;b.transform.GetChild(b.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;}var shade=Fill(b.transform,"Cooldown",0,0,41,41,new(0,0,0,0),Vector2.one*.5f);shades.Add(shade);cooldowns.Add(Text(b.transform,"",0,0,42,42,19,TextAlignmentOptions.Center,null,Vector2.one*.5f));}
  // The frame art is added after the buttons so it draws over them; Fill leaves it non-raycast, so
  // clicks still reach the buttons. The key labels read 1 to 9 and then 0.
  Art(bar,barArt,440,105,880,210,new(0,160,2056,490));for(int i=0;i<10;i++)Text(bar,(i+1==10?"0":(i+1).ToString()),205+i*52.25f,42,40,18,12,TextAlignmentOptions.Center,null,null);
  // The notice sits on root above the bar, not inside it, and is cleared by Update after its
  // timeout.
  hp=Text(bar,"100 / 100",96,104,119,26,15,TextAlignmentOptions.Center);mp=Text(bar,"100 / 100",784,104,119,26,15,TextAlignmentOptions.Center);Text(bar,"Level 1",440,26,450,20,12,TextAlignmentOptions.Center,Gold);notice=Text(root,"",0,242,740,32,18,TextAlignmentOptions.Center,Gold,new Vector2(.5f,0));}
 void Portrait(){var f=Rect(root,"Player frame",18,-18,340,130,new Vector2(0,1));f.pivot=new(0,1);blocks.Add(f);
  // The portrait render texture is filled by portraitCamera and shown through the disc material
  // inside the ring art.
  portraitTexture=new RenderTexture(256,256,16){name="Viking portrait",antiAliasing=2};owned.Add(portraitTexture);var portrait=Round(f,"Live Viking portrait",portraitTexture,55,-55,82);portrait.rectTransform.anchorMin=portrait.rectTransform.anchorMax=new Vector2(0,1);var ring=Art(f,ringArt,55,-55,109,109);ring.rectTransform.anchorMin=ring.rectTransform.anchorMax=new Vector2(0,1);
  Text(f,"Viking",198,-18,166,36,20,TextAlignmentOptions.Left,Gold,new Vector2(0,1));
  SurvivalBar(f,"Cold",coldArt,-52,new Color(.2f,.52f,.69f),out coldArea,out coldFill,out coldLabel);
  SurvivalBar(f,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f),out foodArea,out foodFill,out foodLabel);
  protectionArea=Rect(f,"Cold protection",393,-52,67,30,new Vector2(0,1));blocks.Add(protectionArea);
  Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron);
  var shield=Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<NorseShield>();shield.color=Silver;shield.raycastTarget=false;
  protectionLabel=Text(protectionArea,"—",43,15,34,26,13);
  status=Text(f,"Ready",233,-119,236,24,14,TextAlignmentOptions.Left,Silver,new Vector2(0,1));Text(f,"1",55,-103,36,24,16,TextAlignmentOptions.Center,Gold,new Vector2(0,1));
  // The portrait camera renders only layer 29, and its short 0.025 to 1.7 clip range keeps just
  // the nearby head in view; LateUpdate places it every frame.
  portraitCamera=new GameObject("New Viking portrait camera").AddComponent<Camera>();portraitCamera.targetTexture=portraitTexture;portraitCamera.clearFlags=CameraClearFlags.SolidColor;portraitCamera.backgroundColor=new(.075f,.09f,.105f);portraitCamera.fieldOfView=26;portraitCamera.nearClipPlane=.025f;portraitCamera.farClipPlane=1.7f;portraitCamera.cullingMask=1<<29;portraitCamera.allowHDR=false;}
 void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text){
  area=Rect(parent,label+" indicator",233,y,236,27,new Vector2(0,1));blocks.Add(area);
  // The fill's pivot is on its left edge, so setting its width in UpdateSurvival grows it
  // rightward from x 29; 201 is its full width.
  Fill(area,"Metal rim",118,13.5f,236,27,new(.31f,.34f,.36f));Fill(area,"Inset",118,13.5f,232,23,Iron);fill=Fill(area,label+" fill",29,13.5f,201,17,color);fill.rectTransform.pivot=new(0,.5f);
  var symbol=Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<NorseSurvivalGlyph>();symbol.food=label=="Hunger";symbol.color=label=="Hunger"?Gold:new Color(.56f,.81f,.96f);symbol.raycastTarget=false;
  Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));text=Text(area,label+" —",134,13.5f,193,25,13,TextAlignmentOptions.Left);}
 void BuildTooltip(){tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1));tooltip.pivot=new(0,1);Fill(tooltip,"Tooltip metal",179,77,358,154,Silver);Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft);tooltipText.textWrappingMode=TextWrappingModes.Normal;tooltip.gameObject.SetActive(false);}
 /// <summary>
 /// Fill width is 201 times the clamped value, so a cold exposure of 0.4 gives 80.4 units; without
 /// data both bars are empty.
 /// </summary>
 void UpdateSurvival(){bool hovering(RectTransform r)=>RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);bool ok=survival&&survival.HasData;coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(ok?Mathf.Clamp01(survival.ColdExposure):0));foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(ok?Mathf.Clamp01(survival.FoodRemaining):0));
  coldLabel.text=ok?"Cold · "+(survival.ColdExposure*100).ToString("0")+"%":"Cold —";foodLabel.text=ok?"Hunger · "+survival.HungerStage:"Hunger —";protectionLabel.text=ok?survival.ProtectionPoints.ToString("0"):"—";coldLabel.color=ok&&survival.ColdDanger?new Color(1f,.56f,.32f):TextColor;foodLabel.color=ok&&survival.HungerDanger?new Color(1f,.56f,.32f):TextColor;
  // The tooltip never shows while the atlas or menu window is open. Its text is chosen in order:
  // no data, then protection, cold, and hunger last.
  bool cold=hovering(coldArea),food=hovering(foodArea),protection=hovering(protectionArea),expanded=worldMap.gameObject.activeSelf||window.gameObject.activeSelf;bool show=!expanded&&(cold||food||protection);tooltip.gameObject.SetActive(show);if(show)tooltipText.text=!ok?"Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs.":protection?"Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors:cold?"Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors:"Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100).ToString("0")+"%\n"+survival.Factors;}
 void Map(){var wrap=Rect(root,"Runic minimap",-152,-164,280,288,new Vector2(1,1));blocks.Add(wrap);
  mapTexture=new RenderTexture(512,512,16){name="Live Saltrock minimap",antiAliasing=2};owned.Add(mapTexture);
  Round(wrap,"Map",mapTexture,140,146,207);Art(wrap,ringArt,140,146,270,270);mapArrow=Pointer(wrap,140,146,22);timeIcon=Art(wrap,Wiki("day"),251,40,26,26);weatherIcon=Art(wrap,Wiki("fog"),29,40,26,26);clock=Text(wrap,"",229,13,110,22,12);weather=Text(wrap,"",58,13,102,22,13,TextAlignmentOptions.Left);Text(wrap,"Whalebone Shore",140,-15,260,25,18,TextAlignmentOptions.Center,Gold);
  // "−" zooms out by adding 20 to the orthographic size up to 180; "+" zooms in down to 25. The
  // lambdas read mapCamera when clicked, after the next line has created it.
  Button(wrap,"−",244,90,23,23,()=>mapCamera.orthographicSize=Mathf.Min(180f,mapCamera.orthographicSize+20f));Button(wrap,"+",244,118,23,23,()=>mapCamera.orthographicSize=Mathf.Max(25f,mapCamera.orthographicSize-20f));
  // A top-down orthographic camera renders only layer 29 into the minimap texture; LateUpdate
  // keeps it 120 units above the hero, within the 210 far plane.
  mapCamera=new GameObject("Norse HUD map camera").AddComponent<Camera>();mapCamera.orthographic=true;mapCamera.orthographicSize=70;mapCamera.targetTexture=mapTexture;mapCamera.nearClipPlane=.1f;mapCamera.farClipPlane=210;mapCamera.cullingMask=1<<29;mapCamera.clearFlags=CameraClearFlags.SolidColor;mapCamera.backgroundColor=new(.1f,.15f,.17f);mapCamera.allowHDR=false;}
 void Panels(){
  var quest=Rect(root,"Quest tracker",-158,-401,282,104,new Vector2(1,1));blocks.Add(quest);Fill(quest,"Quest shade",141,52,282,104,new(.025f,.030f,.035f,.63f));Text(quest,"QUEST LOG",141,84,258,27,15,TextAlignmentOptions.Left,Gold);Text(quest,"No tracked quests",141,48,258,32,14,TextAlignmentOptions.Left,Silver);
  // The chat panel keeps the default bottom-left anchor with a bottom-left pivot, 18 by 20 units
  // from the corner.
  var panel=Rect(root,"Local chat",18,20,310,165);panel.pivot=Vector2.zero;blocks.Add(panel);Fill(panel,"Chat shade",155,82,310,165,new(.018f,.025f,.030f,.64f));
  Text(panel,"Local",48,147,75,25,14,TextAlignmentOptions.Center,Gold);chat=Text(panel,log,155,84,282,94,14,TextAlignmentOptions.TopLeft,null);chat.textWrappingMode=TextWrappingModes.Normal;var box=Fill(panel,"Chat input",155,20,286,30,new(.025f,.035f,.045f,.9f));box.raycastTarget=true;
  // The same text object serves as viewport and text component; the hint is shown while the field
  // is empty, and submitting calls SendChat.
  input=box.gameObject.AddComponent<TMP_InputField>();var ph=Text(box.transform,"",0,0,268,28,14,TextAlignmentOptions.Left,null,Vector2.one*.5f);input.textViewport=ph.rectTransform;input.textComponent=ph as TMP_Text;var hint=Text(box.transform,"Enter: local message",0,0,266,28,14,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);input.placeholder=hint;input.onSubmit.AddListener(SendChat);}
 /// <summary>
 /// Angle brackets are swapped so typed text cannot form rich-text tags, and only the last four
 /// lines of the log are kept. Focus is cleared and sentFrame is stamped so Update does not refocus
 /// the field on the same Return press.
 /// </summary>
 void SendChat(string value){if(!string.IsNullOrWhiteSpace(value)){log+="\nYou: "+value.Replace("<","‹").Replace(">","›");var lines=log.Split('\n');log=string.Join("\n",lines.Skip(Math.Max(0,lines.Length-4)));chat.text=log;}input.text="";input.DeactivateInputField();EventSystem.current.SetSelectedGameObject(null);sentFrame=Time.frameCount;}
 /// <summary>
 /// The Character button is root's last child when created, so both of its anchors end up at the
 /// bottom-right corner, as the other two buttons' do.
 /// </summary>
 void Menus(){var a=Button(root,"Character",-266,36,100,35,()=>Open(1));a.GetComponent<RectTransform>().anchorMin=root.GetChild(root.childCount-1).GetComponent<RectTransform>().anchorMax=new(1,0);var m=Button(root,"Map",-160,36,84,35,()=>Open(2));m.GetComponent<RectTransform>().anchorMin=m.GetComponent<RectTransform>().anchorMax=new(1,0);var menu=Button(root,"Menu",-68,36,84,35,()=>Open(3));menu.GetComponent<RectTransform>().anchorMin=menu.GetComponent<RectTransform>().anchorMax=new(1,0);
  window=Rect(root,"Menu window",0,40,490,410,Vector2.one*.5f);blocks.Add(window);Fill(window,"Background",245,205,490,410,new(.025f,.035f,.043f,.98f));Fill(window,"Top silver",245,409,490,2,Silver);windowTitle=Text(window,"Character",245,370,410,38,25,TextAlignmentOptions.Center,Gold);windowText=Text(window,"",245,250,410,170,16,TextAlignmentOptions.TopLeft);windowText.textWrappingMode=TextWrappingModes.Normal;
  // Equipment toggles flip a flag on controls, apply it, then reopen section 1 so the text shows
  // the new state; Walk / run reopens the controls page. The window starts hidden.
  Button(window,"Close",423,372,80,31,()=>window.gameObject.SetActive(false));Button(window,"Body armor",100,136,140,35,()=>{controls.armor=!controls.armor;controls.Equipment();Open(1);});Button(window,"Belt",247,136,120,35,()=>{controls.belt=!controls.belt;controls.Equipment();Open(1);});Button(window,"Twinwolf sword",389,136,150,35,()=>{controls.weapon=!controls.weapon;controls.Equipment();Open(1);});Button(window,"Split / full screen",130,90,200,33,()=>controls.SetSplit(!controls.world.split));Button(window,"Compare movements · F6",355,90,230,33,()=>{controls.SelectThird(!controls.third);Open(1);});Button(window,"Death / revive",130,47,200,30,()=>{if(controls.dead)controls.Revive();else controls.Die();});Button(window,"Walk / run",355,47,230,30,()=>{controls.walking=!controls.walking;Open(3);});window.gameObject.SetActive(false);BuildAtlas();}
 void BuildAtlas(){
  worldMap=Rect(root,"World atlas",0,0,1040,790,Vector2.one*.5f);blocks.Add(worldMap);Fill(worldMap,"Atlas backing",520,395,1040,790,new(.026f,.030f,.035f,.98f));
  Text(worldMap,"WORLD ATLAS",520,754,760,35,25,TextAlignmentOptions.Center,Gold);Button(worldMap,"Close · M",955,754,125,31,()=>worldMap.gameObject.SetActive(false));
  Text(worldMap,"RUNEWARD  ›  SALTROCK TUNDRA",370,708,650,31,17,TextAlignmentOptions.Left,Gold);
  regionImage=Art(worldMap,regionArt,344,376,650,650).rectTransform;regionMarker=Pointer(regionImage,0,0,22);
  Text(worldMap,"Saltrock Tundra",850,651,270,35,24,TextAlignmentOptions.Center,Gold);
  Text(worldMap,"Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live",850,504,270,244,17,TextAlignmentOptions.TopLeft).textWrappingMode=TextWrappingModes.Normal;
  regionPosition=Text(worldMap,"",850,338,270,80,16,TextAlignmentOptions.TopLeft);regionPosition.textWrappingMode=TextWrappingModes.Normal;
  Button(worldMap,"Highlight player",850,263,270,36,()=>{regionMarker.localScale=Vector3.one*1.5f;Notify("Your gold arrow marks the current position");});
  Text(worldMap,"M or Escape to close",850,213,270,28,15,TextAlignmentOptions.Center,Silver);Text(worldMap,"Wiki regional artwork • northern orientation preserved",520,25,940,24,14,TextAlignmentOptions.Center,Silver);
  // The left frame covers x 0 to 899.46 and the right one the rest of the 1040 width; sibling
  // indices 1 and 2 put them just above the backing and beneath the other atlas content.
  AtlasFrame(atlasLeft,0f,899.4595f,1);AtlasFrame(atlasRight,899.4595f,140.54053f,2);
  worldMap.gameObject.SetActive(false);}
 /// <summary>
 /// No frame is made without a texture. The UV rect drops the lower 0.152 of the image, and the
 /// right frame uses only the left 0.625 of its texture.
 /// </summary>
 void AtlasFrame(Texture2D texture,float x,float width,int sibling){if(!texture)return;var f=Rect(worldMap,"Classic atlas frame",x+width/2,395,width,790);var i=f.gameObject.AddComponent<RawImage>();i.texture=texture;i.uvRect=new(0,.15234375f,texture==atlasRight?.625f:1f,.84765625f);i.color=new(.42f,.47f,.51f,1);i.raycastTarget=false;f.SetSiblingIndex(sibling);}
 /// <summary>
 /// These public corners map world x and z onto fractions of the regional image and can be changed
 /// in the Inspector.
 /// </summary>
 public Vector2 regionalSouthWest=new(.13f,.085f),regionalNorthEast=new(.42f,.300f),worldSouthWest=new(-250,-250),worldNorthEast=new(250,250);
 /// <summary>
 /// InverseLerp and Lerp both clamp, so positions outside the world box pin to the image edge;
 /// world x 250, z -250 gives unit (1,0) and regional (0.42, 0.085).
 /// </summary>
 public Vector2 RegionalPosition(Vector3 world){var unit=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));return new(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,unit.x),Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,unit.y));}
 /// <summary>
 /// Section 2 toggles the atlas and hides the window; any other section opens the window, 1 with
 /// equipment text and all else with controls text.
 /// </summary>
 public void Open(int section){if(section==2){worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);window.gameObject.SetActive(false);}else{window.gameObject.SetActive(true);windowTitle.text=section==1?"VIKING • EQUIPMENT":"CONTROLS";windowText.text=section==1?"Body armor: "+(controls.armor?"equipped":"removed")+"\nBelt: "+(controls.belt?"equipped":"removed")+"\nWeapon: "+(controls.weapon?"Twinwolf Runeblade":"unequipped")+"\nHelmet and cloak: empty\nMovement: "+(controls.third?"purchased Nordic":"fitted Classic"):"W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump\nLeft drag  Look   •   Right drag  Steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";}}
 /// <summary>
 /// Slots 8 and 9 report an empty slot and a dead player cannot cast; the default arm covers slot
 /// 7, healing. The notice shows the ability name on success.
 /// </summary>
 public void Cast(int n){if(n>=8){Notify("Empty action slot");return;}if(controls.dead){Notify("Revive before using abilities");return;}var p=controls.world.player;bool ok=n switch{0=>p.TryCast(),1=>p.TryNova(),2=>p.TryThunder(),3=>p.TryIce(),4=>p.TryInvisible(),5=>p.TryLight(),6=>p.TryPortal(),_=>p.TryHeal()};Notify(ok?names[n]:"Ability unavailable — check target, resource or cooldown");}
 /// <summary>
 /// The notice clears once Time.time passes the stored deadline, three seconds from now.
 /// </summary>
 public void Notify(string value){notice.text=value;noticeUntil=Time.time+3;}
 /// <summary>
 /// Hotkeys are skipped while the chat field has focus. Escape first closes the atlas and resets
 /// map zoom to 70, else closes the window, else opens controls. Alpha1 through Alpha8 cast slots 0
 /// to 7.
 /// </summary>
 void Update(){if(!controls||!controls.Ready||!canvas)return;Show();UpdateSurvival();if(!Typing){if(Input.GetKeyDown(KeyCode.Return)&&Time.frameCount!=sentFrame)input.ActivateInputField();if(Input.GetKeyDown(KeyCode.C)||Input.GetKeyDown(KeyCode.B))Open(1);if(Input.GetKeyDown(KeyCode.M))Open(2);if(Input.GetKeyDown(KeyCode.Escape)){if(worldMap.gameObject.activeSelf){worldMap.gameObject.SetActive(false);mapCamera.orthographicSize=70f;}else if(window.gameObject.activeSelf)window.gameObject.SetActive(false);else Open(3);}for(int i=0;i<8;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))Cast(i);}
  // Health shows zero while dead; mana is divided by a fixed maximum of 100.
  var p=controls.world.player;healthMat.SetFloat("_Fill",controls.dead?0:p.Health/p.MaxHealth);manaMat.SetFloat("_Fill",p.Mana/100f);hp.text=(controls.dead?0:Mathf.CeilToInt(p.Health))+" / "+Mathf.CeilToInt(p.MaxHealth);mp.text=Mathf.CeilToInt(p.Mana)+" / 100";status.text=(controls.dead?"Fallen":controls.swimming?"Swimming":(controls.state=="Idle"?"Ready":controls.state))+(survival.MockData?" · Survival preview":"");if(Time.time>noticeUntil)notice.text="";
  // Cooldowns above 0.05 seconds show a rounded-up count and a dark shade, so 2.3 displays 3.
  float[] cds={p.Cooldown,p.NovaCooldown,p.ThunderCooldown,p.IceCooldown,p.InvisCooldown,p.LightCooldown,p.PortalCooldown,p.HealCooldown};for(int i=0;i<8;i++){cooldowns[i].text=cds[i]>.05f?Mathf.CeilToInt(cds[i]).ToString():"";shades[i].color=new(0,0,0,cds[i]>.05f?.65f:0);}
  // When an environment comparison with a Cozy object exists, the time and weather modules are
  // taken from its children, inactive ones included, in place of those found at startup.
  var comparison=UnityEngine.Object.FindAnyObjectByType<WestfallEnvironmentComparison>();if(comparison&&comparison.cozy){cozyTime=comparison.cozy.GetComponentInChildren<CozyTimeModule>(true);cozyWeather=comparison.cozy.GetComponentInChildren<CozyWeatherModule>(true);}
  // Hours before 6 or from 18 on use the night icon; the sprite is replaced only when the texture
  // differs, because SetIcon adds a new sprite to owned on every call.
  if(cozyTime){var m=cozyTime.currentTime;clock.text=m+(cozyTime.perennialProfile.pauseTime?" · fixed":"");var tex=Wiki(m.hours<6||m.hours>=18?"night":"day");if(tex&&timeIcon.sprite?.texture!=tex)SetIcon(timeIcon,tex);}else clock.text="—";
  // The weather name is matched in order, so a name holding both "blizzard" and "snow" counts as
  // blizzard; "Light Snow" shows Snow. The icon changes only while a profile exists.
  var profile=cozyWeather?cozyWeather.ecosystem.currentWeather:null;string lower=profile?profile.name.ToLowerInvariant():"",kind=lower.Contains("blizzard")?"blizzard":lower.Contains("snow")?"snowfall":lower.Contains("rain")?"rainy":lower.Contains("gale")||lower.Contains("storm")?"gale":lower.Contains("cloud")||lower.Contains("fog")?"fog":"clear-sky";weather.text=!profile?"—":kind=="fog"?"Cloudy":kind=="clear-sky"?"Clear":kind=="snowfall"?"Snow":kind=="rainy"?"Rain":kind=="gale"?"Gale":"Blizzard";var icon=Wiki(kind);if(profile&&icon&&weatherIcon.sprite?.texture!=icon)SetIcon(weatherIcon,icon);}
 /// <summary>
 /// Each new sprite is recorded in owned so OnDestroy frees it.
 /// </summary>
 void SetIcon(Image i,Texture2D tex){var s=Sprite.Create(tex,new(0,0,tex.width,tex.height),Vector2.one*.5f);owned.Add(s);i.sprite=s;}
 /// <summary>
 /// The minimap camera looks straight down from 120 units above the hero. Arrow and marker turn by
 /// negative yaw because UI z rotation runs opposite to heading. A hero at unit (0.42, 0.085) sits
 /// at (273, 55.25) on the 650-unit image, and the readout shows 42.0 / 91.5.
 /// </summary>
 void LateUpdate(){if(!controls||!controls.Ready||!mapCamera)return;var p=controls.Hero;mapCamera.transform.SetPositionAndRotation(p.position+Vector3.up*120,Quaternion.Euler(90,0,0));mapArrow.localRotation=Quaternion.Euler(0,0,-p.eulerAngles.y);if(regionMarker){var unit=RegionalPosition(p.position);regionMarker.anchoredPosition=Vector2.Scale(unit,regionImage.sizeDelta);regionMarker.localRotation=Quaternion.Euler(0,0,-p.eulerAngles.y);regionPosition.text="Your position\n"+(unit.x*100).ToString("F1")+" / "+((1-unit.y)*100).ToString("F1");}
  // The subject at index 2 is used for the third movement choice, otherwise index 1. Without a
  // head bone the face is taken as 1.65 above the hero; the camera sits 0.92 in front of it and
  // looks back.
  var subject=controls.subjects[controls.third?2:1];var head=subject.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="bone_Head"||t.name=="head");Vector3 faceCentre=head?head.position+Vector3.up*.06f:p.position+Vector3.up*1.65f;portraitCamera.transform.position=faceCentre+p.forward*.92f+Vector3.up*.025f;portraitCamera.transform.LookAt(faceCentre);}
 /// <summary>
 /// Destroys the canvas, both cameras and every recorded sprite, material, render texture and font,
 /// so none outlive the HUD.
 /// </summary>
 void OnDestroy(){if(current==this)current=null;if(canvas)Destroy(canvas.gameObject);if(mapCamera)Destroy(mapCamera.gameObject);if(portraitCamera)Destroy(portraitCamera.gameObject);foreach(var o in owned)if(o)Destroy(o);}
}
}
