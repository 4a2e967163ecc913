/*
 * Runs the same jobs against each region version's scene, finding its objects by type through
 * Scenes.RegionType and reading them as dynamic. Region deletes the version's local save before
 * loading, unless asked to keep it, and returns once the banner shows and the travel controls are
 * ready. The skiff test relies on that save: it writes one, reloads with keepSave to check the
 * boat is rebuilt, and deletes it in a finally. Helpers move time through game waits, and
 * HoldUntil keeps a key down until a condition holds.
 */
using System.IO;
using System.Linq;
using Host;
using MeldeMex;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The Saltrock Tundra blockouts RegionV1 … RegionV6: one test per job,
    /// run for each version that has it. The versions share class names, so their objects are read
    /// through dynamic.</summary>
    public sealed class RegionTests
    {
        /// <summary>
        /// Every version runs the All tests; god mode is tested on all of them except version 1.
        /// </summary>
        public static TheoryData<int> All => new TheoryData<int> { 1, 2, 3, 4, 5, 6 };
        public static TheoryData<int> WithGodMode => new TheoryData<int> { 2, 3, 4, 5, 6 };

        /// <summary>
        /// The save lives beside the project's Assets folder, under
        /// AssetsRaw/SaltrockRegion/v0{v}/LocalSave; v 3 gives v03.
        /// </summary>
        static string SavePath(int v) => Path.GetFullPath(Path.Combine(Application.dataPath, $"../AssetsRaw/SaltrockRegion/v0{v}/LocalSave/owned-skiff.json"));

        /// <summary>Removes the version's save folder (the save, its .previous copy) and the emptied folders above it.</summary>
        static void ForgetSave(int v)
        {
            // Two GetDirectoryName steps lead from the save file up to the v0N folder, which is
            // deleted with everything in it.
            var folder = Path.GetDirectoryName(Path.GetDirectoryName(SavePath(v)));
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // Walks upward only while the folder is named SaltrockRegion or AssetsRaw, deleting
            // each one only if it is empty; the first other name ends the walk, so nothing above
            // AssetsRaw is touched.
            for (var up = Path.GetDirectoryName(folder); Path.GetFileName(up) is "SaltrockRegion" or "AssetsRaw"; up = Path.GetDirectoryName(up))
                if (Directory.Exists(up) && Directory.GetFileSystemEntries(up).Length == 0) Directory.Delete(up);
        }

        /// <summary>The version's scene with no saved skiff, run until the travel controls are ready.</summary>
        static Game Region(int v, bool keepSave = false)
        {
            // keepSave is used only to reload a scene whose save must survive.
            if (!keepSave) ForgetSave(v);
            var game = new Game("RegionV" + v);
            game.WaitFor("SALTROCK TUNDRA · BLOCKOUT", 20f);
            // The controls must already report Ready when the banner appears; the half second
            // after that lets the scene settle.
            Assert.True(Find(v, "TravelControls").Ready);
            game.Wait(0.5f);
            return game;
        }

        /// <summary>
        /// Scenes.RegionType maps the version and the type name to that version's type, and dynamic
        /// lets the same member names be used across versions.
        /// </summary>
        static dynamic Find(int v, string type) => Object.FindAnyObjectByType(Scenes.RegionType(v, type));
        /// <summary>
        /// The hero is found through MeldeMex.ExplorerController, the same type in every version.
        /// </summary>
        static Transform Hero => Game.Find<MeldeMex.ExplorerController>().transform;

        [Theory, MemberData(nameof(All))]
        public void WalkStreamsTheRegionAroundTheHero(int v)
        {
            // Built directly rather than through Region, so the loading text can be seen before
            // the banner; this also leaves any save in place.
            var game = new Game("RegionV" + v);
            using (game)
            {
                Assert.Contains("Loading Saltrock regional detail...", game.Screen());
                game.WaitFor("SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations", 20f);
                var world = Find(v, "RegionWorld");
                // Once the banner shows, the world must report exactly 81 loaded cells and the
                // loading text must be gone.
                Assert.Equal(81, (int)world.loadedCount);
                Assert.DoesNotContain("Loading Saltrock regional detail...", game.Screen());
                var start = Hero.position;
                game.Hold(KeyCode.W, 1f);
                // One second of W moves the hero 3–5 m; after KeypadDivide the same hold moves it
                // only 1–2.2 m.
                Assert.InRange(Vector3.Distance(start, Hero.position), 3f, 5f);
                game.Press(KeyCode.KeypadDivide);
                start = Hero.position;
                game.Hold(KeyCode.W, 1f);
                Assert.InRange(Vector3.Distance(start, Hero.position), 1f, 2.2f);
                var controls = Find(v, "TravelControls");
                bool third = controls.third;
                game.Press(KeyCode.F6);
                // F6 must flip the third-person flag whichever way it started.
                Assert.NotEqual(third, (bool)controls.third);
            }
        }

        [Theory, MemberData(nameof(All))]
        public void VTogglesTheBirdsEyeCamera(int v)
        {
            using var game = Region(v);
            game.Press(KeyCode.V);
            game.Wait(0.6f);
            var camera = Camera.main.transform;
            Assert.True(Find(v, "TravelControls").cameraControl.BirdsEye);
            // Bird's-eye puts the camera more than 60 m above the hero, and toggling back brings
            // it within 20 m.
            Assert.True(camera.position.y - Hero.position.y > 60f, "the camera looks down from high above");
            game.Press(KeyCode.V);
            game.Wait(0.6f);
            Assert.True(camera.position.y - Hero.position.y < 20f);
        }

        [Theory, MemberData(nameof(All))]
        public void TourWarpsToADestinationAndUnloadsTheOldCells(int v)
        {
            using var game = Region(v);
            var world = Find(v, "RegionWorld");
            // Maps the hero's spawn position to its cell scene path, so the scene can be checked
            // for unloading after the warp.
            string spawnCell = ((TundraMapDefinition)world.map).chunkScenes[Cell(Hero.position)];
            game.Press(KeyCode.F8);
            game.WaitFor("REGION REVIEW DESTINATIONS");
            Assert.True(game.Click("Valorakk Harbor"));
            game.Wait(4f);
            var layout = Scenes.RegionType(v, "RegionLayout");
            // The layout's static Spot(7) is called by reflection; after four seconds the hero
            // must stand within 2 m of it in the ground plane.
            var target = (Vector3)layout.GetMethod("Spot").Invoke(null, new object[] { 7 });
            Assert.True(Vector3.Distance(new Vector3(target.x, 0, target.z), new Vector3(Hero.position.x, 0, Hero.position.z)) < 2f);
            // The spawn cell must be unloaded, and the cell under the hero's new position must be
            // loaded.
            Assert.False(SceneManager.GetSceneByPath(spawnCell).isLoaded);
            Assert.True(SceneManager.GetSceneByPath(((TundraMapDefinition)world.map).chunkScenes[Cell(Hero.position)]).isLoaded);
        }

        /// <summary>Holds the key until the condition holds (true) or the game time runs out (false).</summary>
        static bool HoldUntil(Game game, KeyCode key, System.Func<bool> done, float seconds)
        {
            // Polls every 0.25 s, so seconds 4 allows at most 16 waits. It returns true when the
            // loop ended early or when done holds at the end, and the short wait after release
            // lets the key-up take effect.
            game.Driver.Down(key, true);
            float t = 0f;
            for (; t < seconds && !done(); t += 0.25f) game.Wait(0.25f);
            game.Driver.Down(key, false);
            game.Wait(0.05f);
            return t < seconds || done();
        }

        /// <summary>
        /// Shifts coordinates by 2000 and splits them into 100 m cells, 40 to a row, with z picking
        /// the row; x -1950, z -1850 gives column 0, row 1, so cell 40.
        /// </summary>
        static int Cell(Vector3 p) => Mathf.FloorToInt((p.z + 2000f) / 100f) * 40 + Mathf.FloorToInt((p.x + 2000f) / 100f);

        [Theory, MemberData(nameof(All))]
        public void SwimDiveAndHoldBreath(int v)
        {
            using var game = Region(v);
            var controls = Find(v, "TravelControls");
            // Walking right first brings the hero to the shore, and W then has up to 10 s to reach
            // swimming.
            game.Hold(KeyCode.D, 1f);
            Assert.True(HoldUntil(game, KeyCode.W, () => (bool)controls.swimming, 10f), "the hero walked from the shore into the sea");
            Assert.True(HoldUntil(game, KeyCode.X, () => (bool)controls.submerged, 4f), "X dives");
            // The extra half second with X keeps the hero under until the breath gauge shows.
            game.Hold(KeyCode.X, 0.5f);
            game.WaitFor("BREATH · ");
            var breath = controls.breath;
            Assert.True((float)breath.remaining < 60f);
            // Draining the gauge to half a second makes it empty during the following three-second
            // wait, which must cost health.
            breath.remaining = 0.5f;
            float health = Game.Find<MeldeMex.ExplorerController>().Health;
            game.Wait(3f);
            Assert.True(Game.Find<MeldeMex.ExplorerController>().Health < health, "an empty breath gauge hurts");
            // Two seconds of Space must surface the hero; one more second at the surface must
            // refill breath above 10.
            game.Hold(KeyCode.Space, 2f);
            Assert.False((bool)controls.submerged);
            game.Wait(1f);
            Assert.True((float)breath.remaining > 10f, "breath refills at the surface");
        }

        [Theory, MemberData(nameof(WithGodMode))]
        public void GodModeFliesAndReturnsToTheHero(int v)
        {
            using var game = Region(v);
            var heroAt = Hero.position;
            game.Press(KeyCode.G);
            game.WaitFor("GOD MODE · free flight");
            var camera = Camera.main.transform;
            var from = camera.position;
            game.Hold(KeyCode.W, 1f);
            // One second of W must move the free-flying camera more than 150 m while the hero
            // stays within 0.5 m.
            Assert.True(Vector3.Distance(from, camera.position) > 150f, "free flight moves at 240 m/s");
            Assert.True(Vector3.Distance(heroAt, Hero.position) < 0.5f, "the hero stays put");
            game.Press(KeyCode.G);
            game.WaitFor("Returning to player — loading nearby terrain", 2f);
            game.Wait(3f);
            Assert.DoesNotContain("GOD MODE · free flight", game.Screen());
            // After G and the reload wait, the camera must be back within 30 m of the hero.
            Assert.True(Vector3.Distance(camera.position, Hero.position) < 30f);
        }

        [Theory, MemberData(nameof(All))]
        public void WolfAndSkiffWithASavedBoat(int v)
        {
            // The finally deletes the save even when an assert fails, so later tests load without
            // it.
            try
            {
                Vector3 left;
                using (var game = Region(v))
                {
                    var vehicles = Find(v, "TravelVehicles");
                    game.Press(KeyCode.Z);
                    game.WaitFor("Mounted. Z dismounts", 3f);
                    game.Press(KeyCode.Z);
                    Assert.Equal("OnFoot", vehicles.mode.ToString());
                    game.Hold(KeyCode.D, 1f); // face the sea, so the skiff is summoned bow out
                    game.Press(KeyCode.R);
                    game.WaitFor("Your skiff is nearby. Right-click its hull to board.", 1f);
                    // Summoning the skiff must already have written the save file.
                    Assert.True(File.Exists(SavePath(v)));
                    var boat = (Component)vehicles.boat;
                    // The click target is the renderer named Hull on layer 29; its bounds' centre
                    // is projected to the screen each time it is clicked.
                    var hull = boat.GetComponentsInChildren<Renderer>().First(r => r.name == "Hull" && r.gameObject.layer == 29);
                    void RightClickHull()
                    {
                        var point = Camera.main.WorldToScreenPoint(hull.bounds.center);
                        // A positive depth means the hull lies in front of the camera, so the
                        // click can land on it.
                        Assert.True(point.z > 0f, "the hull is in view");
                        game.Driver.Mouse(point.x, point.y);
                        game.Press(KeyCode.Mouse1);
                    }
                    // The sea lies behind the camera: a left drag of 1000 pixels turns the view half round.
                    game.Driver.Mouse(300f, 540f);
                    game.Driver.Down(KeyCode.Mouse0, true);
                    game.Driver.Mouse(1300f, 540f);
                    game.Driver.Down(KeyCode.Mouse0, false);
                    game.Wait(0.1f);
                    RightClickHull();
                    game.WaitFor("Boarding skiff — stay still for ten seconds.", 8f);
                    // Escape during boarding must cancel it, so the second right-click starts a
                    // fresh ten-second boarding.
                    game.Press(KeyCode.Escape);
                    Assert.Contains("Boarding cancelled.", game.Screen());
                    game.Press(KeyCode.Escape); // closes the controls window the first Escape opened
                    RightClickHull();
                    game.WaitFor("Boarding skiff — stay still for ten seconds.", 1f);
                    game.Wait(9.5f);
                    // At 9.5 s the mode is still Boarding, and 0.6 s later, past ten seconds, it
                    // must be Rowing.
                    Assert.Equal("Boarding", vehicles.mode.ToString());
                    game.Wait(0.6f);
                    Assert.Equal("Rowing", vehicles.mode.ToString());
                    var moored = boat.transform.position;
                    game.Hold(KeyCode.W, 2f);
                    Assert.True(Vector3.Distance(moored, boat.transform.position) > 1f, "the oars move the skiff");
                    Assert.True(game.Click("CARGO"));
                    Assert.Contains("Your skiff's hold is empty.", game.Screen());
                    Assert.Contains("Local cargo save is active.", game.Screen());
                    Assert.True(game.Click("Leave · Space"));
                    Assert.Equal("OnFoot", vehicles.mode.ToString());
                    // The position where the skiff was left is kept for comparison after the
                    // reload.
                    left = boat.transform.position;
                }
                using (var again = Region(v, keepSave: true))
                {
                    var boat = (Component)Find(v, "TravelVehicles").boat;
                    // With keepSave the reloaded scene must rebuild the skiff within 0.01 m of
                    // that spot.
                    Assert.True(boat && Vector3.Distance(left, boat.transform.position) < 0.01f, "the saved skiff is rebuilt where it was left");
                }
            }
            finally { ForgetSave(v); }
        }

        [Theory, MemberData(nameof(All))]
        public void HudWindowsOpenWithTheirKeys(int v)
        {
            using var game = Region(v);
            var screen = game.Screen();
            Assert.Contains("No tracked quests", screen);
            game.Press(KeyCode.C);
            Assert.Contains("VIKING • EQUIPMENT", game.Screen());
            Assert.Contains("Twinwolf Runeblade", game.Screen());
            game.Press(KeyCode.Escape);
            // The first Escape closes the equipment window and the second opens the controls
            // window, which the assert expects.
            game.Press(KeyCode.Escape);
            Assert.Contains("CONTROLS", game.Screen());
            // Each window's title must be absent before its key and present after it, and Escape
            // closes it again before the next one.
            foreach (var (key, title) in new[] { (KeyCode.B, "BACKPACK"), (KeyCode.P, "SPELLBOOK"), (KeyCode.O, "SOCIAL"), (KeyCode.M, "WORLD ATLAS") })
            {
                Assert.DoesNotContain(title, game.Screen());
                game.Press(key);
                Assert.Contains(title, game.Screen());
                game.Press(KeyCode.Escape);
            }
            game.Press(KeyCode.Return);
            // The newline in the typed text sends the line, which must show as "You: hello north".
            HostInput.Type("hello north\n");
            game.WaitFor("You: hello north", 1f);
            // The Enter key that sends a line also leaves the chat, so the hotkeys answer again.
            game.Press(KeyCode.Return);
            HostInput.Type("skaal");
            game.Press(KeyCode.Return);
            game.Press(KeyCode.M);
            // The atlas opening on M proves the hotkeys answer again after the chat line.
            Assert.Contains("WORLD ATLAS", game.Screen());
        }

        [Theory, MemberData(nameof(All))]
        public void ActionBarCastsWithTheCodesNotices(int v)
        {
            using var game = Region(v);
            // Slot 2 casts Frost nova, while slot 1 is refused with the general unavailable
            // notice.
            game.Press(KeyCode.Alpha2);
            game.WaitFor("Frost nova", 1f);
            game.Press(KeyCode.Alpha1);
            game.WaitFor("Ability unavailable — check target, resource or cooldown", 1f);
            // After Die, casting is refused with the revive notice; casting slot 8 directly
            // reports an empty slot.
            Find(v, "TravelControls").Die();
            game.Press(KeyCode.Alpha2);
            game.WaitFor("Revive before using abilities", 1f);
            Find(v, "TravelHud").Cast(8);
            game.WaitFor("Empty action slot", 1f);
        }

        [Theory, MemberData(nameof(All))]
        public void SurvivalEnvironmentFoliageAndMine(int v)
        {
            int errors = 0;
            // Counts logged errors and exceptions during the test, and the finally removes the
            // callback so later tests are not counted.
            Application.LogCallback count = (text, stack, type) => { if (type == LogType.Error || type == LogType.Exception) errors++; };
            Application.logMessageReceived += count;
            try
            {
                using var game = Region(v);
                game.WaitFor("Cold · ", 2f);
                Assert.Contains("Hunger · ", game.Screen());
                Assert.Contains("Survival preview", game.Screen());
                var environment = Find(v, "RegionEnvironment");
                Assert.True(environment.Ready);
                Assert.True(((Component)environment.cozy).gameObject.activeInHierarchy);
                var clock = Object.FindAnyObjectByType<DistantLands.Cozy.CozyTimeModule>();
                float time = (float)clock.currentTime;
                game.Wait(2f);
                // The Cozy time module's current time must have changed after two seconds of game
                // time.
                Assert.NotEqual(time, (float)clock.currentTime);
                var mine = ((Component)Find(v, "MineInteriorRegion")).transform.position;
                // The hero is teleported 3.5 m below the mine region's transform and must settle
                // at a height between -4.2 and -3.8 without swimming.
                Find(v, "TravelControls").Teleport(mine + new Vector3(0f, -3.5f, 0f));
                game.Wait(1.5f);
                Assert.False((bool)Find(v, "TravelControls").swimming, "water is ignored inside the mine");
                Assert.InRange(Hero.position.y, -4.2f, -3.8f);
                // Any error or exception logged while this scene ran fails the test.
                Assert.Equal(0, errors);
            }
            finally { Application.logMessageReceived -= count; }
        }
    }
}
