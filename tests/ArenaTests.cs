/*
 * Plays the offline demo arena through the Game driver. Each test builds a game with Arena, waits
 * for the world-loaded message, then feeds keys, clicks, mouse moves and typed text, polling with
 * Until where an action takes time. It checks the hero, the camera, static counters, PlayerPrefs
 * and the text game.Screen() returns. ControlStyle.Mode is static and outlives a game, so Arena
 * sets it and tests that switch it set Priston back.
 */
using System;
using System.Linq;
using Host;
using MeldeMex;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The core arena game offline in MeldeMex_Demo: the hero, the spells, the
    /// waves, death, the HUD windows, the chunk world and the scene's ambience.</summary>
    public sealed class ArenaTests
    {
        // The control style is cached by the game across runs, so each run sets the default itself.
        static Game Arena()
        {
            var game = new Game(Scenes.Demo);
            // Assigned after the Game is built, so this is the style in force when the test's
            // first input arrives.
            ControlStyle.Mode = ControlMode.Priston;
            return game;
        }

        static ExplorerController Hero => Game.Find<ExplorerController>();

        /// <summary>
        /// Horizontal distance: the difference is projected onto the ground plane, dropping height,
        /// so a = (3, 5, 4) and b = (0, 0, 0) give 5, not about 7.07.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;

        static void Until(Game game, Func<bool> done, string what, float seconds = 5f)
        {
            // Time is counted in frames of Driver.FrameTime fed to the game, so the limit is game
            // time; the final assert checks done once more and prints the screen text if it still
            // fails.
            for (float t = 0f; t < seconds && !done(); t += Driver.FrameTime) game.Wait(Driver.FrameTime);
            Assert.True(done(), what + "; the screen reads:\n" + game.Screen());
        }

        [Fact]
        public void HeroWalksRunsGoesWhereClickedAndTheStyleChangesControls()
        {
            using var game = Arena();
            game.WaitFor("Mundo carregado");
            var start = Hero.transform.position;
            game.Hold(KeyCode.W, 1f);
            float walked = Flat(Hero.transform.position, start);
            // One second of W must cover 6 to 7.5 m, so the walk speed lies in that range per
            // second.
            Assert.InRange(walked, 6f, 7.5f);
            start = Hero.transform.position;
            // The shift key stays down through the next Hold until it is released below; running
            // must then cover 11 to 13.5 m in one second.
            game.Driver.Down(KeyCode.LeftShift, true);
            game.Hold(KeyCode.W, 1f);
            game.Driver.Down(KeyCode.LeftShift, false);
            Assert.InRange(Flat(Hero.transform.position, start), 11f, 13.5f);

            // A click on the ground walks there behind the marker.
            var goal = Hero.transform.position + new Vector3(-6f, 0f, -4f);
            // Put on the y = 0 plane, so the screen point taken from it is the ground spot the
            // click should hit.
            goal.y = 0f;
            HostInput.MouseTo(Camera.main.WorldToScreenPoint(goal));
            game.Press(KeyCode.Mouse0);
            Assert.NotNull(Game.Find<ClickMarker>());
            Until(game, () => Flat(Hero.transform.position, goal) < 0.5f, "the hero reaches the clicked point");

            var view = Game.Find<ExplorerCamera>();
            float yaw = view.yaw, distance = view.distance;
            game.Hold(KeyCode.RightArrow, 0.5f);
            // Half a second of the right arrow must turn the view by more than 40 degrees, over 80
            // degrees a second.
            Assert.True(view.yaw > yaw + 40f, "the arrows orbit the camera");
            game.Driver.Scroll(2f);
            game.Wait(0.1f);
            Assert.True(view.distance < distance, "the wheel zooms in");

            game.Press(KeyCode.P);
            Assert.True(game.Click("WoW"));
            game.WaitFor("BOTÃO DIREITO gira câmera e herói");
            Assert.Equal((int)ControlMode.WoW, PlayerPrefs.GetInt("cv.controlStyle"));
            game.Press(KeyCode.P);
            // WoW steering: A turns the hero in place.
            var at = Hero.transform.position;
            float facing = Hero.transform.eulerAngles.y;
            game.Hold(KeyCode.A, 0.5f);
            // The hero must stay within 0.1 m yet turn by over 60 degrees; DeltaAngle takes the
            // short way round, so 350 to 20 counts as 30.
            Assert.True(Flat(Hero.transform.position, at) < 0.1f && Mathf.Abs(Mathf.DeltaAngle(facing, Hero.transform.eulerAngles.y)) > 60f);
            ControlStyle.Mode = ControlMode.Priston;
        }

        [Fact]
        public void SpellsSpendManaKeepCooldownsAndNeedATargetInReach()
        {
            using var game = Arena();
            game.WaitFor("Mundo carregado");
            // Far from the guardians: the nearest stands 31–39 m away.
            Hero.PlaceAt(new Vector3(0f, 0.1f, -17f), 0f);
            game.Press(KeyCode.Tab);
            Assert.NotNull(Hero.Target);
            // Out of reach the cast is refused with the distance message and spends nothing, so
            // mana stays at 100.
            game.Press(KeyCode.Alpha1);
            game.WaitFor("Alvo distante — aproxime-se");
            Assert.Equal(100f, Hero.Mana);

            Hero.PlaceAt(Vector3.up * 0.1f, 0f);
            game.Press(KeyCode.Space);
            Assert.InRange(Hero.Mana, 94f, 95f);
            Assert.True(Hero.Cooldown > 0f);
            game.Press(KeyCode.E);
            game.WaitFor("TEMPESTADE ARCANA");
            Assert.InRange(Hero.HealCooldown, 19f, 20f);
            game.Press(KeyCode.Q);
            game.WaitFor("PORTAL ARCANO");
            // Space, E and Q together must leave 14 to 16 of the 100 mana, Space alone having cost
            // 5 to 6.
            Assert.InRange(Hero.Mana, 14f, 16f);
            game.Press(KeyCode.Alpha3);
            game.WaitFor("Mana insuficiente");
            Assert.Equal(0f, Hero.ThunderCooldown);
            float mana = Hero.Mana;
            game.Wait(1f);
            Assert.InRange(Hero.Mana - mana, 5.5f, 6.5f);

            game.Press(KeyCode.Escape);
            Assert.Null(Hero.Target);
            game.WaitFor("Alvo liberado");
            // Taming and riding ask for the server.
            game.Press(KeyCode.F);
            game.WaitFor("Domar só funciona online");
            game.Press(KeyCode.Z);
            game.WaitFor("Montaria só funciona online");
        }

        [Fact]
        public void ClearingAWaveScoresAndStartsTheNextLevelAfterThePause()
        {
            using var game = Arena();
            game.WaitFor("Mundo carregado");
            // Each mob in the scene takes 1000 damage, which kills all three guardians at once;
            // the score check works out to 100 points each.
            foreach (var mob in UnityEngine.Object.FindObjectsByType<ExplorationMob>(FindObjectsSortMode.None)) mob.TakeDamage(1000f);
            game.WaitFor("LEVEL UP!", 2f);
            game.WaitFor("3 / 3 guardiões");
            Assert.Equal(300, ExplorationMob.Score);
            Assert.Equal(3, ExplorationMob.Defeated);
            // After 3.5 s the level is still 1, and within two more seconds level 2 starts with
            // five enemies, so the pause ends between those times.
            game.Wait(3.5f);
            Assert.Equal(1, Hero.Level);
            game.WaitFor("Level 2 iniciado", 2f);
            Assert.Equal(5, Hero.EnemyCount);
            Assert.Equal(5, Hero.AliveCount);
        }

        [Fact]
        public void DeathWaitsForRAndAFallBelowTheWorldComesBack()
        {
            using var game = Arena();
            game.WaitFor("Mundo carregado");
            Hero.TakeDamage(150f);
            game.WaitFor("VOCÊ FOI DERROTADO");
            game.WaitFor("Você foi derrotado. Pressione R.");
            game.Hold(KeyCode.W, 0.5f);
            Assert.False(Hero.IsAlive);
            game.Press(KeyCode.R);
            Assert.Equal(100f, Hero.Health);
            game.WaitFor("LEVEL 1 — ");

            Hero.PlaceAt(new Vector3(5f, -30f, 5f), 0f);
            game.Wait(0.2f);
            // Dropped 30 m under the world, the hero must be back above y = -1 near the spawn
            // within 0.2 s.
            Assert.True(Hero.transform.position.y > -1f && Flat(Hero.transform.position, Vector3.zero) < 1f, "back at the spawn");
        }

        [Fact]
        public void WindowsChatAndMapFollowTheHero()
        {
            using var game = Arena();
            game.WaitFor("Mundo carregado");
            game.Press(KeyCode.B);
            game.WaitFor("Sua mochila está vazia");
            game.Press(KeyCode.C);
            Hero.TakeDamage(30f);
            game.WaitFor("VIDA  70 / 100");
            game.WaitFor("\n70 / 100\n");
            Assert.DoesNotContain("Sua mochila está vazia", game.Screen());
            game.Press(KeyCode.Escape);
            Assert.DoesNotContain("VIDA  70", game.Screen());
            game.Press(KeyCode.P);
            game.WaitFor("AJUSTES");
            Assert.True(game.Click("Som: ligado"));
            Assert.Equal(0f, AudioListener.volume);
            game.WaitFor("Som: desligado");
            Assert.True(game.Click("Som: desligado"));
            Hero.PlaceAt(new Vector3(3f, 0.1f, 3f), 0f);
            Assert.True(game.Click("Reiniciar (R)"));
            Assert.True(Flat(Hero.transform.position, Vector3.zero) < 0.5f);
            Assert.DoesNotContain("AJUSTES", game.Screen());

            // F6 compares the close camera with the earlier, farther one.
            game.Press(KeyCode.F6);
            game.WaitFor("Câmera: anterior · F6", 1f);
            Assert.Equal(16f, Camera.main.GetComponent<ExplorerCamera>().distance);

            // The map is the one orthographic camera; Single throws if there are none or several.
            var map = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c.orthographic);
            float size = map.orthographicSize;
            game.Press(KeyCode.M);
            Assert.NotEqual(size, map.orthographicSize);

            game.Press(KeyCode.Return);
            HostInput.Type("olá arena\n");
            game.Wait(0.1f);
            // The newline in the typed text sends the line, which the chat shows after a closing
            // bracket.
            game.WaitFor("] olá arena");
            game.Press(KeyCode.Return);
            HostInput.Type("rascunho");
            game.Wait(0.1f);
            // Escape drops the unsent draft, and B must then open the backpack, so keys reach the
            // game again.
            game.Press(KeyCode.Escape);
            game.Press(KeyCode.B);
            Assert.DoesNotContain("rascunho", game.Screen());
            game.WaitFor("Sua mochila está vazia");
        }

        [Fact]
        public void ChunkWorldLoadsAroundTheHeroAndWallsTheEdge()
        {
            using var game = Arena();
            var world = Game.Find<DemoChunkWorld>();
            game.WaitFor("Mundo carregado — siga a trilha a leste para a tundra");
            Assert.True(world.Ready);
            Assert.Null(world.Error);
            Assert.Equal(2, world.LoadedCount);
            var chunk = Game.Find<TundraChunk>();
            Assert.Equal(world.OriginFor(Scenes.DemoMap().chunkScenes[0]), chunk.transform.position);
            Assert.True(world.ReadyAt(chunk.transform.position + new Vector3(50f, 0f, 50f)));
            Assert.False(world.ReadyAt(new Vector3(-80f, 0f, 0f)));
            // The east trail leads through the opened gate onto the chunk; the wall stands at the map's edge.
            Hero.PlaceAt(new Vector3(44f, 0.1f, -25f), 90f);
            ControlStyle.Mode = ControlMode.Zelda;
            Game.Find<ExplorerCamera>().yaw = 90f;
            game.Hold(KeyCode.W, 2f);
            Assert.InRange(Hero.transform.position.x, 54f, 60f);
            // Starting from x = 44 and moving east, two seconds end between 54 and 60 with the
            // feet at ground height, so the trail through the gate carries the hero.
            Assert.InRange(Hero.transform.position.y, -0.1f, 0.1f);
            Hero.PlaceAt(new Vector3(144f, 0.1f, -25f), 90f);
            game.Hold(KeyCode.W, 2f);
            // The style is put back before the assert, so a failure doesn't leave Zelda set.
            ControlStyle.Mode = ControlMode.Priston;
            // From x = 144, two seconds of W gain at most 6 m, against at least 10 on the open
            // trail, so the wall stops the hero.
            Assert.InRange(Hero.transform.position.x, 145f, 150f);
        }

        [Fact]
        public void AmbienceRunsWithTheHero()
        {
            using var game = Arena();
            game.WaitFor("Mundo carregado");
            var audio = Game.Find<ArenaAudio>();
            Assert.True(audio.Ready, "the procedural music plays");
            var media = Game.Find<ArenaMedia>();
            Assert.Equal(media.cursorBasic, Cursor.texture);
            var mob = Game.Find<ExplorationMob>();
            HostInput.MouseTo(Camera.main.WorldToScreenPoint(mob.AimPoint));
            game.Wait(0.1f);
            Assert.Equal(media.cursorAttack, Cursor.texture);

            game.Press(KeyCode.Alpha6);
            game.WaitFor("ORBE DE LUZ");
            game.Wait(0.5f);
            var wisp = Game.Find<LightWisp>();
            Assert.True(LightWisp.Strength > 0.9f);
            Assert.True(Vector3.Distance(wisp.transform.position, Hero.transform.position) < 4f);

            Assert.Equal(12, Game.Find<FishSchool>().transform.childCount);
            Assert.NotNull(Camera.main.transform.Find("FogQuad"));
            Assert.NotNull(Game.Find<WaterShadowMapCapture>());
            Assert.True(GameObject.Find("Offline Content").activeSelf);
            // The expected yaw goes through the same Euler conversion as the hero's, and the two
            // are compared to one decimal place.
            Assert.Equal(Quaternion.Euler(0f, 90f, 0f).eulerAngles.y, Hero.transform.eulerAngles.y, 1);
        }
    }
}
