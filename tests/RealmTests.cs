using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Colyseus;
using Host;
using MeldeMex.LorbeVia.RegionV7;
using MeldeMex.LorbeVia.RegionV7.LightingV1;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using UnityEngine;
using Valdevik.NativeWorld;
using Xunit;

namespace Tests
{
    /// <summary>The Saltrock realm online (issue 30) and its shared world controls (issue 31 job 3): the game in ChapterV
    /// and a second adventurer, a plain client of the same "saltrock" room joined as SaltrockRealm joins it.</summary>
    [Collection(ServerFixture.Collection)]
    public sealed class RealmTests : IDisposable
    {
        readonly ServerFixture server;

        public RealmTests(ServerFixture server)
        {
            this.server = server;
            server.Up();
            var spawn = Scenes.ChapterVSpawn();
            StandIn.Server.Rooms.Spawn = (spawn.x, spawn.y, spawn.z);
        }

        public void Dispose() => StandIn.Server.Rooms.Spawn = (0, 0, 0);

        sealed class Peer : IDisposable
        {
            public readonly string Name, Id;
            readonly RealmConnection room;
            readonly List<string> chats = new List<string>();
            public volatile RealmSnapshot Last;

            public Peer(string url, string name)
            {
                var profile = StandIn.Server.Store.AddLocalProfile(name + Guid.NewGuid().ToString("N").Substring(0, 4));
                (Name, Id) = (profile.Name, profile.Id);
                // Joined off the engine's thread, so its handlers run on the socket's own thread.
                room = Task.Run(async () =>
                {
                    var r = await RealmConnection.Join(new Client(url), true, new Dictionary<string, object> { ["protocol"] = 4, ["token"] = profile.Token, ["delta"] = true });
                    r.OnMessage<string>("chat", raw => { lock (chats) chats.Add(raw); });
                    r.Observe(s => Last = s);
                    return r;
                }).GetAwaiter().GetResult();
            }

            public void Send(string type, object message) => Task.Run(() => room.Send(type, message)).GetAwaiter().GetResult();
            public void Command(string type, params (string key, object value)[] args) =>
                Send("command", args.Append(("id", "p" + Environment.TickCount)).Append(("type", type)).ToDictionary(a => a.Item1, a => a.Item2));
            public string Chats { get { lock (chats) return string.Join("\n", chats); } }
            public void Dispose() => Task.Run(() => room.Leave()).GetAwaiter().GetResult();
        }

        static string RealmUrl => ServerFixture.Setting("VALDEVIK_REALM_URL").Replace("https:", "wss:");
        static SaltrockRealm Realm => Game.Find<TravelControls>().hud.realm;

        static void Until(Game game, Func<bool> done, string what, float seconds = 10f)
        {
            for (float t = 0; t < seconds && !done(); t += 0.1f) { game.Wait(0.1f); Thread.Sleep(10); }
            Assert.True(done(), what);
        }

        static Game Online()
        {
            var game = OnlineLoginTests.Enter();
            game.WaitFor("Connected · ", 20f);
            Until(game, () => Game.Find<TravelControls>().enabled, "controls on");
            return game;
        }

        [Fact]
        public void TheLocalEntrySeesTheOtherPlayerAndMovementIsAcknowledged()
        {
            Local.Value.ToString();
            LocalEntry();
        }

        // The local realm service on its own ports, sharing the hosted one's rooms; it runs until the tests end, since a stop
        // with the game's realm socket open does not return.
        internal static readonly Lazy<StandIn.Server.Program.Running> Local = new Lazy<StandIn.Server.Program.Running>(() =>
            Task.Run(() => StandIn.Server.Program.Start(new[] { "--ports", "2770,2771" })).GetAwaiter().GetResult());

        void LocalEntry()
        {
            using var game = ChapterVTests.World();
            game.Press(KeyCode.O);
            game.WaitFor("Local service · 127.0.0.1:2770", 2f);
            Assert.Equal("", game.Driver.Execute("type Character Sigrun" + Guid.NewGuid().ToString("N").Substring(0, 4)));
            Assert.True(game.Click("Connect"));
            game.WaitFor("· local persistent realm", 10f);
            var hero = Game.Find<TravelControls>().Hero;
            using var peer = new Peer("ws://127.0.0.1:2771", "Brynja");
            // In front of the camera, where its nameplate shows.
            var near = hero.position + Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized * 8f;
            peer.Send("move", new Dictionary<string, object> { ["x"] = near.x, ["y"] = near.y, ["z"] = near.z, ["yaw"] = 0f, ["motion"] = "Idle", ["pitch"] = 0f });
            RealmEntity Other() => UnityEngine.Object.FindObjectsByType<RealmEntity>(FindObjectsSortMode.None).FirstOrDefault(e => e.id == peer.Id);
            Until(game, () => Other(), "the other player appears");
            var other = Other();
            game.Press(KeyCode.O);
            game.WaitFor(peer.Name, 5f);
            peer.Send("move", new Dictionary<string, object> { ["x"] = near.x + 4f, ["y"] = near.y, ["z"] = near.z, ["yaw"] = 90f, ["motion"] = "Run", ["pitch"] = 0f });
            float from = other.transform.position.x;
            Until(game, () => other.transform.position.x > from + 3.5f, "the other player moves smoothly to where it ran");
            // The other jumps and opens its glider in the air: its wings show here.
            peer.Send("movement-input", new Dictionary<string, object> { ["inputs"] = Enumerable.Range(1, 17)
                .Select(seq => new Dictionary<string, object> { ["epoch"] = 1, ["seq"] = seq, ["yaw"] = 90f, ["jump"] = seq == 6 || seq == 17 }).ToArray() });
            Until(game, () => other.GetComponentsInChildren<Transform>().Any(t => t.name == "Ironwing(Clone)"), "the other's glider opens");

            var start = hero.position;
            game.Hold(KeyCode.W, 1.5f);
            Until(game, () => Game.Find<TravelControls>().MovementAck > 0, "inputs acknowledged");
            var seen = peer.Last.players.First(p => p.name == Realm.Self.name);
            Assert.True(Vector3.Distance(start, new Vector3(seen.x, start.y, seen.z)) > 3f, "the server walked the hero as well");
        }

        [Fact]
        public void ChatReachesTheOtherAndSlashCommandsPickTheirChannel()
        {
            using var game = Online();
            using var peer = new Peer(RealmUrl, "Brynja");
            peer.Command("chat", ("channel", "world"), ("text", "Hail from the shore"), ("target", ""));
            game.WaitFor("[world] " + peer.Name + ": Hail from the shore", 5f);
            foreach (var (slash, channel) in new[] { ("/s", "say"), ("/y", "yell"), ("/p", "party"), ("/r", "raid"), ("/z", "zone"), ("/trade", "trade"), ("/lfg", "group-finder") })
            {
                game.Press(KeyCode.Return);
                game.Driver.Execute("keys " + slash + " over here\\n");
                Until(game, () => peer.Chats.Contains("\"channel\":\"" + channel + "\""), channel + " chat reached the other", 5f);
            }
            game.Press(KeyCode.Return);
            game.Driver.Execute("keys /w psst\\n");
            game.WaitFor("Select the whisper recipient in Social first.", 2f);
            Realm.selected = peer.Id;
            game.Press(KeyCode.Return);
            game.Driver.Execute("keys /w psst\\n");
            Until(game, () => peer.Chats.Contains("\"channel\":\"whisper\""), "the whisper reached the other", 5f);
        }

        [Fact]
        public void SocialTabsSendTheirCommandsAndShowTheResults()
        {
            using var game = Online();
            using var peer = new Peer(RealmUrl, "Brynja");
            peer.Command("group-invite", ("target", Realm.Self.id));
            game.WaitFor(peer.Name + " sent a group invitation. Open Social · O.", 5f);
            game.Press(KeyCode.O);
            Assert.True(game.Click("Party"));
            game.WaitFor(peer.Name + " invited you", 2f);
            Assert.True(game.Click("Accept"));
            game.WaitFor("PARTY · 2 / 5", 5f);
            Assert.True(game.Click("Players"));
            Assert.True(game.Click("Enable PvP"));
            game.WaitFor("PvP enabled", 5f);
            Assert.True(game.Click("Trade"));
            game.WaitFor("TRADE · invited · revision 1", 5f);
            Until(game, () => peer.Last.exchange?.kind == "trade", "the other sees the trade");
            Assert.True(game.Click("Cancel"));
            game.WaitFor("cancelled the trade.", 5f);
            Assert.True(game.Click("Players"));
            Assert.True(game.Click("Ignore"));
            Until(game, () => Realm.snapshot.ignoredPlayers.Any(p => p.id == peer.Id), "the other is ignored");
            Assert.True(game.Click("Deliveries"));
            game.WaitFor("No deliveries waiting.", 2f);
            Realm.Command("mail-claim", ("delivery", "none"));
            game.WaitFor("That delivery is not waiting for you.", 5f);
        }

        /// <summary>Quests online (issue 29 job 4): the journal's buttons send their commands and show the realm's answer.</summary>
        [Fact]
        public void AContractIsAcceptedAbandonedSpokenForAndTurnedIn()
        {
            using var game = Online();
            game.WaitFor("Saltrock Keeper", 2f);
            game.Press(KeyCode.L);
            game.WaitFor("The Keeper's Word · Lv 1\nAvailable", 5f);
            Assert.True(game.Click("Accept nearby"));
            game.WaitFor("0/1 Speak with the Saltrock Keeper", 5f);
            Assert.Contains("The Keeper's Word\n0/1 Speak with the Saltrock Keeper", game.Screen());
            Assert.True(game.Click("Turn in nearby"));
            game.WaitFor("The contract is not finished yet.", 5f);
            Assert.True(game.Click("Abandon"));
            game.WaitFor("No tracked quests", 5f);
            Assert.True(game.Click("Accept nearby"));
            game.WaitFor("0/1 Speak with the Saltrock Keeper", 5f);
            Assert.True(game.Click("Interact nearby"));
            game.WaitFor("1/1 Speak with the Saltrock Keeper", 5f);
            Assert.True(game.Click("Turn in nearby"));
            game.WaitFor("The Keeper's Word · Lv 1\nCompleted", 5f);
            Assert.Contains("No tracked quests", game.Screen());
        }

        [Fact]
        public void DeathOpensHelvegrAndTheGraveIsRecovered()
        {
            using var game = Online();
            var controls = Game.Find<TravelControls>();
            Assert.True(StandIn.Server.RealmRoom.Fell(Realm.Self.name, "a falling stone"));
            game.WaitFor("You have fallen. Entering the temporary Helvegr mechanics test.", 5f);
            Until(game, () => Game.Find<HelvegrMechanicsView>() != null && controls.dead, "the Helvegr view is open");
            game.WaitFor("HELVEGR · ARENA", 2f);
            game.Press(KeyCode.Alpha1);
            game.WaitFor("STRIKE", 5f);
            game.Press(KeyCode.R);
            Until(game, () => Realm.Self.hp > 0 && !controls.dead && !Game.Find<HelvegrMechanicsView>(), "back from Helvegr");
            Until(game, () => Realm.snapshot.graves.Length == 1, "the grave waits");
            game.Press(KeyCode.L);
            Assert.True(game.Click("Interact nearby"));
            Until(game, () => Realm.snapshot.graves.Length == 0, "the grave is recovered");
        }

        [Fact]
        public void TheWorldControlsChangeTheSharedWorld()
        {
            using var game = Online();
            using var peer = new Peer(RealmUrl, "Brynja");
            var study = Game.Find<LightingWeatherStudy>();
            game.Press(KeyCode.F9);
            game.WaitFor("SHARED SALTROCK · ", 2f);
            Assert.True(game.Click("Dusk"));
            Until(game, () => Mathf.Abs(study.hour - 18f) < 0.2f, "dusk for everyone");
            Assert.True(game.Click("Snow"));
            Until(game, () => study.weather == 3 && peer.Last.environment.weather == 3, "snow for everyone");
            Assert.True(game.Click("Clear mist"));
            Until(game, () => study.mist == 0f, "the mist cleared");
            Assert.True(game.Click("Blizzard"));
            var events = Game.Find<WeatherEvents>();
            Until(game, () => events.Active == WeatherEvents.Kind.Blizzard && peer.Last.environment.@event?.kind == "Blizzard", "a blizzard for everyone");
            Assert.True(game.Click("Stop"));
            Until(game, () => events.Active == WeatherEvents.Kind.None && peer.Last.environment.@event == null, "the event stopped for everyone");
        }
    }
}
