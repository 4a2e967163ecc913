// Stand-in for Unity.Mathematics (Unity package): float2 and float3, as src and the water stand-in use them.

// The package names its types in lower case, as shader code does.
#pragma warning disable CS8981

namespace Unity.Mathematics
{
    public partial struct float2
    {
        /// <summary>
        /// Neither float2 nor float3 here declares == or !=, so a == b on them does not compile.
        /// The package defines == component by component, giving a bool2, or a bool3 for float3.
        /// </summary>
        public float x, y;

        public float2(float x, float y) { this.x = x; this.y = y; }

        public static implicit operator float2(float v) => new float2(v, v);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator *(float2 a, float s) => new float2(a.x * s, a.y * s);
        public static float2 operator *(float s, float2 a) => new float2(a.x * s, a.y * s);
        public static float2 operator /(float2 a, float s) => new float2(a.x / s, a.y / s);
        public static float2 operator +(float2 a, float s) => new float2(a.x + s, a.y + s);
        public static float2 operator -(float2 a, float s) => new float2(a.x - s, a.y - s);

        public override string ToString() => "float2(" + x + "f, " + y + "f)";
    }

    public partial struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator float3(float v) => new float3(v, v, v);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float s) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator *(float s, float3 a) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator /(float3 a, float s) => new float3(a.x / s, a.y / s, a.z / s);

        public override string ToString() => "float3(" + x + "f, " + y + "f, " + z + "f)";
    }
}
