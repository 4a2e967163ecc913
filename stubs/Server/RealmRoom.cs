// Stand-in for the Saltrock realm's "saltrock" room (SaltrockRealm, NativeRealmState): each session's own view, movement acknowledged, commands answered, chat relayed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace StandIn.Server
{
    public sealed class RealmRoom : Room
    {
        sealed class Player
        {
            public RealmProfile profile;
            public bool views;               // schema-v1: state views; otherwise "snapshot" messages
            public double x, y, z, yaw, pitch;
            public string motion = "Idle";
            public double hp = 100, maxHp = 100, mana = 100;
            public int stream, epoch = 1, seq, step;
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
            players.Remove(session.Id);
            revision++;
        }

        static Dictionary<string, object> Record(Player p) => new Dictionary<string, object>
        {
            ["id"] = p.profile.Id, ["name"] = p.profile.Name, ["x"] = p.x, ["y"] = p.y, ["z"] = p.z, ["yaw"] = p.yaw,
            ["motion"] = p.motion, ["motionPitch"] = p.pitch, ["vehicle"] = "", ["group"] = "", ["oath"] = "", ["zone"] = "",
            ["level"] = 1, ["xp"] = 0, ["gold"] = 0, ["hp"] = p.hp, ["maxHp"] = p.maxHp, ["mana"] = p.mana, ["rage"] = 0,
            ["movementScale"] = 1, ["durability"] = 100, ["online"] = true,
        };

        // The server's answer to the inputs it has applied: the last seq and the body it ended in.
        static object Ack(Player p) => new
        {
            p.epoch, p.seq, p.step, now = Rooms.Now,
            state = new
            {
                body = new { p.x, p.y, p.z, p.yaw, vx = 0, vy = 0, vz = 0, grounded = true, airborne = false, p.motion },
                mode = "foot", p.motion,
            },
        };

        Dictionary<string, object> View(Player self)
        {
            var view = new Dictionary<string, object>
            {
                ["streamSequence"] = ++self.stream, ["revision"] = revision, ["now"] = Rooms.Now,
                ["self"] = Record(self), ["players"] = players.Values.Select(Record).ToArray(),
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

        // Flat ground, one 20 ms tick an input, at the foot speeds the client's motor uses; no terrain here, so height is kept.
        static void Step(Player p, JsonElement input)
        {
            int seq = (int)Rooms.Number(input, "seq", -1);
            if ((int)Rooms.Number(input, "epoch", p.epoch) != p.epoch || seq <= p.seq) return;
            double forward = Rooms.Number(input, "forward"), strafe = Rooms.Number(input, "strafe");
            bool walk = Rooms.Number(input, "walk") != 0;
            p.yaw = Rooms.Number(input, "yaw", p.yaw);
            double magnitude = Math.Max(1, Math.Sqrt(forward * forward + strafe * strafe)), yaw = p.yaw * Math.PI / 180;
            double speed = (walk ? 1.6 : 4.2) * (forward < 0 ? .55 : 1) * .02 / magnitude;
            p.x += (Math.Sin(yaw) * forward + Math.Cos(yaw) * strafe) * speed;
            p.z += (Math.Cos(yaw) * forward - Math.Sin(yaw) * strafe) * speed;
            p.motion = Math.Sqrt(forward * forward + strafe * strafe) > .001 ? (!walk && forward >= 0 ? "Run" : "Walk") : "Idle";
            p.seq = seq;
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
            // Only chat is served here; every other command is refused by name so the client shows why.
            session.Message("result", new { id, ok = false, code = "unsupported", message = "This realm server does not handle \"" + type + "\" commands." });
        }
    }
}
