/*
 * Computes water surface height at a horizontal point and time. It sums four travelling sine
 * waves, then scales them by sea state, exposure and a shallow-water taper. When the environment's
 * event is a tsunami with an origin, it adds an advancing crest and an earlier drawdown. The
 * method is static and keeps no state.
 */
using System;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7.NetworkV5
{
    public static class MovementWater
    {
        private static double Clamp(double x, double lo = 0, double hi = 1) => Math.Min(hi, Math.Max(lo, x));
        /// <summary>
        /// Smoothstep 3x² − 2x³ on x clamped to [0, 1].
        /// </summary>
        private static double Smooth(double x) { x = Clamp(x); return x * x * (3 - 2 * x); }
        public static double Height(RealmEnvironment e, MotionVector p, double now, double depth, double exposure)
        {
            // Elapsed seconds, floored at 0.001, then slowed by 0.75.
            double age = Math.Max(.001, (now - e.waterEpoch) / 1000) * .75, sea = 0;
            foreach (var (len, amp, ang) in new[] { (44d, 1.05, 235d), (25d, .48, 249d), (12d, .2, 216d), (6.5, .075, 277d) })
            {
                double k = Math.PI * 2 / len, a = ang * Math.PI / 180;
                // Each wave travels along (sin a, cos a) in x–z, with angular speed √(9.8·k) from
                // the deep-water dispersion relation.
                sea += Math.Sin((Math.Sin(a) * p.x + Math.Cos(a) * p.z) * k - Math.Sqrt(9.8 * k) * age) * amp;
            }
            // Calm sea (seaState 0) scales by 0.46. Depth 0 flattens the waves, and full height
            // starts at depth 4.6.
            depth = Math.Max(0, depth); sea *= (.46 + 1.74 * e.seaState) * exposure * Math.Min(Smooth(depth / 4), Clamp(depth / 4.6));
            var tsunami = e.@event;
            if (tsunami?.kind == "Tsunami" && tsunami.origin != null)
            {
                double age2 = (now - tsunami.start) / 1000;
                // bend is the offset along (dx, dz) from the origin, and cross is the offset
                // perpendicular to it.
                double bend = (p.x - tsunami.origin.x) * tsunami.dx + (p.z - tsunami.origin.z) * tsunami.dz;
                double cross = (p.x - tsunami.origin.x) * -tsunami.dz + (p.z - tsunami.origin.z) * tsunami.dx;
                // The front sits at −360 until 16 s, then advances 10 units per second.
                double front = -360 + Math.Max(0, age2 - 16) * 10;
                // wake ramps in over 16–22 s and fades over 84–98 s.
                double wake = Smooth((age2 - 16) / 6) * (1 - Smooth((age2 - 84) / 14));
                // Drawdown rises and falls over the first 22 s, peaking at 2 at 11 s.
                double withdrawal = Math.Sin(Clamp(age2 / 22) * Math.PI) * 2;
                // Full effect within |cross| ≤ 180, none beyond 260.
                double lateral = 1 - Smooth((Math.Abs(cross) - 180) / 80);
                double relative = bend - front;
                // The crest peaks at 14, falling off with width 24 ahead of the front and 58
                // behind. The drawdown is centred at bend −45 with width 110.
                sea += lateral * (14 * wake * Math.Exp(-Math.Pow(relative / (relative > 0 ? 24 : 58), 2)) - withdrawal * Math.Exp(-Math.Pow((bend + 45) / 110, 2)));
            }
            return sea;
        }
    }
}
