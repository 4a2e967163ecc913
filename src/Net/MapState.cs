using Colyseus.Schema;
using UnityEngine.Scripting;

namespace MeldeMex.Net
{
    // Room state decoded from the server. [Preserve] keeps the constructors
    // from being stripped in AOT builds, so every patch still decodes.
    public class MapState : Schema
    {
        /// <summary>
        /// The indices give the wire order and must match the server's schema; renumbering breaks
        /// decoding.
        /// </summary>
        [Type(0, "string")] public string mapId = "arena";
        [Type(1, "map", typeof(MapSchema<PlayerState>))] public MapSchema<PlayerState> players = new MapSchema<PlayerState>();

        [Preserve] public MapState() { }
    }

    public class PlayerState : Schema
    {
        [Type(0, "string")] public string characterId = "";
        [Type(1, "string")] public string name = "";
        /// <summary>
        /// uint16, so 0 to 65535.
        /// </summary>
        [Type(2, "uint16")] public ushort level = 1;
        [Type(3, "string")] public string vocation = "Knight";
        [Type(4, "string")] public string outfit = "knight";
        // Authoritative transform in world coordinates, applied by each client
        // as remote presentation only.
        [Type(5, "float32")] public double x;
        [Type(6, "float32")] public double y;
        [Type(7, "float32")] public double z;
        [Type(8, "float32")] public double ry;
        [Type(9, "float32")] public double speed;
        [Type(10, "float32")] public double moveX;
        [Type(11, "float32")] public double moveZ;
        [Type(12, "boolean")] public bool strafe;

        // Authoritative, like the transform.
        [Type(13, "uint16")] public ushort hp = 100;
        [Type(14, "uint16")] public ushort maxHp = 100;
        [Type(15, "boolean")] public bool invisible;

        // "" on foot, else the id of the mount.
        [Type(16, "string")] public string mount = "";

        [Preserve] public PlayerState() { }
    }
}
