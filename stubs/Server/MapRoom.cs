// Stand-in for the game server's "map" room (NetworkWorld, MapState): the joined players' state, chat and casts relayed, bag and vitals answered, monsters hit, brought back, tamed and ridden.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace StandIn.Server
{
    public sealed class MapRoom : Room
    {
        sealed class Player
        {
            public Character character;
            public double x, y, z, ry, speed, moveX, moveZ;
            public bool strafe;
            public double hp = 100, maxHp = 100, mana = 100;
            public string mount = "", ownedMount = "";
            public double pingSent, lastRtt;
        }

        // The slot each item of the starter kit is worn in.
        static readonly Dictionary<string, string> slots = new Dictionary<string, string> { { "apprentice_staff", "weapon" }, { "leather_tunic", "armor" } };

        // What a cast at a monster takes from its health (the client's own damage at level 1); other spells don't aim at one.
        static readonly Dictionary<string, double> damage = new Dictionary<string, double> { { "bolt", 35 }, { "ice", 63 }, { "thunder", 12 }, { "portal", 18 } };

        // The monsters a player can ride.
        static readonly HashSet<string> tameable = new HashSet<string> { "nightmare", "soul", "terror", "usurper" };

        readonly string mapId;
        readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        // The map's monsters, known from the first hit on each (the client names them "tile:kind" and says where they stand).
        readonly Dictionary<string, Mob> mobs = new Dictionary<string, Mob>();
        double nextPing;

        public MapRoom(string mapId)
        {
            this.mapId = mapId;
        }

        protected override string Join(Session session, JsonElement options)
        {
            var account = Store.ByAccessToken(Program.Text(options, "token"));
            if (account == null) return "Sessão expirada — entre de novo";
            if (Rooms.Number(options, "protocol", 3) != 3) return "Versão do jogo desatualizada — atualize o jogo";
            Character character;
            lock (Store.Gate) character = Store.Characters(account).Find(c => c.id == Program.Text(options, "characterId"));
            if (character == null) return "Personagem não encontrado";
            if (players.Values.Any(p => p.character == character)) return "Esse personagem já está online";
            var player = new Player { character = character };
            // A new character starts at the arena's centre.
            if (character.placed) (player.x, player.y, player.z, player.ry) = (character.x, character.y, character.z, character.ry);
            players[session.Id] = player;
            return null;
        }

        protected override void Left(Session session) => players.Remove(session.Id);

        object State() => new
        {
            mapId,
            players = players.ToDictionary(p => p.Key, p => (object)new
            {
                characterId = p.Value.character.id, name = p.Value.character.name, level = p.Value.character.level,
                vocation = p.Value.character.vocation, outfit = p.Value.character.outfit,
                p.Value.x, p.Value.y, p.Value.z, p.Value.ry, p.Value.speed, p.Value.moveX, p.Value.moveZ, p.Value.strafe,
                hp = (int)p.Value.hp, maxHp = (int)p.Value.maxHp, invisible = false, p.Value.mount,
            }),
        };

        protected override void SendState(Session session) => session.Send(new { op = "state", state = State() });

        object Mobs() => new { mobs = mobs.Values.Select(b => new { b.id, b.x, b.y, b.z, hp = (int)b.hp, maxHp = (int)b.maxHp }).ToArray() };

        protected override void Tick()
        {
            if (dirty)
            {
                dirty = false;
                var frame = new { op = "state", state = State() };
                foreach (var s in sessions.Values) s.Send(frame);
            }
            // Latency probe: the client echoes t, and the next ping carries the measured round trip.
            double now = Rooms.Now;
            bool back = false;
            foreach (var mob in mobs.Values) back |= mob.Return(now);
            if (back) Broadcast("mobs", Mobs());
            if (now < nextPing) return;
            nextPing = now + 5000;
            foreach (var s in sessions.Values)
            {
                var p = players[s.Id];
                p.pingSent = now;
                s.Message("ping", new { t = now, last = p.lastRtt });
            }
        }

        void Vitals(Session s, Player p) => s.Message("vitals", new { p.hp, p.maxHp, p.mana, level = p.character.level, xp = 0 });

        void Inventory(Session s, Player p) => s.Message("inventory", new
        {
            items = p.character.bag.ToArray(),
            equipment = p.character.equipment,
            gold = 0,
            mount = p.ownedMount,
            stats = new { power = 10, vigor = 10, armor = 0, maxHp = (int)p.maxHp },
        });

        static void Put(Character c, string id)
        {
            var stack = c.bag.Find(i => i.id == id);
            if (stack != null) stack.count++;
            else c.bag.Add(new Item { id = id, count = 1 });
        }

        void Hit(string target, string spell, JsonElement cast)
        {
            if (!target.Contains(':') || !damage.TryGetValue(spell, out var amount)) return;
            if (!mobs.TryGetValue(target, out var mob))
                mobs[target] = mob = new Mob { id = target, x = Rooms.Number(cast, "x"), y = Rooms.Number(cast, "y"), z = Rooms.Number(cast, "z") };
            if (mob.hp <= 0) return;
            mob.Hit(amount);
            Broadcast("mobs", Mobs());
        }

        void Correct(Session s, Player p) => s.Message("correct", new { p.x, p.y, p.z });

        protected override void Message(Session session, string type, JsonElement m)
        {
            var p = players[session.Id];
            switch (type)
            {
                case "move":
                    p.x = Rooms.Number(m, "x", p.x); p.y = Rooms.Number(m, "y", p.y); p.z = Rooms.Number(m, "z", p.z);
                    p.ry = Rooms.Number(m, "ry", p.ry); p.speed = Rooms.Number(m, "speed"); p.moveX = Rooms.Number(m, "moveX");
                    p.moveZ = Rooms.Number(m, "moveZ"); p.strafe = Rooms.Number(m, "strafe") != 0;
                    (p.character.x, p.character.y, p.character.z, p.character.ry, p.character.placed) = (p.x, p.y, p.z, p.ry, true);
                    dirty = true;
                    break;
                case "chat":
                    string text = (Program.Text(m, "text") ?? "").Trim();
                    if (text.Length > 0) Broadcast("chat", new { from = p.character.name, text, channel = Program.Text(m, "channel") ?? "Geral" });
                    break;
                case "cast":
                    Broadcast("cast", new
                    {
                        id = session.Id, spell = Program.Text(m, "spell"), target = Program.Text(m, "target"),
                        x = Rooms.Number(m, "x"), y = Rooms.Number(m, "y"), z = Rooms.Number(m, "z"),
                    }, session);
                    Hit(Program.Text(m, "target") ?? "", Program.Text(m, "spell") ?? "", m);
                    break;
                case "sync":
                    // The client asks once it has placed itself and knows its tile's monsters, so their health goes out here.
                    Vitals(session, p);
                    Inventory(session, p);
                    if (mobs.Count > 0) session.Message("mobs", Mobs());
                    break;
                case "unequip":
                    string slot = Program.Text(m, "slot") ?? "";
                    if (p.character.equipment.TryGetValue(slot, out var worn) && worn != "")
                    {
                        p.character.equipment[slot] = "";
                        Put(p.character, worn);
                    }
                    Inventory(session, p);
                    break;
                case "equip":
                    // What is worn in that slot goes back into the bag.
                    string id = Program.Text(m, "id") ?? "";
                    var item = p.character.bag.Find(i => i.id == id);
                    if (item != null && slots.TryGetValue(id, out var into))
                    {
                        if (--item.count == 0) p.character.bag.Remove(item);
                        if (p.character.equipment[into] != "") Put(p.character, p.character.equipment[into]);
                        p.character.equipment[into] = id;
                    }
                    Inventory(session, p);
                    break;
                case "pong":
                    if (p.pingSent > 0) p.lastRtt = Rooms.Now - p.pingSent;
                    break;
                case "tame":
                    // Mob ids read "tile:kind"; the client has checked the target's health, the kind is checked here.
                    string target = Program.Text(m, "target") ?? "";
                    string kind = target.Substring(target.IndexOf(':') + 1);
                    if (!tameable.Contains(kind))
                    {
                        session.Message("tame", new { state = "fail", kind, reason = "Só dragões podem ser domados" });
                        break;
                    }
                    session.Message("tame", new { state = "start", kind });
                    p.ownedMount = kind;
                    session.Message("tame", new { state = "ok", kind });
                    Inventory(session, p);
                    break;
                case "mount":
                    if (p.ownedMount != "") { p.mount = p.mount == "" ? p.ownedMount : ""; dirty = true; }
                    break;
                case "unstick":
                    Correct(session, p);
                    break;
                case "respawn":
                    p.hp = p.maxHp;
                    (p.x, p.y, p.z) = (0, 0, 0);
                    Correct(session, p);
                    Vitals(session, p);
                    dirty = true;
                    break;
            }
        }
    }
}
