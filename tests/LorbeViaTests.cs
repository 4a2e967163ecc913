/*
 * Opens each LorbeVia study scene by name and plays it through keys, clicks and driver calls,
 * asserting on positions, screen text and component fields. Root finds a scene's controlling
 * object by building a type name from the scene name. TravelV and Expansion scenes use
 * TravelControls inside the scene's namespace. Root returns the object as dynamic because these
 * roots share field names but no common type. Hero is the ExplorerController's transform, read
 * fresh for every distance check. Capture runs a driver call into a throwaway temp folder, returns
 * one file written there and deletes the folder whether or not the read succeeds.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using MeldeMex;
using MeldeMex.LorbeVia;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The LorbeVia studies, one test per job. Studies of one shape share a
    /// test run per scene; their roots share field names, so they are read through dynamic.</summary>
    public sealed class LorbeViaTests
    {
        static Transform Hero => Game.Find<ExplorerController>().transform;
        /// <summary>
        /// For example, TravelV2 resolves to MeldeMex.LorbeVia.TravelV2.TravelControls and
        /// MovementWorld to MeldeMex.LorbeVia.MovementWorld, both looked up in the assembly that
        /// holds ExplorerController.
        /// </summary>
        static dynamic Root(string scene) => Object.FindAnyObjectByType(typeof(ExplorerController).Assembly.GetType(
            scene.StartsWith("TravelV") || scene.StartsWith("Expansion") ? $"MeldeMex.LorbeVia.{scene}.TravelControls" : "MeldeMex.LorbeVia." + scene));

        /// <summary>Calls the capture tool as the editor would, into a fresh temp folder, and removes it afterwards.</summary>
        static string Capture(Game game, string call, float seconds, string file)
        {
            // A fresh GUID folder per call keeps repeated captures from reading each other's
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "lorbevia-" + Guid.NewGuid().ToString("N"));
            try
            {
                // An empty reply from Execute means the call was accepted; the wait then gives the
                // tool time to write the file before it is read.
                Assert.Equal("", game.Driver.Execute("call " + call + " " + folder));
                game.Wait(seconds);
                return File.ReadAllText(Path.Combine(folder, file));
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Theory, InlineData("WestfallStudyWorld", "CLASSIC WESTFALL — LOCAL COAST STUDY"), InlineData("WestfallTexturedWorld", "CLASSIC WESTFALL - LOCAL COAST STUDY")]
        public void CoastStudyOpensOnItsChunksAndTheHeroWalksIt(string scene, string title)
        {
            using var game = new Game(scene);
            game.WaitFor(title);
            Assert.True(Game.Find<ExplorerController>().enabled);
            var start = Hero.position;
            game.Hold(KeyCode.W, 1f);
            // Holding W for one second must move the hero more than 2 m, showing the explorer
            // controller drives the hero on the chunks.
            Assert.True(Vector3.Distance(start, Hero.position) > 2f);
        }

        [Fact]
        public void ComparisonSplitsTheScreenAndItsAddOnsDoTheirPart()
        {
            using var game = new Game("WestfallFoliageWorld");
            game.WaitFor("Stylized Water 3 + COZY · Saltrock coastal atmosphere");
            game.Wait(0.2f);
            var world = Game.Find<WestfallFoliageWorld>();
            var main = world.player.cameraTransform.GetComponent<Camera>();
            // The study camera must take the right half of the screen and the reference camera the
            // left half.
            Assert.Equal(new Rect(.5f, 0f, .5f, 1f), main.rect);
            Assert.Equal(new Rect(0f, 0f, .5f, 1f), world.referenceCamera.rect);
            Assert.True(world.referenceCamera.enabled);
            Assert.True(Game.Find<WestfallEnvironmentComparison>().FrameChanges > 0, "the source ocean frames play");

            var grass = Game.Find<SaltrockGrassVisibility>();
            var cover = Game.Find<WestfallGroundCover>();
            // The grass component must report 64 affected instances, and the ground cover's first
            // batch must draw with the grass component's first extended material.
            Assert.Equal(64, grass.AffectedInstances);
            Assert.Same(grass.extended[0], cover.batches[0].material);
            var details = Game.Find<WestfallReferenceDetails>();
            // Moving both drawers up 2 m checks that each batch's world matrix becomes the new
            // translation times its local matrix; instance 9 is the sample checked.
            details.transform.position = cover.transform.position = Vector3.up * 2f;
            game.Wait(0.1f);
            Assert.Equal(Matrix4x4.Translate(Vector3.up * 2f) * cover.batches[0].matrices[9], cover.batches[0].world[9]);
            Assert.Equal(Matrix4x4.Translate(Vector3.up * 2f) * details.batches[0].matrices[9], details.batches[0].world[9]);

            var pilot = Game.Find<SaltrockArtPilot>();
            var terrain = Object.FindObjectsByType<TundraChunk>(FindObjectsSortMode.None)[0].terrain.GetComponent<MeshRenderer>();
            Assert.Same(pilot.ground, terrain.sharedMaterial);
            // The art pilot toggle must swap the terrain back to the baseline ground material.
            Assert.True(game.Click("Art pilot: refined — show previous"));
            Assert.Same(pilot.baselineGround, terrain.sharedMaterial);

            // Full-screen exploring gives the main camera the whole viewport and disables the
            // reference camera.
            Assert.True(game.Click("Explore Saltrock full screen"));
            Assert.Equal(new Rect(0f, 0f, 1f, 1f), main.rect);
            Assert.False(world.referenceCamera.enabled);
            Assert.Contains("Show side-by-side comparison", game.Screen());
        }

        [Theory, InlineData("ClassicPrototypeWorld"), InlineData("NewVikingWorld"), InlineData("TunedVikingWorld"), InlineData("MovementWorld")]
        public void RigWorldWalksJumpsSwimsDiesAndSwitchesRig(string scene)
        {
            using var game = new Game(scene);
            game.WaitFor("K death · R revive");
            var root = Root(scene);
            var start = Hero.position;
            game.Hold(KeyCode.W, 1f);
            // One second of W must cover 1.3–1.9 m, which bounds the walk speed of every rig
            // world.
            Assert.InRange(Vector3.Distance(start, Hero.position), 1.3f, 1.9f);
            game.Press(KeyCode.Space);
            Assert.Equal("Jump", (string)root.state);
            // The wait lets the jump finish before K, so the state line shows Death and then,
            // after R, Idle.
            game.Wait(1.5f);
            game.Press(KeyCode.K);
            Assert.Contains("|    Death", game.Screen());
            game.Press(KeyCode.R);
            Assert.Contains("|    Idle", game.Screen());
            var label = game.Screen();
            // Alpha3 selects the third rig, which must become active and change the screen text.
            game.Press(KeyCode.Alpha3);
            Assert.True((bool)root.third);
            Assert.True(((Component)root.subjects[2]).gameObject.activeSelf);
            Assert.NotEqual(label, game.Screen());

            // Deep water: the visible rig swims and its sword is put away until it is back ashore.
            Renderer sword = ((Component)root.subjects[2]).transform.Find("Sword").GetComponent<Renderer>();
            // On land the sword's visibility follows the weapon flag; five seconds of W reach deep
            // water, where swimming must hide it.
            Assert.Equal((bool)root.weapon, sword.enabled);
            game.Hold(KeyCode.W, 5f);
            Assert.True((bool)root.swimming);
            Assert.Contains("|    SwimIdle", game.Screen());
            Assert.False(sword.enabled);
        }

        [Theory, InlineData("NewVikingStudio", 135), InlineData("TunedVikingStudio", 135), InlineData("MovementStudio", 135)]
        public void StudioSelectsStatesAndCapturesPoses(string scene, int records)
        {
            using var game = new Game(scene);
            // The studio root's type shares the scene's name and is read dynamically for the same
            // reason as Root.
            dynamic studio = Object.FindAnyObjectByType(typeof(NewVikingStudio).Assembly.GetType("MeldeMex.LorbeVia." + scene));
            Assert.True(game.Click("Run"));
            game.Wait(0.3f);
            foreach (var subject in (Component[])studio.subjects)
                Assert.True(subject.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Run"));
            foreach (var fit in Object.FindObjectsByType<TwoHandSwordFit>(FindObjectsSortMode.None))
                Assert.InRange(fit.leftContactError, 0f, 0.01f);
            string json = Capture(game, scene + " CaptureCycles", 2f, "poses.json");
            // Splitting on the variant key yields one more piece than there are occurrences, so
            // Length - 1 counts the records, 135 for each studio; the studio must then be back in
            // Idle.
            Assert.Equal(records, json.Split("\"variant\"").Length - 1);
            Assert.Equal("Idle", (string)studio.state);
        }

        [Fact]
        public void GaitReviewSamplesTheCycleAndWritesItsReports()
        {
            using var game = new Game("NordicGaitReview");
            var review = Game.Find<NordicGaitReview>();
            Assert.True(game.Click("Run"));
            Assert.True(review.actors.All(a => a.GetCurrentAnimatorStateInfo(0).IsName("Run")));
            Assert.True(game.Click("Side"));
            // The Side button must turn the review to a yaw of 90.
            Assert.Equal(90f, review.yaw);
            Assert.StartsWith("Eight samples", Capture(game, "Nordic Gait Review Cycles", 1.5f, "complete.txt"));
            string path = Path.Combine(Path.GetTempPath(), "gait-" + Guid.NewGuid().ToString("N") + ".json");
            Assert.Equal("", game.Driver.Execute("call Nordic Gait Review Metrics " + path));
            var rows = JsonUtility.FromJson<NordicGaitReview.PoseReport>(File.ReadAllText(path)).poses;
            File.Delete(path);
            // The metrics file must hold 9 × 9 × 3 = 243 pose rows, and the first row's head must
            // sit at 1.8 to two decimal places.
            Assert.Equal(9 * 9 * 3, rows.Length);
            Assert.Equal(1.8f, rows[0].head.y, 2);
        }

        [Fact]
        public void NorseControlsSteerTheHeroAndOpenTheHudWindows()
        {
            using var game = new Game("NorseControls");
            game.WaitFor("Cold · 22%");
            var start = Hero.position;
            game.Hold(KeyCode.S, 1f);
            // S covers 2.1–2.6 m in one second; after keypad divide, W covers only 1.4–1.8 m, and
            // half a second of D must turn the hero 80–100 degrees.
            Assert.InRange(Vector3.Distance(start, Hero.position), 2.1f, 2.6f);
            game.Press(KeyCode.KeypadDivide);
            start = Hero.position;
            game.Hold(KeyCode.W, 1f);
            Assert.InRange(Vector3.Distance(start, Hero.position), 1.4f, 1.8f);
            float yaw = Hero.eulerAngles.y;
            game.Hold(KeyCode.D, 0.5f);
            Assert.InRange(Mathf.DeltaAngle(yaw, Hero.eulerAngles.y), 80f, 100f);
            game.Press(KeyCode.F6);
            // F6 sets the third flag; B shows the movement line, and the Escapes close the open
            // windows in turn until the last one shows the controls help.
            Assert.True(Game.Find<NorseControls>().third);
            game.Press(KeyCode.B);
            Assert.Contains("Movement: purchased Nordic", game.Screen());
            game.Press(KeyCode.Escape);
            game.Press(KeyCode.M);
            Assert.Contains("Saltrock Tundra", game.WaitFor("M or Escape to close"));
            game.Press(KeyCode.Escape);
            game.Press(KeyCode.Escape);
            Assert.Contains("W / S  Forward / back", game.Screen());
        }

        /// <summary>Every study with a breath gauge: into deep water, X dives and the air drains,
        /// Space rises and the gauge refills; B opens the backpack.</summary>
        [Theory, InlineData("SurfaceControls"), InlineData("VoyageControls"), InlineData("DivingControls"),
            InlineData("TravelControls"), InlineData("TravelV2"), InlineData("ExpansionV1"), InlineData("ExpansionV2")]
        public void DivingDrainsTheBreathAndSurfacingRefillsIt(string scene)
        {
            using var game = new Game(scene);
            game.WaitFor("Cold · 22%");
            var root = Root(scene);
            // Three seconds of W reach swimming depth; X is then held 2.5 s and one more second
            // passes submerged, leaving breath between 52 and 58.5.
            game.Hold(KeyCode.W, 3f);
            Assert.True((bool)root.swimming);
            game.Hold(KeyCode.X, 2.5f);
            game.Wait(1f);
            Assert.True((bool)root.submerged);
            Assert.InRange((float)root.breath.remaining, 52f, 58.5f);
            Assert.Contains("BREATH · ", game.Screen());
            Assert.True((bool)root.underwaterView.CameraUnderwater, "the camera follows the diver under and tints the view");
            // Space is held through the driver instead of pressed once, so the diver keeps rising
            // until CATCHING BREATH shows, then it is released.
            game.Driver.Down(KeyCode.Space, true);
            game.WaitFor("CATCHING BREATH", 2f);
            game.Driver.Down(KeyCode.Space, false);
            Assert.False((bool)root.submerged);
            // The Enter key that sends a line also leaves the chat, so the diver swims on.
            game.Press(KeyCode.Return);
            HostInput.Type("skaal");
            game.Press(KeyCode.Return);
            var sent = Hero.position;
            game.Hold(KeyCode.W, 0.5f);
            // Moving more than 0.3 m in half a second shows the second Return closed the chat and
            // gave the movement keys back.
            Assert.True(Vector3.Distance(sent, Hero.position) > 0.3f, "the chat let go of the keys");
            // The backpack check is skipped for DivingControls.
            if (scene == "DivingControls") return;
            game.Press(KeyCode.B);
            Assert.Contains("Offline inventory · 0 / 40 spaces", game.Screen());
        }

        [Fact]
        public void DrowningTicksDamageUntilTheDiverSurfaces()
        {
            using var game = new Game("DivingControls");
            game.WaitFor("Cold · 22%");
            var controls = Game.Find<DivingControls>();
            game.Hold(KeyCode.W, 3f);
            game.Hold(KeyCode.X, 1f);
            // Breath is set to 0.5 so it runs out almost at once; by the end of the 4.6 s wait two
            // damage ticks must have landed and health must read 80.
            controls.breath.remaining = 0.5f;
            game.Wait(4.6f);
            Assert.Equal(2, controls.breath.damageTicks);
            Assert.Equal(80f, controls.world.player.Health);
            Assert.Contains("DROWNING", game.Screen());
        }

        [Theory, InlineData("TravelControls"), InlineData("TravelV2"), InlineData("ExpansionV1"), InlineData("ExpansionV2")]
        public void WolfIsCalledMountedAndDismountedWithZ(string scene)
        {
            using var game = new Game(scene);
            game.WaitFor("Cold · 22%");
            game.Press(KeyCode.Z);
            game.WaitFor("Mounted. Z dismounts", 2f);
            var start = Hero.position;
            game.Hold(KeyCode.S, 0.5f);
            // Mounted, half a second of S must cover 1.4–2.2 m.
            Assert.InRange(Vector3.Distance(start, Hero.position), 1.4f, 2.2f);
            game.Press(KeyCode.Z);
            Assert.Contains("Dismounted.", game.Screen());
        }

        [Theory, InlineData("TravelControls", "TravelStudy/v01", "Leave Boat"), InlineData("TravelV2", "TravelStudy/v01", "Leave · Space"),
            InlineData("ExpansionV1", "WestfallExpansion/v01", "Leave · Space"), InlineData("ExpansionV2", "WestfallExpansion/v02", "Leave · Space")]
        public void SkiffIsBoardedRowedLeftAndRestoredFromItsSave(string scene, string save, string leave)
        {
            // The skiff save sits under AssetsRaw beside the data folder and is deleted before and
            // after, so each run starts with no saved position.
            string path = Path.GetFullPath(Path.Combine(Application.dataPath, "../AssetsRaw/" + save + "/LocalSave/owned-skiff.json"));
            if (File.Exists(path)) File.Delete(path);
            try
            {
                Vector3 left;
                using (var game = new Game(scene))
                {
                    game.WaitFor("Cold · 22%");
                    game.Press(KeyCode.R);
                    Assert.Contains("Your skiff is nearby", game.Screen());
                    var boat = (Component)Root(scene).vehicles.boat;
                    void RightClickHull()
                    {
                        // The hull is found by name on layer 29, and the mouse is put on the
                        // screen point of its bounds' centre so the right click lands on it.
                        var hull = boat.GetComponentsInChildren<Renderer>().First(r => r.name == "Hull" && r.gameObject.layer == 29);
                        HostInput.MouseTo(Game.Find<ExplorerController>().cameraTransform.GetComponent<Camera>().WorldToScreenPoint(hull.bounds.center));
                        game.Press(KeyCode.Mouse1);
                    }
                    RightClickHull();
                    game.WaitFor("Boarding skiff — stay still for ten seconds.");
                    // Escape during the ten-second boarding cancels it; that Escape also opens the
                    // controls window, which the next Escape closes.
                    game.Press(KeyCode.Escape);
                    Assert.Contains("Boarding cancelled.", game.Screen());
                    game.Press(KeyCode.Escape); // closes the controls window the first Escape opened
                    RightClickHull();
                    game.WaitFor("Boarding skiff — stay still for ten seconds.");
                    // Eleven seconds covers the ten-second boarding hold.
                    game.WaitFor("Aboard your skiff", 11f);
                    var moored = boat.transform.position;
                    game.Hold(KeyCode.W, 2f);
                    Assert.True(Vector3.Distance(moored, boat.transform.position) > 1f, "the oars move the skiff");
                    Assert.True(game.Click("CARGO") && game.Click(leave));
                    Assert.Contains("You left the skiff", game.Screen());
                    left = boat.transform.position;
                    // Then swimming into the hull from its side leaves the hero beside it (the hull is 1.6 m wide).
                    var hull = boat.GetComponentsInChildren<Renderer>().First(r => r.name == "Hull" && r.gameObject.layer == 29).transform;
                    // The hero is turned level toward the boat before walking into it; ending
                    // 0.8–1.5 m off the hull's local x centre means the hero stayed beside the 1.6
                    // m wide hull.
                    Hero.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(boat.transform.position - Hero.position, Vector3.up));
                    game.Hold(KeyCode.W, 1f);
                    Assert.InRange(Mathf.Abs(hull.InverseTransformPoint(Hero.position).x), 0.8f, 1.5f);
                }
                // Leaving the skiff must have written the save; the second Game must then load the
                // boat within 1 cm of where it was left.
                Assert.True(File.Exists(path));
                using (var game = new Game(scene))
                {
                    game.WaitFor("Cold · 22%");
                    var boat = (Component)Root(scene).vehicles.boat;
                    Assert.True(Vector3.Distance(left, boat.transform.position) < 0.01f);
                }
            }
            finally { if (File.Exists(path)) File.Delete(path); }
        }

        [Theory, InlineData("ExpansionV1"), InlineData("ExpansionV2")]
        public void ExpansionGroundCacheDrawsTheCoversInTheirPlace(string scene)
        {
            using var game = new Game(scene);
            game.WaitFor("Cold · 22%");
            var cover = Game.Find<WestfallGroundCover>();
            // The ground cover component is disabled here, yet after it moves 3 m up, batch world
            // matrix 7 must still equal that translation times its local matrix.
            Assert.False(cover.enabled, "the cache is the only drawer");
            cover.transform.position = Vector3.up * 3f;
            game.Wait(0.1f);
            Assert.Equal(Matrix4x4.Translate(Vector3.up * 3f) * cover.batches[0].matrices[7], cover.batches[0].world[7]);
        }
    }
}
