/*
 * Drives the ChapterV world offline through its F9 panel and checks what the lighting study and
 * the weather events report, both on screen and in their fields. Each test builds the world with
 * ChapterVTests.World, presses F9, then clicks panel labels and waits for status text. TestAge
 * fields are written directly between waits, and visibility and move scale are read only after
 * those waits have run frames.
 */
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.LightingV1;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>RegionV7 time of day, weather, mist and weather events offline, in the ChapterV scene.</summary>
    public sealed class LightingTests
    {
        [Fact]
        public void PanelSetsTimeWeatherAndVisibilityAndF7Compares()
        {
            using var game = ChapterVTests.World();
            var study = Game.Find<LightingWeatherStudy>();
            game.Press(KeyCode.F9);
            game.WaitFor("SALTROCK · LIGHTING & WEATHER", 1f);
            Assert.True(game.Click("Dusk"));
            game.WaitFor("B: local lighting study · 18:00", 1f);
            Assert.True(game.Click("Snow"));
            game.WaitFor("Snow · light", 1f);
            var air = study.weatherAir;
            Assert.InRange(air.VisibilityMetres, 400f, 651f);
            // A TestAge of 60 followed by a 5.5 s wait takes the snow from light to heavy, so
            // visibility must drop from the 400–651 m of light snow to 74–80 m.
            air.TestAge = 60f;
            game.Wait(5.5f);
            game.WaitFor("Snow · heavy snowfall", 1f);
            Assert.InRange(air.VisibilityMetres, 74f, 80f);
            Assert.True(game.Click("Clear"));
            game.WaitFor("Local mist · wind and clouds", 1f);
            // A TestAge of -1 and another 5.5 s wait after Clear must bring visibility back up to
            // 640–650.1 m.
            air.TestAge = -1f;
            game.Wait(5.5f);
            Assert.InRange(air.VisibilityMetres, 640f, 650.1f);
            game.Press(KeyCode.F7);
            game.WaitFor("A: original fixed-time presentation", 1f);
            // F7 toggles the comparison: the first press must show the fixed-time presentation and
            // report the baseline restored, and the second returns to the study.
            Assert.True(study.Original && study.BaselineRestored);
            game.Press(KeyCode.F7);
            game.WaitFor("B: local lighting study", 1f);
        }

        [Fact]
        public void WeatherEventsStartWithTheirNoticesAndStop()
        {
            using var game = ChapterVTests.World();
            var events = Game.Find<WeatherEvents>();
            game.Press(KeyCode.F9);
            Assert.True(game.Click("Blizzard"));
            game.WaitFor("Blizzard approaching — find shelter.", 1f);
            // Jumping the event age to 30 takes the blizzard from its warning to the whiteout
            // stage, where visibility must be about 9–12 m and the player's move scale 0.34–0.4.
            events.TestAge = 30f;
            game.WaitFor("Blizzard · whiteout · movement reduced", 1f);
            Assert.InRange(Game.Find<LightingWeatherStudy>().weatherAir.VisibilityMetres, 8.9f, 12f);
            Assert.InRange(StudyCombat.Current.player.environmentMoveScale, 0.34f, 0.4f);
            Assert.True(game.Click("Stop"));
            game.WaitFor("Event stopped. Regular weather restored.", 1f);
            // Stopping the event must put the move scale back to exactly 1, not merely near it.
            Assert.Equal(1f, StudyCombat.Current.player.environmentMoveScale);

            Assert.True(game.Click("Tsunami"));
            game.WaitFor("Sea retreating — reach high ground or ride the surge.", 1f);
            Assert.True(game.Click("Landslide"));
            game.WaitFor("Rockfall", 1f);
            // Ten seconds of frames give the landslide time to drop boulders; the failure message
            // carries the event's message and active state.
            game.Wait(10f);
            Assert.True(events.Impacts > 0, "boulders land: " + events.Message + " " + events.Active);
            Assert.True(game.Click("Tornado"));
            game.WaitFor("Tornado approaching — keep away from the funnel.", 1f);
            game.Wait(9f);
            game.WaitFor("Tornado · strong pull near the funnel", 1f);
        }
    }
}
