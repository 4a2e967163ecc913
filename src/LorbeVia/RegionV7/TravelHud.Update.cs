/*
 * Builds and refreshes part of a Unity HUD: survival bars with a hover tooltip, a minimap fed by
 * its own camera, a quest tracker and chat box, a menu window and a world atlas. The build methods
 * create the UI objects and store them in fields such as coldFill, tooltip, mapCamera, window and
 * worldMap. Update reads those fields every frame, so the builders must run first. Each frame,
 * Update also reads keyboard shortcuts and refreshes health, mana, cooldown, clock and weather
 * readouts.
 */
using System;
using TMPro;
using Colyseus;
using DistantLands.Cozy;
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.RegionV7{
public sealed partial class TravelHud : MonoBehaviour{
 /// <summary>
 /// Builds one survival indicator under parent, anchored top-left at height y, and returns its
 /// area, fill and label so UpdateSurvival can resize and rewrite them later. A label of exactly
 /// "Hunger" gets the food glyph in gold; any other label gets a pale blue glyph.
 /// </summary>
 void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text){
  area=Rect(parent,label+" indicator",233,y,236,27,new Vector2(0,1));blocks.Add(area);
  Fill(area,"Metal rim",118,13.5f,236,27,new Color(.31f,.34f,.36f));Fill(area,"Inset",118,13.5f,232,23,Iron);
  // The pivot sits at the left edge so resizing the 201-pixel fill keeps its left end fixed and
  // shortens it from the right.
  fill=Fill(area,label+" fill",29,13.5f,201,17,color);fill.rectTransform.pivot=new Vector2(0,.5f);
  var icon=Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<TravelSurvivalGlyph>();icon.food=label=="Hunger";icon.color=label=="Hunger"?Gold:new Color(.56f,.81f,.96f);icon.raycastTarget=false;
  Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));
  text=Text(area,label+" —",134,13.5f,193,25,13,TextAlignmentOptions.Left);
 }
 /// <summary>
 /// The tooltip is pivoted at its top-left corner and starts hidden; UpdateSurvival decides each
 /// frame whether to show it and what text it holds.
 /// </summary>
 void BuildTooltip(){
  tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1));tooltip.pivot=new Vector2(0,1);
  Fill(tooltip,"Tooltip metal",179,77,358,154,Silver);Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);
  tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft);tooltipText.textWrappingMode=TextWrappingModes.Normal;
  tooltip.gameObject.SetActive(false);
 }
 /// <summary>
 /// Data counts as live only when the survival component exists and reports HasData; otherwise the
 /// bars drop to zero width and the labels show a dash. The fill width is 201 times the clamped
 /// value, so a ColdExposure of 0.4 gives 80.4 pixels, while the percentage text uses the unclamped
 /// value.
 /// </summary>
 void UpdateSurvival(){
  bool live=survival&&survival.HasData;
  bool Hovering(RectTransform r)=>RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);
  coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(live?Mathf.Clamp01(survival.ColdExposure):0));
  foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(live?Mathf.Clamp01(survival.FoodRemaining):0));
  coldLabel.text=live?"Cold · "+(survival.ColdExposure*100).ToString("0")+"%":"Cold —";foodLabel.text=live?"Hunger · "+survival.HungerStage:"Hunger —";
  protectionLabel.text=live?survival.ProtectionPoints.ToString("0"):"—";
  coldLabel.color=live&&survival.ColdDanger?new Color(1,.56f,.32f):TextColor;foodLabel.color=live&&survival.HungerDanger?new Color(1,.56f,.32f):TextColor;
  // The tooltip appears only while the pointer is over one of the three indicator areas and no
  // auxiliary window, atlas or menu window is open.
  bool cold=Hovering(coldArea),hunger=Hovering(foodArea),protection=Hovering(protectionArea),other=AuxiliaryOpen||worldMap.gameObject.activeSelf||window.gameObject.activeSelf;
  bool show=(cold||hunger||protection)&&!other;tooltip.gameObject.SetActive(show);
  // The checks run in a fixed order: missing data first, then protection, then cold, with hunger
  // as the fallback. If areas overlap, the earlier match wins.
  if(show)tooltipText.text=!live?"Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs.":
    protection?"Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors:
    cold?"Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors:
    "Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100).ToString("0")+"%\n"+survival.Factors;
 }
/// <summary>
/// The minimap is drawn at 1.15 times its size. A dedicated orthographic camera renders only layer
/// 29 into a 512×512 render texture, which goes on the owned list and into the round map image.
/// </summary>
void Map(){
  RectTransform m=Rect(root,"Runic minimap",-173,-186,280,288,new Vector2(1,1));
  m.localScale=Vector3.one*1.15f;
  blocks.Add(m);mapTexture=new RenderTexture(512,512,16){name="Live Saltrock minimap",antiAliasing=2};owned.Add(mapTexture);Round(m,"Map",mapTexture,140,146,207);
  Art(m,ringArt,140,146,270,270);mapArrow=Pointer(m,140,146,22);
  timeIcon=Art(m,Wiki("day"),251,40,26,26);weatherIcon=Art(m,Wiki("fog"),29,40,26,26);
  clock=Text(m,"",229,13,110,22,12,TextAlignmentOptions.Center);weather=Text(m,"",58,13,102,22,13,TextAlignmentOptions.Left);
  var location=Text(m,"Whalebone Shore",140,291,280,20,16,TextAlignmentOptions.Center,Gold);location.name="Location title";location.fontStyle=FontStyles.Bold;location.outlineWidth=.16f;
  // "−" widens the view by 20 units up to 180; "+" narrows it down to a floor of 25, so from 70 it
  // goes 50, 30, then 25. Closing the atlas with Escape resets the size to 70.
  Button(m,"−",244,90,23,23,()=>{mapCamera.orthographicSize=Mathf.Min(180,mapCamera.orthographicSize+20);});
  Button(m,"+",244,118,23,23,()=>{mapCamera.orthographicSize=Mathf.Max(25,mapCamera.orthographicSize-20);});
  var cameraObject=new GameObject("Norse HUD map camera");mapCamera=cameraObject.AddComponent<Camera>();mapCamera.orthographic=true;mapCamera.orthographicSize=70;mapCamera.targetTexture=mapTexture;
  mapCamera.nearClipPlane=.1f;mapCamera.farClipPlane=210;mapCamera.cullingMask=1<<29;mapCamera.clearFlags=CameraClearFlags.SolidColor;mapCamera.backgroundColor=new Color(.1f,.15f,.17f);mapCamera.allowHDR=false;
 }
 /// <summary>
 /// The quest tracker is anchored top-right. The chat panel has its pivot at the bottom-left, and
 /// its input field is built on a shaded image; chatHint serves as the placeholder and the submit
 /// event goes to SendChat.
 /// </summary>
 void Panels(){
  var q=Rect(root,"Quest tracker",-173,-446,282,104,new Vector2(1,1));blocks.Add(q);Fill(q,"Quest shade",141,52,282,104,new Color(.025f,.03f,.035f,.63f));
  Text(q,"QUEST LOG",141,84,258,27,15,TextAlignmentOptions.Left,Gold);
  realmQuestTracker=Text(q,"No tracked quests",141,48,258,32,14,TextAlignmentOptions.Left,Silver);
  var chat=Rect(root,"Local chat",18,20,310,165);chat.pivot=Vector2.zero;blocks.Add(chat);
  Fill(chat,"Chat shade",155,82,310,165,new Color(.018f,.025f,.03f,.64f));
  chatHeading=Text(chat,"Local",48,147,75,25,14,TextAlignmentOptions.Center,Gold);
  BuildChatLog(chat);
  var inputImage=Fill(chat,"Chat input",155,20,286,30,new Color(.025f,.035f,.045f,.9f));inputImage.raycastTarget=true;
  input=inputImage.gameObject.AddComponent<TMP_InputField>();
  var inputText=Text(inputImage.transform,"",0,0,268,28,14,TextAlignmentOptions.Left,null,Vector2.one*.5f);
  input.textViewport=inputText.rectTransform;input.textComponent=inputText;
  chatHint=Text(inputImage.transform,"Enter: local message",0,0,266,28,14,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);
  input.placeholder=chatHint;input.onSubmit.AddListener(SendChat);
 }
 /// <summary>
 /// Switches the heading and placeholder between World and Local based on whether realm is
 /// connected, and assigns text only when it differs from the current value.
 /// </summary>
 void UpdateChatScope(){
  bool world=realm&&realm.Connected;string scope=world?"World":"Local";
  string placeholder=world?"Enter: world message":"Enter: local message";
  if(chatHeading&&chatHeading.text!=scope)chatHeading.text=scope;
  if(chatHint&&chatHint.text!=placeholder)chatHint.text=placeholder;
 }
 /// <summary>
 /// Blank or whitespace-only input sends nothing, but the field is still cleared and deselected. A
 /// connected realm receives the message; otherwise it is echoed locally. Recording chatSentFrame
 /// stops Update from reopening the field on the same frame the Return key submitted it.
 /// </summary>
 void SendChat(string value){
  if(!string.IsNullOrWhiteSpace(value)){
   if(realm&&realm.Connected)realm.SendChat(value);else RealmChatLine("You: "+value);
  }
  input.text="";input.DeactivateInputField(false);UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);chatSentFrame=Time.frameCount;
 }
 /// <summary>
 /// Builds the dock and a hidden centred menu window whose buttons flip flags on controls, then
 /// builds the atlas and the other windows.
 /// </summary>
 void Menus(){
  BuildDock();
  window=Rect(root,"Menu window",0,40,490,410,Vector2.one*.5f);blocks.Add(window);
  Fill(window,"Background",245,205,490,410,new Color(.025f,.035f,.043f,.98f));Fill(window,"Top silver",245,409,490,2,Silver);
  windowTitle=Text(window,"Character",245,370,410,38,25,TextAlignmentOptions.Center,Gold);
  windowText=Text(window,"",245,250,410,170,16,TextAlignmentOptions.TopLeft);windowText.textWrappingMode=TextWrappingModes.Normal;
  Button(window,"Close",423,372,80,31,()=>window.gameObject.SetActive(false));
  // Each equipment button toggles its flag, reapplies equipment, then calls Open(1), which goes
  // through OpenCore section 0.
  Button(window,"Body armor",100,136,140,35,()=>{controls.armor=!controls.armor;controls.Equipment();Open(1);});
  Button(window,"Belt",247,136,120,35,()=>{controls.belt=!controls.belt;controls.Equipment();Open(1);});
  Button(window,"Twinwolf sword",389,136,150,35,()=>{controls.weapon=!controls.weapon;controls.Equipment();Open(1);});
  Button(window,"Region tour",130,90,200,33,RegionTour.Toggle);
  Button(window,"Compare movements · F6",355,90,230,33,()=>{controls.SelectThird(!controls.third);Open(1);});
  Button(window,"Death / revive",130,47,200,30,()=>{if(controls.dead)controls.Revive();else controls.Die();});
  // Open(3) goes to OpenCore section 5.
  Button(window,"Walk / run",355,47,230,30,()=>{controls.walking=!controls.walking;Open(3);});
  window.gameObject.SetActive(false);BuildAtlas();BuildAuxiliaryWindows();BuildTravel();BuildCoreMenus();
 }
 /// <summary>
 /// The atlas is a hidden 1040×790 centred panel. The player marker is a child of the region image
 /// at its origin, and "Highlight player" enlarges it to 1.5 times its size.
 /// </summary>
 void BuildAtlas(){
  worldMap=Rect(root,"World atlas",0,0,1040,790,Vector2.one*.5f);blocks.Add(worldMap);
  Fill(worldMap,"Atlas backing",520,395,1040,790,new Color(.026f,.03f,.035f,.98f));
  Text(worldMap,"WORLD ATLAS",520,754,760,35,25,TextAlignmentOptions.Center,Gold);
  Button(worldMap,"Close · M",955,754,125,31,()=>worldMap.gameObject.SetActive(false));
  Text(worldMap,"RUNEWARD  ›  SALTROCK TUNDRA",370,708,650,31,17,TextAlignmentOptions.Left,Gold);
  regionImage=Art(worldMap,regionArt,344,376,650,650).rectTransform;
  regionMarker=Pointer(regionImage,0,0,22);
  Text(worldMap,"Saltrock Tundra",850,651,270,35,24,TextAlignmentOptions.Center,Gold);
  regionPosition=Text(worldMap,"",850,338,270,80,16,TextAlignmentOptions.TopLeft);regionPosition.textWrappingMode=TextWrappingModes.Normal;
  Button(worldMap,"Highlight player",850,263,270,36,()=>{regionMarker.localScale=Vector3.one*1.5f;Notify("Your gold arrow marks the current position");});
  Text(worldMap,"M or Escape to close",850,79,270,28,15,TextAlignmentOptions.Center,Silver);
  Text(worldMap,"Saltrock regional atlas · north up",520,25,940,24,14,TextAlignmentOptions.Center,Silver);
  BuildBoatMarker();BuildAtlasRevision();
  worldMap.gameObject.SetActive(false);
 }
 /// <summary>
 /// A null texture adds nothing. x is the frame's left edge, since the frame is centred at x plus
 /// half its width. The UV rect drops the bottom 0.15234375 of the texture (the two vertical values
 /// sum to 1), and atlasRight uses only its left 0.625. The sibling index sets the draw order.
 /// </summary>
 void AtlasFrame(Texture2D texture,float x,float width,int sibling){
  if(texture==null)return;
  var frame=Rect(worldMap,"Classic atlas frame",x+width*.5f,395,width,790);var image=frame.gameObject.AddComponent<RawImage>();image.texture=texture;
  image.uvRect=new Rect(0,.15234375f,texture==atlasRight?.625f:1,.84765625f);image.color=new Color(.42f,.47f,.51f,1);image.raycastTarget=false;frame.SetSiblingIndex(sibling);
 }
 /// <summary>
 /// Maps world x and z into the regional rectangle. For example, with a world x span of 0 to 1000
 /// and a regional span of 100 to 500, x = 250 gives 0.25 and then 200. InverseLerp clamps, so
 /// positions outside the world corners sit on the regional edge.
 /// </summary>
 public Vector2 RegionalPosition(Vector3 world){
  Vector2 global=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));
  return new Vector2(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,global.x),Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,global.y));
 }
 public void Open(int section){
  // The atlas state is read before anything is closed, so section 2 toggles the atlas while always
  // closing the other windows.
  if(section==2){bool opening=!worldMap.gameObject.activeSelf;CloseAuxiliary();window.gameObject.SetActive(false);worldMap.gameObject.SetActive(opening);return;}
  OpenCore(section==1?0:5,true);
 }
 /// <summary>
 /// A ready combat preview takes the key first. Slots 8 and above are empty, and a dead player
 /// can't cast. Slots 0 to 6 map to specific abilities, and any other index below 8 falls through
 /// to TryHeal.
 /// </summary>
 public void Cast(int n){
  if(combatPreview&&combatPreview.Ready){combatPreview.KeySlot(n);return;}
  if(n>=8){Notify("Empty action slot");return;}
  if(controls.dead){Notify("Revive before using abilities");return;}
  var p=controls.world.player;bool ok=n==0?p.TryCast():n==1?p.TryNova():n==2?p.TryThunder():n==3?p.TryIce():n==4?p.TryInvisible():n==5?p.TryLight():n==6?p.TryPortal():p.TryHeal();
  Notify(ok?names[n]:"Ability unavailable — check target, resource or cooldown");
 }
 /// <summary>
 /// Update clears the notice 3 seconds after the latest call, so each new message restarts that
 /// timer.
 /// </summary>
 public void Notify(string value){notice.text=value;noticeUntil=Time.time+3;}
 void Update(){
  // Nothing runs until controls are ready and a canvas exists.
  if(!controls||!controls.Ready||!canvas)return;Show();UpdateSurvival();UpdateBreath();UpdateDock();UpdateTravel();UpdateCoreMenus();UpdateCamping();UpdateRealmMenu();UpdateChatScope();
  // Shortcuts are ignored while typing or while in Helvegr.
  if(!Typing){if(!(realm&&realm.InHelvegr)){if(Input.GetKeyDown(KeyCode.Return)&&Time.frameCount!=chatSentFrame)input.ActivateInputField();if(Input.GetKeyDown(KeyCode.C))Open(1);if(Input.GetKeyDown(KeyCode.B))ToggleBackpack();if(Input.GetKeyDown(KeyCode.P))OpenJournal(0);if(Input.GetKeyDown(KeyCode.N))OpenCore(2,true);if(Input.GetKeyDown(KeyCode.L))OpenJournal(1);if(Input.GetKeyDown(KeyCode.O))OpenJournal(2);if(Input.GetKeyDown(KeyCode.M))Open(2);
  // Unless the combat preview has consumed Escape, it closes one layer per press: auxiliary
  // windows, then the atlas with zoom reset, then the menu window. With nothing open, it calls
  // Open(3).
  if(Input.GetKeyDown(KeyCode.Escape)&&!(combatPreview&&combatPreview.EscapeConsumed)){if(AuxiliaryOpen)CloseAuxiliary();else if(worldMap.gameObject.activeSelf){worldMap.gameObject.SetActive(false);mapCamera.orthographicSize=70;}else if(window.gameObject.activeSelf)window.gameObject.SetActive(false);else Open(3);}
  for(int i=0;i<8;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))Cast(i);}}
  // Mana is measured against a fixed maximum of 100; a dead player shows empty health.
  var p=controls.world.player;healthMat.SetFloat("_Fill",controls.dead?0:p.Health/p.MaxHealth);manaMat.SetFloat("_Fill",p.Mana/100);
  hp.text=(controls.dead?0:Mathf.CeilToInt(p.Health)).ToString()+" / "+Mathf.CeilToInt(p.MaxHealth);mp.text=Mathf.CeilToInt(p.Mana).ToString()+" / 100";
  status.text=(controls.dead?"Fallen":controls.swimming?"Swimming":controls.state=="Idle"?"Ready":controls.state)+(survival.MockData?" · Survival preview":"");
  if(Time.time>noticeUntil)notice.text="";
  float[] timers={p.Cooldown,p.NovaCooldown,p.ThunderCooldown,p.IceCooldown,p.InvisCooldown,p.LightCooldown,p.PortalCooldown,p.HealCooldown};
  // Cooldown overlays update only when there is no combat preview. Times of 0.05 or less count as
  // ready, and 2.3 seconds shows as "3".
  for(int i=0;!combatPreview&&i<8;i++){cooldowns[i].text=timers[i]>.05f?Mathf.CeilToInt(timers[i]).ToString():"";shades[i].color=new Color(0,0,0,timers[i]>.05f?.65f:0);} 
  // The environment is looked up every frame; if it isn't found, the previously found Cozy modules
  // stay in use.
  var env=FindAnyObjectByType<RegionEnvironment>();if(env&&env.cozy){cozyTime=env.cozy.GetComponentInChildren<CozyTimeModule>(true);cozyWeather=env.cozy.GetComponentInChildren<CozyWeatherModule>(true);}
  // Hours 6 to 17 use the day icon. The sprite is rebuilt only when its texture changes, because
  // SetIcon creates a new sprite each time.
  if(cozyTime){var t=cozyTime.currentTime;clock.text=t.ToString()+(cozyTime.perennialProfile.pauseTime?" · fixed":"");var icon=Wiki(t.hours>=6&&t.hours<18?"day":"night");if(icon&&timeIcon.sprite?.texture!=icon)SetIcon(timeIcon,icon);}else clock.text="—";
  var current=cozyWeather?cozyWeather.ecosystem.currentWeather:null;string raw=current?current.name.ToLowerInvariant():"";
  // The lowercased weather name is matched by substring in order, so "Snow Storm" becomes snowfall
  // before the gale check. A name with no match is treated as clear sky.
  string mode=raw.Contains("blizzard")?"blizzard":raw.Contains("snow")?"snowfall":raw.Contains("rain")?"rainy":raw.Contains("gale")||raw.Contains("storm")?"gale":raw.Contains("cloud")||raw.Contains("fog")?"fog":"clear-sky";
  weather.text=!current?"—":mode=="fog"?"Cloudy":mode=="clear-sky"?"Clear":mode=="snowfall"?"Snow":mode=="rainy"?"Rain":mode=="gale"?"Gale":"Blizzard";
  var wIcon=Wiki(mode);if(current&&wIcon&&weatherIcon.sprite?.texture!=wIcon)SetIcon(weatherIcon,wIcon);
 }
 /// <summary>
 /// Creates a sprite covering the whole texture with a centred pivot and adds it to owned.
 /// </summary>
 void SetIcon(Image i,Texture2D tex){var s=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),Vector2.one*.5f);owned.Add(s);i.sprite=s;}
}}
