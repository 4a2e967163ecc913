/*
 * Builds a screen-space overlay HUD entirely in code and keeps it current each frame. Initialize
 * creates the canvas, fonts, frame sprites and every panel through small factory helpers (Rect,
 * Fill, Text, Art, Button). After that, Update and LateUpdate refresh the panels from
 * TravelControls, the player's ExplorerController, the survival readout, NetworkWorld inventory
 * and the Cozy time and weather modules. Update and LateUpdate do nothing until controls is set
 * and reports Ready, so Initialize has to run first. Rectangles registered in blocks let other
 * code ask, through the static PointerBlocked, whether the mouse is over the HUD. The sprites,
 * materials, fonts and render textures it creates are kept in owned so that OnDestroy can destroy
 * them along with the canvas and the two cameras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeMex.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;

namespace MeldeMex.LorbeVia.ExpansionV2
{
    /// <summary>
    /// An execution order of 300 makes this component's Update and LateUpdate run after scripts
    /// left at the default order of 0 in the same frame.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Initialize fills this with the TravelSurvivalReadout on the same GameObject, adding one
        /// when none exists.
        /// </summary>
        public TravelSurvivalReadout survival;

        /// <summary>
        /// Assigned through SurvivalBar's out parameters while Portrait runs. UpdateSurvival
        /// resizes the two fills from 0 up to 201 units wide.
        /// </summary>
        UnityEngine.UI.Image coldFill;
        UnityEngine.UI.Image foodFill;
        TMPro.TMP_Text coldLabel;
        TMPro.TMP_Text foodLabel;
        TMPro.TMP_Text protectionLabel;
        TMPro.TMP_Text tooltipText;
        /// <summary>
        /// These hover areas are tested against the mouse in UpdateSurvival to decide whether the
        /// survival tooltip shows and which text it carries.
        /// </summary>
        RectTransform coldArea;
        RectTransform foodArea;
        RectTransform protectionArea;
        RectTransform tooltip;

        /// <summary>
        /// A child of regionImage anchored at its bottom-left corner, so UpdateBoatMarker can place
        /// it in the same normalised space as the player's regionMarker.
        /// </summary>
        RectTransform boatMarker;
        TMPro.TMP_Text boatPosition;
        RectTransform dock;
        RectTransform bagWindow;
        RectTransform journalWindow;
        RectTransform dockTip;
        TMPro.TMP_Text dockTipText;
        TMPro.TMP_Text bagFooter;
        TMPro.TMP_Text bagDetail;
        TMPro.TMP_Text bagCount;
        TMPro.TMP_Text journalTitle;
        TMPro.TMP_Text journalBody;
        /// <summary>
        /// Entries are added in dock order: six shortcuts, then the backpack, then four bag slots.
        /// UpdateDock shows the text of the first entry whose rectangle contains the mouse.
        /// </summary>
        readonly List<(RectTransform rect,string text)> dockHints=new List<(RectTransform, string)>();
        /// <summary>
        /// Index-aligned with the 40 inventory cells built in BuildAuxiliaryWindows. UpdateDock
        /// indexes 0 to 39 every frame, so both lists must hold 40 entries before the first Update.
        /// </summary>
        readonly List<Image> bagItems=new List<Image>();
        readonly List<TMP_Text> bagQuantities=new List<TMP_Text>();
        /// <summary>
        /// The eight spellbook option rows, shown only while journal section 0 is open.
        /// </summary>
        readonly List<GameObject> spellRows=new List<GameObject>();
        /// <summary>
        /// -1 means no journal section is open. OpenJournal compares this value to decide between
        /// switching sections and closing the journal.
        /// </summary>
        int journalSection=-1;
        /// <summary>
        /// An empty string makes UpdateDock fall back to its default detail text. SelectBagItem and
        /// the bag-slot buttons fill it in, and ToggleBackpack clears it.
        /// </summary>
        string bagSelection="";
        /// <summary>
        /// Travel widgets built by BuildTravel and refreshed by UpdateTravel.
        /// </summary>
        RectTransform travelPanel;
        RectTransform travelCast;
        RectTransform cargoWindow;
        Image travelCastFill;
        TMP_Text travelCastLabel;
        TMP_Text travelReadout;
        TMP_Text cargoText;
        Button leaveBoat;
        Button crewPreview;
        /// <summary>
        /// Maps world X/Z to normalised regional coordinates.
        /// </summary>
        public Vector2 regionalSouthWest=new Vector2(.13f,.085f);
        /// <summary>
        /// Together with regionalSouthWest, this gives the rectangle of the regional artwork, in 0
        /// to 1 units, that the playable world is mapped onto.
        /// </summary>
        public Vector2 regionalNorthEast=new Vector2(.42f,.30f);
        /// <summary>
        /// World bounds on the X and Z axes. Because InverseLerp clamps, positions outside these
        /// bounds are pinned to the edge of the regional rectangle.
        /// </summary>
        public Vector2 worldSouthWest=new Vector2(-250f,-250f);
        public Vector2 worldNorthEast=new Vector2(250f,250f);
        /// <summary>
        /// Reads the marker's own active flag, which UpdateBoatMarker sets from whether the boat is
        /// active in the hierarchy.
        /// </summary>
        public bool BoatMarkerVisible=>boatMarker&&boatMarker.gameObject.activeSelf;
        public Vector2 BoatMarkerPosition=>boatMarker?boatMarker.anchoredPosition:Vector2.zero;
        /// <summary>
        /// Recomputes where the boat marker should sit from the boat's current position, so the
        /// result can be compared with BoatMarkerPosition. It is zero when there is no boat.
        /// </summary>
        public Vector2 BoatMarkerExpected=>controls.vehicles.boat?Vector2.Scale(RegionalPosition(controls.vehicles.boat.transform.position),regionImage.sizeDelta):Vector2.zero;

        /// <summary>
        /// Creates the cyan skiff marker on the regional image and the text block that describes
        /// the boat beside the atlas.
        /// </summary>
        void BuildBoatMarker()
        {
            // No anchor is passed, so the marker is anchored at regionImage's bottom-left corner
            // and anchoredPosition equals the normalised position times the image size.
            boatMarker = Rect(regionImage,"Your saved skiff",0,0,24,24);
            Graphic marker = boatMarker.gameObject.AddComponent<TravelSkiffMarker>();
            marker.color=new Color(.38f,.93f,1f);
            marker.raycastTarget=false;
            Outline outline=boatMarker.gameObject.AddComponent<Outline>();
            outline.effectColor=new Color(.02f,.08f,.1f,1f);
            outline.effectDistance=new Vector2(2f,-2f);
            // Taking regionMarker's sibling index pushes the player pointer one place later, so
            // the player arrow draws over the boat.
            boatMarker.SetSiblingIndex(regionMarker.GetSiblingIndex());
            // The marker stays hidden until UpdateBoatMarker sees an active boat.
            boatMarker.gameObject.SetActive(false);
            boatPosition = Text(worldMap,"No skiff summoned",850,160,270,98,size:16,align:TextAlignmentOptions.TopLeft);
            boatPosition.textWrappingMode=TextWrappingModes.Normal;
        }

        /// <summary>
        /// Called from LateUpdate. It shows or hides the marker, places it, and writes the state,
        /// distance and map coordinates text.
        /// </summary>
        void UpdateBoatMarker()
        {
            if (!boatMarker) return;
            // Guards against a missing vehicles component before the boat is read.
            TravelBoat boat = controls.vehicles ? controls.vehicles.boat : null;
            // A boat that exists but is inactive in the hierarchy counts as absent.
            bool active = boat && boat.gameObject.activeInHierarchy;
            boatMarker.gameObject.SetActive(active);
            if (!active) { boatPosition.text="No skiff summoned"; return; }
            Vector2 normalized = RegionalPosition(boat.transform.position);
            boatMarker.anchoredPosition = Vector2.Scale(normalized,regionImage.sizeDelta);
            float distance=Vector3.Distance(controls.Hero.position,boat.transform.position);
            // The second coordinate uses 1 − y, so it counts down from the top of the image. For
            // example, a normalised (.25, .2) prints "25.0 / 80.0", and a boat 42.4 m away prints
            // "42 m away".
            boatPosition.text = "YOUR SKIFF · cyan boat\n"+(boat.Piloted?"Underway":"Moored")+" · "+distance.ToString("F0")+" m away\n"+(normalized.x*100).ToString("F1")+" / "+((1-normalized.y)*100).ToString("F1");
        }

        /// <summary>
        /// Covers only the backpack and journal windows. The cargo window, menu window and atlas
        /// are tracked separately.
        /// </summary>
        public bool AuxiliaryOpen => (bagWindow&&bagWindow.gameObject.activeSelf)||(journalWindow&&journalWindow.gameObject.activeSelf);
        /// <summary>
        /// Resetting journalSection means the next OpenJournal call always opens its section
        /// instead of treating it as a repeat press.
        /// </summary>
        public void CloseAuxiliary(){ if(bagWindow)bagWindow.gameObject.SetActive(false); if(journalWindow)journalWindow.gameObject.SetActive(false); journalSection=-1; }

        /// <summary>
        /// Builds the bottom-right dock: a row of six menu shortcuts above the backpack button and
        /// four bag slots. Each button also records its tooltip text in dockHints.
        /// </summary>
        void BuildDock()
        {
            // Registered in blocks so that clicks over the dock count as HUD clicks in
            // PointerBlocked.
            dock=Rect(root,"Bags and shortcuts",-170,77,316,126,new Vector2(1,0)); blocks.Add(dock);
            Fill(dock,"Dock shadow",158,63,316,126,new Color(.025f,.035f,.043f,.78f));
            MetalFrame(dock,322,130);
            string[] labels=new[]{"Character · C","Spellbook · P","Quest log · L","World atlas · M","Social · O","Game menu · Escape"};
            string[] symbols=new[]{"C","P","L","M","O","Esc"};
            string[] icons=new[]{"hero","","","map","","menu"};
            // index is copied inside the loop so each lambda captures its own value. Shortcut 0
            // opens the character window with Open(1), 3 toggles the atlas with Open(2), and 5
            // opens the controls with Open(3). Shortcuts 1, 2 and 4 open journal sections 0, 1 and
            // 2. Entries with an empty icon name get a TravelDockGlyph whose kind follows the same
            // 0, 1, 2 mapping. Buttons sit at x = 26 + i·53, so the last one is at 291.
            for(int i=0;i<6;i++){int index=i;Button button=Button(dock,"",26+i*53,98,40,40,()=>{if(index==0)Open(1);else if(index==3)Open(2);else if(index==5)Open(3);else OpenJournal(index==1?0:index==2?1:2);});button.name="Shortcut "+labels[i];MetalFrame(button.transform,44,44);if(icons[i]!="")DockArt(button.transform,Resources.Load<Texture2D>("Icons/menu_"+icons[i]),0,5,27,27);else{RectTransform emblem=Rect(button.transform,"Shortcut emblem",0,5,25,25,Vector2.one*.5f);TravelDockGlyph glyph=emblem.gameObject.AddComponent<TravelDockGlyph>();glyph.kind=index==1?0:index==2?1:2;glyph.color=Gold;glyph.raycastTarget=false;}Text(button.transform,symbols[i],0,-13,38,14,10,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);dockHints.Add((button.GetComponent<RectTransform>(),labels[i]));}
            // bagCount starts at "0 / 40" and is rewritten by UpdateDock every frame.
            Button backpack=Button(dock,"",43,33,60,45,ToggleBackpack);backpack.name="Backpack button";MetalFrame(backpack.transform,66,51);DockArt(backpack.transform,Resources.Load<Texture2D>("Icons/menu_bag"),-9,3,31,31);Text(backpack.transform,"B",20,13,16,16,11,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);bagCount=Text(backpack.transform,"0 / 40",4,-15,58,15,10,TextAlignmentOptions.Center,anchor:Vector2.one*.5f);dockHints.Add((backpack.GetComponent<RectTransform>(),"Backpack · B\n40 spaces in the existing inventory"));
            // The backpack is toggled only when closed, so clicking a slot never closes an open
            // bag. The selection is assigned after ToggleBackpack, because ToggleBackpack clears
            // bagSelection and would otherwise wipe it.
            for(int slot=1;slot<=4;slot++){int index=slot;Button optional=Button(dock,"",107+(slot-1)*56,33,44,45,()=>{if(!bagWindow.gameObject.activeSelf)ToggleBackpack();bagSelection="Bag slot "+index+" · No bag equipped";});optional.name="Empty bag slot "+index;MetalFrame(optional.transform,48,51);DockArt(optional.transform,Resources.Load<Texture2D>("Icons/menu_bag"),0,4,28,28).color=new Color(.45f,.48f,.5f,.4f);Text(optional.transform,"+",0,3,30,30,19,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);Text(optional.transform,index.ToString(),0,-14,30,16,10,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);dockHints.Add((optional.GetComponent<RectTransform>(),"Additional bag slot "+index+"\nNo bag equipped"));}
        }
        /// <summary>
        /// Moves both anchors to the parent's centre, so x and y become offsets from the middle of
        /// the button.
        /// </summary>
        Image DockArt(Transform parent,Texture2D texture,float x,float y,float w,float h)
        {
            Image image=Art(parent,texture,x,y,w,h);
            image.rectTransform.anchorMin=image.rectTransform.anchorMax=Vector2.one*.5f;
            return image;
        }
        /// <summary>
        /// Every auxiliary window is registered in blocks. Because Rect anchors children at the
        /// bottom-left by default, the backing is placed at (w/2, h/2) to cover the window, and the
        /// frame is 8 units larger on each axis to sit around it.
        /// </summary>
        RectTransform AuxiliaryWindow(string name,float x,float y,float w,float h,Vector2 anchor)
        {
            RectTransform r=Rect(root,name,x,y,w,h,anchor); blocks.Add(r);
            Fill(r,"Dark iron backing",w/2f,h/2f,w,h,new Color(.025f,.034f,.04f,.98f));
            MetalFrame(r,w+8,h+8);
            return r;
        }
        void BuildAuxiliaryWindows()
        {
            // The backpack window is anchored to the bottom-right, like the dock.
            bagWindow=AuxiliaryWindow("Backpack window",-253,376,470,460,new Vector2(1,0));
            Text(bagWindow,"BACKPACK",172,422,260,35,23,TextAlignmentOptions.Left,Gold);Button(bagWindow,"Close",398,422,80,28,()=>bagWindow.gameObject.SetActive(false));
            Text(bagWindow,"Carried items",235,378,380,27,15,TextAlignmentOptions.Center,Silver);
            // 40 cells in 8 columns: the column is slot % 8 and the row is slot / 8. For example,
            // slot 9 is column 1 and row 1, which lands at x = 113, y = 278. Each emblem starts
            // hidden until UpdateDock finds an item in its slot.
            for(int slot=0;slot<40;slot++){int index=slot;Button cell=Button(bagWindow,"",65+(slot%8)*48,326-(slot/8)*48,42,42,()=>SelectBagItem(index));cell.name="Inventory slot "+slot;Fill(cell.transform,"Slot lower edge",0,-20,42,1,Silver,Vector2.one*.5f);Image item=Rect(cell.transform,"Item emblem",0,0,26,26,Vector2.one*.5f).gameObject.AddComponent<Image>();item.color=Silver;item.raycastTarget=false;item.gameObject.SetActive(false);bagItems.Add(item);bagQuantities.Add(Text(cell.transform,"",8,-10,28,15,11,TextAlignmentOptions.Right,anchor:Vector2.one*.5f));}
            bagFooter=Text(bagWindow,"",235,82,420,24,14,TextAlignmentOptions.Center,Gold);bagDetail=Text(bagWindow,"",235,42,420,52,14,TextAlignmentOptions.Center);bagDetail.textWrappingMode=TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);
            // The journal window is centred on screen and shared by the spellbook, quest log and
            // social sections.
            journalWindow=AuxiliaryWindow("Journal window",0,25,610,500,Vector2.one*.5f);
            journalTitle=Text(journalWindow,"SPELLBOOK",282,460,470,40,25,TextAlignmentOptions.Center,Gold);Button(journalWindow,"Close",548,460,80,28,CloseAuxiliary);
            journalBody=Text(journalWindow,"",305,258,540,320,17,TextAlignmentOptions.TopLeft);journalBody.textWrappingMode=TextWrappingModes.Normal;
            // Eight spell rows in two columns of four: the row is slot / 2 and the column is slot
            // % 2. For example, slot 5 sits at x = 445, y = 243. The icon comes from kinds[slot],
            // and clicking a row only posts a notice naming its action slot.
            for(int slot=0;slot<8;slot++){int index=slot;int row=slot/2;int column=slot%2;Button option=Button(journalWindow,"",160+column*285,395-row*76,258,64,()=>Notify(names[index]+" · Use action slot "+(index+1)));option.name="Spellbook "+names[slot];DockArt(option.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[slot]),-99,0,40,40);Text(option.transform,names[slot],24,10,170,27,15,TextAlignmentOptions.Left,Gold,Vector2.one*.5f);Text(option.transform,"Action slot "+(slot+1),24,-14,170,22,12,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);spellRows.Add(option.gameObject);}
            Text(journalWindow,"",305,55,535,25,14,TextAlignmentOptions.Center);
            journalWindow.gameObject.SetActive(false);
            // AuxiliaryWindow registers the tooltip in blocks, so it is removed again right away.
            // That way the hover tip never makes PointerBlocked report the pointer as over the
            // HUD.
            dockTip=AuxiliaryWindow("Dock tooltip",-184,189,342,84,new Vector2(1,0));blocks.Remove(dockTip);dockTipText=Text(dockTip,"",171,42,312,66,14,TextAlignmentOptions.Center);dockTipText.textWrappingMode=TextWrappingModes.Normal;dockTip.gameObject.SetActive(false);
        }
        /// <summary>
        /// The open state is read before CloseAuxiliary hides the bag, so pressing B while the bag
        /// is open closes it. The menu window and atlas are always hidden, and the selection is
        /// cleared.
        /// </summary>
        public void ToggleBackpack(){bool open=!bagWindow.gameObject.activeSelf;CloseAuxiliary();window.gameObject.SetActive(false);worldMap.gameObject.SetActive(false);bagSelection="";bagWindow.gameObject.SetActive(open);}
        /// <summary>
        /// Pressing the key of the section already showing closes the journal, while a different
        /// key switches sections. For example, with the quest log open, L closes it and O shows the
        /// social text. Section 0 shows the spell rows and hides the body. Section 1 gets the quest
        /// text, and any other section gets the social text.
        /// </summary>
        public void OpenJournal(int section){bool open=!journalWindow.gameObject.activeSelf||journalSection!=section;CloseAuxiliary();window.gameObject.SetActive(false);worldMap.gameObject.SetActive(false);if(!open)return;journalSection=section;journalWindow.gameObject.SetActive(true);foreach(GameObject row in spellRows)row.SetActive(section==0);journalTitle.text=section==0?"SPELLBOOK":section==1?"QUEST LOG":"SOCIAL";journalBody.gameObject.SetActive(section!=0);journalBody.text=section==1?"WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available.":"LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";}
        /// <summary>
        /// Handles a null inventory array, a slot past the end of the array and a null entry. All
        /// three produce the "Empty inventory slot" text.
        /// </summary>
        void SelectBagItem(int slot){NetworkWorld.InventoryItem[] items=NetworkWorld.InventoryItems;bagSelection=items!=null&&slot<items.Length&&items[slot]!=null?ItemCatalog.Name(items[slot].id)+" ×"+items[slot].count:"Empty inventory slot";}
        /// <summary>
        /// Runs every frame. It syncs the 40 bag cells with NetworkWorld.InventoryItems, writes the
        /// counts and footer, and shows the dock tooltip for the hovered shortcut.
        /// </summary>
        void UpdateDock()
        {
            NetworkWorld.InventoryItem[] items=NetworkWorld.InventoryItems;int count=0;
            // Slots past the end of the array count as empty. A quantity label appears only for
            // stacks larger than 1, so a single item shows just its tinted emblem.
            for(int i=0;i<40;i++){bool occupied=items!=null&&i<items.Length&&items[i]!=null;bagItems[i].gameObject.SetActive(occupied);bagQuantities[i].text=occupied&&items[i].count>1?items[i].count.ToString():"";if(occupied){count++;bagItems[i].color=ItemCatalog.Tint(items[i].id);}}
            // The footer shows gold only when NetworkWorld is active. Without a selection, the
            // detail line depends on whether any slot is occupied.
            bagCount.text=count+" / 40";bagFooter.text=NetworkWorld.Active?"Gold "+NetworkWorld.Gold+"   ·   "+count+" / 40 spaces":"Offline inventory · "+count+" / 40 spaces";bagDetail.text=bagSelection.Length>0?bagSelection:(count==0?"Your backpack is empty.":"Select an item to inspect it.");
            // break stops at the first hit, so overlapping hint rectangles resolve in the order
            // they were added.
            bool hovered=false;foreach((RectTransform rect,string text)in dockHints)if(RectTransformUtility.RectangleContainsScreenPoint(rect,Input.mousePosition)){hovered=true;dockTipText.text=text;break;}
            // The tip is suppressed whenever the atlas, the menu window or an auxiliary window is
            // open.
            dockTip.gameObject.SetActive(hovered&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf&&!AuxiliaryOpen);
        }
        /// <summary>
        /// Builds the bottom-left travel buttons, the centred progress bar for boarding and
        /// mounting, and the cargo window.
        /// </summary>
        void BuildTravel()
        {
            travelPanel=Rect(root,"Travel controls",173,249,310,112,new Vector2(0,0)); blocks.Add(travelPanel);
            Fill(travelPanel,"Travel backing",155,56,310,112,Iron);MetalFrame(travelPanel,316,118);
            // These lambdas read controls.vehicles when clicked, not when built.
            Button(travelPanel,"Wolf · Z",60,79,99,30,()=>controls.vehicles.BeginMount());
            Button(travelPanel,"Skiff · R",173,79,108,30,()=>controls.vehicles.SummonBoat());
            Button(travelPanel,"Cargo",269,79,69,30,ToggleCargo);
            leaveBoat=Button(travelPanel,"Leave · Space",77,40,140,29,()=>controls.vehicles.LeaveBoat());
            crewPreview=Button(travelPanel,"Test second rower",230,40,146,29,()=>controls.vehicles.ToggleTestCompanion());
            travelReadout=Text(travelPanel,"Right-click a nearby skiff to board",155,11,295,19,size:11,align:TextAlignmentOptions.Center,color:Silver);
            travelCast=Rect(root,"Travel interaction bar",0,301,365,47,new Vector2(.5f,0));
            MetalFrame(travelCast,373,55);
            Fill(travelCast,"Cast backing",182,23,365,47,Iron);
            // A left pivot means changes to the width in UpdateTravel grow the bar from its left
            // end. 357 units is full progress.
            travelCastFill=Fill(travelCast,"Boarding progress",2,4,357,8,Gold);travelCastFill.rectTransform.pivot=new Vector2(0,.5f);
            travelCastLabel=Text(travelCast,"",182,29,345,31,17,TextAlignmentOptions.Center,Gold);travelCast.gameObject.SetActive(false);
            cargoWindow=AuxiliaryWindow("Skiff cargo",0,45,470,330,Vector2.one*.5f);
            Text(cargoWindow,"SKIFF CARGO",200,292,340,38,22,TextAlignmentOptions.Center,Gold);
            Button(cargoWindow,"Close",408,292,78,29,()=>cargoWindow.gameObject.SetActive(false));
            cargoText=Text(cargoWindow,"",235,160,416,212,16,TextAlignmentOptions.TopLeft);
            cargoText.textWrappingMode=TextWrappingModes.Normal;
            cargoWindow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Refuses to open without a boat, or when the player is neither within reach nor rowing.
        /// In those cases it posts a notice instead.
        /// </summary>
        void ToggleCargo()
        {
            TravelBoat boat=controls.vehicles.boat;
            if(!boat||(!controls.vehicles.WithinReach()&&controls.vehicles.mode!=TravelVehicles.Mode.Rowing)){Notify("Move near your boat to inspect cargo.");return;}
            cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);
            // The cargo list is written only here, so it is a snapshot of boat.Contents taken when
            // the window is toggled, not refreshed while the window stays open.
            cargoText.text=(boat.Contents.Count==0?"Your skiff's hold is empty.":string.Join("\n",boat.Contents.Select(c=>c.item+" × "+c.count)))+"\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";
        }

        /// <summary>
        /// Runs every frame once a vehicles component exists, and reflects its mode, cast progress
        /// and timers.
        /// </summary>
        void UpdateTravel()
        {
            TravelVehicles v=controls.vehicles;
            if(!v||!travelPanel)return;
            bool seated=v.mode==TravelVehicles.Mode.Rowing;
            // Leaving the boat and toggling the test companion are clickable only while rowing.
            leaveBoat.interactable=crewPreview.interactable=seated;
            travelCast.gameObject.SetActive(v.Casting);
            // For example, castProgress .25 gives a fill 89.25 units wide.
            travelCastFill.rectTransform.sizeDelta=new Vector2(357*v.castProgress,8);
            // The remaining time is (1 − progress) times the boarding or mount duration. For
            // example, progress .25 with a 2 s boarding time prints "1.5 s".
            travelCastLabel.text=v.CastLabel+" · "+((1-v.castProgress)*(v.mode==TravelVehicles.Mode.Boarding?v.boardingSeconds:v.mountCastSeconds)).ToString("F1")+" s";
            // The readout priority is rowing text first, then the mounted text (with a dazed
            // countdown when DazedFor is above 0), then the boarding hint.
            travelReadout.text=seated?(v.CompanionTest?"Two rowers · local crew preview · 3.5× swim":"Solo rower · 2.5× swimming speed"):v.mode==TravelVehicles.Mode.Mounted?(v.DazedFor>0?"Dazed · "+v.DazedFor.ToString("F1")+" s":"Mounted · Z to dismount"):"Right-click a nearby skiff to board";
        }

        /// <summary>True while a real game HUD text field owns the keyboard.</summary>
        public static bool Typing => current && current.input && current.input.isFocused;

        /// <summary>
        /// Returns false when there is no live instance or the canvas is disabled. Otherwise it is
        /// true when any registered block that is active in the hierarchy contains the mouse
        /// position.
        /// </summary>
        public static bool PointerBlocked()
        {
            if (!current || !current.canvas || !current.canvas.enabled) return false;
            return current.blocks.Any(r => r && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition));
        }

        /// <summary>
        /// Set by Initialize. Update and LateUpdate do nothing while it is missing or not Ready.
        /// </summary>
        public TravelControls controls;
        public Canvas canvas;
        public RectTransform root;
        /// <summary>
        /// The instance most recently initialized. OnDestroy clears it only when it still points at
        /// this instance.
        /// </summary>
        static TravelHud current;
        TMP_FontAsset font, titleFont;
        Sprite panelFrame, slimFrame;
        /// <summary>
        /// names and kinds are parallel 8-entry arrays. kinds picks the Icons/spell_N texture for
        /// each slot, and names feeds the notices from Cast and the spellbook rows.
        /// </summary>
        readonly string[] names = { "Arcane bolt", "Frost nova", "Thunder", "Ice shard", "Invisibility", "Guiding light", "Portal", "Healing" };
        readonly int[] kinds = { 0, 1, 4, 5, 6, 7, 2, 3 };
        /// <summary>
        /// These are assigned from outside before Initialize. Art turns a missing texture into a
        /// transparent image, and AtlasFrame skips a missing one.
        /// </summary>
        public Texture2D barArt, ringArt, classicBar, classicMap, regionArt, atlasLeft, atlasRight, coldArt, foodArt;
        TMP_Text hp, mp, clock, weather, notice, chat, status;
        TMP_Text windowTitle, windowText;
        RectTransform window, worldMap, regionMarker, regionImage;
        TMP_Text regionPosition;
        TMP_InputField input;
        Camera mapCamera, portraitCamera;
        RenderTexture mapTexture, portraitTexture;
        Material healthMat, manaMat, disc;
        Image timeIcon, weatherIcon;
        RectTransform mapArrow;
        RectTransform breathPanel;
        Image breathFill;
        TMP_Text breathLabel;
        CozyTimeModule cozyTime;
        CozyWeatherModule cozyWeather;
        /// <summary>
        /// Every Button, major panel and window is added here. PointerBlocked tests these
        /// rectangles against the mouse.
        /// </summary>
        readonly List<RectTransform> blocks = new List<RectTransform>();
        /// <summary>
        /// Objects created at runtime that OnDestroy must destroy explicitly.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// cooldowns and shades each get 10 entries in Bottom, one per action button. Update only
        /// writes the first 8.
        /// </summary>
        readonly List<TMP_Text> cooldowns = new List<TMP_Text>();
        readonly List<Image> shades = new List<Image>();
        float noticeUntil;
        /// <summary>
        /// Records the frame in which chat was submitted. Without it, the same Return key press
        /// would reactivate the input field in Update.
        /// </summary>
        int chatSentFrame = -1;
        /// <summary>
        /// Rich text shown in the chat panel. SendChat trims it to the last four lines.
        /// </summary>
        string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        static readonly Color Iron = new Color(.06f, .07f, .08f, .96f), Silver = new Color(.6f, .62f, .63f), TextColor = new Color(.88f, .88f, .84f), Gold = new Color(.85f, .71f, .43f);

        /// <summary>
        /// The anchor defaults to the parent's bottom-left corner and the pivot is the centre, so
        /// (x, y) is where the rectangle's centre sits relative to that anchor. SetParent with
        /// false keeps the local layout values instead of world placement.
        /// </summary>
        RectTransform Rect(Transform parent, string name, float x, float y, float w, float h, Vector2? anchor = null)
        {
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false); var a = anchor ?? Vector2.zero; r.anchorMin = r.anchorMax = a; r.pivot = Vector2.one * .5f; r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h); return r;
        }
        /// <summary>
        /// Fills ignore raycasts so decorative layers never swallow clicks. Button turns raycasts
        /// back on for its own fill.
        /// </summary>
        Image Fill(Transform p, string n, float x, float y, float w, float h, Color c, Vector2? a = null)
        { Image i = Rect(p, n, x, y, w, h, a).gameObject.AddComponent<Image>(); i.color = c; i.raycastTarget = false; return i; }
        /// <summary>
        /// The rectangle height is raised to at least 1.6 times the font size. For example, size 18
        /// with h = 20 gives 28.8. Sizes of 18 or more, or heading text, use the title font with
        /// wider character spacing. The GameObject is named after the initial text.
        /// </summary>
        TMP_Text Text(Transform p, string value, float x, float y, float w, float h, float size = 16, TextAlignmentOptions align = TextAlignmentOptions.Center, Color? color = null, Vector2? anchor = null, bool heading = false)
        {
            TextMeshProUGUI t = Rect(p, value, x, y, w, Mathf.Max(h, size * 1.6f), anchor).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = size >= 18 || heading ? titleFont : font;
            t.text = value;
            t.fontSize = size;
            t.alignment = align;
            t.color = color ?? TextColor;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.outlineWidth = .09f;
            t.outlineColor = new Color(0, 0, 0, .95f);
            if (size >= 18 || heading) t.characterSpacing = 1.2f;
            return t;
        }
        /// <summary>
        /// Creates a sprite from the texture, optionally cropped. Without a texture, the image is
        /// made transparent but still occupies its rectangle.
        /// </summary>
        Image Art(Transform p, Texture2D tex, float x, float y, float w, float h, Rect? crop = null)
        {
            Image i = Fill(p, tex ? tex.name : "art", x, y, w, h, Color.white);
            if (tex)
            {
                Rect source = crop ?? new Rect(0, 0, tex.width, tex.height);
                if (crop.HasValue)
                {
                    // The requested crops were measured from a 2056 × 765 artwork. Convert
                    // them to the texture's actual size.
                    float sourceScaleX=tex.width/2056f;
                    float sourceScaleY=tex.height/765f;
                    source=new Rect(source.x*sourceScaleX,source.y*sourceScaleY,source.width*sourceScaleX,source.height*sourceScaleY);
                }
                Sprite sprite = Sprite.Create(tex, source, Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect);
                // The sprite is created at runtime, so it is registered for destruction in
                // OnDestroy.
                owned.Add(sprite);
                i.sprite = sprite;
            }
            else i.color = Color.clear;
            return i;
        }
        /// <summary>
        /// Builds a clickable Iron fill with a label, a metal frame or a thin top edge, and
        /// registers it in blocks.
        /// </summary>
        Button Button(Transform p, string name, float x, float y, float w, float h, Action action)
        {
            Image i = Fill(p, name, x, y, w, h, Iron); i.raycastTarget = true;
            // Tint values above 1 brighten the Iron fill on hover. The listener wraps action so
            // any Action can be passed.
            Button b = i.gameObject.AddComponent<Button>(); b.targetGraphic = i; var cbs = b.colors; cbs.highlightedColor = new Color(1.35f, 1.35f, 1.35f); cbs.pressedColor = new Color(.7f, .8f, .9f); b.colors = cbs; b.onClick.AddListener(delegate { action(); });
            // Only buttons at least 70 units wide with a non-empty name get the full metal frame.
            // Smaller or unlabeled buttons get a one-unit silver top edge.
            if(w>=70&&name.Length>0)MetalFrame(i.transform,w+8,h+8);else Fill(i.transform,"top edge",0,h/2-1,w,1,Silver,Vector2.one*.5f);
            // Names of up to 10 characters are upper-cased at size 13 in the heading font. Longer
            // names stay as written at size 15. For example, "Body armor" becomes "BODY ARMOR",
            // while "Twinwolf sword" keeps its case. An empty name counts as short.
            Text(i.transform, name.Length <= 10 ? name.ToUpperInvariant() : name, 0, 0, w - 12, h, name.Length <= 10 ? 13 : 15, TextAlignmentOptions.Center, Gold, Vector2.one * .5f, name.Length <= 10);
            blocks.Add(i.rectTransform);
            return b;
        }
        /// <summary>
        /// Every runtime material goes into owned so OnDestroy can destroy it.
        /// </summary>
        Material Mat(Shader shader) { Material m = new Material(shader); owned.Add(m); return m; }
        /// <summary>
        /// Round images use the shared disc material, so the disc field must be set before Portrait
        /// and Map call this.
        /// </summary>
        RawImage Round(Transform p, string name, Texture tex, float x, float y, float size)
        {
            RawImage i = Rect(p, name, x, y, size, size).gameObject.AddComponent<RawImage>(); i.texture = tex; i.material = disc; i.raycastTarget = false; return i;
        }
        /// <summary>
        /// Returns null when the resource is missing. Callers check the result before using it as a
        /// sprite.
        /// </summary>
        Texture2D Wiki(string name)
        {
            Texture2D t = Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/" + name);
            return t;
        }

        /// <summary>
        /// The pointer is anchored at the parent's bottom-left corner through Rect's default. Its
        /// rotation is set each frame in LateUpdate from the hero's yaw.
        /// </summary>
        RectTransform Pointer(Transform parent,float x,float y,float size)
        {
            RectTransform pointer=Rect(parent,"Player heading",x,y,size,size);
            Graphic arrow=pointer.gameObject.AddComponent<TravelMapPointer>();
            arrow.color=new Color(1,.86f,.28f);
            arrow.raycastTarget=false;
            Outline outline=pointer.gameObject.AddComponent<Outline>();
            outline.effectColor=new Color(0,0,0,.9f);
            outline.effectDistance=new Vector2(1.2f,-1.2f);
            return pointer;
        }

        /// <summary>
        /// Update calls this every frame once controls are Ready, so a disabled canvas is enabled
        /// again.
        /// </summary>
        public void Show()
        {
            if (canvas)
                canvas.enabled = true;
        }

        /// <summary>
        /// Must run before the HUD draws anything. The fonts and frame sprites have to exist before
        /// any Text or MetalFrame call, and the disc material before Portrait and Map call Round.
        /// The build order is Bottom, Portrait, Map, Panels, Menus, BuildTooltip, then BuildBreath.
        /// </summary>
        public void Initialize(TravelControls c)
        {
            controls = c; current = this;
            font = HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));
            owned.Add(font);
            titleFont = HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));
            owned.Add(titleFont);
            Texture2D frameArt=Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // The last argument gives the nine-slice borders (left, bottom, right, top) that the
            // Sliced frames stretch around.
            panelFrame=Sprite.Create(frameArt,new Rect(634,789,612,248),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(70,55,70,55));
            slimFrame=Sprite.Create(frameArt,new Rect(631,260,623,116),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(80,32,80,32));
            owned.Add(panelFrame);owned.Add(slimFrame);
            // The canvas object is created at the scene root, not as a child of this component, so
            // OnDestroy destroys it separately.
            GameObject co = new GameObject("RUNEWARD HUD v06", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler), typeof(UnityEngine.UI.GraphicRaycaster));
            canvas = co.GetComponent<Canvas>(); root = (RectTransform)co.transform; canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 55;
            // Scales the UI against a 1600 × 900 reference, weighting width and height equally.
            UnityEngine.UI.CanvasScaler scaler = co.GetComponent<UnityEngine.UI.CanvasScaler>(); scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
            // A new EventSystem is created only when the scene has none, so UI buttons and the
            // chat input receive input.
            if (!FindAnyObjectByType<EventSystem>())
                new GameObject("HUD EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            disc = Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc")); disc.SetFloat("_Vignette", .15f);
            survival = GetComponent<TravelSurvivalReadout>();
            if (!survival) survival = gameObject.AddComponent<TravelSurvivalReadout>();
            // When the readout is flagged as mock data but holds none yet, SetPreview(false) is
            // called on it before the bars are built.
            if (survival.MockData && !survival.HasData) survival.SetPreview(false);
            Bottom(); Portrait(); Map(); Panels(); Menus(); BuildTooltip(); BuildBreath();
            // Found once here. Update replaces both modules each frame when a
            // WestfallEnvironmentComparison with a cozy object is present.
            cozyTime = FindAnyObjectByType<CozyTimeModule>();
            cozyWeather = FindAnyObjectByType<CozyWeatherModule>();
        }

        /// <summary>
        /// Builds the bottom-centre bar: two orb fills for health and mana, ten action buttons with
        /// cooldown overlays, the decorative bar art and the notice line.
        /// </summary>
        void Bottom()
        {
            RectTransform center = Rect(root, "Connected action bar", 0, 12, 880, 210, new Vector2(.5f, 0)); center.pivot = new Vector2(.5f, 0); blocks.Add(center);
            healthMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); healthMat.SetColor("_Color", new Color(.46f, .018f, .018f)); manaMat = Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb")); manaMat.SetColor("_Color", new Color(.014f, .12f, .5f));
            Fill(center, "Health", 96, 104, 125, 125, Color.white).material = healthMat; Fill(center, "Mana", 784, 104, 125, 125, Color.white).material = manaMat;
            // Buttons are 52.25 units apart starting at x = 205, so the tenth sits at 675.25. Only
            // the first eight get spell icons, and Cast ignores the last two.
            for (int i = 0; i < 10; i++)
            {
                int k = i;
                float x = 205 + i * 52.25f;
                Button b = Button(center, "", x, 72, 43, 43, () => Cast(k));
                if (i < 8)
                {
                    Texture2D t = Resources.Load<Texture2D>("Icons/spell_" + kinds[i]);
                    // Art set only anchorMin. The art image is the button's last child, and its
                    // anchorMax is set next so the icon is centred on the button.
                    Art(b.transform,t,0,0,40,40).rectTransform.anchorMin=Vector2.one*.5f;b.transform.GetChild(b.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;
                }
                // The shade starts fully transparent. Update raises its alpha to .65 while that
                // slot's cooldown is running.
                Image shadow = Fill(b.transform, "Cooldown", 0, 0, 41, 41, new Color(0,0,0,0), Vector2.one * .5f); shades.Add(shadow);
                cooldowns.Add(Text(b.transform, "", 0, 0, 42, 42, 19, anchor: Vector2.one * .5f));
            }
            // The bar art is added after the buttons, so as a later sibling it draws on top of
            // them. Its crop goes through the 2056 × 765 scaling in Art.
            Art(center, barArt, 440, 105, 880, 210, new Rect(0,160,2056,490));
            // Key labels read 1 to 9, and "0" for the tenth button.
            for (int i = 0; i < 10; i++) Text(center, (i == 9 ? "0" : (i+1).ToString()), 205 + i * 52.25f, 42, 40, 18, 12);
            hp = Text(center, "100 / 100", 96, 104, 119, 26, 15); mp = Text(center, "100 / 100", 784, 104, 119, 26, 15);Text(center,"Level 1",440,26,450,20,12,TextAlignmentOptions.Center,Gold);
            notice = Text(root, "", 0, 242, 740, 32, 18, TextAlignmentOptions.Center, Gold, new Vector2(.5f, 0));
        }
        /// <summary>
        /// Builds the breath meter at the top centre, hidden until UpdateBreath decides it is
        /// needed.
        /// </summary>
        void BuildBreath()
        {
            breathPanel=Rect(root,"Breath meter",0,-156,360,64,new Vector2(.5f,1));
            Fill(breathPanel,"Breath inset",180,22,302,22,new Color(.02f,.055f,.06f,.94f));
            // A left pivot makes the width in UpdateBreath shrink the bar toward its left end.
            breathFill=Fill(breathPanel,"Air remaining",30,22,300,18,new Color(.1f,.38f,.45f));breathFill.rectTransform.pivot=new Vector2(0,.5f);
            // The sheen is breathFill's first child. UpdateBreath resizes it through GetChild(0),
            // so it must stay at child index 0.
            Fill(breathFill.transform,"Air sheen",0,6,300,2,new Color(.49f,.8f,.82f,.46f),new Vector2(0,.5f)).rectTransform.pivot=new Vector2(0,.5f);
            Image frame=Fill(breathPanel,"Engraved breath frame",180,22,360,44,Color.white);
            frame.sprite=slimFrame;frame.type=Image.Type.Sliced;frame.pixelsPerUnitMultiplier=2;frame.fillCenter=false;
            breathLabel=Text(breathPanel,"BREATH",180,54,340,26,18,TextAlignmentOptions.Center,Gold);breathLabel.characterSpacing=1.3f;
            breathPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// The meter shows while the player is alive and either submerged or still refilling. For
        /// example, with capacity 30, a remaining value of 29.9 keeps it visible after surfacing,
        /// and it hides once remaining reaches 29.95.
        /// </summary>
        void UpdateBreath()
        {
            TravelBreath breath=controls.breath;
            bool visible=!controls.dead&&(controls.submerged||breath.remaining<breath.capacity-.05f);
            breathPanel.gameObject.SetActive(visible);
            if(!visible)return;
            // Both the fill and its sheen are 300 × Fraction wide. Below 20 % the colour switches
            // to the warning red.
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*breath.Fraction);
            breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*breath.Fraction);
            breathFill.color=breath.Fraction<.2f?new Color(.72f,.22f,.08f):new Color(.18f,.56f,.64f);
            // The label priority is DROWNING, then the countdown while submerged, then CATCHING
            // BREATH. The countdown rounds up, so 12.3 s remaining shows "BREATH · 13s".
            breathLabel.text=breath.IsDrowning?"DROWNING":controls.submerged?"BREATH · "+Mathf.CeilToInt(breath.remaining)+"s":"CATCHING BREATH";
        }

        /// <summary>Foreground carved-metal border for riveted buttons and the dock.</summary>
        void MetalFrame(Transform p,float width,float height)
        {
            // The frame is centred on the parent and sliced from panelFrame with an empty centre,
            // so only the border draws over the parent's content.
            Image frame=Fill(p,"Carved iron frame",0,0,width,height,new Color(.9f,.93f,.95f),Vector2.one*.5f);
            frame.sprite=panelFrame;frame.type=Image.Type.Sliced;frame.pixelsPerUnitMultiplier=4;frame.fillCenter=false;
        }

        /// <summary>
        /// Builds the top-left player frame: a live portrait rendered by its own camera, the name,
        /// cold and hunger bars, the protection shield, a status line and the level badge.
        /// </summary>
        void Portrait()
        {
            RectTransform panel = Rect(root, "Player frame", 18, -18, 340, 130, new Vector2(0, 1)); panel.pivot = new Vector2(0, 1); blocks.Add(panel);
            portraitTexture = new RenderTexture(256, 256, 16) { name = "Viking portrait", antiAliasing = 2 }; owned.Add(portraitTexture);
            RawImage portrait = Round(panel, "Live Viking portrait", portraitTexture, 55, -55, 82);
            portrait.rectTransform.anchorMin = portrait.rectTransform.anchorMax = new Vector2(0, 1);
            Image ring = Art(panel, ringArt, 55, -55, 109, 109); ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = new Vector2(0, 1);
            Text(panel, "Viking", 198, -18, 166, 36, 20, TextAlignmentOptions.Left, Gold, new Vector2(0, 1));
            // The two bars sit 32 units apart, at y = −52 and y = −84 from the panel's top.
            SurvivalBar(panel,"Cold",coldArt,-52,new Color(.2f,.52f,.69f),out coldArea,out coldFill,out coldLabel);
            SurvivalBar(panel,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f),out foodArea,out foodFill,out foodLabel);
            protectionArea=Rect(panel,"Cold protection",393,-52,67,30,new Vector2(0,1));blocks.Add(protectionArea);
            Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron);
            Graphic shield=Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<TravelShield>();
            shield.color=Silver;shield.raycastTarget=false;
            protectionLabel=Text(protectionArea,"—",43,15,34,26,13,TextAlignmentOptions.Center);
            status = Text(panel, "Ready", 233, -119, 236, 24, 14, TextAlignmentOptions.Left, Silver, new Vector2(0,1)); Text(panel, "1", 55, -103, 36, 24, 16, TextAlignmentOptions.Center, Gold, new Vector2(0,1));
            // This camera renders only layer 29 into the 256 × 256 portrait texture. The clip
            // range of .025 to 1.7 keeps just the head close to the lens.
            portraitCamera = new GameObject("New Viking portrait camera").AddComponent<Camera>(); portraitCamera.targetTexture = portraitTexture; portraitCamera.clearFlags = CameraClearFlags.SolidColor; portraitCamera.backgroundColor = new Color(.075f, .09f, .105f); portraitCamera.fieldOfView = 26; portraitCamera.nearClipPlane = .025f; portraitCamera.farClipPlane = 1.7f; portraitCamera.cullingMask = 1 << 29; portraitCamera.allowHDR = false;
        }

        /// <summary>
        /// The fill is pivoted at its left edge and spans 201 units at full value. The glyph
        /// switches to food drawing only when the label is exactly "Hunger".
        /// </summary>
        void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text)
        {
            area=Rect(parent,label+" indicator",233,y,236,27,new Vector2(0,1));blocks.Add(area);
            Fill(area,"Metal rim",118,13.5f,236,27,new Color(.31f,.34f,.36f));
            Fill(area,"Inset",118,13.5f,232,23,Iron);
            fill=Fill(area,label+" fill",29,13.5f,201,17,color);fill.rectTransform.pivot=new Vector2(0,.5f);
            TravelSurvivalGlyph glyph=Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<TravelSurvivalGlyph>();
            glyph.food=label=="Hunger";glyph.color=glyph.food?Gold:new Color(.56f,.81f,.96f);glyph.raycastTarget=false;
            Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));
            Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));
            text=Text(area,label+" —",134,13.5f,193,25,13,TextAlignmentOptions.Left);
        }

        /// <summary>
        /// The tooltip hangs from the top-left below the player frame and starts hidden.
        /// </summary>
        void BuildTooltip()
        {
            tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1));tooltip.pivot=new Vector2(0,1);
            Fill(tooltip,"Tooltip metal",179,77,358,154,Silver);Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);
            tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft);tooltipText.textWrappingMode=TextWrappingModes.Normal;
            tooltip.gameObject.SetActive(false);
        }
        /// <summary>
        /// Without live data, both bars are empty and the labels show dashes. For example,
        /// ColdExposure .42 gives a fill 84.42 units wide and the label "Cold · 42%". Values
        /// outside 0 to 1 are clamped for the bar width only.
        /// </summary>
        void UpdateSurvival()
        {
            bool Hover(RectTransform r)=>RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);
            bool live=survival&&survival.HasData;
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(live?Mathf.Clamp01(survival.ColdExposure):0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(live?Mathf.Clamp01(survival.FoodRemaining):0));
            coldLabel.text=live?"Cold · "+(survival.ColdExposure*100).ToString("0")+"%":"Cold —";
            foodLabel.text=live?"Hunger · "+survival.HungerStage:"Hunger —";
            protectionLabel.text=live?survival.ProtectionPoints.ToString("0"):"—";
            // Labels turn orange only when live data reports danger.
            coldLabel.color=live&&survival.ColdDanger?new Color(1,.56f,.32f):TextColor;foodLabel.color=live&&survival.HungerDanger?new Color(1,.56f,.32f):TextColor;
            bool a=Hover(coldArea),b=Hover(foodArea),c=Hover(protectionArea);
            // The tooltip is suppressed while the atlas or the menu window is open.
            bool show=(a||b||c)&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(show);
            // Without live data, a generic explanation is shown. Otherwise the protection text
            // wins over cold, and cold wins over hunger, when several areas are hovered.
            if(show)tooltipText.text=!live?"Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs.":c?"Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors:a?"Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors:"Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100).ToString("0")+"%\n"+survival.Factors;
        }

        /// <summary>
        /// Builds the top-right minimap from a top-down orthographic camera rendering layer 29 into
        /// a 512 texture, plus the heading arrow, time and weather icons, and zoom buttons.
        /// </summary>
        void Map()
        {
            RectTransform panel = Rect(root, "Runic minimap", -152, -194, 280, 288, new Vector2(1, 1)); blocks.Add(panel);
            mapTexture = new RenderTexture(512, 512, 16) { name = "Live Saltrock minimap", antiAliasing = 2 }; owned.Add(mapTexture);
            Round(panel, "Map", mapTexture, 140, 146, 207); Art(panel, ringArt, 140, 146, 270, 270);
            mapArrow = Pointer(panel,140,146,22);
            timeIcon = Art(panel, Wiki("day"), 251, 40, 26, 26);
            weatherIcon = Art(panel, Wiki("fog"), 29, 40, 26, 26);
            clock = Text(panel, "", 229, 13, 110, 22, 12);
            weather = Text(panel, "", 58, 13, 102, 22, 13, TextAlignmentOptions.Left);
            Text(panel, "Whalebone Shore", 140, 316, 280, 30, 18, TextAlignmentOptions.Center, Gold).name = "Location title";
            // Each press changes the orthographic size by 20, between 25 and 180. For example, 70
            // becomes 90 after one press of minus. The lambdas read mapCamera when clicked, after
            // it has been created below.
            Button(panel, "−", 244, 90, 23, 23, () => { mapCamera.orthographicSize = Mathf.Min(180, mapCamera.orthographicSize + 20); });
            Button(panel, "+", 244, 118, 23, 23, () => { mapCamera.orthographicSize = Mathf.Max(25, mapCamera.orthographicSize - 20); });
            // Starts at size 70, the same value that Escape restores when it closes the atlas.
            mapCamera = new GameObject("Norse HUD map camera").AddComponent<Camera>(); mapCamera.orthographic = true; mapCamera.orthographicSize = 70; mapCamera.targetTexture = mapTexture; mapCamera.nearClipPlane = .1f; mapCamera.farClipPlane = 210; mapCamera.cullingMask = 1 << 29; mapCamera.clearFlags = CameraClearFlags.SolidColor; mapCamera.backgroundColor = new Color(.1f, .15f, .17f); mapCamera.allowHDR = false;
        }

        /// <summary>
        /// Builds the static quest tracker and the local chat panel with its input field.
        /// </summary>
        void Panels()
        {
            RectTransform quest = Rect(root, "Quest tracker", -158, -401, 282, 104, new Vector2(1,1)); blocks.Add(quest);
            Fill(quest, "Quest shade", 141, 52, 282, 104, new Color(.025f,.03f,.035f,.63f));
            Text(quest, "QUEST LOG", 141, 84, 258, 27, 15, TextAlignmentOptions.Left, Gold);
            Text(quest, "No tracked quests", 141, 48, 258, 32, 14, TextAlignmentOptions.Left, Silver);
            RectTransform chatPanel = Rect(root, "Local chat", 18, 20, 310, 165, Vector2.zero); chatPanel.pivot = Vector2.zero; blocks.Add(chatPanel);
            Fill(chatPanel, "Chat shade", 155, 82, 310, 165, new Color(.018f,.025f,.03f,.64f));
            Text(chatPanel, "Local", 48, 147, 75, 25, 14, TextAlignmentOptions.Center, Gold);
            chat = Text(chatPanel, log, 155, 84, 282, 94, 14, TextAlignmentOptions.TopLeft);chat.textWrappingMode = TextWrappingModes.Normal;
            // The chat field's fill is made raycastable so clicking it focuses the TMP_InputField.
            Image field = Fill(chatPanel, "Chat input", 155, 20, 286, 30, new Color(.025f,.035f,.045f,.9f)); field.raycastTarget = true; input = field.gameObject.AddComponent<TMP_InputField>();
            TMP_Text typed = Text(field.transform, "", 0, 0, 268, 28, 14, TextAlignmentOptions.Left, anchor: Vector2.one * .5f); input.textViewport = typed.rectTransform; input.textComponent = typed;
            TMP_Text placeholder = Text(field.transform, "Enter: local message", 0, 0, 266, 28, 14, TextAlignmentOptions.Left, Silver, Vector2.one * .5f); input.placeholder = placeholder;
            input.onSubmit.AddListener(SendChat);
        }

        /// <summary>
        /// Blank input is not logged, but the field is still cleared and released.
        /// </summary>
        void SendChat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Angle brackets are swapped for look-alike characters so typed text cannot open
                // rich-text tags in the chat label.
                log += "\nYou: " + value.Replace("<", "‹").Replace(">", "›");
                // Keeps only the last four lines. For example, a five-line log drops its first
                // line, while a three-line log stays whole.
                string[] lines = log.Split('\n'); log = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 4)));
                chat.text = log;
            }
            // Deactivating the field and clearing the selection returns keyboard control, which
            // makes Typing false again.
            input.text = ""; input.DeactivateInputField(false); EventSystem.current.SetSelectedGameObject(null);
            chatSentFrame = Time.frameCount;
        }

        /// <summary>
        /// Builds the dock first, then the menu window, the atlas, the auxiliary windows and the
        /// travel controls.
        /// </summary>
        void Menus()
        {
            BuildDock();
            window = Rect(root, "Menu window", 0, 40, 490, 410, Vector2.one * .5f); blocks.Add(window);
            Fill(window, "Background", 245, 205, 490, 410, new Color(.025f,.035f,.043f,.98f));
            Fill(window, "Top silver", 245, 409, 490, 2, Silver);
            windowTitle = Text(window, "Character", 245, 370, 410, 38, 25, TextAlignmentOptions.Center, Gold);
            windowText = Text(window, "", 245, 250, 410, 170, 16, TextAlignmentOptions.TopLeft); windowText.textWrappingMode = TextWrappingModes.Normal;
            Button(window, "Close", 423, 372, 80, 31, () => window.gameObject.SetActive(false));
            // Each equipment button flips its flag on controls, calls Equipment, then calls
            // Open(1) to rewrite the window text with the new state.
            Button(window, "Body armor", 100, 136, 140, 35, () => { controls.armor = !controls.armor; controls.Equipment(); Open(1); });
            Button(window, "Belt", 247, 136, 120, 35, () => { controls.belt = !controls.belt; controls.Equipment(); Open(1); });
            Button(window, "Twinwolf sword", 389, 136, 150, 35, () => { controls.weapon = !controls.weapon; controls.Equipment(); Open(1); });
            Button(window, "Split / full screen", 130, 90, 200, 33, () => controls.SetSplit(!controls.world.split));
            Button(window, "Compare movements · F6", 355, 90, 230, 33, () => { controls.SelectThird(!controls.third); Open(1); });
            Button(window, "Death / revive", 130, 47, 200, 30, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
            // Open(3) refreshes the window with the controls text after walking is toggled.
            Button(window, "Walk / run", 355, 47, 230, 30, () => { controls.walking = !controls.walking; Open(3); });
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
            BuildTravel();
        }

        /// <summary>
        /// Builds the centred world atlas: the regional artwork with the player pointer, side text,
        /// buttons, the frame art and the boat marker.
        /// </summary>
        void BuildAtlas()
        {
            worldMap = Rect(root, "World atlas", 0, 0, 1040, 790, Vector2.one * .5f); blocks.Add(worldMap);
            Fill(worldMap, "Atlas backing", 520, 395, 1040, 790, new Color(.026f,.03f,.035f,.98f));
            Text(worldMap, "WORLD ATLAS", 520, 754, 760, 35, 25, TextAlignmentOptions.Center, Gold);
            Button(worldMap, "Close · M", 955, 754, 125, 31, () => worldMap.gameObject.SetActive(false));
            Text(worldMap, "RUNEWARD  ›  SALTROCK TUNDRA", 370, 708, 650, 31, 17, TextAlignmentOptions.Left, Gold);
            // The 650 × 650 regional image sits at (344, 376). Both map markers are placed inside
            // it in normalised coordinates times its size.
            regionImage = Art(worldMap, regionArt, 344, 376, 650, 650).rectTransform;
            regionMarker = Pointer(regionImage,0,0,22);
            Text(worldMap, "Saltrock Tundra", 850, 651, 270, 35, 24, TextAlignmentOptions.Center, Gold);
            Text(worldMap, "Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live", 850, 504, 270, 244, 17, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            regionPosition = Text(worldMap, "", 850, 338, 270, 80, 16, TextAlignmentOptions.TopLeft); regionPosition.textWrappingMode = TextWrappingModes.Normal;
            Button(worldMap, "Highlight player", 850, 263, 270, 36, () => { regionMarker.localScale = Vector3.one * 1.5f; Notify("Your gold arrow marks the current position"); });
            Text(worldMap, "M or Escape to close", 850, 79, 270, 28, 15, TextAlignmentOptions.Center, Silver);
            Text(worldMap, "Wiki regional artwork • northern orientation preserved", 520, 25, 940, 24, 14, TextAlignmentOptions.Center, Silver);
            // Sibling indices 1 and 2 put the frames right after the backing fill, so everything
            // added later draws over them. Their widths add up to the atlas's 1040.
            AtlasFrame(atlasLeft, 0, 899.4595f, 1);
            AtlasFrame(atlasRight, 899.4595f, 140.54053f, 2);
            BuildBoatMarker();
            worldMap.gameObject.SetActive(false);
        }
        /// <summary>
        /// The uvRect shows the texture from v = .15234375 up to 1 (the offset plus the height
        /// .84765625). The right frame shows only its left .625 of width.
        /// </summary>
        void AtlasFrame(Texture2D texture,float x,float width,int sibling)
        {
            if(!texture)return;RectTransform r=Rect(worldMap,"Classic atlas frame",x+width/2f,395,width,790);RawImage image=r.gameObject.AddComponent<RawImage>();image.texture=texture;image.uvRect=new Rect(0,.15234375f,texture==atlasRight?.625f:1,.84765625f);image.color=new Color(.42f,.47f,.51f,1);image.raycastTarget=false;r.SetSiblingIndex(sibling);
        }

        /// <summary>
        /// Maps world X and Z to 0 to 1 within the world bounds, then into the regional rectangle.
        /// For example, world (0, _, 0) gives (.5, .5) and then (.275, .1925), which on the
        /// 650-unit image is about (178.75, 125.1).
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world)
        {
            Vector2 n=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));
            return new Vector2(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,n.x),Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,n.y));
        }

        /// <summary>
        /// Closes the auxiliary windows first. Section 2 toggles the atlas and hides the menu. Any
        /// other section shows the menu window without toggling it, with equipment text for section
        /// 1 and the controls list otherwise.
        /// </summary>
        public void Open(int section)
        {
            CloseAuxiliary();
            if (section == 2) { worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf); window.gameObject.SetActive(false); return; }
            window.gameObject.SetActive(true);
            windowTitle.text = section == 1 ? "VIKING • EQUIPMENT" : "CONTROLS";
            windowText.text = section == 1 ? "Body armor: " + (controls.armor ? "equipped" : "removed") + "\nBelt: " + (controls.belt ? "equipped" : "removed") + "\nWeapon: " + (controls.weapon ? "Twinwolf Runeblade" : "unequipped") + "\nHelmet and cloak: empty\nMovement: " + (controls.third ? "purchased Nordic" : "fitted Classic") : "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";
        }
        /// <summary>
        /// Slots 8 and 9 only post "Empty action slot", and a dead player is refused. Otherwise the
        /// matching ExplorerController Try method runs, and the notice shows the spell name or a
        /// generic refusal depending on its result.
        /// </summary>
        public void Cast(int n)
        {
            if (n >= 8) { Notify("Empty action slot"); return; }
            if (controls.dead) { Notify("Revive before using abilities"); return; }
            ExplorerController p = controls.world.player;
            bool ok = n == 0 ? p.TryCast() : n == 1 ? p.TryNova() : n == 2 ? p.TryThunder() : n == 3 ? p.TryIce() : n == 4 ? p.TryInvisible() : n == 5 ? p.TryLight() : n == 6 ? p.TryPortal() : p.TryHeal();
            Notify(ok ? names[n] : "Ability unavailable — check target, resource or cooldown");
        }
        /// <summary>
        /// The notice stays up for 3 seconds. Update clears it once Time.time passes noticeUntil.
        /// </summary>
        public void Notify(string value) { notice.text = value; noticeUntil = Time.time + 3; }

        /// <summary>
        /// The survival, breath, dock and travel widgets update before the hotkeys are read.
        /// Hotkeys are skipped while the chat field has focus.
        /// </summary>
        void Update()
        {
            if (!controls || !controls.Ready || !canvas) return;
            Show();
            UpdateSurvival();UpdateBreath();
            UpdateDock();UpdateTravel();
            if (!Typing)
            {
                // Return focuses chat unless it was the same key press that just submitted a
                // message.
                if (Input.GetKeyDown(KeyCode.Return) && chatSentFrame != Time.frameCount) input.ActivateInputField();
                if (Input.GetKeyDown(KeyCode.C)) Open(1);
                if(Input.GetKeyDown(KeyCode.B))ToggleBackpack();
                if(Input.GetKeyDown(KeyCode.P))OpenJournal(0);
                if(Input.GetKeyDown(KeyCode.L))OpenJournal(1);
                if(Input.GetKeyDown(KeyCode.O))OpenJournal(2);
                if (Input.GetKeyDown(KeyCode.M)) Open(2);
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // Escape closes, in order, an auxiliary window, then the atlas (also resetting
                    // the minimap zoom to 70), then the menu window. With nothing open, it opens
                    // the controls window.
                    if (AuxiliaryOpen) CloseAuxiliary();
                    else if (worldMap.gameObject.activeSelf) { worldMap.gameObject.SetActive(false); mapCamera.orthographicSize = 70; }
                    else if (window.gameObject.activeSelf) window.gameObject.SetActive(false); else Open(3);
                }
                // Keys 1 to 8 cast slots 0 to 7. Keys 9 and 0 have no handler here.
                for (int i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Cast(i);
            }
            ExplorerController p = controls.world.player;
            // The orbs read a 0 to 1 fill. Mana is divided by a fixed 100, which matches the "/
            // 100" in its label.
            healthMat.SetFloat("_Fill", controls.dead ? 0 : p.Health / p.MaxHealth);
            manaMat.SetFloat("_Fill", p.Mana / 100);
            hp.text = (controls.dead ? 0 : Mathf.CeilToInt(p.Health)) + " / " + Mathf.CeilToInt(p.MaxHealth);
            mp.text = Mathf.CeilToInt(p.Mana) + " / 100";
            // The "Idle" state displays as "Ready". Dead and swimming override the state name.
            status.text = (controls.dead ? "Fallen" : controls.swimming ? "Swimming" : controls.state == "Idle" ? "Ready" : controls.state) + (survival.MockData ? " · Survival preview" : "");
            if (Time.time > noticeUntil) notice.text = "";
            // The order must match the slot indices used by Cast and names. Values above .05 show
            // the rounded-up seconds, so 2.3 displays "3" under a .65 dark shade.
            float[] cd = { p.Cooldown, p.NovaCooldown, p.ThunderCooldown, p.IceCooldown, p.InvisCooldown, p.LightCooldown, p.PortalCooldown, p.HealCooldown };
            for (int i = 0; i < 8; i++) { cooldowns[i].text = cd[i] > .05f ? Mathf.CeilToInt(cd[i]).ToString() : ""; shades[i].color = new Color(0, 0, 0, cd[i] > .05f ? .65f : 0); }
            // Looked up every frame. When a comparison with a cozy object exists, its child time
            // and weather modules replace the cached ones.
            WestfallEnvironmentComparison comparison = FindAnyObjectByType<WestfallEnvironmentComparison>();
            if (comparison && comparison.cozy)
            { cozyTime=comparison.cozy.GetComponentInChildren<CozyTimeModule>(true);cozyWeather=comparison.cozy.GetComponentInChildren<CozyWeatherModule>(true); }
            if (cozyTime)
            {
                MeridiemTime now = cozyTime.currentTime; clock.text = now + (cozyTime.perennialProfile.pauseTime ? " · fixed" : "");
                // Hours before 6 or from 18 on use the night icon. A new sprite is made only when
                // the texture actually changes.
                Texture2D iconTexture=Wiki(now.hours<6||now.hours>=18?"night":"day");if(iconTexture&&timeIcon.sprite?.texture!=iconTexture)SetIcon(timeIcon,iconTexture);
            }
            else clock.text = "—";
            WeatherProfile w = cozyWeather ? cozyWeather.ecosystem.currentWeather : null; string raw = w ? w.name.ToLowerInvariant() : "";
            // The first match wins in this order. For example, "Heavy Snowstorm" contains "snow"
            // before "storm" is tested, so it maps to snowfall and shows "Snow". Cloud and fog
            // both map to the fog icon labelled "Cloudy".
            string icon = raw.Contains("blizzard") ? "blizzard" : raw.Contains("snow") ? "snowfall" : raw.Contains("rain") ? "rainy" : raw.Contains("gale") || raw.Contains("storm") ? "gale" : raw.Contains("cloud") || raw.Contains("fog") ? "fog" : "clear-sky";
            weather.text = !w ? "—" : icon == "fog" ? "Cloudy" : icon == "clear-sky" ? "Clear" : icon == "snowfall" ? "Snow" : icon == "rainy" ? "Rain" : icon == "gale" ? "Gale" : "Blizzard";
            // With no current weather, the label shows "—" and the icon is left as it was.
            Texture2D weatherTexture=Wiki(icon);if(w&&weatherTexture&&weatherIcon.sprite?.texture!=weatherTexture)SetIcon(weatherIcon,weatherTexture);
        }
        /// <summary>
        /// Each new sprite is registered in owned for destruction with the HUD.
        /// </summary>
        void SetIcon(Image i, Texture2D tex) { Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * .5f); owned.Add(s); i.sprite = s; }

        /// <summary>
        /// Runs after movement. It places the minimap camera, rotates the map pointers, updates the
        /// atlas position text and the boat marker, and aims the portrait camera.
        /// </summary>
        void LateUpdate()
        {
            if (!controls || !controls.Ready || !mapCamera) return;
            Transform hero = controls.Hero;
            // The camera stays 120 units above the hero looking straight down with a fixed
            // rotation, so the minimap is always north-up and only the arrow turns.
            mapCamera.transform.SetPositionAndRotation(hero.position + Vector3.up * 120, Quaternion.Euler(90, 0, 0));
            // Negating the yaw turns the 2D arrow clockwise as the hero turns right.
            mapArrow.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y);
            if (regionMarker)
            {
                Vector2 n = RegionalPosition(hero.position);
                regionMarker.anchoredPosition = Vector2.Scale(n, regionImage.sizeDelta);
                regionMarker.localRotation = Quaternion.Euler(0, 0, -hero.eulerAngles.y);
                // Like the boat text, the second number counts from the top, so n = (.25, .2)
                // reads "25.0 / 80.0".
                regionPosition.text = "Your position\n" + (n.x * 100).ToString("F1") + " / " + ((1 - n.y) * 100).ToString("F1");
            }
            UpdateBoatMarker();
            // A visible rider from vehicles takes priority. Otherwise subjects[2] is used when
            // third is set, and subjects[1] when it is not.
            NewVikingSubject head = controls.vehicles && controls.vehicles.VisibleRider ? controls.vehicles.VisibleRider : controls.subjects[controls.third ? 2 : 1];
            Transform bone = head.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "bone_Head" || t.name == "head");
            // Without a bone named "bone_Head" or "head", the eye point falls back to 1.65 units
            // above the hero.
            Vector3 eyes = bone ? bone.position + Vector3.up * .06f : hero.position + Vector3.up * 1.65f;
            // The camera sits .92 units in front of the face, slightly above eye level, and looks
            // back at the eyes.
            portraitCamera.transform.position = eyes + head.transform.forward * .92f + Vector3.up * .025f;
            portraitCamera.transform.LookAt(eyes);
        }

        /// <summary>
        /// Destroys the separately created canvas and both cameras, then every runtime object in
        /// owned. current is cleared only if it still refers to this instance.
        /// </summary>
        void OnDestroy()
        {
            if (current == this) current = null;
            if (canvas) Destroy(canvas.gameObject);
            if (mapCamera) Destroy(mapCamera.gameObject);
            if (portraitCamera) Destroy(portraitCamera.gameObject);
            foreach (UnityEngine.Object o in owned) if (o) Destroy(o);
        }
    }
}
