/*
 * Builds a screen-space HUD entirely in code once Initialize receives a TravelControls, then
 * refreshes it every frame. Initialize creates the fonts, frame sprites, canvas and disc material
 * first, then the builders lay out the action bar, portrait, minimap, chat, menus, dock, atlas,
 * backpack, journal, travel controls, survival tooltip and breath meter. Builders register hit
 * areas in blocks, which PointerBlocked tests, and put created sprites, materials and render
 * textures in owned, which OnDestroy destroys. Update reads the controls, player, survival
 * readout, network inventory and Cozy modules, and handles hotkeys unless chat has focus.
 * LateUpdate moves the map and portrait cameras and places the atlas markers after the hero has
 * moved.
 */
using System; using System.Collections.Generic; using System.Linq; using MeldeMex.Net; using DistantLands.Cozy; using TMPro; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.Events; using UnityEngine.UI;
namespace MeldeMex.LorbeVia.RegionV5 {
/// <summary>
/// Execution order 300 runs this component's Update and LateUpdate after scripts left at the
/// default order of 0, so the HUD reads state those scripts have already updated for the frame.
/// </summary>
[DefaultExecutionOrder(300)] public sealed class TravelHud : MonoBehaviour {
 /// <summary>
 /// The texture fields are public and are assigned from outside. Art accepts a missing texture and
 /// draws a fully transparent image in its place. The two font assets are filled in by Initialize.
 /// </summary>
 public Canvas canvas; public RectTransform root; TMP_FontAsset font,titleFont; public Texture2D barArt,ringArt,classicBar,classicMap,regionArt,atlasLeft,atlasRight,coldArt,foodArt;
 /// <summary>
 /// blocks lists every rectangle that counts as HUD surface for PointerBlocked. owned collects the
 /// Unity objects this component creates at runtime so that OnDestroy can destroy them.
 /// </summary>
 readonly List<RectTransform> blocks=new(); readonly List<UnityEngine.Object> owned=new(); Material healthMat,manaMat,disc;
 TMP_Text hp,mp,clock,weather,notice,chat,status,windowTitle,windowText;
 /// <summary>
 /// cooldowns and shades are filled in slot order by Bottom, ten entries each, and Update indexes
 /// them by action slot. log is the rich-text chat history. SendChat trims it to the last four
 /// lines.
 /// </summary>
 readonly List<TMP_Text> cooldowns=new(); readonly List<Image> shades=new(); string log="<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
 RectTransform window,worldMap,regionMarker,regionImage;TMP_Text regionPosition;TMP_InputField input;Camera mapCamera,portraitCamera;RenderTexture mapTexture,portraitTexture;
 Image timeIcon,weatherIcon;RectTransform mapArrow;DistantLands.Cozy.CozyTimeModule cozyTime;DistantLands.Cozy.CozyWeatherModule cozyWeather;
 RectTransform breathPanel;Image breathFill;TMP_Text breathLabel;
 RectTransform dock,bagWindow,journalWindow,dockTip,travelPanel,travelCast,cargoWindow;TMP_Text dockTipText,bagFooter,bagDetail,bagCount,journalTitle,journalBody,travelCastLabel,travelReadout,cargoText;Image travelCastFill;Button leaveBoat,crewPreview;
 public TravelSurvivalReadout survival;Image coldFill,foodFill;TMP_Text coldLabel,foodLabel,protectionLabel,tooltipText;RectTransform coldArea,foodArea,protectionArea,tooltip;
 /// <summary>
 /// current is the single instance the static Typing and PointerBlocked read, and Initialize sets
 /// it. noticeUntil is the time at which Update clears the notice. chatSentFrame records the frame
 /// in which chat was submitted, so the same Return press does not reopen the input.
 /// </summary>
 public TravelControls controls;static TravelHud current;Sprite panelFrame,slimFrame;float noticeUntil;int chatSentFrame=-1;
 /// <summary>
 /// names and kinds are parallel arrays indexed by action slot. kinds[i] picks the icon
 /// Icons/spell_{kinds[i]}, so slot 6 (Portal) loads spell_2 and slot 7 (Healing) loads spell_3.
 /// </summary>
 readonly string[] names={"Arcane bolt","Frost nova","Thunder","Ice shard","Invisibility","Guiding light","Portal","Healing"};readonly int[] kinds={0,1,4,5,6,7,2,3};
 RectTransform boatMarker;TMP_Text boatPosition;
 /// <summary>
 /// These three properties expose the skiff marker. BoatMarkerExpected recomputes the marker
 /// position from the boat transform using the same mapping as UpdateBoatMarker, so a caller can
 /// compare it with BoatMarkerPosition.
 /// </summary>
 public bool BoatMarkerVisible=>boatMarker&&boatMarker.gameObject.activeSelf;
 public Vector2 BoatMarkerPosition=>boatMarker?boatMarker.anchoredPosition:Vector2.zero;
 public Vector2 BoatMarkerExpected=>controls.vehicles.boat?Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position),regionImage.sizeDelta):Vector2.zero;
 void BuildBoatMarker(){
  // The marker is a child of the region image with its anchor at the image's lower-left corner. A
  // 0–1 regional position scaled by the image size therefore lands in image pixels.
  boatMarker=Rect(regionImage,"Your saved skiff",0,0,24,24);
  var icon=(Graphic)boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
  icon.color=new Color(.38f,.93f,1f);icon.raycastTarget=false;
  var outline=boatMarker.gameObject.AddComponent<Outline>();outline.effectColor=new Color(.02f,.08f,.1f,1);outline.effectDistance=new Vector2(2,-2);
  // Taking the player arrow's sibling index pushes the arrow one place later, so the gold arrow
  // draws above the skiff. The marker stays hidden until UpdateBoatMarker finds an active boat.
  boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());boatMarker.gameObject.SetActive(false);
  boatPosition=Text(worldMap,"No skiff summoned",850,160,270,98,16,TextAlignmentOptions.TopLeft,null,null,false);boatPosition.textWrappingMode=TextWrappingModes.Normal;
 }
 void UpdateBoatMarker(){
  // The marker is shown only while a boat exists and is active in the hierarchy. A missing
  // vehicles component counts as no boat.
  if(!boatMarker)return;var boat=controls.vehicles?controls.vehicles.boat:null;bool active=boat&&boat.gameObject.activeInHierarchy;boatMarker.gameObject.SetActive(active);
  if(!active){boatPosition.text="No skiff summoned";return;}
  var rel=RegionalPosition(boat.transform.position);boatMarker.anchoredPosition=Vector2.Scale(rel,regionImage.sizeDelta);
  // The second coordinate is 100×(1−rel.y), so it counts down from the image's top edge. For
  // example, rel (0.25, 0.20) on the 650-pixel image gives the anchored position (162.5, 130) and
  // the text "25.0 / 80.0".
  boatPosition.text=$"YOUR SKIFF · cyan boat\n{(boat.Piloted?"Underway":"Moored")} · {Vector3.Distance(controls.Hero.position,boat.transform.position):F0} m away\n{rel.x*100:F1} / {(1-rel.y)*100:F1}";
 }
 /// <summary>
 /// Only the backpack and journal count here. The cargo window, menu window and atlas are not
 /// included.
 /// </summary>
 public bool AuxiliaryOpen=>(bool)bagWindow&&bagWindow.gameObject.activeSelf||(bool)journalWindow&&journalWindow.gameObject.activeSelf;
 /// <summary>
 /// Resetting journalSection to −1 means the next OpenJournal call always opens its section instead
 /// of toggling it shut.
 /// </summary>
 public void CloseAuxiliary(){if(bagWindow)bagWindow.gameObject.SetActive(false);if(journalWindow)journalWindow.gameObject.SetActive(false);journalSection=-1;}
 void BuildDock(){
  // The dock is anchored to the bottom-right corner of the screen. Its child offsets are measured
  // from the dock's lower-left corner, because Rect defaults to a (0,0) anchor.
  dock=Rect(root,"Bags and shortcuts",-170,77,316,126,new Vector2(1,0));blocks.Add(dock);
  Fill(dock,"Dock shadow",158,63,316,126,new Color(.025f,.035f,.043f,.78f));MetalFrame(dock,322,130);
  var names=new[]{"Character · C","Spellbook · P","Quest log · L","World atlas · M","Social · O","Game menu · Escape"};
  var letters=new[]{"C","P","L","M","O","Esc"};var sprites=new[]{"hero","","","map","","menu"};
  for(int i=0;i<6;i++){
   // index copies the loop variable so that each lambda keeps its own value. Slot 0 opens the
   // character menu, slot 3 the atlas and slot 5 the controls menu. Slots 1, 2 and 4 open journal
   // sections 0, 1 and 2.
   int index=i;var b=Button(dock,"",26+i*53,98,40,40,()=>{if(index==0)Open(1);else if(index==3)Open(2);else if(index==5)Open(3);else OpenJournal(index==1?0:index==2?1:2);});
   b.name="Shortcut "+names[i];MetalFrame(b.transform,44,44);
   // An empty sprite name means no icon file is loaded. A TravelDockGlyph is drawn instead, and
   // its kind uses the same 0/1/2 mapping as the journal sections.
   if(sprites[i]!="")DockArt(b.transform,Resources.Load<Texture2D>("Icons/menu_"+sprites[i]),0,5,27,27);else{var glyph=Rect(b.transform,"Shortcut emblem",0,5,25,25,Vector2.one*.5f).gameObject.AddComponent<TravelDockGlyph>();glyph.kind=index==1?0:index==2?1:2;glyph.color=Gold;glyph.raycastTarget=false;}
   Text(b.transform,letters[i],0,-13,38,14,10,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);
   // Each pair is tested against the mouse in UpdateDock to choose the dock tooltip text.
   dockHints.Add((b.GetComponent<RectTransform>(),names[i]));
  }
  var bag=Button(dock,"",43,33,60,45,ToggleBackpack);bag.name="Backpack button";MetalFrame(bag.transform,66,51);
  DockArt(bag.transform,Resources.Load<Texture2D>("Icons/menu_bag"),-9,3,31,31);Text(bag.transform,"B",20,13,16,16,11,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);
  bagCount=Text(bag.transform,"0 / 40",4,-15,58,15,10,TextAlignmentOptions.Center,null,Vector2.one*.5f);
  dockHints.Add((bag.GetComponent<RectTransform>(),"Backpack · B\n40 spaces in the existing inventory"));
  // Clicking an extra bag slot opens the backpack first and only then sets the selection text.
  // ToggleBackpack clears bagSelection, so the reverse order would erase the message.
  for(int i=0;i<4;i++){int slot=i+1;var extra=Button(dock,"",107+i*56,33,44,45,()=>{if(!bagWindow.gameObject.activeSelf)ToggleBackpack();bagSelection="Bag slot "+slot+" · No bag equipped";});extra.name="Empty bag slot "+slot;MetalFrame(extra.transform,48,51);var art=DockArt(extra.transform,Resources.Load<Texture2D>("Icons/menu_bag"),0,4,28,28);art.color=new Color(.45f,.48f,.5f,.4f);Text(extra.transform,"+",0,3,30,30,19,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);Text(extra.transform,slot.ToString(),0,-14,30,16,10,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);dockHints.Add((extra.GetComponent<RectTransform>(),"Additional bag slot "+slot+"\nNo bag equipped"));}
 }
 /// <summary>
 /// Art leaves the image anchored at (0,0). This helper moves both anchors to the centre so that x
 /// and y become offsets from the button's middle.
 /// </summary>
 Image DockArt(Transform parent,Texture2D texture,float x,float y,float w,float h){var art=Art(parent,texture,x,y,w,h);art.rectTransform.anchorMin=art.rectTransform.anchorMax=Vector2.one*.5f;return art;}
 /// <summary>
 /// Children use the panel's lower-left anchor and a centred pivot, so the backing placed at (w/2,
 /// h/2) covers the whole panel. The frame is 8 units larger to sit just outside it. Each window is
 /// added to blocks.
 /// </summary>
 RectTransform AuxiliaryWindow(string name,float x,float y,float w,float h,Vector2 anchor){var panel=Rect(root,name,x,y,w,h,anchor);blocks.Add(panel);Fill(panel,"Dark iron backing",w/2,h/2,w,h,new Color(.025f,.034f,.04f,.98f));MetalFrame(panel,w+8,h+8);return panel;}
 void BuildAuxiliaryWindows(){
  bagWindow=AuxiliaryWindow("Backpack window",-253,376,470,460,new Vector2(1,0));Text(bagWindow,"BACKPACK",172,422,260,35,23,TextAlignmentOptions.Left,Gold);
  Button(bagWindow,"Close",398,422,80,28,()=>bagWindow.gameObject.SetActive(false));
  Text(bagWindow,"Carried items",235,378,380,27,15,TextAlignmentOptions.Center,Silver);
  // The 40 slots form 8 columns and 5 rows at a 48-pixel pitch. For example, slot 13 is column 5,
  // row 1, centred at (305, 278). bagItems and bagQuantities stay index-aligned with the inventory
  // array that UpdateDock reads.
  for(int i=0;i<40;i++){int slot=i;var b=Button(bagWindow,"",65+i%8*48,326-i/8*48,42,42,()=>SelectBagItem(slot));b.name="Inventory slot "+i;Fill(b.transform,"Slot lower edge",0,-20,42,1,Silver,Vector2.one*.5f);var item=Rect(b.transform,"Item emblem",0,0,26,26,Vector2.one*.5f).gameObject.AddComponent<Image>();item.color=Silver;item.raycastTarget=false;item.gameObject.SetActive(false);bagItems.Add(item);bagQuantities.Add(Text(b.transform,"",8,-10,28,15,11,TextAlignmentOptions.Right,null,Vector2.one*.5f));}
  bagFooter=Text(bagWindow,"",235,82,420,24,14,TextAlignmentOptions.Center,Gold);
  bagDetail=Text(bagWindow,"",235,42,420,52,14);bagDetail.textWrappingMode=TextWrappingModes.Normal;
  bagWindow.gameObject.SetActive(false);
  journalWindow=AuxiliaryWindow("Journal window",0,25,610,500,Vector2.one*.5f);
  journalTitle=Text(journalWindow,"SPELLBOOK",282,460,470,40,25,TextAlignmentOptions.Center,Gold);
  Button(journalWindow,"Close",548,460,80,28,CloseAuxiliary);
  journalBody=Text(journalWindow,"",305,258,540,320,17,TextAlignmentOptions.TopLeft);journalBody.textWrappingMode=TextWrappingModes.Normal;
  // The eight spell entries sit in two columns and four rows, 285 and 76 pixels apart. Clicking
  // one only posts a notice. OpenJournal shows these rows only for section 0.
  for(int i=0;i<8;i++){int slot=i;int row=i/2,col=i%2;var spell=Button(journalWindow,"",160+col*285,395-row*76,258,64,()=>Notify(names[slot]+" · Use action slot "+(slot+1)));spell.name="Spellbook "+names[i];DockArt(spell.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[i]),-99,0,40,40);Text(spell.transform,names[i],24,10,170,27,15,TextAlignmentOptions.Left,Gold,Vector2.one*.5f);Text(spell.transform,"Action slot "+(i+1),24,-14,170,22,12,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);spellRows.Add(spell.gameObject);}Text(journalWindow,"",305,55,535,25,14);
  journalWindow.gameObject.SetActive(false);
  // AuxiliaryWindow adds every window to blocks. The dock tooltip is removed again so that it
  // never counts as a pointer-blocking area.
  dockTip=AuxiliaryWindow("Dock tooltip",-184,189,342,84,new Vector2(1,0));blocks.Remove(dockTip);dockTipText=Text(dockTip,"",171,42,312,66,14);dockTipText.textWrappingMode=TextWrappingModes.Normal;dockTip.gameObject.SetActive(false);
 }
 /// <summary>
 /// The open state is read before CloseAuxiliary hides the window. Pressing B while the backpack is
 /// open therefore closes it, and pressing it while closed opens it with a cleared selection.
 /// </summary>
 public void ToggleBackpack(){bool opened=!bagWindow.gameObject.activeSelf;CloseAuxiliary();window.gameObject.SetActive(false);worldMap.gameObject.SetActive(false);bagSelection="";bagWindow.gameObject.SetActive(opened);}
 /// <summary>
 /// toggle is false only when the journal already shows the requested section. In that case
 /// everything is closed and the method returns. Section 0 shows the spell rows and hides the body
 /// text, section 1 is the quest log, and any other value shows the social page.
 /// </summary>
 public void OpenJournal(int section){bool toggle=!journalWindow.gameObject.activeSelf||journalSection!=section;CloseAuxiliary();window.gameObject.SetActive(false);worldMap.gameObject.SetActive(false);if(!toggle)return;journalSection=section;journalWindow.gameObject.SetActive(true);foreach(var row in spellRows)row.SetActive(section==0);journalTitle.text=section==1?"QUEST LOG":section==0?"SPELLBOOK":"SOCIAL";journalBody.gameObject.SetActive(section!=0);journalBody.text=section==1?"WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available.":"LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";}
 /// <summary>
 /// A null inventory, an index beyond the array, or a null entry all report an empty slot.
 /// </summary>
 void SelectBagItem(int slot){var items=NetworkWorld.InventoryItems;bagSelection=items!=null&&slot<items.Length&&items[slot]!=null?ItemCatalog.Name(items[slot].id)+" ×"+items[slot].count:"Empty inventory slot";}
 void UpdateDock(){
  var items=NetworkWorld.InventoryItems;int occupied=0;
  // Slots are refreshed every frame from the network inventory. A quantity is printed only when a
  // stack holds more than one item, and emblems take their tint from the item catalogue.
  for(int i=0;i<40;i++){bool has=items!=null&&i<items.Length&&items[i]!=null;bagItems[i].gameObject.SetActive(has);bagQuantities[i].text=has&&items[i].count>1?items[i].count.ToString():"";if(has){occupied++;bagItems[i].color=ItemCatalog.Tint(items[i].id);}}
  bagCount.text=occupied+" / 40";
  bagFooter.text=NetworkWorld.Active?"Gold "+NetworkWorld.Gold+"   ·   "+occupied+" / 40 spaces":"Offline inventory · "+occupied+" / 40 spaces";
  // An explicit selection takes priority. Without one, the text depends on whether any slot is
  // occupied.
  bagDetail.text=bagSelection.Length>0?bagSelection:occupied==0?"Your backpack is empty.":"Select an item to inspect it.";
  bool show=false;
  // The first hint whose rectangle contains the mouse supplies the text. The tip stays hidden
  // while the atlas, the menu window, or the backpack or journal is open.
  foreach(var hint in dockHints)if(RectTransformUtility.RectangleContainsScreenPoint(hint.area,Input.mousePosition)){show=true;dockTipText.text=hint.text;break;}
  dockTip.gameObject.SetActive(show&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf&&!AuxiliaryOpen);
 }
 void BuildTravel(){
  // The travel panel is anchored to the bottom-left corner of the screen, and its buttons forward
  // straight to the vehicles component.
  travelPanel=Rect(root,"Travel controls",173,249,310,112,new Vector2(0,0));blocks.Add(travelPanel);
  Fill(travelPanel,"Travel backing",155,56,310,112,Iron);MetalFrame(travelPanel,316,118);
  Button(travelPanel,"Wolf · Z",60,79,99,30,()=>controls.vehicles.BeginMount());
  Button(travelPanel,"Skiff · R",173,79,108,30,()=>controls.vehicles.SummonBoat());
  Button(travelPanel,"Cargo",269,79,69,30,ToggleCargo);
  leaveBoat=Button(travelPanel,"Leave · Space",77,40,140,29,()=>controls.vehicles.LeaveBoat());
  crewPreview=Button(travelPanel,"Test second rower",230,40,146,29,()=>controls.vehicles.ToggleTestCompanion());
  travelReadout=Text(travelPanel,"Right-click a nearby skiff to board",155,11,295,19,11,TextAlignmentOptions.Center,Silver);
  travelCast=Rect(root,"Travel interaction bar",0,301,365,47,new Vector2(.5f,0));MetalFrame(travelCast,373,55);Fill(travelCast,"Cast backing",182,23,365,47,Iron);
  // The fill's pivot is on its left edge, so UpdateTravel's width changes grow the bar rightward
  // from a fixed start. 357 is the full width.
  travelCastFill=Fill(travelCast,"Boarding progress",2,4,357,8,Gold);travelCastFill.rectTransform.pivot=new Vector2(0,.5f);travelCastLabel=Text(travelCast,"",182,29,345,31,17,TextAlignmentOptions.Center,Gold);
  travelCast.gameObject.SetActive(false);
  cargoWindow=AuxiliaryWindow("Skiff cargo",0,45,470,330,Vector2.one*.5f);
  Text(cargoWindow,"SKIFF CARGO",200,292,340,38,22,TextAlignmentOptions.Center,Gold);Button(cargoWindow,"Close",408,292,78,29,()=>cargoWindow.gameObject.SetActive(false));
  cargoText=Text(cargoWindow,"",235,160,416,212,16,TextAlignmentOptions.TopLeft);cargoText.textWrappingMode=TextWrappingModes.Normal;cargoWindow.gameObject.SetActive(false);
 }
 void ToggleCargo(){
  // Cargo opens only if a boat exists and the hero is either within reach of it or rowing.
  // Otherwise a notice explains what to do.
  var boat=controls.vehicles.boat;if(!boat||!controls.vehicles.WithinReach()&&controls.vehicles.mode!=TravelVehicles.Mode.Rowing){Notify("Move near your boat to inspect cargo.");return;}
  cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
  // The text is rebuilt on each toggle, not every frame, so it lists the boat's contents as they
  // were when the window opened.
  cargoText.text=(boat.Contents.Count==0?"Your skiff's hold is empty.":string.Join("\n",boat.Contents.Select(c=>$"{c.item} × {c.count}")))+"\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
 }
 /// <summary>
 /// The remaining time is (1 − castProgress) × duration, where the duration is boardingSeconds
 /// while boarding and mountCastSeconds otherwise. For example, progress 0.25 with a 2-second mount
 /// cast reads "1.5 s". The readout checks rowing, then mounted (with daze time), then falls back
 /// to the boarding hint.
 /// </summary>
 void UpdateTravel(){var vehicles=controls.vehicles;if(!vehicles||!travelPanel)return;bool rowing=vehicles.mode==TravelVehicles.Mode.Rowing;leaveBoat.interactable=crewPreview.interactable=rowing;travelCast.gameObject.SetActive(vehicles.Casting);travelCastFill.rectTransform.sizeDelta=new Vector2(357*vehicles.castProgress,8);travelCastLabel.text=$"{vehicles.CastLabel} · {(1-vehicles.castProgress)*(vehicles.mode==TravelVehicles.Mode.Boarding?vehicles.boardingSeconds:vehicles.mountCastSeconds):F1} s";travelReadout.text=rowing?vehicles.CompanionTest?"Two rowers · local crew preview · 3.5× swim":"Solo rower · 2.5× swimming speed":vehicles.mode==TravelVehicles.Mode.Mounted?vehicles.DazedFor>0?$"Dazed · {vehicles.DazedFor:F1} s":"Mounted · Z to dismount":"Right-click a nearby skiff to board";}
 static readonly Color Iron=new(.06f,.07f,.08f,.96f),Silver=new(.60f,.62f,.63f),TextColor=new(.88f,.88f,.84f),Gold=new(.85f,.71f,.43f);
 /// <summary>
 /// Typing is true only while the chat field has focus. Update skips every hotkey in that case.
 /// </summary>
 public static bool Typing=>current&&current.input&&current.input.isFocused;
 /// <summary>
 /// This returns false when there is no instance or the canvas is disabled. Otherwise it reports
 /// whether the mouse lies over any active registered rectangle.
 /// </summary>
 public static bool PointerBlocked(){if(!current||!current.canvas||!current.canvas.enabled)return false;return current.blocks.Any(r=>r&&r.gameObject.activeInHierarchy&&RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition));}
 /// <summary>
 /// Both anchors collapse to one point, (0,0) by default, and the pivot is centred. x and y
 /// therefore place the element's centre relative to that anchor point.
 /// </summary>
 RectTransform Rect(Transform parent,string name,float x,float y,float w,float h,Vector2? anchor=null){var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);var a=anchor??Vector2.zero;r.anchorMin=r.anchorMax=a;r.pivot=Vector2.one*.5f;r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(w,h);return r;}
 Image Fill(Transform p,string n,float x,float y,float w,float h,Color c,Vector2? a=null){var i=Rect(p,n,x,y,w,h,a).gameObject.AddComponent<Image>();i.color=c;i.raycastTarget=false;return i;}
 /// <summary>
 /// The height is raised to at least 1.6× the font size, so size 18 gets at least 28.8 units. Sizes
 /// of 18 or more, or heading=true, switch to the title font and add letter spacing. The GameObject
 /// is named after the initial text.
 /// </summary>
 TMP_Text Text(Transform p,string value,float x,float y,float w,float h,float size=16,TextAlignmentOptions align=TextAlignmentOptions.Center,Color? color=null,Vector2? anchor=null,bool heading=false){var t=Rect(p,value,x,y,w,Mathf.Max(h,size*1.6f),anchor).gameObject.AddComponent<TextMeshProUGUI>();t.font=(size>=18||heading)?titleFont:font;t.text=value;t.fontSize=size;t.alignment=align;t.color=color??TextColor;t.raycastTarget=false;t.textWrappingMode=TextWrappingModes.NoWrap;t.overflowMode=TextOverflowModes.Ellipsis;t.outlineWidth=.09f;t.outlineColor=new Color(0,0,0,.95f);if(size>=18||heading)t.characterSpacing=1.2f;return t;}
 Image Art(Transform p,Texture2D tex,float x,float y,float w,float h,Rect? crop=null){
  var img=Fill(p,tex?tex.name:"art",x,y,w,h,Color.white);
  if(!tex){img.color=Color.clear;return img;}
  var r=crop??new Rect(0,0,tex.width,tex.height);
  // Crops are specified in the original 2056-wide source.
  if(crop.HasValue){float sx=tex.width/2056f,sy=tex.height/765f;r=new Rect(r.x*sx,r.y*sy,r.width*sx,r.height*sy);}
  var sprite=Sprite.Create(tex,r,Vector2.one*.5f,100,0,SpriteMeshType.FullRect);owned.Add(sprite);img.sprite=sprite;
  return img;
 }
 Button Button(Transform p,string name,float x,float y,float w,float h,Action action){
  // Buttons reuse Fill's image but turn raycasting back on, so they receive clicks.
  var img=Fill(p,name,x,y,w,h,Iron);img.raycastTarget=true;
  // A highlight tint above 1 brightens the iron colour on hover, because the button multiplies it
  // into the image colour.
  var b=img.gameObject.AddComponent<Button>();b.targetGraphic=img;var c=b.colors;c.highlightedColor=new Color(1.35f,1.35f,1.35f);c.pressedColor=new Color(.7f,.8f,.9f);b.colors=c;b.onClick.AddListener(()=>action());
  // Labelled buttons at least 70 wide get a full metal frame. Narrower or unlabelled ones get only
  // a one-pixel silver top edge.
  if(w>=70&&name.Length>0)MetalFrame(img.transform,w+8,h+8);
  else Fill(img.transform,"top edge",0,h/2-1,w,1,Silver,Vector2.one*.5f);
  // Labels of ten characters or fewer are upper-cased at size 13 in the heading font. Longer
  // labels stay as written at size 15.
  Text(img.transform,name.Length<=10?name.ToUpperInvariant():name,0,0,w-12,h,name.Length<=10?13:15,TextAlignmentOptions.Center,Gold,Vector2.one*.5f,name.Length<=10);
  blocks.Add(img.rectTransform);return b;
 }
 Material Mat(Shader shader){var m=new Material(shader);owned.Add(m);return m;}
 /// <summary>
 /// Round assigns the shared disc material, so disc must already exist. Initialize creates it
 /// before any builder runs.
 /// </summary>
 RawImage Round(Transform p,string name,Texture tex,float x,float y,float size){var i=Rect(p,name,x,y,size,size).gameObject.AddComponent<RawImage>();i.texture=tex;i.material=disc;i.raycastTarget=false;return i;}
 /// <summary>
 /// Resources.Load returns null when no texture exists at the path. Art and the icon updates in
 /// Update both tolerate that.
 /// </summary>
 Texture2D Wiki(string name)=>Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/"+name);
 /// <summary>
 /// The arrow graphic is left unrotated here. LateUpdate rotates both instances to match the hero's
 /// heading.
 /// </summary>
 RectTransform Pointer(Transform parent,float x,float y,float size){var r=Rect(parent,"Player heading",x,y,size,size);var icon=(Graphic)r.gameObject.AddComponent<TravelMapPointer>();icon.color=new Color(1,.86f,.28f);icon.raycastTarget=false;var o=r.gameObject.AddComponent<Outline>();o.effectColor=new Color(0,0,0,.9f);o.effectDistance=new Vector2(1.2f,-1.2f);return r;}
 public void Show(){if(canvas)canvas.enabled=true;}
 public void Initialize(TravelControls c){
  // Initialize must run before Update or LateUpdate can do anything. It stores the controls and
  // the static instance, then builds everything that the later builders depend on.
  controls=c;current=this;font=HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));owned.Add(font);titleFont=HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));owned.Add(titleFont);
  var v03Frames=Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
  // The two sliced frame sprites come from fixed regions of one sheet, with 9-slice borders given
  // as left, bottom, right, top.
  panelFrame=Sprite.Create(v03Frames,new Rect(634,789,612,248),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(70,55,70,55));
  slimFrame=Sprite.Create(v03Frames,new Rect(631,260,623,116),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(80,32,80,32));
  owned.Add(panelFrame);owned.Add(slimFrame);
  var go=new GameObject("RUNEWARD HUD v06",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));canvas=go.GetComponent<Canvas>();root=(RectTransform)go.transform;
  // The overlay canvas scales from a 1600×900 reference. A match of 0.5 blends the width and
  // height ratios evenly.
  canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=55;var scaler=go.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1600,900);scaler.matchWidthOrHeight=.5f;
  // Buttons and the chat field need an EventSystem, so one is created only if the scene has none.
  if(!FindAnyObjectByType<EventSystem>())new GameObject("HUD EventSystem",typeof(EventSystem),typeof(StandaloneInputModule));
  disc=Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc"));disc.SetFloat("_Vignette",.15f);
  // The survival readout on this GameObject is reused if present and added otherwise. A mock
  // readout with no data is switched with SetPreview(false).
  survival=GetComponent<TravelSurvivalReadout>();if(!survival)survival=gameObject.AddComponent<TravelSurvivalReadout>();if(survival.MockData&&!survival.HasData)survival.SetPreview(false);
  // Menus builds the dock, menu window, atlas, auxiliary windows and travel panel. UpdateSurvival
  // and UpdateDock later read the windows created here.
  Bottom();Portrait();Map();Panels();Menus();BuildTooltip();BuildBreath();
  // These references are only initial values. Update replaces them each frame from the scene's
  // RegionEnvironment when it has a Cozy object.
  cozyTime=FindAnyObjectByType<DistantLands.Cozy.CozyTimeModule>();cozyWeather=FindAnyObjectByType<DistantLands.Cozy.CozyWeatherModule>();
 }
 void Bottom(){
  // The bar is anchored at the bottom centre with its pivot at its bottom edge, so it rises 12
  // units above the screen edge.
  var barWindow=Rect(root,"Connected action bar",0,12,880,210,new Vector2(.5f,0));barWindow.pivot=new Vector2(.5f,0);blocks.Add(barWindow);
  healthMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));healthMat.SetColor("_Color",new Color(.46f,.018f,.018f));manaMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));manaMat.SetColor("_Color",new Color(.014f,.12f,.5f));
  Fill(barWindow,"Health",96,104,125,125,Color.white).material=healthMat;Fill(barWindow,"Mana",784,104,125,125,Color.white).material=manaMat;
  // Ten slot buttons sit 52.25 units apart, and only the first eight get spell art. The art is the
  // button's last child at that point, so the second statement sets its anchorMax and centres it.
  for(int i=0;i<10;i++){int index=i;var b=Button(barWindow,"",205f+i*52.25f,72,43,43,()=>Cast(index));if(i<8){var art=Art(b.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[i]),0,0,40,40);art.rectTransform.anchorMin=Vector2.one*.5f;b.transform.GetChild(b.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;}
  // Every slot gets a transparent shade and an empty counter. Update drives only the first eight.
  var cooldown=Fill(b.transform,"Cooldown",0,0,41,41,new Color(0,0,0,0),Vector2.one*.5f);shades.Add(cooldown);cooldowns.Add(Text(b.transform,"",0,0,42,42,19,TextAlignmentOptions.Center,null,Vector2.one*.5f));}
  // The bar artwork is added after the buttons and orbs, so it renders above them as a later
  // sibling.
  Art(barWindow,barArt,440,105,880,210,new Rect(0,160,2056,490));
  // The tenth label is "0" because (10 % 10) is 0, matching the key row where 0 follows 9.
  for(int i=0;i<10;i++)Text(barWindow,(i+1)%10==0?"0":(i+1).ToString(),205f+i*52.25f,42,40,18,12,TextAlignmentOptions.Center);
  hp=Text(barWindow,"100 / 100",96,104,119,26,15);mp=Text(barWindow,"100 / 100",784,104,119,26,15);Text(barWindow,"Level 1",440,26,450,20,12,TextAlignmentOptions.Center,Gold);
  notice=Text(root,"",0,242,740,32,18,TextAlignmentOptions.Center,Gold,new Vector2(.5f,0));
 }
 void BuildBreath(){
  // The meter is anchored to the top centre of the screen and starts hidden until UpdateBreath
  // shows it.
  breathPanel=Rect(root,"Breath meter",0,-156,360,64,new Vector2(.5f,1));
  Fill(breathPanel,"Breath inset",180,22,302,22,new Color(.02f,.055f,.06f,.94f));
  // A left pivot lets UpdateBreath shrink the bar toward its left end. The sheen child is anchored
  // at the fill's left-middle so it shrinks along with it.
  breathFill=Fill(breathPanel,"Air remaining",30,22,300,18,new Color(.10f,.38f,.45f));breathFill.rectTransform.pivot=new Vector2(0,.5f);
  Fill(breathFill.transform,"Air sheen",0,6,300,2,new Color(.49f,.80f,.82f,.46f),new Vector2(0,.5f)).rectTransform.pivot=new Vector2(0,.5f);
  var frame=Fill(breathPanel,"Engraved breath frame",180,22,360,44,Color.white);frame.sprite=slimFrame;frame.type=Image.Type.Sliced;frame.pixelsPerUnitMultiplier=2;frame.fillCenter=false;
  breathLabel=Text(breathPanel,"BREATH",180,54,340,26,18,TextAlignmentOptions.Center,Gold);breathLabel.characterSpacing=1.3f;
  breathPanel.gameObject.SetActive(false);
 }
 void UpdateBreath(){
  // The meter appears while the hero is submerged and stays until breath has refilled to within
  // 0.05 of capacity. It is always hidden after death.
  var breath=controls.breath;bool show=!controls.dead&&(controls.submerged||breath.remaining<breath.capacity-.05f);breathPanel.gameObject.SetActive(show);if(!show)return;
  breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*breath.Fraction);breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*breath.Fraction);
  // The bar turns rust-red below 20% remaining air.
  breathFill.color=breath.Fraction<.2f?new Color(.72f,.22f,.08f):new Color(.18f,.56f,.64f);
  // While submerged, the label rounds up, so 7.2 seconds left reads "BREATH · 8s". Surfacing
  // before breath is full shows the catching-breath label.
  breathLabel.text=breath.IsDrowning?"DROWNING":controls.submerged?"BREATH · "+Mathf.CeilToInt(breath.remaining)+"s":"CATCHING BREATH";
 }
 /// <summary>
 /// The sliced panel sprite draws only its border because fillCenter is off. A
 /// pixelsPerUnitMultiplier of 4 makes the border artwork render smaller than at the default.
 /// </summary>
 void MetalFrame(Transform p,float width,float height){var f=Fill(p,"Carved iron frame",0,0,width,height,new Color(.9f,.93f,.95f),Vector2.one*.5f);f.sprite=panelFrame;f.type=Image.Type.Sliced;f.pixelsPerUnitMultiplier=4;f.fillCenter=false;}
 void Portrait(){
  var portrait=Rect(root,"Player frame",18,-18,340,130,new Vector2(0,1));portrait.pivot=new Vector2(0,1);blocks.Add(portrait);
  // The portrait is rendered live into a 256-pixel render texture that is destroyed with the other
  // owned objects.
  portraitTexture=new RenderTexture(256,256,16){name="Viking portrait",antiAliasing=2};owned.Add(portraitTexture);
  // Square render target; a circular mask keeps the live camera behind the art ring.
  var portraitView=Round(portrait,"Live Viking portrait",portraitTexture,55,-55,82);
  portraitView.rectTransform.anchorMin=portraitView.rectTransform.anchorMax=new Vector2(0,1);
  var portraitArt=Art(portrait,ringArt,55,-55,109,109);portraitArt.rectTransform.anchorMin=portraitArt.rectTransform.anchorMax=new Vector2(0,1);
  Text(portrait,"Viking",198,-18,166,36,20,TextAlignmentOptions.Left,Gold,new Vector2(0,1));
  SurvivalBar(portrait,"Cold",coldArt,-52,new Color(.20f,.52f,.69f),out coldArea,out coldFill,out coldLabel);
  SurvivalBar(portrait,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f),out foodArea,out foodFill,out foodLabel);
  // The protection box is in blocks and is one of the three hover areas that UpdateSurvival uses
  // for the tooltip.
  protectionArea=Rect(portrait,"Cold protection",393,-52,67,30,new Vector2(0,1));blocks.Add(protectionArea);
  Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron);
  var shield=(Graphic)Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<TravelShield>();shield.color=Silver;shield.raycastTarget=false;
  protectionLabel=Text(protectionArea,"—",43,15,34,26,13);
  status=Text(portrait,"Ready",233,-119,236,24,14,TextAlignmentOptions.Left,Silver,new Vector2(0,1));
  Text(portrait,"1",55,-103,36,24,16,TextAlignmentOptions.Center,Gold,new Vector2(0,1));
  // The portrait camera sees only layer 29, the same mask as the map camera. Its 0.025–1.7 clip
  // range limits it to objects near the head it is aimed at in LateUpdate.
  portraitCamera=new GameObject("New Viking portrait camera").AddComponent<Camera>();portraitCamera.targetTexture=portraitTexture;portraitCamera.clearFlags=CameraClearFlags.SolidColor;portraitCamera.backgroundColor=new Color(.075f,.09f,.105f);portraitCamera.fieldOfView=26;portraitCamera.nearClipPlane=.025f;portraitCamera.farClipPlane=1.7f;portraitCamera.cullingMask=1<<29;portraitCamera.allowHDR=false;
 }
 void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text){
  // Each bar is anchored to the portrait's top-left corner and added to blocks, so hovering it
  // both blocks the pointer and triggers the survival tooltip.
  area=Rect(parent,label+" indicator",233,y,236,27,new Vector2(0,1));blocks.Add(area);
  Fill(area,"Metal rim",118,13.5f,236,27,new Color(.31f,.34f,.36f));Fill(area,"Inset",118,13.5f,232,23,Iron);
  // The fill's pivot is on its left edge. UpdateSurvival sets its width from 0 to 201.
  fill=Fill(area,label+" fill",29,13.5f,201,17,color);fill.rectTransform.pivot=new Vector2(0,.5f);
  // The glyph switches to its food form only when the label is exactly "Hunger".
  var glyph=(Graphic)Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<TravelSurvivalGlyph>();((TravelSurvivalGlyph)glyph).food=label=="Hunger";glyph.color=label=="Hunger"?Gold:new Color(.56f,.81f,.96f);glyph.raycastTarget=false;
  Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));
  text=Text(area,label+" —",134,13.5f,193,25,13,TextAlignmentOptions.Left);
 }
 void BuildTooltip(){
  // The tooltip is anchored and pivoted at its top-left corner, so it hangs down from (132, −183)
  // below the portrait frame.
  tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1));tooltip.pivot=new Vector2(0,1);
  Fill(tooltip,"Tooltip metal",179,77,358,154,Silver);Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);
  tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft);tooltipText.textWrappingMode=TextWrappingModes.Normal;
  tooltip.gameObject.SetActive(false);
 }
 void UpdateSurvival(){
  // live requires a survival component that reports data. Without it both bars are empty and the
  // labels show dashes.
  bool HoveringArea(RectTransform r)=>RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);bool live=survival&&survival.HasData;
  coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(live?Mathf.Clamp01(survival.ColdExposure):0));
  foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(live?Mathf.Clamp01(survival.FoodRemaining):0));
  // For example, ColdExposure 0.437 fills 87.8 of the 201 units and reads "Cold · 44%".
  coldLabel.text=live?"Cold · "+(survival.ColdExposure*100).ToString("0")+"%":"Cold —";
  foodLabel.text=live?"Hunger · "+survival.HungerStage:"Hunger —";
  protectionLabel.text=live?survival.ProtectionPoints.ToString("0"):"—";
  coldLabel.color=live&&survival.ColdDanger?new Color(1f,.56f,.32f):TextColor;foodLabel.color=live&&survival.HungerDanger?new Color(1f,.56f,.32f):TextColor;
  bool cold=HoveringArea(coldArea),food=HoveringArea(foodArea),protection=HoveringArea(protectionArea);
  bool show=(cold||food||protection)&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf;
  tooltip.gameObject.SetActive(show);
  // Without data a fixed explanation is shown. With data, protection wins over cold and cold over
  // hunger when the areas report overlapping hovers. The tooltip is suppressed while the atlas or
  // menu window is open.
  if(show)tooltipText.text=!live?"Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs.":protection?"Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors:cold?"Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors:"Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100).ToString("0")+"%\n"+survival.Factors;
 }
 void Map(){
  // The minimap block is anchored to the top-right corner of the screen.
  var r=Rect(root,"Runic minimap",-152,-194,280,288,new Vector2(1,1));blocks.Add(r);
  mapTexture=new RenderTexture(512,512,16){name="Live Saltrock minimap",antiAliasing=2};owned.Add(mapTexture);
  var map=Round(r,"Map",mapTexture,140,146,207);Art(r,ringArt,140,146,270,270);mapArrow=Pointer(r,140,146,22);
  var tod=Art(r,Wiki("day"),251,40,26,26);timeIcon=tod;
  var fog=Art(r,Wiki("fog"),29,40,26,26);weatherIcon=fog;
  clock=Text(r,"",229,13,110,22,12,TextAlignmentOptions.Center);weather=Text(r,"",58,13,102,22,13,TextAlignmentOptions.Left);
  // The title is renamed "Location title" so that LateUpdate can find it by the path Runic
  // minimap/Location title.
  var title=Text(r,"Whalebone Shore",140,316,280,30,18,TextAlignmentOptions.Center,Gold);title.name="Location title";
  // Zoom steps by 20 within a range of 25–180. Starting from 70, pressing + gives 50, then 30,
  // then 25. Escape on the atlas resets the size to 70.
  Button(r,"−",244,90,23,23,()=>mapCamera.orthographicSize=Mathf.Min(180,mapCamera.orthographicSize+20));Button(r,"+",244,118,23,23,()=>mapCamera.orthographicSize=Mathf.Max(25,mapCamera.orthographicSize-20));
  // The orthographic map camera renders only layer 29 into the minimap texture. LateUpdate places
  // it 120 units above the hero, well within its 210-unit far plane.
  mapCamera=new GameObject("Norse HUD map camera").AddComponent<Camera>();mapCamera.orthographic=true;mapCamera.orthographicSize=70;mapCamera.targetTexture=mapTexture;mapCamera.nearClipPlane=.1f;mapCamera.farClipPlane=210;mapCamera.cullingMask=1<<29;mapCamera.clearFlags=CameraClearFlags.SolidColor;mapCamera.backgroundColor=new Color(.1f,.15f,.17f);mapCamera.allowHDR=false;
 }
 void Panels(){
  var quest=Rect(root,"Quest tracker",-158,-401,282,104,new Vector2(1,1));blocks.Add(quest);Fill(quest,"Quest shade",141,52,282,104,new Color(.025f,.03f,.035f,.63f));Text(quest,"QUEST LOG",141,84,258,27,15,TextAlignmentOptions.Left,Gold);Text(quest,"No tracked quests",141,48,258,32,14,TextAlignmentOptions.Left,Silver);
  var chatWin=Rect(root,"Local chat",18,20,310,165);chatWin.pivot=Vector2.zero;blocks.Add(chatWin);Fill(chatWin,"Chat shade",155,82,310,165,new Color(.018f,.025f,.03f,.64f));Text(chatWin,"Local",48,147,75,25,14,TextAlignmentOptions.Center,Gold);chat=Text(chatWin,log,155,84,282,94,14,TextAlignmentOptions.TopLeft,null);chat.textWrappingMode=TextWrappingModes.Normal;
  // The text created on this line is child 0 of the input background. It serves as both the
  // field's viewport and its text component.
  var inputBg=Fill(chatWin,"Chat input",155,20,286,30,new Color(.025f,.035f,.045f,.9f));inputBg.raycastTarget=true;input=inputBg.gameObject.AddComponent<TMP_InputField>();Text(inputBg.transform,"",0,0,268,28,14,TextAlignmentOptions.Left,null,Vector2.one*.5f).rectTransform.sizeDelta=new Vector2(268,28);input.textViewport=inputBg.transform.GetChild(0).GetComponent<RectTransform>();input.textComponent=inputBg.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
  var placeholder=Text(inputBg.transform,"Enter: local message",0,0,266,28,14,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);input.placeholder=placeholder;input.onSubmit.AddListener(SendChat);
 }
 /// <summary>
 /// Angle brackets are swapped for look-alike characters so typed text cannot open rich-text tags.
 /// Only the last four lines are kept, so a five-line log skips one. Even an empty submit clears
 /// and deselects the field, and it records the frame.
 /// </summary>
 void SendChat(string value){if(!string.IsNullOrWhiteSpace(value)){log+="\nYou: "+value.Replace("<","‹").Replace(">","›");var lines=log.Split('\n');log=string.Join("\n",lines.Skip(Math.Max(0,lines.Length-4)));chat.text=log;}input.text="";input.DeactivateInputField();EventSystem.current.SetSelectedGameObject(null);chatSentFrame=Time.frameCount;}
 void Menus(){
  BuildDock();
  window=Rect(root,"Menu window",0,40,490,410,Vector2.one*.5f);blocks.Add(window);Fill(window,"Background",245,205,490,410,new Color(.025f,.035f,.043f,.98f));Fill(window,"Top silver",245,409,490,2,Silver);windowTitle=Text(window,"Character",245,370,410,38,25,TextAlignmentOptions.Center,Gold);windowText=Text(window,"",245,250,410,170,16,TextAlignmentOptions.TopLeft);windowText.textWrappingMode=TextWrappingModes.Normal;
  Button(window,"Close",423,372,80,31,()=>window.gameObject.SetActive(false));
  // Each equipment button flips its flag on the controls, reapplies the equipment and reopens the
  // character section to refresh the text.
  Button(window,"Body armor",100,136,140,35,()=>{controls.armor=!controls.armor;controls.Equipment();Open(1);});Button(window,"Belt",247,136,120,35,()=>{controls.belt=!controls.belt;controls.Equipment();Open(1);});Button(window,"Twinwolf sword",389,136,150,35,()=>{controls.weapon=!controls.weapon;controls.Equipment();Open(1);});
  Button(window,"Region tour",130,90,200,33,()=>RegionTour.Toggle());Button(window,"Compare movements · F6",355,90,230,33,()=>{controls.SelectThird(!controls.third);Open(1);});
  Button(window,"Death / revive",130,47,200,30,()=>{if(controls.dead)controls.Revive();else controls.Die();});Button(window,"Walk / run",355,47,230,30,()=>{controls.walking=!controls.walking;Open(3);});
  window.gameObject.SetActive(false);
  BuildAtlas();
  BuildAuxiliaryWindows();
  BuildTravel();
 }
 void BuildAtlas(){
  // The atlas is centred on the screen and covers most of the 1600×900 reference area.
  worldMap=Rect(root,"World atlas",0,0,1040,790,Vector2.one*.5f);blocks.Add(worldMap);
  Fill(worldMap,"Atlas backing",520,395,1040,790,new Color(.026f,.030f,.035f,.98f));
  Text(worldMap,"WORLD ATLAS",520,754,760,35,25,TextAlignmentOptions.Center,Gold);Button(worldMap,"Close · M",955,754,125,31,()=>worldMap.gameObject.SetActive(false));
  Text(worldMap,"RUNEWARD  ›  SALTROCK TUNDRA",370,708,650,31,17,TextAlignmentOptions.Left,Gold);
  // The player arrow is a child of the region image with its anchor at the lower-left corner.
  // LateUpdate scales the regional position by the image size to place it.
  var imageRect=Art(worldMap,regionArt,344,376,650,650).rectTransform;regionImage=imageRect;regionMarker=Pointer(imageRect,0,0,22);
  Text(worldMap,"Saltrock Tundra",850,651,270,35,24,TextAlignmentOptions.Center,Gold);
  Text(worldMap,"Full region blockout\n\n64 planning tiles\nOriginal Saltrock geography\n\nLandmark placement: review\nLocal movement: live",850,504,270,244,17,TextAlignmentOptions.TopLeft).textWrappingMode=TextWrappingModes.Normal;
  regionPosition=Text(worldMap,"",850,338,270,80,16,TextAlignmentOptions.TopLeft);regionPosition.textWrappingMode=TextWrappingModes.Normal;
  Button(worldMap,"Highlight player",850,263,270,36,()=>{regionMarker.localScale=Vector3.one*1.5f;Notify("Your gold arrow marks the current position");});
  Text(worldMap,"M or Escape to close",850,79,270,28,15,TextAlignmentOptions.Center,Silver);
  Text(worldMap,"Wiki regional artwork • northern orientation preserved",520,25,940,24,14,TextAlignmentOptions.Center,Silver);
  // BuildBoatMarker relies on regionImage, regionMarker and worldMap, all of which exist by this
  // point.
  BuildBoatMarker();
  worldMap.gameObject.SetActive(false);
 }
 void AtlasFrame(Texture2D texture,float x,float width,int sibling){
  if(!texture)return;var rect=Rect(worldMap,"Classic atlas frame",x+width/2,395,width,790);
  var raw=rect.gameObject.AddComponent<RawImage>();raw.texture=texture;raw.uvRect=new Rect(0,.15234375f,texture==atlasRight?.625f:1,.84765625f);raw.color=new Color(.42f,.47f,.51f,1);raw.raycastTarget=false;
  rect.SetSiblingIndex(sibling);
 }
 public Vector2 RegionalPosition(Vector3 world){
  // The world x and z coordinates are normalised within the world bounds. InverseLerp clamps them,
  // so positions outside the bounds pin to the edges.
  var normalized=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));
  // The normalised point is then mapped into the regional sub-rectangle of the artwork. For
  // example, world (0, y, 125) normalises to (0.5, 0.75) and becomes (0.275, 0.24625).
  return new Vector2(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,normalized.x),Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,normalized.y));
 }
 public void Open(int section){
  CloseAuxiliary();
  // Section 2 toggles the atlas and always hides the menu window.
  if(section==2){worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);window.gameObject.SetActive(false);return;}
  // Any section other than 2 shows the menu window without toggling. Section 1 is equipment, and
  // any other value shows the controls page.
  window.gameObject.SetActive(true);windowTitle.text=section==1?"VIKING • EQUIPMENT":"CONTROLS";
  windowText.text=section==1?"Body armor: "+(controls.armor?"equipped":"removed")+"\nBelt: "+(controls.belt?"equipped":"removed")+"\nWeapon: "+(controls.weapon?"Twinwolf Runeblade":"unequipped")+"\nHelmet and cloak: empty\nMovement: "+(controls.third?"purchased Nordic":"fitted Classic"):"W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run\nV  Bird’s-eye view   •   F8  Region tour";
 }
 /// <summary>
 /// Slots 8 and 9 are always empty, and casting is refused after death. Slots 0–6 map to their own
 /// Try calls, and every other slot in 0–7 falls through to healing.
 /// </summary>
 public void Cast(int n){if(n>=8){Notify("Empty action slot");return;}if(controls.dead){Notify("Revive before using abilities");return;}var world=controls.world.player;bool ok=n switch{0=>world.TryCast(),1=>world.TryNova(),2=>world.TryThunder(),3=>world.TryIce(),4=>world.TryInvisible(),5=>world.TryLight(),6=>world.TryPortal(),_=>world.TryHeal()};Notify(ok?names[n]:"Ability unavailable — check target, resource or cooldown");}
 /// <summary>
 /// A notice lasts three seconds. Update clears it once the time has passed.
 /// </summary>
 public void Notify(string value){notice.text=value;noticeUntil=Time.time+3;}
 void Update(){
  // Nothing updates until the controls report ready and a canvas exists. Show re-enables the
  // canvas every frame.
  if(!controls||!controls.Ready||!canvas)return;Show();UpdateSurvival();UpdateBreath();UpdateDock();UpdateTravel();
  // Return is ignored on the frame that chat was submitted. Escape closes the backpack or journal
  // first, then the atlas (also resetting the zoom), then the menu window, and otherwise opens the
  // controls page. Keys 1–8 cast slots 0–7.
  if(!Typing){if(Input.GetKeyDown(KeyCode.Return)&&Time.frameCount!=chatSentFrame)input.ActivateInputField();if(Input.GetKeyDown(KeyCode.C))Open(1);if(Input.GetKeyDown(KeyCode.B))ToggleBackpack();if(Input.GetKeyDown(KeyCode.P))OpenJournal(0);if(Input.GetKeyDown(KeyCode.L))OpenJournal(1);if(Input.GetKeyDown(KeyCode.O))OpenJournal(2);if(Input.GetKeyDown(KeyCode.M))Open(2);if(Input.GetKeyDown(KeyCode.Escape)){if(AuxiliaryOpen)CloseAuxiliary();else if(worldMap.gameObject.activeSelf){worldMap.gameObject.SetActive(false);mapCamera.orthographicSize=70;}else if(window.gameObject.activeSelf)window.gameObject.SetActive(false);else Open(3);}for(int i=0;i<8;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))Cast(i);}
  // The health orb fill is Health/MaxHealth and reads 0 after death. The mana orb is measured
  // against a fixed 100.
  var world=controls.world.player;healthMat.SetFloat("_Fill",controls.dead?0:world.Health/world.MaxHealth);manaMat.SetFloat("_Fill",world.Mana/100);
  hp.text=(controls.dead?0:Mathf.CeilToInt(world.Health))+" / "+Mathf.CeilToInt(world.MaxHealth);mp.text=Mathf.CeilToInt(world.Mana)+" / 100";status.text=(controls.dead?"Fallen":controls.swimming?"Swimming":controls.state=="Idle"?"Ready":controls.state)+(survival.MockData?" · Survival preview":"");
  if(Time.time>noticeUntil)notice.text="";
  // The cooldown order matches the action slots and the names array.
  float[] remaining={world.Cooldown,world.NovaCooldown,world.ThunderCooldown,world.IceCooldown,world.InvisCooldown,world.LightCooldown,world.PortalCooldown,world.HealCooldown};
  // A slot shows the rounded-up seconds, with a 65%-opaque shade, while more than 0.05 seconds
  // remain. For example, 2.3 seconds displays "3".
  for(int i=0;i<8;i++){cooldowns[i].text=remaining[i]>.05f?Mathf.CeilToInt(remaining[i]).ToString():"";shades[i].color=new Color(0,0,0,remaining[i]>.05f?.65f:0);}
  // The Cozy modules are looked up again every frame, including inactive children of the
  // environment's Cozy object.
  var scenery=FindAnyObjectByType<RegionEnvironment>();if(scenery&&scenery.cozy){cozyTime=scenery.cozy.GetComponentInChildren<DistantLands.Cozy.CozyTimeModule>(true);cozyWeather=scenery.cozy.GetComponentInChildren<DistantLands.Cozy.CozyWeatherModule>(true);}
  // Hours 6 to 17 use the day icon. The sprite is replaced only when the texture changes, because
  // every SetIcon call creates another owned sprite.
  if(cozyTime){var time=cozyTime.currentTime;clock.text=time.ToString()+(cozyTime.perennialProfile.pauseTime?" · fixed":"");var icon=Wiki(time.hours>=6&&time.hours<18?"day":"night");if(icon&&timeIcon.sprite?.texture!=icon)SetIcon(timeIcon,icon);}else clock.text="—";
  // Name checks run in priority order: blizzard before snow, then rain, gale or storm, cloud or
  // fog, and finally clear sky. For example, a profile named "Light Rain" becomes "rainy" and
  // reads "Rain".
  var profile=cozyWeather?cozyWeather.ecosystem.currentWeather:null;string identity=profile?profile.name.ToLowerInvariant():"";string wikiName=identity.Contains("blizzard")?"blizzard":identity.Contains("snow")?"snowfall":identity.Contains("rain")?"rainy":identity.Contains("gale")||identity.Contains("storm")?"gale":identity.Contains("cloud")||identity.Contains("fog")?"fog":"clear-sky";weather.text=!profile?"—":wikiName=="fog"?"Cloudy":wikiName=="clear-sky"?"Clear":wikiName=="snowfall"?"Snow":wikiName=="rainy"?"Rain":wikiName=="gale"?"Gale":"Blizzard";
  var weatherArt=Wiki(wikiName);if(profile&&weatherArt&&weatherIcon.sprite?.texture!=weatherArt)SetIcon(weatherIcon,weatherArt);
 }
 /// <summary>
 /// Each sprite created here stays in owned until OnDestroy.
 /// </summary>
 void SetIcon(Image i,Texture2D tex){var sprite=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),Vector2.one*.5f);owned.Add(sprite);i.sprite=sprite;}
 void LateUpdate(){
  if(!controls||!controls.Ready||!mapCamera)return;var hero=controls.Hero;
  // The map camera looks straight down from 120 units above the hero and does not rotate, so the
  // map stays north-up. The arrow turns by the negative yaw, so a heading of 90° rotates it 90°
  // clockwise.
  mapCamera.transform.SetPositionAndRotation(hero.position+Vector3.up*120,Quaternion.Euler(90,0,0));mapArrow.localRotation=Quaternion.Euler(0,0,-hero.eulerAngles.y);
  // The atlas arrow uses the same mapping and rotation as the skiff marker, and its coordinates
  // count down from the image's top edge.
  if(regionMarker){var rel=RegionalPosition(hero.position);regionMarker.anchoredPosition=Vector2.Scale(rel,regionImage.sizeDelta);regionMarker.localRotation=Quaternion.Euler(0,0,-hero.eulerAngles.y);regionPosition.text="Your position\n"+(rel.x*100).ToString("F1")+" / "+((1-rel.y)*100).ToString("F1");}
  UpdateBoatMarker();
  // The minimap title is found by path each frame and set to the area name for the hero's x and z.
  var location=root.Find("Runic minimap/Location title");if(location)location.GetComponent<TMP_Text>().text=RegionLayout.Area(hero.position.x,hero.position.z);
  // A visible rider from the vehicles component takes priority. Otherwise subjects[2] is used in
  // third mode and subjects[1] otherwise.
  var portraitBody=controls.vehicles&&controls.vehicles.VisibleRider?controls.vehicles.VisibleRider:controls.subjects[controls.third?2:1];
  // The first transform named bone_Head or head becomes the focus. Without one, the focus falls
  // back to 1.65 units above the hero.
  var head=System.Array.Find(portraitBody.GetComponentsInChildren<Transform>(),t=>t.name=="bone_Head"||t.name=="head");
  var focus=head?head.position+Vector3.up*.06f:hero.position+Vector3.up*1.65f;
  // The camera sits 0.92 units in front of the body and turns back toward the face.
  portraitCamera.transform.position=focus+portraitBody.transform.forward*.92f+Vector3.up*.025f;
  portraitCamera.transform.LookAt(focus);
 }
 /// <summary>
 /// The static instance is cleared only if it still points here. The separate canvas object, both
 /// cameras and every owned asset are destroyed along with this component.
 /// </summary>
 void OnDestroy(){if(current==this)current=null;if(canvas)Destroy(canvas.gameObject);if(mapCamera)Destroy(mapCamera.gameObject);if(portraitCamera)Destroy(portraitCamera.gameObject);foreach(var o in owned)if(o)Destroy(o);}
 /// <summary>
 /// bagItems and bagQuantities are filled in inventory-slot order. A journalSection of −1 means no
 /// journal section is open.
 /// </summary>
 readonly List<(RectTransform area,string text)> dockHints=new();readonly List<Image> bagItems=new();readonly List<TMP_Text> bagQuantities=new();readonly List<GameObject> spellRows=new();int journalSection=-1;string bagSelection="";
 /// <summary>
 /// The default world bounds are a 500-unit square centred on the origin. The regional corners are
 /// fractions of the atlas image that this square maps into.
 /// </summary>
 public Vector2 regionalSouthWest=new(.13f,.085f),regionalNorthEast=new(.42f,.30f);public Vector2 worldSouthWest=new(-250,-250),worldNorthEast=new(250,250);
}
}
