/*
 * Builds a heads-up display entirely from code on a screen-space overlay canvas and keeps it in
 * step with the player, vehicles, inventory, survival readout and weather every frame. Initialize
 * must run first: it records the static current instance, loads fonts and frame sprites, creates
 * the canvas, then builds each section in a fixed order, because later builders rely on fonts,
 * sprites and windows made earlier. Update runs only after controls report Ready; it refreshes
 * readouts and handles keyboard shortcuts, and LateUpdate then places the minimap camera, map
 * markers and portrait camera after movement. Every clickable or solid rectangle goes into blocks
 * for PointerBlocked, and every runtime asset goes into owned so OnDestroy can release it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeMex.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;

namespace MeldeMex.LorbeVia.RegionV6 {
/// <summary>
/// Unity runs this component's Update and LateUpdate after scripts with a lower execution order,
/// such as the default of 0, so the readouts see values those scripts set in the same frame.
/// </summary>
[DefaultExecutionOrder(300)]
public sealed class TravelHud : MonoBehaviour {
 static readonly Color Iron=new Color(.060f,.070f,.08f,.96f), Silver=new Color(.60f,.62f,.63f), TextColor=new Color(.88f,.88f,.84f), Gold=new Color(.85f,.71f,.43f);
 /// <summary>
 /// blocks lists the rectangles that count as HUD surface for PointerBlocked. owned collects the
 /// sprites, materials, fonts and render textures created at runtime so OnDestroy can destroy them.
 /// </summary>
 readonly List<RectTransform> blocks=new List<RectTransform>(); readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
 /// <summary>
 /// cooldowns and shades get one entry per action button, ten in all, but Update refreshes only the
 /// first eight. names is indexed by action slot 0 to 7 in the same order Cast uses for its ability
 /// calls.
 /// </summary>
 readonly List<TMP_Text> cooldowns=new List<TMP_Text>(); readonly List<Image> shades=new List<Image>(); readonly string[] names={"Arcane bolt","Frost nova","Thunder","Ice shard","Invisibility","Guiding light","Portal","Healing"};
 /// <summary>
 /// kinds maps an action slot to the number in its icon path: slot 2 (Thunder) loads Icons/spell_4.
 /// log holds the chat history as rich text, and SendChat trims it to its last four lines.
 /// </summary>
 readonly int[] kinds={0,1,4,5,6,7,2,3}; string log="<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
 /// <summary>
 /// canvas and root are public but are overwritten by Initialize, which creates both.
 /// </summary>
 public TravelControls controls; public Canvas canvas; public RectTransform root; RectTransform window, worldMap, regionMarker, regionImage;
 /// <summary>
 /// The regional corners are fractions (0 to 1) of the region image, and the world corners are
 /// world X/Z bounds. RegionalPosition maps between them: world (0, y, 0) gives (0.5, 0.5) inside
 /// the world box and so (0.275, 0.1925) on the image.
 /// </summary>
 public Vector2 regionalSouthWest = new Vector2(.13f,.085f), regionalNorthEast = new Vector2(.42f,.300f), worldSouthWest = new Vector2(-250f,-250f), worldNorthEast=new Vector2(250f,250f);
 public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
 public TravelSurvivalReadout survival;
 /// <summary>
 /// current is the last initialized instance, read by the static Typing and PointerBlocked members.
 /// OnDestroy clears it only if it still refers to that instance.
 /// </summary>
 static TravelHud current; TMP_FontAsset font, titleFont; Sprite panelFrame, slimFrame;
 TMP_Text hp,mp,clock,weather,notice,chat,status,windowTitle,windowText,regionPosition,bagCount,bagFooter,bagDetail,journalTitle,journalBody; TMP_InputField input;
 RectTransform boatMarker, dock, bagWindow, journalWindow, dockTip, travelPanel, travelCast, cargoWindow, coldArea, foodArea, protectionArea, tooltip, mapArrow, breathPanel;
 TMP_Text boatPosition, dockTipText, travelCastLabel, travelReadout, cargoText, coldLabel, foodLabel, protectionLabel, tooltipText, breathLabel;
 Image travelCastFill, coldFill, foodFill, timeIcon, weatherIcon, breathFill; Button leaveBoat, crewPreview;
 Camera mapCamera, portraitCamera; RenderTexture mapTexture, portraitTexture; Material healthMat, manaMat, disc;
 DistantLands.Cozy.CozyTimeModule cozyTime; DistantLands.Cozy.CozyWeatherModule cozyWeather;
 /// <summary>
 /// dockHints pairs each dock button with its hover text, and UpdateDock shows the first pair whose
 /// rectangle contains the mouse. bagItems and bagQuantities have exactly 40 entries, indexed by
 /// inventory slot.
 /// </summary>
 readonly List<(RectTransform rect,string text)> dockHints=new List<(RectTransform rect,string text)>(); readonly List<Image> bagItems=new List<Image>(); readonly List<TMP_Text> bagQuantities=new List<TMP_Text>(); readonly List<GameObject> spellRows=new List<GameObject>();
 /// <summary>
 /// journalSection is -1 while no journal section is open. An empty bagSelection means no slot has
 /// been picked, so UpdateDock shows a default line instead.
 /// </summary>
 int journalSection=-1; string bagSelection="";
 public bool BoatMarkerVisible => boatMarker && boatMarker.gameObject.activeSelf;
 public Vector2 BoatMarkerPosition => boatMarker ? boatMarker.anchoredPosition : Vector2.zero;
 /// <summary>
 /// Uses the same scaling as UpdateBoatMarker, so it can be compared with BoatMarkerPosition to
 /// check where the marker was placed.
 /// </summary>
 public Vector2 BoatMarkerExpected => controls.vehicles.boat ? Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position), regionImage.sizeDelta) : Vector2.zero;
 void BuildBoatMarker(){
  // The marker is parented to the region image and anchored at its bottom-left corner, because
  // Rect anchors at (0,0) by default. An anchoredPosition of image-fraction times image size
  // therefore lands on the right pixel.
  boatMarker=Rect(regionImage,"Your saved skiff",0,0,24,24); var m=boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
  m.color=new Color(.38f,.93f,1f); m.raycastTarget=false;
  var o=boatMarker.gameObject.AddComponent<Outline>(); o.effectColor=new Color(.02f,.08f,.10f,1); o.effectDistance=new Vector2(2,-2);
  // Taking the player arrow's sibling index moves the arrow one place later, so the gold arrow is
  // drawn over the skiff marker. The marker stays hidden until a boat is available.
  boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex()); boatMarker.gameObject.SetActive(false);
  boatPosition=Text(worldMap,"No skiff summoned",850,160,270,98,16,TextAlignmentOptions.TopLeft);
  boatPosition.textWrappingMode=TextWrappingModes.Normal;
 }
 void UpdateBoatMarker(){
  if(!boatMarker) return;
  var boat=controls.vehicles ? controls.vehicles.boat : null;
  // The marker counts as available only if a boat exists and is active in the hierarchy. Otherwise
  // the readout falls back to the placeholder text.
  bool available=boat && boat.gameObject.activeInHierarchy;
  boatMarker.gameObject.SetActive(available);
  if(!available){ boatPosition.text="No skiff summoned"; return; }
  Vector2 point=RegionalPosition(boat.transform.position);
  boatMarker.anchoredPosition=Vector2.Scale(point,regionImage.sizeDelta);
  // The second coordinate is 1 minus y, so it counts down from the top of the image: point (0.25,
  // 0.2) shows "25.0 / 80.0". The distance is measured from the hero in world metres.
  boatPosition.text="YOUR SKIFF · cyan boat\n"+(boat.Piloted?"Underway":"Moored")+" · "+Vector3.Distance(controls.Hero.position,boat.transform.position).ToString("F0")+" m away\n"+(point.x*100).ToString("F1")+" / "+((1-point.y)*100).ToString("F1");
 }
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so this is true when either the backpack or the journal
 /// window exists and is active.
 /// </summary>
 public bool AuxiliaryOpen => bagWindow && bagWindow.gameObject.activeSelf || journalWindow && journalWindow.gameObject.activeSelf;
 public void CloseAuxiliary(){
  if(bagWindow) bagWindow.gameObject.SetActive(false);
  if(journalWindow) journalWindow.gameObject.SetActive(false);
  // The journal section is reset so that OpenJournal's same-section check cannot mistake a closed
  // journal for an open one.
  journalSection=-1;
 }
 void BuildDock(){
  // Anchored to the bottom-right corner of the screen, so negative x moves the dock left from the
  // right edge.
  dock=Rect(root,"Bags and shortcuts",-170,77,316,126,new Vector2(1,0)); blocks.Add(dock);
  Fill(dock,"Dock shadow",158,63,316,126,new Color(.025f,.035f,.043f,.78f));
  MetalFrame(dock,322,130);
  string[] tips={"Character · C","Spellbook · P","Quest log · L","World atlas · M","Social · O","Game menu · Escape"};
  string[] glyphs={"C","P","L","M","O","Esc"}; string[] emblems={"hero","","","map","","menu"};
  // index is copied per iteration so each lambda captures its own value. Button 0 opens the
  // character window, 3 toggles the atlas and 5 opens controls; 1, 2 and 4 open journal sections
  // 0, 1 and 2.
  for(int i=0;i<6;i++){ int index=i; var b=Button(dock,"",26+i*53,98f,40f,40f,()=>{
      if(index==0)Open(1); else if(index==3)Open(2); else if(index==5)Open(3); else OpenJournal(index==1?0:index==2?1:2); });
   b.name=$"Shortcut {tips[i]}"; MetalFrame(b.transform,44,44);
   if(emblems[i]!="") DockArt(b.transform,Resources.Load<Texture2D>("Icons/menu_"+emblems[i]),0,5,27,27);
   else { var e=Rect(b.transform,"Shortcut emblem",0,5,25,25,Vector2.one*.5f).gameObject.AddComponent<TravelDockGlyph>(); e.kind=index==1?0:index==2?1:2; e.color=Gold; e.raycastTarget=false; }
   Text(b.transform,glyphs[i],0,-13f,38,14,10,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);
   dockHints.Add((b.GetComponent<RectTransform>(),tips[i]));
  }
  var backpack=Button(dock,"",43f,33f,60f,45f,ToggleBackpack);
  backpack.name="Backpack button"; MetalFrame(backpack.transform,66,51); DockArt(backpack.transform,Resources.Load<Texture2D>("Icons/menu_bag"),-9,3,31,31);
  Text(backpack.transform,"B",20,13,16,16,11,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);
  bagCount=Text(backpack.transform,"0 / 40",4,-15,58,15,10,TextAlignmentOptions.Center,anchor:Vector2.one*.5f);
  dockHints.Add((backpack.GetComponent<RectTransform>(),"Backpack · B\n40 spaces in the existing inventory"));
  for(int s=0;s<4;s++){ int slot=s+1;
   // The backpack is opened only when it is closed, since ToggleBackpack would otherwise close it.
   // The selection is set afterwards because ToggleBackpack clears bagSelection.
   var bag=Button(dock,"",107+s*56,33f,44,45,()=>{ if(!bagWindow.gameObject.activeSelf) ToggleBackpack(); bagSelection="Bag slot "+slot+" · No bag equipped"; });
   bag.name="Empty bag slot "+slot; MetalFrame(bag.transform,48,51);
   DockArt(bag.transform,Resources.Load<Texture2D>("Icons/menu_bag"),0,4,28,28).color=new Color(.45f,.48f,.50f,.40f);
   Text(bag.transform,"+",0,3,30,30,19,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);
   Text(bag.transform,slot.ToString(),0,-14,30,16,10,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);
   dockHints.Add((bag.GetComponent<RectTransform>(),$"Additional bag slot {slot}\nNo bag equipped"));
  }
 }
 /// <summary>
 /// Art anchors at the parent's bottom-left, so DockArt re-anchors at the centre and x, y become
 /// offsets from the middle of the button.
 /// </summary>
 Image DockArt(Transform parent,Texture2D texture,float x,float y,float w,float h){
  var art=Art(parent,texture,x,y,w,h); art.rectTransform.anchorMin=art.rectTransform.anchorMax=Vector2.one*.5f; return art;
 }
 RectTransform AuxiliaryWindow(string name,float x,float y,float w,float h,Vector2 anchor){
  // The backing is placed at (w/2, h/2) because children anchor at the window's bottom-left. The
  // frame is 8 units larger on each axis so it surrounds the edge.
  var r=Rect(root,name,x,y,w,h,anchor); blocks.Add(r); Fill(r,"Dark iron backing",w/2,h/2,w,h,new Color(.025f,.034f,.040f,.98f)); MetalFrame(r,w+8,h+8); return r;
 }
 void BuildAuxiliaryWindows(){
  bagWindow=AuxiliaryWindow("Backpack window",-253,376,470,460,new Vector2(1,0));
  Text(bagWindow,"BACKPACK",172,422,260,35,23,TextAlignmentOptions.Left,Gold);
  Button(bagWindow,"Close",398,422,80,28,()=>bagWindow.gameObject.SetActive(false));
  Text(bagWindow,"Carried items",235,378,380,27,15,TextAlignmentOptions.Center,Silver);
  for(int i=0;i<40;i++){
   // The grid is 8 columns by 5 rows at a 48-unit pitch: slot 10 sits in column 2, row 1, at (161,
   // 278).
   int slot=i; var slotButton=Button(bagWindow,"",65+(i%8)*48,326-(i/8)*48,42,42,()=>SelectBagItem(slot)); slotButton.name="Inventory slot "+i;
   Fill(slotButton.transform,"Slot lower edge",0,-20,42,1,Silver,Vector2.one*.5f);
   var item=Rect(slotButton.transform,"Item emblem",0,0,26,26,Vector2.one*.5f).gameObject.AddComponent<Image>(); item.color=Silver; item.raycastTarget=false; item.gameObject.SetActive(false); bagItems.Add(item);
   bagQuantities.Add(Text(slotButton.transform,"",8,-10,28,15,11,TextAlignmentOptions.Right,anchor:Vector2.one*.5f));
  }
  bagFooter=Text(bagWindow,"",235,82,420,24,14,TextAlignmentOptions.Center,Gold);
  bagDetail=Text(bagWindow,"",235,42,420,52,14,TextAlignmentOptions.Center); bagDetail.textWrappingMode=TextWrappingModes.Normal;
  bagWindow.gameObject.SetActive(false);

  journalWindow=AuxiliaryWindow("Journal window",0,25,610,500,Vector2.one*.5f);
  journalTitle=Text(journalWindow,"SPELLBOOK",282,460,470,40,25,TextAlignmentOptions.Center,Gold);
  Button(journalWindow,"Close",548,460,80,28,CloseAuxiliary);
  journalBody=Text(journalWindow,"",305,258,540,320,17,TextAlignmentOptions.TopLeft); journalBody.textWrappingMode=TextWrappingModes.Normal;
  // Two columns by four rows: slot 5 lands in row 2, column 1, at (445, 243). slot is copied so
  // each click reports its own spell.
  for(int i=0;i<8;i++){ int slot=i; int row=i/2; int col=i%2;
   var rowButton=Button(journalWindow,"",160+col*285,395-row*76,258,64,()=>Notify(names[slot]+" · Use action slot "+(slot+1)));
   rowButton.name="Spellbook "+names[i]; DockArt(rowButton.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[i]),-99,0,40,40);
   Text(rowButton.transform,names[i],24,10,170,27,15,TextAlignmentOptions.Left,Gold,Vector2.one*.5f);
   Text(rowButton.transform,"Action slot "+(i+1),24,-14,170,22,12,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);
   spellRows.Add(rowButton.gameObject);
  }
  Text(journalWindow,"",305,55,535,25,14,TextAlignmentOptions.Center);
  journalWindow.gameObject.SetActive(false);

  // The dock tooltip reuses the window styling but is taken back out of blocks, so hovering it
  // does not count as HUD surface for PointerBlocked.
  dockTip=AuxiliaryWindow("Dock tooltip",-184,189,342,84,new Vector2(1,0)); blocks.Remove(dockTip);
  dockTipText=Text(dockTip,"",171,42,312,66,14); dockTipText.textWrappingMode=TextWrappingModes.Normal;
  dockTip.gameObject.SetActive(false);
 }
 /// <summary>
 /// open is read before CloseAuxiliary hides the bag. The character window and atlas are closed as
 /// well, and the selection is cleared so a reopened bag starts with its default text.
 /// </summary>
 public void ToggleBackpack(){ bool open=!bagWindow.gameObject.activeSelf; CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false); bagSelection=""; bagWindow.gameObject.SetActive(open); }
 public void OpenJournal(int section){
  // same is read before everything is closed, so a second press of the open section closes the
  // journal, while another section switches to it.
  bool same=journalWindow.gameObject.activeSelf && journalSection==section; CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
  if(same) return; journalSection=section; journalWindow.gameObject.SetActive(true);
  // The spell rows belong only to the spellbook (section 0), and the body text is hidden there.
  // Section 1 is the quest log, and any other value gets the social text.
  foreach(var row in spellRows)row.SetActive(section==0);
  journalTitle.text=section==0?"SPELLBOOK":section==1?"QUEST LOG":"SOCIAL"; journalBody.gameObject.SetActive(section!=0);
  journalBody.text=section==1?"WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available.":"LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
 }
 /// <summary>
 /// A slot past the end of the inventory array, or holding null, reads "Empty inventory slot".
 /// Otherwise the catalogue name and count are shown, for example "… ×3".
 /// </summary>
 void SelectBagItem(int slot){ var items=NetworkWorld.InventoryItems; bagSelection=items!=null&&slot<items.Length&&items[slot]!=null?ItemCatalog.Name(items[slot].id)+" ×"+items[slot].count:"Empty inventory slot"; }
 void UpdateDock(){
  var items=NetworkWorld.InventoryItems; int filled=0;
  // A stack count is printed only above 1, so single items show just the tinted emblem.
  for(int i=0;i<40;i++){ bool has=items!=null&&i<items.Length&&items[i]!=null; bagItems[i].gameObject.SetActive(has); bagQuantities[i].text=has&&items[i].count>1?items[i].count.ToString():""; if(has){filled++;bagItems[i].color=ItemCatalog.Tint(items[i].id);} }
  bagCount.text=filled+" / 40"; bagFooter.text=NetworkWorld.Active?"Gold "+NetworkWorld.Gold+"   ·   "+filled+" / 40 spaces":"Offline inventory · "+filled+" / 40 spaces";
  // The inspect line prefers an explicit selection, then an empty-bag message when no slot is
  // filled, and otherwise a prompt to select.
  bagDetail.text=bagSelection.Length>0?bagSelection:filled==0?"Your backpack is empty.":"Select an item to inspect it.";
  // Input.mousePosition is tested without a camera, which matches the screen-space overlay canvas.
  // The first hint that contains the mouse supplies the text.
  bool hovering=false; foreach(var h in dockHints) if(RectTransformUtility.RectangleContainsScreenPoint(h.rect,Input.mousePosition)){hovering=true;dockTipText.text=h.text;break;}
  // The hint is suppressed while the atlas, the character window or any auxiliary window is open.
  dockTip.gameObject.SetActive(hovering&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf&&!AuxiliaryOpen);
 }
 void BuildTravel(){
  // Anchored to the bottom-left of the screen, above the chat area.
  travelPanel=Rect(root,"Travel controls",173,249,310,112,new Vector2(0,0)); blocks.Add(travelPanel);
  Fill(travelPanel,"Travel backing",155,56,310,112,Iron); MetalFrame(travelPanel,316,118);
  Button(travelPanel,"Wolf · Z",60,79,99,30,()=>controls.vehicles.BeginMount());
  Button(travelPanel,"Skiff · R",173,79,108,30,()=>controls.vehicles.SummonBoat());
  Button(travelPanel,"Cargo",269,79,69,30,ToggleCargo);
  leaveBoat=Button(travelPanel,"Leave · Space",77,40,140,29,()=>controls.vehicles.LeaveBoat());
  crewPreview=Button(travelPanel,"Test second rower",230,40,146,29,()=>controls.vehicles.ToggleTestCompanion());
  travelReadout=Text(travelPanel,"Right-click a nearby skiff to board",155,11,295,19,11,TextAlignmentOptions.Center,Silver);
  travelCast=Rect(root,"Travel interaction bar",0,301,365,47,new Vector2(.5f,0)); MetalFrame(travelCast,373,55);
  // The fill's pivot is moved to its left edge so a change in width grows or shrinks it from the
  // right.
  Fill(travelCast,"Cast backing",182,23,365,47,Iron); travelCastFill=Fill(travelCast,"Boarding progress",2,4,357,8,Gold); travelCastFill.rectTransform.pivot=new Vector2(0,.5f);
  travelCastLabel=Text(travelCast,"",182,29,345,31,17,TextAlignmentOptions.Center,Gold); travelCast.gameObject.SetActive(false);
  cargoWindow=AuxiliaryWindow("Skiff cargo",0,45,470,330,Vector2.one*.5f);
  Text(cargoWindow,"SKIFF CARGO",200,292,340,38,22,TextAlignmentOptions.Center,Gold);
  Button(cargoWindow,"Close",408,292,78,29,()=>cargoWindow.gameObject.SetActive(false));
  cargoText=Text(cargoWindow,"",235,160,416,212,16,TextAlignmentOptions.TopLeft); cargoText.textWrappingMode=TextWrappingModes.Normal; cargoWindow.gameObject.SetActive(false);
 }
 void ToggleCargo(){
  // Cargo can be inspected only when a boat exists and the player is within reach of it or already
  // rowing. Otherwise a notice is shown and the window is left unchanged.
  var boat=controls.vehicles.boat; if(!boat || (!controls.vehicles.WithinReach()&&controls.vehicles.mode!=TravelVehicles.Mode.Rowing)){Notify("Move near your boat to inspect cargo.");return;}
  cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
  // The text is rebuilt on every toggle, including the one that closes the window, and each hold
  // entry becomes its own line.
  cargoText.text=(boat.Contents.Count==0?"Your skiff's hold is empty.":string.Join("\n",boat.Contents.Select(c=>c.item+" × "+c.count)))+"\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
 }
 void UpdateTravel(){
  var v=controls.vehicles; if(!v || !travelPanel) return;
  // Leave and second-rower buttons only respond while rowing.
  bool rowing=v.mode==TravelVehicles.Mode.Rowing; leaveBoat.interactable=crewPreview.interactable=rowing;
  // The bar is 357 units wide at full progress: a castProgress of 0.5 gives 178.5.
  travelCast.gameObject.SetActive(v.Casting); travelCastFill.rectTransform.sizeDelta=new Vector2(357*v.castProgress,8);
  // Remaining time is (1 − progress) times the duration for the current mode: the boarding
  // duration while boarding, otherwise the mount duration. At progress 0.25 of a 4-second cast
  // this shows "3.0 s".
  travelCastLabel.text=v.CastLabel+" · "+((1-v.castProgress)*(v.mode==TravelVehicles.Mode.Boarding?v.boardingSeconds:v.mountCastSeconds)).ToString("F1")+" s";
  // The readout depends on mode: rowing shows the crew and speed text, mounted shows a dazed
  // countdown or the dismount hint, and anything else shows the boarding hint.
  travelReadout.text=rowing?(v.CompanionTest?"Two rowers · local crew preview · 3.5× swim":"Solo rower · 2.5× swimming speed"):v.mode==TravelVehicles.Mode.Mounted?(v.DazedFor>0?"Dazed · "+v.DazedFor.ToString("F1")+" s":"Mounted · Z to dismount"):"Right-click a nearby skiff to board";
 }
 /// <summary>
 /// True only while the chat input has keyboard focus. Update uses it to ignore shortcut keys while
 /// typing.
 /// </summary>
 public static bool Typing => current && current.input && current.input.isFocused;
 /// <summary>
 /// False when there is no instance or its canvas is missing or disabled. Otherwise true when the
 /// mouse lies over any active rectangle in blocks, and destroyed entries are skipped.
 /// </summary>
 public static bool PointerBlocked(){ var t=current; if(!t||!t.canvas||!t.canvas.enabled)return false; return t.blocks.Any(r=>r&&r.gameObject.activeInHierarchy&&RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition)); }
 RectTransform Rect(Transform parent,string name,float x,float y,float w,float h,Vector2? anchor=null){
  var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent,false);
  // The anchor defaults to the parent's bottom-left and the pivot is always centred, so (x, y)
  // gives the centre of the rectangle relative to that anchor.
  Vector2 a=anchor??Vector2.zero; r.anchorMin=r.anchorMax=a; r.pivot=Vector2.one*.5f; r.anchoredPosition=new Vector2(x,y); r.sizeDelta=new Vector2(w,h); return r;
 }
 Image Fill(Transform p,string n,float x,float y,float w,float h,Color c,Vector2? a=null){ var i=Rect(p,n,x,y,w,h,a).gameObject.AddComponent<Image>(); i.color=c; i.raycastTarget=false; return i; }
 TMP_Text Text(Transform p,string value,float x,float y,float w,float h,float size=16,TextAlignmentOptions align=TextAlignmentOptions.Center,Color? color=null,Vector2? anchor=null,bool heading=false){
  // Height is raised to at least 1.6 times the font size: size 19 with h 18 becomes 30.4. Sizes of
  // 18 and above, or heading text, use the title font.
  var t=Rect(p,value,x,y,w,Mathf.Max(h,size*1.6f),anchor).gameObject.AddComponent<TextMeshProUGUI>(); t.font=size>=18||heading?titleFont:font; t.text=value; t.fontSize=size; t.alignment=align;
  t.color=color??TextColor; t.raycastTarget=false; t.textWrappingMode=TextWrappingModes.NoWrap; t.overflowMode=TextOverflowModes.Ellipsis; t.outlineWidth=.09f; t.outlineColor=new Color32(0,0,0,242); if(size>=18||heading)t.characterSpacing=1.2f; return t;
 }
 Image Art(Transform p,Texture2D tex,float x,float y,float w,float h,Rect? crop=null){
  var img=Fill(p,tex?tex.name:"art",x,y,w,h,Color.white);
  if(tex){ var r=crop??new Rect(0,0,tex.width,tex.height); if(crop!=null){ // Crop rectangles are given against 2056×765 artwork.
    // Each crop value is scaled by the texture's actual size: on a texture 1028 pixels wide, a
    // crop width of 2056 becomes 1028.
    float sx=tex.width/2056f, sy=tex.height/765f; r=new Rect(r.x*sx,r.y*sy,r.width*sx,r.height*sy); }
   // The sprite is registered in owned. With no texture the image is made fully transparent rather
   // than removed.
   var s=Sprite.Create(tex,r,Vector2.one*.5f,100f,0,SpriteMeshType.FullRect); owned.Add(s); img.sprite=s; } else img.color=Color.clear;
  return img;
 }
 Button Button(Transform p,string name,float x,float y,float w,float h,Action action){
  // The backing image is the only raycast target in the button, and every button is added to
  // blocks at the end.
  var img=Fill(p,name,x,y,w,h,Iron); img.raycastTarget=true; var b=img.gameObject.AddComponent<Button>(); b.targetGraphic=img;
  // A highlight above 1 brightens the base colour when the pointer hovers.
  var c=b.colors; c.highlightedColor=new Color(1.35f,1.35f,1.35f); c.pressedColor=new Color(.7f,.8f,.9f); b.colors=c;
  b.onClick.AddListener(()=>action());
  // Only named buttons at least 70 wide get the metal frame; the rest get a one-unit silver top
  // edge.
  if(w>=70 && name.Length>0) MetalFrame(img.transform,w+8,h+8); else Fill(img.transform,"top edge",0,h/2-1,w,1,Silver,Vector2.one*.5f);
  // Names of ten characters or fewer are drawn upper-case at 13 in the title font ("Close" becomes
  // "CLOSE"). Longer names stay mixed-case at 15. An empty name still adds an empty label.
  bool terse=name.Length<=10;
  Text(img.transform,terse?name.ToUpperInvariant():name,0,0,w-12,h,terse?13:15,TextAlignmentOptions.Center,Gold,Vector2.one*.5f,terse);
  blocks.Add(img.rectTransform); return b;
 }
 /// <summary>
 /// Materials are registered in owned so OnDestroy releases them.
 /// </summary>
 Material Mat(Shader shader){var m=new Material(shader);owned.Add(m);return m;}
 /// <summary>
 /// Draws a texture through the shared disc material, which is used for both the minimap and the
 /// portrait.
 /// </summary>
 RawImage Round(Transform p,string name,Texture tex,float x,float y,float size){var r=Rect(p,name,x,y,size,size);var i=r.gameObject.AddComponent<RawImage>();i.texture=tex;i.material=disc;i.raycastTarget=false;return i;}
 Texture2D Wiki(string name){ return Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/"+name); }
 RectTransform Pointer(Transform parent,float x,float y,float size){ var r=Rect(parent,"Player heading",x,y,size,size);var p=r.gameObject.AddComponent<TravelMapPointer>();p.color=new Color(1,.86f,.28f);p.raycastTarget=false;var o=r.gameObject.AddComponent<Outline>();o.effectColor=new Color(0,0,0,.9f);o.effectDistance=new Vector2(1.2f,-1.2f);return r; }
 public void Show(){if(canvas)canvas.enabled=true;}
 public void Initialize(TravelControls c){
  // Fonts must exist before any Text call, and every builder below depends on them. Both are
  // registered in owned.
  controls=c;current=this;font=HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));owned.Add(font);titleFont=HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));owned.Add(titleFont);
  // Both frame sprites are cut from one sheet with 9-slice borders, so corners keep their size
  // when MetalFrame and BuildBreath stretch them.
  var ui=Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames"); panelFrame=Sprite.Create(ui,new Rect(634,789,612,248),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(70,55,70,55)); slimFrame=Sprite.Create(ui,new Rect(631,260,623,116),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(80,32,80,32)); owned.Add(panelFrame);owned.Add(slimFrame);
  // The canvas scales against a 1600×900 reference and blends width and height matching equally.
  // An EventSystem is created only when the scene has none, so buttons and the input field can
  // receive events.
  var g=new GameObject("RUNEWARD HUD v06",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));canvas=g.GetComponent<Canvas>();root=(RectTransform)g.transform;canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=55;var scaler=g.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1600,900);scaler.matchWidthOrHeight=.5f;if(!UnityEngine.Object.FindAnyObjectByType<EventSystem>())new GameObject("HUD EventSystem",typeof(EventSystem),typeof(StandaloneInputModule));
  disc=Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc"));disc.SetFloat("_Vignette",.15f);
  // An existing survival readout on this object is reused, otherwise one is added.
  survival=GetComponent<TravelSurvivalReadout>(); if(!survival)survival=gameObject.AddComponent<TravelSurvivalReadout>(); if(survival.MockData&&!survival.HasData)survival.SetPreview(false);
  // The build order matters: Bottom creates the notice text that Notify writes to, and Menus
  // creates the dock, atlas, windows and travel panel. The Cozy modules found here may be replaced
  // each frame in Update.
  Bottom();Portrait();Map();Panels();Menus();BuildTooltip();BuildBreath();cozyTime=UnityEngine.Object.FindAnyObjectByType<DistantLands.Cozy.CozyTimeModule>();cozyWeather=UnityEngine.Object.FindAnyObjectByType<DistantLands.Cozy.CozyWeatherModule>();
 }
 /// <summary>
 /// The pivot is set to the bottom edge, so y = 12 is the gap between the bar and the bottom of the
 /// screen.
 /// </summary>
 void Bottom(){ var action=Rect(root,"Connected action bar",0,12,880,210,new Vector2(.5f,0));action.pivot=new Vector2(.5f,0);blocks.Add(action);
  // Health and mana get separate material instances from the same shader so each orb's _Fill value
  // can be set independently.
  healthMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));healthMat.SetColor("_Color",new Color(.46f,.018f,.018f));manaMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));manaMat.SetColor("_Color",new Color(.014f,.12f,.50f));Fill(action,"Health",96,104,125,125,Color.white).material=healthMat;Fill(action,"Mana",784,104,125,125,Color.white).material=manaMat;
  // Ten buttons are spaced 52.25 apart. Only the first eight get spell art, whose anchorMax is set
  // through the button's last child, the art just added, so the icon is centred. Every button gets
  // a shade and a cooldown label.
  for(int i=0;i<10;i++){int k=i;float x=205+i*52.25f;var b=Button(action,"",x,72,43,43,()=>Cast(k));if(i<8){var a=Art(b.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[i]),0,0,40,40);a.rectTransform.anchorMin=Vector2.one*.5f;b.transform.GetChild(b.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;} var shade=Fill(b.transform,"Cooldown",0,0,41,41,new Color(0,0,0,0),Vector2.one*.5f);shades.Add(shade);cooldowns.Add(Text(b.transform,"",0,0,42,42,19,TextAlignmentOptions.Center,anchor:Vector2.one*.5f));}
  // The bar artwork is added after the buttons, so it is drawn over them. Fill turns its raycast
  // target off, so clicks still reach the buttons underneath.
  Art(action,barArt,440,105,880,210,new Rect(0,160,2056,490));
  // Key labels read 1 to 9 and then 0 for the tenth slot.
  for(int i=0;i<10;i++)Text(action,i==9?"0":(i+1).ToString(),205+i*52.25f,42,40,18,12,TextAlignmentOptions.Center);
  hp=Text(action,"100 / 100",96,104,119,26,15,TextAlignmentOptions.Center);mp=Text(action,"100 / 100",784,104,119,26,15,TextAlignmentOptions.Center);
  // The notice is parented to root rather than the bar, anchored bottom-centre above it.
  Text(action,"Level 1",440,26,450,20,12,TextAlignmentOptions.Center,Gold);notice=Text(root,"",0,242,740,32,18,TextAlignmentOptions.Center,Gold,new Vector2(.5f,0));
 }
 void BuildBreath(){
  breathPanel=Rect(root,"Breath meter",0,-156,360,64,new Vector2(.5f,1));
  Fill(breathPanel,"Breath inset",180,22,302,22,new Color(.02f,.055f,.060f,.94f));
  // The pivot is moved to the left so the air bar shrinks toward its left end.
  breathFill=Fill(breathPanel,"Air remaining",30,22,300,18,new Color(.10f,.38f,.45f)); breathFill.rectTransform.pivot=new Vector2(0,.5f);
  Fill(breathFill.transform,"Air sheen",0,6,300,2,new Color(.49f,.80f,.82f,.46f),new Vector2(0,.5f)).rectTransform.pivot=new Vector2(0,.5f);
  // The engraved frame is sliced with an empty centre so the fill shows through.
  var glass=Fill(breathPanel,"Engraved breath frame",180,22,360,44,Color.white);glass.sprite=slimFrame;glass.type=Image.Type.Sliced;glass.pixelsPerUnitMultiplier=2;glass.fillCenter=false;
  breathLabel=Text(breathPanel,"BREATH",180,54,340,26,18,TextAlignmentOptions.Center,Gold);breathLabel.characterSpacing=1.3f;breathPanel.gameObject.SetActive(false);
 }
 void UpdateBreath(){
  // Shown while submerged, or until air is within 0.05 of capacity after surfacing, and always
  // hidden when the player is dead.
  var b=controls.breath; bool visible=!controls.dead&&(controls.submerged||b.remaining<b.capacity-.05f); breathPanel.gameObject.SetActive(visible);
  // Bar and sheen are both sized to 300 times the air fraction: 0.5 gives 150 units.
  if(!visible)return; breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*b.Fraction);
  breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*b.Fraction);
  // Below 20 % air the bar turns orange-red.
  breathFill.color=b.Fraction<.2f?new Color(.72f,.22f,.08f):new Color(.18f,.56f,.64f);
  // The label shows drowning first, then whole seconds left (rounded up) while submerged,
  // otherwise the recovery text.
  breathLabel.text=b.IsDrowning?"DROWNING":controls.submerged?"BREATH · "+Mathf.CeilToInt(b.remaining)+"s":"CATCHING BREATH";
 }
 void MetalFrame(Transform p,float width,float height){var f=Fill(p,"Carved iron frame",0,0,width,height,new Color(.90f,.93f,.95f),Vector2.one*.5f);f.sprite=panelFrame;f.type=Image.Type.Sliced;f.pixelsPerUnitMultiplier=4;f.fillCenter=false;}
 void Portrait(){
  // Anchored and pivoted at the top-left, so children use negative y to move down.
  var area=Rect(root,"Player frame",18,-18,340,130,new Vector2(0,1));area.pivot=new Vector2(0,1);blocks.Add(area);
  // The portrait camera renders into a 256×256 texture that is drawn through the disc material,
  // and the ring artwork is drawn over it.
  portraitTexture=new RenderTexture(256,256,16){name="Viking portrait",antiAliasing=2};owned.Add(portraitTexture);var portrait=Round(area,"Live Viking portrait",portraitTexture,55,-55,82);portrait.rectTransform.anchorMin=portrait.rectTransform.anchorMax=new Vector2(0,1);var ring=Art(area,ringArt,55,-55,109,109);ring.rectTransform.anchorMin=ring.rectTransform.anchorMax=new Vector2(0,1);
  Text(area,"Viking",198,-18,166,36,20,TextAlignmentOptions.Left,Gold,new Vector2(0,1));
  SurvivalBar(area,"Cold",coldArt,-52,new Color(.20f,.52f,.69f),out coldArea,out coldFill,out coldLabel);
  SurvivalBar(area,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f),out foodArea,out foodFill,out foodLabel);
  // The protection box is added to blocks so it counts as HUD surface like the bars.
  protectionArea=Rect(area,"Cold protection",393,-52,67,30,new Vector2(0,1));blocks.Add(protectionArea);
  Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron);var shield=Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<TravelShield>();shield.color=Silver;shield.raycastTarget=false;
  protectionLabel=Text(protectionArea,"—",43,15,34,26,13);
  status=Text(area,"Ready",233,-119,236,24,14,TextAlignmentOptions.Left,Silver,new Vector2(0,1));Text(area,"1",55,-103,36,24,16,TextAlignmentOptions.Center,Gold,new Vector2(0,1));
  // The camera sees only layer 29, and its clip range of 0.025 to 1.7 limits it to a close-up.
  // LateUpdate aims it at the character's head each frame.
  portraitCamera=new GameObject("New Viking portrait camera").AddComponent<Camera>();portraitCamera.targetTexture=portraitTexture;portraitCamera.clearFlags=CameraClearFlags.SolidColor;portraitCamera.backgroundColor=new Color(.075f,.09f,.105f);portraitCamera.fieldOfView=26;portraitCamera.nearClipPlane=.025f;portraitCamera.farClipPlane=1.7f;portraitCamera.cullingMask=1<<29;portraitCamera.allowHDR=false;
 }
 void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text){
  // The indicator is 198 + 38 = 236 units wide, the same as its metal rim.
  area=Rect(parent,label+" indicator",233,y,198+38,27,new Vector2(0,1));blocks.Add(area);Fill(area,"Metal rim",118,13.5f,236,27,new Color(.31f,.34f,.36f));Fill(area,"Inset",118,13.5f,232,23,Iron);
  // A full bar is 201 units wide, with its pivot on the left so it shrinks from the right.
  fill=Fill(area,label+" fill",29,13.5f,201,17,color);fill.rectTransform.pivot=new Vector2(0,.5f);
  // The Hunger label selects the food glyph and gold tint; any other label gets the cold glyph.
  var glyph=Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<TravelSurvivalGlyph>();glyph.food=label=="Hunger";glyph.color=label=="Hunger"?Gold:new Color(.56f,.81f,.96f);glyph.raycastTarget=false;
  Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));
  text=Text(area,label+" —",134,13.5f,193,25,13,TextAlignmentOptions.Left);
 }
 void BuildTooltip(){
  tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1));tooltip.pivot=new Vector2(0,1);Fill(tooltip,"Tooltip metal",179,77,358,154,Silver);Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);
  tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft);tooltipText.textWrappingMode=TextWrappingModes.Normal;tooltip.gameObject.SetActive(false);
 }
 void UpdateSurvival(){
  bool Over(RectTransform r)=>RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);bool has=survival&&survival.HasData;
  // Values are clamped to 0 to 1 before scaling the 201-unit bars. With no data both bars are
  // empty.
  coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(has?Mathf.Clamp01(survival.ColdExposure):0));foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(has?Mathf.Clamp01(survival.FoodRemaining):0));
  // A cold exposure of 0.37 shows "Cold · 37%". Without data each label shows a dash.
  coldLabel.text=has?"Cold · "+(survival.ColdExposure*100).ToString("0")+"%":"Cold —";foodLabel.text=has?"Hunger · "+survival.HungerStage:"Hunger —";protectionLabel.text=has?survival.ProtectionPoints.ToString("0"):"—";
  coldLabel.color=has&&survival.ColdDanger?new Color(1,.56f,.32f):TextColor;foodLabel.color=has&&survival.HungerDanger?new Color(1,.56f,.32f):TextColor;
  // The tooltip opens when the mouse is over either bar or the protection box, unless the atlas or
  // character window is open.
  bool hoverCold=Over(coldArea),hoverFood=Over(foodArea),hoverProt=Over(protectionArea);bool show=(hoverCold||hoverFood||hoverProt)&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf;tooltip.gameObject.SetActive(show);
  // Without data a generic explanation is shown. Otherwise hover is checked in priority order:
  // protection, then cold, and hunger last.
  if(show)tooltipText.text=!has?"Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs.":hoverProt?"Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors:hoverCold?"Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors:"Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100).ToString("0")+"%\n"+survival.Factors;
 }
 void Map(){
  // Anchored to the top-right. The minimap texture is 512×512 and is registered in owned.
  var area=Rect(root,"Runic minimap",-152,-194,280,288,new Vector2(1,1));blocks.Add(area);mapTexture=new RenderTexture(512,512,16){name="Live Saltrock minimap",antiAliasing=2};owned.Add(mapTexture);
  Round(area,"Map",mapTexture,140,146,207);Art(area,ringArt,140,146,270,270);mapArrow=Pointer(area,140,146,22);timeIcon=Art(area,Wiki("day"),251,40,26,26);weatherIcon=Art(area,Wiki("fog"),29,40,26,26);clock=Text(area,"",229,13,110,22,12);weather=Text(area,"",58,13,102,22,13,TextAlignmentOptions.Left);Text(area,"Whalebone Shore",140,316,280,30,18,TextAlignmentOptions.Center,Gold).name="Location title";
  // Minus widens the view by 20 up to a size of 180, and plus narrows it by 20 down to 25, so from
  // 70 minus gives 90. mapCamera is read when clicked, after it has been created below.
  Button(area,"−",244,90,23,23,()=>mapCamera.orthographicSize=Mathf.Min(180,mapCamera.orthographicSize+20));Button(area,"+",244,118,23,23,()=>mapCamera.orthographicSize=Mathf.Max(25,mapCamera.orthographicSize-20));
  // The camera sees only layer 29. LateUpdate keeps it 120 units above the hero looking straight
  // down, inside the 210 far plane.
  mapCamera=new GameObject("Norse HUD map camera").AddComponent<Camera>();mapCamera.orthographic=true;mapCamera.orthographicSize=70;mapCamera.targetTexture=mapTexture;mapCamera.nearClipPlane=.1f;mapCamera.farClipPlane=210;mapCamera.cullingMask=1<<29;mapCamera.clearFlags=CameraClearFlags.SolidColor;mapCamera.backgroundColor=new Color(.10f,.15f,.17f);mapCamera.allowHDR=false;
 }
 void Panels(){
  var quest=Rect(root,"Quest tracker",-158,-401,282,104,new Vector2(1,1));blocks.Add(quest);
  Fill(quest,"Quest shade",141,52,282,104,new Color(.025f,.03f,.035f,.63f)); Text(quest,"QUEST LOG",141,84,258,27,15,TextAlignmentOptions.Left,Gold); Text(quest,"No tracked quests",141,48,258,32,14,TextAlignmentOptions.Left,Silver);
  var chatArea=Rect(root,"Local chat",18,20,310,165,new Vector2(0,0)); chatArea.pivot=new Vector2(0,0); blocks.Add(chatArea);
  Fill(chatArea,"Chat shade",155,82,310,165,new Color(.018f,.025f,.030f,.64f));Text(chatArea,"Local",48,147,75,25,14,TextAlignmentOptions.Center,Gold);chat=Text(chatArea,log,155,84,282,94,14,TextAlignmentOptions.TopLeft);chat.textWrappingMode=TextWrappingModes.Normal;
  // The input field is attached to the image, which is made a raycast target so it can be clicked.
  var inputArea=Fill(chatArea,"Chat input",155,20,286,30,new Color(.025f,.035f,.045f,.9f)); inputArea.raycastTarget=true; input=inputArea.gameObject.AddComponent<TMP_InputField>();
  var text=Text(inputArea.transform,"",0,0,268,28,14,TextAlignmentOptions.Left,anchor:Vector2.one*.5f);input.textViewport=text.rectTransform;input.textComponent=text;
  var hint=Text(inputArea.transform,"Enter: local message",0,0,266,28,14,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);input.placeholder=hint;
  input.onSubmit.AddListener(SendChat);
 }
 /// <summary>
 /// Angle brackets are replaced so typed text cannot form rich-text tags, and only the last four
 /// lines are kept: with five lines the first is skipped. Storing the frame stops the same Return
 /// press from reopening chat in Update.
 /// </summary>
 void SendChat(string value){ if(!string.IsNullOrWhiteSpace(value)){log+="\nYou: "+value.Replace("<","‹").Replace(">","›");var lines=log.Split('\n');log=string.Join("\n",lines.Skip(Math.Max(0,lines.Length-4)));chat.text=log;} input.text="";input.DeactivateInputField();EventSystem.current.SetSelectedGameObject(null);chatClosedFrame=Time.frameCount; }int chatClosedFrame=-1;
 void Menus(){
  // The dock is built first, and its click handlers read windows created further down.
  BuildDock();
  window=Rect(root,"Menu window",0,40,490,410,new Vector2(.5f,.5f));blocks.Add(window);
  Fill(window,"Background",245,205,490,410,new Color(.025f,.035f,.043f,.98f));Fill(window,"Top silver",245,409,490,2,Silver);
  windowTitle=Text(window,"Character",245,370,410,38,25,TextAlignmentOptions.Center,Gold);windowText=Text(window,"",245,250,410,170,16,TextAlignmentOptions.TopLeft);windowText.textWrappingMode=TextWrappingModes.Normal;
  Button(window,"Close",423,372,80,31,()=>window.gameObject.SetActive(false));
  // Each equipment button flips its flag, asks controls to apply the equipment, then reopens
  // section 1 so the listed state is refreshed.
  Button(window,"Body armor",100,136,140,35,()=>{controls.armor=!controls.armor;controls.Equipment();Open(1);});Button(window,"Belt",247,136,120,35,()=>{controls.belt=!controls.belt;controls.Equipment();Open(1);});Button(window,"Twinwolf sword",389,136,150,35,()=>{controls.weapon=!controls.weapon;controls.Equipment();Open(1);});
  // Walk / run reopens the controls page (section 3) rather than the equipment page.
  Button(window,"Region tour",130,90,200,33,RegionTour.Toggle);Button(window,"Compare movements · F6",355,90,230,33,()=>{controls.SelectThird(!controls.third);Open(1);});Button(window,"Death / revive",130,47,200,30,()=>{if(controls.dead)controls.Revive();else controls.Die();});Button(window,"Walk / run",355,47,230,30,()=>{controls.walking=!controls.walking;Open(3);});
  // The atlas, auxiliary windows and travel panel are built after the menu window, because
  // ToggleBackpack and OpenJournal hide both the menu window and the atlas.
  window.gameObject.SetActive(false);BuildAtlas();BuildAuxiliaryWindows();BuildTravel();
 }
 void BuildAtlas(){
  worldMap=Rect(root,"World atlas",0,0,1040,790,Vector2.one*.5f);blocks.Add(worldMap);Fill(worldMap,"Atlas backing",520,395,1040,790,new Color(.026f,.030f,.035f,.98f));
  Text(worldMap,"WORLD ATLAS",520,754,760,35,25,TextAlignmentOptions.Center,Gold);Button(worldMap,"Close · M",955,754,125,31,()=>worldMap.gameObject.SetActive(false));
  Text(worldMap,"RUNEWARD  ›  SALTROCK TUNDRA",370,708,650,31,17,TextAlignmentOptions.Left,Gold);
  // A 650×650 region image, anchored at the atlas's bottom-left, on which both markers are
  // positioned.
  regionImage=Art(worldMap,regionArt,344,376,650,650).rectTransform;
  // The player arrow starts at the image's bottom-left, and LateUpdate moves it each frame.
  regionMarker=Pointer(regionImage,0,0,22);
  Text(worldMap,"Saltrock Tundra",850,651,270,35,24,TextAlignmentOptions.Center,Gold);Text(worldMap,"Full region blockout\n\n64 planning tiles\nOriginal Saltrock geography\n\nLandmark placement: review\nLocal movement: live",850,504,270,244,17,TextAlignmentOptions.TopLeft).textWrappingMode=TextWrappingModes.Normal;
  regionPosition=Text(worldMap,"",850,338,270,80,16,TextAlignmentOptions.TopLeft);regionPosition.textWrappingMode=TextWrappingModes.Normal;
  // The 1.5 scale is applied once and is not reset when the atlas closes.
  Button(worldMap,"Highlight player",850,263,270,36,()=>{regionMarker.localScale=Vector3.one*1.5f;Notify("Your gold arrow marks the current position");});
  Text(worldMap,"M or Escape to close",850,79,270,28,15,TextAlignmentOptions.Center,Silver);Text(worldMap,"Wiki regional artwork • northern orientation preserved",520,25,940,24,14,TextAlignmentOptions.Center,Silver);
  BuildBoatMarker();worldMap.gameObject.SetActive(false);
 }
 void AtlasFrame(Texture2D texture,float x,float width,int sibling){
  if(!texture)return;var f=Rect(worldMap,"Classic atlas frame",x+width/2,395,width,790);var raw=f.gameObject.AddComponent<RawImage>();raw.texture=texture;raw.uvRect=new Rect(0,.15234375f,texture==atlasRight?.625f:1,.84765625f);raw.color=new Color(.42f,.47f,.51f,1);raw.raycastTarget=false;f.SetSiblingIndex(sibling);
 }
 public Vector2 RegionalPosition(Vector3 world){
  // InverseLerp clamps to 0 to 1, so positions outside the world box stay pinned to the region's
  // edge. The world's z axis is used as north.
  Vector2 loc=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));return new Vector2(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,loc.x),Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,loc.y)) ;
 }
 /// <summary>
 /// Section 2 toggles the atlas and hides the menu window. Section 1 shows equipment, and any other
 /// value shows the controls list.
 /// </summary>
 public void Open(int section){ CloseAuxiliary();if(section==2){worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);window.gameObject.SetActive(false);return;}window.gameObject.SetActive(true);windowTitle.text=section==1?"VIKING • EQUIPMENT":"CONTROLS";windowText.text=section==1?"Body armor: "+(controls.armor?"equipped":"removed")+"\nBelt: "+(controls.belt?"equipped":"removed")+"\nWeapon: "+(controls.weapon?"Twinwolf Runeblade":"unequipped")+"\nHelmet and cloak: empty\nMovement: "+(controls.third?"purchased Nordic":"fitted Classic"):"W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run\nV  Bird’s-eye view   •   F8  Region tour";}
 /// <summary>
 /// Slots 8 and 9 have no ability. Casting is refused while dead, and otherwise the notice reports
 /// the spell name or a failure.
 /// </summary>
 public void Cast(int n){if(n>=8){Notify("Empty action slot");return;}if(controls.dead){Notify("Revive before using abilities");return;}var p=controls.world.player;bool ok=n==0?p.TryCast():n==1?p.TryNova():n==2?p.TryThunder():n==3?p.TryIce():n==4?p.TryInvisible():n==5?p.TryLight():n==6?p.TryPortal():p.TryHeal();Notify(ok?names[n]:"Ability unavailable — check target, resource or cooldown");}
 /// <summary>
 /// Update clears the notice once three seconds have passed.
 /// </summary>
 public void Notify(string value){notice.text=value;noticeUntil=Time.time+3;}float noticeUntil;
 /// <summary>
 /// Nothing runs until controls exist and report Ready, and the canvas exists.
 /// </summary>
 void Update(){ if(!controls||!controls.Ready||!canvas)return;
  Show();UpdateSurvival();UpdateBreath();UpdateDock();UpdateTravel();
  // Shortcuts run only while chat is not focused. Escape closes, in order, an auxiliary window,
  // then the atlas (resetting zoom to 70), then the menu window, and opens the controls page when
  // nothing is open.
  if(!Typing){ if(Input.GetKeyDown(KeyCode.Return)&&chatClosedFrame!=Time.frameCount)input.ActivateInputField();if(Input.GetKeyDown(KeyCode.C))Open(1);if(Input.GetKeyDown(KeyCode.B))ToggleBackpack();if(Input.GetKeyDown(KeyCode.P))OpenJournal(0);if(Input.GetKeyDown(KeyCode.L))OpenJournal(1);if(Input.GetKeyDown(KeyCode.O))OpenJournal(2);if(Input.GetKeyDown(KeyCode.M))Open(2);if(Input.GetKeyDown(KeyCode.Escape)){ if(AuxiliaryOpen)CloseAuxiliary();else if(worldMap.gameObject.activeSelf){worldMap.gameObject.SetActive(false);mapCamera.orthographicSize=70;}else if(window.gameObject.activeSelf)window.gameObject.SetActive(false);else Open(3);}for(int i=0;i<8;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))Cast(i);}
  // Health fills against MaxHealth and reads zero while dead. Mana is shown against a fixed 100.
  var p=controls.world.player;healthMat.SetFloat("_Fill",controls.dead?0:p.Health/p.MaxHealth);manaMat.SetFloat("_Fill",p.Mana/100);hp.text=(controls.dead?0:Mathf.CeilToInt(p.Health))+" / "+Mathf.CeilToInt(p.MaxHealth);mp.text=Mathf.CeilToInt(p.Mana)+" / 100";status.text=(controls.dead?"Fallen":controls.swimming?"Swimming":controls.state=="Idle"?"Ready":controls.state)+(survival.MockData?" · Survival preview":"");
  // A cooldown above 0.05 s shows its whole seconds rounded up (2.3 shows "3") under a 65 % black
  // shade.
  if(Time.time>noticeUntil)notice.text="";var cds=new[]{p.Cooldown,p.NovaCooldown,p.ThunderCooldown,p.IceCooldown,p.InvisCooldown,p.LightCooldown,p.PortalCooldown,p.HealCooldown};for(int i=0;i<8;i++){cooldowns[i].text=cds[i]>.05f?Mathf.CeilToInt(cds[i]).ToString():"";shades[i].color=new Color(0,0,0,cds[i]>.05f?.65f:0);}
  // Each frame the environment object is looked up again, and the time and weather modules are
  // re-read from its Cozy object, including inactive children.
  var s=UnityEngine.Object.FindAnyObjectByType<RegionEnvironment>();if(s&&s.cozy){cozyTime=s.cozy.GetComponentInChildren<DistantLands.Cozy.CozyTimeModule>(true);cozyWeather=s.cozy.GetComponentInChildren<DistantLands.Cozy.CozyWeatherModule>(true);}
  // Hours before 6 or from 18 onward use the night icon. The sprite is replaced only when the
  // texture differs, so a new sprite is not created every frame.
  if(cozyTime){var t=cozyTime.currentTime;clock.text=t.ToString()+(cozyTime.perennialProfile.pauseTime?" · fixed":"");Texture2D icon=Wiki(t.hours<6||t.hours>=18?"night":"day");if(icon&&timeIcon.sprite?.texture!=icon)SetIcon(timeIcon,icon);}else clock.text="—";
  // The weather profile name is matched by substring in priority order, so a name with both
  // "blizzard" and "snow" counts as blizzard. "Light Rain" maps to the rainy key and shows "Rain",
  // and fog or cloud both show "Cloudy".
  WeatherProfile w=cozyWeather?cozyWeather.ecosystem.currentWeather:null;string n=w?w.name.ToLowerInvariant():"";string key=n.Contains("blizzard")?"blizzard":n.Contains("snow")?"snowfall":n.Contains("rain")?"rainy":n.Contains("gale")||n.Contains("storm")?"gale":n.Contains("cloud")||n.Contains("fog")?"fog":"clear-sky";weather.text=!w?"—":key=="fog"?"Cloudy":key=="clear-sky"?"Clear":key=="snowfall"?"Snow":key=="rainy"?"Rain":key=="gale"?"Gale":"Blizzard";Texture2D wi=Wiki(key);if(w&&wi&&weatherIcon.sprite?.texture!=wi)SetIcon(weatherIcon,wi);
 }
 /// <summary>
 /// Each call creates a sprite and registers it in owned.
 /// </summary>
 void SetIcon(Image i,Texture2D tex){var s=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),Vector2.one*.5f);owned.Add(s);i.sprite=s;}
 /// <summary>
 /// The map camera looks straight down, so north stays up. The arrow turns by the negative yaw, so
 /// a hero facing 90° (east) points right.
 /// </summary>
 void LateUpdate(){ if(!controls||!controls.Ready||!mapCamera)return;var h=controls.Hero;mapCamera.transform.SetPositionAndRotation(h.position+Vector3.up*120,Quaternion.Euler(90,0,0));mapArrow.localRotation=Quaternion.Euler(0,0,-h.eulerAngles.y);
  // The atlas marker uses the same mapping and rotation, and the text measures its second
  // coordinate from the top of the image.
  if(regionMarker){Vector2 loc=RegionalPosition(h.position);regionMarker.anchoredPosition=Vector2.Scale(loc,regionImage.sizeDelta);regionMarker.localRotation=Quaternion.Euler(0,0,-h.eulerAngles.y);regionPosition.text="Your position\n"+(loc.x*100).ToString("F1")+" / "+((1-loc.y)*100).ToString("F1");}
  UpdateBoatMarker();
  // The location title is found by its path under root each frame and set to the area name for the
  // hero's X/Z position.
  var loc2=((Transform)root).Find("Runic minimap/Location title");if(loc2)loc2.GetComponent<TMP_Text>().text=RegionLayout.Area(h.position.x,h.position.z);
  // A visible vehicle rider is preferred, otherwise subject 2 or 1 depending on third. Without a
  // head bone the head is taken as 1.65 above the hero, and the camera sits 0.92 in front of it
  // looking back.
  var rider=controls.vehicles&&controls.vehicles.VisibleRider?controls.vehicles.VisibleRider:controls.subjects[controls.third?2:1];var head=rider.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="bone_Head"||t.name=="head"); Vector3 headPosition=head?head.position+Vector3.up*.06f:h.position+Vector3.up*1.65f;portraitCamera.transform.position=headPosition+rider.transform.forward*.92f+Vector3.up*.025f;portraitCamera.transform.LookAt(headPosition);
 }
 /// <summary>
 /// Destroys the canvas, both cameras and every owned asset that still exists.
 /// </summary>
 void OnDestroy(){if(current==this)current=null;if(canvas)Destroy(canvas.gameObject);if(mapCamera)Destroy(mapCamera.gameObject);if(portraitCamera)Destroy(portraitCamera.gameObject);foreach(var o in owned)if(o)Destroy(o);} 
}
}
