/*
 * Plays the ChapterV scene and the quarry region offline through the Game driver. World waits for
 * the blockout banner, then polls SharedWorldBootstrap.Ready for up to ten seconds and fails with
 * its failure text. Region waits for the same banner and polls TravelControls.Ready instead. The
 * skiff tests delete the save file first, so no skiff from an earlier run is restored. The restore
 * test needs the file written by its first game to survive into the second.
 */
using System.IO;
using Host;
using MeldeMex.LorbeVia.RegionV7;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>RegionV7 "Saltrock Online" offline: the ChapterV scene's local entry, one test per job.</summary>
    public sealed class ChapterVTests
    {
        /// <summary>
        /// Resolved from the parent of Application.dataPath; GetFullPath folds the ".." away.
        /// </summary>
        static string SkiffSave => Path.GetFullPath(Path.Combine(Application.dataPath, "../AssetsRaw/SaltrockRegion/v07/LocalSave/owned-skiff.json"));
        static Transform Hero => Game.Find<MeldeMex.ExplorerController>().transform;
        static TravelControls Controls => Game.Find<TravelControls>();

        /// <summary>The ChapterV scene run until the shared world's local entry is ready.</summary>
        public static Game World()
        {
            var game = new Game(Scenes.ChapterV);
            game.WaitFor("SALTROCK TUNDRA · BLOCKOUT", 20f);
            for (int i = 0; i < 100 && !Game.Find<SharedWorldBootstrap>().Ready; i++) game.Wait(0.1f);
            Assert.True(Game.Find<SharedWorldBootstrap>().Ready, Game.Find<SharedWorldBootstrap>().failure);
            game.Wait(1f);
            return game;
        }

        [Fact]
        public void WalkSwimDiveAndBirdsEyeWhileCellsStream()
        {
            using var game = new Game(Scenes.ChapterV);
            Assert.Contains("Loading Saltrock regional detail...", game.Screen());
            game.WaitFor("SALTROCK TUNDRA · BLOCKOUT", 20f);
            var world = Game.Find<RegionWorld>();
            Assert.Equal(81, world.loadedCount);
            var start = Hero.position;
            game.Hold(KeyCode.D, 1f);
            game.Hold(KeyCode.W, 2f);
            // One second of D, then two of W, must end 6 to 9 m from the start in a straight line.
            Assert.InRange(Vector3.Distance(start, Hero.position), 6f, 9f);
            game.Hold(KeyCode.W, 12f);
            Assert.True(Controls.swimming, "the hero walked from the beach into the sea");
            game.Hold(KeyCode.X, 3f);
            Assert.True(Controls.submerged);
            // X dives for three seconds, and the breath readout must show within one more.
            game.WaitFor("BREATH · ", 1f);
            game.Press(KeyCode.V);
            game.Wait(1f);
            Assert.True(Controls.cameraControl.BirdsEye);
            Assert.True(Camera.main.transform.position.y - Hero.position.y > 60f, "the camera looks down from high above");
        }

        [Fact]
        public void SpaceInTheAirOpensTheIronwingGlider()
        {
            using var game = World();
            Controls.Teleport(Hero.position + new Vector3(0f, 40f, 0f));
            // Space comes 0.3 s after the hero is lifted 40 m, while still in the air.
            game.Wait(0.3f);
            game.Press(KeyCode.Space);
            game.Wait(0.5f);
            Assert.True(Controls.Gliding);
            Assert.True(Controls.gliderPose.Canopy.gameObject.activeSelf, "the Ironwing canopy shows");
            var from = Hero.position;
            game.Wait(2f);
            var flight = Hero.position - from;
            Assert.InRange(new Vector2(flight.x, flight.z).magnitude, 16f, 24f);
            // Two seconds of gliding must cover 16 to 24 m across, 8 to 12 m a second, while
            // dropping only 3 to 7 m.
            Assert.InRange(flight.y, -7f, -3f);
        }

        [Fact]
        public void WolfMountAndSkiffBoarding()
        {
            // Deleting the save lets the assert below prove this run wrote it, and keeps an older
            // skiff from being restored.
            if (File.Exists(SkiffSave)) File.Delete(SkiffSave);
            using var game = World();
            var vehicles = Game.Find<TravelVehicles>();
            game.Press(KeyCode.Z);
            game.WaitFor("Mounted. Space or Z dismounts", 3f);
            game.Press(KeyCode.Space);
            Assert.Equal(TravelVehicles.Mode.OnFoot, vehicles.mode);
            game.Hold(KeyCode.D, 1f);
            game.Hold(KeyCode.W, 6f);
            game.Press(KeyCode.R);
            game.WaitFor("Your skiff is nearby. Right-click its hull to board.", 2f);
            Assert.True(File.Exists(SkiffSave));
            // The pointer aims at a point 0.3 m above the boat's origin, on the hull the prompt
            // names.
            var point = Camera.main.WorldToScreenPoint(vehicles.boat.transform.position + Vector3.up * 0.3f);
            game.Driver.Mouse(point.x, point.y);
            game.Press(KeyCode.Mouse1);
            // Fourteen seconds leave time to reach the skiff and board it before the mode is read.
            game.Wait(14f);
            Assert.Equal(TravelVehicles.Mode.Rowing, vehicles.mode);
            game.Press(KeyCode.Space);
            game.Wait(0.5f);
            Assert.Equal(TravelVehicles.Mode.OnFoot, vehicles.mode);
        }

        [Fact]
        public void CampWarmsTheHeroInsideItsCircle()
        {
            using var game = World();
            game.Press(KeyCode.F);
            var camp = Controls.hud.camping;
            Assert.True(camp.Placing);
            game.Press(KeyCode.F);
            // The first F starts placing and the second lights the camp; the message explains a
            // refusal.
            Assert.True(camp.Camp, camp.Message);
            Assert.Contains("Camp lit · stay inside the gold circle to warm up", game.Screen());
            game.Wait(1f);
            game.Press(KeyCode.F);
            game.WaitFor("You are warming up", 2f);
        }

        [Fact]
        public void GodModeFliesAndRefusesOfflineTeleports()
        {
            using var game = World();
            var heroAt = Hero.position;
            game.Press(KeyCode.G);
            game.WaitFor("GOD MODE · free flight", 1f);
            var camera = Camera.main.transform;
            var from = camera.position;
            game.Hold(KeyCode.W, 1f);
            // One second of W moves the free camera over 150 m while the hero stays within 0.5 m.
            Assert.True(Vector3.Distance(from, camera.position) > 150f, "free flight moves at 240 m/s");
            Assert.True(Vector3.Distance(heroAt, Hero.position) < 0.5f, "the hero stays put");
            // Screen y counts up from the bottom, so this points a third of the way up, below the
            // centre.
            game.Driver.Mouse(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 3f);
            game.Press(KeyCode.Mouse2);
            game.WaitFor("Only a connected playtest operator can teleport online", 1f);
            game.Press(KeyCode.G);
            game.WaitFor("Returning to player", 1f);
            game.Wait(3f);
            Assert.DoesNotContain("GOD MODE · free flight", game.Screen());
        }

        [Fact]
        public void TourLiftAndMine()
        {
            using var game = World();
            // No region soundtrack runs in this scene, unlike in the quarry region tested below.
            Assert.Null(Game.Find<Fenvetor.SaltrockAudio.V2.RegionAmbientMusic>());

            var lift = Game.Find<QuarryLift>();
            game.Press(KeyCode.F8);
            game.WaitFor("REGION REVIEW DESTINATIONS", 1f);
            Assert.True(game.Click("Valorakk Harbor"));
            game.Wait(4f);
            // Four seconds after the harbour is chosen, the hero must be within 3 m of layout spot
            // 7.
            Assert.True(Vector3.Distance(RegionLayout.Spot(7), Hero.position) < 3f);

            Controls.Teleport(lift.car.position + Vector3.up * 0.1f);
            game.WaitFor("Quarry lift · boarding", 2f);
            // The wait is the lift's dwell plus its travel time plus one second; with, say, lower
            // 0, upper 30, speed 5 and dwell 2, that is 2 + 6 + 1 = 9 s.
            game.Wait(lift.dwell + (lift.upper - lift.lower) / lift.speed + 1f);
            Assert.Equal(1, lift.arrivals);
            // Exactly one arrival, and the hero has ridden to the top, from 0.2 m below to 0.5 m
            // above upper.
            Assert.InRange(Hero.position.y, lift.upper - 0.2f, lift.upper + 0.5f);

            var mine = Game.Find<MineInteriorRegion>().transform.position;
            Controls.Teleport(mine + new Vector3(0f, -3.5f, 0f));
            game.Wait(1.5f);
            Assert.False(Controls.swimming, "water is ignored inside the mine");
            Assert.InRange(Hero.position.y, -4.2f, -3.8f);
        }

        // ---- the region on its own (Saltrock_Region_Quarry): the local entry, no shared-world bootstrap ----

        /// <summary>The quarry region run until its travel controls are ready.</summary>
        static Game Region()
        {
            var game = new Game(Scenes.RegionQuarryName);
            game.WaitFor("SALTROCK TUNDRA · BLOCKOUT", 20f);
            // Polls for up to ten seconds with no assert, then waits one more second before the
            // test goes on.
            for (int i = 0; i < 100 && !Controls.Ready; i++) game.Wait(0.1f);
            game.Wait(1f);
            return game;
        }

        [Fact]
        public void TheRegionPlaysTheQuarrySoundtrack()
        {
            using var game = Region();
            // The game is started by name, but the active scene reports its path.
            Assert.Equal(Scenes.RegionQuarry, SceneManager.GetActiveScene().path);
            var music = Game.Find<Fenvetor.SaltrockAudio.V2.RegionAmbientMusic>();
            // The checks use Unity's object truth test, which is false for null or destroyed
            // objects; the message falls back when no music exists.
            Assert.True(music && music.Source && music.Source.isPlaying, music ? music.Error : "no soundtrack");
        }

        [Fact]
        public void TheSkiffLeftOnTheShoreIsBackWhenTheRegionStartsAgain()
        {
            if (File.Exists(SkiffSave)) File.Delete(SkiffSave);
            Vector3 left;
            using (var game = Region())
            {
                game.Hold(KeyCode.D, 1f);
                game.Hold(KeyCode.W, 6f);
                game.Press(KeyCode.R);
                game.WaitFor("Your skiff is nearby. Right-click its hull to board.", 2f);
                left = Game.Find<TravelVehicles>().boat.transform.position;
            }
            using var again = Region();
            // The second game must restore the skiff from the save within a second, within 0.1 m
            // of where it was left.
            again.WaitFor("Your saved skiff and cargo are restored.", 1f);
            Assert.True(Vector3.Distance(left, Game.Find<TravelVehicles>().boat.transform.position) < 0.1f);
        }

        [Fact]
        public void GodModesMiddleClickMovesTheHeroThere()
        {
            using var game = Region();
            var heroAt = Hero.position;
            game.Press(KeyCode.G);
            game.Hold(KeyCode.E, 0.2f);
            game.Driver.Mouse(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height * 0.28f);
            game.Press(KeyCode.Mouse2);
            game.Wait(3f);
            var god = RegionGodMode.Current;
            Assert.True(god.LastTeleportSucceeded, god.TeleportMessage);
            Assert.True(Vector3.Distance(god.LastTeleportPoint, Hero.position) < 2f);
            // Success, a landing within 2 m of the recorded point and a move of over 30 m must all
            // hold.
            Assert.True(Vector3.Distance(heroAt, Hero.position) > 30f, "the hero moved to the clicked point");
        }

        [Fact]
        public void TheRealmPageConnectsToTheLocalRealm()
        {
            // The local realm service starts before the game, and the realm page then shows its
            // address.
            RealmTests.StartLocal();
            using var game = Region();
            game.Press(KeyCode.O);
            game.WaitFor("Local service · 127.0.0.1:2770", 2f);
            // Four hex digits from a new Guid give each run a fresh character name; the command
            // must return an empty string.
            Assert.Equal("", game.Driver.Execute("type Character Sigrun" + System.Guid.NewGuid().ToString("N").Substring(0, 4)));
            Assert.True(game.Click("Connect"));
            game.WaitFor("· local persistent realm", 10f);
            Assert.Equal("http://127.0.0.1:2770", MeldeMex.LorbeVia.RegionV7.RealmV1.SaltrockRealm.Endpoint);
            Assert.NotEqual("", PlayerPrefs.GetString("VALDEVIK.SaltrockRealm.v01.Profile"));
        }
    }
}
