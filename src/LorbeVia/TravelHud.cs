/*
 * Builds a screen-space overlay HUD entirely from code and refreshes it every frame from the
 * travel controls, the player, the network inventory and the Cozy time and weather modules.
 * Initialize loads the fonts and frame sprites, creates the canvas and then builds the action bar,
 * portrait, minimap, side panels, menus, survival tooltip and breath meter. Update does nothing
 * until controls reports Ready. After that it refreshes every widget, handles hotkeys and feeds
 * health, mana, cooldowns, clock and weather; LateUpdate then moves the minimap and portrait
 * cameras. The menu window, world atlas, backpack and journal share open/close state through Open,
 * OpenJournal, ToggleBackpack and CloseAuxiliary. Created UI rectangles go into blocks for
 * PointerBlocked, and created assets go into owned so OnDestroy can release them.
 */
using System;
using System.Collections.Generic;
using MeldeMex.Net;
using System.Linq;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia {
    /// <summary>
    /// Unity runs this component's Update and LateUpdate after components with a lower execution
    /// order, such as those left at the default of 0.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class TravelHud:MonoBehaviour {
        RectTransform dock,bagWindow,journalWindow,dockTip;
        /// <summary>
        /// Each dock button's rectangle paired with its tooltip text; UpdateDock tests them in
        /// insertion order and the first one under the mouse supplies the tooltip.
        /// </summary>
        readonly List<(RectTransform item,string text)>dockHints=new();
        TMP_Text dockTipText,bagFooter,bagDetail,bagCount,journalTitle,journalBody;
        readonly List<Image>bagItems=new();
        readonly List<TMP_Text>bagQuantities=new();
        readonly List<GameObject>spellRows=new();
        /// <summary>
        /// journalSection is -1 while no journal is open, otherwise 0 spellbook, 1 quest log, 2
        /// social; an empty bagSelection makes UpdateDock fall back to its default detail text.
        /// </summary>
        int journalSection=-1;string bagSelection="";
        /// <summary>
        /// Covers only the backpack and journal, not the menu window, atlas or cargo window;
        /// Unity's implicit bool check keeps it false before the windows exist or after they are
        /// destroyed.
        /// </summary>
        public bool AuxiliaryOpen=>bagWindow&&bagWindow.gameObject.activeSelf||journalWindow&&journalWindow.gameObject.activeSelf;
        /// <summary>
        /// Resetting journalSection matters because OpenJournal treats "same section already open"
        /// as a toggle-off; without the reset a closed journal could refuse to reopen.
        /// </summary>
        public void CloseAuxiliary(){
            if(bagWindow)bagWindow.gameObject.SetActive(false);
            if(journalWindow)journalWindow.gameObject.SetActive(false);
            journalSection=-1;
        }
        /// <summary>
        /// The dock is anchored to the bottom-right screen corner and registered in blocks, so the
        /// pointer over it counts as over the UI; six shortcut buttons, the backpack and four bag
        /// slots are placed inside it.
        /// </summary>
        void BuildDock(){
            dock=Rect(root,"Bags and shortcuts",-170,77,316,126,new Vector2(1,0));blocks.Add(dock);
            Fill(dock,"Dock shadow",158,63,316,126,new Color(.025f,.035f,.043f,.78f));MetalFrame(dock,322,130);
            // names, glyphs and icon are parallel arrays indexed by the same shortcut number 0 to
            // 5.
            string[] names={"Character · C","Spellbook · P","Quest log · L","World atlas · M","Social · O","Game menu · Escape"};
            // An empty icon entry means the emblem is drawn by a TravelDockGlyph instead of a
            // loaded texture.
            string[] glyphs={"C","P","L","M","O","Esc"};string[] icon={"hero","","","map","","menu"};
            for(int i=0;i<6;i++){
                // A per-iteration copy is needed because a C# for-loop variable is shared by every
                // closure created in the loop.
                int index=i;
                // Shortcuts 0, 3 and 5 go to Open sections 1, 2 and 3; the rest open journals,
                // with 1 mapped to 0, 2 to 1 and 4 to 2. Buttons sit 53 units apart, so shortcut 5
                // is at x = 26 + 265 = 291.
                var button=Button(dock,"",26+i*53,98,40,40,()=>{if(index==0)Open(1);else if(index==3)Open(2);else if(index==5)Open(3);else OpenJournal(index==1?0:index==2?1:2);});
                button.name="Shortcut "+names[i];MetalFrame(button.transform,44,44);
                // Loads a texture from Resources by prefixing the icon key, so "hero" loads
                // "Icons/menu_hero".
                if(icon[i]!="")DockArt(button.transform,Resources.Load<Texture2D>("Icons/menu_"+icon[i]),0,5,27,27);
                else{var g=Rect(button.transform,"Shortcut emblem",0,5,25,25,Vector2.one*.5f).gameObject.AddComponent<TravelDockGlyph>();g.kind=index==1?0:index==2?1:2;g.color=Gold;g.raycastTarget=false;}
                Text(button.transform,glyphs[i],0,-13,38,14,10,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);
                // The hint text is the same "Name · Key" label used for the button's name.
                dockHints.Add((button.GetComponent<RectTransform>(),names[i]));
            }
            // Clicking the backpack goes through ToggleBackpack, the same path as the B hotkey.
            var backpack=Button(dock,"",43,33,60,45,ToggleBackpack);
            backpack.name="Backpack button";MetalFrame(backpack.transform,66,51);DockArt(backpack.transform,Resources.Load<Texture2D>("Icons/menu_bag"),-9,3,31,31);
            Text(backpack.transform,"B",20,13,16,16,11,TextAlignmentOptions.Center,Gold,Vector2.one*.5f);
            // Placeholder text; UpdateDock rewrites it every frame with the real used count.
            bagCount=Text(backpack.transform,"0 / 40",4,-15,58,15,10,TextAlignmentOptions.Center,null,Vector2.one*.5f);
            dockHints.Add((backpack.GetComponent<RectTransform>(),"Backpack · B\n40 spaces in the existing inventory"));
            for(int i=0;i<4;i++){
                int slot=i+1;
                // ToggleBackpack clears bagSelection, so the window is opened first and the
                // message is set afterwards; the order matters, and the check keeps an already
                // open window from being closed.
                var button=Button(dock,"",107+i*56,33,44,45,()=>{if(!bagWindow.gameObject.activeSelf)ToggleBackpack();bagSelection="Bag slot "+slot+" · No bag equipped";});
                button.name="Empty bag slot "+slot;MetalFrame(button.transform,48,51);
                // A dimmed, half-transparent bag icon marks an empty slot.
                DockArt(button.transform,Resources.Load<Texture2D>("Icons/menu_bag"),0,4,28,28).color=new Color(.45f,.48f,.50f,.4f);
                Text(button.transform,"+",0,3,30,30,19,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);Text(button.transform,slot.ToString(),0,-14,30,16,10,TextAlignmentOptions.Center,Silver,Vector2.one*.5f);
                dockHints.Add((button.GetComponent<RectTransform>(),"Additional bag slot "+slot+"\nNo bag equipped"));
            }
        }
        /// <summary>
        /// Art anchors to the parent's lower-left corner by default; DockArt re-anchors to the
        /// parent centre, so x and y become offsets from the centre of the button.
        /// </summary>
        Image DockArt(Transform parent,Texture2D texture,float x,float y,float w,float h){
            var image=Art(parent,texture,x,y,w,h);image.rectTransform.anchorMin=image.rectTransform.anchorMax=Vector2.one*.5f;
            return image;
        }
        /// <summary>
        /// Rect anchors the backing at the window's lower-left, which is why its centre is given as
        /// (w/2, h/2); the frame is drawn 8 units wider and taller so it overhangs every edge by 4.
        /// </summary>
        RectTransform AuxiliaryWindow(string name,float x,float y,float w,float h,Vector2 anchor){
            var window=Rect(root,name,x,y,w,h,anchor);blocks.Add(window);
            Fill(window,"Dark iron backing",w/2,h/2,w,h,new Color(.025f,.034f,.04f,.98f));
            MetalFrame(window,w+8,h+8);return window;
        }
        void BuildAuxiliaryWindows(){
            // Anchored bottom-right like the dock, so it opens above the dock.
            bagWindow=AuxiliaryWindow("Backpack window",-253,376,470,460,new Vector2(1,0));
            Text(bagWindow,"BACKPACK",172,422,260,35,23,TextAlignmentOptions.Left,Gold);
            Button(bagWindow,"Close",398,422,80,28,()=>bagWindow.gameObject.SetActive(false));
            Text(bagWindow,"Carried items",235,378,380,27,15,TextAlignmentOptions.Center,Silver);
            for(int i=0;i<40;i++){
                // Forty slots are laid out as 8 columns by 5 rows, 48 units apart; slot 19 goes to
                // column 3, row 2, so x = 65 + 144 = 209 and y = 326 - 96 = 230.
                int slot=i;var slotButton=Button(bagWindow,"",65+i%8*48,326-i/8*48,42,42,()=>SelectBagItem(slot));
                slotButton.name="Inventory slot "+i;Fill(slotButton.transform,"Slot lower edge",0,-20,42,1,Silver,Vector2.one*.5f);
                var image=Rect(slotButton.transform,"Item emblem",0,0,26,26,Vector2.one*.5f).gameObject.AddComponent<Image>();
                // The emblem starts hidden, and UpdateDock shows it only when the inventory holds
                // an item in that slot. bagItems and bagQuantities are indexed by slot in the same
                // order as NetworkWorld.InventoryItems.
                image.color=Silver;image.raycastTarget=false;image.gameObject.SetActive(false);bagItems.Add(image);
                bagQuantities.Add(Text(slotButton.transform,"",8,-10,28,15,11,TextAlignmentOptions.Right,null,Vector2.one*.5f));
            }
            bagFooter=Text(bagWindow,"",235,82,420,24,14,TextAlignmentOptions.Center,Gold);
            // Text turns off wrapping by default, so the multi-line detail area switches it back
            // on.
            bagDetail=Text(bagWindow,"",235,42,420,52,14,TextAlignmentOptions.Center);bagDetail.textWrappingMode=TextWrappingModes.Normal;
            bagWindow.gameObject.SetActive(false);
            journalWindow=AuxiliaryWindow("Journal window",0,25,610,500,Vector2.one*.5f);
            journalTitle=Text(journalWindow,"SPELLBOOK",282,460,470,40,25,TextAlignmentOptions.Center,Gold);
            Button(journalWindow,"Close",548,460,80,28,CloseAuxiliary);
            journalBody=Text(journalWindow,"",305,258,540,320,17,TextAlignmentOptions.TopLeft);journalBody.textWrappingMode=TextWrappingModes.Normal;
            for(int i=0;i<8;i++){
                int slot=i;int row=i/2;int column=i%2;
                // Each row copies its index for the closure; clicking a spellbook entry only posts
                // a notice and does not cast, because casting goes through Cast.
                var entry=Button(journalWindow,"",160+column*285,395-row*76,258,64,()=>Notify(names[slot]+" · Use action slot "+(slot+1)));
                entry.name="Spellbook "+names[i];
                // kinds maps an action slot to its icon number, so slot 2 ("Thunder") shows
                // spell_4, the same icon as on the action bar.
                DockArt(entry.transform,Resources.Load<Texture2D>("Icons/spell_"+kinds[i]),-99,0,40,40);
                Text(entry.transform,names[i],24,10,170,27,15,TextAlignmentOptions.Left,Gold,Vector2.one*.5f);
                Text(entry.transform,"Action slot "+(i+1),24,-14,170,22,12,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);
                spellRows.Add(entry.gameObject);
            }
            Text(journalWindow,"",305,55,535,25,14);
            journalWindow.gameObject.SetActive(false);
            // The tooltip is built like a window but taken back out of blocks, so hovering over it
            // never counts as pointer-blocking UI.
            dockTip=AuxiliaryWindow("Dock tooltip",-184,189,342,84,new Vector2(1,0));blocks.Remove(dockTip);
            dockTipText=Text(dockTip,"",171,42,312,66,14);dockTipText.textWrappingMode=TextWrappingModes.Normal;dockTip.gameObject.SetActive(false);
        }
        /// <summary>
        /// The window's state is read before CloseAuxiliary hides it, so a second press closes the
        /// backpack instead of reopening it. Opening it also hides the menu window and the atlas
        /// and clears any earlier selection.
        /// </summary>
        public void ToggleBackpack(){
            bool open=!bagWindow.gameObject.activeSelf;CloseAuxiliary();window.gameObject.SetActive(false);worldMap.gameObject.SetActive(false);bagSelection="";bagWindow.gameObject.SetActive(open);
        }
        public void OpenJournal(int section){
            // Computed before CloseAuxiliary resets journalSection: pressing the key of the open
            // section closes it, and a different section switches in place.
            bool toggleOff=journalWindow.gameObject.activeSelf&&journalSection==section;
            CloseAuxiliary();window.gameObject.SetActive(false);worldMap.gameObject.SetActive(false);if(toggleOff)return;
            journalSection=section;journalWindow.gameObject.SetActive(true);
            // Spell rows appear only in the spellbook, and the free-text body only in the other
            // two sections.
            foreach(var row in spellRows)row.SetActive(section==0);
            journalTitle.text=section==0?"SPELLBOOK":section==1?"QUEST LOG":"SOCIAL";
            journalBody.gameObject.SetActive(section!=0);
            // Section 1 gets the quest text; any other nonzero section falls through to the social
            // text.
            journalBody.text=section==1?"WHALEBONE SHORE\n\nNo active quests.\n\nTracked objectives will appear below the minimap when quests are available.":
                "LOCAL EXPLORATION\n\nYou are exploring the offline coast.\n\nFriends, party and guild features are not connected in this preview.";
        }
        /// <summary>
        /// Bounds and null checks make a slot past the array end, or an empty entry, report "Empty
        /// inventory slot". An occupied slot becomes "catalog name ×count".
        /// </summary>
        void SelectBagItem(int slot){var items=NetworkWorld.InventoryItems;bagSelection=items!=null&&slot<items.Length&&items[slot]!=null?ItemCatalog.Name(items[slot].id)+" ×"+items[slot].count:"Empty inventory slot";}
        /// <summary>
        /// Runs every frame and always walks the 40 fixed slots, so inventory entries beyond index
        /// 39 are never shown or counted.
        /// </summary>
        void UpdateDock(){
            var items=NetworkWorld.InventoryItems;int used=0;
            for(int i=0;i<40;i++){
                bool present=items!=null&&i<items.Length&&items[i]!=null;bagItems[i].gameObject.SetActive(present);
                // A quantity label appears only for stacks larger than one.
                bagQuantities[i].text=present&&items[i].count>1?items[i].count.ToString():"";
                if(present){used++;bagItems[i].color=ItemCatalog.Tint(items[i].id);}
            }
            bagCount.text=used+" / 40";bagFooter.text=NetworkWorld.Active?"Gold "+NetworkWorld.Gold+"   ·   "+used+" / 40 spaces":"Offline inventory · "+used+" / 40 spaces";
            // An explicit selection wins, then the empty-backpack message, then the generic
            // prompt.
            bagDetail.text=bagSelection.Length>0?bagSelection:used==0?"Your backpack is empty.":"Select an item to inspect it.";
            bool hovering=false;
            // The camera argument is omitted, which matches a screen-space overlay canvas; the
            // break keeps the first matching hint.
            foreach(var hint in dockHints)if(RectTransformUtility.RectangleContainsScreenPoint(hint.item,Input.mousePosition)){hovering=true;dockTipText.text=hint.text;break;}
            // The dock tooltip is suppressed while the atlas, the menu window, the backpack or the
            // journal is open.
            dockTip.gameObject.SetActive(hovering&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf&&!AuxiliaryOpen);
        }
        RectTransform travelPanel,travelCast,cargoWindow;Image travelCastFill;TMP_Text travelCastLabel,travelReadout,cargoText;Button leaveBoat,crewPreview;
        public Texture2D barArt,ringArt,classicBar,classicMap,regionArt,atlasLeft,atlasRight,coldArt,foodArt;public TravelSurvivalReadout survival;Image coldFill,foodFill;TMP_Text coldLabel,foodLabel,protectionLabel,tooltipText;RectTransform coldArea,foodArea,protectionArea,tooltip;
        /// <summary>
        /// Corners of the player's area inside the regional artwork, as 0–1 fractions of the image;
        /// RegionalPosition maps into this rectangle.
        /// </summary>
        public Vector2 regionalSouthWest = new(.13f,.085f), regionalNorthEast = new(.42f,.300f);
        /// <summary>
        /// World-space x/z bounds that RegionalPosition maps onto the regional rectangle.
        /// </summary>
        public Vector2 worldSouthWest = new(-250,-250),worldNorthEast = new(250,250);
        public TravelControls controls;public Canvas canvas;public RectTransform root;
        /// <summary>
        /// blocks feeds PointerBlocked; owned holds fonts, sprites, materials and render textures
        /// for OnDestroy to destroy.
        /// </summary>
        readonly List<RectTransform> blocks=new();readonly List<UnityEngine.Object> owned=new();
        /// <summary>
        /// The single instance the static Typing and PointerBlocked read; Initialize sets it and
        /// OnDestroy clears it.
        /// </summary>
        static TravelHud current;
        TMP_FontAsset font,titleFont;Sprite panelFrame,slimFrame;Material healthMat,manaMat,disc;
        TMP_Text hp,mp,clock,weather,notice,chat,status,windowTitle,windowText;
        Image timeIcon,weatherIcon;RectTransform mapArrow,breathPanel;Image breathFill;TMP_Text breathLabel;
        /// <summary>
        /// chatSentFrame stores the frame a message was sent, so the same Return press cannot
        /// reopen the chat field in Update.
        /// </summary>
        CozyTimeModule cozyTime;CozyWeatherModule cozyWeather;float noticeUntil;int chatSentFrame=-1;
        readonly List<TMP_Text> cooldowns=new();readonly List<Image> shades=new();
        /// <summary>
        /// names index 0–7 matches the order of the action bar, the Cast dispatch, the spellbook
        /// rows and the cooldown array in Update.
        /// </summary>
        readonly string[] names={"Arcane bolt","Frost nova","Thunder","Ice shard","Invisibility","Guiding light","Portal","Healing"};
        readonly int[] kinds={0,1,4,5,6,7,2,3};string log="<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
        RectTransform window,worldMap,regionMarker,regionImage;TMP_Text regionPosition;TMP_InputField input;Camera mapCamera,portraitCamera;
        RenderTexture mapTexture,portraitTexture;static readonly Color Iron = new(.06f,.07f,.08f,.96f),Silver = new(.6f,.62f,.63f),TextColor = new(.88f,.88f,.84f),Gold = new(.85f,.71f,.43f);
        /// <summary>
        /// While the chat field has focus, Update skips every hotkey, so typed letters do not open
        /// windows or cast.
        /// </summary>
        public static bool Typing=>current&&current.input&&current.input.isFocused;
        /// <summary>
        /// False with no live HUD or a disabled canvas. Otherwise true when any registered
        /// rectangle that is still alive and active in the hierarchy contains the mouse; hidden
        /// windows drop out through activeInHierarchy.
        /// </summary>
        public static bool PointerBlocked(){if(!current||!current.canvas||!current.canvas.enabled)return false;return current.blocks.Any(r=>r&&r.gameObject.activeInHierarchy&&RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition));}
        RectTransform Rect(Transform parent,string name,float x,float y,float w,float h,Vector2? anchor=null){
            var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);
            // Both anchors are set to one point, so sizeDelta is the full size, and the pivot is
            // centred, so (x, y) is the rectangle's centre relative to the anchor. The default
            // anchor is the parent's lower-left corner.
            var a=anchor??Vector2.zero;r.anchorMin=r.anchorMax=a;r.pivot=Vector2.one*.5f;r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(w,h);return r;
        }
        /// <summary>
        /// Fills do not take raycasts, so clicks pass through decoration to the buttons beneath.
        /// </summary>
        Image Fill(Transform p,string n,float x,float y,float w,float h,Color c,Vector2? a=null){var i=Rect(p,n,x,y,w,h,a).gameObject.AddComponent<Image>();i.color=c;i.raycastTarget=false;return i;}
        TMP_Text Text(Transform p,string value,float x,float y,float w,float h,float size=16,TextAlignmentOptions align=TextAlignmentOptions.Center,Color? color=null,Vector2? anchor=null,bool heading=false){
            // The height is raised to at least 1.6 × font size, so a 25-point title given h = 35
            // gets 40. Sizes of 18 and up, or heading text, use the title font and wider spacing.
            // The object is named after its initial text.
            var t=Rect(p,value,x,y,w,Mathf.Max(h,size*1.6f),anchor).gameObject.AddComponent<TextMeshProUGUI>();t.font=(size>=18||heading)?titleFont:font;t.text=value;t.fontSize=size;t.alignment=align;t.color=color??TextColor;t.raycastTarget=false;
            t.textWrappingMode=TextWrappingModes.NoWrap;t.overflowMode=TextOverflowModes.Ellipsis;t.outlineWidth=.09f;t.outlineColor=new Color(0,0,0,.95f);if(size>=18||heading)t.characterSpacing=1.2f;return t;
        }
        Image Art(Transform p,Texture2D tex,float x,float y,float w,float h,Rect? crop=null){
            var img=Fill(p,tex?tex.name:"art",x,y,w,h,Color.white);
            if(tex!=null){
                var uv=crop ?? new Rect(0,0,tex.width,tex.height);
                // Crop rectangles are given against a 2056 × 765 reference and scaled to the real
                // texture; for a 1028-wide texture sx = 0.5, so the bar crop's width of 2056
                // becomes 1028.
                if(crop!=null){float sx=tex.width/2056f,sy=tex.height/765f;uv=new Rect(uv.x*sx,uv.y*sy,uv.width*sx,uv.height*sy);}
                // Every generated sprite goes into owned; a missing texture leaves a fully
                // transparent image, so callers still get a valid Image.
                var s=Sprite.Create(tex,uv,Vector2.one*.5f,100,0,SpriteMeshType.FullRect);owned.Add(s);img.sprite=s;
            }else img.color=Color.clear;
            return img;
        }
        Button Button(Transform p,string name,float x,float y,float w,float h,Action action){
            // A highlight colour above 1 brightens the iron tint on hover. The wrapper lambda
            // calls whatever delegate was passed in.
            var i=Fill(p,name,x,y,w,h,Iron);i.raycastTarget=true;var b=i.gameObject.AddComponent<Button>();b.targetGraphic=i;var c=b.colors;c.highlightedColor=new Color(1.35f,1.35f,1.35f);c.pressedColor=new Color(.7f,.8f,.9f);b.colors=c;b.onClick.AddListener(()=>action());
            // Wide labelled buttons (70 units or more) get the carved frame; smaller or unlabelled
            // ones get only a 1-unit silver line along the top.
            if(w>=70&&name.Length>0)MetalFrame(i.transform,w+8,h+8);else Fill(i.transform,"top edge",0,h/2-1,w,1,Silver,Vector2.one*.5f);
            // Labels of up to 10 characters are upper-cased, drawn at 13 points and treated as
            // headings, so "Close" becomes "CLOSE"; longer labels stay as written at 15 points.
            Text(i.transform,name.Length<=10?name.ToUpperInvariant():name,0,0,w-12,h,name.Length<=10?13:15,TextAlignmentOptions.Center,Gold,Vector2.one*.5f,name.Length<=10);
            // Every button registers in blocks, so clicks on it count as UI for PointerBlocked.
            blocks.Add(i.rectTransform);return b;
        }
        Material Mat(Shader shader){var m=new Material(shader);owned.Add(m);return m;}
        RawImage Round(Transform p,string name,Texture tex,float x,float y,float size){
            // The disc material draws the texture as a round image; used for the portrait and
            // minimap.
            var i=Rect(p,name,x,y,size,size).gameObject.AddComponent<RawImage>();i.texture=tex;i.material=disc;i.raycastTarget=false;return i;
        }
        Texture2D Wiki(string name)=>Resources.Load<Texture2D>("FenvetorHUD/v03/WikiSource/"+name);
        RectTransform Pointer(Transform parent,float x,float y,float size){
            var r=Rect(parent,"Player heading",x,y,size,size);
            var a=r.gameObject.AddComponent<TravelMapPointer>();a.color=new Color(1,.86f,.28f);a.raycastTarget=false;
            var o=r.gameObject.AddComponent<Outline>();o.effectColor=new Color(0,0,0,.9f);o.effectDistance=new Vector2(1.2f,-1.2f);
            return r;
        }
        public void Show(){if(canvas)canvas.enabled=true;}
        /// <summary>
        /// The fonts and frame sprites must exist before any building call, because Text and
        /// MetalFrame read them. Inspector textures such as ringArt and barArt are read during
        /// building, so they must be assigned before this runs.
        /// </summary>
        public void Initialize(TravelControls c){
            controls=c;current=this;font=HudFonts.Create(Resources.Load<Font>("DivingFonts/Spectral-Medium"));owned.Add(font);
            titleFont=HudFonts.Create(Resources.Load<Font>("DivingFonts/CinzelDecorative-Regular"));owned.Add(titleFont);
            var frame=Resources.Load<Texture2D>("FenvetorHUD/v03/wiki-silver-frames");
            // The Vector4 borders make the slice keep its corners unscaled while the edges
            // stretch.
            panelFrame=Sprite.Create(frame,new Rect(634,789,612,248),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(70,55,70,55));
            slimFrame=Sprite.Create(frame,new Rect(631,260,623,116),Vector2.one*.5f,100,0,SpriteMeshType.FullRect,new Vector4(80,32,80,32));owned.Add(panelFrame);owned.Add(slimFrame);
            var go=new GameObject("RUNEWARD HUD v06",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));canvas=go.GetComponent<Canvas>();root=(RectTransform)go.transform;canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=55;
            // Layout uses a 1600 × 900 reference that scales with the screen, weighing width and
            // height equally.
            var scale=go.GetComponent<CanvasScaler>();scale.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scale.referenceResolution=new Vector2(1600,900);scale.matchWidthOrHeight=.5f;
            // Buttons and the chat field need an EventSystem, so one is created only if the scene
            // has none.
            if(!FindAnyObjectByType<EventSystem>())new GameObject("HUD EventSystem",typeof(UnityEngine.EventSystems.EventSystem),typeof(StandaloneInputModule));
            disc=Mat(Resources.Load<Shader>("Shaders/CanopyUIDisc"));disc.SetFloat("_Vignette",.15f);
            // A TravelSurvivalReadout is added when missing, so survival is non-null for
            // UpdateSurvival and the status line.
            survival=GetComponent<TravelSurvivalReadout>();if(!survival)survival=gameObject.AddComponent<TravelSurvivalReadout>();
            if(survival.MockData&&!survival.HasData)survival.SetPreview(false);
            // Menus builds the dock, menu window, atlas, auxiliary windows and travel panel;
            // BuildBreath comes after Panels, and every step uses the slimFrame and panelFrame
            // sprites made above.
            Bottom();Portrait();Map();Panels();Menus();BuildTooltip();BuildBreath();
            // These are only initial lookups; Update may replace them each frame from the
            // comparison object's Cozy instance.
            cozyTime=FindAnyObjectByType<CozyTimeModule>();cozyWeather=FindAnyObjectByType<CozyWeatherModule>();
        }
        void Bottom(){
            // The bar's pivot is at its bottom centre, so it sits 12 units above the screen's
            // bottom edge.
            var bar=Rect(root,"Connected action bar",0,12,880,210,new Vector2(.5f,0));bar.pivot=new Vector2(.5f,0);blocks.Add(bar);
            healthMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));healthMat.SetColor("_Color",new Color(.46f,.018f,.018f));
            manaMat=Mat(Resources.Load<Shader>("Shaders/CanopyUIOrb"));manaMat.SetColor("_Color",new Color(.014f,.12f,.5f));
            // The orbs are plain images whose shader material receives a _Fill value from Update.
            Fill(bar,"Health",96,104,125,125,Color.white).material=healthMat;Fill(bar,"Mana",784,104,125,125,Color.white).material=manaMat;
            for(int i=0;i<10;i++){
                // Ten slots spaced 52.25 units apart, each calling Cast with its own index; slots
                // 8 and 9 get no icon, and Cast reports them as empty.
                int cast=i;float x=205+i*52.25f;var button=Button(bar,"",x,72,43,43,()=>Cast(cast));
                // The art image is the button's last child at that moment; both lines centre its
                // anchors on the button.
                if(i<8){var icon=Resources.Load<Texture2D>("Icons/spell_"+kinds[i]);Art(button.transform,icon,0,0,40,40).rectTransform.anchorMin=Vector2.one*.5f;button.transform.GetChild(button.transform.childCount-1).GetComponent<RectTransform>().anchorMax=Vector2.one*.5f;}
                // shades and cooldowns get one entry per slot (10), but Update writes only the
                // first eight.
                var shade=Fill(button.transform,"Cooldown",0,0,41,41,new Color(0,0,0,0),Vector2.one*.5f);shades.Add(shade);cooldowns.Add(Text(button.transform,"",0,0,42,42,19,TextAlignmentOptions.Center,null,Vector2.one*.5f));
            }
            // The frame art is created after the buttons, so it renders above them in canvas
            // order.
            Art(bar,barArt,440,105,880,210,new Rect(0,160,2056,490));
            // Key labels run 1–9 and then 0 for the tenth slot.
            for(int i=0;i<10;i++)Text(bar,(i==9?0:i+1).ToString(),205+i*52.25f,42,40,18,12,TextAlignmentOptions.Center);
            hp=Text(bar,"100 / 100",96,104,119,26,15,TextAlignmentOptions.Center);mp=Text(bar,"100 / 100",784,104,119,26,15,TextAlignmentOptions.Center);
            // The notice line is parented to the root, 242 units above the bottom centre, and
            // Notify and Update set and clear it.
            Text(bar,"Level 1",440,26,450,20,12,TextAlignmentOptions.Center,Gold);notice=Text(root,"",0,242,740,32,18,TextAlignmentOptions.Center,Gold,new Vector2(.5f,0));
        }
        void BuildBreath(){
            breathPanel=Rect(root,"Breath meter",0,-156,360,64,new Vector2(.5f,1));
            Fill(breathPanel,"Breath inset",180,22,302,22,new Color(.02f,.055f,.06f,.94f));
            // With a left pivot, changing the width later keeps the left edge fixed, so the bar
            // drains from the right.
            breathFill=Fill(breathPanel,"Air remaining",30,22,300,18,new Color(.1f,.38f,.45f));
            breathFill.rectTransform.pivot=new Vector2(0,.5f);
            var sheen=Fill(breathFill.transform,"Air sheen",0,6,300,2,new Color(.49f,.8f,.82f,.46f),new Vector2(0,.5f));sheen.rectTransform.pivot=new Vector2(0,.5f);
            var frame=Fill(breathPanel,"Engraved breath frame",180,22,360,44,Color.white);
            frame.sprite=slimFrame;frame.type=Image.Type.Sliced;frame.pixelsPerUnitMultiplier=2;frame.fillCenter=false;
            breathLabel=Text(breathPanel,"BREATH",180,54,340,26,18,TextAlignmentOptions.Center,Gold);breathLabel.characterSpacing=1.3f;
            // Hidden at start; UpdateBreath decides visibility every frame.
            breathPanel.gameObject.SetActive(false);
        }
        void UpdateBreath(){
            // Shown while alive and either submerged or not yet refilled; the 0.05 margin hides
            // the meter once air is within that margin of capacity, e.g. 29.96 of 30.
            var b=controls.breath;bool visible=!controls.dead&&(controls.submerged||b.remaining<b.capacity-.05f);
            breathPanel.gameObject.SetActive(visible);if(!visible)return;
            breathFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*b.Fraction);
            // The sheen is child 0 of the fill and is resized to the same width so it keeps pace.
            breathFill.transform.GetChild(0).GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,300*b.Fraction);
            // The fill turns red once less than a fifth of the air remains.
            breathFill.color=b.Fraction<.2f?new Color(.72f,.22f,.08f):new Color(.18f,.56f,.64f);
            // Drowning beats submerged, which shows the seconds left rounded up; otherwise the
            // meter is refilling above water.
            breathLabel.text=b.IsDrowning?"DROWNING":controls.submerged?"BREATH · "+Mathf.CeilToInt(b.remaining)+"s":"CATCHING BREATH";
        }
        void MetalFrame(Transform p,float width,float height){
            var frame=Fill(p,"Carved iron frame",0,0,width,height,new Color(.9f,.93f,.95f),Vector2.one*.5f);
            // Sliced with an empty centre, so only the border draws; a multiplier of 4 shrinks the
            // border thickness on screen.
            frame.sprite=panelFrame;frame.type=Image.Type.Sliced;frame.pixelsPerUnitMultiplier=4;frame.fillCenter=false;
        }
        void Portrait(){
            var f=Rect(root,"Player frame",18,-18,340,130,new Vector2(0,1));f.pivot=new Vector2(0,1);blocks.Add(f);
            // A 256 × 256 render texture fed by portraitCamera; it is in owned, so OnDestroy
            // releases it.
            portraitTexture=new RenderTexture(256,256,16){name="Viking portrait",antiAliasing=2};owned.Add(portraitTexture);
            var portraitImage=Round(f,"Live Viking portrait",portraitTexture,55,-55,82);
            portraitImage.rectTransform.anchorMin=portraitImage.rectTransform.anchorMax=new Vector2(0,1);
            var ornamentalFrame=Art(f,ringArt,55,-55,109,109);ornamentalFrame.rectTransform.anchorMin=ornamentalFrame.rectTransform.anchorMax=new Vector2(0,1);
            Text(f,"Viking",198,-18,166,36,20,TextAlignmentOptions.Left,Gold,new Vector2(0,1));
            SurvivalBar(f,"Cold",coldArt,-52,new Color(.20f,.52f,.69f),out coldArea,out coldFill,out coldLabel);
            SurvivalBar(f,"Hunger",foodArt,-84,new Color(.63f,.32f,.11f),out foodArea,out foodFill,out foodLabel);
            protectionArea=Rect(f,"Cold protection",393,-52,67,30,new Vector2(0,1));blocks.Add(protectionArea);
            Fill(protectionArea,"Protection inset",33.5f,15,67,30,Iron);
            var shield=Rect(protectionArea,"Protection shield",13,15,21,24).gameObject.AddComponent<TravelShield>();shield.color=Silver;shield.raycastTarget=false;
            protectionLabel=Text(protectionArea,"—",43,15,34,26,13);
            status=Text(f,"Ready",233,-119,236,24,14,TextAlignmentOptions.Left,Silver,new Vector2(0,1));
            Text(f,"1",55,-103,36,24,16,TextAlignmentOptions.Center,Gold,new Vector2(0,1));
            portraitCamera=new GameObject("New Viking portrait camera").AddComponent<Camera>();portraitCamera.targetTexture=portraitTexture;
            portraitCamera.clearFlags=CameraClearFlags.SolidColor;portraitCamera.backgroundColor=new Color(.075f,.09f,.105f);portraitCamera.fieldOfView=26;
            // The camera renders only layer 29, with a clipping range of 0.025 to 1.7 units, so
            // only things on that layer near the head appear; LateUpdate places it in front of the
            // head.
            portraitCamera.nearClipPlane=.025f;portraitCamera.farClipPlane=1.7f;portraitCamera.cullingMask=1<<29;portraitCamera.allowHDR=false;
        }
        /// <summary>
        /// Builds one labelled meter and returns its area, fill and label through out parameters.
        /// The fill is 201 units wide when full and pivots left so it shrinks toward the icon.
        /// </summary>
        void SurvivalBar(RectTransform parent,string label,Texture2D art,float y,Color color,out RectTransform area,out Image fill,out TMP_Text text){
            area=Rect(parent,label+" indicator",233,y,236,27,new Vector2(0,1));blocks.Add(area);
            Fill(area,"Metal rim",118,13.5f,236,27,new Color(.31f,.34f,.36f));Fill(area,"Inset",118,13.5f,232,23,Iron);
            fill=Fill(area,label+" fill",29,13.5f,201,17,color);fill.rectTransform.pivot=new Vector2(0,.5f);
            // The "Hunger" label is the only case that switches the glyph to its food form and
            // gold colour.
            var symbol=Rect(area,label+" symbol",15,13.5f,20,20).gameObject.AddComponent<TravelSurvivalGlyph>();symbol.food=label=="Hunger";symbol.color=label=="Hunger"?Gold:new Color(.56f,.81f,.96f);symbol.raycastTarget=false;
            Fill(area,"Inner highlight",130,23,205,1,new Color(.72f,.76f,.78f,.55f));Fill(area,"Lower bevel",130,3,205,1,new Color(0,0,0,.85f));
            text=Text(area,label+" —",134,13.5f,193,25,13,TextAlignmentOptions.Left);
        }
        void BuildTooltip(){
            // Placed under the player frame and hidden until UpdateSurvival finds the mouse over a
            // survival indicator.
            tooltip=Rect(root,"Survival tooltip",132,-183,358,154,new Vector2(0,1));tooltip.pivot=new Vector2(0,1);
            Fill(tooltip,"Tooltip metal",179,77,358,154,Silver);Fill(tooltip,"Tooltip inset",179,77,354,150,Iron);
            tooltipText=Text(tooltip,"",179,77,328,126,14,TextAlignmentOptions.TopLeft);tooltipText.textWrappingMode=TextWrappingModes.Normal;tooltip.gameObject.SetActive(false);
        }
        void UpdateSurvival(){
            bool Hovering(RectTransform r)=>RectTransformUtility.RectangleContainsScreenPoint(r,Input.mousePosition);
            // With no survival data, both bars are empty and every label shows a dash.
            bool has=survival&&survival.HasData;
            // Values are clamped to 0–1 before scaling; a cold exposure of 0.437 gives a width of
            // about 87.8 and the label "Cold · 44%".
            coldFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(has?Mathf.Clamp01(survival.ColdExposure):0));
            foodFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,201*(has?Mathf.Clamp01(survival.FoodRemaining):0));
            coldLabel.text=has?"Cold · "+(survival.ColdExposure*100).ToString("0")+"%":"Cold —";
            foodLabel.text=has?"Hunger · "+survival.HungerStage:"Hunger —";
            protectionLabel.text=has?survival.ProtectionPoints.ToString("0"):"—";
            coldLabel.color=has&&survival.ColdDanger?new Color(1,.56f,.32f):TextColor;
            foodLabel.color=has&&survival.HungerDanger?new Color(1,.56f,.32f):TextColor;
            bool coldHover=Hovering(coldArea),foodHover=Hovering(foodArea),protectionHover=Hovering(protectionArea);
            // The tooltip only shows while hovering an indicator and when neither the atlas nor
            // the menu window is open.
            bool show=(coldHover||foodHover||protectionHover)&&!worldMap.gameObject.activeSelf&&!window.gameObject.activeSelf;
            tooltip.gameObject.SetActive(show);
            // Choice order: the no-data text first, then protection, then cold, with hunger as the
            // fallback.
            if(show)tooltipText.text=!has?"Survival indicators\nNo live survival data in this comparison.\nCold tracks exposure. A full food bar means well-fed. The shield shows protection points from gear and buffs.":
                protectionHover?"Cold protection\n"+survival.ProtectionPoints.ToString("0")+" points from equipment and buffs.\n"+survival.Factors:
                coldHover?"Cold exposure · "+survival.ColdStage+"\n"+survival.TemperatureTrend+"\n"+survival.Factors:
                "Hunger · "+survival.HungerStage+"\nFood remaining: "+(survival.FoodRemaining*100).ToString("0")+"%\n"+survival.Factors;
        }

        void Map(){
            // Anchored top-right and registered in blocks so clicks on the minimap count as UI.
            var m=Rect(root,"Runic minimap",-152,-194,280,288,new Vector2(1,1));blocks.Add(m);
            mapTexture=new RenderTexture(512,512,16){name="Live Saltrock minimap",antiAliasing=2};owned.Add(mapTexture);
            // The ring art is drawn after the round map image so it frames it.
            Round(m,"Map",mapTexture,140,146,207);Art(m,ringArt,140,146,270,270);
            mapArrow=Pointer(m,140,146,22);
            timeIcon=Art(m,Wiki("day"),251,40,26,26);weatherIcon=Art(m,Wiki("fog"),29,40,26,26);
            clock=Text(m,"",229,13,110,22,12);weather=Text(m,"",58,13,102,22,13,TextAlignmentOptions.Left);
            Text(m,"Whalebone Shore",140,316,280,30,18,TextAlignmentOptions.Center,Gold).name="Location title";
            // Each press changes the orthographic size by 20, kept within 25–180; a larger size
            // shows more ground. Escape while the atlas is open resets it to 70.
            Button(m,"−",244,90,23,23,()=>{mapCamera.orthographicSize=Mathf.Min(180,mapCamera.orthographicSize+20);});
            Button(m,"+",244,118,23,23,()=>{mapCamera.orthographicSize=Mathf.Max(25,mapCamera.orthographicSize-20);});
            // An orthographic camera that renders only layer 29 into mapTexture; LateUpdate keeps
            // it 120 units above the hero looking down, within the 210-unit far clip.
            mapCamera=new GameObject("Norse HUD map camera").AddComponent<Camera>();mapCamera.orthographic=true;mapCamera.orthographicSize=70;mapCamera.targetTexture=mapTexture;mapCamera.nearClipPlane=.1f;mapCamera.farClipPlane=210;mapCamera.cullingMask=1<<29;mapCamera.clearFlags=CameraClearFlags.SolidColor;mapCamera.backgroundColor=new Color(.1f,.15f,.17f);mapCamera.allowHDR=false;
        }
        void Panels(){
            // Contextual quest/chat panels are local UI only: no quest, social or chat protocol
            // is implied or connected by this preview.
            var q=Rect(root,"Quest tracker",-158,-401,282,104,new Vector2(1,1));blocks.Add(q);
            Fill(q,"Quest shade",141,52,282,104,new Color(.025f,.03f,.035f,.63f));
            Text(q,"QUEST LOG",141,84,258,27,15,TextAlignmentOptions.Left,Gold);
            Text(q,"No tracked quests",141,48,258,32,14,TextAlignmentOptions.Left,Silver);
            var chatPanel=Rect(root,"Local chat",18,20,310,165);chatPanel.pivot=Vector2.zero;blocks.Add(chatPanel);
            Fill(chatPanel,"Chat shade",155,82,310,165,new Color(.018f,.025f,.03f,.64f));
            Text(chatPanel,"Local",48,147,75,25,14,TextAlignmentOptions.Center,Gold);
            chat=Text(chatPanel,log,155,84,282,94,14,TextAlignmentOptions.TopLeft);chat.textWrappingMode=TextWrappingModes.Normal;
            var inputFrame=Fill(chatPanel,"Chat input",155,20,286,30,new Color(.025f,.035f,.045f,.9f));inputFrame.raycastTarget=true;
            // The chat field uses its own text component as the viewport.
            input=inputFrame.gameObject.AddComponent<TMP_InputField>();var text=Text(inputFrame.transform,"",0,0,268,28,14,TextAlignmentOptions.Left,null,Vector2.one*.5f);
            input.textViewport=text.rectTransform;input.textComponent=text;
            var hint=Text(inputFrame.transform,"Enter: local message",0,0,266,28,14,TextAlignmentOptions.Left,Silver,Vector2.one*.5f);
            // Submitting the field calls SendChat with the typed string.
            input.placeholder=hint;input.onSubmit.AddListener(SendChat);
        }
        void SendChat(string value){
            // Angle brackets are swapped for look-alike characters so typed text cannot open
            // rich-text tags in the chat display.
            if(!string.IsNullOrWhiteSpace(value)){log+="\nYou: "+value.Replace("<","‹").Replace(">","›");
                // Only the last four lines are kept; with five lines Skip(1) drops the oldest.
                var lines=log.Split('\n');log=string.Join("\n",lines.Skip(Math.Max(0,lines.Length-4)));chat.text=log;}
            // The field is cleared and unfocused even for blank input. Recording the frame stops
            // the Return press that submitted from reopening the field in Update.
            input.text="";input.DeactivateInputField();EventSystem.current.SetSelectedGameObject(null);chatSentFrame=Time.frameCount;
        }
        void Menus(){
            // The dock's click handlers use window, the atlas and the auxiliary windows only when
            // clicked, so building the dock first is fine.
            BuildDock();
            window=Rect(root,"Menu window",0,40,490,410,Vector2.one*.5f);blocks.Add(window);
            Fill(window,"Background",245,205,490,410,new Color(.025f,.035f,.043f,.98f));
            Fill(window,"Top silver",245,409,490,2,Silver);
            windowTitle=Text(window,"Character",245,370,410,38,25,TextAlignmentOptions.Center,Gold);
            windowText=Text(window,"",245,250,410,170,16,TextAlignmentOptions.TopLeft);windowText.textWrappingMode=TextWrappingModes.Normal;
            Button(window,"Close",423,372,80,31,()=>window.gameObject.SetActive(false));
            // Each equipment button flips its flag, asks controls to reapply equipment, then
            // reopens section 1 so the listing shows the new state.
            Button(window,"Body armor",100,136,140,35,()=>{controls.armor=!controls.armor;controls.Equipment();Open(1);});
            Button(window,"Belt",247,136,120,35,()=>{controls.belt=!controls.belt;controls.Equipment();Open(1);});
            Button(window,"Twinwolf sword",389,136,150,35,()=>{controls.weapon=!controls.weapon;controls.Equipment();Open(1);});
            // Split toggles on the current state of controls.world.split and does not refresh the
            // window text.
            Button(window,"Split / full screen",130,90,200,33,()=>controls.SetSplit(!controls.world.split));
            Button(window,"Compare movements · F6",355,90,230,33,()=>{controls.SelectThird(!controls.third);Open(1);});
            Button(window,"Death / revive",130,47,200,30,()=>{if(controls.dead)controls.Revive();else controls.Die();});
            Button(window,"Walk / run",355,47,230,30,()=>{controls.walking=!controls.walking;Open(3);});
            window.gameObject.SetActive(false);
            BuildAtlas();
            BuildAuxiliaryWindows();
            BuildTravel();
        }
        void BuildTravel(){
            // Anchored to the bottom-left, beside the chat panel.
            travelPanel=Rect(root,"Travel controls",173,249,310,112,new Vector2(0,0));blocks.Add(travelPanel);
            Fill(travelPanel,"Travel backing",155,56,310,112,Iron);MetalFrame(travelPanel,316,118);
            Button(travelPanel,"Wolf · Z",60,79,99,30,()=>controls.vehicles.BeginMount());
            Button(travelPanel,"Skiff · R",173,79,108,30,()=>controls.vehicles.SummonBoat());
            Button(travelPanel,"Cargo",269,79,69,30,ToggleCargo);
            leaveBoat=Button(travelPanel,"Leave Boat",77,40,140,29,()=>controls.vehicles.LeaveBoat());
            crewPreview=Button(travelPanel,"Test second rower",230,40,146,29,()=>controls.vehicles.ToggleTestCompanion());
            travelReadout=Text(travelPanel,"Right-click a nearby skiff to board",155,11,295,19,11,TextAlignmentOptions.Center,Silver);
            // The interaction bar sits above the action bar and is shown by UpdateTravel only
            // while the vehicles report Casting.
            travelCast=Rect(root,"Travel interaction bar",0,301,365,47,new Vector2(.5f,0));MetalFrame(travelCast,373,55);
            Fill(travelCast,"Cast backing",182,23,365,47,Iron);
            // A left pivot lets UpdateTravel grow the gold fill rightward from zero to 357 units.
            travelCastFill=Fill(travelCast,"Boarding progress",2,4,357,8,Gold);travelCastFill.rectTransform.pivot=new Vector2(0,.5f);
            travelCastLabel=Text(travelCast,"",182,29,345,31,17,TextAlignmentOptions.Center,Gold);travelCast.gameObject.SetActive(false);
            cargoWindow=AuxiliaryWindow("Skiff cargo",0,45,470,330,Vector2.one*.5f);
            Text(cargoWindow,"SKIFF CARGO",200,292,340,38,22,TextAlignmentOptions.Center,Gold);Button(cargoWindow,"Close",408,292,78,29,()=>cargoWindow.gameObject.SetActive(false));
            cargoText=Text(cargoWindow,"",235,160,416,212,16,TextAlignmentOptions.TopLeft);cargoText.textWrappingMode=TextWrappingModes.Normal;cargoWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Needs an existing boat and either reach of it or active rowing; otherwise it only
        /// notifies. The hold text is rebuilt every time, even when the toggle hides the window.
        /// </summary>
        void ToggleCargo(){var b=controls.vehicles.boat;if(!b||!controls.vehicles.WithinReach()&&controls.vehicles.mode!=TravelVehicles.Mode.Rowing){Notify("Move near your boat to inspect cargo.");return;}cargoWindow.gameObject.SetActive(!cargoWindow.gameObject.activeSelf);cargoText.text=(b.Contents.Count==0?"Your skiff's hold is empty.":string.Join("\n",b.Contents.Select(c=>c.item+" × "+c.count)))+"\n\nLocal cargo save is active.\nInventory transfers and shop services are not connected in this offline preview.";}
        void UpdateTravel(){
            // Returns early until a vehicles component and the travel panel exist.
            var v=controls.vehicles;if(!v||!travelPanel)return;bool rowing=v.mode==TravelVehicles.Mode.Rowing;
            // Leave Boat and the rower test are clickable only while rowing.
            leaveBoat.interactable=crewPreview.interactable=rowing;travelCast.gameObject.SetActive(v.Casting);
            travelCastFill.rectTransform.sizeDelta=new Vector2(357*v.castProgress,8);
            // Seconds left = (1 - progress) × duration; boarding uses boardingSeconds and anything
            // else uses mountCastSeconds. Progress 0.4 with 2.5 s boarding reads "1.5 s".
            travelCastLabel.text=v.CastLabel+" · "+((1-v.castProgress)*(v.mode==TravelVehicles.Mode.Boarding?v.boardingSeconds:v.mountCastSeconds)).ToString("F1")+" s";
            travelReadout.text=rowing?(v.CompanionTest?"Two rowers · local crew preview · 3.5× swim":"Solo rower · 2.5× swimming speed"):
                v.mode==TravelVehicles.Mode.Mounted?(v.DazedFor>0?"Dazed · "+v.DazedFor.ToString("F1")+" s":"Mounted · Z to dismount"):"Right-click a nearby skiff to board";
        }

        /// <summary>
        /// InverseLerp clamps, so positions outside the world bounds pin to the regional
        /// rectangle's edge. With the default bounds, world (0, y, 125) gives n = (0.5, 0.75),
        /// which maps to (0.275, 0.24625).
        /// </summary>
        public Vector2 RegionalPosition(Vector3 world){
            var n=new Vector2(Mathf.InverseLerp(worldSouthWest.x,worldNorthEast.x,world.x),Mathf.InverseLerp(worldSouthWest.y,worldNorthEast.y,world.z));
            return new Vector2(Mathf.Lerp(regionalSouthWest.x,regionalNorthEast.x,n.x),Mathf.Lerp(regionalSouthWest.y,regionalNorthEast.y,n.y));
        }
        void BuildAtlas(){
            // A centred full atlas panel, registered in blocks and toggled by Open(2).
            worldMap=Rect(root,"World atlas",0,0,1040,790,Vector2.one*.5f);blocks.Add(worldMap);
            Fill(worldMap,"Atlas backing",520,395,1040,790,new Color(.026f,.03f,.035f,.98f));
            Text(worldMap,"WORLD ATLAS",520,754,760,35,25,TextAlignmentOptions.Center,Gold);Button(worldMap,"Close · M",955,754,125,31,()=>worldMap.gameObject.SetActive(false));
            Text(worldMap,"RUNEWARD  ›  SALTROCK TUNDRA",370,708,650,31,17,TextAlignmentOptions.Left,Gold);
            regionImage=Art(worldMap,regionArt,344,376,650,650).rectTransform;
            // The marker is a child of the region image with a lower-left anchor, so LateUpdate
            // can set its anchoredPosition to the normalised position times the image size.
            regionMarker=Pointer(regionImage,0,0,22);
            Text(worldMap,"Saltrock Tundra",850,651,270,35,24,TextAlignmentOptions.Center,Gold);
            Text(worldMap,"Whalebone Shore\n\nThe current playable coast\nis shown on the regional\nillustration.\n\nRegion placement: provisional\nLocal movement: live",850,504,270,244,17,TextAlignmentOptions.TopLeft).textWrappingMode=TextWrappingModes.Normal;
            regionPosition=Text(worldMap,"",850,338,270,80,16,TextAlignmentOptions.TopLeft);regionPosition.textWrappingMode=TextWrappingModes.Normal;
            // The marker scale is set to 1.5 and is never reset in this class.
            Button(worldMap,"Highlight player",850,263,270,36,()=>{regionMarker.localScale=Vector3.one*1.5f;Notify("Your gold arrow marks the current position");});
            Text(worldMap,"M or Escape to close",850,213,270,28,15,TextAlignmentOptions.Center,Silver);
            Text(worldMap,"Wiki regional artwork • northern orientation preserved",520,25,940,24,14,TextAlignmentOptions.Center,Silver);
            // The two textures are laid side by side: 899.4595 + 140.54053 = 1040, the atlas
            // width. Sibling indices 1 and 2 put them right after the backing, under every later
            // element.
            AtlasFrame(atlasLeft,0,899.4595f,1);AtlasFrame(atlasRight,899.4595f,140.54053f,2);
            worldMap.gameObject.SetActive(false);
        }
        void AtlasFrame(Texture2D texture,float x,float width,int sibling){
            // A missing texture skips its frame entirely.
            if(!texture)return;
            var r=Rect(worldMap,"Classic atlas frame",x+width/2,395,width,790);
            var image=r.gameObject.AddComponent<RawImage>();image.texture=texture;
            // Both textures use the same vertical crop; the right-hand one also uses only part of
            // its width.
            image.uvRect=new Rect(0,.15234375f,texture==atlasRight?.625f:1,.84765625f);
            image.color=new Color(.42f,.47f,.51f,1);
            image.raycastTarget=false;r.SetSiblingIndex(sibling);
        }
        /// <summary>
        /// Auxiliary windows always close first. Section 2 toggles the atlas and hides the menu
        /// window. Any other section shows the menu window, with 1 for equipment and anything else
        /// for the controls list.
        /// </summary>
        public void Open(int section){
            CloseAuxiliary();
            if(section==2){worldMap.gameObject.SetActive(!worldMap.gameObject.activeSelf);window.gameObject.SetActive(false);return;}
            window.gameObject.SetActive(true);windowTitle.text=section==1?"VIKING • EQUIPMENT":"CONTROLS";
            windowText.text=section==1?"Body armor: "+(controls.armor?"equipped":"removed")+"\nBelt: "+(controls.belt?"equipped":"removed")+"\nWeapon: "+(controls.weapon?"Twinwolf Runeblade":"unequipped")+"\nHelmet and cloak: empty\nMovement: "+(controls.third?"purchased Nordic":"fitted Classic"):
                "W / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe   •   Space  Jump / rise\nX  Dive   •   Right drag  Aim / steer\nBoth mouse buttons  Forward\nWheel  Zoom   •   Numpad /  Walk / run";
        }
        public void Cast(int n){
            // Slots 8 and 9 only notify that they are empty; a dead player cannot cast at all.
            if(n>=8){Notify("Empty action slot");return;}if(controls.dead){Notify("Revive before using abilities");return;}var p=controls.world.player;
            // The index selects the player's try-method in the same order as names, and the
            // returned bool decides the notice.
            bool ok=n==0?p.TryCast():n==1?p.TryNova():n==2?p.TryThunder():n==3?p.TryIce():n==4?p.TryInvisible():n==5?p.TryLight():n==6?p.TryPortal():p.TryHeal();
            Notify(ok?names[n]:"Ability unavailable — check target, resource or cooldown");
        }
        /// <summary>
        /// The notice lasts three seconds; Update clears it once Time.time passes noticeUntil.
        /// </summary>
        public void Notify(string value){notice.text=value;noticeUntil=Time.time+3;}
        void Update(){
            // Nothing runs until Initialize has given controls and it is Ready; Show re-enables
            // the canvas every frame.
            if(!controls||!controls.Ready||!canvas)return;Show();UpdateSurvival();UpdateBreath();UpdateDock();UpdateTravel();
            if(!Typing){
                // Skips the frame SendChat ran, so the Return that sent a message does not refocus
                // the field.
                if(Input.GetKeyDown(KeyCode.Return)&&Time.frameCount!=chatSentFrame)input.ActivateInputField();
                // C character, B backpack, P/L/O journals and M atlas.
                if(Input.GetKeyDown(KeyCode.C))Open(1);
                if(Input.GetKeyDown(KeyCode.B))ToggleBackpack();
                if(Input.GetKeyDown(KeyCode.P))OpenJournal(0);
                if(Input.GetKeyDown(KeyCode.L))OpenJournal(1);
                if(Input.GetKeyDown(KeyCode.O))OpenJournal(2);
                if(Input.GetKeyDown(KeyCode.M))Open(2);
                // Escape closes the first open layer: backpack or journal, then the atlas (also
                // resetting zoom to 70), then the menu window; with nothing open it shows the
                // controls.
                if(Input.GetKeyDown(KeyCode.Escape)){
                    if(AuxiliaryOpen)CloseAuxiliary();else if(worldMap.gameObject.activeSelf){worldMap.gameObject.SetActive(false);mapCamera.orthographicSize=70;}
                    else if(window.gameObject.activeSelf)window.gameObject.SetActive(false);else Open(3);
                }
                // KeyCode Alpha1 to Alpha8 are consecutive, so Alpha1 + i reaches the key for slot
                // i.
                for(int i=0;i<8;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))Cast(i);
            }
            // Health fills relative to MaxHealth and reads 0 when dead; mana is shown against a
            // fixed maximum of 100.
            var p=controls.world.player;healthMat.SetFloat("_Fill",controls.dead?0:p.Health/p.MaxHealth);manaMat.SetFloat("_Fill",p.Mana/100);
            hp.text=(controls.dead?0:Mathf.CeilToInt(p.Health))+" / "+Mathf.CeilToInt(p.MaxHealth);mp.text=Mathf.CeilToInt(p.Mana)+" / 100";
            // The controls state string is shown as written except that "Idle" becomes "Ready";
            // preview survival data adds a suffix.
            status.text=(controls.dead?"Fallen":controls.swimming?"Swimming":controls.state=="Idle"?"Ready":controls.state)+(survival.MockData?" · Survival preview":"");
            if(Time.time>noticeUntil)notice.text="";
            float[] cd={p.Cooldown,p.NovaCooldown,p.ThunderCooldown,p.IceCooldown,p.InvisCooldown,p.LightCooldown,p.PortalCooldown,p.HealCooldown};
            // Cooldowns above 0.05 s show rounded-up seconds over a dark shade, so 2.3 reads "3";
            // smaller values clear both.
            for(int i=0;i<8;i++){cooldowns[i].text=cd[i]>.05f?Mathf.CeilToInt(cd[i]).ToString():"";shades[i].color=new Color(0,0,0,cd[i]>.05f?.65f:0);}
            var comparison=FindAnyObjectByType<WestfallEnvironmentComparison>();
            // Every frame the scene is searched for the comparison object; if it carries a Cozy
            // instance, its modules (even inactive ones) replace those found at start.
            if(comparison&&comparison.cozy){cozyTime=comparison.cozy.GetComponentInChildren<CozyTimeModule>(true);cozyWeather=comparison.cozy.GetComponentInChildren<CozyWeatherModule>(true);}    
            if(cozyTime){
                var m=cozyTime.currentTime;clock.text=m.ToString()+(cozyTime.perennialProfile.pauseTime?" · fixed":"" );
                // Hours before 6 or from 18 on count as night.
                var arch=Wiki(m.hours<6||m.hours>=18?"night":"day");
                // The icon is rebuilt only when the texture changes, since each SetIcon creates a
                // sprite that stays in owned until destroy.
                if(arch&&timeIcon.sprite?.texture!=arch)SetIcon(timeIcon,arch);
            }else clock.text="—";
            var cozyWeatherProfile=cozyWeather?cozyWeather.ecosystem.currentWeather:null;
            // Select the matching Cozy asset only from the current live weather profile.
            string weatherName=cozyWeatherProfile?cozyWeatherProfile.name.ToLowerInvariant():"";
            // Substrings are checked in a fixed order, so "Heavy Snowstorm" matches "snow" before
            // "storm" and maps to snowfall; a name with no match becomes clear-sky.
            string key=weatherName.Contains("blizzard")?"blizzard":weatherName.Contains("snow")?"snowfall":
                weatherName.Contains("rain")?"rainy":(weatherName.Contains("gale")||weatherName.Contains("storm"))?"gale":
                (weatherName.Contains("cloud")||weatherName.Contains("fog"))?"fog":"clear-sky";
            // A dash shows when there is no weather profile.
            weather.text=!cozyWeatherProfile?"—":key=="fog"?"Cloudy":key=="clear-sky"?"Clear":key=="snowfall"?"Snow":key=="rainy"?"Rain":key=="gale"?"Gale":"Blizzard";
            var arch2=Wiki(key);if(cozyWeatherProfile&&arch2&&weatherIcon.sprite?.texture!=arch2)SetIcon(weatherIcon,arch2);
        }
        /// <summary>
        /// Creates a full-texture sprite and adds it to owned so OnDestroy releases it.
        /// </summary>
        void SetIcon(Image i,Texture2D tex){var s=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),Vector2.one*.5f);owned.Add(s);i.sprite=s;}
        void LateUpdate(){
            // The map camera looks straight down from 120 units above the hero with fixed north;
            // the arrow turns by the negative yaw because UI rotation runs counter-clockwise.
            if(!controls||!controls.Ready||!mapCamera)return;var h=controls.Hero;mapCamera.transform.SetPositionAndRotation(h.position+Vector3.up*120,Quaternion.Euler(90,0,0));mapArrow.localRotation=Quaternion.Euler(0,0,-h.eulerAngles.y);
            // The readout shows x and the inverted y as percentages, so n = (0.275, 0.24625) reads
            // "27.5 / 75.4".
            if(regionMarker){var n=RegionalPosition(h.position);regionMarker.anchoredPosition=Vector2.Scale(n,regionImage.sizeDelta);regionMarker.localRotation=Quaternion.Euler(0,0,-h.eulerAngles.y);regionPosition.text="Your position\n"+(n.x*100).ToString("F1")+" / "+((1-n.y)*100).ToString("F1");}
            // The visible rider wins when vehicles has one; otherwise subject 2 is used in third
            // mode and subject 1 otherwise.
            var s1=controls.vehicles&&controls.vehicles.VisibleRider?controls.vehicles.VisibleRider:controls.subjects[controls.third?2:1];
            // Looks up a head bone by name every frame; if none is found, a point 1.65 above the
            // hero stands in.
            var head=s1.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="bone_Head"||t.name=="head");
            var headPosition=head?head.position+Vector3.up*.06f:h.position+Vector3.up*1.65f;
            // The camera sits 0.92 units in front of the subject's facing and looks back at the
            // head, so the portrait shows the face.
            portraitCamera.transform.position=headPosition+s1.transform.forward*.92f+Vector3.up*.025f;
            portraitCamera.transform.LookAt(headPosition);
        }
        /// <summary>
        /// Clears the static instance only if it still points here, then destroys the canvas, both
        /// cameras and every asset collected in owned.
        /// </summary>
        void OnDestroy(){if(current==this)current=null;if(canvas)Destroy(canvas.gameObject);if(mapCamera)Destroy(mapCamera.gameObject);if(portraitCamera)Destroy(portraitCamera.gameObject);foreach(var o in owned)if(o)Destroy(o);}
    }
}
