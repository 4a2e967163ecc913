/*
 * Builds and refreshes the in-game window that holds the bag, the hero sheet and the settings,
 * along with the floating enemy health labels and their map dots. BuildWindow runs once to create
 * the frame, the settings buttons and both panels, and leaves everything hidden. ToggleWindow then
 * picks which of the three views is visible and resizes the frame to fit it. UpdateBag and
 * UpdateHero only rewrite text, colours and fill widths on objects that already exist, reading
 * from NetworkWorld, player and ItemCatalog, so they need BuildWindow to have run first. Every
 * element is made through Box, Frame, Label and TextButton, which place it by one shared
 * anchor-and-pivot point.
 */
using UnityEngine;
using UnityEngine.UI;

using MeldeMex.Net;
namespace MeldeMex {
    public sealed partial class ArenaHud : MonoBehaviour {
        /// <summary>
        /// Lays the slots out eight to a row, 72 px apart, from the top-left corner. For example,
        /// slot 10 is row 1, column 2, so it sits at (204, -158). The loop copies i into index so
        /// that each hover and click closure keeps its own slot number. Leaving a slot clears
        /// bagHover only if that slot is still the hovered one, so a late exit event cannot wipe a
        /// newer hover. The icon starts hidden until UpdateBag finds an item for that slot.
        /// </summary>
        void BuildBagPanel(RectTransform w){bagPanel=Box(w,"Bag panel",Color.clear,new Vector2(.5f,.5f),Vector2.zero,new Vector2(696,536));for(int i=0;i<BagSlots;i++){int index=i;int r=i/8,col=i%8;var s=Box(bagPanel,"Bag slot",DarkGold,new Vector2(0,1),new Vector2(60+col*72,-86-r*72),new Vector2(66,66));bagBacks[i]=s.GetComponent<Image>();bagBacks[i].raycastTarget=true;s.gameObject.AddComponent<HoverRelay>().changed=over=>{if(over)bagHover=index;else if(bagHover==index)bagHover=-1;};MakeButton(bagBacks[i],()=>ClickBagItem(index));var frame=Box(s,"Back",new Color(.05f,.05f,.07f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(60,60));bagIcons[i]=Box(frame,"Item",Color.white,new Vector2(.5f,.5f),Vector2.zero,new Vector2(46,46),Gem()).GetComponent<Image>();bagIcons[i].gameObject.SetActive(false);bagCounts[i]=Label(frame,"",17,Color.white,new Vector2(1,0),new Vector2(-4,3),new Vector2(44,22),TMPro.TextAlignmentOptions.Right,true);bagCounts[i].outlineWidth=.25f;bagCounts[i].outlineColor=Color.black;}
            // The detail text wraps inside a 576 × 52 box below the grid, so long item
            // descriptions stay on two short lines.
            bagDetail=Label(bagPanel,"",19,Color.white,new Vector2(.5f,1),new Vector2(0,-456),new Vector2(576,52),TMPro.TextAlignmentOptions.TopLeft,false);bagDetail.textWrappingMode=TMPro.TextWrappingModes.Normal;
            bagFooter=Label(bagPanel,"",17,Muted,new Vector2(.5f,0),new Vector2(0,14),new Vector2(576,24),TMPro.TextAlignmentOptions.Right,false);
        }
        /// <summary>
        /// The level badge is an outlined frame with a small caption above a large number, and
        /// UpdateHero rewrites that number.
        /// </summary>
        void BuildHeroPanel(RectTransform w){heroPanel=Box(w,"Hero panel",Color.clear,new Vector2(.5f,.5f),Vector2.zero,new Vector2(696,636));var level=Frame(heroPanel,"Hero level",new Vector2(0,1),new Vector2(40,-84),new Vector2(104,104),new Color(.04f,.035f,.03f,.95f));Label(level,"NÍVEL",15,Muted,new Vector2(.5f,1),new Vector2(0,-10),new Vector2(100,20),TMPro.TextAlignmentOptions.Center,false);heroLevel=Label(level,"1",54,BrightGold,new Vector2(.5f,.5f),new Vector2(0,-8),new Vector2(100,70),TMPro.TextAlignmentOptions.Center,true);
            // The XP fill starts at zero width, and UpdateHero stretches it up to the 488 px
            // track.
            heroName=Label(heroPanel,"",32,BrightGold,new Vector2(0,1),new Vector2(168,-84),new Vector2(488,42),TMPro.TextAlignmentOptions.Left,true);heroXpText=Label(heroPanel,"",16,Muted,new Vector2(0,1),new Vector2(168,-130),new Vector2(488,22),TMPro.TextAlignmentOptions.Left,false);var xpBack=Box(heroPanel,"XP track",new Color(.08f,.06f,.02f),new Vector2(0,1),new Vector2(168,-158),new Vector2(488,14));heroXpFill=Box(xpBack,"Fill",new Color(.95f,.7f,.2f),new Vector2(0,1),Vector2.zero,new Vector2(0,14));
            // The life fill starts at the full 616 px, and UpdateHero shrinks it in proportion to
            // current health.
            var hpBack=Box(heroPanel,"Life track",new Color(.1f,.02f,.02f),new Vector2(0,1),new Vector2(40,-214),new Vector2(616,22));heroHpFill=Box(hpBack,"Fill",Red,new Vector2(0,1),Vector2.zero,new Vector2(616,22));heroHpText=Label(hpBack,"",16,Color.white,new Vector2(.5f,.5f),Vector2.zero,new Vector2(600,22),TMPro.TextAlignmentOptions.Center,true);
            var mpBack=Box(heroPanel,"Mana track",new Color(.02f,.04f,.12f),new Vector2(0,1),new Vector2(40,-246),new Vector2(616,22));heroMpFill=Box(mpBack,"Fill",Blue,new Vector2(0,1),Vector2.zero,new Vector2(616,22));heroMpText=Label(mpBack,"",16,Color.white,new Vector2(.5f,.5f),Vector2.zero,new Vector2(600,22),TMPro.TextAlignmentOptions.Center,true);
            // Each of the three equipment slots is 210 px apart horizontally, with its name label
            // 72 px to the right. A click unequips whatever is in ItemCatalog.Slots at the slot's
            // captured index.
            for(int i=0;i<3;i++){int slotIndex=i;float x=BagSlots+i*210;var slot=Box(heroPanel,"Equip slot",DarkGold,new Vector2(0,1),new Vector2(x,-284),new Vector2(64,64));equipBacks[i]=slot.GetComponent<Image>();MakeButton(equipBacks[i],()=>NetworkWorld.Unequip(ItemCatalog.Slots[slotIndex]));var frame=Box(slot,"Back",new Color(.05f,.05f,.07f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(58,58));equipIcons[i]=Box(frame,"Item",Color.white,new Vector2(.5f,.5f),Vector2.zero,new Vector2(44,44),Gem()).GetComponent<Image>();equipNames[i]=Label(heroPanel,"",16,Color.white,new Vector2(0,1),new Vector2(x+72,-284),new Vector2(134,64),TMPro.TextAlignmentOptions.Left,false);equipNames[i].textWrappingMode=TMPro.TextWrappingModes.Normal;}
            heroStats=Label(heroPanel,"",19,Color.white,new Vector2(0,1),new Vector2(40,-360),new Vector2(616,56),TMPro.TextAlignmentOptions.TopLeft,false);
            // The thin rule is a 1 px high box drawn under the spells heading.
            Label(heroPanel,"MAGIAS",22,BrightGold,new Vector2(0,1),new Vector2(40,-426),new Vector2(300,30),TMPro.TextAlignmentOptions.Left,true);Box(heroPanel,"Rule",new Color(1,.82f,.45f,.35f),new Vector2(0,1),new Vector2(40,-458),new Vector2(616,1));
            // Spells are laid out two per row, in columns 316 px apart and rows 38 px apart. For
            // example, spell 3 lands at column 1, row 1, y = -508. A Kind outside SpellNames falls
            // back to the generic name. The key, cost and recharge are written into the label
            // once, at build time.
            for(int i=0;i<slots.Count;i++){var slot=slots[i];float x=BagSlots+((i%2)*316),y=-470-(i/2)*38;var icon=Box(heroPanel,"Spell icon",Gold,new Vector2(0,1),new Vector2(x,y),new Vector2(34,34));Box(icon,"Icon",Color.white,new Vector2(.5f,.5f),Vector2.zero,new Vector2(30,30),Icon(slot.Kind,slot.color));string name=slot.Kind>=0&&slot.Kind<SpellNames.Length?SpellNames[slot.Kind]:"Magia";Label(heroPanel,$"<color=#E8C477>{name}</color>  <size=14><color=#B8B0A0>[{slot.key}]  mana {Mathf.RoundToInt(slot.cost)}  ·  recarga {slot.total:0.#}s</color></size>",18,Color.white,new Vector2(0,1),new Vector2(x+42,y-2),new Vector2(264,30),TMPro.TextAlignmentOptions.Left,false);}
        }
        /// <summary>
        /// Nothing happens when the inventory has not loaded, the index is past its end, or the
        /// slot is empty. Items that cannot be equipped trigger a notice rather than a request.
        /// </summary>
        void ClickBagItem(int index){var items=NetworkWorld.InventoryItems;if(items==null||index>=items.Length||items[index]==null)return;if(ItemCatalog.Equippable(items[index].id))NetworkWorld.Equip(items[index].id);else player.Notify("Este item não pode ser equipado");}
        /// <summary>
        /// The count is shown only for stacks above one, so a single item shows just its icon. The
        /// slot background colour checks hover first, then whether the slot is occupied, then falls
        /// back to empty.
        /// </summary>
        void UpdateBag(){var items=NetworkWorld.InventoryItems;int used=0;for(int i=0;i<BagSlots;i++){bool has=items!=null&&i<items.Length&&items[i]!=null;bagIcons[i].gameObject.SetActive(has);bagCounts[i].text=has&&items[i].count>1?items[i].count.ToString():"";if(has){ItemInfo(items[i].id,out string n,out string d,out Color tint);bagIcons[i].color=tint;used++;}bagBacks[i].color=i==bagHover?BrightGold:has?Gold:DarkGold;}
            // The footer checks offline mode before the null inventory, so offline always reads as
            // offline even though the items are also missing.
            bagFooter.text=!NetworkWorld.Active?"Modo offline":items==null?"Carregando mochila...":$"<color=#FFD27A>Ouro  {NetworkWorld.Gold}</color>      Espaços  {used} / {BagSlots}";
            // The equip hint is appended only for equippable items, which matches what
            // ClickBagItem will act on.
            if(bagHover>=0&&items!=null&&bagHover<items.Length&&items[bagHover]!=null){ItemInfo(items[bagHover].id,out string n,out string d,out Color tint);bagDetail.text=$"<color=#E8C477>{n}</color>  ×{items[bagHover].count}\n{d}"+(ItemCatalog.Equippable(items[bagHover].id)?"   <color=#B8B0A0>· clique para equipar</color>":"");}
            else bagDetail.text=used==0?"Sua mochila está vazia. Derrote guardiões para coletar essências.":"Passe o mouse sobre um item.";
        }
        /// <summary>
        /// Progress within a level is Xp modulo 500. For example, Xp 1230 gives 230, and the bar
        /// becomes 488 × 230 / 500 ≈ 224 px wide. Mana is measured against a fixed maximum of 100.
        /// Both fills are clamped so values outside the range cannot overflow their tracks.
        /// </summary>
        void UpdateHero(){int xp=NetworkWorld.Active?NetworkWorld.Xp%500:0;heroName.text=PlayerSession.Name;heroLevel.text=player.Level.ToString();heroXpText.text=NetworkWorld.Active?$"EXPERIÊNCIA  {xp} / 500":"EXPERIÊNCIA  —";SetWidth(heroXpFill,488*xp/500f);heroHpText.text=$"VIDA  {Mathf.CeilToInt(player.Health)} / {Mathf.CeilToInt(player.MaxHealth)}";SetWidth(heroHpFill,616*Mathf.Clamp01(player.Health/player.MaxHealth));heroMpText.text=$"MANA  {Mathf.CeilToInt(player.Mana)} / 100";SetWidth(heroMpFill,616*Mathf.Clamp01(player.Mana/100f));
            // The power, vigor, armor and gold line appears only once Stats is available. The
            // score, enemy and mount line is always written. With no mount, the key hint for
            // taming is shown instead.
            var stats=NetworkWorld.Stats;var equip=NetworkWorld.Equipment;heroStats.text=(stats!=null?$"Poder  <color=#FFD27A>+{stats.power}%</color>     Vigor  <color=#FFD27A>+{stats.vigor}</color>     Armadura  <color=#FFD27A>{stats.armor}</color>     Ouro  <color=#FFD27A>{NetworkWorld.Gold}</color>\n":"")+$"Pontuação  <color=#FFD27A>{ExplorationMob.Score}</color>     Inimigos  <color=#FFD27A>{ExplorationMob.Defeated}</color>     Montaria  {(string.IsNullOrEmpty(NetworkWorld.OwnedMount)?"<color=#77736A>nenhuma <size=14>(F doma)</size></color>":$"<color=#FFD27A>{MountRider.NameOf(NetworkWorld.OwnedMount)}</color> <size=14><color=#B8B0A0>(Z)</color></size>")}";
            // Slot 0 reads the weapon, 1 the armor and 2 the trinket. A null Equipment treats all
            // three as empty: the icon is hidden and the text says empty.
            for(int i=0;i<3;i++){string id=equip==null?"":i==1?equip.armor:i==0?equip.weapon:equip.trinket;bool has=!string.IsNullOrEmpty(id);equipIcons[i].gameObject.SetActive(has);if(has)equipIcons[i].color=ItemCatalog.Tint(id);equipBacks[i].color=has?Gold:DarkGold;equipNames[i].text=$"<size=13><color=#B8B0A0>{ItemCatalog.SlotName(ItemCatalog.Slots[i]).ToUpper()}</color></size>\n{(has?ItemCatalog.ColoredName(id):"<color=#77736A>vazio</color>")}";}
        }
        /// <summary>
        /// Frame returns the inner fill, so the gold outer border is taken from its parent. That
        /// outer border is what gets shown, hidden and resized.
        /// </summary>
        void BuildWindow(RectTransform c){var body=Frame(c,"Window",new Vector2(.5f,.5f),Vector2.zero,new Vector2(600,480),new Color(.025f,.022f,.018f,.97f));windowRoot=(RectTransform)body.parent;solid.Add(windowRoot);
            windowTitle=Label(body,"",30,BrightGold,new Vector2(.5f,1),new Vector2(0,-16),new Vector2(500,44),TMPro.TextAlignmentOptions.Center,true);windowBody=Label(body,"",20,Color.white,new Vector2(.5f,1),new Vector2(0,-74),new Vector2(540,230),TMPro.TextAlignmentOptions.TopLeft,false);windowBody.textWrappingMode=TMPro.TextWrappingModes.Normal;windowBody.lineSpacing=6;
            // Passing 0 always closes the window, because ToggleWindow sets window to 0 whether or
            // not it was already open.
            var close=Box(body,"Close",Gold,new Vector2(1,1),new Vector2(-10,-10),new Vector2(34,34));Box(close,"Fill",new Color(.05f,.05f,.07f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(30,30));Label(close,"X",20,BrightGold,new Vector2(.5f,.5f),Vector2.zero,new Vector2(30,30),TMPro.TextAlignmentOptions.Center,true);MakeButton(close.GetComponent<Image>(),()=>ToggleWindow(0));
            // Muting sets the global AudioListener volume, so it silences every sound source, not
            // just this HUD.
            soundButton=TextButton(body,new Vector2(30,22),"",()=>{muted=!muted;AudioListener.volume=muted?0:1;},out soundLabel,250);
            // The window is closed after the reset so the new round starts without a menu in the
            // way.
            restartButton=TextButton(body,new Vector2(320,22),"Reiniciar (R)",()=>{player.ResetRound(false);ToggleWindow(0);},out var _,250);
            // Each weather button flips one flag and passes the other through unchanged. The
            // notice reads the flag after Set, so it reports the new state.
            weatherButtons=new RectTransform[2];weatherLabels=new TMPro.TMP_Text[2];weatherButtons[0]=TextButton(body,new Vector2(18,146),"",()=>{WeatherDirector.Set(!WeatherDirector.IsNight,WeatherDirector.IsRaining);player.Notify(WeatherDirector.IsNight?"Agora é noite":"Agora é dia");},out weatherLabels[0],276);weatherButtons[1]=TextButton(body,new Vector2(306,146),"",()=>{WeatherDirector.Set(WeatherDirector.IsNight,!WeatherDirector.IsRaining);player.Notify(WeatherDirector.IsRaining?"Chuva ligada":"Chuva desligada");},out weatherLabels[1],276);
            // Quality cycles through 0, 1 and 2, so pressing at 2 wraps back to 0. The style
            // buttons sit 192 px apart, and each closure captures its own ControlMode cast from
            // the loop counter.
            qualityButton=TextButton(body,new Vector2(18,208),"",()=>{PerformanceSettings.Level=(PerformanceSettings.Level+1)%3;player.Notify("Qualidade dos efeitos: "+PerformanceSettings.Name);},out qualityLabel,276);windButton=TextButton(body,new Vector2(306,208),"",()=>{WindBoost.On=!WindBoost.On;player.Notify(WindBoost.On?"Vento ligado":"Vento desligado");},out windLabel,276);styleButtons=new RectTransform[3];styleLabels=new TMPro.TMP_Text[3];for(int m=0;m<3;m++){var mode=(ControlMode)m;styleButtons[m]=TextButton(body,new Vector2(18+m*192,84),ControlStyle.Name(mode),()=>{ControlStyle.Mode=mode;player.Notify("Câmera e controle: "+ControlStyle.Name(mode));},out styleLabels[m],180);}
            // Both panels are built inside the inner body and then hidden along with the root, so
            // the window starts closed.
            windowInner=body;BuildBagPanel(body);BuildHeroPanel(body);bagPanel.gameObject.SetActive(false);heroPanel.gameObject.SetActive(false);windowRoot.gameObject.SetActive(false);
        }
        /// <summary>
        /// The button anchors by its bottom-left corner, so pos is measured from the bottom-left of
        /// the parent. The fill is inset 2 px to leave a gold border. The method returns the outer
        /// rectangle and hands back the label through an out parameter for later text changes.
        /// </summary>
        RectTransform TextButton(RectTransform parent,Vector2 pos,string text,UnityEngine.Events.UnityAction click,out TMPro.TMP_Text label,float width=250){var b=Box(parent,"Button",Gold,new Vector2(0,0),pos,new Vector2(width,46));Box(b,"Fill",new Color(.08f,.07f,.06f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(width-4,42));label=Label(b,text,20,BrightGold,new Vector2(.5f,.5f),Vector2.zero,new Vector2(width-10,40),TMPro.TextAlignmentOptions.Center,true);MakeButton(b.GetComponent<Image>(),click);return b;}
        /// <summary>
        /// Calling with the id that is already open closes the window. Any other id switches to
        /// that view: 1 is the bag, 2 the hero and 3 the settings. The settings buttons are visible
        /// only in view 3. The inner body is kept 4 px smaller than the root to preserve the 2 px
        /// gold border. Under the Norse skin at revision 3 or later, the hero view and its panel
        /// grow taller.
        /// </summary>
        void ToggleWindow(int id){window=window==id?0:id;windowRoot.gameObject.SetActive(window!=0);soundButton.gameObject.SetActive(window==3);restartButton.gameObject.SetActive(window==3);foreach(var button in styleButtons)button.gameObject.SetActive(window==3);foreach(var button in weatherButtons)button.gameObject.SetActive(window==3);qualityButton.gameObject.SetActive(window==3);windButton.gameObject.SetActive(window==3);windowTitle.text=window==1?"MOCHILA":window==2?"HERÓI":window==3?"AJUSTES":"";var size=window==2?new Vector2(700,640):window==1?new Vector2(700,540):new Vector2(600,560);if(useNorseSkin&&norseRevision>=3&&window==2){size.y=690;heroPanel.sizeDelta=new Vector2(696,686);}windowRoot.sizeDelta=size;windowInner.sizeDelta=size-new Vector2(4,4);bagPanel.gameObject.SetActive(window==1);heroPanel.gameObject.SetActive(window==2);windowBody.gameObject.SetActive(window==3);RefreshMenuStates();}
        /// <summary>
        /// The method does nothing before the canvas exists. Old labels and dots are destroyed
        /// first; names, bars and damage texts are children of a label, so they go with it. All
        /// five arrays are rebuilt with the same length and order as mobs, including inactive mobs.
        /// The damage text floats 42 px above each label, and each map dot is a 9 px square turned
        /// 45° into a diamond.
        /// </summary>
        public void RefreshEnemies(){if(!canvas)return;if(labels!=null)foreach(var label in labels)if(label)Destroy(label.gameObject);if(dots!=null)foreach(var dot in dots)if(dot)Destroy(dot.gameObject);mobs=FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None);labels=new RectTransform[mobs.Length];names=new TMPro.TMP_Text[mobs.Length];bars=new RectTransform[mobs.Length];damage=new TMPro.TMP_Text[mobs.Length];dots=new RectTransform[mobs.Length];for(int i=0;i<mobs.Length;i++){var label=Frame((RectTransform)canvas.transform,"Enemy health",new Vector2(.5f,.5f),Vector2.zero,new Vector2(170,46),new Color(.02f,.02f,.03f,.85f));labels[i]=(RectTransform)label.parent;names[i]=Label(label,mobs[i].name,14,Color.white,new Vector2(.5f,1),new Vector2(0,-4),new Vector2(162,20),TMPro.TextAlignmentOptions.Center,true);var track=Box(label,"Track",new Color(.1f,.02f,.02f),new Vector2(.5f,1),new Vector2(0,-28),new Vector2(150,8));bars[i]=Box(track,"Fill",Red,new Vector2(0,1),Vector2.zero,new Vector2(150,8));damage[i]=Label(labels[i],"",26,BrightGold,new Vector2(.5f,.5f),new Vector2(0,42),new Vector2(170,34),TMPro.TextAlignmentOptions.Center,true);damage[i].outlineWidth=.3f;damage[i].outlineColor=Color.black;dots[i]=Box(mapDots,"Enemy",new Color(1,.15f,.1f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(9,9));dots[i].localRotation=Quaternion.Euler(0,0,45);}}
        /// <summary>
        /// Anchor and pivot are set to the same point, so pos is an offset from that point in the
        /// parent. SetParent with false keeps the local layout values rather than the world
        /// position. Raycasts start disabled, so an image receives pointer events only when a
        /// caller turns them on.
        /// </summary>
        RectTransform Box(RectTransform parent,string name,Color color,Vector2 anchor,Vector2 pos,Vector2 size,Sprite sprite=null){var go=new GameObject(name,typeof(RectTransform),typeof(Image));var rect=(RectTransform)go.transform;rect.SetParent(parent,false);rect.anchorMin=rect.anchorMax=rect.pivot=anchor;rect.anchoredPosition=pos;rect.sizeDelta=size;var image=go.GetComponent<Image>();image.color=color;image.sprite=sprite;image.raycastTarget=false;return rect;}
        /// <summary>
        /// The method returns the inner fill, and the caller reaches the gold outer box through its
        /// parent. The named panels get stretched rules inset 8 px per side, plus corner brackets
        /// that are 20 px long for Quest and Chat and 34 px otherwise, and corner jewels. Level
        /// result and Window also get top and bottom centre jewels. Every other name gets a single
        /// highlight line across the top.
        /// </summary>
        RectTransform Frame(RectTransform parent,string name,Vector2 anchor,Vector2 pos,Vector2 size,Color ink){var outer=Box(parent,name,Gold,anchor,pos,size);var inner=Box(outer,"Fill",ink,new Vector2(.5f,.5f),Vector2.zero,size-new Vector2(4,4));if(name=="Level result"||name=="Window"||name=="Quest"||name=="Chat"){float length=name=="Quest"||name=="Chat"?20f:34f;var topRule=Box(inner,"Inner top",new Color(1,.82f,.45f,.45f),new Vector2(.5f,1),new Vector2(0,-7),new Vector2(-16,1));topRule.anchorMin=new Vector2(0,1);topRule.anchorMax=Vector2.one;var bottomRule=Box(inner,"Inner bottom",new Color(1,.82f,.45f,.3f),new Vector2(.5f,0),new Vector2(0,7),new Vector2(-16,1));bottomRule.anchorMin=Vector2.zero;bottomRule.anchorMax=new Vector2(1,0);foreach(var corner in new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one}){float x=corner.x==0?1:-1,y=corner.y==0?1:-1;Box(inner,"Corner horizontal",BrightGold,corner,new Vector2(x*5,y*5),new Vector2(length,2));Box(inner,"Corner vertical",BrightGold,corner,new Vector2(x*5,y*5),new Vector2(2,length));PanelJewel(inner,corner,new Vector2(x*8,y*8),name=="Quest"||name=="Chat"?8:13);}if(name=="Level result"||name=="Window"){PanelJewel(inner,new Vector2(.5f,1),Vector2.zero,16);PanelJewel(inner,new Vector2(.5f,0),Vector2.zero,14);}}else Box(inner,"Highlight",new Color(1,.78f,.35f,.3f),new Vector2(.5f,1),Vector2.zero,new Vector2(size.x-4,1));return inner;}
    }
}
