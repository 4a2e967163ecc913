/*
 * Builds the shared-realm side of the travel HUD: it restores the local combat bar, draws the
 * realm connect and social pages, the backpack and the menu labels, and pages long lists. Each
 * page is drawn into coreBody through the Button, Text, Fill and BodyText helpers. A click changes
 * state such as realmTab, realmPage or realm.selected, or sends realm.Command, and redraws by
 * calling RenderCore. InitializeRealm must run before any page reads realm. Realm change events
 * only set realmDirty, and UpdateRealmMenu turns that flag into a redraw. Input and scroll panels
 * that catch raycasts are added to blocks, which NameplateHudBlocks filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed partial class TravelHud : MonoBehaviour
    {
        /// <summary>
        /// Puts the original combat buttons back as they were. Each one is rewired to Cast with its
        /// own slot index. Any child not listed in originalSlotChildren, and any StudyHover, is
        /// destroyed. The listed children get their saved active state back, the extra row is
        /// destroyed, the prior bar is shown again, and destroyed entries are pruned from blocks.
        /// </summary>
        public void RemoveCombat()
        {
            combatPreview = null;
            if (originalCombatButtons != null) for (int i = 0; i < originalCombatButtons.Length; i++)
            {
                // The loop variable is copied into index because a C# for-loop variable is shared
                // by all closures, so without the copy every listener would cast the final slot.
                int index = i; var b = originalCombatButtons[i]; if (!b) continue;
                b.onClick.RemoveAllListeners(); b.onClick.AddListener(() => Cast(index));
                // Unity defers Destroy until the end of the frame, so removing children while
                // enumerating the transform does not disturb this loop.
                foreach (Transform child in b.transform)
                    if (!originalSlotChildren.Any(s => s.Item1 == child.gameObject)) Destroy(child.gameObject);
                var hover = b.GetComponent<CombatV1.StudyHover>(); if (hover) Destroy(hover);
            }
            // Item2 holds the active state recorded for each kept child. The list is cleared right
            // after, so a second call has nothing left to restore.
            foreach (var s in originalSlotChildren) if (s.Item1) s.Item1.SetActive(s.Item2);
            originalSlotChildren.Clear(); if (extraCombatRow) Destroy(extraCombatRow.gameObject);
            if (priorCombatBar) priorCombatBar.gameObject.SetActive(true);
            blocks.RemoveAll(r => !r);
        }

        /// <summary>
        /// Lazily yields only blocks whose objects still exist and are active in the hierarchy, so
        /// hidden or destroyed panels are skipped.
        /// </summary>
        public IEnumerable<RectTransform> NameplateHudBlocks()
        { foreach (var b in blocks) if (b && b.gameObject.activeInHierarchy) yield return b; }

        /// <summary>
        /// Pages the bag four items at a time. For count 9, maxPage is 8 / 4 = 2 and the label
        /// reads "1 / 3". Integer division keeps count 0 at a single page. The buttons clamp
        /// realmBagPage but never check its current value.
        /// </summary>
        void RealmBagPager(int count, float x, float y)
        {
            int maxPage = Mathf.Max(0, (count - 1) / 4);
            Button(coreBody, "<", x - 118, y, 60, 24, () => { realmBagPage = Mathf.Max(0, realmBagPage - 1); RenderCore(); });
            Text(coreBody, (realmBagPage + 1) + " / " + (maxPage + 1), x, y, 126, 24, 12, TextAlignmentOptions.Center);
            Button(coreBody, ">", x + 118, y, 60, 24, () => { realmBagPage = Mathf.Min(maxPage, realmBagPage + 1); RenderCore(); });
        }

        /// <summary>
        /// Makes a masked, vertically scrolling text panel. The content height is the larger of the
        /// view height and the measured text height plus 16, so short text fills the view and long
        /// text scrolls. For example, height 200 with 400 of text gives 416.
        /// </summary>
        void RealmScrollText(string value, float x, float y, float width, float height, float fontSize)
        {
            var view = Fill(coreBody, "Offer details", x, y, width, height, new Color(.06f,.08f,.09f));
            view.raycastTarget = true; blocks.Add(view.rectTransform);
            view.gameObject.AddComponent<RectMask2D>();
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view.rectTransform; scroll.horizontal = false;
            scroll.scrollSensitivity = 25; scroll.movementType = ScrollRect.MovementType.Clamped;
            var content = Rect(view.rectTransform, "Offer content", 9, -8, width - 18, height, new Vector2(0, 1));
            content.pivot = new Vector2(0, 1); scroll.content = content;
            var text = Text(content, value, 0, 0, width - 18, height, fontSize, TextAlignmentOptions.TopLeft, TextColor, new Vector2(0, 1));
            text.rectTransform.pivot = new Vector2(0, 1);
            text.textWrappingMode = TextWrappingModes.Normal; text.overflowMode = TextOverflowModes.Overflow;
            // The text is measured at the padded width, with a 10000 height limit so the wrapped
            // height is not cut short.
            float preferred = Mathf.Max(height, text.GetPreferredValues(value, width - 18, 10000).y + 16);
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferred);
            text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferred);
            // A normalized position of 1 starts the scroll at the top, since the content is
            // pivoted top-left.
            scroll.verticalNormalizedPosition = 1;
        }

        /// <summary>
        /// Refreshes a fixed grid of 40 slots, so bagItems and bagQuantities must hold at least 40
        /// entries. Slots past the inventory length are hidden. Quantities show only when a stack
        /// is above 1, and bound items are tinted blue instead of gold.
        /// </summary>
        void UpdateRealmBackpack()
        {
            var items = realm.Self.inventory;
            for (int i = 0; i < 40; i++)
            {
                bool has = i < items.Length;
                bagItems[i].gameObject.SetActive(has);
                bagQuantities[i].text = has && items[i].count > 1 ? items[i].count.ToString() : "";
                if (has) bagItems[i].color = items[i].bound ? new Color(.35f,.65f,.9f) : Gold;
            }
            bagCount.text = items.Length + " / 40";
            bagFooter.text = realm.Self.gold + " gold · " + items.Length + " / 40 spaces";
            // bagSelection is read for its length, so it must never be null. When it is empty, the
            // text falls back to an empty-bag note or a prompt to select an item.
            bagDetail.text = bagSelection.Length > 0 ? bagSelection : (items.Length == 0 ? "Your backpack is empty." : "Select an item to inspect it.");
            dockTip.gameObject.SetActive(false);
        }

        /// <summary>
        /// The realm component is added to this same GameObject. Changed only sets realmDirty, so
        /// many changes in one frame cost a single redraw in UpdateRealmMenu.
        /// </summary>
        void InitializeRealm()
        {
            realm = gameObject.AddComponent<RealmV1.SaltrockRealm>();
            realm.controls = controls; realmName = realm.SavedName;
            realm.Chat += RealmChatLine; realm.Changed += () => realmDirty = true;
        }

        void RealmChatLine(string value) { AppendChatLine(value); }

        void UpdateRealmMenu()
        {
            // Falls back to the offline world player's level and a default name whenever the realm
            // is not connected or has no Self.
            if (realmLevelLabel) realmLevelLabel.text = "Level " + (realm && realm.Connected && realm.Self != null ? realm.Self.level : controls.world.player.Level);
            if (realmCharacterName) realmCharacterName.text = realm && realm.Connected && realm.Self != null ? realm.Self.name : "Viking";
            if (realmQuestTracker)
            {
                var quests = realm && realm.Connected ? realm.snapshot?.quests : null;
                // Tracks the first quest that has a state and is not completed. Each
                // quest.state.progress[k] must line up with objective k.
                var quest = quests?.FirstOrDefault(b => b.state != null && b.state.completed == 0);
                realmQuestTracker.fontSize = quest == null ? 14 : 12;
                realmQuestTracker.textWrappingMode = TextWrappingModes.Normal;
                realmQuestTracker.overflowMode = TextOverflowModes.Ellipsis;
                realmQuestTracker.rectTransform.sizeDelta = new Vector2(258, 52);
                realmQuestTracker.text = quest == null ? "No tracked quests" : quest.name + "\n" + string.Join(" · ", quest.objectives.Select((o, k) => quest.state.progress[k] + "/" + o.count + " " + o.text));
            }
            // Redraws only while the core panel shows section 3 or 4 and the user is not typing,
            // so an active input field is not rebuilt under the caret. Otherwise the flag stays
            // set and the redraw waits until these conditions hold.
            if (realmDirty && CoreOpen && (CoreSection == 3 || CoreSection == 4) && !Typing) { realmDirty = false; RenderCore(); }
        }

        /// <summary>
        /// Builds a labelled text field whose label sits 23 above it. Numeric fields accept
        /// integers of up to 9 characters; others take up to 30.
        /// </summary>
        TMP_InputField RealmInput(string label, string value, float x, float y, float width, Action<string> change, bool numeric = false)
        {
            Text(coreBody, label, x, y + 23, width, 20, 12, TextAlignmentOptions.Left, Silver);
            var image = Fill(coreBody, label + " field", x, y, width, 30, new Color(.12f, .17f, .19f));
            image.raycastTarget = true; blocks.Add(image.rectTransform);
            var text = Text(image.transform, "", 0, 0, width - 16, 30, 14, TextAlignmentOptions.Left, TextColor, Vector2.one * .5f);
            var input = image.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = image.rectTransform; input.textComponent = text;
            input.characterLimit = numeric ? 9 : 30;
            if (numeric) input.contentType = TMP_InputField.ContentType.IntegerNumber;
            // The initial text is set before the listener is attached, so filling in the field
            // does not call change.
            input.text = value; input.caretColor = Gold;
            input.selectionColor = new Color(.25f,.55f,.65f,.65f);
            input.onValueChanged.AddListener(s => change(s)); return input;
        }

        /// <summary>
        /// Parses a non-negative integer. "-5" gives 0 and "abc" gives fallback.
        /// </summary>
        int Amount(string text, int fallback = 0) { return !int.TryParse(text, out int value) ? fallback : Mathf.Max(0, value); }

        /// <summary>
        /// Null becomes an empty string. "mark:iron-axe" becomes "Mark · iron axe".
        /// </summary>
        string ItemName(string id) { return (id ?? "").Replace("mark:", "Mark · ").Replace('-', ' '); }

        /// <summary>
        /// Clamps realmPage to the pages that exist, so a shrinking list pulls the page back. With
        /// 17 entries and pageSize 8, maxPage is 2, and a saved page of 5 becomes 2.
        /// </summary>
        void RealmPager(int count, int pageSize = 8)
        {
            int maxPage = Mathf.Max(0, (count - 1) / pageSize); realmPage = Mathf.Clamp(realmPage, 0, maxPage);
            Button(coreBody, "Previous", 110, 35, 140, 29, () => { realmPage = Mathf.Max(0, realmPage - 1); RenderCore(); });
            Text(coreBody, (realmPage + 1) + " / " + (maxPage + 1), 235, 35, 100, 26, 13, TextAlignmentOptions.Center);
            Button(coreBody, "Next", 360, 35, 140, 29, () => { realmPage = Mathf.Min(maxPage, realmPage + 1); RenderCore(); });
        }

        void RealmConnectPage()
        {
            Text(coreBody, "SALTROCK · SHARED REALM", 520, 472, 900, 36, 25, TextAlignmentOptions.Center, Gold);
            BodyText("Explore the same Saltrock map with persistent characters, parties and world chat.\n\nThe local realm service stores its own characters, bags, gold and quest progress. Your offline exploration save remains available.\n\nThis build is under integration review; shared combat supports Viking actions and the selected Thor talents.", 520, 329, 870, 210, 18);
            RealmInput("Character name", realmName, 350, 170, 440, s => realmName = s);
            // The button is disabled while a connection is in progress and connects with the name
            // that RealmInput keeps in realmName.
            Button(coreBody, realm.busy ? "Connecting…" : "Connect", 715, 170, 240, 36, () => realm.Connect(realmName)).interactable = !realm.busy;
            BodyText(realm.status, 520, 94, 860, 70, 14, Silver);
            coreFooter.text = "Local service · 127.0.0.1:2770 · saved profile reused on reconnect";
        }

        void RealmSocialPage()
        {
            // Shows the connect page whenever no live session or self record exists.
            if (!realm.Connected || realm.Self == null) { RealmConnectPage(); return; }
            var player = realm.snapshot.self; string[] tabs = { "Players", "Party", "Factions", "Trade / Duel", "Auction", "Deliveries" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Choosing a tab resets realmPage so a new list starts at its first page.
                int tab = i; var button = Button(coreBody, tabs[i], 95 + i * 169f, 522, 156, 30, () => { realmTab = tab; realmPage = 0; RenderCore(); });
                if (i == realmTab) button.GetComponent<Image>().color = new Color(.18f,.27f,.29f);
            }
            // Wanted time is rounded up to whole minutes, so 90000 ms shows as 2 min.
            coreFooter.text = player.name + " · " + player.gold + " gold · " + player.zone + " · " + (player.wantedMs > 0 ? "WANTED " + Math.Ceiling(player.wantedMs / 60000.0) + " min" : player.voluntary ? "PvP enabled" : "PvP by world rules");
            // A fallen player sees only the death text and the return button. The tab content is
            // skipped.
            if (player.hp <= 0) { BodyText("You have fallen · " + player.death?.cause + "\n\nDeath Duel wagers have been settled. Ordinary deaths leave a grave. The temporary Helvegr arena tests fighting for Notice and returning. Its world map and encounters are still to be built.", 520, 325, 850, 210, 18); Button(coreBody, "Return to town", 520, 135, 300, 38, () => realm.Command("return")); return; }
            // realmTab 5, or any value above 4, shows Deliveries.
            switch (realmTab) { case 0: RealmPlayers(); break; case 1: RealmParty(); break; case 2: RealmFactions(); break; case 3: RealmExchangePage(); break; case 4: RealmAuctions(); break; default: RealmDeliveries(); break; }
        }

        void RealmPlayers()
        {
            var snapshot = realm.snapshot;
            // The online list leaves out the player's own entry.
            var list = showIgnored ? snapshot.ignoredPlayers : snapshot.players.Where(p => p.id != snapshot.self.id).ToArray();
            Button(coreBody, showIgnored ? "Ignored players · show online" : "Online players · show ignored", 295, 478, 500, 31, () => { showIgnored = !showIgnored; realmPage = 0; RenderCore(); });
            Button(coreBody, snapshot.self.voluntary ? "Disable PvP" : "Enable PvP", 705, 478, 190, 31, () => realm.Command("pvp", ("enabled", !snapshot.self.voluntary)));
            Button(coreBody, "Disconnect", 925, 478, 150, 31, realm.Disconnect);
            // Draws eight rows per page, 43 apart. Entry 10 on page 1 is row 2, at y 345.
            for (int i = realmPage * 8; i < Math.Min(list.Length, (realmPage + 1) * 8); i++)
            {
                var p = list[i]; float y = 431 - (i % 8) * 43;
                Button(coreBody, (realm.selected == p.id ? "◆ " : "") + p.name + " · Lv " + p.level, 232, y, 390, 34, () => { realm.selected = p.id; RenderCore(); });
                Button(coreBody, "Invite", 499, y, 110, 31, () => realm.Command("group-invite", ("target", p.id)));
                // Trade and Duel send the invite and set realmTab to 3, so the exchange page shows
                // on the next redraw.
                Button(coreBody, "Trade", 620, y, 110, 31, () => { realm.Command("exchange-invite", ("target", p.id), ("kind", "trade")); realmTab = 3; });
                Button(coreBody, "Duel", 741, y, 110, 31, () => { realm.Command("exchange-invite", ("target", p.id), ("kind", "spar")); realmTab = 3; });
                // Ignore and Unignore send the opposite of the state in the current snapshot.
                Button(coreBody, snapshot.self.ignores.Contains(p.id) ? "Unignore" : "Ignore", 875, y, 130, 31, () => realm.Command("ignore", ("target", p.id), ("ignored", !snapshot.self.ignores.Contains(p.id))));
            }
            if (list.Length == 0) BodyText("No other players are connected. A second game client can join the same local service with its own profile.\n\nChat: Enter for world; /p party; /r raid; /s say; /w whispers to the selected player.", 520, 325, 850, 160, 17);
            RealmPager(list.Length);
        }

        void RealmParty()
        {
            var snapshot = realm.snapshot; float y = 467;
            // Shows at most three pending invites, each row 42 lower than the last.
            foreach (var invite in snapshot.invites.Take(3)) { Text(coreBody, invite.name + " invited you", 270, y, 430, 30, 16, TextAlignmentOptions.Left); Button(coreBody, "Accept", 620, y, 150, 30, () => realm.Command("group-accept", ("invite", invite.id))); Button(coreBody, "Decline", 790, y, 150, 30, () => realm.Command("group-decline", ("invite", invite.id))); y -= 42; }
            if (snapshot.group == null) { BodyText("You are not grouped. Invite a player from the Players page.\n\nParties hold five; raids hold ten. The leader handles invitations, promotion and removal.", 520, y - 80, 850, 150, 18); return; }
            // The capacity shown is 10 for a raid and 5 for a party.
            var group = snapshot.group; Text(coreBody, (group.raid ? "RAID" : "PARTY") + " · " + group.members.Length + " / " + (group.raid ? 10 : 5), 250, y, 400, 31, 18, TextAlignmentOptions.Left, Gold); y -= 41;
            foreach (var id in group.members)
            {
                // Members with no match in the player list are shown as offline.
                var player = snapshot.players.FirstOrDefault(p => p.id == id); Text(coreBody, (group.leader == id ? "★ " : "") + (player?.name ?? "Offline member"), 240, y, 360, 28, 15, TextAlignmentOptions.Left);
                // Only the leader gets Promote and Remove, and never on their own row.
                if (group.leader == snapshot.self.id && id != snapshot.self.id) { Button(coreBody, "Promote", 550, y, 140, 27, () => realm.Command("group-leader", ("target", id))); Button(coreBody, "Remove", 710, y, 140, 27, () => realm.Command("group-kick", ("target", id))); }
                y -= 31;
            }
            Button(coreBody, "Leave group", 870, 45, 215, 32, () => realm.Command("group-leave")); if (group.leader == snapshot.self.id) Button(coreBody, group.raid ? "Convert to party" : "Convert to raid", 625, 45, 235, 32, () => realm.Command("group-raid", ("raid", !group.raid)));
        }

        void RealmFactions()
        {
            var snapshot = realm.snapshot;
            Text(coreBody, "OATH · " + (string.IsNullOrEmpty(snapshot.self.oath) ? "Factionless" : snapshot.self.oath), 310, 477, 550, 30, 18, TextAlignmentOptions.Left, Gold);
            BodyText("Changing Oath resets the former Oath’s standing. Visit the city to switch.", 510, 440, 930, 30, 14, Silver);
            // The empty entry is labelled Leave Oath and sends an empty oath.
            string[] oaths = { "ulfhednar", "wardens", "varangian", "" };
            for (int i = 0; i < oaths.Length; i++) { string oath = oaths[i]; Button(coreBody, string.IsNullOrEmpty(oath) ? "Leave Oath" : oath, 155 + i * 245, 394, 224, 31, () => realm.Command("oath", ("oath", oath))); }
            var list = snapshot.factions;
            for (int i = realmPage * 6; i < Math.Min(list.Length, (realmPage + 1) * 6); i++)
            {
                var f = list[i]; float y = 337 - (i % 6) * 44;
                Text(coreBody, f.name + " · " + f.standing + " · " + f.points, 297, y, 530, 25, 15, TextAlignmentOptions.Left);
                Text(coreBody, f.unlock, 299, y - 17, 530, 20, 11, TextAlignmentOptions.Left, Silver);
                // Each click sends a single bundle.
                Button(coreBody, "10 Marks → 50 standing", 775, y, 385, 30, () => realm.Command("marks", ("faction", f.id), ("bundles", 1)));
            }
            RealmPager(list.Length, 6);
        }
    }
}
