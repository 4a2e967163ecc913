/*
 * Defines a three-component double vector with length, sum, difference and right-hand scaling, and
 * a serializable class that bundles per-step movement inputs: life, mount and glide flags, two
 * poses, an external offset, a speed multiplier, and surface-height and dry-interior lookups by
 * position.
 */
using System;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7.NetworkV5
{
    [Serializable] public struct MotionVector
    {
        public double x, y, z; public MotionVector(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Euclidean length; for example (3, 4, 0) gives 5.
        /// </summary>
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public static MotionVector operator+(MotionVector a, MotionVector b) => new MotionVector(a.x + b.x, a.y + b.y, a.z + b.z);
        public static MotionVector operator-(MotionVector a, MotionVector b) => new MotionVector(a.x - b.x, a.y - b.y, a.z - b.z);
        public static MotionVector operator*(MotionVector a, double n) => new MotionVector(a.x * n, a.y * n, a.z * n);
    }
    [Serializable] public sealed class MotionAuthority
    {
        /// <summary>
        /// A new instance starts with alive and canGlide true and the other two flags false.
        /// </summary>
        public bool alive = true, mounted, mountDazed, canGlide = true;
        public RealmMotorBody boatPose, scriptedPose;
        /// <summary>
        /// speedScale starts at 1.
        /// </summary>
        public MotionVector externalDelta; public double speedScale = 1;
        public Func<MotionVector, double> surfaceAt; public Func<MotionVector, bool> dryInterior;
    }
}
