// Stand-in for the Saltrock realm's "saltrock" room (SaltrockRealm, NativeRealmState): each session's own view, movement stepped by the game's motor and acknowledged,
// chat relayed, the shared world state (time, weather, mist, hazard) kept, and the social, death, recovery and quest commands answered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MeldeMex.LorbeVia.RegionV7.NetworkV5;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace StandIn.Server
{
    public sealed class RealmRoom : Room
    {
        sealed class Player
        {
            public RealmProfile profile;
            public bool views;               // schema-v1: state views; otherwise "snapshot" messages
            public double x, y, z, yaw, pitch;
            public RealmMovementState motor;    // null until the next input: set from x, y, z when they were placed
            public string motion = "Idle";
            public double hp = 100, maxHp = 100, mana = 100;
            public int stream, epoch = 1, seq, step;
            public bool voluntary;
            public string oath = "", zone = "Saltrock Tundra", cause = "";
            public double durability = 100, deathAt;
            public readonly List<string> ignores = new List<string>();
            public Group group;
            public Trial trial;
            public Exchange exchange;
            public readonly Dictionary<string, QuestState> quests = new Dictionary<string, QuestState>();
        }

        sealed class QuestState
        {
            public int[] progress = new int[1];
            public double accepted = Rooms.Now, completed;
        }

        sealed class Group
        {
            public string id = Store.NewId(4), leader;
            public bool raid;
            public readonly List<string> members = new List<string>();
        }

        sealed class Invite
        {
            public string id = Store.NewId(4), from, to, name, kind;
            public double expires;
        }

        sealed class Exchange
        {
            public string id = Store.NewId(4), kind, phase = "invited";
            public Player[] players;
            public bool[] locked = new bool[2], accepted = new bool[2];
            public int revision = 1;
        }

        // The temporary Helvegr arena of a fallen player: one foe to strike or guard against.
        sealed class Trial
        {
            public string id = Store.NewId(4), phase = "arena";
            public double hp = 100, foeHp = 60, notice;
            public int kills;
            public bool guard;
        }

        sealed class Grave
        {
            public string id = Store.NewId(4), owner;
            public double x, y, z, until;
        }

        // The shared world every view carries: the clock's base, weather, mist and the running hazard. Everyone here is a playtest operator.
        sealed class World
        {
            public double epoch = Rooms.Now, waterEpoch = Rooms.Now, weatherStart = Rooms.Now, dayMs = 24 * 60 * 1000, baseHour = 14, mist = 1;
            public int weather;
            public object hazard;
            public double hazardEnd;
        }

        // One keeper a few metres from the spawn and one contract given and turned in there: speak with the keeper once accepted.
        static double KeeperX => Rooms.Spawn.x + 4;
        static object Keeper => new { id = "keeper", name = "Saltrock Keeper", role = "quest", item = "", ready = true, x = KeeperX, Rooms.Spawn.y, z = Rooms.Spawn.z, yaw = 0 };
        const string Contract = "keepers-word";

        static object QuestOf(Player p)
        {
            p.quests.TryGetValue(Contract, out var state);
            return new
            {
                id = Contract, name = "The Keeper's Word", giver = "keeper", turnin = "keeper", description = "Report to the Saltrock Keeper.",
                prerequisite = "", repeat = "", available = state == null, level = 1, xp = 50, gold = 5, standing = 10,
                objectives = new[] { new { kind = "visit", target = "keeper", text = "Speak with the Saltrock Keeper", count = 1 } },
                state = state == null ? null : new { state.progress, state.accepted, state.completed },
            };
        }

        static bool NearKeeper(Player p) => Math.Sqrt(Math.Pow(p.x - KeeperX, 2) + Math.Pow(p.z - Rooms.Spawn.z, 2)) <= 12;

        static readonly List<RealmRoom> all = new List<RealmRoom>();
        readonly List<Invite> invites = new List<Invite>();
        readonly List<Grave> graves = new List<Grave>();
        readonly World world = new World();

        public RealmRoom()
        {
            lock (all) all.Add(this);
        }

        /// <summary>Fells the named character wherever it is (the operator's hand, for playtests): a grave where it fell,
        /// the private Helvegr arena, and the "death" message.</summary>
        public static bool Fell(string name, string cause)
        {
            RealmRoom[] rooms;
            lock (all) rooms = all.ToArray();
            foreach (var room in rooms)
                lock (room.gate)
                {
                    var entry = room.players.FirstOrDefault(e => e.Value.profile.Name == name);
                    if (entry.Value == null) continue;
                    var p = entry.Value;
                    p.hp = 0; p.cause = cause; p.deathAt = Rooms.Now; p.trial = new Trial();
                    room.graves.Add(new Grave { owner = p.profile.Id, x = p.x, y = p.y, z = p.z, until = Rooms.Now + 30 * 60 * 1000 });
                    room.revision++;
                    room.dirty = true;
                    room.sessions[entry.Key].Message("death", new { cause, at = p.deathAt });
                    return true;
                }
            return false;
        }

        readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        int revision = 1;
        double lastSent;

        protected override string Join(Session session, JsonElement options)
        {
            var profile = Store.ProfileByToken(Program.Text(options, "token"));
            if (profile == null) return "This realm does not know your character. Create it again or sign in again.";
            if (players.Values.Any(p => p.profile == profile)) return "That character is already in the realm.";
            var player = new Player { profile = profile, views = Program.Text(options, "stateSync") == "schema-v1" };
            (player.x, player.y, player.z) = Rooms.Spawn;
            players[session.Id] = player;
            revision++;
            return null;
        }

        protected override void Left(Session session)
        {
            var p = players[session.Id];
            if (p.exchange != null) EndExchange(p.exchange, p.profile.Name + " left. The exchange was cancelled.");
            LeaveGroup(p);
            invites.RemoveAll(i => i.from == p.profile.Id || i.to == p.profile.Id);
            players.Remove(session.Id);
            revision++;
        }

        static Dictionary<string, object> Record(Player p) => new Dictionary<string, object>
        {
            ["id"] = p.profile.Id, ["name"] = p.profile.Name, ["x"] = p.x, ["y"] = p.y, ["z"] = p.z, ["yaw"] = p.yaw,
            ["motion"] = p.motion, ["motionPitch"] = p.pitch, ["vehicle"] = "", ["gliding"] = p.motor?.mode == "glide", ["group"] = p.group?.id ?? "", ["oath"] = p.oath, ["zone"] = p.zone,
            ["level"] = 1, ["xp"] = 0, ["gold"] = 0, ["hp"] = p.hp, ["maxHp"] = p.maxHp, ["mana"] = p.mana, ["rage"] = 0,
            ["movementScale"] = 1, ["durability"] = p.durability, ["online"] = true, ["voluntary"] = p.voluntary, ["ignores"] = p.ignores.ToArray(),
            ["death"] = p.hp > 0 ? null : new { p.cause, at = p.deathAt, protectionUntil = p.deathAt, returnPoint = new { x = Rooms.Spawn.x, y = Rooms.Spawn.y, z = Rooms.Spawn.z, yaw = 0 } },
        };

        object Environment() => new
        {
            world.epoch, world.waterEpoch, world.dayMs, world.weatherStart, world.baseHour, hour = world.baseHour, seaState = world.weather >= 2 ? 1 : 0,
            world.weather, @operator = true, @event = world.hazard, world.mist,
        };

        object GroupOf(Group g) => g == null ? null : new { g.id, g.leader, g.raid, members = g.members.ToArray(), size = g.members.Count };

        static object ExchangeOf(Exchange e) => e == null ? null : new
        {
            e.id, e.kind, e.phase, winner = "", players = e.players.Select(q => q.profile.Id).ToArray(),
            offers = new[] { new { gold = 0, items = Array.Empty<object>() }, new { gold = 0, items = Array.Empty<object>() } },
            e.revision, e.locked, e.accepted, starts = 0, expires = 0,
        };

        static object TrialOf(Trial t) => t == null ? null : new
        {
            t.id, t.phase, x = -4, z = 0, yaw = 90, t.hp, maxHp = 100, t.notice, t.kills, t.guard, prototype = true, ready = 0, guardReady = 0,
            enemy = t.foeHp > 0 ? new { id = "draugr", x = 4, z = 0, hp = t.foeHp, maxHp = 60 } : null,
        };

        // The server's answer to the inputs it has applied: the last seq and the body it ended in.
        static object Ack(Player p) => new
        {
            p.epoch, p.seq, p.step, now = Rooms.Now,
            state = JsonSerializer.SerializeToElement(Motor(p), Fields),
        };

        Dictionary<string, object> View(Player self)
        {
            var view = new Dictionary<string, object>
            {
                ["streamSequence"] = ++self.stream, ["revision"] = revision, ["now"] = Rooms.Now,
                ["self"] = Record(self), ["players"] = players.Values.Where(q => !self.ignores.Contains(q.profile.Id)).Select(Record).ToArray(),
                ["ignoredPlayers"] = players.Values.Where(q => self.ignores.Contains(q.profile.Id)).Select(Record).ToArray(),
                ["environment"] = Environment(), ["group"] = GroupOf(self.group), ["exchange"] = ExchangeOf(self.exchange), ["helvegr"] = TrialOf(self.trial),
                ["invites"] = invites.Where(i => i.to == self.profile.Id && i.kind == "group").Select(i => new { i.id, i.from, i.to, i.name, i.kind, i.expires }).ToArray(),
                ["npcs"] = new[] { Keeper }, ["quests"] = new[] { QuestOf(self) },
                ["graves"] = graves.Select(g => new { g.id, g.owner, g.x, g.y, g.z, yaw = 0, exclusiveMs = 0, remainingMs = g.until - Rooms.Now }).ToArray(),
            };
            if (self.views) view["movement"] = Ack(self);
            return view;
        }

        protected override void SendState(Session session)
        {
            var p = players[session.Id];
            if (p.views) session.Send(new { op = "state", state = new { views = new Dictionary<string, object> { [session.Id] = View(p) } } });
            else session.Message("snapshot", View(p));
        }

        // Changes go out at up to 10 a second; a quiet room still sends once a second so the clock and stream advance.
        protected override void Tick()
        {
            double now = Rooms.Now;
            // A hazard ends on its own when its time is up.
            if (world.hazard != null && now >= world.hazardEnd) { world.hazard = null; dirty = true; }
            if (!(dirty && now - lastSent >= 100) && now - lastSent < 1000) return;
            dirty = false;
            lastSent = now;
            foreach (var s in sessions.Values) SendState(s);
        }

        protected override void Message(Session session, string type, JsonElement m)
        {
            var p = players[session.Id];
            switch (type)
            {
                case "sync":
                    SendState(session);
                    break;
                case "clock":
                    session.Message("clock", new { sent = m.ValueKind == JsonValueKind.Number ? m.GetDouble() : 0, now = Rooms.Now });
                    break;
                case "move":
                    p.x = Rooms.Number(m, "x", p.x); p.y = Rooms.Number(m, "y", p.y); p.z = Rooms.Number(m, "z", p.z);
                    p.yaw = Rooms.Number(m, "yaw", p.yaw); p.pitch = Rooms.Number(m, "pitch");
                    p.motion = Program.Text(m, "motion") ?? p.motion;
                    p.motor = null;
                    dirty = true;
                    break;
                case "movement-input":
                    if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("inputs", out var inputs) && inputs.ValueKind == JsonValueKind.Array)
                        foreach (var input in inputs.EnumerateArray()) Step(p, input);
                    dirty = true;
                    break;
                case "command":
                    Command(session, p, m);
                    break;
            }
        }

        // Open ground level with the spawn: the stand-in has no terrain, props or sea.
        sealed class Ground : IMotionWorld
        {
            public bool Capsule(MotionVector a, MotionVector b, double radius) => Math.Min(a.y, b.y) - radius < Rooms.Spawn.y;
            public bool Box(MotionVector center, MotionVector half, double yaw) => center.y - half.y < Rooms.Spawn.y;
            public MotionSurface? Floor(double x, double z, double top, double bottom) =>
                Rooms.Spawn.y <= top && Rooms.Spawn.y >= bottom ? new MotionSurface { point = new MotionVector(x, Rooms.Spawn.y, z), normal = new MotionVector(0, 1, 0) } : null;
        }

        static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };

        // A body placed under the open ground stands on it.
        static RealmMovementState Motor(Player p) => p.motor ??= TravelMotor.Origin(p.x, Math.Max(p.y, Rooms.Spawn.y), p.z, p.yaw);

        // One 20 ms tick an input, through the game's own motor, as the client predicts it.
        static void Step(Player p, JsonElement input)
        {
            var i = input.Deserialize<RealmMoveInput>(Fields);
            if (i.epoch != p.epoch || i.seq <= p.seq) return;
            bool alive = p.hp > 0 && p.trial == null;
            var s = p.motor = TravelMotor.Advance(new Ground(), Motor(p), i, new MotionAuthority { alive = alive, canGlide = alive, surfaceAt = _ => double.NegativeInfinity, dryInterior = _ => false });
            (p.x, p.y, p.z, p.yaw, p.motion, p.pitch) = (s.body.x, s.body.y, s.body.z, s.body.yaw, s.motion, i.pitch);
            p.seq = i.seq;
            p.step++;
        }

        void Command(Session session, Player p, JsonElement m)
        {
            string id = Program.Text(m, "id") ?? "", type = Program.Text(m, "type") ?? "";
            if (type == "chat")
            {
                string channel = Program.Text(m, "channel") ?? "world", text = (Program.Text(m, "text") ?? "").Trim(), target = Program.Text(m, "target") ?? "";
                if (text.Length == 0) { session.Message("result", new { id, ok = false, code = "empty", message = "Type a message first." }); return; }
                var chat = new { from = p.profile.Name, fromId = p.profile.Id, channel, text };
                if (channel == "whisper")
                {
                    var to = sessions.Values.FirstOrDefault(s => players[s.Id].profile.Id == target);
                    if (to == null) { session.Message("result", new { id, ok = false, code = "offline", message = "That player is not online." }); return; }
                    to.Message("chat", chat);
                    if (to != session) session.Message("chat", chat);
                }
                else Broadcast("chat", chat);
                session.Message("result", new { id, ok = true, code = "ok", message = "" });
                return;
            }
            string error = Social(session, p, type, m) ?? "";
            if (error == "unknown") error = "This realm server does not handle \"" + type + "\" commands.";
            session.Message("result", new { id, ok = error.Length == 0, code = error.Length == 0 ? "ok" : "refused", message = error });
            revision++;
            dirty = true;
        }

        Session SessionOf(Player p) => sessions.Values.FirstOrDefault(s => players.TryGetValue(s.Id, out var q) && q == p);

        Player ById(string id) => players.Values.FirstOrDefault(q => q.profile.Id == id);

        // The commands of the social tabs, the world controls and the death flow: null when done, else the refusal shown to the player.
        string Social(Session session, Player p, string type, JsonElement m)
        {
            string target = Program.Text(m, "target") ?? "";
            var other = ById(target);
            switch (type)
            {
                case "world-time":
                    world.baseHour = ((Rooms.Number(m, "hour", world.baseHour) % 24) + 24) % 24; world.epoch = Rooms.Now;
                    return null;
                case "world-weather":
                    world.weather = Math.Clamp((int)Rooms.Number(m, "weather"), 0, 3); world.weatherStart = Rooms.Now;
                    return null;
                case "world-mist":
                    world.mist = Math.Clamp(Rooms.Number(m, "mist", 1), 0, 1.7);
                    return null;
                case "world-event":
                {
                    string kind = Program.Text(m, "kind") ?? "";
                    if (!new[] { "Blizzard", "Landslide", "Tsunami", "Tornado" }.Contains(kind)) return "Unknown weather event.";
                    double now = Rooms.Now;
                    world.hazardEnd = now + 90 * 1000;
                    world.hazard = new
                    {
                        id = Store.NewId(4), kind, start = now, end = world.hazardEnd, seed = Random.Shared.Next(1, 100000),
                        origin = new { x = Rooms.Number(m, "x"), y = 0, z = Rooms.Number(m, "z"), yaw = Rooms.Number(m, "yaw") },
                        dx = Rooms.Number(m, "dx"), dz = Rooms.Number(m, "dz"), rocks = Array.Empty<object>(),
                    };
                    return null;
                }
                case "world-stop":
                    world.hazard = null;
                    return null;
                case "pvp":
                    p.voluntary = Rooms.Number(m, "enabled") != 0;
                    return null;
                case "oath":
                    p.oath = Program.Text(m, "oath") ?? "";
                    return null;
                case "ignore":
                    if (other == null || other == p) return "That player is not online.";
                    p.ignores.Remove(target);
                    if (Rooms.Number(m, "ignored") != 0) p.ignores.Add(target);
                    return null;
                case "group-invite":
                    if (other == null || other == p) return "That player is not online.";
                    if (other.group != null) return other.profile.Name + " is already in a group.";
                    if (p.group != null && p.group.leader != p.profile.Id) return "Only the group leader can invite.";
                    invites.Add(new Invite { from = p.profile.Id, to = target, name = p.profile.Name, kind = "group", expires = Rooms.Now + 60000 });
                    SessionOf(other)?.Message("invitation", new { from = p.profile.Name, kind = "group" });
                    return null;
                case "group-accept":
                case "group-decline":
                {
                    var invite = invites.FirstOrDefault(i => i.id == Program.Text(m, "invite") && i.to == p.profile.Id);
                    if (invite == null) return "That invitation has expired.";
                    invites.Remove(invite);
                    if (type == "group-decline") return null;
                    var leader = ById(invite.from);
                    if (leader == null) return "The inviting player has left.";
                    if (leader.group == null) { leader.group = new Group { leader = leader.profile.Id }; leader.group.members.Add(leader.profile.Id); }
                    if (leader.group.members.Count >= (leader.group.raid ? 10 : 5)) return "That group is full.";
                    LeaveGroup(p);
                    p.group = leader.group;
                    p.group.members.Add(p.profile.Id);
                    return null;
                }
                case "group-leave":
                    if (p.group == null) return "You are not in a group.";
                    LeaveGroup(p);
                    return null;
                case "group-kick":
                case "group-leader":
                case "group-raid":
                    if (p.group == null || p.group.leader != p.profile.Id) return "Only the group leader can do that.";
                    if (type == "group-raid") { p.group.raid = Rooms.Number(m, "raid") != 0; return null; }
                    if (other == null || other.group != p.group || other == p) return "That player is not in your group.";
                    if (type == "group-leader") p.group.leader = target;
                    else LeaveGroup(other);
                    return null;
                case "exchange-invite":
                case "exchange-request":
                {
                    if (other == null || other == p) return "Select another player first.";
                    if (p.exchange != null || other.exchange != null) return "One of you is already in a trade or duel.";
                    string kind = Program.Text(m, "kind") ?? "trade";
                    var e = new Exchange { kind = kind, players = new[] { p, other } };
                    p.exchange = other.exchange = e;
                    SessionOf(other)?.Message("invitation", new { from = p.profile.Name, kind });
                    return null;
                }
                case "exchange-accept":
                {
                    var e = p.exchange;
                    if (e == null) return "There is no exchange to accept.";
                    int me = Array.IndexOf(e.players, p);
                    if (e.phase == "invited") { if (me != 1) return "Waiting for the other player."; e.phase = "offer"; }
                    else
                    {
                        if (!e.locked.All(x => x)) return "Both players must lock their offers first.";
                        e.accepted[me] = true;
                        if (e.accepted.All(x => x)) EndExchange(e, "The " + e.kind + " is complete.");
                    }
                    e.revision++;
                    return null;
                }
                case "exchange-lock":
                    if (p.exchange == null || p.exchange.phase == "invited") return "There is no open exchange.";
                    p.exchange.locked[Array.IndexOf(p.exchange.players, p)] = true;
                    p.exchange.revision++;
                    return null;
                case "exchange-update":
                    if (p.exchange == null || p.exchange.phase == "invited") return "There is no open exchange.";
                    p.exchange.locked = new bool[2]; p.exchange.accepted = new bool[2];
                    p.exchange.revision++;
                    return null;
                case "exchange-cancel":
                    if (p.exchange == null) return "There is no exchange to cancel.";
                    EndExchange(p.exchange, p.profile.Name + " cancelled the " + p.exchange.kind + ".");
                    return null;
                case "auction-list":
                case "auction-bid":
                case "auction-buy":
                case "auction-cancel":
                    return "Visit the Auction House in Valorakk.";
                case "mail-claim":
                    return "That delivery is not waiting for you.";
                case "marks":
                    return "You have no Marks to turn in.";
                case "helvegr":
                {
                    var t = p.trial;
                    if (t == null) return "You are not in Helvegr.";
                    string action = Program.Text(m, "action") ?? "";
                    if (action == "strike" && t.foeHp > 0)
                    {
                        t.foeHp = Math.Max(0, t.foeHp - 20); t.guard = false;
                        if (t.foeHp <= 0) { t.kills++; t.notice += 10; }
                    }
                    else if (action == "guard") t.guard = true;
                    else return "That action is not ready.";
                    session.Message("helvegr-action", new { kind = action });
                    if (action == "strike" && t.foeHp > 0) session.Message("helvegr-action", new { kind = "enemy-strike" });
                    return null;
                }
                case "return":
                    if (p.hp > 0) return "You are alive.";
                    Revive(p, Rooms.Spawn.x, Rooms.Spawn.y, Rooms.Spawn.z);
                    return null;
                case "quest-accept":
                case "quest-turnin":
                case "quest-abandon":
                case "interact":
                {
                    if (type != "quest-abandon" && !NearKeeper(p)) return "Move closer to the Saltrock Keeper.";
                    string quest = Program.Text(m, "quest") ?? Contract;
                    if (quest != Contract || (type == "interact" && target != "keeper")) return "Nothing here answers.";
                    p.quests.TryGetValue(quest, out var state);
                    if (type == "quest-accept")
                    {
                        if (state != null) return "You already have that contract.";
                        p.quests[quest] = new QuestState();
                    }
                    else if (state == null || state.completed > 0) return type == "interact" ? null : "You are not on that contract.";
                    else if (type == "interact") state.progress[0] = 1;
                    else if (type == "quest-abandon") p.quests.Remove(quest);
                    else if (state.progress[0] < 1) return "The contract is not finished yet.";
                    else state.completed = Rooms.Now;
                    return null;
                }
                case "grave-recover":
                {
                    var grave = graves.FirstOrDefault(g => g.id == Program.Text(m, "grave"));
                    if (grave == null) return "That grave is gone.";
                    if (grave.owner != p.profile.Id) return "That is not your grave.";
                    graves.Remove(grave);
                    p.durability = 100;
                    if (p.hp <= 0) Revive(p, grave.x, grave.y, grave.z);
                    return null;
                }
            }
            return "unknown";
        }

        void Revive(Player p, double x, double y, double z)
        {
            p.hp = p.maxHp; p.trial = null; p.cause = "";
            (p.x, p.y, p.z) = (x, y, z);
            p.motor = null;
            // A new movement epoch: the client rebases its motor on the server's pose.
            p.epoch++; p.seq = 0;
        }

        void LeaveGroup(Player p)
        {
            var g = p.group;
            if (g == null) return;
            g.members.Remove(p.profile.Id);
            p.group = null;
            if (g.leader == p.profile.Id && g.members.Count > 0) g.leader = g.members[0];
            if (g.members.Count < 2) foreach (var id in g.members.ToArray()) { var q = ById(id); if (q != null) q.group = null; }
        }

        void EndExchange(Exchange e, string reason)
        {
            foreach (var q in e.players)
            {
                q.exchange = null;
                SessionOf(q)?.Message("exchange-ended", new { reason });
            }
        }
    }
}
