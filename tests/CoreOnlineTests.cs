using System;
using System.Linq;
using Host;
using MeldeMex;
using MeldeMex.Net;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The core game online: this run signs in through the login scene and enters
    /// MeldeMex_Demo; the other player is a plain client of the same server (OtherPlayer).</summary>
    [Collection(ServerFixture.Collection)]
    public sealed class CoreOnlineTests : IDisposable
    {
        readonly ServerFixture server;

        public CoreOnlineTests(ServerFixture server)
        {
            this.server = server;
            server.Up();
        }

        // The signed-in session is the game's static state; later runs start signed out.
        public void Dispose() => NetSession.Clear();

        // Character names are unique on the server and letters only, so each run makes its own.
        static string Unique(string stem)
        {
            var random = new System.Random();
            return stem + new string(Enumerable.Range(0, 6).Select(_ => (char)('a' + random.Next(26))).ToArray());
        }

        /// <summary>A new account and character made through MeldeMex_Login, as a new player does, up to ENTRAR.</summary>
        static Game SignUpAndChoose(string name)
        {
            var game = new Game(Scenes.Login);
            game.WaitFor("CRIAR CONTA");
            Typed(game, name.ToLowerInvariant() + "@example.com");
            game.Press(KeyCode.Tab);
            Typed(game, "segredo123");
            game.Click("CRIAR CONTA");
            game.WaitFor("ESCOLHA SEU PERSONAGEM");
            game.WaitFor("Sua jornada começa aqui");
            Typed(game, name + "\n");
            game.WaitFor("ENTRAR COM " + name.ToUpperInvariant());
            return game;
        }

        static Game EnterOnline(string name)
        {
            var game = SignUpAndChoose(name);
            Assert.True(game.Click("ENTRAR COM " + name.ToUpperInvariant()));
            // The notice lasts until newer chat lines push it out, so it is looked for every frame.
            Until(game, () => game.Screen().Contains("Conectando ao servidor..."), "the chat says it is connecting", 10f);
            game.WaitFor("Online em arena como " + name + ".");
            return game;
        }

        static void Typed(Game game, string text)
        {
            HostInput.Type(text);
            game.Wait(0.1f);
        }

        static RemotePlayer Remote(string name) =>
            UnityEngine.Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None).FirstOrDefault(r => r.DisplayName == name);

        // Frame by frame until done; the servers answer in real time, so it gives up only once that much game time
        // and that much real time have passed.
        static void Until(Game game, Func<bool> done, string what, float seconds = 5f)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (float t = 0f; !done() && (t < seconds || clock.Elapsed.TotalSeconds < seconds); t += Driver.FrameTime)
            {
                game.Wait(Driver.FrameTime);
                if (t >= seconds) System.Threading.Thread.Sleep(1);
            }
            Assert.True(done(), what + "; the screen reads:\n" + game.Screen());
        }

        [Fact]
        public void BothOnlineSeeEachOtherMove()
        {
            using var other = OtherPlayer.SignUp(Unique("Bruna")).Join();
            other.Move(4f, 6f);
            string name = Unique("Caio");
            using var game = EnterOnline(name);
            Assert.True(Game.Find<NetworkWorld>().gameObject == Driver.Player().gameObject, "NetworkWorld sits on the hero");
            var screen = game.WaitFor("JOGADORES ONLINE  ·  2");
            Assert.Contains(other.Name, screen);
            Assert.Contains(name, screen);

            RemotePlayer remote = null;
            Until(game, () => (remote = Remote(other.Name)) != null, "the other player appears");
            Assert.Contains(other.Name, remote.GetComponentInChildren<TextMeshPro>().text);
            Assert.True(Vector3.Distance(remote.transform.position, new Vector3(4f, 0f, 6f)) < 0.5f);
            other.Move(10f, 12f, 90f);
            Until(game, () => Vector3.Distance(remote.transform.position, new Vector3(10f, 0f, 12f)) < 0.3f, "the other player walks");
            // The other sees this player in the room's state with its name.
            Until(game, () => other.Room.State.players.Any(p => p.Value.name == name), "this player is in the other's state");
        }

        [Fact]
        public void ChatReachesBothWays()
        {
            using var other = OtherPlayer.SignUp(Unique("Dora")).Join();
            string name = Unique("Enzo");
            using var game = EnterOnline(name);
            other.Chat("Bom dia, viajante");
            game.WaitFor("Bom dia, viajante");
            Assert.Contains("[" + other.Name + "]", game.Screen());

            game.Press(KeyCode.Return);
            Typed(game, "Olá, " + other.Name + "\n");
            Until(game, () => other.Chats.Any(c => c.from == name && c.text == "Olá, " + other.Name && c.channel == "Geral"), "the other gets the chat");
            game.WaitFor("Olá, " + other.Name);
        }

        [Fact]
        public void CastsAreSeenByTheOther()
        {
            using var other = OtherPlayer.SignUp(Unique("Fabi")).Join();
            other.Move(3f, 4f);
            string name = Unique("Gil");
            using var game = EnterOnline(name);
            Until(game, () => Remote(other.Name) != null, "the other player appears");

            // The other's bolt flies here as a VisualBolt.
            other.Cast("bolt", 0f, 0f, 12f);
            Until(game, () => Game.Find<VisualBolt>() != null, "a remote bolt flies");
            Assert.Equal("Remote bolt", Game.Find<VisualBolt>().name);

            // This player's nova reaches the other.
            game.Press(KeyCode.Alpha2);
            Until(game, () => other.Casts.Any(c => c.spell == "nova"), "the other sees the nova");
        }

        [Fact]
        public void BagEquipAndUnequipFollowTheServer()
        {
            string name = Unique("Hugo");
            using var game = EnterOnline(name);
            game.WaitFor("Mochila atualizada.");
            game.Press(KeyCode.C);
            // The vitals and experience the server sent (offline the experience reads "—").
            game.WaitFor("VIDA  100 / 100");
            game.WaitFor("EXPERIÊNCIA  0 / 500");
            game.WaitFor("vazio");
            game.Press(KeyCode.B);
            game.WaitFor("Espaços  2 /");

            Assert.True(game.Click("Bag slot"), "the first bag slot is clickable");
            Until(game, () => NetworkWorld.Equipment?.weapon == "apprentice_staff", "the staff is worn");
            game.WaitFor("Espaços  1 /");
            game.Press(KeyCode.C);
            game.WaitFor("Cajado de aprendiz");

            Assert.True(game.Click("Equip slot"), "the weapon slot is clickable");
            Until(game, () => NetworkWorld.Equipment?.weapon == "", "the staff is back in the bag");
            Assert.Equal(2, NetworkWorld.InventoryItems.Length);
        }

        [Fact]
        public void ServerDownPlaysOffline()
        {
            string name = Unique("Iris");
            using var game = SignUpAndChoose(name);
            server.Down();
            try
            {
                game.Click("ENTRAR COM " + name.ToUpperInvariant());
                var screen = game.WaitFor("Não deu para entrar online: ");
                Assert.Contains("— jogando offline.", screen);
                game.Wait(0.2f);
                Assert.Null(NetworkWorld.Instance);
                Assert.False(NetworkWorld.Active);
                Assert.Equal(Scenes.Demo, SceneManager.GetActiveScene().name);
            }
            finally
            {
                server.Up();
            }
        }

        [Fact]
        public void PassageLoadsTheNextTile()
        {
            string name = Unique("Joao");
            using var game = EnterOnline(name);
            var gate = GameObject.Find("Passage t11-t21");
            Assert.NotNull(gate);
            var wall = gate.GetComponent<BoxCollider>();
            Assert.True(wall.enabled, "the passage is closed while the next tile is away");
            Assert.False(SceneManager.GetSceneByName("MeldeMex_Tile_21").isLoaded);

            // Up to the passage's mouth, then east through it.
            Walk(game, new Vector3(40f, 0f, gate.transform.position.z));
            Until(game, () => SceneManager.GetSceneByName("MeldeMex_Tile_21").isLoaded, "the next tile loads");
            Until(game, () => !wall.enabled, "the passage opens");
            Walk(game, new Vector3(60f, 0f, gate.transform.position.z));
            Assert.True(Driver.Player().position.x > 55f, "the hero went through: " + game.Screen());
            Assert.Equal(Scenes.Demo, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TamedMonsterIsRiddenAndLeft()
        {
            using var game = EnterOnline(Unique("Lia"));
            // The nearest guardian is the home tile's dragon: F refuses it at full health, an ice orb weakens it on the server.
            var hero = Driver.Player();
            game.Press(KeyCode.Tab);
            var dragon = hero.GetComponent<ExplorerController>().Target;
            Assert.Equal("t11:nightmare", dragon.NetworkId);
            game.Press(KeyCode.F);
            game.WaitFor("Enfraqueça o dragão: 100% de vida");
            game.Press(KeyCode.Alpha4);
            Until(game, () => dragon.Health == 37f, "the server's hit reaches the dragon");
            game.Press(KeyCode.F);
            game.WaitFor("Dragão do Pesadelo agora é sua montaria");
            Until(game, () => NetworkWorld.OwnedMount == "nightmare", "the server keeps the tamed mount");

            game.Press(KeyCode.Z);
            Until(game, () => NetworkWorld.Riding && Game.Find<MountRider>().Mounted, "the hero mounts");
            Assert.Equal(hero, Game.Find<MountRider>().transform);
            Assert.NotNull(hero.Find("Mount nightmare"));
            Assert.InRange(hero.Find("Model").localPosition.y, 1.2f, 1.4f);
            game.Press(KeyCode.Z);
            Until(game, () => !NetworkWorld.Riding && !Game.Find<MountRider>().Mounted, "Z gets off");
            Assert.Null(hero.Find("Mount nightmare"));
        }

        /// <summary>A monster the other has hurt shows, on joining, the health the server holds.</summary>
        [Fact]
        public void AJoiningPlayerSeesTheMonstersHealthTheServerHolds()
        {
            using var other = OtherPlayer.SignUp(Unique("Nina")).Join();
            // The other's ice orb at the home tile's cyclops, where the guardian stands.
            other.Cast("ice", -12f, 0.1f, 18f, "t11:cyclops");
            using var game = EnterOnline(Unique("Otto"));
            var cyclops = UnityEngine.Object.FindObjectsByType<ExplorationMob>(FindObjectsSortMode.None).First(m => m.NetworkId == "t11:cyclops");
            Until(game, () => cyclops.Health == 37f, "the cyclops shows the server's 37");
        }

        // Steps with the movement keys, a quarter second at a time, towards a point on the ground.
        static void Walk(Game game, Vector3 to, float seconds = 30f)
        {
            for (float t = 0f; t < seconds; t += 0.25f)
            {
                var offset = to - Driver.Player().position;
                offset.y = 0f;
                if (offset.magnitude < 1.5f) return;
                var key = Mathf.Abs(offset.x) > Mathf.Abs(offset.z)
                    ? (offset.x > 0f ? KeyCode.D : KeyCode.A)
                    : (offset.z > 0f ? KeyCode.W : KeyCode.S);
                game.Hold(key, 0.25f);
            }
            Assert.Fail("the hero never reached " + to + "; the screen reads:\n" + game.Screen());
        }
    }
}
