/*
 * Builds the core journal pages of the travel HUD: the talent planner with its specialization
 * picker and hover details, quest and social pages that hand off to realm versions when a realm is
 * present, a static controls reference, and the bottom-right dock of shortcuts and bag slots. Each
 * page draws widgets into coreBody through the Text and Button helpers. Many of its buttons change
 * shared state such as talentPlan, specPicker or controls and then call RenderCore to redraw. The
 * reset and minor-point buttons run in a fixed order: MayChangeTalents, then the change, then
 * SaveTalentPlan, then RenderCore. TalentPage hands off to SpecPicker while specPicker holds a
 * slot index, and -1 returns it to the grid.
 */
using System;
using System.Linq;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed partial class TravelHud : MonoBehaviour
    {
        void TalentPage()
        {
            // The header reads "CHARACTER LEVEL" only when a realm exists and is connected;
            // otherwise the level shown is a local preview value.
            Text(coreBody, (realm && realm.Connected ? "CHARACTER LEVEL  " : "PREVIEW LEVEL  ") + talentPlan.level, 166, 527, 264, 28, 16, TMPro.TextAlignmentOptions.Center, Gold);
            // Level editing is offered only offline; the level passed on is not clamped here, so
            // any limit is left to SetTalentLevel.
            if (!realm || !realm.Connected)
            {
                Button(coreBody, "−", 334, 527, 35, 28, () => SetTalentLevel(talentPlan.level - 1));
                Button(coreBody, "+", 376, 527, 35, 28, () => SetTalentLevel(talentPlan.level + 1));
                Button(coreBody, "Level 50", 457, 527, 104, 28, () => SetTalentLevel(50));
            }
            // Reset sets all 15 row choices to -1 (no choice) and zeroes the three minor stats,
            // but leaves the chosen specializations in place.
            Button(coreBody, "Reset choices", 585, 527, 134, 28, () => { if (!MayChangeTalents()) return; talentPlan.choices = Enumerable.Repeat(-1, 15).ToArray(); talentPlan.minor = new int[3]; SaveTalentPlan(); RenderCore(); });
            // The header and reset buttons stay visible in picker mode; the early return only
            // skips the slot buttons and the talent grid.
            if (specPicker >= 0) { SpecPicker(); return; }
            for (int slot = 0; slot < 3; slot++)
            {
                // The loop variable is copied so each lambda captures its own slot; capturing slot
                // directly would make every button see its final value of 3.
                int picker = slot;
                bool unlocked = slot < talentPlan.UnlockedSlots;
                int id = talentPlan.specializations[slot];
                // Columns sit 212 units apart: slot 0 at x 175, slot 1 at 387, slot 2 at 599. A
                // locked slot shows its unlock level from slotLevels.
                Button b = Button(coreBody, unlocked ? (id < 0 ? "Choose specialization" : talentCatalog.specializations[id].god + " · " + talentCatalog.specializations[id].name) : "Unlocks at " + talentCatalog.slotLevels[slot], 175 + slot * 212, 481, 201, 31, () => { specPicker = picker; RenderCore(); });
                b.interactable = unlocked;
                // With a path chosen, the emblem sits at -79 and the label is shifted right,
                // narrowed and shrunk to 11 points so both fit in the 201-wide button.
                if (unlocked && id >= 0) { PathIdentity(b.transform, talentCatalog.specializations[id].god, talentCatalog.specializations[id].name, -79, 0, 24); TMP_Text label = b.GetComponentInChildren<TMP_Text>(); label.rectTransform.anchoredPosition = new Vector2(17, 0); label.rectTransform.sizeDelta = new Vector2(156, 30); label.fontSize = 11; }
            }
            for (int row = 0; row < talentCatalog.rows.Length; row++)
            {
                // Rows step 24 units down from y 442, so row 3 lands at 370.
                int r = row; float y = 442f - row * 24f;
                Text(coreBody, talentCatalog.rows[row].level.ToString(), 40, y, 30, 23, 12, TMPro.TextAlignmentOptions.Center, Silver);
                for (int slot = 0; slot < 3; slot++)
                {
                    int s = slot; int id = talentPlan.specializations[slot];
                    // An option is clickable only when its slot has a path, the slot is unlocked
                    // and the plan level reaches the row's level.
                    bool available = id >= 0 && slot < talentPlan.UnlockedSlots && talentPlan.level >= talentCatalog.rows[row].level;
                    Button b = Button(coreBody, "", 175 + slot * 212, y, 201, 22, () => ChooseTalent(r, s)); b.interactable = available;
                    // choices[row] holds the chosen slot index or -1, so at most one button per
                    // row gets the highlight.
                    if (talentPlan.choices[row] == slot) b.GetComponent<Image>().color = new Color(.19f, .29f, .3f);
                    if (id >= 0)
                    {
                        // Each specialization's options are indexed by the same row number as the
                        // catalog rows.
                        TalentOption option = talentCatalog.specializations[id].options[row];
                        Image icon = CoreIcon(b.transform, "CoreMenus/v01/Icons/" + option.icon, -86, 0, 20);
                        // Centred anchors make the offsets relative to the button centre; the
                        // chosen option gets a diamond prefix, and hovering fills the detail panel
                        // through ShowTalent with the captured row and slot.
                        icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = Vector2.one * .5f; Text(b.transform, (talentPlan.choices[row] == slot ? "◆ " : "") + option.name, 14, 0, 165, 22, 11, TMPro.TextAlignmentOptions.Left, available ? Gold : Silver, Vector2.one * .5f); var hover = b.gameObject.AddComponent<CoreWikiHover>(); hover.show = () => ShowTalent(r, s);
                    }
                }
            }
            Text(coreBody, "MINOR POINTS · PLANNER ONLY  " + talentPlan.MinorRemaining(talentCatalog) + " / " + talentPlan.MinorBudget(talentCatalog) + " available", 359, 65, 600, 23, 13, TMPro.TextAlignmentOptions.Center, Gold);
            var stats = new[] { "Strength", "Dexterity", "Intellect" };
            for (int i = 0; i < 3; i++)
            {
                int stat = i;
                // Each stat group is 215 units wide, with its minus and plus buttons 88 and 118
                // units right of the label.
                Text(coreBody, stats[i] + " " + talentPlan.minor[i], 137 + i * 215, 32, 150, 24, 13, TMPro.TextAlignmentOptions.Center);
                // Allocate receives a step of -1 or +1; any budget or zero floor is applied inside
                // Allocate.
                Button(coreBody, "−", 225 + i * 215, 32, 26, 23, () => { if (!MayChangeTalents()) return; talentPlan.Allocate(talentCatalog, stat, -1); SaveTalentPlan(); RenderCore(); });
                Button(coreBody, "+", 255 + i * 215, 32, 26, 23, () => { if (!MayChangeTalents()) return; talentPlan.Allocate(talentCatalog, stat, 1); SaveTalentPlan(); RenderCore(); });
            }
            CoreDetailPanel(855, 307, 306, 395); SetCoreDetail("Choose one option per unlocked row. Click a selected option again to clear it.\n\nSpecialization slots unlock at levels 10, 30 and 50.\n\nThe wiki's original names, icons and descriptions are shown here.\n\nSelected Thor actives and Viking upgrades apply in this local preview. Other gods and minor stat points remain planner-only. Trainer, trial and respec costs are waived for testing.");
        }
        void SpecPicker()
        {
            // specPicker is zero-based, so it is shown plus one.
            Text(coreBody, "CHOOSE PATH FOR SLOT " + (specPicker + 1), 320, 476, 590, 31, 18, TMPro.TextAlignmentOptions.Center, Gold);
            for (int i = 0; i < talentCatalog.specializations.Length; i++)
            {
                int spec = i; TalentSpecialization s = talentCatalog.specializations[i];
                // A path counts as taken when any other slot holds it; the slot's own current path
                // stays selectable.
                bool taken = talentPlan.specializations.Where((v, k) => k != specPicker).Contains(i);
                // Paths fill a three-column grid: i = 4 gives column 1, row 1, so x is 514 and y
                // is 315.
                float x = 184 + (i % 3) * 330, y = 402 - (i / 3) * 87;
                // The lambda reads the specPicker field when clicked and passes it with the
                // captured path index.
                Button b = Button(coreBody, "", x, y, 305, 72, () => ChooseTalentSpec(specPicker, spec));
                b.name = "Path · " + s.god + " · " + s.name;
                b.interactable = !taken;
                PathIdentity(b.transform, s.god, s.name, -113, 0, 56);
                Text(b.transform, s.god, 31, 16, 207, 26, 17, TMPro.TextAlignmentOptions.Left, Gold, Vector2.one * .5f);
                Text(b.transform, s.name + (taken ? " · selected" : ""), 31, -13, 207, 25, 14, TMPro.TextAlignmentOptions.Left, Silver, Vector2.one * .5f);
            }
            // Passing -1 as the path empties the slot being edited.
            Button(coreBody, "Clear slot", 360, 46, 205, 33, () => ChooseTalentSpec(specPicker, -1));
            // Setting specPicker to -1 makes the next RenderCore draw the talent grid again.
            Button(coreBody, "Back", 684, 46, 205, 33, () => { specPicker = -1; RenderCore(); });
        }
        void ShowTalent(int row, int slot)
        {
            // Without a detail panel nothing is built.
            if (!coreDetail) return;
            // This is only reached from hovers attached when the slot has a path, so id is a valid
            // index.
            int id = talentPlan.specializations[slot];
            TalentSpecialization spec = talentCatalog.specializations[id];
            TalentOption option = spec.options[row];
            // Counts how many rows currently have this slot chosen, shown as the path focus count.
            int rows = talentPlan.choices.Count(c => c == slot);
            // The colour tags are TextMeshPro rich text; the final line comes from the combat
            // preview's status for this option.
            SetCoreDetail("<color=#d9b56e>" + option.name + "</color>\n" + spec.god + " · " + spec.name + "\nLevel " + option.level + " · " + option.row + "\n\n" + option.text + "\n\n<color=#d9b56e>Path focus · " + rows + " rows</color>\n" + string.Join("\n\n", spec.focus) + "\n\n" + (talentPlan.choices[row] == slot ? "Selected" : "Not selected") + "\n\n" + combatPreview.TalentOptionStatus(spec, option));
        }
        void QuestPage()
        {
            // When a realm is present, its quest page replaces the local placeholder.
            if (realm) { RealmQuestPage(); return; }
            CoreIcon(coreBody, "FenvetorHUD/v03/WikiSource/clear-sky", 174, 384, 76);
            Text(coreBody, "NO ACTIVE QUESTS", 520, 441, 870, 34, 23, TMPro.TextAlignmentOptions.Center, Gold);
            BodyText("Your journal is empty.\n\nQuest hubs are being laid out in Saltrock Tundra, including the lighthouse refuge. No quest has been accepted in this local preview.\n\nWhen the gameplay quest system is connected, this page will show objectives, rewards and tracking. No objectives or rewards are being simulated here.", 590, 268, 660, 290, 18);
            // Open(2) is the same page the dock's atlas shortcut opens.
            Button(coreBody, "Open world atlas · M", 523, 76, 330, 36, () => Open(2));
        }
        void SocialPage()
        {
            if (realm) { RealmSocialPage(); return; }
            Text(coreBody, "LOCAL EXPLORATION", 520, 447, 890, 35, 24, TMPro.TextAlignmentOptions.Center, Gold);
            BodyText("You are playing locally on this computer.\n\nParty, friends and guild services are not connected to this preview. This page reserves their place in the game journal.\n\nCombat uses tab targeting. Multiplayer parties and synchronized weather will be integrated separately.", 520, 260, 840, 292, 19);
        }
        void ControlsPage()
        {
            BodyText("<color=#d9b56e>Movement & camera</color>\nW / S  Forward / back\nA / D  Turn; strafe with right mouse\nQ / E  Strafe\nSpace  Jump / rise in water\nSpace again in air  Open / close glider\nX  Dive\nF  Camp placement / fire controls\nRight drag  Aim / steer\nBoth mouse buttons  Move forward\nWheel  Camera distance\nNumpad /  Walk / run\n\n<color=#d9b56e>Explore & compare</color>\nG  God / player view\nMiddle-click in God view  Place player\nF9  Lighting, weather and ocean panel\nF10  Combat practice panel\nF11  Effects catalog", 278, 290, 470, 466, 16);
            BodyText("<color=#d9b56e>Combat</color>\nTab  Cycle enemies\nShift + Tab  Cycle allies\nClick  Select a unit\n1–0  Lower action row\n−, =, Shift + 1–8  Upper action row\nUnlock bars to drag; right-click clears\nEscape  Close menu; otherwise clear target\n\n<color=#d9b56e>Journal & equipment</color>\nB  Backpack\nC  Character and appearance\nP  Spellbook\nN  Talent choices\nL  Quest journal\nM  World atlas\nO  Social\nEnter  Local chat", 768, 290, 460, 466, 16);
            Button(coreBody, "Walk / run", 177, 36, 270, 31, () => { controls.walking = !controls.walking; Notify(controls.walking ? "Walking" : "Running"); });
            // Passing the negated flag makes the button toggle the comparison mode.
            Button(coreBody, "Movement comparison · F6", 507, 36, 310, 31, () => controls.SelectThird(!controls.third));
            // The same button kills or revives depending on the current dead flag.
            Button(coreBody, "Death / revive", 847, 36, 280, 31, () => { if (controls.dead) controls.Revive(); else controls.Die(); });
        }
        void UpdateCoreMenus()
        {
            // Section 1 rearranges the action bar spellbook on every call.
            if (CoreOpen && CoreSection == 1) ArrangeActionBarSpellbook();
            // Section 0 refreshes at most every 0.25 seconds of unscaled time, so the throttle
            // keeps running even when Time.timeScale is zero.
            if (CoreOpen && CoreSection == 0 && Time.unscaledTime >= coreRefreshAt) { coreRefreshAt = Time.unscaledTime + .25f; RefreshCharacter(); }
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so each window counts only when it exists and its
        /// object is active.
        /// </summary>
        public bool AuxiliaryOpen => CampOpen || CoreOpen || bagWindow && bagWindow.gameObject.activeSelf || journalWindow && journalWindow.gameObject.activeSelf;
        /// <summary>
        /// Setting CoreSection and journalSection to -1 marks that no section is open.
        /// </summary>
        public void CloseAuxiliary() { CloseCamp(); if (coreWindow) coreWindow.gameObject.SetActive(false); CoreSection = -1; if (bagWindow) bagWindow.gameObject.SetActive(false); if (journalWindow) journalWindow.gameObject.SetActive(false); journalSection = -1; }
        void BuildDock()
        {
            // The dock is anchored to the bottom-right corner and registered in blocks with the
            // other HUD panels.
            dock = Rect(root, "Bags and shortcuts", -170, 77, 316, 126, new Vector2(1, 0));
            blocks.Add(dock); Fill(dock, "Dock shadow", 158, 63, 316, 126, new Color(.025f, .035f, .043f, .78f)); MetalFrame(dock, 322, 130);
            // The three arrays run in parallel over six shortcuts; an empty icon name means a
            // drawn glyph is used instead of a texture.
            var labels = new[] { "Character · C", "Spellbook · P · Talents N", "Quest log · L", "World atlas · M", "Social · O", "Game menu · Escape" }; var badges = new[] { "C", "P", "L", "M", "O", "Esc" }; var icons = new[] { "hero", "", "", "map", "", "menu" };
            for (int i = 0; i < 6; i++)
            {
                int index = i;
                // Index 0 opens page 1, 3 opens page 2 and 5 opens page 3; indices 1, 2 and 4 open
                // journal sections 0, 1 and 2.
                Button b = Button(dock, "", 26 + i * 53, 98, 40, 40, () => { if (index == 0) Open(1); else if (index == 3) Open(2); else if (index == 5) Open(3); else OpenJournal(index == 1 ? 0 : index == 2 ? 1 : 2); });
                b.name = "Shortcut " + labels[i];
                MetalFrame(b.transform, 44, 44);
                // The glyph kind follows the same 0, 1, 2 journal mapping; raycastTarget is off so
                // clicks reach the button underneath.
                if (icons[i] != "") DockArt(b.transform, Resources.Load<Texture2D>("Icons/menu_" + icons[i]), 0, 5, 27, 27); else { var glyph = Rect(b.transform, "Shortcut emblem", 0, 5, 25, 25, Vector2.one * .5f).gameObject.AddComponent<TravelDockGlyph>(); glyph.kind = index == 1 ? 0 : index == 2 ? 1 : 2; glyph.color = Gold; glyph.raycastTarget = false; }
                Text(b.transform, badges[i], 0, -13, 38, 14, 10, TMPro.TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
                // Each dock hint pairs a button's rect with its tooltip text.
                dockHints.Add((b.GetComponent<RectTransform>(), labels[i]));
            }
            Button bag = Button(dock, "", 43, 33, 60, 45, ToggleBackpack);
            bag.name = "Backpack button"; MetalFrame(bag.transform, 66, 51); DockArt(bag.transform, Resources.Load<Texture2D>("Icons/menu_bag"), -9, 3, 31, 31); Text(bag.transform, "B", 20, 13, 16, 16, 11, TMPro.TextAlignmentOptions.Center, Gold, Vector2.one * .5f);
            // bagCount is kept so the occupancy text can be updated after the dock is built.
            bagCount = Text(bag.transform, "0 / 40", 4, -15, 58, 15, 10, TMPro.TextAlignmentOptions.Center, null, Vector2.one * .5f);
            dockHints.Add((bag.GetComponent<RectTransform>(), "Backpack · B\n40 spaces in the existing inventory"));
            for (int i = 0; i < 4; i++)
            {
                int slot = i + 1;
                // The backpack is only toggled when it is closed, so clicking a bag slot never
                // shuts an open backpack; the selection text then names the slot.
                Button b = Button(dock, "", 107 + i * 56, 33, 44, 45, () => { if (!bagWindow.gameObject.activeSelf) ToggleBackpack(); bagSelection = "Bag slot " + slot + " · No bag equipped"; });
                b.name = "Empty bag slot " + slot; MetalFrame(b.transform, 48, 51);
                DockArt(b.transform, Resources.Load<Texture2D>("Icons/menu_bag"), 0, 4, 28, 28).color = new Color(.45f, .48f, .5f, .4f);
                Text(b.transform, "+", 0, 3, 30, 30, 19, TMPro.TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                Text(b.transform, slot.ToString(), 0, -14, 30, 16, 10, TMPro.TextAlignmentOptions.Center, Silver, Vector2.one * .5f);
                dockHints.Add((b.GetComponent<RectTransform>(), "Additional bag slot " + slot + "\nNo bag equipped"));
            }
        }
        Image DockArt(Transform parent, Texture2D texture, float x, float y, float w, float h)
        {
            Image image = Art(parent, texture, x, y, w, h);
            // Centred anchors make the x and y offsets relative to the parent's centre.
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * .5f;
            return image;
        }
        /// <summary>
        /// The backing fills the window from its centre at (w/2, h/2), and the frame is drawn 8
        /// units larger on each axis to sit around it.
        /// </summary>
        RectTransform AuxiliaryWindow(string name, float x, float y, float w, float h, Vector2 anchor)
        { RectTransform r = Rect(root, name, x, y, w, h, anchor); blocks.Add(r); Fill(r, "Dark iron backing", w / 2, h / 2, w, h, new Color(.025f, .034f, .04f, .98f)); MetalFrame(r, w + 8, h + 8); return r; }
    }
}
