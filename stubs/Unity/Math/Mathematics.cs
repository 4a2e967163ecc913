// Stand-in for Unity.Mathematics (Unity package): float2/float3/float4 and math, as src and the water stand-in use them.
using System;

// The package names its types in lower case, as shader code does.
#pragma warning disable CS8981

namespace Unity.Mathematics
{
    public partial struct float2
    {
        public float x, y;

        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = v; y = v; }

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
        public float3(float2 xy, float z) { x = xy.x; y = xy.y; this.z = z; }
        public float3(float v) { x = v; y = v; z = v; }

        public float2 xy => new float2(x, y);
        public float2 xz => new float2(x, z);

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

    public partial struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float v) { x = v; y = v; z = v; w = v; }

        public float2 xy => new float2(x, y);
        public float2 zw => new float2(z, w);
        public float3 xyz => new float3(x, y, z);

        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);

        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static float4 operator *(float4 a, float s) => new float4(a.x * s, a.y * s, a.z * s, a.w * s);
        public static float4 operator *(float s, float4 a) => new float4(a.x * s, a.y * s, a.z * s, a.w * s);
    }

    // Lower-case shader-style helpers.
    public static partial class math
    {
        public const float PI = (float)Math.PI;

        public static float2 float2(float x, float y) => new float2(x, y);
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float4 float4(float x, float y, float z, float w) => new float4(x, y, z, w);

        public static float sin(float x) => (float)Math.Sin(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float exp(float x) => (float)Math.Exp(x);
        public static float pow(float x, float y) => (float)Math.Pow(x, y);
        public static float abs(float x) => Math.Abs(x);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float frac(float x) => x - (float)Math.Floor(x);
        public static float min(float a, float b) => Math.Min(a, b);
        public static float max(float a, float b) => Math.Max(a, b);
        public static float clamp(float x, float a, float b) => Math.Max(a, Math.Min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float2 lerp(float2 a, float2 b, float t) => a + (b - a) * t;
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
        public static float radians(float deg) => deg * (PI / 180f);
        public static float degrees(float rad) => rad * (180f / PI);

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float length(float2 v) => sqrt(dot(v, v));
        public static float length(float3 v) => sqrt(dot(v, v));
        public static float2 normalize(float2 v) => v / length(v);
        public static float3 normalize(float3 v) => v / length(v);
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float2 sin(float2 v) => new float2(sin(v.x), sin(v.y));
        public static float2 cos(float2 v) => new float2(cos(v.x), cos(v.y));
    }
}
