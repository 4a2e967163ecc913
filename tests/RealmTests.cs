/*
 * Drives the game against the realm service with a second connected player, Peer, which joins the
 * same realm and records what it receives. Tests enter through Online, or through the local
 * service that StartLocal starts. They poll with Until, which advances game time in 0.1 s steps
 * until a condition holds, and then compare the game's Realm view with the Peer's latest snapshot
 * or its collected chat. Each peer is declared after its game with using, so it leaves the room
 * before the game is disposed. The local service lives in a static field and is shared by every
 * later test.
 */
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
    /// <summary>The Saltrock realm online, its shared world controls and its combat and travel:
    /// the game in ChapterV and a second adventurer, a plain client of the same "saltrock" room joined as SaltrockRealm joins it.</summary>
    [Collection(ServerFixture.Collection)]
    public sealed class RealmTests
    {
        /// <summary>
        /// Calls the fixture's Up before every test, so the service is running when each test
        /// starts.
        /// </summary>
        public RealmTests(ServerFixture server) => server.Up();

        sealed class Peer : IDisposable
        {
            public readonly string Name, Id;
            readonly RealmConnection room;
            readonly List<string> chats = new List<string>();
            /// <summary>
            /// Written by the Observe callback on the socket's thread and read by the test thread,
            /// hence volatile; it stays null until the first snapshot arrives.
            /// </summary>
            public volatile RealmSnapshot Last;

            public Peer(string url, string name)
            {
                // Four hex digits are appended to the requested name. Name is read back from the
                // profile, so tests compare against the name the store actually holds.
                var profile = StandIn.Server.Store.AddLocalProfile(name + Guid.NewGuid().ToString("N").Substring(0, 4));
                (Name, Id) = (profile.Name, profile.Id);
                // Joined off the engine's thread, so its handlers run on the socket's own thread.
                room = Task.Run(async () =>
                {
                    // Joins with protocol 4 and delta set, using the new profile's token.
                    var r = await RealmConnection.Join(new Client(url), true, new Dictionary<string, object> { ["protocol"] = 4, ["token"] = profile.Token, ["delta"] = true });
                    // Chat messages are kept as raw strings, so tests can search them for JSON
                    // fragments such as a channel field.
                    r.OnMessage<string>("chat", raw => { lock (chats) chats.Add(raw); });
                    r.Observe(s => Last = s);
                    return r;
                }).GetAwaiter().GetResult();
            }

            /// <summary>
            /// The send runs on a pool thread and the caller blocks until it completes.
            /// </summary>
            public void Send(string type, object message) => Task.Run(() => room.Send(type, message)).GetAwaiter().GetResult();
            /// <summary>
            /// Builds the command dictionary from the given pairs plus an id of "p" and the tick
            /// count, and the command type. ToDictionary throws on a duplicate key, so args must
            /// not carry their own "id" or "type".
            /// </summary>
            public void Command(string type, params (string key, object value)[] args) =>
                Send("command", args.Append(("id", "p" + Environment.TickCount)).Append(("type", type)).ToDictionary(a => a.Item1, a => a.Item2));
            /// <summary>
            /// Joins every chat received so far with newlines, so a single Contains search covers
            /// all of them.
            /// </summary>
            public string Chats { get { lock (chats) return string.Join("\n", chats); } }
            public void Dispose() => Task.Run(() => room.Leave()).GetAwaiter().GetResult();
        }

        static string RealmUrl => ServerFixture.Setting("VALDEVIK_REALM_URL").Replace("https:", "wss:");
        /// <summary>
        /// The game's realm is reached through the TravelControls HUD, so it is only there once
        /// those controls exist.
        /// </summary>
        static SaltrockRealm Realm => Game.Find<TravelControls>().hud.realm;

        /// <summary>
        /// Each step waits 0.1 s of game time and then sleeps 10 ms of real time, so socket threads
        /// can deliver between checks; seconds 10 allows at most 100 steps. The final assert
        /// evaluates done again, so a condition that turns true on the last step still passes.
        /// </summary>
        static void Until(Game game, Func<bool> done, string what, float seconds = 10f)
        {
            for (float t = 0; t < seconds && !done(); t += 0.1f) { game.Wait(0.1f); Thread.Sleep(10); }
            Assert.True(done(), what);
        }

        /// <summary>
        /// Logs in through the online login flow, waits up to 20 s for the connected status, and
        /// returns only once the travel controls are enabled.
        /// </summary>
        static Game Online()
        {
            var game = OnlineLoginTests.Enter();
            game.WaitFor("Connected · ", 20f);
            Until(game, () => Game.Find<TravelControls>().enabled, "controls on");
            return game;
        }

        // The local realm service on its own ports, sharing the hosted one's rooms; it runs until the tests end, since a stop
        // with the game's realm socket open does not return.
        static StandIn.Server.Program.Running local;

        /// <summary>
        /// The ??= starts the service only once per test run. Of the two ports, the game's status
        /// shows 2770 and the peer connects over ws to 2771.
        /// </summary>
        internal static void StartLocal() =>
            local ??= Task.Run(() => StandIn.Server.Program.Start(new[] { "--ports", "2770,2771" })).GetAwaiter().GetResult();

        [Fact]
        public void TheLocalEntrySeesTheOtherPlayerAndMovementIsAcknowledged()
        {
            StartLocal();
            using var game = ChapterVTests.World();
            game.Press(KeyCode.O);
            // The first O press shows the local service entry with its address, which the Connect
            // button below uses.
            game.WaitFor("Local service · 127.0.0.1:2770", 2f);
            // The driver's type command returns an empty string when it succeeds; the suffix keeps
            // the character name unique.
            Assert.Equal("", game.Driver.Execute("type Character Sigrun" + Guid.NewGuid().ToString("N").Substring(0, 4)));
            Assert.True(game.Click("Connect"));
            game.WaitFor("· local persistent realm", 10f);
            var hero = Game.Find<TravelControls>().Hero;
            using var peer = new Peer("ws://127.0.0.1:2771", "Brynja");
            // In front of the camera, where its nameplate shows.
            var near = hero.position + Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized * 8f;
            peer.Send("move", new Dictionary<string, object> { ["x"] = near.x, ["y"] = near.y, ["z"] = near.z, ["yaw"] = 0f, ["motion"] = "Idle", ["pitch"] = 0f });
            // Searched afresh each time, because the peer's entity only exists once the server has
            // reported it.
            RealmEntity Other() => UnityEngine.Object.FindObjectsByType<RealmEntity>(FindObjectsSortMode.None).FirstOrDefault(e => e.id == peer.Id);
            Until(game, () => Other(), "the other player appears");
            var other = Other();
            game.Press(KeyCode.O);
            // After the second O press the peer's name must appear on screen within five seconds.
            game.WaitFor(peer.Name, 5f);
            peer.Send("move", new Dictionary<string, object> { ["x"] = near.x + 4f, ["y"] = near.y, ["z"] = near.z, ["yaw"] = 90f, ["motion"] = "Run", ["pitch"] = 0f });
            // The peer runs 4 m along x; requiring more than 3.5 m lets the test pass while the
            // entity is still easing toward the spot.
            float from = other.transform.position.x;
            Until(game, () => other.transform.position.x > from + 3.5f, "the other player moves smoothly to where it ran");
            // The other jumps and opens its glider in the air: its wings show here.
            // Landed first, from wherever the sent place left it above the ground.
            peer.Send("movement-input", new Dictionary<string, object> { ["inputs"] = Enumerable.Range(1, 42)
                .Select(seq => new Dictionary<string, object> { ["epoch"] = 1, ["seq"] = seq, ["yaw"] = 90f, ["jump"] = seq == 31 || seq == 42 }).ToArray() });
            Until(game, () => other.GetComponentsInChildren<Transform>().Any(t => t.name == "Ironwing(Clone)"), "the other's glider opens");

            var start = hero.position;
            game.Hold(KeyCode.W, 1.5f);
            // The peer's snapshot is read only after the game has had inputs acknowledged, so it
            // reflects the server's movement of the hero.
            Until(game, () => Game.Find<TravelControls>().MovementAck > 0, "inputs acknowledged");
            var seen = peer.Last.players.First(p => p.name == Realm.Self.name);
            // Compares in the ground plane by reusing the start height: the hero seen by the peer
            // must be more than 3 m from where the walk began.
            Assert.True(Vector3.Distance(start, new Vector3(seen.x, start.y, seen.z)) > 3f, "the server walked the hero as well");
        }

        [Fact]
        public void ChatReachesTheOtherAndSlashCommandsPickTheirChannel()
        {
            using var game = Online();
            using var peer = new Peer(RealmUrl, "Brynja");
            // The peer's world-channel line must appear in the game's chat as "[world] name:
            // text".
            peer.Command("chat", ("channel", "world"), ("text", "Hail from the shore"), ("target", ""));
            game.WaitFor("[world] " + peer.Name + ": Hail from the shore", 5f);
            // Each slash prefix must send on its own channel; the peer's raw chat is searched for
            // the matching "channel" field.
            foreach (var (slash, channel) in new[] { ("/s", "say"), ("/y", "yell"), ("/p", "party"), ("/r", "raid"), ("/z", "zone"), ("/trade", "trade"), ("/lfg", "group-finder") })
            {
                game.Press(KeyCode.Return);
                game.Driver.Execute("keys " + slash + " over here\\n");
                Until(game, () => peer.Chats.Contains("\"channel\":\"" + channel + "\""), channel + " chat reached the other", 5f);
            }
            game.Press(KeyCode.Return);
            game.Driver.Execute("keys /w psst\\n");
            // A /w with nobody selected is refused with a notice instead of being sent.
            game.WaitFor("Select the whisper recipient in Social first.", 2f);
            // Selecting the peer directly through the realm's selected field stands in for picking
            // it in Social, after which /w reaches the peer as a whisper.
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
            // The peer invites the game's hero by its realm id, which raises the invitation notice
            // in the game.
            peer.Command("group-invite", ("target", Realm.Self.id));
            game.WaitFor(peer.Name + " sent a group invitation. Open Social · O.", 5f);
            game.Press(KeyCode.O);
            Assert.True(game.Click("Party"));
            game.WaitFor(peer.Name + " invited you", 2f);
            Assert.True(game.Click("Accept"));
            // Accepting must make a party of two out of five.
            game.WaitFor("PARTY · 2 / 5", 5f);
            Assert.True(game.Click("Players"));
            Assert.True(game.Click("Enable PvP"));
            game.WaitFor("PvP enabled", 5f);
            Assert.True(game.Click("Trade"));
            game.WaitFor("TRADE · invited · revision 1", 5f);
            // The trade has to be visible on both sides, so the peer's snapshot must show a trade
            // exchange too.
            Until(game, () => peer.Last.exchange?.kind == "trade", "the other sees the trade");
            Assert.True(game.Click("Cancel"));
            // Cancel must clear the exchange in the game's snapshot and in the peer's.
            Until(game, () => Realm.snapshot.exchange == null && peer.Last.exchange == null, "the trade is cancelled for both");
            Assert.True(game.Click("Players"));
            Assert.True(game.Click("Ignore"));
            // Ignoring is confirmed by the peer's id appearing in the realm's ignored list.
            Until(game, () => Realm.snapshot.ignoredPlayers.Any(p => p.id == peer.Id), "the other is ignored");
            Assert.True(game.Click("Deliveries"));
            game.WaitFor("No deliveries waiting.", 2f);
        }

        /// <summary>Quests online: the journal's buttons send their commands and show the realm's answer.</summary>
        [Fact]
        public void AContractIsAcceptedAbandonedSpokenForAndTurnedIn()
        {
            using var game = Online();
            // The realm's own contract and keeper, as its snapshot names them.
            var quest = Realm.snapshot.quests[0];
            string objective = quest.objectives[0].text;
            game.WaitFor(Realm.snapshot.npcs[0].name, 2f);
            game.Press(KeyCode.L);
            game.WaitFor(quest.name + " · Lv " + quest.level + "\nAvailable", 5f);
            Assert.True(game.Click("Accept nearby"));
            game.WaitFor("0/1 " + objective, 5f);
            Assert.Contains(quest.name + "\n0/1 " + objective, game.Screen());
            // The status is captured before the early turn-in, and any change to it counts as the
            // refusal.
            string said = Realm.status;
            Assert.True(game.Click("Turn in nearby"));
            Until(game, () => Realm.status != said, "the unfinished contract is refused");
            Assert.True(game.Click("Abandon"));
            game.WaitFor("No tracked quests", 5f);
            Assert.True(game.Click("Accept nearby"));
            game.WaitFor("0/1 " + objective, 5f);
            // Interacting nearby must complete the objective, taking it from 0/1 to 1/1 before the
            // turn-in is accepted.
            Assert.True(game.Click("Interact nearby"));
            game.WaitFor("1/1 " + objective, 5f);
            Assert.True(game.Click("Turn in nearby"));
            game.WaitFor(quest.name + " · Lv " + quest.level + "\nCompleted", 5f);
            Assert.Contains("No tracked quests", game.Screen());
        }

        /// <summary>With PvP on, the other's casts fell this player, who goes through Helvegr and back to the grave.</summary>
        [Fact]
        public void FallenInPvPTheHeroGoesThroughHelvegrAndRecoversTheGrave()
        {
            using var game = Online();
            using var peer = new Peer(RealmUrl, "Brynja");
            var controls = Game.Find<TravelControls>();
            game.Press(KeyCode.O);
            Assert.True(game.Click("Players"));
            Assert.True(game.Click("Enable PvP"));
            // The peer's snapshot may still be null, hence ?. and the comparison with true; the
            // hero must be listed as attackable for the peer.
            Until(game, () => peer.Last?.players.Any(p => p.id == Realm.Self.id && p.attackable) == true, "the other may attack this hero");
            game.Press(KeyCode.Escape);
            // The other's action bar, as often as its cooldowns allow.
            Until(game, () =>
            {
                // Each polling step fires both abilities, and the server answers only as cooldowns
                // allow; the fall is allowed up to 60 s.
                foreach (var ability in new[] { "strike", "seidr-spark" }) peer.Command("attack", ("target", Realm.Self.id), ("ability", ability));
                return Realm.Self.hp <= 0;
            }, "the hero falls", 60f);
            game.WaitFor("You have fallen. Entering the temporary Helvegr mechanics test.", 5f);
            Until(game, () => Game.Find<HelvegrMechanicsView>() != null && controls.dead, "the Helvegr view is open");
            game.WaitFor("HELVEGR · ARENA", 2f);
            // Alpha1 in the Helvegr view must bring up the STRIKE text, and R then returns the
            // hero.
            game.Press(KeyCode.Alpha1);
            game.WaitFor("STRIKE", 5f);
            game.Press(KeyCode.R);
            // Being back requires positive hp, controls no longer dead and the Helvegr view
            // destroyed.
            Until(game, () => Realm.Self.hp > 0 && !controls.dead && !Game.Find<HelvegrMechanicsView>(), "back from Helvegr");
            // Exactly one grave must wait after the return, and interacting nearby removes it.
            Until(game, () => Realm.snapshot.graves.Length == 1, "the grave waits");
            game.Press(KeyCode.L);
            Assert.True(game.Click("Interact nearby"));
            Until(game, () => Realm.snapshot.graves.Length == 0, "the grave is recovered");
        }

        /// <summary>The action bar online: Tab targets a shore crab, strike and spark fell it, Esc refuses nothing.</summary>
        [Fact]
        public void TheActionBarFellsACrab()
        {
            using var game = Online();
            game.Hold(KeyCode.W, 1.5f);
            game.Press(KeyCode.Tab);
            // Tab selected a mob, so the crab is the mob whose id matches the selection; its id is
            // kept for lookups in later snapshots.
            var crab = Realm.snapshot.mobs.First(m => m.id == Realm.selected);
            Until(game, () =>
            {
                // Each polling step presses slots 2 and 3, with the fight allowed up to 60 s.
                game.Press(KeyCode.Alpha2);
                game.Press(KeyCode.Alpha3);
                return Realm.snapshot.mobs.First(m => m.id == crab.id).hp <= 0;
            }, "the crab falls", 60f);
            // With the crab down, Escape must leave the status text unchanged, which is checked
            // after one second.
            string said = Realm.status;
            game.Press(KeyCode.Escape);
            game.Wait(1f);
            Assert.Equal(said, Realm.status);
        }

        /// <summary>The wolf and the skiff online: called and left, summoned, boarded, rowed and left.</summary>
        [Fact]
        public void TheWolfAndTheSkiffTravelOnline()
        {
            using var game = Online();
            var vehicles = Game.Find<TravelVehicles>();
            game.Press(KeyCode.Z);
            // Z toggles the wolf, and each toggle is confirmed through the vehicles' mode.
            Until(game, () => vehicles.mode == TravelVehicles.Mode.Mounted, "the wolf is ridden");
            game.Press(KeyCode.Z);
            Until(game, () => vehicles.mode == TravelVehicles.Mode.OnFoot, "off the wolf");
            game.Press(KeyCode.R);
            Until(game, () => vehicles.MapBoat, "the skiff is summoned");
            // The summoned boat's position is projected to screen coordinates, so the right-click
            // lands on its hull.
            var hull = Camera.main.WorldToScreenPoint(vehicles.MapBoat.transform.position);
            game.Driver.Mouse(hull.x, hull.y);
            game.Press(KeyCode.Mouse1);
            // Approaching and boarding can take long, so up to 90 s are allowed.
            Until(game, () => vehicles.mode == TravelVehicles.Mode.Rowing, "aboard after the approach and the boarding", 90f);
            var from = vehicles.MapBoat.transform.position;
            // HostInput.Hold keeps W down across Until's waits until it is released two lines
            // below.
            HostInput.Hold(KeyCode.W, true);
            Until(game, () => Vector3.Distance(from, vehicles.MapBoat.transform.position) > 3f, "the skiff is rowed");
            HostInput.Hold(KeyCode.W, false);
            game.Press(KeyCode.Space);
            // Leaving requires both the local on-foot mode and an empty vehicle on the server's
            // side.
            Until(game, () => vehicles.mode == TravelVehicles.Mode.OnFoot && Realm.Self.vehicle == "", "out of the skiff");
        }

        /// <summary>A shared camp: pitched with F, its fire tended, and packed.</summary>
        [Fact]
        public void ACampIsPitchedLitAndPacked()
        {
            using var game = Online();
            // Finds the hero's own camp by owner id, and returns null once it is packed.
            RealmCamp Own() => Realm.Environment.camps.FirstOrDefault(c => c.owner == Realm.Self.id);
            Until(game, () => Game.Find<TravelControls>().Grounded, "the server has the hero on the ground");
            // Two F presses are needed before the camp stands lit, both in the realm's environment
            // and in the local CampController.
            game.Press(KeyCode.F);
            game.Press(KeyCode.F);
            Until(game, () => Own()?.lit == true && Game.Find<CampController>().Camp, "the camp stands lit");
            // The third F opens the camp's choices, Tend fire and Pack camp.
            game.Press(KeyCode.F);
            Assert.True(game.Click("Tend fire"));
            Until(game, () => Own().lit == false, "the fire is out");
            Assert.True(game.Click("Tend fire"));
            Until(game, () => Own().lit, "the fire is lit again");
            Assert.True(game.Click("Pack camp"));
            Until(game, () => Own() == null && !Game.Find<CampController>().Camp, "the camp is packed");
        }

        /// <summary>God mode's middle click online: the server moves the operator there.</summary>
        [Fact]
        public void GodModeTeleportsTheOperator()
        {
            using var game = Online();
            var start = Realm.Self;
            game.Press(KeyCode.G);
            // The beach a few metres to the right of the hero.
            game.Driver.Mouse(Screen.width * .1f, Screen.height * .3f);
            game.Press(KeyCode.Mouse2);
            Until(game, () => Game.Find<RegionGodMode>().LastTeleportSucceeded, "teleported");
            var point = Game.Find<RegionGodMode>().LastTeleportPoint;
            // Compares in the ground plane by using the teleport point's own height; the server
            // must place the hero within 0.5 m of it.
            Until(game, () => Vector3.Distance(new Vector3(Realm.Self.x, point.y, Realm.Self.z), point) < .5f, "the server has the hero there");
            // The start must lie more than 2 m from the point, so the teleport is a real move.
            Assert.True(Vector3.Distance(new Vector3(start.x, start.y, start.z), point) > 2f, "the hero moved");
        }

        [Fact]
        public void TheWorldControlsChangeTheSharedWorld()
        {
            using var game = Online();
            using var peer = new Peer(RealmUrl, "Brynja");
            var study = Game.Find<LightingWeatherStudy>();
            // F9 opens the shared world controls, whose title shows the shared realm.
            game.Press(KeyCode.F9);
            game.WaitFor("SHARED SALTROCK · ", 2f);
            Assert.True(game.Click("Dusk"));
            // Dusk must set the study's hour to within 0.2 of 18.
            Until(game, () => Mathf.Abs(study.hour - 18f) < 0.2f, "dusk for everyone");
            Assert.True(game.Click("Snow"));
            // Snow must reach the same weather value, 3, in the game's study and in the peer's
            // environment.
            Until(game, () => study.weather == 3 && peer.Last.environment.weather == 3, "snow for everyone");
            Assert.True(game.Click("Clear mist"));
            Until(game, () => study.mist == 0f, "the mist cleared");
            Assert.True(game.Click("Blizzard"));
            var events = Game.Find<WeatherEvents>();
            // The blizzard must be active locally and named as the event in the peer's
            // environment; Stop must clear both.
            Until(game, () => events.Active == WeatherEvents.Kind.Blizzard && peer.Last.environment.@event?.kind == "Blizzard", "a blizzard for everyone");
            Assert.True(game.Click("Stop"));
            Until(game, () => events.Active == WeatherEvents.Kind.None && peer.Last.environment.@event == null, "the event stopped for everyone");
        }
    }
}
