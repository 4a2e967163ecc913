/*
 * Builds and runs a heads-up display entirely in code. Initialize creates a screen-space overlay
 * canvas and loads fonts and frame sprites, then assembles the action bar, portrait, minimap,
 * chat, menus, atlas, dock, backpack, journal and travel panels through small factory helpers such
 * as Rect, Fill, Text, Art and Button. Each frame, Update refreshes readouts from the supplied
 * TravelControls and its player, the survival readout, the inventory and the weather modules, and
 * reads hotkeys unless the chat field has focus. LateUpdate then places the minimap and portrait
 * cameras and the atlas markers once movement for the frame is done. Panels and buttons go into
 * blocks, which the static PointerBlocked tests, and created sprites, materials, fonts and render
 * textures go into owned so that OnDestroy can release them.
 */
using System; using System.Collections.Generic; using System.Linq;
using MeldeMex.Net;
using DistantLands.Cozy; using DistantLands.Cozy.Data; using TMPro; using UnityEngine;
using UnityEngine.EventSystems; using UnityEngine.UI;
namespace MeldeMex.LorbeVia.RegionV3
{
/// <summary>
/// Execution order 300 makes Update and LateUpdate run after scripts with a lower order, so the
/// values read each frame are that frame's values.
/// </summary>
[DefaultExecutionOrder(300)]
public sealed class TravelHud : MonoBehaviour
{
  /// <summary>
  /// Shared palette: Iron backs buttons and panels, Silver is used for edges and secondary text,
  /// TextColor is the default text colour in Text, and Gold is used for headings and labels.
  /// </summary>
  static readonly Color Iron=new Color(.06f,.07f,.08f,.96f), Silver=new Color(.60f,.62f,.63f), TextColor=new Color(.88f,.88f,.84f), Gold=new Color(.85f,.71f,.43f);
  const TextAlignmentOptions center=TextAlignmentOptions.Center, left=TextAlignmentOptions.Left, right=TextAlignmentOptions.Right;
  /// <summary>
  /// Single live instance, used by the static Typing and PointerBlocked. Initialize sets it, and
  /// OnDestroy clears it only when it still points at this object.
  /// </summary>
  static TravelHud current;
  public TravelControls controls; public Canvas canvas; public RectTransform root;
  TMP_FontAsset font, titleFont; Sprite panelFrame, slimFrame; TMP_Text hp,mp,clock,weather,notice,chat,status,windowTitle,windowText;
  RectTransform window,worldMap,regionMarker,regionImage; TMP_Text regionPosition; TMP_InputField input; Camera mapCamera,portraitCamera; RenderTexture mapTexture,portraitTexture;
  /// <summary>
  /// blocks holds every rect that PointerBlocked treats as covering the screen. owned holds
  /// generated assets that OnDestroy destroys. cooldowns and shades are filled in action-bar order,
  /// so index i belongs to hotbar slot i.
  /// </summary>
  List<RectTransform> blocks=new List<RectTransform>(); List<UnityEngine.Object> owned=new List<UnityEngine.Object>(); List<TMP_Text> cooldowns=new List<TMP_Text>(); List<Image> shades=new List<Image>();
  /// <summary>
  /// names and kinds run in parallel by action slot: slot i shows names[i] and the icon
  /// "Icons/spell_"+kinds[i]. Cast's switch and Update's cooldown array use the same slot order.
  /// </summary>
  string[] names={"Arcane bolt","Frost nova","Thunder","Ice shard","Invisibility","Guiding light","Portal","Healing"};
  int[] kinds={0,1,4,5,6,7,2,3}; string log="<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
  Material healthMat,manaMat,disc; Image timeIcon,weatherIcon; RectTransform mapArrow;
  public TravelSurvivalReadout survival;
  /// <summary>
  /// RegionalPosition maps the world rectangle between worldSouthWest and worldNorthEast (x and z)
  /// onto this sub-rectangle of the regional artwork, given as fractions of the image's width and
  /// height.
  /// </summary>
  public Vector2 regionalSouthWest=new Vector2(.13f,.085f), regionalNorthEast=new Vector2(.42f,.3f);
  public Vector2 worldSouthWest=new Vector2(-250,-250), worldNorthEast=new Vector2(250,250);
  public Texture2D barArt,ringArt,classicBar,classicMap,regionArt,atlasLeft,atlasRight;
  public Texture2D coldArt,foodArt;
  Image coldFill,foodFill;
  TMP_Text coldLabel,foodLabel;
  TMP_Text protectionLabel,tooltipText;
  RectTransform coldArea,foodArea,protectionArea,tooltip;
  RectTransform breathPanel; Image breathFill; TMP_Text breathLabel;
  CozyTimeModule cozyTime; CozyWeatherModule cozyWeather;
  float noticeUntil;
  int chatSentFrame=-1;

  RectTransform boatMarker; TMP_Text boatPosition;
  /// <summary>
  /// Read-only views of the skiff marker. BoatMarkerExpected recomputes where the marker should sit
  /// from the boat's current position, so it can be compared with BoatMarkerPosition.
  /// </summary>
  public bool BoatMarkerVisible => boatMarker && boatMarker.gameObject.activeSelf;
  public Vector2 BoatMarkerPosition => boatMarker ? boatMarker.anchoredPosition : Vector2.zero;
  public Vector2 BoatMarkerExpected => controls.vehicles.boat
    ? Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position), regionImage.sizeDelta) : Vector2.zero;
  /// <summary>
  /// Creates the skiff marker and its text readout. Call it only after regionImage, regionMarker
  /// and worldMap exist, as BuildAtlas does.
  /// </summary>
  void BuildBoatMarker()
  {
    // Create the marker as a regional-map child so the calculated
    // local-pixel anchors share its origin and RectTransform meaning.
    boatMarker = Rect(regionImage, "Your saved skiff", 0,0,24,24);
    var marker = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
    marker.color = new Color(.38f,.93f,1f); marker.raycastTarget=false;
    var outline = boatMarker.gameObject.AddComponent<Outline>(); outline.effectColor=new Color(.02f,.08f,.10f,1); outline.effectDistance=new Vector2(2,-2);
    // Taking the player arrow's sibling index moves the arrow one place later, so the gold arrow
    // draws above the cyan skiff when they overlap.
    boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
    boatMarker.gameObject.SetActive(false);
    // The readout sits in the atlas's right-hand column, not on the regional image, so it stays
    // put while the marker moves.
    boatPosition=Text(worldMap,"No skiff summoned",850,160,270,98,16,TextAlignmentOptions.TopLeft);
    boatPosition.textWrappingMode=TextWrappingModes.Normal;
  }
  /// <summary>
  /// Called from LateUpdate. It hides the marker when there is no boat or the boat is inactive in
  /// the hierarchy, and otherwise places it with the same mapping used for the player arrow.
  /// </summary>
  void UpdateBoatMarker()
  {
    if(!boatMarker) return;
    var boat=controls.vehicles && controls.vehicles.boat ? controls.vehicles.boat : null;
    bool has=boat && boat.gameObject.activeInHierarchy;
    boatMarker.gameObject.SetActive(has);
    if(!has){boatPosition.text="No skiff summoned";return;}
    var normalised=RegionalPosition(boat.transform.position);
    boatMarker.anchoredPosition=Vector2.Scale(normalised,regionImage.sizeDelta);
    string deck=boat.Piloted?"Underway":"Moored";
    // The second coordinate is flipped so it reads as a percentage from the top of the image. For
    // example, normalised (0.275, 0.1925) is shown as "27.5 / 80.8".
    boatPosition.text="YOUR SKIFF · cyan boat\n"+deck+" · "+Vector3.Distance(controls.Hero.position,boat.transform.position).ToString("F0")+" m away\n"+(normalised.x*100).ToString("F1")+" / "+((1-normalised.y)*100).ToString("F1");
  }

  // -- Auxiliary screens (backpack, journal, dock) ---
  RectTransform dock,bagWindow,journalWindow,dockTip;
  TMP_Text dockTipText,bagFooter,bagDetail,bagCount,journalTitle,journalBody;
  readonly List<(RectTransform rt,string text)> dockHints=new List<(RectTransform rt,string text)>();
  readonly List<Image> bagItems=new List<Image>();
  readonly List<TMP_Text> bagQuantities=new List<TMP_Text>();
  readonly List<GameObject> spellRows=new List<GameObject>();
  int journalSection=-1; string bagSelection="";
  /// <summary>
  /// Only the backpack and the journal count here. The cargo window, the menu window and the atlas
  /// are separate.
  /// </summary>
  public bool AuxiliaryOpen => (bagWindow&&bagWindow.gameObject.activeSelf)||(journalWindow&&journalWindow.gameObject.activeSelf);
  public void CloseAuxiliary()
  {
    if(bagWindow)bagWindow.gameObject.SetActive(false);
    if(journalWindow)journalWindow.gameObject.SetActive(false);
    // Resetting the section means the next OpenJournal call opens a section instead of treating it
    // as a repeat press that closes it.
    journalSection=-1;
  }
  void BuildDock()
  {
    // Anchored to the bottom-right corner, so x is measured from the right edge of the screen to
    // the dock's centre.
    dock=Rect(root,"Bags and shortcuts",-170,77,316,126,new Vector2(1,0));
    blocks.Add(dock);
    Fill(dock,"Dock shadow",158,63,316,126,new Color(.025f,.035f,.043f,.78f));
    MetalFrame(dock,322,130);
    var names=new[]{"Character · C","Spellbook · P","Quest log · L","World atlas · M","Social · O","Game menu · Escape"};
    var icons=new[]{"C","P","L","M","O","Esc"};
    var glyph=new[]{"hero","","","map","","menu"};
    // Six shortcut buttons spaced 53 px apart. The first, fourth and sixth open the character
    // window, the atlas and the controls window through Open. The others open journal sections 0,
    // 1 and 2.
    for(int i=0;i<6;i++)
    {
      // Copied because the lambda would otherwise capture the single loop variable and see 6 on
      // every click.
      int index=i;
      var button=Button(dock,"",26+i*53,98,40,40,()=>{
        if(index==0)Open(1); else if(index==3)Open(2); else if(index==5)Open(3);
        else OpenJournal(index==1?0:index==2?1:2);});
      button.name="Shortcut "+names[i];
      MetalFrame(button.transform,44,44);
      // Shortcuts with a named glyph load an icon texture. The rest draw a TravelDockGlyph whose
      // kind follows the journal section the button opens.
      if(glyph[i]!="")
        DockArt(button.transform,Resources.Load<Texture2D>("Icons/menu_"+glyph[i]),0,5,27,27);
      else
      {
        var radiance=Rect(button.transform,"Shortcut emblem",0,5,25,25,Vector2.one*.5f).gameObject
          .AddComponent<TravelDockGlyph>();
        radiance.kind=index==1?0:index==2?1:2; radiance.color=Gold; radiance.raycastTarget=false;
      }
      Text(button.transform,icons[i],0,-13,38,14,10,center,Gold,Vector2.one*.5f);
      dockHints.Add((button.GetComponent<RectTransform>(),names[i]));
    }
    // The backpack button also carries the live "used / 40" count, which UpdateDock rewrites every
    // frame.
    var bag=Button(dock,"",43,33,60,45,ToggleBackpack);
    bag.name="Backpack button"; MetalFrame(bag.transform,66,51);
    DockArt(bag.transform,Resources.Load<Texture2D>("Icons/menu_bag"),-9,3,31,31);
    Text(bag.transform,"B",20,13,16,16,11,center,Gold,Vector2.one*.5f);
    bagCount=Text(bag.transform,"0 / 40",4,-15,58,15,10,center,null,Vector2.one*.5f);
    dockHints.Add((bag.GetComponent<RectTransform>(),"Backpack · B\n40 spaces in the existing inventory"));
    for(int i=0;i<4;i++)
    {
      int slot=i+1;
      // ToggleBackpack clears bagSelection, so the empty-slot message is assigned after it to make
      // sure it survives.
      var additional=Button(dock,"",107+i*56,33,44,45,()=>{if(!bagWindow.gameObject.activeSelf)ToggleBackpack();bagSelection="Bag slot "+slot+" · No bag equipped";});
      additional.name="Empty bag slot "+slot; MetalFrame(additional.transform,48,51);
      DockArt(additional.transform,Resources.Load<Texture2D>("Icons/menu_bag"),0,4,28,28).color=new Color(.45f,.48f,.50f,.4f);
      Text(additional.transform,"+",0,3,30,30,19,center,Silver,Vector2.one*.5f);
      Text(additional.transform,slot.ToString(),0,-14,30,16,10,center,Silver,Vector2.one*.5f);
      dockHints.Add((additional.GetComponent<RectTransform>(),"Additional bag slot "+slot+"\nNo bag equipped"));
    }
  }
  /// <summary>
  /// Art leaves anchors at the parent's lower-left corner. Moving both anchors to the centre makes
  /// x and y offsets from the parent's middle.
  /// </summary>
  Image DockArt(Transform parent,Texture2D texture,float x,float y,float w,float h)
  {
    var image=Art(parent,texture,x,y,w,h);
    image.rectTransform.anchorMin=image.rectTransform.anchorMax=Vector2.one*.5f;
    return image;
  }
  /// <summary>
  /// Shared shell for dock-side windows. The backing sits at (w/2, h/2) because children anchor at
  /// the panel's lower-left corner, and the frame is 8 px larger so it surrounds the backing. The
  /// panel joins blocks, so it stops clicks from reaching the world.
  /// </summary>
  RectTransform AuxiliaryWindow(string name,float x,float y,float w,float h,Vector2 anchor)
  {
    var panel=Rect(root,name,x,y,w,h,anchor);
    blocks.Add(panel);
    Fill(panel,"Dark iron backing",w/2,h/2,w,h,new Color(.025f,.034f,.040f,.98f));
    MetalFrame(panel,w+8,h+8);
    return panel;
  }
  void BuildAuxiliaryWindows()
  {
    // Backpack: a tidy grid of the hero's actual inventory.
    bagWindow=AuxiliaryWindow("Backpack window",-253,376,470,460,new Vector2(1,0));
    Text(bagWindow,"BACKPACK",172,422,260,35,23,left,Gold);
    Button(bagWindow,"Close",398,422,80,28,()=>bagWindow.gameObject.SetActive(false));
    Text(bagWindow,"Carried items",235,378,380,27,15,center,Silver);
    // Forty slots in an 8-column grid with a 48 px pitch. For example, slot 13 falls in column 5
    // and row 1, which places it at x = 65+240 = 305 and y = 326-48 = 278.
    for(int i=0;i<40;i++)
    {
      int slot=i;
      var cell=Button(bagWindow,"",65+(i%8)*48,326-(i/8)*48,42,42,()=>SelectBagItem(slot));
      cell.name="Inventory slot "+i;
      Fill(cell.transform,"Slot lower edge",0,-20,42,1,Silver,Vector2.one*.5f);
      // Item emblems occupy the centre of each slot.
      var item=Rect(cell.transform,"Item emblem",0,0,26,26,Vector2.one*.5f).gameObject.AddComponent<Image>();
      // Emblems start hidden. UpdateDock turns on and tints only the slots that hold an item.
      item.color=Silver; item.raycastTarget=false; item.gameObject.SetActive(false); bagItems.Add(item);
      bagQuantities.Add(Text(cell.transform,"",8,-10,28,15,11,right,null,Vector2.one*.5f));
    }
    bagFooter=Text(bagWindow,"",235,82,420,24,14,center,Gold);
    bagDetail=Text(bagWindow,"",235,42,420,52,14,center,null);
    bagDetail.textWrappingMode=TextWrappingModes.Normal;
    bagWindow.gameObject.SetActive(false);

    // Journal: spellbook actions, the unfinished quest log, and social state.
    journalWindow=AuxiliaryWindow("Journal window",0,25,610,500,Vector2.one*.5f);
    journalTitle=Text(journalWindow,"SPELLBOOK",282,460,470,40,25,center,Gold);
    Button(journalWindow,"Close",548,460,80,28,CloseAuxiliary);
    journalBody=Text(journalWindow,"",305,258,540,320,17,TextAlignmentOptions.TopLeft);
    journalBody.textWrappingMode=TextWrappingModes.Normal;
    // Eight spell rows in two columns by four rows, in the same slot order as the action bar.
    // Clicking a row only shows a notice and does not cast.
    for(int i=0;i<8;i++)
    {
      int slot=i;
      int row=i/2, col=i%2;
      var spell=Button(journalWindow,"",160+col*285,395-row*76,258,64,()=>Notify(names[slot]+" · Use action slot "+(slot+1)));
      spell.name="Spellbook "+names[i];
      DockArt(spell.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[i]),-99,0,40,40);
      Text(spell.transform,names[i],24,10,170,27,15,left,Gold,Vector2.one*.5f);
      Text(spell.transform,"Action slot "+(i+1),24,-14,170,22,12,left,Silver,Vector2.one*.5f);
      spellRows.Add(spell.gameObject);
    }
    Text(journalWindow,"",305,55,535,25,14,center);
    journalWindow.gameObject.SetActive(false);

    // Hover tooltip for the dock shortcuts.
    dockTip=AuxiliaryWindow("Dock tooltip",-184,189,342,84,new Vector2(1,0));
    // AuxiliaryWindow registered the tooltip in blocks. Taking it out stops a hovering tooltip
    // from counting as a click-blocking panel in PointerBlocked.
    blocks.Remove(dockTip);
    dockTipText=Text(dockTip,"",171,42,312,66,14,center);
    dockTipText.textWrappingMode=TextWrappingModes.Normal;
    dockTip.gameObject.SetActive(false);
  }
  /// <summary>
  /// The new state is read before CloseAuxiliary hides the backpack. Otherwise showing would be
  /// true on every call and the key could never close it. The menu window and the atlas close too,
  /// but the cargo window does not.
  /// </summary>
  public void ToggleBackpack()
  {
    bool showing=!bagWindow.gameObject.activeSelf;
    CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
    bagSelection="";
    bagWindow.gameObject.SetActive(showing);
  }
  /// <summary>
  /// Pressing the section that is already open closes the journal: toggle is false, so the method
  /// returns after everything has been closed. Pressing a different section switches to it.
  /// </summary>
  public void OpenJournal(int section)   // 0 spellbook, 1 quests, 2 social
  {
    bool toggle=!journalWindow.gameObject.activeSelf || journalSection!=section;
    CloseAuxiliary(); window.gameObject.SetActive(false); worldMap.gameObject.SetActive(false);
    if(!toggle)return;
    journalSection=section;
    journalWindow.gameObject.SetActive(true);
    // Spell rows show only for the spellbook section, and the body text shows only for the other
    // two.
    foreach(var row in spellRows)row.SetActive(section==0);
    journalTitle.text=section==1?"QUEST LOG":section==0?"SPELLBOOK":"SOCIAL";
    journalBody.gameObject.SetActive(section!=0);
    journalBody.text=section==1
      ? "WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available."
      : "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
  }
  /// <summary>
  /// Any slot past the end of the inventory array, any null entry and any null array all read as an
  /// empty slot.
  /// </summary>
  void SelectBagItem(int slot)
  {
    var inv=NetworkWorld.InventoryItems;
    bagSelection=(inv!=null && slot<inv.Length && inv[slot]!=null)
      ? ItemCatalog.Name(inv[slot].id)+" ×"+inv[slot].count : "Empty inventory slot";
  }
  /// <summary>
  /// Runs every frame even while the backpack is hidden, because the dock's "used / 40" count and
  /// the tooltip depend on it.
  /// </summary>
  void UpdateDock()
  {
    // Backpack grid state.
    var inv=NetworkWorld.InventoryItems;
    int used=0;
    // Exactly 40 cells are updated. Inventory entries past index 39 are neither shown nor counted.
    for(int i=0;i<40;i++)
    {
      bool has=inv!=null && i<inv.Length && inv[i]!=null;
      bagItems[i].gameObject.SetActive(has);
      bagQuantities[i].text=(has && inv[i].count>1)?inv[i].count.ToString():"";
      if(has)
      {
        used++;
        // Coloured by concrete item properties because this inventory stores
        // identifiers rather than bundled icon image resources.
        bagItems[i].color=ItemCatalog.Tint(inv[i].id);
      }
    }
    bagCount.text=used+" / 40";
    bagFooter.text=NetworkWorld.Active
      ? "Gold "+NetworkWorld.Gold+"   ·   "+used+" / 40 spaces"
      : "Offline inventory · "+used+" / 40 spaces";
    // A clicked selection wins. Otherwise the hint depends on whether any slot is filled.
    bagDetail.text=bagSelection.Length>0 ? bagSelection
      : (used==0 ? "Your backpack is empty." : "Select an item to inspect it.");

    // Dock hover tooltips.
    bool hovering=false;
    // The first hint whose rect contains the mouse wins. No camera is passed, which matches a
    // screen-space overlay canvas.
    foreach(var hint in dockHints)
      if(RectTransformUtility.RectangleContainsScreenPoint(hint.rt,Input.mousePosition))
      { hovering=true; dockTipText.text=hint.text; break; }
    // The tooltip is suppressed while the atlas, the menu window or an auxiliary window is open,
    // so it never sits on top of them.
    dockTip.gameObject.SetActive(hovering && !worldMap.gameObject.activeSelf
      && !window.gameObject.activeSelf && !AuxiliaryOpen);
  }
  RectTransform travelPanel,travelCast,cargoWindow; Image travelCastFill;
  TMP_Text travelCastLabel,travelReadout,cargoText; Button leaveBoat,crewPreview;
  /// <summary>
  /// Builds the travel panel above the bottom-left chat, a boarding or mounting progress bar above
  /// the action bar, and a hidden cargo window. The buttons forward directly to controls.vehicles.
  /// </summary>
  void BuildTravel()
  {
    travelPanel=Rect(root,"Travel controls",173,249,310,112,new Vector2(0,0));
    blocks.Add(travelPanel);
    Fill(travelPanel,"Travel backing",155,56,310,112,Iron);
    MetalFrame(travelPanel,316,118);
    Button(travelPanel,"Wolf · Z",60,79,99,30,()=>controls.vehicles.BeginMount());
    Button(travelPanel,"Skiff · R",173,79,108,30,()=>controls.vehicles.SummonBoat());
    Button(travelPanel,"Cargo",269,79,69,30,ToggleCargo);
    leaveBoat=Button(travelPanel,"Leave · Space",77,40,140,29,()=>controls.vehicles.LeaveBoat());
    crewPreview=Button(travelPanel,"Test second rower",230,40,146,29,()=>controls.vehicles.ToggleTestCompanion());
    travelReadout=Text(travelPanel,"Right-click a nearby skiff to board",155,11,295,19,11,center,Silver);
    travelCast=Rect(root,"Travel interaction bar",0,301,365,47,new Vector2(.5f,0));
    MetalFrame(travelCast,373,55);
    Fill(travelCast,"Cast backing",182,23,365,47,Iron);
    // The pivot moves to the left edge after positioning, so the bar's left edge sits 2 px inside
    // the backing and the bar grows rightwards as UpdateTravel changes its width.
    travelCastFill=Fill(travelCast,"Boarding progress",2,4,357,8,Gold);
    travelCastFill.rectTransform.pivot=new Vector2(0,.5f);
    travelCastLabel=Text(travelCast,"",182,29,345,31,17,center,Gold);
    travelCast.gameObject.SetActive(false);
    cargoWindow=AuxiliaryWindow("Skiff cargo",0,45,470,330,Vector2.one*.5f);
    Text(cargoWindow,"SKIFF CARGO",200,292,340,38,22,center,Gold);
    Button(cargoWindow,"Close",408,292,78,29,()=>cargoWindow.gameObject.SetActive(false));
    cargoText=Text(cargoWindow,"",235,160,416,212,16,TextAlignmentOptions.TopLeft);
    cargoText.textWrappingMode=TextWrappingModes.Normal;
    cargoWindow.gameObject.SetActive(false);
  }
  /// <summary>
  /// The cargo window opens only when a boat exists and the hero is within reach or rowing.
  /// Otherwise a notice explains why. The text is rebuilt on every toggle, including when the
  /// window closes.
  /// </summary>
  void ToggleCargo()
  {
    var boat=controls.vehicles.boat;
    if(!boat || !(controls.vehicles.WithinReach()||controls.vehicles.mode==TravelVehicles.Mode.Rowing)){Notify("Move near your boat to inspect cargo.");return;}
    cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
    cargoText.text=(boat.Contents.Count==0 ? "Your skiff's hold is empty."
      : string.Join("\n",boat.Contents.Select(c=>c.item+" × "+c.count)))+"\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
  }
  /// <summary>
  /// Mirrors the vehicle state each frame. Leave and crew buttons work only while rowing.
  /// </summary>
  void UpdateTravel()
  {
    var vehicles=controls.vehicles;
    if(!vehicles || !travelPanel) return;
    bool rowing=vehicles.mode==TravelVehicles.Mode.Rowing;
    leaveBoat.interactable=crewPreview.interactable=rowing;
    travelCast.gameObject.SetActive(vehicles.Casting);
    // The fill width scales linearly with progress. For example, a progress of 0.4 gives 142.8 of
    // 357 px, and with boardingSeconds = 3 the label shows "1.8 s" remaining.
    travelCastFill.rectTransform.sizeDelta=new Vector2(357*vehicles.castProgress,8);
    travelCastLabel.text=vehicles.CastLabel+" · "+((1-vehicles.castProgress)*(vehicles.mode==TravelVehicles.Mode.Boarding?vehicles.boardingSeconds:vehicles.mountCastSeconds)).ToString("F1")+" s";
    travelReadout.text=rowing ? (vehicles.CompanionTest?"Two rowers · local crew preview · 3.5× swim":"Solo rower · 2.5× swimming speed")
      : (vehicles.mode==TravelVehicles.Mode.Mounted ? (vehicles.DazedFor>0?"Dazed · "+vehicles.DazedFor.ToString("F1")+" s":"Mounted · Z to dismount") : "Right-click a nearby skiff to board");
  }
  /// <summary>
  /// False when there is no live instance or no chat field. Update uses it to suppress hotkeys
  /// while a message is being typed.
  /// </summary>
  public static bool Typing => current && current.input && current.input.isFocused;
  /// <summary>
  /// True when the canvas is shown and the mouse is over any active registered panel or button.
  /// Destroyed entries are skipped by the null-style check on r.
  /// </summary>
  public static bool PointerBlocked()
  { return current && current.canvas && current.canvas.enabled && current.blocks.Any(r=>r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition)); }

  /// <summary>
  /// Core factory. Both anchors sit at one point, so sizeDelta equals the real size, and the pivot
  /// is centred, so (x, y) is the rect's centre relative to that anchor. The default anchor is the
  /// parent's lower-left corner.
  /// </summary>
  RectTransform Rect(Transform parent,string name,float x,float y,float w,float h,Vector2? anchor=null)
  { var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent,false); var a=anchor??Vector2.zero; r.anchorMin=r.anchorMax=a; r.pivot=Vector2.one*.5f; r.anchoredPosition=new Vector2(x,y); r.sizeDelta=new Vector2(w,h); return r; }
  /// <summary>
  /// Plain coloured quad. It does not receive raycasts, so decorations never steal clicks from
  /// buttons beneath them.
  /// </summary>
  Image Fill(Transform p,string n,float x,float y,float w,float h,Color c,Vector2? a=null){var i=Rect(p,n,x,y,w,h,a).gameObject.AddComponent<Image>();i.color=c;i.raycastTarget=false;return i;}
  /// <summary>
  /// The height is raised to at least 1.6 times the font size. For example, size 25 with h = 38
  /// gives 40. Size 18 and above, or heading, uses the title font with wider spacing. Text starts
  /// unwrapped with an ellipsis, and callers switch wrapping on where needed. The object is named
  /// after its initial text.
  /// </summary>
  TMP_Text Text(Transform p,string value,float x,float y,float w,float h,float size=16,TextAlignmentOptions align=TextAlignmentOptions.Center,Color? color=null,Vector2? anchor=null,bool heading=false)
  { var t=Rect(p,value,x,y,w,Mathf.Max(h,size*1.6f),anchor).gameObject.AddComponent<TextMeshProUGUI>(); t.font=(size>=18 || heading)?titleFont:font; t.text=value;t.fontSize=size;t.alignment=align;t.color=color??TextColor;t.raycastTarget=false;t.textWrappingMode=TextWrappingModes.NoWrap;t.overflowMode=TextOverflowModes.Ellipsis;t.outlineWidth=.09f;t.outlineColor=new Color(0,0,0,.95f); if(size>=18||heading)t.characterSpacing=1.2f; return t; }
  /// <summary>
  /// The crop is given in the coordinates of a 2056×765 sheet and is rescaled to the actual
  /// texture. For example, on a 1028×765 texture the crop (0,160,2056,490) becomes
  /// (0,160,1028,490). A missing texture leaves a clear image, and each sprite joins owned.
  /// </summary>
  Image Art(Transform p,Texture2D tex,float x,float y,float w,float h,Rect? crop=null){var i=Fill(p,tex?tex.name:"art",x,y,w,h,Color.white);if(tex){var r=crop??new Rect(0,0,tex.width,tex.height);if(crop.HasValue){var scale=tex.width/2056f;var vertical=tex.height/765f;r=new Rect(r.x*scale,r.y*vertical,r.width*scale,r.height*vertical);}var s=Sprite.Create(tex,r,Vector2.one*.5f,100,0,SpriteMeshType.FullRect);owned.Add(s);i.sprite=s;}else i.color=Color.clear;return i;}
  /// <summary>
  /// Iron quad with a Button. A highlight tint above 1 brightens it on hover. Wide named buttons
  /// get a metal frame, and others get a 1 px silver top edge. Labels of up to 10 characters are
  /// uppercased at size 13 in the title font. For example, "Close" becomes "CLOSE", while
  /// "Highlight player" stays as it is at size 15. Every button joins blocks.
  /// </summary>
  Button Button(Transform p,string name,float x,float y,float w,float h,Action action){var i=Fill(p,name,x,y,w,h,Iron);i.raycastTarget=true;var b=i.gameObject.AddComponent<Button>();b.targetGraphic=i;var c=b.colors;c.highlightedColor=new Color(1.35f,1.35f,1.35f);c.pressedColor=new Color(.7f,.8f,.9f);b.colors=c;b.onClick.AddListener(()=>action());if(w>=70 && name.Length>0)MetalFrame(i.transform,w+8,h+8);else Fill(i.transform,"top edge",0,h/2-1,w,1,Silver,Vector2.one*.5f);Text(i.transform,name.Length<=10?name.ToUpperInvariant():name,0,0,w-12,h,name.Length<=10?13:15,center,Gold,Vector2.one*.5f,name.Length<=10);blocks.Add(i.rectTransform);return b;}
  Material Mat(Shader shader){var m=new Material(shader);owned.Add(m);return m;}
  /// <summary>
  /// Uses the disc material, so disc must be created before Portrait and Map call this, as
  /// Initialize does.
  /// </summary>
  RawImage Round(Transform p,string name,Texture tex,float x,float y,float size){var r=Rect(p,name,x,y,size,size).gameObject.AddComponent<RawImage>();r.texture=tex;r.material=disc;r.raycastTarget=false;return r;}
  Texture2D Wiki(string name)=>Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/"+name);
  RectTransform Pointer(Transform parent,float x,float y,float size)
  {
    var rect=Rect(parent,"Player heading",x,y,size,size);
    var arrow=rect.gameObject.AddComponent<TravelMapPointer>(); arrow.color=new Color(1,.86f,.28f); arrow.raycastTarget=false;
    var outline=rect.gameObject.AddComponent<Outline>(); outline.effectColor=new Color(0,0,0,.9f); outline.effectDistance=new Vector2(1.2f,-1.2f);
    return rect;
  }
  public void Show(){if(canvas)canvas.enabled=true;}
  /// <summary>
  /// Must be called once before the HUD does anything, since Update returns early while canvas is
  /// null. Fonts and frame sprites are loaded first because Text and MetalFrame read them while the
  /// builders run.
  /// </summary>
  public void Initialize(TravelControls c)
  {
    controls=c; current=this;
    font=HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));
    owned.Add(font);
    titleFont=HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));
    owned.Add(titleFont);
    var frame=Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
    // The Vector4 is the nine-slice border (left, bottom, right, top) in sprite pixels. It keeps
    // the corners fixed when MetalFrame and the breath frame stretch the sprite.
    panelFrame=Sprite.Create(frame,new Rect(634,789,612,248),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(70,55,70,55));
    slimFrame=Sprite.Create(frame,new Rect(631,260,623,116),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(80,32,80,32));
    owned.Add(panelFrame); owned.Add(slimFrame);
    var go=new GameObject("RUNEWARD HUD v06",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
    canvas=go.GetComponent<Canvas>(); root=(RectTransform)go.transform; canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=55;
    // Scales the layout from a 1600×900 reference, weighting width and height equally.
    var scaler=go.GetComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=new Vector2(1600,900); scaler.matchWidthOrHeight=.5f;
    // Buttons and the chat field need an EventSystem, so one is created only if the scene has
    // none.
    if(!FindAnyObjectByType<EventSystem>()) new GameObject("HUD EventSystem",typeof(EventSystem),typeof(StandaloneInputModule));
    disc=Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette",.15f);
    // Reuses a survival readout on this object or adds one. The preview call runs only when it
    // reports mock data and has no data yet.
    survival=GetComponent<TravelSurvivalReadout>();
    if(!survival)survival=gameObject.AddComponent<TravelSurvivalReadout>();
    if(survival.MockData && !survival.HasData) survival.SetPreview(false);
    // Order matters: Bottom creates notice, which Notify uses. Map creates the minimap title
    // looked up in LateUpdate. Menus builds the dock, window, atlas and travel panels that later
    // builders and updates refer to. BuildBreath uses slimFrame.
    Bottom(); Portrait(); Map(); Panels(); Menus(); BuildTooltip(); BuildBreath();
    // Initial weather lookups. Update replaces them each frame when a RegionEnvironment with a
    // cozy object exists.
    cozyTime=FindAnyObjectByType<CozyTimeModule>(); cozyWeather=FindAnyObjectByType<CozyWeatherModule>();
  }
  /// <summary>
  /// Action bar anchored at the bottom centre with its pivot on its bottom edge, 12 px above the
  /// screen edge. The orbs are filled through their materials' _Fill value, which Update sets.
  /// </summary>
  void Bottom()
  {
    var bar=Rect(root,"Connected action bar",0,12,880,210,new Vector2(.5f,0)); bar.pivot=new Vector2(.5f,0); blocks.Add(bar);
    healthMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color",new Color(.46f,.018f,.018f));
    manaMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color",new Color(.014f,.12f,.50f));
    Fill(bar,"Health",96,104,125,125,Color.white).material=healthMat;
    Fill(bar,"Mana",784,104,125,125,Color.white).material=manaMat;
    // Ten sockets 52.25 px apart, starting at x = 205, so the last one sits at 675.25. Only the
    // first eight get spell icons, and Cast reports the last two as empty.
    for(int i=0;i<10;i++)
    {
      int index=i;
      float x=205+i*52.25f;
      var slot=Button(bar,"",x,72,43,43,()=>Cast(index));
      if(i<8)
      {
        var icon=Art(slot.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[i]),0,0,40,40);
        icon.rectTransform.anchorMin=Vector2.one*.5f;
        // The last child is the icon Art just added. Setting its anchorMax here completes the
        // centred anchor started on the line above.
        slot.transform.GetChild(slot.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;
      }
      // Cooldown veil and countdown live inside the action's central socket.
      var shade=Fill(slot.transform,"Cooldown",0,0,41,41,new Color(0,0,0,0),Vector2.one*.5f); shades.Add(shade);
      cooldowns.Add(Text(slot.transform,"",0,0,42,42,19,center,null,Vector2.one*.5f));
    }
    // The bar artwork is added after the sockets, so it draws over them. Art does not take
    // raycasts, so clicks still reach the socket buttons.
    Art(bar,barArt,440,105,880,210,new Rect(0,160,2056,490));
    // Key hints 1 to 9 and then 0, matching Alpha1 to Alpha0 on the keyboard.
    for(int i=0;i<10;i++) Text(bar,i==9?"0":(i+1).ToString(),205+i*52.25f,42,40,18,12,center);
    hp=Text(bar,"100 / 100",96,104,119,26,15); mp=Text(bar,"100 / 100",784,104,119,26,15);
    Text(bar,"Level 1",440,26,450,20,12,center,Gold);
    notice=Text(root,"",0,242,740,32,18,center,Gold,new Vector2(.5f,0));
  }
  void BuildBreath()
  {
    // Anchored to the top centre and hidden until UpdateBreath decides to show it.
    breathPanel=Rect(root,"Breath meter",0,-156,360,64,new Vector2(.5f,1));
    Fill(breathPanel,"Breath inset",180,22,302,22,new Color(.02f,.055f,.060f,.94f));
    // The left pivot makes width changes shrink the bar towards its left end. The sheen created
    // next is this fill's first child, which UpdateBreath resizes in step with it.
    breathFill=Fill(breathPanel,"Air remaining",30,22,300,18,new Color(.10f,.38f,.45f));
    breathFill.rectTransform.pivot=new Vector2(0,.5f);
    var sheen=Fill(breathFill.transform,"Air sheen",0,6,300,2,new Color(.49f,.80f,.82f,.46f),new Vector2(0,.5f));
    sheen.rectTransform.pivot=new Vector2(0,.5f);
    var frame=Fill(breathPanel,"Engraved breath frame",180,22,360,44,Color.white);
    // Only the border is drawn, over the fill, so the bar shows through the middle.
    frame.sprite=slimFrame; frame.type=Image.Type.Sliced; frame.pixelsPerUnitMultiplier=2; frame.fillCenter=false;
    breathLabel=Text(breathPanel,"BREATH",180,54,340,26,18,center,Gold);
    breathLabel.characterSpacing=1.3f;
    breathPanel.gameObject.SetActive(false);
  }
  void UpdateBreath()
  {
    var b=controls.breath;
    // Shown while alive and underwater, and also after surfacing until breath is within 0.05 s of
    // capacity, so the meter can be seen refilling.
    bool show=!controls.dead && (controls.submerged || b.remaining<b.capacity-.05f);
    breathPanel.gameObject.SetActive(show);
    if(!show)return;
    // Fill and sheen share one width. For example, a Fraction of 0.5 gives 150 of 300 px, and
    // below 0.2 the fill turns red.
    breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*b.Fraction);
    breathFill.transform.GetChild(0).GetComponent<RectTransform>()
      .SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*b.Fraction);
    breathFill.color=b.Fraction<.2f ? new Color(.72f,.22f,.08f) : new Color(.18f,.56f,.64f);
    // While submerged the remaining time is rounded up, so 7.2 s reads "BREATH · 8s". Drowning
    // takes priority over both other labels.
    breathLabel.text=b.IsDrowning?"DROWNING":(controls.submerged?"BREATH · "+Mathf.CeilToInt(b.remaining)+"s":"CATCHING BREATH");
  }
  void MetalFrame(Transform p,float width,float height)
  {
    // Slicing preserves the frame's corners even when the box changes its
    // aspect ratio.
    var frame=Fill(p,"Carved iron frame",0,0,width,height,new Color(.90f,.93f,.95f),Vector2.one*.5f);
    // Drawn without a centre, so the frame outlines whatever it surrounds. The multiplier of 4
    // draws the borders smaller than the sprite's own pixel size.
    frame.sprite=panelFrame; frame.type=Image.Type.Sliced; frame.pixelsPerUnitMultiplier=4; frame.fillCenter=false;
  }
  void Portrait()
  {
    // Anchored and pivoted at the top-left corner, so children with negative y hang down from the
    // top of the frame.
    var frame=Rect(root,"Player frame",18,-18,340,130,new Vector2(0,1)); frame.pivot=new Vector2(0,1); blocks.Add(frame);
    portraitTexture=new RenderTexture(256,256,16){name="Viking portrait",antiAliasing=2}; owned.Add(portraitTexture);
    var portrait=Round(frame,"Live Viking portrait",portraitTexture,55,-55,82);
    // The ring art is added after the portrait so it overlaps the portrait's edge.
    portrait.rectTransform.anchorMin=portrait.rectTransform.anchorMax=new Vector2(0,1);
    // The portrait sits inside the ring artwork.
    var ringFrame=Art(frame,ringArt,55,-55,109,109);
    ringFrame.rectTransform.anchorMin=ringFrame.rectTransform.anchorMax=new Vector2(0,1);
    Text(frame,"Viking",198,-18,166,36,20,left,Gold,new Vector2(0,1));
    SurvivalBar(frame,"Cold",coldArt,-52,new Color(.20f,.52f,.69f),out coldArea,out coldFill,out coldLabel);
    SurvivalBar(frame,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f),out foodArea,out foodFill,out foodLabel);
    protectionArea=Rect(frame,"Cold protection",393,-52,67,30,new Vector2(0,1)); blocks.Add(protectionArea);
    Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron); var shield=Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<TravelShield>(); shield.color=Silver; shield.raycastTarget=false;
    protectionLabel=Text(protectionArea,"—",43,15,34,26,13);
    status=Text(frame,"Ready",233,-119,236,24,14,left,Silver,new Vector2(0,1));
    Text(frame,"1",55,-103,36,24,16,center,Gold,new Vector2(0,1));
    // The camera renders only layer 29 into the portrait texture, with a 1.7 m far plane that
    // keeps only the nearby subject. LateUpdate positions it each frame.
    portraitCamera=new GameObject("New Viking portrait camera").AddComponent<Camera>(); portraitCamera.targetTexture=portraitTexture; portraitCamera.clearFlags=CameraClearFlags.SolidColor; portraitCamera.backgroundColor=new Color(.075f,.09f,.105f); portraitCamera.fieldOfView=26; portraitCamera.nearClipPlane=.025f; portraitCamera.farClipPlane=1.7f; portraitCamera.cullingMask=1<<29; portraitCamera.allowHDR=false;
  }
  /// <summary>
  /// Builds one survival indicator and returns its rect, fill and label. The fill's pivot moves to
  /// its left edge after positioning, so it grows rightwards from x = 29 up to the 201 px width
  /// that UpdateSurvival sets.
  /// </summary>
  void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text)
  {
    area=Rect(parent,label+" indicator",233,y,236,27,new Vector2(0,1)); blocks.Add(area);
    Fill(area,"Metal rim",118,13.5f,236,27,new Color(.31f,.34f,.36f));
    Fill(area,"Inset",118,13.5f,232,23,Iron);
    fill=Fill(area,label+" fill",29,13.5f,201,17,color); fill.rectTransform.pivot=new Vector2(0,.5f);
    var icon=Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<TravelSurvivalGlyph>();
    icon.food=label=="Hunger"; icon.color=label=="Hunger"?Gold:new Color(.56f,.81f,.96f); icon.raycastTarget=false;
    Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));
    Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));
    text=Text(area,label+" —",134,13.5f,193,25,13,left);
  }
  void BuildTooltip()
  {
    // Anchored at the top-left under the portrait and hidden until one of the three indicators is
    // hovered.
    tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1)); tooltip.pivot=new Vector2(0,1);
    Fill(tooltip,"Tooltip metal",179,77,358,154,Silver);
    Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);
    tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft);
    tooltipText.textWrappingMode=TextWrappingModes.Normal;
    tooltip.gameObject.SetActive(false);
  }
  /// <summary>
  /// With no survival data the bars are empty and show dashes. For example, a ColdExposure of 0.37
  /// fills 74.37 px and reads "Cold · 37%". The bar is clamped but the percentage is not, so a
  /// value of 1.2 shows a full bar and "120%".
  /// </summary>
  void UpdateSurvival()
  {
    bool hovering(RectTransform r)=>RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);
    bool haveMetrics=survival&&survival.HasData;
    coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(haveMetrics?Mathf.Clamp01(survival.ColdExposure):0));
    foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(haveMetrics?Mathf.Clamp01(survival.FoodRemaining):0));
    coldLabel.text=haveMetrics?"Cold · "+(survival.ColdExposure*100).ToString("0")+"%":"Cold —";
    foodLabel.text=haveMetrics?"Hunger · "+survival.HungerStage:"Hunger —";
    protectionLabel.text=haveMetrics?survival.ProtectionPoints.ToString("0"):"—";
    coldLabel.color=haveMetrics&&survival.ColdDanger?new Color(1,.56f,.32f):TextColor;
    foodLabel.color=haveMetrics&&survival.HungerDanger?new Color(1,.56f,.32f):TextColor;
    bool overCold=hovering(coldArea),overFood=hovering(foodArea),overProtection=hovering(protectionArea);
    bool show=(overCold||overFood||overProtection)&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf;
    tooltip.gameObject.SetActive(show);
    // Tooltip priority: the generic text when there is no data, then protection, then cold, and
    // hunger otherwise.
    if(show)tooltipText.text = !haveMetrics ? "Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs."
      : overProtection ? "Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors
      : overCold ? "Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors
      : "Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100).ToString("0")+"%\n"+survival.Factors;
  }
  /// <summary>
  /// Minimap anchored at the top-right. A top-down orthographic camera renders layer 29 into a 512
  /// px texture, shown through the round disc material under the ring artwork.
  /// </summary>
  void Map()
  {
    var panel=Rect(root,"Runic minimap",-152,-194,280,288,new Vector2(1,1)); blocks.Add(panel);
    mapTexture=new RenderTexture(512,512,16){name="Live Saltrock minimap",antiAliasing=2}; owned.Add(mapTexture);
    Round(panel,"Map",mapTexture,140,146,207);
    Art(panel,ringArt,140,146,270,270);
    mapArrow=Pointer(panel,140,146,22);
    timeIcon=Art(panel,Wiki("day"),251,40,26,26);
    weatherIcon=Art(panel,Wiki("fog"),29,40,26,26);
    clock=Text(panel,"",229,13,110,22,12); weather=Text(panel,"",58,13,102,22,13,left);
    // LateUpdate finds this title by the path "Runic minimap/Location title", so the panel name
    // and this object name must stay as they are.
    Text(panel,"Whalebone Shore",140,316,280,30,18,center,Gold).name="Location title";
    // The minus button increases the orthographic size to zoom out, up to 180. The plus button
    // zooms in down to 25. Starting from 70, plus gives 50, then 30, then 25. The lambdas read
    // mapCamera when clicked, so it can be created after them.
    Button(panel,"−",244,90,23,23,()=>mapCamera.orthographicSize=Mathf.Min(180,mapCamera.orthographicSize+20));
    Button(panel,"+",244,118,23,23,()=>mapCamera.orthographicSize=Mathf.Max(25,mapCamera.orthographicSize-20));
    mapCamera=new GameObject("Norse HUD map camera").AddComponent<Camera>(); mapCamera.orthographic=true; mapCamera.orthographicSize=70; mapCamera.targetTexture=mapTexture; mapCamera.nearClipPlane=.1f; mapCamera.farClipPlane=210; mapCamera.cullingMask=1<<29; mapCamera.clearFlags=CameraClearFlags.SolidColor; mapCamera.backgroundColor=new Color(.10f,.15f,.17f); mapCamera.allowHDR=false;
  }
  void Panels()
  {
    var quest=Rect(root,"Quest tracker",-158,-401,282,104,new Vector2(1,1)); blocks.Add(quest);
    Fill(quest,"Quest shade",141,52,282,104,new Color(.025f,.03f,.035f,.63f));
    Text(quest,"QUEST LOG",141,84,258,27,15,left,Gold); Text(quest,"No tracked quests",141,48,258,32,14,left,Silver);
    // Anchored and pivoted at the bottom-left corner, 18 px in and 20 px up.
    var chatPanel=Rect(root,"Local chat",18,20,310,165); chatPanel.pivot=Vector2.zero; blocks.Add(chatPanel);
    Fill(chatPanel,"Chat shade",155,82,310,165,new Color(.018f,.025f,.030f,.64f));
    Text(chatPanel,"Local",48,147,75,25,14,center,Gold);
    chat=Text(chatPanel,log,155,84,282,94,14,TextAlignmentOptions.TopLeft); chat.textWrappingMode=TextWrappingModes.Normal;
    var field=Fill(chatPanel,"Chat input",155,20,286,30,new Color(.025f,.035f,.045f,.9f)); field.raycastTarget=true; input=field.gameObject.AddComponent<TMP_InputField>();
    var textArea=Text(field.transform,"",0,0,268,28,14,TextAlignmentOptions.Left,null,Vector2.one*.5f);
    // A TMP_InputField needs a viewport and a text component to render typed text. The text object
    // serves as both.
    input.textViewport=textArea.rectTransform; input.textComponent=textArea;
    var placeholder=Text(field.transform,"Enter: local message",0,0,266,28,14,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);
    input.placeholder=placeholder;
    input.onSubmit.AddListener(SendChat);
  }
  /// <summary>
  /// Ignores blank submissions. Angle brackets are replaced with look-alike characters so typed
  /// text is not parsed as TextMeshPro rich-text tags. The log keeps only its last four lines, so
  /// with six lines the first two are skipped.
  /// </summary>
  void SendChat(string value)
  {
    if(!string.IsNullOrWhiteSpace(value))
    { log+="\nYou: "+value.Replace("<","‹").Replace(">","›"); var lines=log.Split('\n'); log=string.Join("\n",lines.Skip(Math.Max(0,lines.Length-4)).ToArray()); chat.text=log; }
    // Records the frame of the submit so that the same Enter press does not reopen the field in
    // Update.
    input.text=""; input.DeactivateInputField(); EventSystem.current.SetSelectedGameObject(null); chatSentFrame=Time.frameCount;
  }
  void Menus()
  {
    // The dock is built first. Its buttons refer to window only when clicked, after window exists.
    BuildDock();
    window=Rect(root,"Menu window",0,40,490,410,Vector2.one*.5f); blocks.Add(window);
    Fill(window,"Background",245,205,490,410,new Color(.025f,.035f,.043f,.98f));
    Fill(window,"Top silver",245,409,490,2,Silver);
    windowTitle=Text(window,"Character",245,370,410,38,25,center,Gold);
    windowText=Text(window,"",245,250,410,170,16,TextAlignmentOptions.TopLeft); windowText.textWrappingMode=TextWrappingModes.Normal;
    Button(window,"Close",423,372,80,31,()=>window.gameObject.SetActive(false));
    // Each equipment toggle reapplies equipment and then calls Open(1) again to refresh the listed
    // state.
    Button(window,"Body armor",100,136,140,35,()=>{controls.armor=!controls.armor;controls.Equipment();Open(1);});
    Button(window,"Belt",247,136,120,35,()=>{controls.belt=!controls.belt;controls.Equipment();Open(1);});
    Button(window,"Twinwolf sword",389,136,150,35,()=>{controls.weapon=!controls.weapon;controls.Equipment();Open(1);});
    Button(window,"Region tour",130,90,200,33,RegionTour.Toggle);
    Button(window,"Compare movements · F6",355,90,230,33,()=>{controls.SelectThird(!controls.third);Open(1);});
    Button(window,"Death / revive",130,47,200,30,()=>{if(controls.dead)controls.Revive();else controls.Die();});
    Button(window,"Walk / run",355,47,230,30,()=>{controls.walking=!controls.walking;Open(3);});
    window.gameObject.SetActive(false);
    BuildAtlas(); BuildAuxiliaryWindows(); BuildTravel();
  }
  void BuildAtlas()
  {
    // The atlas is centred on screen. Its regional image is 650 px square, and the player arrow is
    // anchored at the image's lower-left corner so scaled fractions land on it.
    worldMap=Rect(root,"World atlas",0,0,1040,790,Vector2.one*.5f); blocks.Add(worldMap);
    Fill(worldMap,"Atlas backing",520,395,1040,790,new Color(.026f,.030f,.035f,.98f));
    Text(worldMap,"WORLD ATLAS",520,754,760,35,25,center,Gold);
    Button(worldMap,"Close · M",955,754,125,31,()=>worldMap.gameObject.SetActive(false));
    Text(worldMap,"RUNEWARD  ›  SALTROCK TUNDRA",370,708,650,31,17,left,Gold);
    regionImage=Art(worldMap,regionArt,344,376,650,650).rectTransform;
    regionMarker=Pointer(regionImage,0,0,22);
    Text(worldMap,"Saltrock Tundra",850,651,270,35,24,center,Gold);
    Text(worldMap,"Full region blockout\n\n64 planning tiles\nOriginal Saltrock geography\n\nLandmark placement: review\nLocal movement: live",850,504,270,244,17,TextAlignmentOptions.TopLeft).textWrappingMode=TextWrappingModes.Normal;
    regionPosition=Text(worldMap,"",850,338,270,80,16,TextAlignmentOptions.TopLeft); regionPosition.textWrappingMode=TextWrappingModes.Normal;
    Button(worldMap,"Highlight player",850,263,270,36,()=>{regionMarker.localScale=Vector3.one*1.5f;Notify("Your gold arrow marks the current position");});
    Text(worldMap,"M or Escape to close",850,79,270,28,15,center,Silver);
    Text(worldMap,"Wiki regional artwork • northern orientation preserved",520,25,940,24,14,center,Silver);
    BuildBoatMarker();
    worldMap.gameObject.SetActive(false);
  }
  /// <summary>
  /// Adds a tinted full-height atlas image as a side frame at the given draw position. It does
  /// nothing when the texture is missing.
  /// </summary>
  void AtlasFrame(Texture2D texture,float x,float width,int sibling)
  {
    if(!texture)return;
    var rect=Rect(worldMap,"Classic atlas frame",x+width/2,395,width,790);
    var image=rect.gameObject.AddComponent<RawImage>(); image.texture=texture;
    // Samples the texture from 0.15234375 up to the top, and for atlasRight only its left 0.625 of
    // the width.
    image.uvRect=new Rect(0,.15234375f,texture==atlasRight?.625f:1,.84765625f);
    image.color=new Color(.42f,.47f,.51f,1); image.raycastTarget=false;
    rect.SetSiblingIndex(sibling);
  }
  /// <summary>
  /// Each world axis is normalised with InverseLerp, which clamps, and the result is placed inside
  /// the regional sub-rectangle. For example, world (0, 0) becomes 0.5 on both axes, then (0.275,
  /// 0.1925), which is (178.75, 125.125) px on the 650 px image. Positions outside the world bounds
  /// stay pinned to the edge.
  /// </summary>
  public Vector2 RegionalPosition(Vector3 world)
  {
    var normalised=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),
      Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));
    return new Vector2(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,normalised.x),
      Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,normalised.y));
  }
  /// <summary>
  /// Section 2 toggles the atlas and hides the menu window. Any other section shows the window
  /// without toggling: section 1 shows equipment and every other value shows controls.
  /// </summary>
  public void Open(int section)
  {
    CloseAuxiliary();
    if(section==2){worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);window.gameObject.SetActive(false);return;}
    window.gameObject.SetActive(true); windowTitle.text=section==1?"VIKING • EQUIPMENT":"CONTROLS";
    windowText.text=section==1 ? "Body armor: "+(controls.armor?"equipped":"removed")+"\nBelt: "+(controls.belt?"equipped":"removed")+"\nWeapon: "+(controls.weapon?"Twinwolf Runeblade":"unequipped")+"\nHelmet and cloak: empty\nMovement: "+(controls.third?"purchased Nordic":"fitted Classic")
      : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run\nV  Bird’s-eye view   •   F8  Region tour";
  }
  /// <summary>
  /// Slots 8 and above are empty, and a dead hero cannot cast. The switch follows the names order,
  /// so slot 7 falls to the default and heals. A success shows the spell's name, and a failure
  /// shows one generic reason.
  /// </summary>
  public void Cast(int n)
  {
    if(n>=8){Notify("Empty action slot");return;}
    if(controls.dead){Notify("Revive before using abilities");return;}
    var player=controls.world.player; bool y;
    switch(n){case 0:y=player.TryCast();break;case 1:y=player.TryNova();break;case 2:y=player.TryThunder();break;case 3:y=player.TryIce();break;
      case 4:y=player.TryInvisible();break;case 5:y=player.TryLight();break;case 6:y=player.TryPortal();break;default:y=player.TryHeal();break;}
    Notify(y?names[n]:"Ability unavailable — check target, resource or cooldown");
  }
  /// <summary>
  /// Notices last 3 seconds. Update clears the text once that time has passed.
  /// </summary>
  public void Notify(string value){notice.text=value;noticeUntil=Time.time+3;}
  void Update()
  {
    // Show runs every frame, so the canvas is re-enabled whenever it was turned off.
    if(!controls || !controls.Ready || !canvas)return; Show();
    UpdateSurvival();
    UpdateBreath();
    UpdateDock();
    UpdateTravel();
    // Hotkeys are read only while the chat field is unfocused, so typing letters does not open
    // windows or cast.
    if(!Typing)
    {
      if(Input.GetKeyDown(KeyCode.Return) && Time.frameCount!=chatSentFrame) input.ActivateInputField();
      if(Input.GetKeyDown(KeyCode.C)) Open(1);
      if(Input.GetKeyDown(KeyCode.B)) ToggleBackpack();
      if(Input.GetKeyDown(KeyCode.P)) OpenJournal(0);
      if(Input.GetKeyDown(KeyCode.L)) OpenJournal(1);
      if(Input.GetKeyDown(KeyCode.O)) OpenJournal(2);
      if(Input.GetKeyDown(KeyCode.M)) Open(2);
      // Escape closes one layer per press: an auxiliary window first, then the atlas (resetting
      // minimap zoom to 70), then the menu window. With nothing open it shows the controls window.
      if(Input.GetKeyDown(KeyCode.Escape))
      { if(AuxiliaryOpen)CloseAuxiliary(); else if(worldMap.gameObject.activeSelf){worldMap.gameObject.SetActive(false);mapCamera.orthographicSize=70;} else if(window.gameObject.activeSelf)window.gameObject.SetActive(false);else Open(3);}
      for(int i=0;i<8;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))Cast(i);
    }
    var p=controls.world.player;
    // Health fills relative to MaxHealth and reads zero while dead. Mana is scaled against a fixed
    // 100.
    healthMat.SetFloat("_Fill",controls.dead?0:p.Health/p.MaxHealth); manaMat.SetFloat("_Fill",p.Mana/100);
    hp.text=(controls.dead?0:Mathf.CeilToInt(p.Health))+" / "+Mathf.CeilToInt(p.MaxHealth); mp.text=Mathf.CeilToInt(p.Mana)+" / 100";
    status.text=(controls.dead?"Fallen":controls.swimming?"Swimming":controls.state=="Idle"?"Ready":controls.state)+(survival.MockData?" · Survival preview":"");
    if(Time.time>noticeUntil)notice.text="";
    // The existing simulation stores each cooldown as remaining seconds, so
    // pair it with its action rather than inferring it from list position.
    var remaining=new[]{p.Cooldown,p.NovaCooldown,p.ThunderCooldown,p.IceCooldown,p.InvisCooldown,p.LightCooldown,p.PortalCooldown,p.HealCooldown};
    for(int i=0;i<8;i++)
    {
      // Cooldowns above 0.05 s show rounded up with a dark veil. For example, 2.3 shows "3" and
      // 0.04 shows nothing.
      cooldowns[i].text=remaining[i]>.05f?Mathf.CeilToInt(remaining[i]).ToString():"";
      shades[i].color=new Color(0,0,0,remaining[i]>.05f?.65f:0);
    }
    // Searched every frame. When a RegionEnvironment with a cozy object exists, its time and
    // weather modules, including inactive ones, replace those found at start.
    var atmosphere=FindAnyObjectByType<RegionEnvironment>();
    if(atmosphere && atmosphere.cozy)
    { cozyTime=atmosphere.cozy.GetComponentInChildren<CozyTimeModule>(true); cozyWeather=atmosphere.cozy.GetComponentInChildren<CozyWeatherModule>(true); }
    if(cozyTime)
    {
      var time=cozyTime.currentTime; clock.text=time.ToString()+(cozyTime.perennialProfile.pauseTime?" · fixed":"");
      // Night runs from hour 18 to before hour 6. The icon is swapped only when the texture
      // changes, because SetIcon creates a new sprite each time.
      var icon=Wiki(time.hours<6||time.hours>=18?"night":"day"); if(icon&&timeIcon.sprite?.texture!=icon)SetIcon(timeIcon,icon);
    }
    else clock.text="—";
    var wp=cozyWeather?cozyWeather.ecosystem.currentWeather:null;
    string wk=wp?wp.name.ToLowerInvariant():"";
    // Substring tests run in priority order, so a name containing both "snow" and "storm" maps to
    // snowfall. With no weather the key defaults to clear-sky, but the label shows "—" and the
    // icon is left alone.
    string key=wk.Contains("blizzard")?"blizzard":wk.Contains("snow")?"snowfall":wk.Contains("rain")?"rainy":wk.Contains("gale")||wk.Contains("storm")?"gale":wk.Contains("cloud")||wk.Contains("fog")?"fog":"clear-sky";
    weather.text=wp==null?"—":key=="fog"?"Cloudy":key=="clear-sky"?"Clear":key=="snowfall"?"Snow":key=="rainy"?"Rain":key=="gale"?"Gale":"Blizzard";
    var wi=Wiki(key); if(wp&&wi&&weatherIcon.sprite?.texture!=wi)SetIcon(weatherIcon,wi);
  }
  /// <summary>
  /// Each call creates a sprite kept in owned until the HUD is destroyed, which is why callers
  /// compare textures first.
  /// </summary>
  void SetIcon(Image i,Texture2D tex){var s=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),Vector2.one*.5f);owned.Add(s);i.sprite=s;}
  void LateUpdate()
  {
    if(!controls || !controls.Ready || !mapCamera)return;
    // The map camera hovers 120 units above the hero looking straight down with a fixed rotation,
    // so north stays up and only the arrow turns.
    var hero=controls.Hero; mapCamera.transform.SetPositionAndRotation(hero.position+Vector3.up*120,Quaternion.Euler(90,0,0));
    // UI rotation turns counter-clockwise while yaw turns clockwise, hence the minus sign. A yaw
    // of 90 gives -90, pointing the arrow right.
    mapArrow.localRotation=Quaternion.Euler(0,0,-hero.eulerAngles.y);
    if(regionMarker)
    { var normalised=RegionalPosition(hero.position);
      regionMarker.anchoredPosition=Vector2.Scale(normalised,regionImage.sizeDelta);
      regionMarker.localRotation=Quaternion.Euler(0,0,-hero.eulerAngles.y); regionPosition.text="Your position\n"+(normalised.x*100).ToString("F1")+" / "+((1-normalised.y)*100).ToString("F1"); }
    UpdateBoatMarker();
    var title=root.Find("Runic minimap/Location title");
    // The title is taken from the area at the hero's x and z position.
    if(title)title.GetComponent<TMP_Text>().text=RegionLayout.Area(hero.position.x,hero.position.z);
    // Frames the visible rider if the vehicles provide one, otherwise subjects[2] or subjects[1]
    // depending on third.
    var subject=(controls.vehicles && controls.vehicles.VisibleRider)?controls.vehicles.VisibleRider:controls.subjects[controls.third?2:1];
    var head=subject.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="bone_Head"||t.name=="head");
    // Aims just above a head bone found by name. If none is found, it aims 1.65 m above the hero.
    var target=head?head.position+Vector3.up*.06f:hero.position+Vector3.up*1.65f;
    portraitCamera.transform.position=target+subject.transform.forward*.92f+Vector3.up*.025f; portraitCamera.transform.LookAt(target);
  }
  /// <summary>
  /// Clears the static instance only if it is still this one, then destroys the canvas, both
  /// cameras and every generated asset in owned.
  /// </summary>
  void OnDestroy(){if(current==this)current=null;if(canvas)Destroy(canvas.gameObject);if(mapCamera)Destroy(mapCamera.gameObject);if(portraitCamera)Destroy(portraitCamera.gameObject);foreach(var o in owned)if(o)Destroy(o);}
}
}
