/*
 * Plays the ChapterV scene's offline combat preview through the Game driver. ChapterV waits until
 * the action bar's unlock button is on screen. The tests then press keys, click labels or hover UI
 * rects with MouseOver before reading game.Screen(), the combat and HUD objects, and the
 * PlayerPrefs entries that show what was saved.
 */
using System.Linq;
using MeldeMex.LorbeVia.RegionV7;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>RegionV7 "Saltrock Online" in the ChapterV scene: action-bar combat, talents,
    /// the HUD windows and the quest journal, played offline.</summary>
    public sealed class CombatTests
    {
        /// <summary>The shared world with its combat preview ready (the bar's lock button shows).</summary>
        static Game ChapterV()
        {
            // Loaded by name and given up to 20 s to show the bar.
            var game = new Game("ChapterV");
            game.WaitFor("Unlock action bars", 20f);
            return game;
        }

        static void MouseOver(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so corners
            // 0 and 2 are opposite and their midpoint is the rect's centre. The null camera maps
            // world straight to screen coordinates, as on an overlay canvas.
            HostInput.MouseTo(RectTransformUtility.WorldToScreenPoint(null, (corners[0] + corners[2]) * 0.5f));
            // One 1/60 s frame lets the hover take effect before the caller reads the screen.
            HostLoop.Frame(1f / 60f);
        }

        [Fact]
        public void ActionBarCastsAtPracticeCrabsUntilTheyDie()
        {
            using var game = ChapterV();
            // Holding the right button turns the hero to the camera, so the group lands in view.
            game.Hold(KeyCode.Mouse1, 0.2f);
            game.Press(KeyCode.F10);
            Assert.True(game.Click("Practice group"));
            Assert.Contains("Practice group placed", game.Screen());
            Assert.Equal(3, Game.Find<StudyCombat>().crabs.Count);
            game.Press(KeyCode.Tab);
            // The target frame shows the name, four spaces and the health.
            Assert.Contains("Azure Clawed Crab    100 / 100", game.Screen());
            // Slot 3 holds Seidr Spark, a 1.5 s cast; Esc cancels it.
            game.Press(KeyCode.Alpha3);
            // The cast bar shows the 1.5 s cast's remaining time, so it starts with 1.
            Assert.Contains("Seidr Spark  1.", game.Screen());
            Assert.Contains(Object.FindObjectsByType<CombatCooldownSweep>(FindObjectsSortMode.None), s => s.fraction > 0f); // the global cooldown
            game.Press(KeyCode.Escape);
            Assert.Contains("Cast cancelled", game.Screen());
            Assert.DoesNotContain("Seidr Spark  ", game.Screen());
            // Cancelling also clears the target frame, which is why the crab is picked again
            // below.
            Assert.DoesNotContain("Azure Clawed Crab    100 / 100", game.Screen());
            game.Wait(1f);
            // A left click on the crab picks it again.
            var crab = Game.Find<StudyCombat>().crabs.OrderBy(c => Vector3.Distance(c.transform.position, Camera.main.transform.position)).First();
            HostInput.MouseTo(Camera.main.WorldToScreenPoint(crab.unit.Aim));
            game.Press(KeyCode.Mouse0);
            Assert.Contains("Azure Clawed Crab    100 / 100", game.Screen());
            game.Press(KeyCode.Alpha3);
            game.Wait(2.2f); // the 1.5 s cast, then the bolt's flight
            var screen = game.Screen();
            // One spark takes 30 of the crab's 100 health.
            Assert.Contains("Azure Clawed Crab    70 / 100", screen);
            Assert.Contains("[button] 3", screen); // the slot's cooldown timer
            // Up to five more casts, 3.1 s apart; at 30 a hit, three take 70 to 0 (40, 10, 0), and
            // the loop stops once the screen shows 0.
            for (int i = 0; i < 5 && !game.Screen().Contains("Azure Clawed Crab    0 / 100"); i++)
            {
                game.Press(KeyCode.Alpha3);
                game.Wait(3.1f);
            }
            Assert.Contains("Azure Clawed Crab    0 / 100", game.Screen());
            game.Wait(0.2f);
            // The crab's state turns to Dead within 0.2 s of the 0 readout.
            Assert.Contains(Game.Find<StudyCombat>().crabs, c => c.state == "Dead");
            // The practice companions strike the target too.
            Assert.Contains(Object.FindObjectsByType<StudyUnit>(FindObjectsSortMode.None), u => u.friendly && !u.player && u.hitsDealt > 0);
        }

        [Fact]
        public void UnlockedBarIsRearrangedByDragAndKept()
        {
            using var game = ChapterV();
            var combat = Game.Find<StudyCombat>();
            // The mouse drags slot 1 onto slot 2.
            void Drag()
            {
                MouseOver(combat.BarSlotRect(0));
                game.Driver.Down(KeyCode.Mouse0, true);
                game.Wait(0.1f);
                MouseOver(combat.BarSlotRect(1));
                game.Driver.Down(KeyCode.Mouse0, false);
                game.Wait(0.1f);
            }
            // While the bar is locked, the drag changes nothing and shows the hint.
            Drag();
            Assert.Contains("Unlock action bars to rearrange skills", game.Screen());
            Assert.Equal("auto-attack", combat.BarContents[0]);
            Assert.True(game.Click("Unlock action bars"));
            Assert.Contains("Lock action bars", game.Screen());
            // Unlocking stores 0 under the Locked key; the default of 1 makes a missing key fail
            // the check.
            Assert.Equal(0, PlayerPrefs.GetInt(StudyCombat.BarPrefsPrefix + "Locked", 1));
            Drag();
            // With the bar unlocked, the drag swaps slots 1 and 2, and the new order is saved in
            // the Talents JSON.
            Assert.Equal(new[] { "strike", "auto-attack" }, combat.BarContents.Take(2));
            Assert.Contains("\"strike\",\"auto-attack\"", PlayerPrefs.GetString(StudyCombat.BarPrefsPrefix + "Talents", ""));
            game.Press(KeyCode.F10);
            Assert.Contains("Reset practice", game.Screen());
            game.Press(KeyCode.F10);
            // F10 toggles the practice menu open and shut.
            Assert.DoesNotContain("Reset practice", game.Screen());
        }

        [Fact]
        public void TalentSlotsUnlockByLevelAndThePlanIsSaved()
        {
            using var game = ChapterV();
            game.Press(KeyCode.N);
            var screen = game.Screen();
            Assert.Contains("TALENT PATHS", screen);
            Assert.Contains("PREVIEW LEVEL  50", screen);
            Assert.True(game.Click("Choose specialization"));
            Assert.Contains("CHOOSE PATH FOR SLOT 3", game.Screen());
            Assert.True(game.Click("Path · Odin · Wanderer"));
            Assert.Contains("Odin · Wanderer", game.Screen());
            // Slot 3 on screen is index 2 in the saved specializations array, which now holds 2.
            Assert.Equal(2, JsonUtility.FromJson<TalentPlan>(PlayerPrefs.GetString("RUNEWARD.CoreMenus.v01.TalentPlan", "")).specializations[2]);
            var hud = Game.Find<TravelHud>();
            // The level's "−" is the highest one on the journal page.
            void Lower()
            {
                // Orders by world y, highest first, so the top minus button on the page is the one
                // pressed.
                var minus = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Where(b => b.name == "−" && b.transform.parent.name == "Journal contents")
                    .OrderByDescending(b => b.transform.position.y).First();
                MouseOver((RectTransform)minus.transform);
                game.Press(KeyCode.Mouse0);
            }
            Lower();
            Assert.Contains("PREVIEW LEVEL  49", game.Screen());
            Assert.Contains("Unlocks at 50", game.Screen());
            while (hud.talentPlan.level > 29) Lower();
            // After 21 presses, from 50 down to 29, the slot that unlocks at 30 closes and Thor ·
            // Stormcaller is gone.
            Assert.Contains("Unlocks at 30", game.Screen());
            Assert.DoesNotContain("Thor · Stormcaller", game.Screen());
            // A Hammerer row makes the resource readout show Rage beside Mana.
            Assert.True(game.Click("Mjolnir Leap"));
            game.Wait(0.1f);
            Assert.Contains("Rage 0 / 100", game.Screen());
            var saved = JsonUtility.FromJson<TalentPlan>(PlayerPrefs.GetString("RUNEWARD.CoreMenus.v01.TalentPlan", ""));
            // The plan saved after the click keeps level 29 and choice 0 in the first row.
            Assert.Equal(29, saved.level);
            Assert.Equal(0, saved.choices[0]);
            while (hud.talentPlan.level > 9) Lower();
            // Another 20 presses take the level to 9, below the first unlock at 10.
            Assert.Contains("Unlocks at 10", game.Screen());
            Assert.DoesNotContain("Thor · Hammerer", game.Screen());
        }

        [Fact]
        public void HudWindowsOpenCloseAndShowTheirPages()
        {
            using var game = ChapterV();
            int isolated = -1;
            void Count(ScriptableRenderContext context, Camera camera)
            {
                // The count stays -1 if the portrait camera never renders, which fails the check
                // below.
                if (camera.name == "New Viking portrait camera") isolated = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Count(r => r.gameObject.layer == 28);
            }
            // The handler is removed in the finally below, so the static pipeline event stops
            // calling it once the test ends.
            RenderPipelineManager.beginCameraRendering += Count;
            try
            {
                game.Wait(0.1f);
                // The portrait camera sees the hero's parts on layer 28 only while it renders.
                Assert.True(isolated > 0);
                Assert.DoesNotContain(Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None), r => r.gameObject.layer == 28);
            }
            finally { RenderPipelineManager.beginCameraRendering -= Count; }
            game.Press(KeyCode.C);
            Assert.Contains("VIKING · CHARACTER", game.Screen());
            Assert.Contains("Mana  100   Rage  0", game.Screen());
            MouseOver((RectTransform)GameObject.Find("Equipment slot · Weapon").transform);
            // Hovering the weapon slot shows its tooltip.
            Assert.Contains("Twinwolf Runeblade · Two-handed weapon", game.Screen());
            game.Press(KeyCode.B);
            Assert.Contains("BACKPACK", game.Screen());
            // B replaces the character page with the backpack instead of stacking them.
            Assert.DoesNotContain("VIKING · CHARACTER", game.Screen());
            game.Press(KeyCode.P);
            Assert.Contains("SPELLBOOK", game.Screen());
            game.Press(KeyCode.O);
            Assert.Contains("COMPANIONS", game.Screen());
            game.Press(KeyCode.M);
            Assert.Contains("WORLD ATLAS", game.Screen());
            Assert.True(game.Click("Show cold biomes"));
            Assert.Contains("Hide cold biomes", game.Screen());
            // The atlas toggle is saved as 1.
            Assert.Equal(1, PlayerPrefs.GetInt("Saltrock.ColdMap.v01", 0));
            // Esc closes one layer at a time, then opens the game menu.
            game.Press(KeyCode.Escape);
            Assert.DoesNotContain("WORLD ATLAS", game.Screen());
            game.Press(KeyCode.Escape);
            Assert.Contains("CONTROLS & JOURNEY", game.Screen());
            game.Press(KeyCode.Escape);
            Assert.DoesNotContain("CONTROLS & JOURNEY", game.Screen());
            game.Press(KeyCode.Return);
            Assert.True(TravelHud.Typing);
            // The typed newline sends the line, and sending also closes the chat.
            HostInput.Type("skaal\n");
            game.Wait(0.1f);
            Assert.Contains("You: skaal", game.Screen());
            Assert.False(TravelHud.Typing);
            // The Enter key that sends a line also leaves the chat.
            game.Press(KeyCode.Return);
            HostInput.Type("skaal");
            game.Press(KeyCode.Return);
            Assert.False(TravelHud.Typing);
        }

        [Fact]
        public void QuestTrackerAndJournalWorkOffline()
        {
            using var game = ChapterV();
            Assert.Contains("No tracked quests", game.Screen());
            game.Press(KeyCode.L);
            var screen = game.Screen();
            Assert.Contains("QUEST JOURNAL", screen);
            // Offline the journal offers the realm connection instead of contracts to accept.
            Assert.Contains("SALTROCK · SHARED REALM", screen);
            Assert.DoesNotContain("Accept nearby", screen);
            game.Press(KeyCode.L);
            // A second L closes the journal.
            Assert.DoesNotContain("QUEST JOURNAL", game.Screen());
        }
    }
}
