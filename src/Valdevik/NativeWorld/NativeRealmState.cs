/*
 * Declares the client-side Colyseus schema types that mirror the realm room state the server
 * sends. The decoder fills each field by the index in its Type attribute and reads it using the
 * named wire type, so indices and types must stay identical to the server's definitions.
 * NativeRealmState is the root: a map of snapshots. Each snapshot nests players, quests, mobs,
 * graves, auctions and more through ref and array fields. The Preserve constructors stop Unity's
 * code stripping from removing constructors that the decoder calls by reflection.
 */
using UnityEngine.Scripting;
using Colyseus.Schema;

namespace Valdevik.NativeWorld
{
    public class NativeRealmFaction : Schema
    {
        /// <summary>
        /// Indices 0 to 4 fix the wire order for this entry. Swapping or renumbering them would put
        /// decoded values into the wrong fields.
        /// </summary>
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string name;
        [Type(2, "string")] public string standing;
        [Type(3, "string")] public string unlock;
        [Type(4, "int32")] public int points;

        /// <summary>
        /// Every schema type here has this parameterless constructor, which the decoder uses to
        /// create elements; Preserve keeps it in stripped builds.
        /// </summary>
        [Preserve] public NativeRealmFaction() { }
    }

    public class NativeRealmObjective : Schema
    {
        [Type(0, "string")] public string kind;
        [Type(1, "string")] public string target;
        [Type(2, "string")] public string text;
        [Type(3, "int32")] public int count;

        [Preserve] public NativeRealmObjective() { }
    }

    public class NativeRealmQuestState : Schema
    {
        /// <summary>
        /// Arrays start empty rather than null, so readers can iterate progress before the first
        /// patch arrives.
        /// </summary>
        [Type(0, "array", typeof(ArraySchema<int>), "int32")] public ArraySchema<int> progress = new ArraySchema<int>();
        [Type(1, "float64")] public double accepted;
        /// <summary>
        /// Both times are decoded as 64-bit floats into double.
        /// </summary>
        [Type(2, "float64")] public double completed;

        [Preserve] public NativeRealmQuestState() { }
    }

    public class NativeRealmQuest : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string name;
        [Type(2, "string")] public string giver;
        [Type(3, "string")] public string turnin;
        [Type(4, "string")] public string description;
        [Type(5, "string")] public string prerequisite;
        [Type(6, "string")] public string repeat;
        [Type(7, "boolean")] public bool available;
        [Type(8, "int32")] public int level;
        [Type(9, "int32")] public int xp;
        [Type(10, "int32")] public int gold;
        [Type(11, "int32")] public int standing;
        /// <summary>
        /// Each element is a NativeRealmObjective that the decoder creates through its preserved
        /// constructor.
        /// </summary>
        [Type(12, "array", typeof(ArraySchema<NativeRealmObjective>))] public ArraySchema<NativeRealmObjective> objectives = new ArraySchema<NativeRealmObjective>();
        /// <summary>
        /// A ref stays null until the server assigns it, so check it before reading state.progress.
        /// </summary>
        [Type(13, "ref", typeof(NativeRealmQuestState))] public NativeRealmQuestState state;

        [Preserve] public NativeRealmQuest() { }
    }

    /// <summary>
    /// The snapshot uses this one type for both its npcs and its nodes arrays.
    /// </summary>
    public class NativeRealmObject : Schema
    {
        /// <summary>
        /// Coordinates and yaw travel as 32-bit floats and are widened to double here, so they keep
        /// only float precision.
        /// </summary>
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string id;
        [Type(5, "string")] public string name;
        [Type(6, "string")] public string role;
        [Type(7, "string")] public string item;
        [Type(8, "boolean")] public bool ready;

        [Preserve] public NativeRealmObject() { }
    }

    public class NativeRealmMob : Schema
    {
        /// <summary>
        /// Repeats NativeRealmObject's layout at indices 0 to 8 instead of inheriting it, then adds
        /// hp, maxHp and kind at 9 to 11. A change to one layout does not carry over to the other.
        /// </summary>
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string id;
        [Type(5, "string")] public string name;
        [Type(6, "string")] public string role;
        [Type(7, "string")] public string item;
        [Type(8, "boolean")] public bool ready;
        [Type(9, "float32")] public double hp;
        [Type(10, "float32")] public double maxHp;
        [Type(11, "string")] public string kind;

        [Preserve] public NativeRealmMob() { }
    }

    public class NativeRealmGrave : Schema
    {
        [Type(0, "float32")] public double x;
        [Type(1, "float32")] public double y;
        [Type(2, "float32")] public double z;
        [Type(3, "float32")] public double yaw;
        [Type(4, "string")] public string id;
        [Type(5, "string")] public string owner;
        /// <summary>
        /// These durations are float64, so they keep full double precision, unlike the float32
        /// position fields above.
        /// </summary>
        [Type(6, "float64")] public double exclusiveMs;
        [Type(7, "float64")] public double remainingMs;

        [Preserve] public NativeRealmGrave() { }
    }

    public class NativeRealmAuction : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string owner;
        [Type(2, "string")] public string bidder;
        [Type(3, "string")] public string status;
        /// <summary>
        /// A nested NativeRealmStack object that stays null until the server sends it.
        /// </summary>
        [Type(4, "ref", typeof(NativeRealmStack))] public NativeRealmStack item;
        [Type(5, "int32")] public int buyout;
        [Type(6, "int32")] public int bid;
        [Type(7, "int32")] public int deposit;
        [Type(8, "float64")] public double expires;

        [Preserve] public NativeRealmAuction() { }
    }

    public class NativeRealmOfferItem : Schema
    {
        [Type(0, "string")] public string key;
        [Type(1, "string")] public string item;
        [Type(2, "int32")] public int count;
        [Type(3, "boolean")] public bool available;

        [Preserve] public NativeRealmOfferItem() { }
    }

    public class NativeRealmOffer : Schema
    {
        [Type(0, "int32")] public int gold;
        /// <summary>
        /// Each offer holds a gold amount plus an ordered list of offer items.
        /// </summary>
        [Type(1, "array", typeof(ArraySchema<NativeRealmOfferItem>))] public ArraySchema<NativeRealmOfferItem> items = new ArraySchema<NativeRealmOfferItem>();

        [Preserve] public NativeRealmOffer() { }
    }

    public class NativeRealmExchange : Schema
    {
        [Type(0, "string")] public string id;
        [Type(1, "string")] public string kind;
        [Type(2, "string")] public string phase;
        [Type(3, "string")] public string winner;
        /// <summary>
        /// players, offers, locked and accepted are separate arrays. Nothing in this type links
        /// their elements to each other.
        /// </summary>
        [Type(4, "array", typeof(ArraySchema<string>), "string")] public ArraySchema<string> players = new ArraySchema<string>();
        [Type(5, "array", typeof(ArraySchema<NativeRealmOffer>))] public ArraySchema<NativeRealmOffer> offers = new ArraySchema<NativeRealmOffer>();
        [Type(6, "int32")] public int revision;
        [Type(7, "array", typeof(ArraySchema<bool>), "boolean")] public ArraySchema<bool> locked = new ArraySchema<bool>();
        [Type(8, "array", typeof(ArraySchema<bool>), "boolean")] public ArraySchema<bool> accepted = new ArraySchema<bool>();
        [Type(9, "float64")] public double starts;
        [Type(10, "float64")] public double expires;

        [Preserve] public NativeRealmExchange() { }
    }

    public class NativeRealmSnapshot : Schema
    {
        /// <summary>
        /// Snapshot fields use indices 0 to 20. A new field needs an index the server also uses,
        /// and existing indices must not be reassigned.
        /// </summary>
        [Type(0, "int32")] public int streamSequence;
        [Type(1, "ref", typeof(NativeRealmEnvironment))] public NativeRealmEnvironment environment;
        [Type(2, "array", typeof(ArraySchema<NativeRealmField>))] public ArraySchema<NativeRealmField> fields = new ArraySchema<NativeRealmField>();
        [Type(3, "ref", typeof(NativeRealmTrial))] public NativeRealmTrial helvegr;
        [Type(4, "int32")] public int revision;
        [Type(5, "float64")] public double now;
        [Type(6, "ref", typeof(NativeRealmPlayer))] public NativeRealmPlayer self;
        [Type(7, "array", typeof(ArraySchema<NativeRealmPlayer>))] public ArraySchema<NativeRealmPlayer> players = new ArraySchema<NativeRealmPlayer>();
        /// <summary>
        /// Uses the same NativeRealmPlayer type as players but is decoded into a separate array.
        /// </summary>
        [Type(8, "array", typeof(ArraySchema<NativeRealmPlayer>))] public ArraySchema<NativeRealmPlayer> ignoredPlayers = new ArraySchema<NativeRealmPlayer>();
        [Type(9, "ref", typeof(NativeRealmGroup))] public NativeRealmGroup group;
        [Type(10, "array", typeof(ArraySchema<NativeRealmGroup>))] public ArraySchema<NativeRealmGroup> groups = new ArraySchema<NativeRealmGroup>();
        [Type(11, "array", typeof(ArraySchema<NativeRealmInvite>))] public ArraySchema<NativeRealmInvite> invites = new ArraySchema<NativeRealmInvite>();
        [Type(12, "array", typeof(ArraySchema<NativeRealmFaction>))] public ArraySchema<NativeRealmFaction> factions = new ArraySchema<NativeRealmFaction>();
        [Type(13, "array", typeof(ArraySchema<NativeRealmQuest>))] public ArraySchema<NativeRealmQuest> quests = new ArraySchema<NativeRealmQuest>();
        [Type(14, "array", typeof(ArraySchema<NativeRealmObject>))] public ArraySchema<NativeRealmObject> npcs = new ArraySchema<NativeRealmObject>();
        [Type(15, "array", typeof(ArraySchema<NativeRealmObject>))] public ArraySchema<NativeRealmObject> nodes = new ArraySchema<NativeRealmObject>();
        [Type(16, "array", typeof(ArraySchema<NativeRealmMob>))] public ArraySchema<NativeRealmMob> mobs = new ArraySchema<NativeRealmMob>();
        [Type(17, "array", typeof(ArraySchema<NativeRealmGrave>))] public ArraySchema<NativeRealmGrave> graves = new ArraySchema<NativeRealmGrave>();
        [Type(18, "array", typeof(ArraySchema<NativeRealmAuction>))] public ArraySchema<NativeRealmAuction> auctions = new ArraySchema<NativeRealmAuction>();
        /// <summary>
        /// exchange and movement are single nested refs, null whenever the server has not sent one.
        /// </summary>
        [Type(19, "ref", typeof(NativeRealmExchange))] public NativeRealmExchange exchange;
        [Type(20, "ref", typeof(NativeRealmMovementAck))] public NativeRealmMovementAck movement;

        [Preserve] public NativeRealmSnapshot() { }
    }

    public class NativeRealmState : Schema
    {
        /// <summary>
        /// Root of the room state: a string-keyed map of snapshots. It starts empty and gains or
        /// loses entries as the server adds or removes keys.
        /// </summary>
        [Type(0, "map", typeof(MapSchema<NativeRealmSnapshot>))] public MapSchema<NativeRealmSnapshot> views = new MapSchema<NativeRealmSnapshot>();

        [Preserve] public NativeRealmState() { }
    }
}
