// Stand-in for UnityEngine.Gizmos, UnityEngine.Profiling.Profiler and EntityId (Unity engine), written from src's calls.
using System;

namespace UnityEngine
{
    // Gizmos are drawn only in the editor's scene view; a player keeps the state and draws nothing.
    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    // An object's identity, ordered as its instance id is.
    public readonly partial struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        private readonly int m_Id;
        internal EntityId(int id) { m_Id = id; }
        public bool Equals(EntityId other) { return m_Id == other.m_Id; }
        public int CompareTo(EntityId other) { return m_Id.CompareTo(other.m_Id); }
        public override bool Equals(object obj) { return obj is EntityId e && e.m_Id == m_Id; }
        public override int GetHashCode() { return m_Id; }
        public override string ToString() { return m_Id.ToString(); }
        public static bool operator ==(EntityId a, EntityId b) { return a.m_Id == b.m_Id; }
        public static bool operator !=(EntityId a, EntityId b) { return a.m_Id != b.m_Id; }
    }

    public partial class Object
    {
        public EntityId GetEntityId() { return new EntityId(m_InstanceId); }
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        // The managed heap is what this player allocates.
        public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
    }
}
