using System.Linq;
using Host;
using MeldeMex;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The old quest prototype "Vale do Musgo" and the tundra map preview.</summary>
    public sealed class PrototypeTests
    {
        /// <summary>Walk to the guide and talk (E), let the guardian come and cut it down (Space),
        /// take the relic and reach the exit arch: the objective runs through its five steps.</summary>
        [Fact]
        public void TheQuestRunsFromGuideToExitArch()
        {
            using var game = new Game(Scenes.ValeDoMusgo);
            Assert.Contains("OBJETIVO  •  Encontre a guia na clareira", game.Screen());
            Assert.Contains("❤  100 / 100", game.Screen());
            game.Hold(KeyCode.W, 1.2f);
            Assert.Contains("[E] Interagir", game.Screen());
            game.Press(KeyCode.E);
            Assert.Contains("OBJETIVO  •  Derrote o guardião nas ruínas", game.Screen());
            Assert.Contains("A relíquia espera nas ruínas", game.Screen());
            // In reach of the guardian, which closes in and strikes once every 1.8 s.
            game.Hold(KeyCode.W, 3f);
            game.Wait(3f);
            Assert.Contains("❤  87 / 100", game.Screen());
            for (int i = 0; i < 3; i++)
            {
                game.Press(KeyCode.Space);
                game.Wait(0.8f);
            }
            Assert.Contains("OBJETIVO  •  Colete a relíquia", game.WaitFor("Guardião derrotado!", 1f));
            game.Hold(KeyCode.W, 3.5f);
            game.Press(KeyCode.E);
            Assert.Contains("OBJETIVO  •  Alcance o arco de saída", game.Screen());
            // The taken relic offers itself no more.
            Assert.DoesNotContain("[E] Interagir", game.Screen());
            game.Hold(KeyCode.W, 4.5f);
            game.Press(KeyCode.E);
            var screen = game.Screen();
            Assert.Contains("OBJETIVO  •  Jornada concluída", screen);
            Assert.Contains("Jornada concluída — obrigado por explorar o Vale do Musgo!", screen);
            // Once finished the hero stands still.
            var at = Game.Find<HeroController>().transform.position;
            game.Hold(KeyCode.W, 0.5f);
            Assert.Equal(at, Game.Find<HeroController>().transform.position);
        }

        /// <summary>On a touch screen: the stick walks the hero, the buttons talk and swing.</summary>
        [Fact]
        public void TouchStickAndButtonsPlay()
        {
            using var game = new Game(Scenes.ValeDoMusgo);
            game.Driver.Mouse(160f, 240f);
            game.Hold(KeyCode.Mouse0, 1.5f);
            Assert.InRange(Game.Find<HeroController>().transform.position.z, 3.6f, 4f);
            Assert.True(game.Click("Interagir"));
            Assert.Contains("OBJETIVO  •  Derrote o guardião nas ruínas", game.Screen());
            HostScreen.Click("Atacar");
            game.Wait(0.05f);
            Assert.True(Game.Find<HeroController>().IsAttacking);
        }

        /// <summary>The relic and the exit refuse until their step is reached.</summary>
        [Fact]
        public void RelicAndExitWaitForTheirStep()
        {
            using var game = new Game(Scenes.ValeDoMusgo);
            var relic = Object.FindObjectsByType<ProximityAction>(FindObjectsSortMode.None).First(a => a.kind == ProximityAction.ActionKind.Relic);
            Game.Find<HeroController>().transform.position = relic.transform.position + Vector3.back;
            game.Wait(0.1f);
            game.Press(KeyCode.E);
            Assert.InRange(Vector3.Distance(Game.Find<HeroController>().transform.position, relic.transform.position), 0f, 2.4f);
            Assert.False(PrototypeGame.Instance.HasRelic);
            Assert.True(relic.gameObject.activeSelf);
            var exit = Object.FindObjectsByType<ProximityAction>(FindObjectsSortMode.None).First(a => a.kind == ProximityAction.ActionKind.Exit);
            Game.Find<HeroController>().transform.position = exit.transform.position + Vector3.back;
            game.Wait(0.1f);
            game.Press(KeyCode.E);
            Assert.False(PrototypeGame.Instance.Finished);
            Assert.Contains("OBJETIVO  •  Encontre a guia na clareira", game.Screen());
        }

        /// <summary>The preview loads every chunk scene of its map, shows its line and flies with
        /// WASD, Q/E, Shift and the right mouse button.</summary>
        [Fact]
        public void PreviewLoadsEveryChunkAndFlies()
        {
            using var game = new Game(Scenes.TundraPreview);
            string ready = null;
            Application.LogCallback log = (text, trace, type) => { if (text.StartsWith("TUNDRA_PREVIEW_READY")) ready = text; };
            Application.logMessageReceived += log;
            game.Wait(0.3f);
            Application.logMessageReceived -= log;
            Assert.Equal("TUNDRA_PREVIEW_READY: 2 chunks loaded.", ready);
            Assert.Contains("SaltrockDemoMap  |  2 chunks", game.Screen());
            // Each chunk stands at its place on the map, the arena's west of the first cell.
            var chunks = Object.FindObjectsByType<TundraChunk>(FindObjectsSortMode.None).OrderBy(c => c.transform.position.x).ToArray();
            Assert.Equal(2, chunks.Length);
            Assert.Equal(new Vector3(-400f, 0f, -100f), chunks[1].transform.position);
            Assert.Equal(new Vector3(100f, 0f, 0f), chunks[1].transform.position - chunks[0].transform.position);
            Assert.Equal(new Vector2Int(0, 0), chunks[1].cell);
            Assert.True(SceneManager.GetSceneByName("Saltrock_Chunk_1_0").isLoaded);
            var camera = Game.Find<TundraWorldPreview>().surveyCamera.transform;
            var start = camera.position;
            game.Hold(KeyCode.E, 1f);
            Assert.InRange(camera.position.y - start.y, 21f, 24f);
            start = camera.position;
            game.Driver.Down(KeyCode.LeftShift, true);
            game.Hold(KeyCode.W, 1f);
            game.Driver.Down(KeyCode.LeftShift, false);
            Assert.InRange(Vector3.Distance(start, camera.position), 64f, 68f);
            var look = camera.rotation;
            game.Driver.Down(KeyCode.Mouse1, true);
            game.Driver.Mouse(500f, 300f);
            game.Driver.Mouse(600f, 300f);
            game.Driver.Down(KeyCode.Mouse1, false);
            Assert.NotEqual(look, camera.rotation);
        }
    }
}
