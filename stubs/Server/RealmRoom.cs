// Stand-in for the Saltrock realm's "saltrock" room (SaltrockRealm, NativeRealmState): each session's own view, movement stepped by the game's motor on the
// world's ground and acknowledged, chat relayed, the shared world state (time, weather, mist, hazard, camps, skiffs) kept, a few crabs to fight, and the
// combat, travel, social, death, recovery and quest commands answered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeldeMex.LorbeVia.RegionV7;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using MeldeMex.LorbeVia.RegionV7.NetworkV5;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace StandIn.Server
{
    /// <summary>
    /// Keeps one Player record per session id: Join creates it from the profile its token names,
    /// and Left drops it after clearing any exchange, skiff seat, group and invites it held. Tick
    /// finishes timed casts, mounts and boardings, runs each crab's Return and rows each skiff,
    /// then sends every session its view if something changed and at least 100 ms have passed since
    /// the last send, or if a full second has passed. Incoming messages go through Message:
    /// movement inputs run the motor through Step, and every command except chat tries Act and then
    /// Social, each giving null when done, a refusal text, or "unknown" to pass the command on.
    /// Place raises the movement epoch and clears seq and the motor, so Step drops inputs that
    /// still carry the old epoch until the client rebases.
    /// </summary>
    public sealed class RealmRoom : Room
    {
        sealed class Player
        {
            public RealmProfile profile;
            public bool views;               // schema-v1: state views; otherwise "snapshot" messages
            public double x, y, z, yaw, pitch;
            public RealmMovementState motor;    // null until the next input: set from x, y, z when they were placed
            public string motion = "Idle", vehicle = "";
            public double hp = 100, maxHp = 100, mana = 100, mountAt;
            public bool mounted;
            public Boarding boarding;
            public Cast cast;
            public object talents;
            public readonly Dictionary<string, double> cooldowns = new Dictionary<string, double>();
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

        sealed class Boarding
        {
            public string boat;
            public double until;
        }

        // An ability on its way: released (its damage and cooldown applied) once its cast time is up.
        sealed class Cast
        {
            public StudyAbility ability;
            public string target;
            public double at;
        }

        sealed class Boat
        {
            public string id = Store.NewId(4), owner, pilot = "", passenger = "";
            public double x, z, yaw, health = TravelBoat.MaximumHullHealth, speed, throttle, heading, anchorAt;
        }

        sealed class Camp
        {
            public string id = Store.NewId(4), owner;
            public double x, y, z, yaw;
            public bool lit = true;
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

        static double GroundAt(double x, double z) => RegionLayout.Height((float)x, (float)z);

        // New players start where the ChapterV scene starts its hero: on the beach below the Whalebone Shore (the region's first place),
        // 300 m south where the cliff has come down to the sea, on the world's ground.
        public static readonly (double x, double y, double z) Spawn = (RegionLayout.Places[0].x, GroundAt(RegionLayout.Places[0].x, RegionLayout.Places[0].y - 300) + .3, RegionLayout.Places[0].y - 300);

        // One keeper a few metres from the spawn and one contract given and turned in there: speak with the keeper once accepted.
        static double KeeperX => Spawn.x + 4;
        static object Keeper => new { id = "keeper", name = "Saltrock Keeper", role = "quest", item = "", ready = true, x = KeeperX, y = GroundAt(KeeperX, Spawn.z), z = Spawn.z, yaw = 0 };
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

        static bool NearKeeper(Player p) => Distance(p.x, p.z, KeeperX, Spawn.z) <= 12;

        static double Distance(double ax, double az, double bx, double bz) => Math.Sqrt(Math.Pow(ax - bx, 2) + Math.Pow(az - bz, 2));

        readonly List<Invite> invites = new List<Invite>();
        readonly List<Grave> graves = new List<Grave>();
        readonly List<Boat> boats = new List<Boat>();
        readonly List<Camp> camps = new List<Camp>();
        readonly World world = new World();
        // Three shore crabs between the spawn and the sea, as the offline coast has (StudyCombat's Azure Clawed Crab).
        readonly Mob[] mobs = new[] { -5, 0, 5 }.Select(dx => new Mob { x = Spawn.x + dx, z = Spawn.z - 10 - Math.Abs(dx) / 2.5 }).ToArray();
        double lastTick = Rooms.Now;

        public RealmRoom()
        {
            foreach (var mob in mobs) mob.y = GroundAt(mob.x, mob.z);
        }

        // A fallen player: a grave where it fell, the private Helvegr arena, and the "death" message.
        void Fall(Player p, string cause)
        {
            p.hp = 0; p.cause = cause; p.deathAt = Rooms.Now; p.trial = new Trial();
            p.mounted = false; p.mountAt = 0; p.boarding = null; p.cast = null;
            if (boats.FirstOrDefault(b => b.id == p.vehicle) is { } boat) LeaveBoat(p, boat);
            graves.Add(new Grave { owner = p.profile.Id, x = p.x, y = p.y, z = p.z, until = Rooms.Now + 30 * 60 * 1000 });
            SessionOf(p)?.Message("death", new { cause, at = p.deathAt });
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
            // Facing the sea, as the scene's hero does.
            (player.x, player.y, player.z, player.yaw) = (Spawn.x, Spawn.y, Spawn.z, 180);
            players[session.Id] = player;
            revision++;
            return null;
        }

        protected override void Left(Session session)
        {
            var p = players[session.Id];
            if (p.exchange != null) EndExchange(p.exchange, p.profile.Name + " left. The exchange was cancelled.");
            if (boats.FirstOrDefault(b => b.id == p.vehicle) is { } boat) LeaveBoat(p, boat);
            LeaveGroup(p);
            invites.RemoveAll(i => i.from == p.profile.Id || i.to == p.profile.Id);
            players.Remove(session.Id);
            revision++;
        }

        // As the viewer sees it: attackable when either has PvP on or they duel.
        static Dictionary<string, object> Record(Player p, Player viewer) => new Dictionary<string, object>
        {
            ["id"] = p.profile.Id, ["name"] = p.profile.Name, ["x"] = p.x, ["y"] = p.y, ["z"] = p.z, ["yaw"] = p.yaw,
            ["motion"] = p.motion, ["motionPitch"] = p.pitch, ["vehicle"] = p.vehicle, ["gliding"] = p.motor?.mode == "glide", ["group"] = p.group?.id ?? "", ["oath"] = p.oath, ["zone"] = p.zone,
            ["mounted"] = p.mounted, ["mountAt"] = p.mountAt, ["boarding"] = p.boarding == null ? null : new { p.boarding.boat, p.boarding.until },
            ["attackable"] = p != viewer && Hostile(p, viewer), ["talents"] = p.talents, ["learned"] = Learned,
            ["cooldowns"] = p.cooldowns.Select(c => new { ability = c.Key, until = c.Value }).ToArray(),
            ["level"] = 1, ["xp"] = 0, ["gold"] = 0, ["hp"] = p.hp, ["maxHp"] = p.maxHp, ["mana"] = p.mana, ["rage"] = 0,
            ["movementScale"] = 1, ["durability"] = p.durability, ["online"] = true, ["voluntary"] = p.voluntary, ["ignores"] = p.ignores.ToArray(),
            ["death"] = p.hp > 0 ? null : new { p.cause, at = p.deathAt, protectionUntil = p.deathAt, returnPoint = new { x = Spawn.x, y = Spawn.y, z = Spawn.z, yaw = 0 } },
        };

        object Environment() => new
        {
            world.epoch, world.waterEpoch, world.dayMs, world.weatherStart, world.baseHour, hour = world.baseHour, seaState = world.weather >= 2 ? 1 : 0,
            world.weather, @operator = true, @event = world.hazard, world.mist,
            camps = camps.Select(c => new { c.id, c.owner, c.x, c.y, c.z, c.yaw, c.lit, fire = new { c.x, c.y, c.z }, radius = CampController.HeatRadius }).ToArray(),
            boats = boats.Select(b => new
            {
                b.id, b.owner, b.pilot, b.passenger, b.x, y = 0, b.z, b.yaw, b.health, b.speed, b.anchorAt, anchored = b.pilot == "" && Rooms.Now >= b.anchorAt,
            }).ToArray(),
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
                ["self"] = Record(self, self), ["players"] = players.Values.Where(q => !self.ignores.Contains(q.profile.Id)).Select(q => Record(q, self)).ToArray(),
                ["ignoredPlayers"] = players.Values.Where(q => self.ignores.Contains(q.profile.Id)).Select(q => Record(q, self)).ToArray(),
                ["environment"] = Environment(), ["group"] = GroupOf(self.group), ["exchange"] = ExchangeOf(self.exchange), ["helvegr"] = TrialOf(self.trial),
                ["invites"] = invites.Where(i => i.to == self.profile.Id && i.kind == "group").Select(i => new { i.id, i.from, i.to, i.name, i.kind, i.expires }).ToArray(),
                ["npcs"] = new[] { Keeper }, ["quests"] = new[] { QuestOf(self) },
                ["mobs"] = mobs.Select(b => new { b.id, name = "Azure Clawed Crab", kind = "crab", b.x, b.y, b.z, yaw = 0, b.hp, b.maxHp }).ToArray(),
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
            double now = Rooms.Now, dt = Math.Min(now - lastTick, 200) / 1000;
            lastTick = now;
            // A hazard ends on its own when its time is up.
            if (world.hazard != null && now >= world.hazardEnd) { world.hazard = null; dirty = true; }
            // Casts, the wolf's call and boarding finish when their time is up; a fallen crab comes back after half a minute.
            foreach (var p in players.Values.ToArray())
            {
                if (p.cast != null && now >= p.cast.at) Release(p);
                if (p.mountAt > 0 && now >= p.mountAt) { p.mountAt = 0; p.mounted = true; dirty = true; }
                if (p.boarding != null && now >= p.boarding.until) Board(p);
            }
            foreach (var mob in mobs) if (mob.Return(now)) dirty = true;
            foreach (var boat in boats) Row(boat, dt);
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
                case "boat-input":
                    var rowed = boats.FirstOrDefault(b => b.pilot == p.profile.Id);
                    if (rowed != null) (rowed.throttle, rowed.heading) = (Math.Clamp(Rooms.Number(m, "throttle"), -1, 1), Rooms.Number(m, "heading", rowed.yaw));
                    break;
                case "command":
                    Command(session, p, m);
                    break;
            }
        }

        // The world's ground: the region's own height field (RegionLayout), which the scene's terrain follows, with the sea at 0; no props.
        sealed class Ground : IMotionWorld
        {
            public bool Capsule(MotionVector a, MotionVector b, double radius) => Math.Min(a.y, b.y) - radius < GroundAt(a.x, a.z);
            public bool Box(MotionVector center, MotionVector half, double yaw) => center.y - half.y < GroundAt(center.x, center.z);
            public MotionSurface? Floor(double x, double z, double top, double bottom)
            {
                double y = GroundAt(x, z);
                if (y > top || y < bottom) return null;
                var normal = new MotionVector(GroundAt(x - .5, z) - GroundAt(x + .5, z), 1, GroundAt(x, z - .5) - GroundAt(x, z + .5));
                return new MotionSurface { point = new MotionVector(x, y, z), normal = normal * (1 / normal.Length) };
            }
        }

        static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };

        // A body placed under the ground stands on it.
        static RealmMovementState Motor(Player p) => p.motor ??= TravelMotor.Origin(p.x, Math.Max(p.y, GroundAt(p.x, p.z)), p.z, p.yaw);

        // One 20 ms tick an input, through the game's own motor, as the client predicts it. Jumping gets off the wolf or out of the skiff.
        void Step(Player p, JsonElement input)
        {
            var i = input.Deserialize<RealmMoveInput>(Fields);
            if (i.epoch != p.epoch || i.seq <= p.seq) return;
            bool alive = p.hp > 0 && p.trial == null;
            var boat = boats.FirstOrDefault(b => b.id == p.vehicle);
            var s = p.motor = TravelMotor.Advance(new Ground(), Motor(p), i, new MotionAuthority
            {
                alive = alive, mounted = p.mounted, canGlide = alive && !p.mounted && boat == null, surfaceAt = _ => 0, dryInterior = _ => false,
                boatPose = boat == null ? null : new RealmMotorBody { x = boat.x, z = boat.z, yaw = boat.yaw },
            });
            (p.x, p.y, p.z, p.yaw, p.motion, p.pitch) = (s.body.x, s.body.y, s.body.z, s.body.yaw, s.motion, i.pitch);
            p.seq = i.seq;
            p.step++;
            if (i.jump && p.mounted) p.mounted = false;
            if (i.jump && boat != null) LeaveBoat(p, boat);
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
            string error = Act(session, p, type, id, m);
            if (error == "unknown") error = Social(session, p, type, m);
            error ??= "";
            if (error == "unknown") error = "This realm server does not handle \"" + type + "\" commands.";
            session.Message("result", new { id, ok = error.Length == 0, code = error.Length == 0 ? "ok" : "refused", message = error });
            revision++;
            dirty = true;
        }

        // The game's own ability catalog: its cooldowns, cast times and ranges, and the damage its texts give ("for 25 damage").
        // Auto-attack swings every two seconds for the offline swing's 9 (StudyCombat).
        static readonly StudyAbility[] Abilities = JsonSerializer.Deserialize<StudyCatalog>(
            File.ReadAllText(Path.Combine(UnityEngine.Resources.Root, "CombatStudy", "v01", "ability-catalog.json")), Fields).abilities;
        static double Damage(StudyAbility a) => a.id == "auto-attack" ? 9 : Regex.Match(a.wiki, @"(\d+) damage") is { Success: true } d ? double.Parse(d.Groups[1].Value) : 0;
        static double Cooldown(StudyAbility a) => a.id == "auto-attack" ? 2 : a.cooldown;

        // A level-1 character knows the Viking abilities of its level, as the offline bar does.
        static readonly string[] Learned = Abilities.Where(a => a.family == "Viking" && a.level <= 1).Select(a => a.id).ToArray();

        static bool Hostile(Player a, Player b) => a.voluntary || b.voluntary || a.exchange != null && a.exchange == b.exchange && a.exchange.kind != "trade" && a.exchange.phase != "invited";

        // A living crab or attackable player: its place, or null.
        (double x, double z)? Foe(Player p, string id)
        {
            var mob = mobs.FirstOrDefault(b => b.id == id && b.hp > 0);
            if (mob != null) return (mob.x, mob.z);
            var q = ById(id);
            return q != null && q != p && q.hp > 0 && q.trial == null && Hostile(p, q) ? (q.x, q.z) : null;
        }

        // The ability lands: its damage on the target, its cooldown on the caster; a player brought to 0 falls.
        void Release(Player p)
        {
            var c = p.cast;
            p.cast = null;
            p.cooldowns[c.ability.id] = Rooms.Now + Cooldown(c.ability) * 1000;
            Broadcast("cast", new { from = p.profile.Id, c.target, ability = c.ability.id, phase = "release", duration = 0 });
            double damage = Damage(c.ability);
            dirty = true;
            if (damage <= 0 || c.ability.target != "Enemy" || Foe(p, c.target) == null) return;
            var mob = mobs.FirstOrDefault(b => b.id == c.target);
            var q = ById(c.target);
            double hp = mob != null ? mob.Hit(damage) : q.hp = Math.Max(0, q.hp - damage);
            Broadcast("combat", new { from = p.profile.Id, c.target, kind = "hit", ability = c.ability.id, hp, damage });
            if (q != null && hp <= 0) Fall(q, "Slain by " + p.profile.Name);
            revision++;
        }

        void Board(Player p)
        {
            var boat = boats.FirstOrDefault(b => b.id == p.boarding.boat);
            p.boarding = null;
            dirty = true;
            if (boat == null) return;
            if (boat.pilot == "" && boat.owner == p.profile.Id) boat.pilot = p.profile.Id;
            else if (boat.pilot == boat.owner && boat.passenger == "") boat.passenger = p.profile.Id;
            else return;
            p.vehicle = boat.id;
            (p.x, p.y, p.z, p.yaw, p.motion) = (boat.x, 0, boat.z, boat.yaw, "Rowing");
        }

        // Where the skiff's hull (2.25 m fore and aft, 0.55 m abeam) has at least 0.52 m of water under it, as TravelBoat.Navigable asks.
        static bool Navigable(double x, double z, double yaw)
        {
            double r = yaw * Math.PI / 180, sin = Math.Sin(r), cos = Math.Cos(r);
            return new[] { (0.0, 0.0), (0, 2.25), (0, -2.25), (.55, 0), (-.55, 0) }.All(o => GroundAt(x + o.Item1 * cos + o.Item2 * sin, z - o.Item1 * sin + o.Item2 * cos) <= -.52);
        }

        // The skiff as the client rows it (TravelBoat): it turns toward the pilot's heading at 75° a second and eases by 2.4 m/s² toward the
        // throttle's speed (swimming's 2.2 m/s times 2.5 for one rower, 3.5 for two; astern at 35 %), stopping where the water gets shallow.
        void Row(Boat b, double dt)
        {
            if (b.pilot == "") { b.speed = 0; return; }
            double turn = ((b.heading - b.yaw) % 360 + 540) % 360 - 180, target = b.throttle * 2.2 * (b.passenger == "" ? 2.5 : 3.5);
            b.yaw = (b.yaw + Math.Clamp(turn, -75 * dt, 75 * dt) + 360) % 360;
            if (target < 0) target *= .35;
            b.speed = b.speed < target ? Math.Min(target, b.speed + 2.4 * dt) : Math.Max(target, b.speed - 2.4 * dt);
            double r = b.yaw * Math.PI / 180, x = b.x + Math.Sin(r) * b.speed * dt, z = b.z + Math.Cos(r) * b.speed * dt;
            if (Navigable(x, z, b.yaw)) (b.x, b.z) = (x, z);
            else b.speed = 0;
            foreach (var q in players.Values.Where(q => q.vehicle == b.id)) (q.x, q.y, q.z, q.yaw) = (b.x, 0, b.z, b.yaw);
            if (turn != 0 || b.speed != 0) dirty = true;
        }

        // Out over the side, onto the ground there or into the water; the pilot's leaving puts the passenger out too.
        void LeaveBoat(Player p, Boat b)
        {
            foreach (var q in players.Values.Where(q => q.vehicle == b.id && (q == p || b.pilot == p.profile.Id)))
            {
                double r = (b.yaw + (q.profile.Id == b.pilot ? 90 : -90)) * Math.PI / 180, x = b.x + Math.Sin(r) * 1.8, z = b.z + Math.Cos(r) * 1.8;
                q.vehicle = "";
                Place(q, x, Math.Max(GroundAt(x, z), -1), z);
            }
            if (b.pilot == p.profile.Id) (b.pilot, b.passenger, b.anchorAt) = ("", "", Rooms.Now + 3000);
            else b.passenger = "";
            revision++;
        }

        // Combat and travel: the action bar, the wolf, the skiff, the camp and the operator's teleport; null when done, else the refusal.
        string Act(Session session, Player p, string type, string id, JsonElement m)
        {
            bool afoot = p.hp > 0 && p.trial == null && !p.mounted && p.vehicle == "";
            var boat = boats.FirstOrDefault(b => b.id == (Program.Text(m, "boat") ?? p.vehicle));
            var camp = camps.FirstOrDefault(c => c.owner == p.profile.Id);
            switch (type)
            {
                case "attack":
                {
                    var a = Abilities.FirstOrDefault(x => x.id == Program.Text(m, "ability"));
                    if (a == null || !Learned.Contains(a.id)) return "That ability is not learned.";
                    if (!afoot) return "Return on foot to use abilities.";
                    if (p.cast != null || p.cooldowns.TryGetValue(a.id, out var until) && until > Rooms.Now) return "That ability is not ready.";
                    string target = a.target == "Enemy" ? Program.Text(m, "target") ?? "" : p.profile.Id;
                    if (a.target == "Enemy")
                    {
                        if (Foe(p, target) is not { } foe) return "Select a living enemy.";
                        // The catalog's range, plus a body's width; auto-attack waits for its target to come into reach.
                        if (Distance(p.x, p.z, foe.x, foe.z) > a.range + 1) return a.id == "auto-attack" ? null : "Out of range.";
                    }
                    p.cast = new Cast { ability = a, target = target, at = Rooms.Now + a.cast * 1000 };
                    if (a.cast > 0) Broadcast("cast", new { from = p.profile.Id, target, ability = a.id, phase = "start", duration = a.cast });
                    else Release(p);
                    return null;
                }
                case "cast-cancel":
                    if (p.cast != null) Broadcast("cast", new { from = p.profile.Id, p.cast.target, ability = p.cast.ability.id, phase = "cancel", duration = 0 });
                    p.cast = null;
                    return null;
                case "mount":
                    if (!afoot || p.boarding != null) return "Stand on clear land to call your wolf.";
                    p.mountAt = Rooms.Now + 1500;
                    return null;
                case "dismount":
                    p.mounted = false;
                    return null;
                case "travel-cancel":
                    (p.mountAt, p.boarding) = (0, null);
                    return null;
                case "talents":
                    p.talents = m.TryGetProperty("plan", out var plan) ? plan.Clone() : null;
                    return null;
                case "camp-place":
                    if (!afoot) return "Stand on dry ground on foot to set up camp.";
                    camps.Remove(camp);
                    double cx = Rooms.Number(m, "x"), cz = Rooms.Number(m, "z");
                    camps.Add(new Camp { owner = p.profile.Id, x = cx, y = GroundAt(cx, cz), z = cz, yaw = Rooms.Number(m, "yaw") });
                    return null;
                case "camp-fire":
                case "camp-pack":
                    if (camp == null) return "You have no camp.";
                    if (type == "camp-pack") camps.Remove(camp);
                    else camp.lit = Rooms.Number(m, "lit") != 0;
                    return null;
                case "boat-summon":
                {
                    if (!afoot) return "Leave your current travel state first.";
                    if (!m.TryGetProperty("candidates", out var candidates) || candidates.ValueKind != JsonValueKind.Array || candidates.GetArrayLength() == 0)
                        return "Reach a coast with enough water for the skiff.";
                    var own = boats.FirstOrDefault(b => b.owner == p.profile.Id);
                    if (own?.pilot.Length > 0) return "The skiff is occupied.";
                    if (own == null) boats.Add(own = new Boat { owner = p.profile.Id });
                    var spot = candidates[0];
                    (own.x, own.z, own.yaw, own.speed, own.anchorAt) = (Rooms.Number(spot, "x"), Rooms.Number(spot, "z"), Rooms.Number(spot, "yaw"), 0, 0);
                    return null;
                }
                case "boat-board":
                    if (boat == null) return "That skiff is gone.";
                    if (!afoot || Distance(p.x, p.z, boat.x, boat.z) > 6) return "Move closer to the skiff.";
                    if (boat.owner != p.profile.Id && (p.group == null || !p.group.members.Contains(boat.owner))) return "Only your party or raid can board.";
                    // Ten seconds standing still, as the offline skiff asks (TravelVehicles.boardingSeconds).
                    p.boarding = new Boarding { boat = boat.id, until = Rooms.Now + 10000 };
                    return null;
                case "boat-leave":
                    if (boat == null || p.vehicle != boat.id) return "You are not aboard.";
                    LeaveBoat(p, boat);
                    return null;
                case "boat-repair":
                    if (boat == null || boat.owner != p.profile.Id) return "That skiff is not yours.";
                    boat.health = TravelBoat.MaximumHullHealth;
                    return null;
                case "operator-teleport":
                    if (p.vehicle != "") return "Leave the skiff first.";
                    Place(p, Rooms.Number(m, "x"), Rooms.Number(m, "y"), Rooms.Number(m, "z"));
                    p.yaw = Rooms.Number(m, "yaw");
                    session.Message("teleport", new { p.x, p.y, p.z, p.yaw, requestId = id });
                    return null;
            }
            return "unknown";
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
                    Revive(p, Spawn.x, Spawn.y, Spawn.z);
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
            Place(p, x, y, z);
        }

        static void Place(Player p, double x, double y, double z)
        {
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
