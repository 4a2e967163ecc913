/*
 * Draws the realm pages of the HUD's core panel: player exchanges, the auction house, recoverable
 * deliveries and contracts. Each page reads the realm's current state and turns button presses
 * into named realm.Command calls. Unsent edits such as offer items, gold, bag page and selected
 * listing item live in fields, so they survive each RenderCore redraw. Map markers on the regional
 * atlas and the minimap are rebuilt by id on every refresh. Realm talents replace the offline
 * catalog and plan on first receipt, and RestoreOfflineTalents puts the offline ones back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeMex.LorbeVia.RegionV7;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MeldeMex.LorbeVia.RegionV7 {
public sealed partial class TravelHud : MonoBehaviour {

/// <summary>
/// Shows invite buttons when there is no exchange, status screens while invited or duelling, and
/// otherwise both offers plus the controls for editing this player's offer.
/// </summary>
void RealmExchangePage() {
    var R = realm.snapshot;
    var e = R.exchange;
    // With no exchange the id compares as "", so local edits are wiped once when the exchange
    // changes or ends, and kept across redraws of the same exchange.
    if(realmExchangeId != (e?.id ?? "")) {
        realmExchangeId = e?.id ?? "";
        realmOfferItems.Clear();
        realmGold = "0";
        realmBagPage = 0;
        if(e != null) {
            // offers is indexed in parallel with players, so this player's own side seeds the
            // local selection and gold field.
            var me = Array.IndexOf(e.players, R.self.id);
            foreach(var i in e.offers[me].items) realmOfferItems[i.key] = i.count;
            realmGold = e.offers[me].gold.ToString();
        }
    }
    if(e == null) {
        BodyText("Select a player on the Players page, then invite them.\n\nTrades and wagers require both players to lock and confirm. An offer change clears both confirmations. Soulbound items cannot be offered.\n\nSparring ends at one health. A Death Duel risks only the declared wager; durability loss and death recovery still apply.",520,338,880,230,17);
        Button(coreBody,"Trade selected",201,150,280,35,() => realm.Command("exchange-request",("target",realm.selected),("kind","trade")));
        Button(coreBody,"Spar selected",518,150,280,35,() => realm.Command("exchange-request",("target",realm.selected),("kind","trial"),("stake",0)));
        Button(coreBody,"Death Duel selected",835,150,280,35,() => realm.Command("exchange-request",("target",realm.selected),("kind","duel"),("stake",0)));
        return;
    }
    Text(coreBody,$"{e.kind.ToUpperInvariant()} · {e.phase} · revision {e.revision}",520,474,910,31,19,TextAlignmentOptions.Center,Gold);
    if(e.phase == "invited") {
        BodyText("Waiting for the other player’s consent.\nAll offers can be reviewed before anything changes hands.",520,337,860,150,19);
        // Only the player stored at index 1 of players gets the accept button; both sides can
        // cancel.
        if(e.players[1] == R.self.id) Button(coreBody,"Accept invitation",520,200,350,38,() => realm.Command("exchange-accept"));
        Button(coreBody,"Decline / cancel",520,110,350,35,() => realm.Command("exchange-cancel"));
        return;
    }
    if(e.phase == "countdown" || e.phase == "fighting") {
        BodyText(e.phase == "countdown" ? "Duel begins in three seconds. Stay nearby." : "Duel active. Stay within 35 metres of the start.\n\nUse the selected opponent as your target. Escaping or disconnecting for ten seconds forfeits the duel.",520,345,850,200,19);
        Button(coreBody,e.phase == "countdown" ? "Cancel duel" : "Surrender",520,130,360,38,() => realm.Command("exchange-cancel"));
        return;
    }
    // Side 0 is drawn at x 275 and side 1 at x 770; locked and accepted are read at the same index
    // as players and offers.
    for(int side = 0; side < 2; side++) {
        var o = e.offers[side];
        var name = R.players.FirstOrDefault(x => x.id == e.players[side])?.name ?? "Player";
        RealmScrollText($"{name} offers {o.gold} gold\n{string.Join("\n", o.items.Select(i => $"{i.count}× {ItemName(i.item)}"))}\n{(e.locked[side] ? "LOCKED" : "Reviewing")}{(e.accepted[side] ? " · Confirmed" : "")}",275 + side*495,363,445,163,16);
    }
    RealmInput("Your gold",realmGold,128,240,150,v => realmGold = v);
    RealmInput("Stack quantity",realmCount,314,240,160,v => realmCount=v);
    var bag = R.self.inventory.Where(i => !i.bound).ToArray();
    // Four stacks per page: a 9-stack bag allows pages 0 to (9-1)/4 = 2, and an empty bag clamps
    // to page 0.
    realmBagPage = Mathf.Clamp(realmBagPage,0,Mathf.Max(0,(bag.Length-1)/4));
    // index walks the page's slice of the bag while local counts rows from 0; page 2 of a 9-stack
    // bag draws only index 8 on row 0.
    for(int local = 0, index = realmBagPage*4; index < Math.Min(bag.Length,(realmBagPage+1)*4); index++,local++) {
        var item = bag[index];
        Button(coreBody,$"{(realmOfferItems.ContainsKey(item.key) ? "[+] " : "")}{ItemName(item.item)} ×{item.count}",713,258-local*35,485,29,() => {
            int count = Amount(realmCount,1);
            // Clicking adds to any amount already picked, so two clicks with quantity 5 select 10
            // of that stack.
            realmOfferItems[item.key] = realmOfferItems.TryGetValue(item.key,out var existing) ? existing + count : count;
            RenderCore();
        });
    }
    RealmBagPager(bag.Length,713,108);
    Text(coreBody,$"{realmOfferItems.Count} stack(s) selected",249,194,385,25,13,TextAlignmentOptions.Center,Silver);
    // Items go out as key/count pairs and gold is parsed from the text field; nothing reaches the
    // server until this is pressed.
    Button(coreBody,"Update offer",161,133,215,35,() => realm.Command("exchange-update",("items",realmOfferItems.Select(p => new {key=p.Key,count=p.Value}).ToArray()),("gold",Amount(realmGold,0)))).interactable = e.kind != "spar";
    Button(coreBody,"Clear selection",398,133,220,35,() => { realmOfferItems.Clear(); RenderCore(); });
    Button(coreBody,"Lock offer",158,63,210,35,() => realm.Command("exchange-lock"));
    // Confirmation is only clickable once every entry in locked is true.
    Button(coreBody,"Confirm exchange",414,63,270,35,() => realm.Command("exchange-accept")).interactable = e.locked.All(x => x);
    Button(coreBody,"Cancel",872,63,210,35,() => realm.Command("exchange-cancel"));
}

void RealmAuctions() {
    var R = realm.snapshot;
    // Outside a city the page shows only the rules text and offers no auction controls.
    if(!R.self.inCity) { BodyText("Visit the Auction House in Valorakk.\n\nAuctions are shared across the friendly cities. Soulbound items cannot be listed. Durations are 12, 24 or 48 hours; deposits are 1%, 2% or 4% of buyout, with a minimum of one gold. A sale takes a 5% fee and returns the deposit.",520,330,860,240,18); return; }
    RealmInput("Search listings",realmSearch,180,460,270,v => realmSearch=v,false);
    RealmInput("Bid amount",realmBid,415,460,155,v => realmBid=v);
    // Filters by a case-insensitive substring of the item name; a blank search keeps every
    // listing.
    var listings = R.auctions.Where(a => string.IsNullOrWhiteSpace(realmSearch) || ItemName(a.item.item).IndexOf(realmSearch,StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    for(int i=realmPage*5;i<Math.Min(listings.Length,(realmPage+1)*5);i++) {
        // i % 5 restarts the rows at the top of each page, so rows sit at y 402, 355, 308 and so
        // on.
        var a=listings[i];var y=402-i%5*47;
        Text(coreBody,$"{ItemName(a.item.item)} ×{a.item.count} · bid {a.bid} · buyout {a.buyout}",250,y,425,32,14,TextAlignmentOptions.Left);
        Button(coreBody,"Bid",512,y,80,30,() => realm.Command("auction-bid",("auction",a.id),("amount",Amount(realmBid,0))));
        Button(coreBody,"Buy",603,y,80,30,() => realm.Command("auction-buy",("auction",a.id)));
        // A cancel button appears under bid and buy only for this player's own listings.
        if(a.owner == R.self.id) Button(coreBody,"Cancel",512,y-25,170,23,() => realm.Command("auction-cancel",("auction",a.id)));
    }
    var bag = R.self.inventory.Where(i => !i.bound).ToArray();
    realmBagPage = Mathf.Clamp(realmBagPage,0,Mathf.Max(0,(bag.Length-1)/4));
    for(int local = 0, index = realmBagPage*4; index < Math.Min((realmBagPage+1)*4,bag.Length); index++,local++) { var item=bag[index]; Button(coreBody,(realmItem==item.key? "◆ " : "")+ItemName(item.item)+" ×"+item.count,827,409-local%4*35,320,29,() => { realmItem=item.key; RenderCore(); }); }
    RealmBagPager(bag.Length,817,266);
    RealmInput("Count",realmCount,716,224,100,v => realmCount=v);
    RealmInput("Buyout",realmPrice,845,224,140,v => realmPrice=v);
    // Cycles 12 → 24 → 48 → 12; any other stored value falls back to 12.
    Button(coreBody,$"{realmHours} hours",803,169,270,30,() => { realmHours = realmHours==12 ? 24 : realmHours==24 ? 48 : 12; RenderCore(); });
    // The bid field also supplies the starting bid, so one value serves both bidding and listing.
    Button(coreBody,"Create listing",803,116,270,35,() => realm.Command("auction-list",("key",realmItem),("count",Amount(realmCount,1)),("buyout",Amount(realmPrice,20)),("startBid",Amount(realmBid,10)),("hours",realmHours)));
    RealmPager(listings.Length,5);
}

void RealmDeliveries() {
    var mail=realm.Self.mail;
    Text(coreBody,"RECOVERABLE DELIVERIES",460,472,820,32,20,TextAlignmentOptions.Center,Gold);
    // Seven deliveries per page, each row placed with i % 7 so every page starts at the top.
    for(int i=realmPage*7;i<Math.Min(mail.Length,(realmPage+1)*7);i++) {
        var m=mail[i];var y=422-i%7*47;
        Text(coreBody,$"{m.reason} · {m.gold} gold · {string.Join(", ",m.items.Select(s => ItemName(s.item)+" ×"+s.count))}",415,y,735,33,14,TextAlignmentOptions.Left);
        Button(coreBody,"Collect",889,y,175,31,() => realm.Command("mail-claim",("delivery",m.id)));
    }
    if(mail.Length == 0) BodyText("No deliveries waiting. Quest rewards, trades and auctions arrive here for safe collection.",520,330,860,100,18);
    RealmPager(mail.Length, 7);
}

void RealmQuestPage() {
    // Without a connection or a player record the connect page is drawn instead.
    if(!realm.Connected || realm.Self == null) { RealmConnectPage(); return; }
    var quests = realm.snapshot.quests;
    Text(coreBody,"SALTROCK CONTRACTS",289,483,500,32,22,TextAlignmentOptions.Left,Gold);
    Button(coreBody,"Interact nearby",814,483,310,32,realm.InteractNearest);
    // Only the first four contracts are drawn, 99 units apart.
    for(int i=0;i<Math.Min(quests.Length,4);i++) {
        var q=quests[i]; float y=416-i*99;
        // Available beats everything, then a missing state, then completion; otherwise progress[k]
        // pairs with objective k, giving text like "3/5 …".
        string progress=q.available?"Available":q.state == null?"Requirements not met":q.state.completed > 0 ? "Completed" : string.Join(" · ",q.objectives.Select((o,k) => $"{q.state.progress[k]}/{o.count} {o.text}"));
        BodyText($"{q.name} · Lv {q.level}\n{progress}\n{q.gold} gold · {q.xp} XP · {q.standing} standing",363,y,630,78,15);
        if(q.available) Button(coreBody,"Accept nearby",846,y,250,32,() => realm.Command("quest-accept",("quest",q.id)));
        else if(q.state != null && q.state.completed == 0) {
            Button(coreBody,"Turn in nearby",846,y+16,250,29,() => realm.Command("quest-turnin",("quest",q.id)));
            Button(coreBody,"Abandon",846,y-21,250,27,() => realm.Command("quest-abandon",("quest",q.id)));
        }
    }
    coreFooter.text="Speak near the named keeper · gather or defeat actual targets · collect earned rewards in Social → Deliveries";
}
public int RealmMapMarkerCount => realmMapMarks.Count;
/// <summary>
/// The glyph ignores raycasts, so markers never swallow clicks on the map beneath them.
/// </summary>
TMP_Text RealmGlyph(Transform parent,string name,float size,Color color) {
    var t=Rect(parent,name,0,0,24,24).gameObject.AddComponent<TextMeshProUGUI>();
    t.font=font;t.fontSize=size;t.alignment=TextAlignmentOptions.Center;t.color=color;t.raycastTarget=false;
    return t;
}
/// <summary>
/// Works as mark and sweep: every id marked in this pass goes into keep, and afterwards any stored
/// marker not in keep is destroyed.
/// </summary>
void RefreshRealmMarkers() {
    if(!regionImage || !mapCamera) return;
    var keep=new HashSet<string>();
    // Creates the atlas and minimap glyphs together on first sight of an id; later calls with the
    // same id only update text, colour and position, so the last call in a pass wins.
    void Mark(string id,string glyph,Vector3 point,Color color,string label) {
        keep.Add(id);
        if(!realmMapMarks.TryGetValue(id,out var marker)) {
            marker=new RealmMapMark {
                a=RealmGlyph(regionImage,label,18,color),
                m=RealmGlyph(root.Find("Runic minimap"),label,14,color)
            };
            marker.atlas=marker.a.rectTransform;marker.mini=marker.m.rectTransform;
            realmMapMarks[id]=marker;
        }
        marker.a.text=marker.m.text=glyph;
        marker.a.color=marker.m.color=color;
        // The result of RegionalPosition is multiplied component-wise by the atlas image size to
        // get the anchored position.
        marker.atlas.anchoredPosition=Vector2.Scale(RegionalPosition(point),regionImage.sizeDelta);
        PlaceMini(marker.mini,point);
    }
    // When disconnected nothing is marked, so the sweep below removes every marker.
    if(realm && realm.Connected && realm.Self != null) {
        var R=realm.snapshot;
        foreach(var grave in R.graves.Where(g => g.owner==R.self.id)) Mark(grave.id,"†",new Vector3(grave.x,grave.y,grave.z),new Color(.65f,.80f,1f),"Your grave");
        foreach(var npc in R.npcs) {
            // A keeper counts as a turn-in only when every objective of an unfinished quest has
            // reached its count.
            bool turnIn=R.quests.Any(q => q.turnin==npc.id && q.state!=null && q.state.completed==0 && q.objectives.Select((o,i) => q.state.progress[i]>=o.count).All(v=>v));
            bool giver=R.quests.Any(q => q.giver==npc.id && q.available);
            if(turnIn || giver) Mark(npc.id,turnIn?"?":"!",new Vector3(npc.x,npc.y,npc.z),Gold,npc.name);
        }
        // Finished objectives are skipped, so targets disappear from the map as soon as their
        // count is met.
        foreach(var q in R.quests.Where(q => q.state!=null && q.state.completed==0))
            foreach(var objective in q.objectives.Select((o,i) => (o,i))) {
                if(q.state.progress[objective.i]>=objective.o.count) continue;
                if(objective.o.kind=="gather")
                    foreach(var node in R.nodes.Where(n => n.item==objective.o.target && n.ready)) Mark(node.id,"◆",new Vector3(node.x,node.y,node.z),new Color(.75f,.85f,.45f),q.name);
                if(objective.o.kind=="visit") {
                    var npc=R.npcs.FirstOrDefault(n => n.id==objective.o.target); if(npc!=null) Mark(npc.id,"?",new Vector3(npc.x,npc.y,npc.z),Gold,q.name);
                }
                if(objective.o.kind=="kill")
                    foreach(var mob in R.mobs.Where(m => m.kind==objective.o.target && m.hp>0)) Mark(mob.id,"◆",new Vector3(mob.x,mob.y,mob.z),new Color(1,.55f,.25f),q.name);
            }
    }
    // Keys are copied to an array first because removing entries while enumerating the dictionary
    // would throw.
    foreach(var id in realmMapMarks.Keys.ToArray()) if(!keep.Contains(id)) { var marker=realmMapMarks[id]; Destroy(marker.atlas.gameObject); Destroy(marker.mini.gameObject); realmMapMarks.Remove(id); }
}

/// <summary>
/// On first call stores the offline catalog and plan and loads the realm catalog from Resources;
/// later calls rebuild the plan only when level or talents change.
/// </summary>
public void ReceiveRealmTalents(RealmPlayer player) {
    if(!realmTalentsBound) {
        offlineTalentCatalog=talentCatalog;
        offlineTalentPlan=talentPlan;
        TextAsset approved=Resources.Load<TextAsset>("RealmSystems/v01/talents");
        // This throws after the offline values were stored but before the bound flag is set, so
        // the next call tries the load again.
        if(!approved) throw new InvalidOperationException("Approved realm talent schedule is missing");
        talentCatalog=JsonUtility.FromJson<TalentCatalog>(approved.text);
        realmTalentsBound=true;
    }
    // Level plus the talents serialized as JSON; an identical signature skips the rebuild.
    string signature=player.level+":"+JsonUtility.ToJson(player.talents);
    if(signature==realmTalentSignature) return;
    realmTalentSignature=signature;
    var talents=player.talents;
    // The arrays are cloned so that Normalize and later local edits never change the player's own
    // arrays.
    talentPlan=new TalentPlan { level=player.level, specializations=(int[])talents.specializations.Clone(), choices=(int[])talents.choices.Clone(), minor=(int[])talents.minor.Clone() };
    talentPlan.Normalize(talentCatalog);
    if(combatPreview && combatPreview.Ready) combatPreview.RefreshRealmTalents();
    // Redraws only when the core panel is open on section 1 or 2.
    if(CoreOpen && (CoreSection==1 || CoreSection==2)) RenderCore();
}
void SaveRealmTalentPlan() {
    realm.Command("talents",("plan",new Dictionary<string,object> {
        ["specializations"]=talentPlan.specializations,
        ["choices"]=talentPlan.choices,
        ["minor"]=talentPlan.minor
    }));
    // Clearing the signature forces the call below to rebuild from realm.Self's current talents
    // even when they have not changed.
    realmTalentSignature="";
    ReceiveRealmTalents(realm.Self);
}

/// <summary>
/// Does nothing unless realm talents are bound; clearing the signature makes the next receipt
/// reload the realm catalog and rebuild the plan.
/// </summary>
public void RestoreOfflineTalents() {
    if(!realmTalentsBound) return;
    talentCatalog=offlineTalentCatalog;
    talentPlan=offlineTalentPlan;
    realmTalentsBound=false;
    realmTalentSignature="";
    offlineTalentCatalog=null;
    offlineTalentPlan=null;
}

}
}
