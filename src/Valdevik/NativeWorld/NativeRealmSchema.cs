using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Colyseus;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using Colyseus.Schema;
using UnityEngine.Scripting;

namespace Valdevik.NativeWorld
{
    // Schema classes for the shared realm state. Field index and wire type in each
    // attribute are the wire contract with the server.

    public class NativeRealmMotorBody : Schema
    {
        [Type(0, "float64")] public double x;
        [Type(1, "float64")] public double y;
        [Type(2, "float64")] public double z;
        [Type(3, "float64")] public double yaw;
        [Type(4, "float64")] public double vx;
        [Type(5, "float64")] public double vy;
        [Type(6, "float64")] public double vz;
        [Type(7, "boolean")] public bool grounded;
        [Type(8, "boolean")] public bool airborne;
        [Type(9, "string")] public string motion;

        [Preserve] public NativeRealmMotorBody() { }
    }

    public class NativeRealmMovementState : Schema
    {
        [Type(0, "ref", typeof(NativeRealmMotorBody))] public NativeRealmMotorBody body;
        [Type(1, "string")] public string mode;
        [Type(2, "string")] public string motion;
        [Type(3, "boolean")] public bool freeSwim;
        [Type(4, "boolean")] public bool waterLeap;
        [Type(5, "boolean")] public bool surfaceArmed;
        [Type(6, "boolean")] public bool hasSurface;
        [Type(7, "boolean")] public bool suppressJump;
        [Type(8, "float64")] public double previousSurface;
        [Type(9, "float64")] public double swimPitch;

        [Preserve] public NativeRealmMovementState() { }
    }

    public class NativeRealmMovementAck : Schema
    {
        [Type(0, "int32")] public int epoch;
        [Type(1, "int32")] public int seq;
        [Type(2, "int32")] public int step;
        [Type(3, "float64")] public double now;
        [Type(4, "ref", typeof(NativeRealmMovementState))] public NativeRealmMovementState state;

        [Preserve] public NativeRealmMovementAck() { }
    }

    public class NativeRealmPosition : Schema
    {
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;

        [Preserve] public NativeRealmPosition() { }
    }

    public class NativeRealmRock : Schema
    {
        [Type(0, "int32")] public int id;
        [Type(1, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition target;
        [Type(2, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition origin;
        [Type(3, "float32")] public double radius;
        [Type(4, "float32")] public double diameter;
        [Type(5, "float64")] public double warned;
        [Type(6, "float64")] public double impact;
        [Type(7, "boolean")] public bool resolved;

        [Preserve] public NativeRealmRock() { }
    }

    public class NativeRealmHazard : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string kind;
        [Type(2, "float64")] public double start;
        [Type(3, "float64")] public double end;
        [Type(4, "int32")] public int seed;
        [Type(5, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition origin;
        [Type(6, "float32")] public double dx;
        [Type(7, "float32")] public double dz;
        [Type(8, "array", typeof(ArraySchema<NativeRealmRock>))] public ArraySchema<NativeRealmRock> rocks = new ArraySchema<NativeRealmRock>();

        [Preserve] public NativeRealmHazard() { }
    }

    public class NativeRealmLightning : Schema
    {
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string id;
        [Type(5, "float64")] public double at;

        [Preserve] public NativeRealmLightning() { }
    }

    public class NativeRealmCamp : Schema
    {
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string id;
        [Type(5, "string")] public string owner;
        [Type(6, "boolean")] public bool lit;
        [Type(7, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition fire;
        [Type(8, "float32")] public double radius;

        [Preserve] public NativeRealmCamp() { }
    }

    public class NativeRealmBoat : Schema
    {
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string id;
        [Type(5, "string")] public string owner;
        [Type(6, "string")] public string pilot;
        [Type(7, "string")] public string passenger;
        [Type(8, "float32")] public double health;
        [Type(9, "float32")] public double speed;
        [Type(10, "float64")] public double anchorAt;
        [Type(11, "boolean")] public bool anchored;

        [Preserve] public NativeRealmBoat() { }
    }

    public class NativeRealmEnvironment : Schema
    {
        [Type(0, "float64")] public double epoch;
        [Type(1, "float64")] public double waterEpoch;
        [Type(2, "float64")] public double dayMs;
        [Type(3, "float64")] public double weatherStart;
        [Type(4, "float32")] public double baseHour;
        [Type(5, "float32")] public double hour;
        [Type(6, "float32")] public double seaState;
        [Type(7, "int32")] public int weather;
        [Type(8, "boolean")] public bool @operator;
        [Type(9, "ref", typeof(NativeRealmHazard))] public NativeRealmHazard @event;
        [Type(10, "ref", typeof(NativeRealmLightning))] public NativeRealmLightning lightning;
        [Type(11, "array", typeof(ArraySchema<NativeRealmCamp>))] public ArraySchema<NativeRealmCamp> camps = new ArraySchema<NativeRealmCamp>();
        [Type(12, "array", typeof(ArraySchema<NativeRealmBoat>))] public ArraySchema<NativeRealmBoat> boats = new ArraySchema<NativeRealmBoat>();
        [Type(13, "float32")] public double mist;

        [Preserve] public NativeRealmEnvironment() { }
    }

    public class NativeRealmField : Schema
    {
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string id;
        [Type(5, "string")] public string from;
        [Type(6, "string")] public string ability;
        [Type(7, "float64")] public double until;
        [Type(8, "float32")] public double radius;
        [Type(9, "int32")] public int charges;

        [Preserve] public NativeRealmField() { }
    }

    public class NativeRealmTrialEnemy : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "float32")] public double x;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double hp;
        [Type(4, "float32")] public double maxHp;

        [Preserve] public NativeRealmTrialEnemy() { }
    }

    public class NativeRealmTrial : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string phase;
        [Type(2, "float32")] public double x;
        [Type(3, "float32")] public double z;
        [Type(4, "float32")] public double yaw;
        [Type(5, "float32")] public double hp;
        [Type(6, "float32")] public double maxHp;
        [Type(7, "float32")] public double notice;
        [Type(8, "int32")] public int kills;
        [Type(9, "boolean")] public bool guard;
        [Type(10, "boolean")] public bool prototype;
        [Type(11, "float64")] public double ready;
        [Type(12, "float64")] public double guardReady;
        [Type(13, "ref", typeof(NativeRealmTrialEnemy))] public NativeRealmTrialEnemy enemy;

        [Preserve] public NativeRealmTrial() { }
    }

    public class NativeRealmBoarding : Schema
    {
        [Type(0, "string")] public string boat;
        [Type(1, "float64")] public double until;
        [Type(2, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition origin;

        [Preserve] public NativeRealmBoarding() { }
    }

    public class NativeRealmTalentPlan : Schema
    {
        [Type(0, "array", typeof(ArraySchema<int>), "int32")] public ArraySchema<int> specializations = new ArraySchema<int>();
        [Type(1, "array", typeof(ArraySchema<int>), "int32")] public ArraySchema<int> choices = new ArraySchema<int>();
        [Type(2, "array", typeof(ArraySchema<int>), "int32")] public ArraySchema<int> minor = new ArraySchema<int>();

        [Preserve] public NativeRealmTalentPlan() { }
    }

    public class NativeRealmTravel : Schema
    {
        [Type(0, "string")] public string from;
        [Type(1, "string")] public string ability;
        [Type(2, "float64")] public double start;
        [Type(3, "float64")] public double end;
        [Type(4, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition origin;
        [Type(5, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition destination;

        [Preserve] public NativeRealmTravel() { }
    }

    public class NativeRealmCooldown : Schema
    {
        [Type(0, "string")] public string ability;
        [Type(1, "float64")] public double until;

        [Preserve] public NativeRealmCooldown() { }
    }

    public class NativeRealmStack : Schema
    {
        [Type(0, "string")] public string key;
        [Type(1, "string")] public string item;
        [Type(2, "int32")] public int count;
        [Type(3, "boolean")] public bool bound;

        [Preserve] public NativeRealmStack() { }
    }

    public class NativeRealmDelivery : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string reason;
        [Type(2, "int32")] public int gold;
        [Type(3, "array", typeof(ArraySchema<NativeRealmStack>))] public ArraySchema<NativeRealmStack> items = new ArraySchema<NativeRealmStack>();

        [Preserve] public NativeRealmDelivery() { }
    }

    public class NativeRealmDeath : Schema
    {
        [Type(0, "string")] public string cause;
        [Type(1, "float64")] public double at;
        [Type(2, "float64")] public double protectionUntil;
        [Type(3, "ref", typeof(NativeRealmPosition))] public NativeRealmPosition returnPoint;

        [Preserve] public NativeRealmDeath() { }
    }

    public class NativeRealmPlayer : Schema
    {
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string motion;
        [Type(5, "float32")] public double motionPitch;
        [Type(6, "string")] public string vehicle;
        [Type(7, "boolean")] public bool mounted;
        [Type(8, "float64")] public double mountAt;
        [Type(9, "ref", typeof(NativeRealmBoarding))] public NativeRealmBoarding boarding;
        [Type(10, "float32")] public double cold;
        [Type(11, "ref", typeof(NativeRealmTalentPlan))] public NativeRealmTalentPlan talents;
        [Type(12, "array", typeof(ArraySchema<string>), "string")] public ArraySchema<string> learned = new ArraySchema<string>();
        [Type(13, "float32")] public double mana;
        [Type(14, "float32")] public double rage;
        [Type(15, "float32")] public double movementScale;
        [Type(16, "boolean")] public bool warm;
        [Type(17, "boolean")] public bool speedBoost;
        [Type(18, "boolean")] public bool slowed;
        [Type(19, "ref", typeof(NativeRealmTravel))] public NativeRealmTravel travel;
        [Type(20, "string")] public string id;
        [Type(21, "string")] public string name;
        [Type(22, "string")] public string group;
        [Type(23, "string")] public string oath;
        [Type(24, "string")] public string zone;
        [Type(25, "int32")] public int level;
        [Type(26, "int32")] public int xp;
        [Type(27, "int32")] public int gold;
        [Type(28, "float32")] public double hp;
        [Type(29, "float32")] public double maxHp;
        [Type(30, "float32")] public double durability;
        [Type(31, "boolean")] public bool online;
        [Type(32, "boolean")] public bool wanted;
        [Type(33, "boolean")] public bool attackable;
        [Type(34, "boolean")] public bool voluntary;
        [Type(35, "boolean")] public bool inCity;
        [Type(36, "boolean")] public bool atSea;
        [Type(37, "float64")] public double wantedMs;
        [Type(38, "float64")] public double seaUntil;
        [Type(39, "float64")] public double combatUntil;
        [Type(40, "float64")] public double globalUntil;
        [Type(41, "array", typeof(ArraySchema<NativeRealmCooldown>))] public ArraySchema<NativeRealmCooldown> cooldowns = new ArraySchema<NativeRealmCooldown>();
        [Type(42, "array", typeof(ArraySchema<NativeRealmCooldown>))] public ArraySchema<NativeRealmCooldown> effects = new ArraySchema<NativeRealmCooldown>();
        [Type(43, "array", typeof(ArraySchema<string>), "string")] public ArraySchema<string> ignores = new ArraySchema<string>();
        [Type(44, "array", typeof(ArraySchema<NativeRealmStack>))] public ArraySchema<NativeRealmStack> inventory = new ArraySchema<NativeRealmStack>();
        [Type(45, "array", typeof(ArraySchema<NativeRealmDelivery>))] public ArraySchema<NativeRealmDelivery> mail = new ArraySchema<NativeRealmDelivery>();
        [Type(46, "ref", typeof(NativeRealmDeath))] public NativeRealmDeath death;
        [Type(47, "boolean")] public bool gliding;
        [Type(48, "boolean")] public bool mountDazed;

        [Preserve] public NativeRealmPlayer() { }
    }

    public class NativeRealmGroup : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string leader;
        [Type(2, "boolean")] public bool raid;
        [Type(3, "array", typeof(ArraySchema<string>), "string")] public ArraySchema<string> members = new ArraySchema<string>();
        [Type(4, "int32")] public int size;

        [Preserve] public NativeRealmGroup() { }
    }

    public class NativeRealmInvite : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string from;
        [Type(2, "string")] public string to;
        [Type(3, "string")] public string name;
        [Type(4, "string")] public string kind;
        [Type(5, "float64")] public double expires;

        [Preserve] public NativeRealmInvite() { }
    }

    // Transport adapter for the two realm rooms this client can join: the typed schema-v1
    // room, whose per-session view is normalized into a RealmSnapshot, and the plain Schema
    // room. Exposes a small surface over both `Room<TState>` flavors.
    public abstract class RealmConnection
    {
        public abstract Task Send(string type, object message = null);
        public abstract Task Leave();
        // Fires the handler only for messages of the declared type.
        public abstract void OnMessage<T>(string type, Action<T> handler);
        public abstract event CloseWithCodeEventHandler OnLeave;
        // Invokes `changed` with a fresh RealmSnapshot whenever schema state changes.
        public abstract void Observe(Action<RealmSnapshot> changed);

        public static async Task<RealmConnection> Join(Client client, bool shared, Dictionary<string, object> options)
        {
            if (!shared)
            {
                var plainRoom = await client.JoinOrCreate<Schema>("saltrock", options);
                return new Connection<Schema>(plainRoom, null);
            }

            options["stateSync"] = "schema-v1";
            var typedRoom = await client.JoinOrCreate<NativeRealmState>("saltrock", options);
            return new Connection<NativeRealmState>(typedRoom, state =>
            {
                NativeRealmSnapshot view;
                if (state?.views == null || !state.views.TryGetValue(typedRoom.SessionId, out view))
                {
                    return null;
                }
                return RealmSnapshotReader.Normalize(NativePresentation.Read(view));
            });
        }

        private sealed class Connection<TState> : RealmConnection where TState : Schema
        {
            private readonly Room<TState> room;
            private readonly Func<TState, RealmSnapshot> convert;

            public Connection(Room<TState> room, Func<TState, RealmSnapshot> convert)
            {
                this.room = room;
                this.convert = convert;
            }

            public override Task Send(string type, object message = null) =>
                message == null ? room.Send(type) : room.Send(type, message);

            public override Task Leave() => room.Leave();

            public override void OnMessage<T>(string type, Action<T> handler) =>
                room.OnMessage(type, handler);

            public override event CloseWithCodeEventHandler OnLeave
            {
                add { room.OnLeave += value; }
                remove { room.OnLeave -= value; }
            }

            public override void Observe(Action<RealmSnapshot> changed)
            {
                if (convert == null)
                {
                    return;
                }
                room.OnStateChange += (state, initial) =>
                {
                    var snap = convert(state);
                    if (snap != null)
                    {
                        changed(snap);
                    }
                };
                // Seed once if a typed view is already present at subscribe time.
                var current = convert(room.State);
                if (current != null)
                {
                    changed(current);
                }
            }
        }
    }
}
