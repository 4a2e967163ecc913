/*
 * Builds a repeatable height field, surface blend weights, road distances and area names, plus
 * generated building lists for the capital and its quarry district. Height is computed in layers.
 * LegacyRegionalHeight starts from the RegionV4 heights and adds the mountain barrier, the capital
 * floor, the quarry terraces and the salt works. RegionalAdjustedHeight, CoastalPassHeight,
 * RefinementHeight and PolishHeight each take the previous result and reshape their own areas, and
 * Height runs the whole chain. Road polylines, spline curves and a cell-keyed edge index are built
 * by static initializers. The building lists, their grids and the lane grade points are built on
 * first use and then shared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7
{
    /// <summary>
    /// All state is static. Readonly fields with initializers run in textual order, so Roads must
    /// stay below Anchors and Places, roadGrid below Roads, and quarryRing below QuarryCentre.
    /// Moving one above what it reads would let it see default values. The remaining caches start
    /// null and are filled on first access.
    /// </summary>
    public static class RegionLayout
    {
        // ─── Capital: landmark halls and street-facing homes
        private static List<Building> capitalBuildings;
        /// <summary>
        /// Keyed by the floored cell index (x / Cell, z / Cell). Each list holds every capital
        /// building whose padded radius touches that cell, so a building usually appears in several
        /// lists.
        /// </summary>
        private static Dictionary<Vector2Int, List<Building>> buildingGrid;

        /// <summary>
        /// Filled by the QuarryBuildings getter. quarryBuildingGrid indexes the same objects by
        /// cell and is built on the first QuarryBuildingGround call that passes its bounding box.
        /// </summary>
        private static List<QuarryBuilding> quarryBuildings;
        private static Dictionary<Vector2Int, List<QuarryBuilding>> quarryBuildingGrid;

        /// <summary>
        /// The five 10-unit terraces in QuarryTerrain rise from QuarryBottom 6 to exactly QuarryRim
        /// 56. Because of this, the terrace stack meets the flat rim band without a step.
        /// QuarryTrack also starts at QuarryRim and ends at QuarryBottom.
        /// </summary>
        public const float QuarryRim = 56f;
        public const float QuarryBottom = 6f;
        public const float Size = 4000f;
        /// <summary>
        /// Side length of the square cells used by all three spatial dictionaries. Weights also
        /// reuses it as the height span over which moss ramps in.
        /// </summary>
        public const float Cell = 100f;

        /// <summary>
        /// coastalCache holds the CoastalLanes result. gradeCache holds the same lane points lifted
        /// to their LegacyRegionalHeight, and RevisionCoastHeight fills it on its first call.
        /// </summary>
        private static Vector2[][] coastalCache;
        private static Vector3[][] gradeCache;

        /// <summary>
        /// Seven street polylines in (x, z). Shared points such as (480, 480), (500, 620) and
        /// (1040, 625) join streets into a network. Each read builds a fresh jagged array, so
        /// callers can modify it freely. MakeBuildings keys house types on the indices 3 and 6.
        /// </summary>
        public static Vector2[][] CityStreets
        {
            get
            {
                return new Vector2[][]
                {
                    new []
                    {
                        new Vector2(480, 350), new Vector2(455, 480), new Vector2(500, 620), new Vector2(560, 750),
                        new Vector2(530, 900), new Vector2(475, 1060), new Vector2(480, 1300)
                    },
                    new []
                    {
                        new Vector2(480, 480), new Vector2(315, 480), new Vector2(210, 610), new Vector2(245, 780),
                        new Vector2(300, 890), new Vector2(260, 1030), new Vector2(320, 1190), new Vector2(480, 1300)
                    },
                    new []{ new Vector2(500, 620), new Vector2(700, 570), new Vector2(875, 610), new Vector2(1040, 625) },
                    new []
                    {
                        new Vector2(245, 780), new Vector2(390, 745), new Vector2(560, 750),
                        new Vector2(735, 795), new Vector2(930, 740), new Vector2(1040, 625)
                    },
                    new []
                    {
                        new Vector2(300, 890), new Vector2(420, 975), new Vector2(530, 900),
                        new Vector2(715, 990), new Vector2(890, 960), new Vector2(960, 795)
                    },
                    new []
                    {
                        new Vector2(260, 1030), new Vector2(350, 1120), new Vector2(475, 1060),
                        new Vector2(670, 1190), new Vector2(885, 1130), new Vector2(890, 960)
                    },
                    new []
                    {
                        new Vector2(700, 570), new Vector2(760, 455), new Vector2(960, 415), new Vector2(990, 565)
                    }
                };
            }
        }

        /// <summary>
        /// Generated once on first read and then returned as the same list, so changes made through
        /// it persist.
        /// </summary>
        public static List<Building> CityBuildings { get { return capitalBuildings ?? (capitalBuildings = MakeBuildings()); } }

        private static List<Building> MakeBuildings()
        {
            var list = new List<Building>();
            // The fixed seed makes the layout repeat exactly. Every Range call consumes one draw,
            // including draws for candidates that are later rejected. Adding, removing or
            // reordering any draw therefore shifts every house after it.
            var rng = new System.Random(66104);

            // Landmarks
            Add("Royal antler great hall", 185, 1085, 52, 88, 38, 110, 3);
            // Arguments are name, x, z, width, length, height, yaw in degrees and kind. Landmarks
            // are added before the street pass, so the street overlap test keeps houses away from
            // them.
            Add("Salt exchange and counting house", 660, 735, 38, 60, 26, 270, 2);
            Add("Shipwright guild hall", 890, 525, 35, 62, 25, 335, 2);
            Add("Stone hearth craft hall", 310, 665, 32, 52, 23, 215, 2);
            Add("Temple of the seaward oath", 340, 1230, 38, 60, 31, 180, 3);
            Add("Harbor customs hall", 1115, 655, 28, 46, 23, 270, 2);
            Add("Harbor north salt warehouse", 1180, 763, 32, 63, 23, 90, 4);
            Add("Harbor south salt warehouse", 1170, 458, 32, 67, 23, 90, 4);
            Add("Great market covered hall", 570, 830, 26, 49, 18, 10, 1);

            // Buildings on both sides of the streets, facing the street.
            for (int r = 0; r < CityStreets.Length; r++)
            {
                var path = CityStreets[r];
                // Each street is walked one segment (a to b) at a time. Candidate lots are placed
                // along it on both sides.
                for (int i = 1; i < path.Length; i++)
                {
                    Vector2 a = path[i - 1], b = path[i];
                    Vector2 dir = (b - a).normalized;
                    // side is dir turned 90 degrees clockwise; for dir (1, 0) it is (0, -1).
                    // Multiplying by sign -1 or 1 picks the left or right kerb.
                    Vector2 side = new Vector2(dir.y, -dir.x);
                    float length = Vector2.Distance(a, b);
                    // Lots start 29 units into the segment and stop 18 short of its end, stepping
                    // 37 to 51 units. A segment shorter than 47 units gets no lots.
                    for (float t = 29; t < length - 18; t += Range(37, 51))
                    {
                        foreach (float sign in new[] { -1f, 1f })
                        {
                            // Lot centre sits 30 to 37 units off the centreline. Width and depth
                            // are drawn before the rejection tests, so rejected lots still advance
                            // the random sequence.
                            Vector2 c = Vector2.Lerp(a, b, t / length) + side * sign * Range(30, 37);
                            float width = Range(17, 23), depth = Range(25, 37);
                            // Keeps lots inside the capital box and at least 22 units from any
                            // road as measured by Road. Inside that box, Road measures to the
                            // quarry streets, not to CityStreets.
                            if (c.x < 100 || c.x > 1000 || c.y < 397 || c.y > 1290 || Road(c.x, c.y) < 22) continue;
                            // Despite its name, clear becomes true when the candidate overlaps an
                            // existing building, and such a lot is then skipped. Overlap means the
                            // centre distance is below 0.6 times the larger side of each building,
                            // added together. For two 20 by 30 houses that is 18 + 18 = 36 units.
                            bool clear = false;
                            foreach (var existing in list)
                                if (Vector2.Distance(c, existing.p) < Mathf.Max(existing.width, existing.length) * .6f + Mathf.Max(width, depth) * .6f)
                                { clear = true; break; }
                            if (!clear)
                            {
                                // Street 6 (the last one) yields salt warehouses (kind 4), street
                                // 3 yields market houses (kind 1), and all others yield timber
                                // homes (kind 0).
                                int kind = (r == 6) ? 4 : (r == 3 ? 1 : 0);
                                // Facing points from the lot back toward the centreline. Atan2(x,
                                // y) measures yaw from +z toward +x, so facing (0, 1) gives 0
                                // degrees and (1, 0) gives 90 degrees.
                                Vector2 facing = -side * sign;
                                Add(kind == 4 ? "Salt merchant warehouse" : (kind == 1 ? "Market quarter house" : "Terraced timber home"), c.x, c.y, width, depth, Range(13, 19), Mathf.Atan2(facing.x, facing.y) * Mathf.Rad2Deg, kind);
                            }
                        }
                    }
                }
            }
            // The local functions below are declared after the return, which C# allows. They
            // capture list and rng from this call.
            return list;

            // Maps one uniform draw from rng into [lo, hi].
            float Range(float lo, float hi) => Mathf.Lerp(lo, hi, (float)rng.NextDouble());
            void Add(string n, float x, float z, float w, float l, float h, float yaw, int kind) => list.Add(new Building { name = n, p = new Vector2(x, z), width = w, length = l, height = h, yaw = yaw, kind = kind });
        }

        /// <summary>
        /// Builds buildingGrid on first call, then returns only the list for the cell containing
        /// (x, z). It returns null when no building reaches that cell, so callers must handle null.
        /// </summary>
        private static List<Building> NearbyBuildings(float x, float z)
        {
            if (buildingGrid == null)
            {
                buildingGrid = new Dictionary<Vector2Int, List<Building>>();
                foreach (var building in CityBuildings)
                {
                    // The padding of 0.7 times the larger side plus 20 makes each building appear
                    // in every cell within that radius of its centre. A point near a cell border
                    // can therefore still find it.
                    float radius = Mathf.Max(building.width, building.length) * .7f + 20;
                    for (int gz = Mathf.FloorToInt((building.p.y - radius) / Cell); gz <= Mathf.FloorToInt((building.p.y + radius) / Cell); gz++)
                        for (int gx = Mathf.FloorToInt((building.p.x - radius) / Cell); gx <= Mathf.FloorToInt((building.p.x + radius) / Cell); gx++)
                        {
                            var key = new Vector2Int(gx, gz);
                            if (!buildingGrid.TryGetValue(key, out var list))
                                buildingGrid[key] = list = new List<Building>();
                            list.Add(building);
                        }
                }
            }
            // Only the point's own cell is read. Correctness depends on the insertion radius
            // above, not on checking neighbouring cells.
            return buildingGrid.TryGetValue(new Vector2Int(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var found) ? found : null;
        }


        /// <summary>
        /// plain falls from 1 at x 120 to 0 at x 1020, and southPlateau rises from 0 at z 430 to 1
        /// at z 1100. At (120, 1100) the result is 25 + 48 + 3·sin(4.5) ≈ 70.1. For x at or above
        /// 1020 the result is a flat 25.
        /// </summary>
        public static float CapitalFloor(float x, float z)
        {
            // Capital surface: broad flattening with a gentle rise to the south.
            float plain = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(120, 1020, x));
            float southPlateau = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(430, 1100, z));
            return 25 + plain * (10 + 38 * southPlateau) + 3f * Mathf.Sin((z - 350) * .006f) * plain;
        }

        /// <summary>
        /// Distance to a three-segment ridge line west of the capital, running from z 470 to z
        /// 1340. CapitalTerrain uses it to raise ground within 145 units.
        /// </summary>
        public static float CityRidgeDistance(float x, float z)
        {
            Vector2 p = new Vector2(x, z);
            return Mathf.Min(Segment(p, new Vector2(-25, 470), new Vector2(-75, 780)),
                Mathf.Min(Segment(p, new Vector2(-75, 780), new Vector2(-35, 1050)), Segment(p, new Vector2(-35, 1050), new Vector2(5, 1340))));
        }

        /// <summary>
        /// Distance to a short east–west segment at z -355, from x 80 to x 195.
        /// </summary>
        public static float EntranceDistance(float x, float z) { return Segment(new Vector2(x, z), new Vector2(80, -355), new Vector2(195, -355)); }

        /// <summary>
        /// Central differences over 2 units. Each height difference is twice the slope, so the
        /// magnitude is halved. A surface climbing 1 unit per unit along x gives dx = 2 and Steep =
        /// 1. Each call runs the full Height chain four times.
        /// </summary>
        public static float Steep(float x, float z)
        {
            float dx = Height(x + 1, z) - Height(x - 1, z);
            float dz = Height(x, z + 1) - Height(x, z - 1);
            return new Vector2(dx, dz).magnitude * .5f;
        }

        /// <summary>
        /// Reshapes terrain around the capital in three passes: ridge uplift, flattening to
        /// CapitalFloor inside a feathered box, then a trench along incursionPath. Later passes
        /// override earlier ones.
        /// </summary>
        private static float CapitalTerrain(float x, float z, float h)
        {
            float ridge = CityRidgeDistance(x, z);
            if (ridge < 145)
            {
                // Noise of ±6 units jitters the ridge distance so the terraced edges do not follow
                // the straight segments.
                float noisy = (Noise(x, z, .019f, 163) - .5f) * 12f;
                float d = Mathf.Max(0, ridge + noisy);
                float summit = Mathf.Clamp01(1 - d / 95);
                // terrace is a 72-unit shelf that holds full height to distance 68 and fades out
                // by 99. summit adds a noise-varied peak of 25 to 57 units that vanishes at
                // distance 95.
                float terraceNoise = 25 + 32 * Mathf.Pow(Noise(x, z, .006f, 813), 2);
                float terrace = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(68, 99, d));
                h += 13 * Mathf.Clamp01(1 - d / 145) + 72f * terrace + terraceNoise * Mathf.Pow(summit, 1.1f);
            }

            if (x > 55 && x < 1110 && z > 320 && z < 1450)
            {
                // t is the smallest distance to an edge of the box, each divided by its own
                // feather width (65 west, 80 east, 60 south, 110 north). At x = 87.5, 32.5 units
                // inside the west edge, t = 0.5 and the height is half-way to CapitalFloor.
                float t = Mathf.Clamp01(Mathf.Min(Mathf.Min((x - 55) / 65, (1110 - x) / 80), Mathf.Min((z - 320) / 60, (1450 - z) / 110)));
                h = Mathf.Lerp(h, CapitalFloor(x, z), Mathf.SmoothStep(0, 1, t));
            }
            if (x > 60 && x < 555 && z > -405 && z < 305)
            {
                // Each segment is tested separately and pulls h toward its own interpolated height
                // within 25 units. Where two segments overlap near a shared point, the later one
                // is applied last.
                for (int i = 1; i < incursionPath.Length; i++)
                {
                    Vector3 a = incursionPath[i - 1], b = incursionPath[i];
                    Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
                    float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x - a.x, z - a.z), ab) / ab.sqrMagnitude);
                    float dist = Vector2.Distance(new Vector2(x, z), new Vector2(a.x, a.z) + ab * t);
                    if (dist < 25)
                    {
                        // On the first segment only, the pull grows from 0 to full over its first
                        // 40 units. The first point's height comes from RegionV4 at static
                        // start-up, so the trench meets the existing ground there.
                        float ease = i == 1 ? Mathf.SmoothStep(0, 1, Mathf.Clamp01(t * ab.magnitude / 40)) : 1;
                        // Full pull within 9 units of the path, fading to none at 25.
                        h = Mathf.Lerp(h, Mathf.Lerp(a.y, b.y, t), ease * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(9, 25, dist))));
                    }
                }
            }
            return h;
        }

        /// <summary>
        /// Inside the capital box this uses quarry street distance; outside it the value starts at
        /// 9999. The PavingConnections polylines are then added everywhere.
        /// </summary>
        public static float PavingDistance(float x, float z)
        {
            Vector2 p = new Vector2(x, z);
            float dist = 9999;
            if (x >= 130 && x <= 1240 && z >= 343 && z <= 1330)
                dist = QuarryStreetDistance(x, z);
            foreach (var path in PavingConnections)
                for (int i = 1; i < path.Length; i++) dist = Mathf.Min(dist, Segment(p, path[i - 1], path[i]));
            return dist;
        }

        public static float PavingOpacity(float x, float z)
        {
            float dist = PavingDistance(x, z);
            // Two Perlin layers shift the measured distance by up to about ±1 unit, which gives
            // the paving a broken edge.
            float broken = ((Mathf.PerlinNoise(x * 0.28f + 37, z * 0.25f + 16) - .5f) * 1.2f)
                         + ((Mathf.PerlinNoise(x * 0.062f, z * 0.063f) - .5f) * 0.9f);
            // Fully paved within about 5 units, bare beyond about 8.3.
            return 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(5f, 8.3f, dist + broken));
        }

        // ─── Raised Whaler's Point with a level forecourt and home platforms.
        public static float PolishWhalersRise(float x, float z)
        {
            // Three bells of 32, 22 and 18 units form Whaler's Point.
            float point = 32f * RDBell(x, z, 1765, -969, 64, 62)
                        + 22f * RDBell(x, z, 1590, -1207, 58, 59)
                        + 18f * RDBell(x, z, 1820, -1060, 40, 62);
            float forecourt = RectDistance(x, z, 1684, -1092, 81, 77);
            // RFBlend(0, 24, ...) is 0 inside the forecourt rectangle and reaches 1 at 24 units
            // outside it, so the forecourt stays at base height.
            return point * RFBlend(0, 24, forecourt);
        }

        public static float PolishBase(float x, float z)
        {
            // Everything in the chain except PolishHeight. PolishHeight calls this at chosen
            // centres to get the level to flatten toward.
            return RefinementHeight(x, z, RefinementBase(x, z));
        }

        public static float PolishPoolLevel(Vector4 p)
        {
            // The Vector4 x and y are read as world x and z. The water level sits 2.2 below the
            // polished base at the pool centre.
            return PolishBase(p.x, p.y) - 2.2f;
        }

        /// <summary>
        /// True inside the Whaler's box, near a terrace oval, near an east pool, or within 13 units
        /// of an elven home's padded rectangle. These thresholds match the tests in PolishHeight,
        /// except for the volcano trail band, which this method does not test.
        /// </summary>
        public static bool PolishTerrainZone(float x, float z)
        {
            if (x > 1485 && x < 1880 && z > -1290 && z < -885) return true;
            foreach (var p in PolishTerraces)
                if (RefinementOval(x, z, p, 0) < 2.1f) return true;
            foreach (var p in PolishEastPools)
                if (RefinementOval(x, z, p, 0) < 1.7f) return true;
            foreach (var p in PolishElvenHomes)
                if (RectDistance(x, z, p.x, p.y, p.z * .5f + 2, p.w * .5f + 2) < 13) return true;
            return false;
        }

        /// <summary>
        /// Applies its passes in order: Whaler's Point, terraces, volcano trails and lava pools,
        /// elven homes, then east pools. Later passes see earlier results, and old stays the
        /// unmodified input for the trail pass.
        /// </summary>
        public static float PolishHeight(float x, float z, float old)
        {
            float h = old;
            if (x > 1485 && x < 1880 && z > -1290 && z < -885)
            {
                h += PolishWhalersRise(x, z);
                foreach (var p in PolishWhalersHomes)
                {
                    float d = RectDistance(x, z, p.x, p.y, p.z * .5f + 2, p.w * .5f + 2);
                    // Each home platform is flattened to the base-plus-rise height at its own
                    // centre. It is fully flat on the footprint plus a 2-unit margin and blends
                    // back out over 10 units.
                    if (d < 10) h = Mathf.Lerp(PolishBase(p.x, p.y) + PolishWhalersRise(p.x, p.y), h, RFBlend(0, 10, d));
                }
                float forecourt = RefinementOval(x, z, new Vector4(1765, -969, 16, 16), 0);
                // Within 0.85 of the 16-unit oval at (1765, -969) the ground is fully flat at that
                // point's level, and it returns to h by 2.
                if (forecourt < 2f) h = Mathf.Lerp(PolishBase(1765, -969) + PolishWhalersRise(1765, -969), h, RFBlend(.85f, 2, forecourt));
            }

            for (int i = 0; i < PolishTerraces.Length; i++)
            {
                var p = PolishTerraces[i];
                // Each terrace uses its own seed (12 + i) so the outlines differ. It is flat at
                // PolishTerraceLevels[i] for oval value up to 0.7 and untouched beyond 1.9.
                float m = RefinementOval(x, z, p, 12 + i);
                h = Mathf.Lerp(PolishTerraceLevels[i], h, RFBlend(.7f, 1.9f, m));
            }
            if (x < -1300 && z < -1300)
            {
                float trailM = RegionalRouteDistance(x, z, RefinementVolcanoTrail);
                // Within 8 units of the volcano trail the terrace flattening is undone back to
                // old, so the graded trail shows through.
                if (trailM < 20f) h = Mathf.Lerp(old, h, RFBlend(8f, 20f, trailM));
                for (int i = 0; i < 2; i++)
                {
                    // Two short connector paths, each flattened to the matching terrace level:
                    // index 0 to terrace 0, index 1 to terrace 1.
                    var trail = i == 0 ? new[] { new Vector3(-1695, 0, -1535), new Vector3(-1711, 0, -1535), new Vector3(-1711, 0, -1510) }
                                       : new[] { new Vector3(-1795, 0, -1810), new Vector3(-1818, 0, -1810), new Vector3(-1818, 0, -1795) };
                    float m = RegionalRouteDistance(x, z, trail);
                    if (m < 10) h = Mathf.Lerp(PolishTerraceLevels[i], h, RFBlend(4, 10, m));
                }
                for (int i = 0; i < PolishLavaPools.Length; i++)
                {
                    var p = PolishLavaPools[i];
                    float m = RefinementOval(x, z, p, 21 + i);
                    // Lava pools sit 3.8 below the terrace of the same index. PolishLavaPools must
                    // not hold more entries than PolishTerraceLevels.
                    h = Mathf.Lerp(PolishTerraceLevels[i] - 3.8f, h, RFBlend(.7f, 1.45f, m));
                }
            }
            foreach (var p in PolishElvenHomes)
            {
                // Elven home pads are flattened to PolishBase at the home centre, fully on the
                // footprint and fading out over 13 units.
                float m = RectDistance(x, z, p.x, p.y, p.z * .5f + 2, p.w * .5f + 2);
                if (m < 13) h = Mathf.Lerp(PolishBase(p.x, p.y), h, RFBlend(0, 13, m));
            }
            for (int i = 0; i < PolishEastPools.Length; i++)
            {
                var p = PolishEastPools[i];
                float m = RefinementOval(x, z, p, 31 + i);
                // Points at oval value 1.7 or more are outside the pool and left alone.
                if (m >= 1.7f) continue;
                // bowl is level - 2.6 at the centre and level - 2.0 at m = 1. covered keeps the
                // bank at least 0.9 above the water.
                float level = PolishPoolLevel(p), bowl = level - 2.6f + .6f * m * m;
                float covered = Mathf.Max(h, level + .9f);
                float wet = Mathf.Lerp(Mathf.Lerp(bowl, covered, RFBlend(.35f, 1.35f, m)), h, RFBlend(1.35f, 1.7f, m));
                // The pool carve is fully suppressed within 9 units of a road and fully applied
                // beyond 21, so pools never dent a road.
                h = Mathf.Lerp(h, wet, RFBlend(9, 21, Road(x, z)));
            }
            return h;
        }

        // ─── Quarry descent and its district buildings
        public static List<QuarryBuilding> QuarryBuildings { get { return quarryBuildings ?? (quarryBuildings = MakeQuarryBuildings()); } }

        /// <summary>
        /// Rim height 56 for quarry radius up to 1, CapitalFloor from radius 1.5, with a smooth
        /// blend between.
        /// </summary>
        public static float QuarryBuildingLevel(float x, float z)
        {
            float r = QuarryRadius(x, z);
            return Mathf.Lerp(QuarryRim, CapitalFloor(x, z), Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.0f, 1.5f, r)));
        }

        /// <summary>
        /// Builds the quarry district list in three passes: fixed landmarks, seeded street lots,
        /// then a column of west-rim homes. Each later pass tests overlap against everything added
        /// before it.
        /// </summary>
        private static List<QuarryBuilding> MakeQuarryBuildings()
        {
            var list = new List<QuarryBuilding>();
            // Unlike MakeBuildings, this Add takes separate wall and roof heights, a style and two
            // flags. Plain residences are added with the landmark flag left false.
            void Add(string name, string district, float x, float z, float w, float l, float wall, float roof, float yaw, int style, bool enter = true, bool landmark = false) => list.Add(new QuarryBuilding
            { name = name, district = district, p = new Vector2(x, z), width = w, length = l, wall = wall, roof = roof, yaw = yaw, style = style, enterable = enter, landmark = landmark });

            // Capital landmarks, grouped by district.
            Add("The Salt Exchange · auction hall", "Salt Exchange", 650, 460, 30, 44, 8, 14, 0, 0, true, true);
            // Eighteen landmarks with the landmark flag set. Their style numbers 0 to 4 match the
            // district kinds used for street lots below.
            Add("The Counting House · bank", "Salt Exchange", 750, 460, 24, 33, 7, 10, -15, 0, true, true);
            Add("The White Stag · inn", "Salt Exchange", 570, 455, 21, 29, 6, 9, 15, 0, true, true);
            Add("Covered market hall", "Salt Exchange", 705, 570, 23, 37, 6, 8, 180, 0, true, true);
            Add("Hearthwright Forge", "Hearthwright", 205, 735, 28, 38, 7, 10, 90, 1, true, true);
            Add("Hall of Crafts", "Hearthwright", 205, 620, 22, 32, 6, 9, 80, 1, true, true);
            Add("Saltcutters' lodge", "Hearthwright", 307, 850, 20, 28, 6, 8, 90, 1, true, true);
            Add("High Hall of Valorakk", "High Hall", 190, 1110, 38, 60, 10, 18, 100, 3, true, true);
            Add("Hall of Deeds", "High Hall", 310, 1200, 25, 37, 7, 12, 165, 3, true, true);
            Add("Temple of the Seaward Oath", "High Hall", 435, 1280, 26, 40, 8, 14, 180, 3, true, true);
            Add("The Rune Archive", "Rune Terrace", 790, 1270, 23, 35, 8, 15, 180, 2, true, true);
            Add("Moonwort Apothecary", "Rune Terrace", 910, 1240, 19, 26, 6, 10, 215, 2, true, true);
            Add("Seers' lodge", "Rune Terrace", 925, 1155, 21, 29, 7, 13, 260, 2, true, true);
            Add("Harbor customs house", "Harbor", 1120, 680, 25, 35, 7, 11, 180, 4, true, true);
            Add("Northern salt warehouse", "Harbor", 1200, 785, 27, 48, 7, 9, 90, 4, true, true);
            Add("Southern salt warehouse", "Harbor", 1190, 490, 28, 47, 7, 9, 0, 4, true, true);
            Add("Shipwrights' hall", "Harbor", 1065, 550, 25, 38, 7, 10, 10, 4, true, true);
            Add("The Copper Anchor · sailors' inn", "Harbor", 1070, 745, 22, 30, 6, 9, 90, 4, true, true);

            // Residences and shops along the quarry streets, typed by district.
            var rng = new System.Random(74015);
            // Each draw consumes one value from the seed-74015 sequence. Rejected candidates still
            // consume their draws.
            float Range(float lo, float hi) => Mathf.Lerp(lo, hi, (float)rng.NextDouble());
            for (int r = 0; r < QuarryStreets.Length; r++)
            {
                var path = QuarryStreets[r];
                for (int i = 1; i < path.Length; i++)
                {
                    Vector2 a = path[i - 1], b = path[i], dir = (b - a).normalized;
                    Vector2 side = new Vector2(dir.y, -dir.x);
                    float len = Vector2.Distance(a, b);
                    // Lots start 20 units in, stop 13 short of the segment end, and are spaced 28
                    // to 39 units apart.
                    for (float t = 20; t < len - 13; t += Range(28, 39))
                        foreach (float s in new[] { -1f, 1f })
                        {
                            Vector2 c = Vector2.Lerp(a, b, t / len) + side * s * Range(25, 31);
                            float w = Range(13, 18), l = Range(17, 23);
                            // Rejects lots outside the district box, inside quarry radius 1.43
                            // (too close to the pit and its blend band), or within 20 units of any
                            // quarry street or the rim ring.
                            if (c.x < 145 || c.x > 1230 || c.y < 393 || c.y > 1350 || QuarryRadius(c.x, c.y) < 1.43f || QuarryStreetDistance(c.x, c.y) < 20) continue;
                            bool clear = false;
                            // clear is set when the lot overlaps an existing building. The test
                            // adds both half-diagonals plus 8. Two 15 by 20 houses need their
                            // centres at least 12.5 + 12.5 + 8 = 33 units apart.
                            foreach (var old in list) if (Vector2.Distance(old.p, c) < new Vector2(w, l).magnitude * .5f + new Vector2(old.width, old.length).magnitude * .5f + 8) { clear = true; break; }
                            if (clear) continue;
                            // Chooses the district from position. Example: (400, 800) has x ≤
                            // 1030, z ≤ 1130, x ≥ 365 and z ≥ 670, so kind 5 (Rimside Homes). Kind
                            // 5 takes types[3] because types has only five entries.
                            int kind = c.x > 1030 ? 4 : (c.y > 1130 ? (c.x < 550 ? 3 : 2) : (c.x < 365 ? 1 : (c.y < 670 ? 0 : 5)));
                            string district = new[] { "Salt Exchange", "Hearthwright", "Rune Terrace", "High Hall", "Harbor", "Rimside Homes" }[kind];
                            string[] types = { "Merchant shop and home", "Artisan workshop", "Rune scholar's house", "Saltborn home", "Mariner's house" };
                            // Buildings whose index in the list is a multiple of 3 are not
                            // enterable. The first street lot arrives at index 18, so it is
                            // closed.
                            bool enter = (list.Count % 3) != 0;
                            Vector2 face = -side * s;
                            // The list count appended to the name makes names differ between lots.
                            // Style is set to the district kind.
                            Add(types[kind == 5 ? 3 : kind] + " " + list.Count, district, c.x, c.y, w, l, Range(4.2f, 5.8f), Range(5.5f, 8f), Mathf.Atan2(face.x, face.y) * Mathf.Rad2Deg, kind, enter);
                        }
                }
            }

            // Small homes along the upper west rim.
            for (int i = 0; i < 17; i++)
            {
                // Seventeen candidates spaced 48 units apart in z, from 475 to 1243, near x 105 to
                // 123.
                Vector2 c = new Vector2(115 + Range(-10, 8), 475 + i * 48);
                float w = Range(15, 20), l = Range(21, 27);
                bool clear = false;
                // Skipped if within 0.7 times the larger side plus 25 of any building's centre.
                // These homes use a fixed yaw of 90 and style 3, and are not enterable.
                foreach (var old in list) if (Vector2.Distance(old.p, c) < Mathf.Max(old.width, old.length) * .7f + 25) { clear = true; break; }
                if (!clear) Add("Upper terrace residence " + i, "Upper Terraces", c.x, c.y, w, l, Range(6, 8), Range(8, 11), 90, 3, false);
            }
            return list;
        }

        /// <summary>
        /// Turns the offset into the building's local frame by -yaw around the vertical axis. It
        /// then returns the distance to its rectangle grown by 1 unit on each side, which is 0
        /// anywhere inside.
        /// </summary>
        public static float QuarryFootprintDistance(QuarryBuilding b, float x, float z)
        {
            Vector3 l = Quaternion.Euler(0, -b.yaw, 0) * new Vector3(x - b.p.x, 0, z - b.p.y);
            return new Vector2(Mathf.Max(0, Mathf.Abs(l.x) - b.width * .5f - 1f), Mathf.Max(0, Mathf.Abs(l.z) - b.length * .5f - 1f)).magnitude;
        }

        private static float QuarryBuildingGround(float x, float z, float h)
        {
            // Outside this box no quarry building can affect the height.
            if (x < 65 || x > 1320 || z < 360 || z > 1400) return h;
            if (quarryBuildingGrid == null)
            {
                quarryBuildingGrid = new Dictionary<Vector2Int, List<QuarryBuilding>>();
                foreach (var b in QuarryBuildings)
                {
                    // A half-diagonal plus 16 covers the rotated footprint, its 1-unit pad and the
                    // 14-unit blend below. Every point this method can change lies in an indexed
                    // cell.
                    float radius = new Vector2(b.width, b.length).magnitude * .5f + 16;
                    for (int gx = Mathf.FloorToInt((b.p.x - radius) / Cell); gx <= Mathf.FloorToInt((b.p.x + radius) / Cell); gx++)
                        for (int gz = Mathf.FloorToInt((b.p.y - radius) / Cell); gz <= Mathf.FloorToInt((b.p.y + radius) / Cell); gz++)
                        {
                            var key = new Vector2Int(gx, gz);
                            if (!quarryBuildingGrid.TryGetValue(key, out var list))
                                quarryBuildingGrid[key] = list = new List<QuarryBuilding>();
                            list.Add(b);
                        }
                }
            }
            if (quarryBuildingGrid.TryGetValue(new Vector2Int(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var items))
                foreach (var b in items)
                {
                    float dist = QuarryFootprintDistance(b, x, z);
                    // Flattens to the building's level at its centre, fully on the padded
                    // footprint and fading out over 14 units. Buildings later in the cell list
                    // override earlier ones where blends overlap.
                    if (dist < 14f) h = Mathf.Lerp(QuarryBuildingLevel(b.p.x, b.p.y), h, Mathf.SmoothStep(0, 1, dist / 14f));
                }
            return h;
        }

        /// <summary>
        /// Elliptical radius normalised to 180 by 205 units about QuarryCentre: 1 on the rim line,
        /// 0 at the centre. For example, (750, 900) gives 1.
        /// </summary>
        public static float QuarryRadius(float x, float z)
        {
            return new Vector2((x - QuarryCentre.x) / 180f, (z - QuarryCentre.y) / 205f).magnitude;
        }

        /// <summary>
        /// t runs from 0 at the rim to 1 at the floor, and the angle sweeps 1.5 turns. The radius
        /// factor shrinks from 1.02 to 0.18 while height falls from 56 to 6. t = 0 gives (570, 56,
        /// ≈691), just outside the rim, and t = 1 gives (570, 6, ≈937).
        /// </summary>
        public static Vector3 QuarryTrack(float t)
        {
            float theta = -Mathf.PI * .5f + t * Mathf.PI * 3f;
            float f = 1.02f - .84f * t;
            return new Vector3(570 + Mathf.Cos(theta) * 180 * f, Mathf.Lerp(QuarryRim, QuarryBottom, t), 900 + Mathf.Sin(theta) * 205 * f);
        }

        private static Vector3[] MakeTrack()
        {
            // Samples the track at 151 evenly spaced t values. QuarryTerrain walks exactly these
            // 150 segments.
            var v = new Vector3[151];
            for (int i = 0; i < v.Length; i++) v[i] = QuarryTrack(i / 150f);
            return v;
        }

        /// <summary>
        /// Angle a is in radians. The east–west radius wobbles by ±8 around 230, against 260
        /// north–south, about 1.28 quarry radii.
        /// </summary>
        public static Vector2 QuarryRing(float a)
        {
            // A winding rim avenue around the quarry terraces.
            return new Vector2(570 + Mathf.Cos(a) * (230 + 8 * Mathf.Sin(a * 3)), QuarryCentre.y + Mathf.Sin(a) * 260);
        }

        private static Vector2[] MakeRing()
        {
            var v = new Vector2[65];
            // 65 samples at steps of π/32 run from 0 to 2π, so the last point repeats the first
            // and the loop is closed.
            for (int i = 0; i < v.Length; i++) v[i] = QuarryRing(i * Mathf.PI / 32f);
            return v;
        }

        /// <summary>
        /// Minimum distance to every QuarryStreets segment and every rim ring segment. It returns
        /// 9999 only if both are empty.
        /// </summary>
        public static float QuarryStreetDistance(float x, float z)
        {
            float d = 9999; Vector2 p = new Vector2(x, z);
            foreach (var path in QuarryStreets)
                for (int i = 1; i < path.Length; i++) d = Mathf.Min(d, Segment(p, path[i - 1], path[i]));
            for (int i = 1; i < quarryRing.Length; i++) d = Mathf.Min(d, Segment(p, quarryRing[i - 1], quarryRing[i]));
            return d;
        }

        public static float QuarryTerrain(float x, float z, float previous)
        {
            // Flat rim and five stepped terraces down to the quarry floor.
            float radius = QuarryRadius(x, z);
            // Beyond radius 1.5 the incoming height is kept, apart from building pads.
            if (radius > 1.5f) return QuarryBuildingGround(x, z, previous);
            // Between radius 1 and 1.5 the ground blends from the flat rim (56) back to the
            // incoming height.
            if (radius >= 1f) return QuarryBuildingGround(x, z, Mathf.Lerp(QuarryRim, previous, Mathf.SmoothStep(0, 1, (radius - 1f) / .5f)));

            // Noise of up to ±0.007 radius jitters the terrace edges.
            float wobble = (Mathf.PerlinNoise(x * .033f, z * .033f) - .5f) * .014f;
            float d = Mathf.Clamp01(radius + wobble), h = QuarryBottom;
            // Step i is centred near d = 0.18·i, with a riser about 0.034 wide. The floor holds 6
            // until d ≈ 0.16, and the full stack of 56 is reached at d ≈ 0.91.
            for (int i = 1; i <= 5; i++) h += 10 * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(i * .18f - .022f, i * .18f + .012f, d));

            // The descent track is cut into the terraces so it can be walked
            // from the rim to the bottom.
            float nearest = 9999, trackHeight = h;
            // Keeps the nearest track segment in plan view and its interpolated height. Unlike
            // CapitalTerrain, only one segment wins.
            for (int i = 1; i <= 150; i++)
            {
                var a = quarryTrack[i - 1];
                var b = quarryTrack[i];
                Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
                float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x - a.x, z - a.z), ab) / ab.sqrMagnitude);
                float dist = Vector2.Distance(new Vector2(x, z), new Vector2(a.x, a.z) + ab * t);
                if (dist < nearest) { nearest = dist; trackHeight = Mathf.Lerp(a.y, b.y, t); }
            }
            // The track cut is at full depth within 5.5 units and fades out by 11.
            if (nearest < 11) h = Mathf.Lerp(trackHeight, h, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(5.5f, 11, nearest)));
            return h;
        }

        /// <summary>
        /// Throws if i is outside Places. The 0.25 lift keeps the point just above the ground.
        /// </summary>
        public static Vector3 Spot(int i)
        {
            var p = Places[i];
            return new Vector3(p.x, Height(p.x, p.y) + .25f, p.y);
        }

        /// <summary>
        /// Spline curves first, then CityStreets, then the coastal lanes.
        /// </summary>
        private static Vector2[][] AllRoads()
        {
            var roads = new List<Vector2[]>(Curves()); roads.AddRange(CityStreets); roads.AddRange(RevisionCoastalLanes());
            return roads.ToArray();
        }

        /// <summary>
        /// Turns each anchor list into a polyline of cubic Hermite segments, or straight segments
        /// where marked. Sample spacing is at most about 12 units.
        /// </summary>
        private static Vector2[][] Curves()
        {
            var curves = new List<Vector2[]>();
            foreach (var anchor in Anchors)
            {
                var points = new List<Vector2>();
                for (int i = 0; i < anchor.Length - 1; i++)
                {
                    Vector2 a = anchor[i], b = anchor[i + 1];
                    // At the ends, before and after clamp to the first and last anchor, so end
                    // tangents use the segment itself.
                    Vector2 before = anchor[Mathf.Max(0, i - 1)], after = anchor[Mathf.Min(anchor.Length - 1, i + 2)];
                    float dist = Vector2.Distance(a, b);
                    // A 100-unit segment gets 9 samples. At least 2 are always taken.
                    int steps = Mathf.Max(2, Mathf.CeilToInt(dist / 12));
                    // Straight segments are those with both ends inside City, both at z 625, or
                    // both at x 480 above z 250.
                    bool straight = (City(a.x, a.y) && City(b.x, b.y)) || (Mathf.Abs(a.y - 625) < 1 && Mathf.Abs(b.y - 625) < 1) || (a.x == 480 && b.x == 480 && a.y > 250 && b.y > 250);
                    for (int s = 0; s < steps; s++)
                    {
                        float t = s / (float)steps;
                        // Tangents are 0.42 of the chord across neighbouring anchors, capped at
                        // 0.72 of the segment length to stop overshooting loops.
                        Vector2 m0 = (b - before) * .42f, m1 = (after - a) * .42f;
                        m0 = Vector2.ClampMagnitude(m0, dist * .72f); m1 = Vector2.ClampMagnitude(m1, dist * .72f);
                        // Standard Hermite basis. t never reaches 1, so each anchor is emitted
                        // once, as the first sample of the next segment.
                        Vector2 p = straight ? Vector2.Lerp(a, b, t) : (2 * t*t*t - 3 * t*t + 1) * a + (t*t*t - 2 * t*t + t) * m0 + (-2 * t*t*t + 3 * t*t) * b + (t*t*t - t*t) * m1;
                        points.Add(p);
                    }
                }
                // Appends the final anchor, which the loop never reaches.
                points.Add(anchor[anchor.Length - 1]);
                curves.Add(points.ToArray());
            }
            return curves.ToArray();
        }

        private static Dictionary<Vector2Int, List<Edge>> IndexRoads()
        {
            var index = new Dictionary<Vector2Int, List<Edge>>();
            foreach (var road in Roads)
                for (int i = 1; i < road.Length; i++)
                {
                    // Each edge goes into every cell its bounding box touches, padded by 180. Any
                    // point within 180 units of an edge finds it in its own cell.
                    var a = road[i - 1]; var b = road[i]; float pad = 180;
                    for (int gz = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - pad) / Cell); gz <= Mathf.FloorToInt((Mathf.Max(a.y, b.y) + pad) / Cell); gz++)
                        for (int gx = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - pad) / Cell); gx <= Mathf.FloorToInt((Mathf.Max(a.x, b.x) + pad) / Cell); gx++)
                        {
                            var key = new Vector2Int(gx, gz);
                            if (!index.TryGetValue(key, out var bucket)) index[key] = bucket = new List<Edge>();
                            bucket.Add(new Edge { a = a, b = b });
                        }
                }
            return index;
        }

        /// <summary>
        /// Distance from p to segment ab. With p (5, 5), a (0, 0) and b (10, 0): t = 0.5, closest
        /// point (5, 0), distance 5. The 0.01 floor keeps a zero-length segment from dividing by
        /// zero, and it then returns the distance to a.
        /// </summary>
        public static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            return Vector2.Distance(p, a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(.01f, ab.sqrMagnitude)));
        }

        /// <summary>
        /// Returns the distance to the nearest road edge. Only distances under 180 are exact;
        /// farther points may get 9999 or a value from whatever edges share the cell.
        /// </summary>
        public static float Road(float x, float z)
        {
            // Inside the capital the quarry streets define the road layout.
            if (x > 110f && x < 1280f && z > 350f && z < 1340f)
                return QuarryStreetDistance(x, z);

            float nearest = 9999;
            Vector2 p = new Vector2(x, z);
            // Only the point's own cell is read, which the 180-unit padding in IndexRoads allows.
            if (roadGrid.TryGetValue(new Vector2Int(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var edges))
                foreach (var e in edges) nearest = Mathf.Min(nearest, Segment(p, e.a, e.b));
            return nearest;
        }

        /// <summary>
        /// Even–odd ray test over the Coast polygon, combined with the nearest-edge distance. The
        /// result is positive inside the polygon and negative outside, and its size is the distance
        /// to the coastline.
        /// </summary>
        public static float CoastDistance(Vector2 p)
        {
            bool inside = false; float nearest = 9999; int i, j = Coast.Length - 1;
            for (i = 0; i < Coast.Length; j = i++)
            {
                var a = Coast[i]; var b = Coast[j];
                // j trails i, so the first edge pairs the last and first vertices and closes the
                // polygon.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                nearest = Mathf.Min(nearest, Segment(p, a, b));
            }
            return inside ? nearest : -nearest;
        }

        public static bool City(float x, float z) { return x > 0 && x < 1050 && z > 350 && z < 1300; }

        /// <summary>
        /// seed offsets the sample position, giving different patterns for the same scale.
        /// </summary>
        private static float Noise(float x, float z, float scale, float seed)
        {
            return Mathf.PerlinNoise(x * scale + seed, z * scale + seed * .67f);
        }

        public static float ShoreDistance(float x, float z)
        {
            float baseD = CoastDistance(new Vector2(x, z));
            // Noise of up to about ±18.5 units roughens the shoreline.
            float n = (Noise(x, z, 0.007f, 211f) - .5f) * 30 + (Noise(x, z, 0.023f, 87) - .5f) * 7;
            // salt is 1 within 300 units of the harbour place (Places[7]) and 0 beyond 430, so the
            // harbour shore stays smooth.
            float salt = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(300, 430, Vector2.Distance(new Vector2(x, z), Places[7])));
            // The noise is also faded out as |baseD| approaches 240, so only the band near the
            // coast moves.
            return baseD + n * (1 - salt) * Mathf.Clamp01(1 - Mathf.Abs(baseD) / 240f);
        }

        /// <summary>
        /// 1 at the centre, 0 at normalised radius 1 and beyond.
        /// </summary>
        private static float Dome(float x, float z, float cx, float cz, float rx, float rz)
        {
            float d = new Vector2((x - cx) / rx, (z - cz) / rz).magnitude;
            return 1 - Mathf.SmoothStep(0, 1, d);
        }

        public static float RidgeDistance(float x, float z)
        {
            float d = 9999;
            for (int i = 1; i < Ridge.Length; i++) d = Mathf.Min(d, Segment(new Vector2(x, z), Ridge[i - 1], Ridge[i]));
            // Adds a fixed spur to the Ridge polyline.
            d = Mathf.Min(d, Segment(new Vector2(x, z), new Vector2(-155, -90), new Vector2(305, -115)));
            return d;
        }

        /// <summary>
        /// 1 within 65 units of the ridge, 0 beyond 150.
        /// </summary>
        public static float BarrierInfluence(float x, float z)
        {
            float d = RidgeDistance(x, z);
            return 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(65, 150, d));
        }


        /// <summary>
        /// Distance to an axis-aligned box with half-sizes rx and rz; 0 anywhere inside.
        /// </summary>
        private static float RectDistance(float x, float z, float cx, float cz, float rx, float rz)
        {
            return new Vector2(Mathf.Max(0, Mathf.Abs(x - cx) - rx), Mathf.Max(0, Mathf.Abs(z - cz) - rz)).magnitude;
        }

        public static bool WorkArea(float x, float z)
        {
            // Saltcutting yard, the two counting houses and the processing pans.
            return RectDistance(x, z, 260, -650, 65, 50) < 30 ||
                   RectDistance(x, z, 330, -1150, 65, 45) < 25 ||
                   System.Array.Exists(NewPans, p => RectDistance(x, z, p.x, p.y, 22, 22) < 6);
        }
        /// <summary>
        /// Full terrain chain. Each call can run the Legacy and Regional layers several times,
        /// because later layers sample them at fixed centres.
        /// </summary>
        public static float Height(float x, float z)
        {
            return PolishHeight(x, z, PolishBase(x, z));
        }

        /// <summary>
        /// Passes after the capital and quarry only run inside the works box. Outside it the
        /// function returns early.
        /// </summary>
        public static float LegacyRegionalHeight(float x, float z)
        {
            // Built on RegionV4 heights, with the mountain barrier, capital,
            // quarry and saltcutting works layered on top.
            float baseH = MeldeMex.LorbeVia.RegionV4.RegionLayout.Height(x, z);
            float ridge = RidgeDistance(x, z);
            // Nonzero only within 150 units of the ridge.
            if (BarrierInfluence(x, z) > 0f)
            {
                float broad = (Noise(x, z, .013f, 315) - .5f) * 15f + (Noise(x, z, .041f, 94) - .5f) * 5f;
                float d = Mathf.Max(0, ridge + broad);
                // Each peak (x, z, radius, extra height) adds its w, scaled down linearly to 0 at
                // its radius. The largest value wins.
                float peak = 0; foreach (var p in Peaks) peak = Mathf.Max(peak, p.w * Mathf.Clamp01(1 - Vector2.Distance(new Vector2(x, z), new Vector2(p.x, p.y)) / p.z));
                float summit = Mathf.Clamp01(1 - d / 90f), terrace = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(58, 88, d));
                // Adds up to 16 of broad rise, a QuarryRim-height (56) shelf that fades from
                // distance 58 to 88, and a summit of 22 plus the peak bonus.
                baseH += 16 * Mathf.Clamp01(1 - d / 150f) + QuarryRim * terrace + (22 + peak) * Mathf.Pow(summit, 1.1f);
            }
            // Capital first, then quarry. The quarry terraces replace capital ground inside radius
            // 1.5.
            baseH = CapitalTerrain(x, z, baseH);
            baseH = QuarryTerrain(x, z, baseH);
            if (x < 70 || x > 705 || z < -1330 || z > -575) return baseH;
            foreach (var p in NewPans)
            {
                // Quick reject before the box distance.
                if (Mathf.Abs(x - p.x) > 50 || Mathf.Abs(z - p.y) > 50) continue;
                float m = RectDistance(x, z, p.x, p.y, 19, 19);
                // Each pan bed is flattened to 1.15 on its 38 by 38 square, fading out over 30
                // units.
                if (m < 30) baseH = Mathf.Lerp(1.15f, baseH, Mathf.SmoothStep(0, 1, m / 30));
            }
            // Level pads for the two counting houses.
            foreach (var h in new[] { new Vector2(260, -650), new Vector2(330, -1150) })
            {
                // Pads at height 7.5 over 96 by 60 rectangles, fading out over 45.
                float m = RectDistance(x, z, h.x, h.y, 48, 30);
                if (m < 45) baseH = Mathf.Lerp(7.5f, baseH, Mathf.SmoothStep(0, 1, m / 45));
            }

            // Graded ramp joining the works tiers.
            Vector3[] ramp = { new Vector3(360, MeldeMex.LorbeVia.RegionV4.RegionLayout.Height(360, -1280), -1280), new Vector3(300, 8, -1220), new Vector3(285, 8, -1000), new Vector3(260, 8, -850), new Vector3(260, 7.5f, -635) };
            // The first ramp point takes its height from RegionV4, so the ramp leaves the existing
            // ground there. It then holds at 8 before dropping to the 7.5 pad.
            for (int i = 1; i < ramp.Length; i++)
            {
                Vector3 a = ramp[i - 1], b = ramp[i]; Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
                float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x - a.x, z - a.z), ab) / ab.sqrMagnitude);
                float dist = Vector2.Distance(new Vector2(x, z), new Vector2(a.x, a.z) + ab * t);
                // Segments are applied one after another, each pulling fully within 7 units and
                // fading by 26.
                if (dist < 26) baseH = Mathf.Lerp(baseH, Mathf.Lerp(a.y, b.y, t), 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(7, 26, dist)));
            }
            // Shallow troughs along two edges of each pan bed.
            foreach (var p in NewPans)
            {
                if (Mathf.Abs(x - p.x) > 30 || Mathf.Abs(z - p.y) > 30) continue;
                // Two edges per pan: the west edge and the edge at z + 21.
                float dist = Mathf.Min(Segment(new Vector2(x, z), new Vector2(p.x - 21, p.y - 21), new Vector2(p.x - 21, p.y + 21)),
                    Segment(new Vector2(x, z), new Vector2(p.x - 21, p.y + 21), new Vector2(p.x + 21, p.y + 21)));
                // Troughs sit at 1.65, slightly above the 1.15 bed, and are fully cut within 2.5
                // units.
                if (dist < 5) baseH = Mathf.Lerp(baseH, 1.65f, 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(2.5f, 5, dist)));
            }
            // Loading ramps down to the pan level.
            foreach (var loading in LoadingRamps)
            {
                Vector3 a = loading.Item1, b = loading.Item2; Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
                float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x - a.x, z - a.z), ab) / ab.sqrMagnitude);
                float dist = Vector2.Distance(new Vector2(x, z), new Vector2(a.x, a.z) + ab * t);
                // Target is 0.05 below each ramp line, fully applied within 3.5 units and fading
                // by 12.
                if (dist < 12) baseH = Mathf.Lerp(baseH, Mathf.Lerp(a.y, b.y, t) - .05f, 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3.5f, 12, dist)));
            }
            return baseH;
        }

        public static bool TerrainCellChanged(float x, float z)
        {
            // Treats (x, z) as the lower corner of a Cell-sized square. It is true when that
            // square overlaps any of the three boxes.
            bool Box(float l, float b, float r, float t) { return x + Cell >= l && x <= r && z + Cell >= b && z <= t; }

            return Box(-540, -670, 530, 215) || Box(-240, 285, 1130, 1520) || Box(110, -425, 555, 300);
        }
        public static Color Weights(float x, float z, float height)
        {
            // Quarry interior gets one fixed mix.
            if (QuarryRadius(x, z) < 1.03f) return new Color(.22f, .32f, .12f, .12f);

            float sand = Noise(x, z, .052f, 711f) * 1.6f + Noise(x, z, .009f, 144f) * 2;
            // Wider road paint inside the city.
            float paintW = City(x, z) ? 7f : 3.8f + Noise(x, z, .004f, 191) * 1.6f;
            // sand3 is the road paint weight. It is full within paintW of a road and fades over
            // 2.5 more units, with noise shifting the edge.
            float sand3 = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(paintW, paintW + 2.5f, Road(x, z) + sand));

            // baseW is full below height 3 and gone by 9. high ramps in from 170 to 260.
            float baseW = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3, 9, height));
            float high = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(170, 260, height));
            // Moss grows with height above 55 over one Cell span (100 units), to at most 0.7, and
            // is suppressed on high ground.
            float moss = Mathf.Clamp01((height - 55) / Cell) * .7f * (1 - high * .92f);
            float dark = Mathf.Lerp(.22f, .88f, Mathf.SmoothStep(0, 1, Noise(x, z, .012f, 23))) * (1 - baseW) * (1 - sand3);
            // dark is pushed to 1 on high ground, after being scaled down on low and road ground.
            dark = Mathf.Lerp(dark, 1, high);
            // The four channels go first through CoastSurface, which can replace them on islands,
            // then through RefinementWeights.
            return RefinementWeights(x, z, CoastSurface(x, z, new Color(baseW, moss, sand3, dark)));

        }

        /// <summary>
        /// Checks run in order and the first match wins. For example, a point inside City but
        /// within the mountain barrier influence is named after the mountains.
        /// </summary>
        public static string Area(float x, float z)
        {
            if (Vector2.Distance(new Vector2(x, z), new Vector2(110, -355)) < 60) return "Brine Pits Entrance";
            if (BarrierInfluence(x, z) > .1f) return "Saltwind Mountains";
            if (Vector2.Distance(new Vector2(x, z), Places[13]) < 170) return "Rose Salt Mine";
            if (Vector2.Distance(new Vector2(x, z), new Vector2(-450, -1060)) < 190) return "Giantfall Pool";
            
            if (City(x, z)) return "Valorakk";
            if (x > 1080 && z > 350 && z < 940) return "Valorakk Harbor";
            if (x < 0 && z > 850) return "Titan Valley Forest";
            if (z > -180 && z < 250 && x > -360 && x < 1050) return "Southern Highlands";
            if (z > 1100) return x > 800 ? "Brine Pits" : "Titan Valley Pass";
            if (z < -1130) return x < -250 ? "Whalebone Shore" : "Salt-Beard's Coast";
            if (x < -350 && z > 70 && z < 900) return "Crystal Spires";
            if (x < -300 && z < 70) return "The Great Brine";
            if (x > 750 && z > -550 && z < 300) return "Saltcutter Camp";
            if (x > 200 && z < -500) return "Brine Queen's Pool";
            // The fallback runs the full Height chain to choose between land and water.
            return Height(x, z) >= 0 ? "Saltrock Flats" : "Saltrock Coastal Waters";
        }

        // — Coast: islands, coastal salt pans, the works path and its approach.

        public static Vector4[] CoastIslands() { return new[]
        {
            new Vector4(-1430, 1010, 185, 215), new Vector4(1660, -1080, 215, 220),
            new Vector4(-1620, -1690, 345, 275), new Vector4(-1760, 1130, 49, 35),
            new Vector4(-1310, 1320, 17, 24), new Vector4(-1280, 780, 22, 17),
            new Vector4(-1490, 475, 18, 26), new Vector4(-1510, 330, 26, 18),
            new Vector4(-1535, 145, 20, 28), new Vector4(-1730, -145, 25, 21),
            new Vector4(-1740, -305, 22, 19), new Vector4(-1820, -480, 39, 32),
            new Vector4(-1755, -735, 19, 25), new Vector4(-1665, -1145, 24, 20),
            new Vector4(-1285, -1715, 20, 29), new Vector4(-1030, -1805, 25, 20),
            new Vector4(-785, -1810, 42, 32), new Vector4(-520, -1850, 22, 17),
            new Vector4(-210, -1790, 22, 27), new Vector4(45, -1770, 26, 22),
            new Vector4(385, -1800, 51, 35), new Vector4(690, -1715, 25, 23),
            new Vector4(905, -1690, 22, 29), new Vector4(1175, -1540, 46, 37),
            new Vector4(1265, -1405, 19, 27), new Vector4(1405, -1430, 23, 17),
            new Vector4(1660, -1470, 35, 24), new Vector4(1775, -1480, 21, 22),
            new Vector4(1850, -1700, 24, 19), new Vector4(1880, -550, 23, 28),
            new Vector4(1710, -395, 27, 20), new Vector4(1710, -135, 24, 31),
            new Vector4(1700, 90, 21, 17), new Vector4(1695, 320, 23, 23),
            new Vector4(1855, 435, 19, 26), new Vector4(1775, 560, 24, 17),
            new Vector4(1785, 850, 23, 32)
        }; }

        /// <summary>
        /// Each entry is a pan rectangle: x, z and the half-sizes used by RefinementWorksHeight.
        /// </summary>
        public static Vector4[] CoastPans() { return new[]
        {
            new Vector4(-1031, 205, 27, 17), new Vector4(-1095, 197, 16, 13),
            new Vector4(-1118, 230, 17, 12), new Vector4(-1039, 248, 18, 12)
        }; }

        /// <summary>
        /// Ordered from the approach end at (-975, 280) down to the pans. The graded level tables
        /// in CoastalPassHeight and RefinementHeight expect exactly these eight points.
        /// </summary>
        public static Vector2[] CoastWorkPath() { return new[]
        {
            new Vector2(-975, 280), new Vector2(-945, 252), new Vector2(-965, 212),
            new Vector2(-1000, 186), new Vector2(-1065, 177), new Vector2(-1138, 177),
            new Vector2(-1143, 215), new Vector2(-1143, 247)
        }; }

        /// <summary>
        /// Ends at (-975, 280), the first point of CoastWorkPath, so the two paths join.
        /// </summary>
        public static Vector2[] CoastApproach() { return new[]
        {
            new Vector2(-280, 330), new Vector2(-415, 255), new Vector2(-635, 140), new Vector2(-825, 130),
            new Vector2(-895, 220), new Vector2(-875, 300), new Vector2(-925, 320), new Vector2(-975, 280)
        }; }

        /// <summary>
        /// Each entry is x, z and two radii.
        /// </summary>
        public static Vector4[] LakeCrusts() { return new[]
        {
              new Vector4(-850, -320, 42, 23), new Vector4(-747, -296, 24, 36),
              new Vector4(-606, -342, 53, 32), new Vector4(-451, -380, 43, 23),
              new Vector4(-390, -531, 26, 39), new Vector4(-568, -592, 61, 22),
              new Vector4(-742, -587, 31, 27), new Vector4(-868, -459, 68, 25)
        }; }

        /// <summary>
        /// Normalised elliptical radius divided by an angular wobble of about ±12 percent. n shifts
        /// the wobble phase so islands differ.
        /// </summary>
        private static float CoastOval(float x, float z, Vector4 p, int n)
        {
            float dx = (x - p.x) / p.z, dz = (z - p.y) / p.w, ang = Mathf.Atan2(dz, dx);
            return Mathf.Sqrt(dx*dx + dz*dz) / (1f + .095f * Mathf.Sin(ang * 3f + n*1.7f) + .028f * Mathf.Sin(ang * 7f + n));
        }

        /// <summary>
        /// Raises islands, then carves the volcano, landing, plateaus, coastal works and mesa, in
        /// that order.
        /// </summary>
        public static float CoastalPassHeight(float x, float z, float old)
        {
            float h = old;
            // Raise the islands above the sea plane.
            var islands = CoastIslands();
            for (int i = 0; i < islands.Length; i++)
            {
                Vector4 p = islands[i];
                // Bounding-box reject before the oval. 1.13 covers the 1.12 cutoff plus the
                // wobble.
                if (Mathf.Abs(x - p.x) > p.z * 1.13f || Mathf.Abs(z - p.y) > p.w * 1.13f) continue;
                float d = CoastOval(x, z, p, i);
                if (d >= 1.12f) continue;
                // Island 2 peaks at 108, island 1 at 17 and island 0 at 24. Each small island gets
                // 4 plus a step of 1.4 per index mod 4. All get a 1.2 base and edge noise.
                float rise = (i == 2 ? 108 : (i == 1 ? 17 : (i == 0 ? 24 : 4f + (i % 4) * 1.4f)))
                             * Mathf.Pow(Mathf.Max(0, 1 - d * d), 1.55f) + 1.2f
                             + (Mathf.PerlinNoise(x * .047f + 12, z * .04f + 3) - .5f) * Mathf.Clamp01(1 - d) * 3;
                // Island 1 gets two extra bells near Whaler's Point.
                if (i == 1) rise += 7f * RDBell(x, z, 1750, -978, 55, 65) + 5f * RDBell(x, z, 1590, -1215, 63, 46);
                if (i == 2) {
                    // Island 2 gets a 65-unit cap about (-1690, -1740) and a 28-unit dent to the
                    // south-west.
                    float bd = new Vector2((x+1690)/125f, (z+1740)/120f).magnitude;
                    rise += 65f * Mathf.Max(0, 1 - bd*bd);                     // central cap
                    rise -= 28f * RDBell(x, z, -1700, -1750, 39, 36);         // south-west brink
                }
                float cov = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.86f, 1.12f, d));
                // Each island blends from old, not from the running h. Where two islands overlap,
                // the later index replaces the earlier result.
                h = Mathf.Lerp(old, Mathf.Max(old, rise), cov);
            }
            // Volcano cone.
            float vD = new Vector2((x+1700)/32, (z+1750)/29).magnitude;
            // Flattened to 112 within 0.95 of the ellipse, blending out by 1.5.
            if (vD < 1.5f) h = Mathf.Lerp(112f, h, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.95f, 1.5f, vD)));
            // Shallow dip along the access road.
            Vector2 rA = new Vector2(-1710, -1765), rB = new Vector2(-1728, -1810), pw = new Vector2(x, z);
            // The dip only lowers ground, from 112 at rA to 100 at rB, fully within 5 units.
            float rD = Segment(pw, rA, rB);
            if (rD < 13) {
                float tq = Mathf.Clamp01(Vector2.Dot(pw - rA, rB - rA) / (rB - rA).sqrMagnitude);
                float dip = Mathf.Lerp(112f, 100f, tq);
                float cov = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(5, 13, rD));
                h = Mathf.Lerp(h, Mathf.Min(h, dip), cov);
            }
            // Landing pad and the ramp leading up to it.
            float landing = RectDistance(x, z, -1438, -1595, 42, 31);
            // Landing pad flattened to 34, fading out over 32.
            if (landing < 32) h = Mathf.Lerp(34, h, Mathf.SmoothStep(0, 1, landing / 32));
            if (x >= -1420 && x <= -1360 && Mathf.Abs(z + 1595) < 18)
            {
                // t is 0 at x = -1370 and 1 at x = -1415. The ramp climbs from 6.46 to 34 over
                // that span.
                float t = Mathf.Clamp01((-x - 1370) / 45);
                float target = Mathf.Lerp(6.46f, 34, t);
                float across = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(7, 18, Mathf.Abs(z + 1595)));
                // Fades the ramp out between x = -1370 and -1360 so its low end meets the shore.
                float along = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-1370, -1360, x));
                h = Mathf.Lerp(h, target, across * along);
            }
            // Level settlement plateaus on the two large islands.
            foreach (var pad in new[] { new Vector4(-1430, 1010, 44, 52), new Vector4(1665, -1075, 65, 54) })
            {
                float m = RectDistance(x, z, pad.x, pad.y, pad.z, pad.w);
                // The western plateau is set to 23 and the eastern one to 15.
                float level = pad.x < 0 ? 23 : 15;
                if (m < 28) h = Mathf.Lerp(level, h, Mathf.SmoothStep(0, 1, m / 28));
            }
            // Coastal salt works floor and its graded path.
            if (x > -1195 && x < -900 && z > 120 && z < 310)
            {
                float works = RectDistance(x, z, -1070, 211, 83, 56);
                // Works floor at 1.35.
                if (works < 38) h = Mathf.Lerp(1.35f, h, Mathf.SmoothStep(0, 1, works / 38));
                var path = CoastWorkPath();
                // The path start uses the regional height, so the path leaves the approach at
                // ground level.
                float start = RegionalAdjustedHeight(path[0].x, path[0].y, LegacyRegionalHeight(path[0].x, path[0].y));
                // Levels drop from start in fractions of the way to 2. With start 20 they are 20,
                // 13.16, 6.86, then 2 for the rest.
                float[] levels = { start, Mathf.Lerp(2, start, .62f), Mathf.Lerp(2, start, .27f), 2, 2, 2, 2, 2 };
                for (int i = 1; i < path.Length; i++)
                {
                    float dist = Segment(new Vector2(x, z), path[i - 1], path[i]);
                    if (dist < 8)
                    {
                        Vector2 ab = path[i] - path[i - 1];
                        float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x, z) - path[i - 1], ab) / ab.sqrMagnitude);
                        // Full grade within 3 units, fading out by 8.
                        h = Mathf.Lerp(h, Mathf.Lerp(levels[i - 1], levels[i], t), 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3, 8, dist)));
                    }
                }
            }
            // Shelf joining the works path to the approach.
            if (z >= 280 && z < 350 && x > -1000 && x < -900) {
                float dSh = Segment(new Vector2(x, z), new Vector2(-925, 320), new Vector2(-975, 280));
                // The shelf only raises ground toward the approach-end height (via Max), never
                // lowers it.
                if (dSh < 13) { float ws = RegionalAdjustedHeight(-975, 280, LegacyRegionalHeight(-975,280));
                    float cw = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(4, 13, dSh));
                    h = Mathf.Lerp(h, Mathf.Max(h, ws), cw); }
            }

            // Low mesa beside the entrance.
            if (x < 90 && x > -45 && z > -420 && z < -290) {
                float dm = new Vector2((x - 30)/72, (z + 355)/59).magnitude;
                // Mesa dome from 48 to 82, full inside normalised 0.58. Like the shelf, it only
                // raises.
                if (dm < 1) { float mh = 48 + 34 * Mathf.Max(0, 1 - dm * dm); var cm = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.58f, 1, dm)); h = Mathf.Max(h, Mathf.Lerp(h, mh, cm)); }
            }
            return h;
        }

        public static bool CoastTerrainZone(float x, float z)
        {
            // Box test slightly larger than the island reach in CoastalPassHeight.
            foreach (var p in CoastIslands()) if (Mathf.Abs(x - p.x) <= p.z * 1.15f + 8 && Mathf.Abs(z - p.y) <= p.w * 1.15f + 8) return true;
            if (x >= -1195 && x <= -900 && z >= 120 && z <= 310) return true; // coastal salt works
            if (x >= -50 && x <= 95 && z >= -425 && z <= -285) return true; // entrance mesa
            // Spur and approach bands use plan distance to hard-coded polylines.
            Vector2[] spur = { new Vector2(-880,-1240), new Vector2(-840,-1030), new Vector2(-1040,-800), new Vector2(-1180,-420), new Vector2(-930,-30), new Vector2(-860,170), new Vector2(-680,440) };
            for (int i = 1; i < spur.Length; i++) if (Segment(new Vector2(x, z), spur[i - 1], spur[i]) < 55) return true;
            if (Segment(new Vector2(x,z), new Vector2(-680,440), new Vector2(-960,-150)) < 65 || Segment(new Vector2(x,z), new Vector2(-960,-150), new Vector2(-1050,-460)) < 55) return true;
            Vector2[] app = CoastApproach();
            for (int i = 1; i < app.Length; i++) if (Segment(new Vector2(x, z), app[i -1], app[i]) < 55) return true;
            return false;
        }

        /// <summary>
        /// Returns a replacement mix for the first island whose oval is below 1.1; otherwise
        /// original passes through. Here the lower index wins, unlike the height pass.
        /// </summary>
        public static Color CoastSurface(float x, float z, Color original)
        {
            var islands = CoastIslands();
            for (int i = 0; i < islands.Length; i++)
            {
                Vector4 p = islands[i];
                float d = CoastOval(x, z, p, i);
                if (d >= 1.1f) continue;
                // gm is a noise mask from 0 to 1 that drives both the wet ring and the alpha
                // channel.
                float gm = Mathf.SmoothStep(0,1,Mathf.InverseLerp(.32f,.72f,Mathf.PerlinNoise(x*.019f+7,z*.023f+12)));
                // The volcano island gets no wet ring.
                float wet = (i == 2) ? 0f : Mathf.Clamp01((.88f - d) * 3) * gm * .42f;
                // Painted path from the dock on island 1.
                float roadX = 9999;
                // Only island 1 has the painted dock path: three segments meeting at (1657,
                // -1100).
                if (i == 1) {
                    Vector2 A = new Vector2(1487, -1100), B = new Vector2(1657, -1100), P = new Vector2(x, z);
                    roadX = Mathf.Min(roadX, Segment(P, A, B));
                    roadX = Mathf.Min(roadX, Segment(P, B, new Vector2(1657, -1070)));
                    roadX = Mathf.Min(roadX, Segment(P, B, new Vector2(1710, -1120)));
                }
                // Paint is full within 2.2 units of that path and gone by 6.
                float fromQuarry = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(2.2f, 6, roadX));
                return new Color(.1f + wet, .52f - wet * .5f, fromQuarry * .8f, .12f + gm * .09f);
            }
            return original;
        }

        /// <summary>
        /// Legacy heights, then the regional pass, then the coastal pass.
        /// </summary>
        public static float RefinementBase(float x, float z)
        {
            return CoastalPassHeight(x, z, RegionalAdjustedHeight(x, z, LegacyRegionalHeight(x, z)));
        }

        /// <summary>
        /// Normalised elliptical radius divided by a wobble of about ±13 percent. Default seed 0
        /// gives a fixed outline.
        /// </summary>
        public static float RefinementOval(float x, float z, Vector4 p, int seed = 0)
        {
            float dx = (x - p.x) / p.z, dz = (z - p.y) / p.w, ang = Mathf.Atan2(dz, dx);
            return Mathf.Sqrt(dx * dx + dz * dz) / (1f + .09f * Mathf.Sin(3f * ang + seed) + .04f * Mathf.Cos(5f * ang + seed * .7f));
        }

        /// <summary>
        /// 0 at or below lo, 1 at or above hi, smooth between. lo may be greater than hi, which
        /// reverses the ramp.
        /// </summary>
        private static float RFBlend(float lo, float hi, float v) { return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(lo, hi, v)); }

        public static bool RefinementVolcano(float x, float z)
        {
            // Uses island 2's centre and radii with seed 2.
            return RefinementOval(x, z, new Vector4(-1620, -1690, 345, 275), 2) < 1.1f;
        }

        public static bool RefinementMountain(float x, float z)
        {
            // True inside any of three fixed boxes.
            if (x > -465 && x < 375 && z > -595 && z < 225) return true;
            if (x > -260 && x < 90 && z > 390 && z < 1390) return true;
            return x > -240 && x < 1210 && z > 1330 && z < 1640;
        }

        public static bool RefinementTerrainZone(float x, float z)
        {
            var islands = CoastIslands();
            for (int i = 0; i < islands.Length; i++)
            {
                Vector4 p = islands[i];
                // The three large islands are padded to 1.26 times their radii; smaller islands to
                // 2.75, matching the sea-floor reach in RefinementHeight.
                float m = i < 3 ? 1.26f : 2.75f;
                if (Mathf.Abs(x - p.x) < p.z * m + 12 && Mathf.Abs(z - p.y) < p.w * m + 12) return true;
            }
            if (x > -1450 && x < -580 && z > -90 && z < 560) return true;
            if (x > -710 && x < -185 && z > -1265 && z < -850) return true;
            if (x > -180 && x < 310 && z > -540 && z < -170) return true;
            if (Segment(new Vector2(x, z), new Vector2(-975, 280), new Vector2(-680, 440)) < 55) return true;
            return false;
        }

        /// <summary>
        /// island true reads the forest pond level, false the works pond level. Works ponds are
        /// kept at least 0.1 up.
        /// </summary>
        public static float RefinementPondSurface(Vector4 p, bool island)
        {
            if (island) return RefinementElvenHeight(p.x, p.y, RefinementBase(p.x, p.y)) - 2.8f;
            return Mathf.Max(.1f, RefinementWorksHeight(p.x, p.y, RefinementBase(p.x, p.y)) - 2.8f);
        }

        /// <summary>
        /// Bells of 42, 28 and 22 on the west large island.
        /// </summary>
        private static float RefinementElvenHeight(float x, float z, float old)
        {
            float m = RefinementOval(x, z, new Vector4(-1430, 1010, 185, 215));
            float rise = 42f * RDBell(x, z, -1480, 1090, 94, 97) + 28f * RDBell(x, z, -1344, 1030, 80, 106) + 22f * RDBell(x, z, -1486, 939, 79, 90);
            // The settlement plateau itself stays flat.
            float island = RectDistance(x, z, -1430, 1010, 57, 81);
            // The rise is 0 on the plateau rectangle and full 52 units out. It is also faded out
            // toward the island edge, between oval values 0.75 and 1.12.
            return old + rise * RFBlend(0, 52f, island) * (1 - RFBlend(.75f, 1.12f, m));
        }

        /// <summary>
        /// Replaces the height inside the volcano island outright. It is blended back to base d
        /// only at the oval edge.
        /// </summary>
        private static float RefinementVolcanoHeight(float x, float z)
        {
            var h = new Vector4(-1620, -1690, 345, 275);
            float m = RefinementOval(x, z, h, 2);
            float d = RefinementBase(x, z), t = new Vector2((x + 1690) / 221, (z + 1740) / 208).magnitude;
            // t is radius normalised to 221 by 208. At t = 0.5 the cone is 375·0.75^1.25 ≈ 262
            // before the rim wobble.
            float cone = 375 * Mathf.Pow(Mathf.Max(0, 1 - t * t), 1.25f);
            float ang = Mathf.Atan2(z + 1740, x + 1690), rim = 1 + .065f * Mathf.Sin(ang * 3 + .7f) + .035f * Mathf.Cos(ang * 7);
            // Never lower than the base height. 23 sets the foot of the cone.
            float volcano = Mathf.Max(d, 23 + cone * rim);
            // Noise of ±3.5, absent at the summit and full from t = 1/3 outward.
            volcano += 7 * (Mathf.PerlinNoise(x * .036f + 11, z * .03f + 15) - .5f) * Mathf.Clamp01(t * 3);
            var crater = RefinementOval(x, z, new Vector4(-1700,-1740,49,44), 9);
            // Crater floor at 302, fully flat inside crater oval 0.83.
            volcano = Mathf.Lerp(302, volcano, RFBlend(.83f,1.4f,crater));
            volcano = RDGrade(x, z, volcano, RefinementVolcanoTrail, 5.3f, 19);
            float approach = RectDistance(x, z, -1657, -1763, 18, 20);
            // Summit approach pad at 332, matching the last two trail points.
            if (approach < 19) volcano = Mathf.Lerp(332, volcano, RFBlend(0, 19, approach));
            // Two lava channels run down from the crater.
            volcano = RefinementLavaChannels(x, z, volcano);
            // Full volcano inside oval 0.84, base ground by 1.1.
            return Mathf.Lerp(d, volcano, 1 - RFBlend(.84f,1.1f,m));
        }

        private static float RefinementLavaChannels(float x, float z, float h)
        {
            foreach (var run in new[] { RefinementLavaA, RefinementLavaB })
                for (int i = 1; i < run.Length; i++)
                {
                    // q is the projection fraction along the segment, clamped to the segment ends.
                    Vector2 ab = run[i] - run[i - 1]; var q = Mathf.Clamp01(Vector2.Dot(new Vector2(x,z) - run[i - 1], ab) / ab.sqrMagnitude);
                    // Each segment drops 71 units: 301 to 230, then 230 to 159, then 159 to 88.
                    float d = Segment(new Vector2(x,z), run[i - 1], run[i]), target = Mathf.Lerp(301 - (i - 1) * 71, 301 - i * 71, q);
                    // Channels only lower ground (Min), fully within 5.5 units and fading by 14.
                    if (d < 14) h = Mathf.Lerp(h, Mathf.Min(h, target), 1 - RFBlend(5.5f, 14, d));
                }
            return h;
        }

        private static float RefinementWorksHeight(float x, float z, float old)
        {
            var main = RefinementOval(x, z, new Vector4(-1070, 211, 148, 99), 4);
            // Beyond oval value 2.15 the works have no effect.
            if (main >= 2.15f) return old;
            // Inside the oval, h starts from the regional height, ignoring old. old returns only
            // in the final blend.
            float baseH = RegionalAdjustedHeight(x, z, LegacyRegionalHeight(x, z));
            // Flat at 1.35 within oval 0.65, rising to regional height by 2.05.
            float h = Mathf.Lerp(1.35f, baseH, RFBlend(.65f, 2.05f, main));
            foreach (var p in CoastPans())
            {
                float m = RectDistance(x, z, p.x, p.y, p.z + 3, p.w + 3);
                // Each pan plus a 3-unit margin is held at 1.35, fading out over 25.
                if (m < 25) h = Mathf.Lerp(1.35f, h, RFBlend(0f, 25, m));
            }
            // Blends back to old between 2.05 and 2.15, so the works area joins the outer ground.
            return Mathf.Lerp(h, old, RFBlend(2.05f, 2.15f, main));
        }

        /// <summary>
        /// Small-island shores, elven island, volcano, trail, lava, coastal works, ponds, dig bowl
        /// and entrance ridge, in that order. The volcano step discards everything before it inside
        /// the island.
        /// </summary>
        public static float RefinementHeight(float x, float z, float old)
        {
            float h = old;
            var islands = CoastIslands();
            for (int i = 3; i < islands.Length; i++) // small islands only
            {
                Vector4 p = islands[i]; float d = RefinementOval(x, z, p, i);
                if (d > 2.35f) continue;
                // t rescales the oval so the island top ends at d = 0.72, rising 3.3 plus 0.8 per
                // index mod 4.
                float t = d / .72f, rise = (3.3f + i % 4 * .8f) * Mathf.Pow(Mathf.Max(0, 1 - t * t), 1.3f);
                // Past the island top the target falls from -0.1 to -10 by t = 2.6, carving a sea
                // floor around each small island.
                float inner = t < 1 ? rise : Mathf.Lerp(-.1f, -10f, RFBlend(1f, 2.6f, t));
                // The effect fades out between oval values 1.65 and 2.35.
                h = Mathf.Lerp(h, inner, 1 - RFBlend(1.65f, 2.35f, d));
            }
            // Bounding-box check before the elven pass.
            if (Mathf.Abs(x + 1430) < 240 && Mathf.Abs(z - 1010) < 275) h = RefinementElvenHeight(x, z, h);
            if (RefinementVolcano(x, z)) h = RefinementVolcanoHeight(x, z);
            // The trail is graded again with a wider band than inside RefinementVolcanoHeight.
            if (RegionalRouteDistance(x, z, RefinementVolcanoTrail) < 30) h = RDGrade(x, z, h, RefinementVolcanoTrail, 8, 30);
            // Lava channels win over the trail.
            if (RefinementVolcano(x, z)) h = RefinementLavaChannels(x, z, h);
            // Same box as the works area in RefinementTerrainZone.
            if (x > -1450 && x < -580 && z > -90 && z < 560)
            {
                h = RefinementWorksHeight(x, z, h);
                // Grade the works path and the approach road.
                var coast = CoastWorkPath(); float start = RefinementWorksHeight(coast[0].x, coast[0].y, RefinementBase(coast[0].x, coast[0].y));
                // Same level shape as CoastalPassHeight, but start comes from
                // RefinementWorksHeight, so it matches the graded works floor.
                var hs = new[] { start, Mathf.Lerp(2, start, .62f), Mathf.Lerp(2, start, .27f), 2f, 2, 2, 2, 2 };
                var pts = new Vector3[coast.Length]; for (int i = 0; i < coast.Length; i++) pts[i] = new Vector3(coast[i].x, hs[i], coast[i].y);
                h = RDGrade(x, z, h, pts, 4, 30);
                var approach = CoastApproach(); var ap = new Vector3[approach.Length];
                // Approach points take the works-adjusted height at each waypoint.
                for (int i = 0; i < ap.Length; i++) { var p = approach[i]; ap[i] = new Vector3(p.x, RefinementWorksHeight(p.x, p.y, RefinementBase(p.x, p.y)), p.y); }
                // The approach grade applies fully west of x = -720 and fades out by -620.
                h = Mathf.Lerp(h, RDGrade(x, z, h, ap, 5, 27), 1 - RFBlend(-720, -620, x));
            }
            foreach (bool east in new[] { true, false })
            {
                // east true selects the forest ponds, false the works ponds, and
                // RefinementPondSurface takes the same flag.
                var pools = east ? RefinementForestPools : RefinementWorksPools;
                for (int i = 0; i < pools.Length; i++)
                {
                    var p = pools[i]; float m = RefinementOval(x, z, p, i + 6);
                    if (m >= 1.6f) continue;
                    // Bed is 2.6 below the surface at the centre, rising by 0.8·m².
                    float pondSurface = RefinementPondSurface(p, east), b = pondSurface - 2.6f + .8f * m * m;
                    float covered = Mathf.Max(h, pondSurface + 0.7f);
                    // Bowl inside m 0.64, raised bank until 1.15, original ground by 1.6.
                    h = Mathf.Lerp(Mathf.Lerp(b, covered, RFBlend(.64f, 1.15f, m)), h, RFBlend(1.15f, 1.6f, m));
                }
            }
            if (x > -710 && x < -185 && z > -1265 && z < -850)
            {
                // Terraced bowl of the dig site.
                var m = RefinementOval(x, z, new Vector4(-450, -1060, 220, 156), 3);
                if (m < 1.16f)
                {
                    // raw runs from -9 at the centre to 39 at the bowl edge.
                    float raw = Mathf.Lerp(-9, 39, RFBlend(.3f, 1.08f, m));
                    // Terraces 9 units tall with a smoothed riser in the last 22 percent of each
                    // step. Example: raw 20 gives 18, and raw 26 gives about 22.4. Values below 1
                    // stay unstepped.
                    float flat = raw < 1 ? raw : Mathf.Floor(raw / 9) * 9 + RFBlend(.78f, 1, Mathf.Repeat(raw,9)/9) * 9;
                    // Only 75 percent stepped, so terraces keep a slight slope. raw 20 gives 18.5.
                    float level = Mathf.Lerp(raw, flat, .75f);
                    h = Mathf.Lerp(h, level, 1 - RFBlend(.99f, 1.16f, m));
                }
                // Dig trail graded last, so it cuts through the terraces.
                h = RDGrade(x, z, h, RefinementDigTrail, 5, 13);
            }
            if (x > -180 && x < 310 && z > -540 && z < -170)
            {
                // Ridge above the entrance with a graded path across it.
                var m = RefinementOval(x, z, new Vector4(45, -355, 160, 125), 7);
                // Starts again from RegionV4 heights plus two bells, rather than from h.
                float ground = MeldeMex.LorbeVia.RegionV4.RegionLayout.Height(x, z) + 64f * RDBell(x, z, 12, -355, 125, 113) + 12f * RDBell(x, z, 60, -416, 133, 93);
                h = Mathf.Lerp(h, ground, 1 - RFBlend(.68f, 1.15f, m));
                Vector3[] p = {new Vector3(62,48,-355), new Vector3(120,48,-355), new Vector3(170,45.545f,-355), new Vector3(230,40.3f,-379)};
                // Entrance path graded at 48 near the mouth, falling to 40.3. The last point lines
                // up with the first RegionalFreight point in plan view.
                h = RDGrade(x, z, h, p, 10, 48);
            }
            return h;
        }

        public static Color RefinementWeights(float x, float z, Color old)
        {
            // Road paint is cleared in this box wherever the road is more than 10 units away.
            if (x > -1020 && x < -620 && z > 255 && z < 480 && Road(x, z) > 10) old.b = 0;
            var trail = RegionalRouteDistance(x, z, RefinementVolcanoTrail);
            // Volcano island gets a fixed mix, with trail paint full within 3 units and gone by 7.
            if (RefinementVolcano(x, z)) return new Color(.015f, .98f, 1 - RFBlend(3, 7, trail), 0);
            // Dig site ground and its trail.
            if (x > -710 && x < -185 && z > -1265 && z < -850)
            {
                old.r = .09f; old.g = Mathf.Max(old.g, .68f); old.a = Mathf.Min(old.a, .14f);
                // Dig trail paint is only added (Max), never taken away.
                old.b = Mathf.Max(old.b, 1 - RFBlend(3, 7, RegionalRouteDistance(x, z, RefinementDigTrail)));
            }
            return old;
        }

        // ─── Coastal lanes and regional revisions.

        public static Vector2[][] CoastalLanes {
            get {
                // Built once and then shared. RevisionCoastalLanes itself builds new arrays on
                // each call.
                return coastalCache ?? (coastalCache = RevisionCoastalLanes());
            }
        }

        public static Vector2[][] RevisionCoastalLanes() {
            return new[]
            {
                new[] { new Vector2(1000,-280), new Vector2(1090,-315), new Vector2(1170,-365), new Vector2(1205,-416), new Vector2(1215,-440) },
                new[] { new Vector2(960,-650), new Vector2(1015,-714), new Vector2(1060,-765), new Vector2(1095,-825) },
                new[] { new Vector2(460,-1224), new Vector2(518,-1210), new Vector2(552,-1230),
                        new Vector2(562,-1253), new Vector2(562,-1297), new Vector2(587,-1301), new Vector2(615,-1301), new Vector2(620,-1285) }
            };
        }

        // Distance to the nearest coastal lane.
        public static float CoastalLaneDistance(float x, float z) {
            // 9999 when no lane is present.
            float d = 9999;
            foreach (var run in CoastalLanes) for (int i = 1; i < run.Length; i++) d = Mathf.Min(d, Segment(new Vector2(x,z), run[i-1], run[i]));
            return d;
        }

        public static float RevisionHillRise(float x, float z) {
            // Rounded dome: height·(1 - d²), with d wobbled about ±7 percent by angle. px shifts
            // the wobble phase.
            float Rounded(float px, float pz, float rx, float rz, float height) {
                float dx = (x-px)/rx, dz = (z-pz)/rz, ang = Mathf.Atan2(dz,dx);
                float d = Mathf.Sqrt(dx*dx+dz*dz) / (1f + .045f*Mathf.Sin(ang*3f + px*.01f) + .025f*Mathf.Cos(ang*5f));
                return height * Mathf.Max(0, 1-d*d);
            }
            float peak = Rounded(-1315, -612, 168, 185, 188);
            float seaSpur = Rounded(-1230, -531, 121, 122, 142);
            float blackbladeSpur = Rounded(-1415, -680, 115, 177, 69);
            // The three domes do not add; the tallest wins at each point.
            float n = Mathf.Max(peak, Mathf.Max(seaSpur, blackbladeSpur));
            float insuSaddle = 22f*RDBell(x,z,-1440,-836,142,104) + 19f*RDBell(x,z,-1142,-787,117,110) + 15f*RDBell(x,z,-1460,-425,106,99);
            // Noise of ±2.5 is mixed in, scaled by dome height up to full at 110.
            return Mathf.Max(n, insuSaddle) + Mathf.Clamp01(n/110)*(Mathf.PerlinNoise(x*.032f+12,z*.026f+45)-.5f)*5;
        }

        public static float RevisionCoastHeight(float x, float z, float h) {
            // Three coastal bells of 28, 31 and 23 units.
            h += 28f*RDBell(x,z,1190,-640,110,125) + 31f*RDBell(x,z,965,-1080,130,95) + 23f*RDBell(x,z,660,-1160,105,90);
            // Coastal lanes are graded to the legacy height at their waypoints.
            if (gradeCache == null) {
                var lanes = CoastalLanes; gradeCache = new Vector3[lanes.Length][];
                for (int k = 0; k < lanes.Length; k++) { gradeCache[k] = new Vector3[lanes[k].Length];
                    for (int i = 0; i < lanes[k].Length; i++) { var p = lanes[k][i];
                        // Waypoint heights come from LegacyRegionalHeight, sampled once and
                        // cached, so the lanes follow the pre-revision ground.
                        gradeCache[k][i] = new Vector3(p.x, LegacyRegionalHeight(p.x, p.y), p.y); } }
            }
            // Lanes are graded one after another; a later lane overrides where bands meet.
            foreach (var lane in gradeCache) h = RDGrade(x, z, h, lane, 5.8f, 18);
            // Each abandoned pan's 36 by 30 rectangle is flattened to the legacy height at its
            // centre, fading out over 16.
            foreach (var q in AbandonedPans) { float m = new Vector2(Mathf.Max(0, Mathf.Abs(x-q.x)-18), Mathf.Max(0, Mathf.Abs(z-q.y)-15)).magnitude;
                if (m < 16) h = Mathf.Lerp(LegacyRegionalHeight(q.x,q.y), h, Mathf.SmoothStep(0,1,m/16)); }
            return h;
        }

        /// <summary>
        /// Five fixed boxes plus a 22-unit band around the coastal lanes.
        /// </summary>
        public static bool OwnerRevisionZone(float x, float z) {
            if (x>=-1620&&x<=-1000&&z>=-960&&z<=-310) return true;
            if (x>=1075&&x<=1305&&z>=-775&&z<=-505) return true;
            if (x>=825&&x<=1105&&z>=-1185&&z<=-975) return true;
            if (x>=545&&x<=775&&z>=-1260&&z<=-1060) return true;
            if (x>=-1170&&x<=-965&&z>=140&&z<=405) return true;
            if (CoastalLaneDistance(x, z) < 22) return true;
            return false;
        }

        /// <summary>
        /// (1 - d²)² inside the ellipse, 0 outside. At d = 0.5 it gives 0.5625.
        /// </summary>
        private static float RDBell(float x, float z, float px, float pz, float rx, float rz) {
            float d = new Vector2((x-px)/rx, (z-pz)/rz).magnitude; return d >= 1 ? 0 : Mathf.Pow(1 - d*d, 2); }
        /// <summary>
        /// Product of four smooth edges, each feathered inward by feather. It is 1 deep inside the
        /// rectangle and 0 at or beyond its edges.
        /// </summary>
        private static float RDMask(float x, float z, float l, float b, float r, float t, float feather) {
            return Mathf.SmoothStep(0,1,Mathf.InverseLerp(l,l+feather,x)) * Mathf.SmoothStep(0,1,Mathf.InverseLerp(r,r-feather,x)) *
                   Mathf.SmoothStep(0,1,Mathf.InverseLerp(b,b+feather,z)) * Mathf.SmoothStep(0,1,Mathf.InverseLerp(t,t-feather,z)); }

        /// <summary>
        /// Plan-view distance to the path; y is ignored.
        /// </summary>
        public static float RegionalRouteDistance(float x, float z, Vector3[] path) {
            float d = 9999; for (int i = 1; i < path.Length; i++) d = Mathf.Min(d, Segment(new Vector2(x,z), new Vector2(path[i-1].x,path[i-1].z), new Vector2(path[i].x,path[i].z))); return d;
        }

        // Continuous per-path height lerp (no disc glued at each waypoint)
        private static float RDGrade(float x, float z, float h, Vector3[] path, float width, float blend) {
            // Finds the nearest segment in plan view and its interpolated height.
            float d = 9999, y = h;
            for (int i = 1; i < path.Length; i++) {
                Vector3 a = path[i-1], b = path[i]; Vector2 ab = new Vector2(b.x-a.x, b.z-a.z);
                float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x-a.x, z-a.z), ab)/ab.sqrMagnitude);
                float dist = Vector2.Distance(new Vector2(x,z), new Vector2(a.x,a.z)+ab*t);
                if (dist < d) { d = dist; y = Mathf.Lerp(a.y, b.y, t); }
            }
            // Full path height within width, none at blend. With width 5 and blend 19, a point 12
            // units away is blended half-way.
            return Mathf.Lerp(h, y, 1 - Mathf.SmoothStep(0,1,Mathf.InverseLerp(width, blend, d)));
        }

        public static float RegionalAdjustedHeight(float x, float z, float old) {
            float h = old;
            // Valley mask is 1 well inside the box and 0 at its edges, with a 65-unit feather.
            float valley = RDMask(x, z, -570, -660, 730, 225, 65);
            if (valley > 0) {
                // Cliff quarter of overlapping rounded terraces.
                float baseH = MeldeMex.LorbeVia.RegionV4.RegionLayout.Height(x, z); float rim = 0;
                // Each entry is centre x, z, a radius in z and a terrace height in w. Overlapping
                // terraces keep the highest value.
                Vector4[] quarter = { new Vector4(-45,-445,150,86), new Vector4(-80,-240,158,112), new Vector4(-235,-55,173,103), new Vector4(-365,65,128,71), new Vector4(80,-80,170,94), new Vector4(270,-60,175,92), new Vector4(450,-25,164,112), new Vector4(560,60,124,78) };
                foreach (var q in quarter) {
                    float qx = x-q.x, qz = z-q.y, ang = Mathf.Atan2(qz, qx), d = Mathf.Sqrt(qx*qx+qz*qz) / (q.z * (1 + .10f*Mathf.Sin(ang*3 + q.x) + .07f*Mathf.Cos(ang*5)));
                    float terrace = Mathf.Pow(Mathf.Clamp01(1-d*d), 1.32f) * q.w; rim = Mathf.Max(rim, terrace); }
                // A wide bell adds 7 to 14 units across the whole quarter.
                rim += RDBell(x,z,70,-95,590,380)*(7+7*Mathf.PerlinNoise(x*.019f+31,z*.024f+28));
                // Rim facets, and a flat area kept around the entrance.
                float flakes = 2.8f * Mathf.Abs(Mathf.Sin(x*.052f + Mathf.Sin(z*.021f)*2)) * Mathf.Clamp01(rim/60);
                // sand is 1 within 43 units of the entrance point and 0 beyond 105, keeping that
                // area at the incoming height.
                float sand = 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(43, 105f, Vector2.Distance(new Vector2(x,z),new Vector2(85,-355))));
                // The cliff quarter replaces old only as far as valley and sand allow. It starts
                // from RegionV4 heights, not from old.
                h = Mathf.Lerp(h, baseH + rim - flakes, valley * (1 - sand));
            }

            // Hills add to the running height rather than replacing it.
            float hill = RevisionHillRise(x, z); h += hill;
            h = RevisionCoastHeight(x, z, h);
            h = RDGrade(x, z, h, RegionalFreight, 7, 21);
            h = RDGrade(x, z, h, RegionalWorks, 6, 19);
            // Graded in order freight, works, shaman trail; the last one applied wins where bands
            // overlap.
            h = RDGrade(x, z, h, ShamanTrail, 3.8f, 18);
            // Level pad around the shaman hut.
            float dx2 = Vector2.Distance(new Vector2(x, z), new Vector2(ShamanHut.x, ShamanHut.z));
            // The hut pad is flat at the hut's y within 11 units and fades out by 21.
            if (dx2 < 21f) h = Mathf.Lerp(ShamanHut.y, h, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(11, 21f, dx2)));
            return h;
        }

        /// <summary>
        /// Covers the revision zones, the valley box, the hill box and bands around the freight and
        /// works routes.
        /// </summary>
        public static bool RegionalTerrainZone(float x, float z) {
            if (OwnerRevisionZone(x, z)) return true;
            if (x>=-570&&x<=730&&z>=-660&&z<=225) return true;
            if (x>=-1570&&x<=-1060&&z>=-925&&z<=-350) return true;
            return RegionalRouteDistance(x, z, RegionalFreight)<24 || RegionalRouteDistance(x, z, RegionalWorks)<22;
        }

        // ─── Layout data

        private static readonly Vector3[] incursionPath =
        {
            new Vector3(480, MeldeMex.LorbeVia.RegionV4.RegionLayout.Height(480, 280), 280), new Vector3(510, 40, 70),
            new Vector3(440, 45, -190), new Vector3(300, 42, -355), new Vector3(80, 48, -355)
        };

        /// <summary>
        /// Short links from the capital streets to the harbour and the northern and southern gates,
        /// each in (x, z).
        /// </summary>
        public static readonly Vector2[][] PavingConnections =
        {
            new[] { new Vector2(480, 343), new Vector2(480, 350) },
            new[] { new Vector2(1240, 620), new Vector2(1300, 620), new Vector2(1340, 620), new Vector2(1370, 644), new Vector2(1388, 690), new Vector2(1401, 690) },
            new[] { new Vector2(1240, 735), new Vector2(1300, 735), new Vector2(1340, 735), new Vector2(1370, 716), new Vector2(1388, 690), new Vector2(1401, 690) },
            new[] { new Vector2(1370, 644), new Vector2(1370, 590), new Vector2(1400, 540), new Vector2(1418, 500) },
            new[] { new Vector2(1370, 716), new Vector2(1385, 751), new Vector2(1420, 765) },
            new[] { new Vector2(1129, 432), new Vector2(1134, 402), new Vector2(1139, 372) },
            new[] { new Vector2(1129, 432), new Vector2(1112, 506), new Vector2(1100, 625) },
            new[] { new Vector2(480, 1300), new Vector2(480, 1342), new Vector2(460, 1371), new Vector2(455, 1390) }
        };

        /// <summary>
        /// Paired by index with PolishTerraceLevels. PolishHeight also uses the same index for the
        /// lava pools and the two trail connectors.
        /// </summary>
        public static readonly Vector4[] PolishTerraces = { new Vector4(-1725, -1518, 51, 29), new Vector4(-1823, -1791, 28, 24) };
        public static readonly float[] PolishTerraceLevels = { 146, 283 };
        /// <summary>
        /// Each entry is centre x, z and oval radii. Pool level comes from PolishPoolLevel at the
        /// centre.
        /// </summary>
        public static readonly Vector4[] PolishEastPools =
        {
            new Vector4(620, -490, 24, 19), new Vector4(1130, -720, 28, 21), new Vector4(985, -1010, 22, 27),
            new Vector4(564, -1086, 23, 18), new Vector4(1150, -380, 20, 24)
        };
        /// <summary>
        /// Each entry is centre x, z and footprint width and length. PolishHeight pads each side by
        /// 2.
        /// </summary>
        public static readonly Vector4[] PolishElvenHomes =
        {
            new Vector4(-1430, 1012, 26, 34), new Vector4(-1480, 976, 17, 21), new Vector4(-1384, 976, 15, 20),
            new Vector4(-1394, 1073, 18, 22), new Vector4(-1500, 1080, 16, 19), new Vector4(-1367, 1021, 14, 18)
        };
        public static readonly Vector4[] PolishLavaPools = { new Vector4(-1750, -1506, 12, 8), new Vector4(-1841, -1775, 8, 6) };
        /// <summary>
        /// Same layout as PolishElvenHomes. These pads also include the Whaler's rise.
        /// </summary>
        public static readonly Vector4[] PolishWhalersHomes =
        {
            new Vector4(1578, -1192, 10, 13), new Vector4(1600, -1202, 9, 11), new Vector4(1778, -1140, 10, 12), new Vector4(1793, -1115, 9, 11)
        };

        public static readonly Vector2 QuarryCentre = new Vector2(570, 900);
        /// <summary>
        /// The quarry street network. QuarryStreetDistance, Road and MakeQuarryBuildings all read
        /// it.
        /// </summary>
        public static readonly Vector2[][] QuarryStreets =
        {
            new[] { new Vector2(480, 350), new Vector2(485, 445), new Vector2(540, 530), new Vector2(585, 615), new Vector2(570, 680) },
            new[] { new Vector2(540, 530), new Vector2(710, 515), new Vector2(835, 560), new Vector2(980, 615), new Vector2(1100, 625), new Vector2(1240, 620) },
            new[] { new Vector2(485, 445), new Vector2(325, 500), new Vector2(245, 640), new Vector2(260, 780), new Vector2(255, 940), new Vector2(280, 1080), new Vector2(350, 1250) },
            new[] { new Vector2(280, 1080), new Vector2(400, 1190), new Vector2(575, 1210), new Vector2(760, 1190), new Vector2(885, 1190), new Vector2(950, 1110) },
            new[] { new Vector2(835, 560), new Vector2(865, 725), new Vector2(910, 860), new Vector2(945, 1000), new Vector2(950, 1110), new Vector2(980, 1250) },
            new[] { new Vector2(260, 780), new Vector2(350, 710), new Vector2(460, 655), new Vector2(585, 615), new Vector2(755, 655), new Vector2(865, 725) },
            new[] { new Vector2(910, 860), new Vector2(1050, 790), new Vector2(1130, 735), new Vector2(1240, 735) },
            new[] { new Vector2(350, 1250), new Vector2(480, 1300), new Vector2(680, 1320), new Vector2(885, 1190) }
        };
        /// <summary>
        /// Sampled once. QuarryTerrain expects exactly 151 points.
        /// </summary>
        private static readonly Vector3[] quarryTrack = MakeTrack();
        private static readonly Vector2[] quarryRing = MakeRing();

        /// <summary>
        /// Names and Places each hold 18 entries.
        /// </summary>
        public static readonly string[] Names =
        {
            "Whalebone Shore", "Crystal Spires", "The Great Brine", "Saltcutter Camp", "Brine Queen's Pool", "Knut Salt-Beard",
            "Valorakk South Gate", "Valorakk Harbor", "Brine Pits", "Titan Valley Pass", "Mountain North Approach", "Northwest Forest",
            "Northwest Salt Processing", "Rose Salt Mine", "Giantfall Pool", "Brine Pits Entrance", "Valorakk Great Hall", "Great Brine Rose Grove"
        };
        /// <summary>
        /// Read by fixed index: Anchors uses 0, 3, 5, 6, 7, 8, 9, 12 and 13, ShoreDistance uses 7,
        /// and Area uses 13. Reordering entries changes those roads and areas.
        /// </summary>
        public static readonly Vector2[] Places =
        {
            new Vector2(-880, -1240), new Vector2(-680, 440), new Vector2(-1100, -440), new Vector2(880, -510), new Vector2(850, -720),
            new Vector2(0, -1280), new Vector2(480, 280), new Vector2(1240, 620), new Vector2(1280, 1320), new Vector2(-240, 1540),
            new Vector2(360, 215), new Vector2(-420, 1140), new Vector2(260, -635), new Vector2(330, -1150), new Vector2(-450, -930),
            new Vector2(170, -355), new Vector2(260, 1070), new Vector2(-780, -730)
        };

        /// <summary>
        /// Closed polygon, 20 vertices, in (x, z); CoastDistance tests inside against it.
        /// </summary>
        private static readonly Vector2[] Coast =
        {
            new Vector2(-960, 2100), new Vector2(-800, 1350), new Vector2(-940, 900), new Vector2(-1190, 610), new Vector2(-1310, 200),
            new Vector2(-1400, -120), new Vector2(-1620, -500), new Vector2(-1450, -1040), new Vector2(-1150, -1520), new Vector2(-480, -1640),
            new Vector2(80, -1540), new Vector2(640, -1420), new Vector2(1080, -1150), new Vector2(1340, -750), new Vector2(1410, -300),
            new Vector2(1300, 100), new Vector2(1430, 620), new Vector2(1600, 1000), new Vector2(2100, 1310), new Vector2(2100, 2100)
        };

        /// <summary>
        /// Anchor lists for the spline roads. Points shared between lists join the roads.
        /// </summary>
        private static readonly Vector2[][] Anchors =
        {
            new[] { new Vector2(-975, 280), new Vector2(-1000, 260), new Vector2(-895, 220), new Vector2(-825, 130), new Vector2(-635, 140),
                    new Vector2(-415, 255), new Vector2(-280, 330), Places[6], new Vector2(480, 760), new Vector2(480, 1360), Places[9] },
            new[] { Places[0], new Vector2(-400, -1350), Places[5], new Vector2(360, -1280), new Vector2(840, -1010), new Vector2(960, -650),
                    new Vector2(1000, -280), new Vector2(1120, 170), new Vector2(1140, 580), Places[7] },
            new[] { Places[6], new Vector2(480, 625), new Vector2(1100, 625), new Vector2(1120, 1060), Places[8] },
            new[] { new Vector2(1000, -280), new Vector2(970, -410), Places[3], new Vector2(870, -550) },
            new[] { new Vector2(480, 760), new Vector2(480, 625), new Vector2(1060, 625), Places[7] },
            new[] { new Vector2(360, -1280), new Vector2(300, -1220), new Vector2(285, -1000), new Vector2(260, -850), Places[12] },
            new[] { new Vector2(300, -1220), Places[13] },
            new[] { new Vector2(170, -355), new Vector2(285, -400), new Vector2(460, -490), new Vector2(680, -455), new Vector2(880, -510) },
            new[] { new Vector2(460, -490), new Vector2(350, -555), new Vector2(260, -585), new Vector2(260, -635) }
        };

        /// <summary>
        /// Built at type start-up from Curves, CityStreets and the coastal lanes.
        /// </summary>
        public static readonly Vector2[][] Roads = AllRoads();
        private static readonly Dictionary<Vector2Int, List<Edge>> roadGrid = IndexRoads();

        private static readonly Vector4[] lakes =
        {
            new Vector4(-640, -440, 400, 260), new Vector4(560, -720, 245, 175), new Vector4(-450, -1060, 180, 105),
            new Vector4(170, -1130, 100, 75), new Vector4(-1040, 160, 105, 65)
        };

        public static readonly Vector2[] Ridge = { new Vector2(-25, -475), new Vector2(-35, -280), new Vector2(-155, -90), new Vector2(-325, 35) };
        /// <summary>
        /// Each entry is x, z, radius and extra height.
        /// </summary>
        private static readonly Vector4[] Peaks =
        {
            new Vector4(-25, -450, 125, 35), new Vector4(-45, -265, 130, 53), new Vector4(-155, -90, 135, 46),
            new Vector4(-325, 35, 130, 44), new Vector4(65, -90, 120, 38), new Vector4(285, -115, 125, 43)
        };

        /// <summary>
        /// Twenty-four pan centres on a 42-unit grid. Each bed is 38 by 38.
        /// </summary>
        public static readonly Vector2[] NewPans =
        {
            new Vector2(355, -665), new Vector2(397, -665), new Vector2(439, -665), new Vector2(355, -707), new Vector2(397, -707), new Vector2(439, -707),
            new Vector2(355, -749), new Vector2(397, -749), new Vector2(439, -749), new Vector2(340, -840), new Vector2(382, -840), new Vector2(340, -882),
            new Vector2(382, -882), new Vector2(340, -924), new Vector2(382, -924), new Vector2(545, -895), new Vector2(587, -895), new Vector2(629, -895),
            new Vector2(545, -937), new Vector2(587, -937), new Vector2(629, -937), new Vector2(120, -1225), new Vector2(165, -1225), new Vector2(210, -1225)
        };

        /// <summary>
        /// Each pair runs from upper end to lower end. The third upper height is read from RegionV4
        /// at start-up.
        /// </summary>
        public static readonly (Vector3, Vector3)[] LoadingRamps =
        {
            (new Vector3(292, 7.65f, -660), new Vector3(334, 2.1f, -644)),
            (new Vector3(278, 7.95f, -841), new Vector3(319, 2.1f, -819)),
            (new Vector3(670, MeldeMex.LorbeVia.RegionV4.RegionLayout.Height(670, -958) + .2f, -958), new Vector3(650, 2.1f, -916)),
            (new Vector3(306, 7.65f, -1171), new Vector3(231, 2.1f, -1204))
        };

        public static readonly Vector4[] RefinementForestPools =
        {
            new Vector4(-1535, 1010, 29, 22), new Vector4(-1415, 1140, 33, 26), new Vector4(-1322, 1060, 25, 31), new Vector4(-1480, 897, 23, 20)
        };
        public static readonly Vector4[] RefinementWorksPools =
        {
            new Vector4(-1212, 265, 27, 21), new Vector4(-1165, 368, 23, 27), new Vector4(-1055, 393, 29, 22),
            new Vector4(-1230, 145, 23, 18), new Vector4(-1126, 90, 25, 19)
        };
        public static readonly Vector4[] RefinementLakeIslands =
        {
            new Vector4(-735, -450, 39, 24), new Vector4(-590, -466, 45, 30), new Vector4(-480, -543, 28, 19)
        };
        /// <summary>
        /// Each point is x, graded height, z. The heights climb from 14 at the shore to 332 at the
        /// summit approach pad.
        /// </summary>
        public static readonly Vector3[] RefinementVolcanoTrail =
        {
            new Vector3(-1385, 14, -1595), new Vector3(-1450, 42, -1510), new Vector3(-1560, 88, -1490), new Vector3(-1695, 146, -1535),
            new Vector3(-1802, 195, -1625), new Vector3(-1835, 241, -1725), new Vector3(-1795, 283, -1810), new Vector3(-1730, 315, -1795),
            new Vector3(-1685, 332, -1773), new Vector3(-1657, 332, -1763)
        };
        public static readonly Vector3[] RefinementDigTrail =
        {
            new Vector3(-257, 39, -1065), new Vector3(-279, 30, -990), new Vector3(-360, 21, -946),
            new Vector3(-460, 12, -955), new Vector3(-530, 3, -1003), new Vector3(-499, -5, -1051)
        };
        public static readonly Vector2[] RefinementLavaA = { new Vector2(-1704, -1748), new Vector2(-1722, -1805), new Vector2(-1780, -1850), new Vector2(-1816, -1920) };
        public static readonly Vector2[] RefinementLavaB = { new Vector2(-1687, -1757), new Vector2(-1627, -1814), new Vector2(-1584, -1840), new Vector2(-1538, -1878) };
        /// <summary>
        /// Centres flattened in RevisionCoastHeight.
        /// </summary>
        public static readonly Vector2[] AbandonedPans = { new Vector2(-1060, 292), new Vector2(-1110, 333) };

        /// <summary>
        /// Each point is x, graded height, z. The first point matches the end of the entrance path
        /// in RefinementHeight.
        /// </summary>
        public static readonly Vector3[] RegionalFreight =
        {
            new Vector3(170, 45.545f, -355), new Vector3(285, 35.5f, -400), new Vector3(460, 40.4f, -490), new Vector3(680, 28.46f, -455), new Vector3(880, 7.5f, -510)
        };
        public static readonly Vector3[] RegionalWorks =
        {
            new Vector3(460, 40.4f, -490), new Vector3(350, 23, -555), new Vector3(260, 8, -585), new Vector3(260, 7.5f, -635)
        };
        public static readonly Vector3[] ShamanTrail =
        {
            new Vector3(-1445, 35, -827), new Vector3(-1470, 55, -762), new Vector3(-1450, 84, -700), new Vector3(-1418, 108, -658),
            new Vector3(-1430, 131, -597), new Vector3(-1400, 158, -550), new Vector3(-1345, 182, -526), new Vector3(-1300, 194, -523),
            new Vector3(-1270, 198, -535)
        };
        /// <summary>
        /// x, pad height, z; the pad is flattened to y.
        /// </summary>
        public static readonly Vector3 ShamanHut = new Vector3(-1270, 198, -519);

        [System.Serializable]
        public class QuarryBuilding
        {
            public string name;
            public string district;
            public Vector2 p;
            public float width;
            public float length;
            public float wall;
            public float roof;
            public float yaw;
            public bool enterable;
            public bool landmark;
            public int style;

            /// <summary>
            /// Ground level from QuarryBuildingLevel at the centre, lifted by 0.18.
            /// </summary>
            public Vector3 World { get { return new Vector3(p.x, QuarryBuildingLevel(p.x, p.y) + .18f, p.y); } }
        }

        /// <summary>
        /// p holds x and z. yaw is in degrees, measured from +z toward +x.
        /// </summary>
        public struct Building
        {
            public Vector2 p;
            public float width;
            public float length;
            public float height;
            public float yaw;
            public int kind;
            public string name;
        }

        /// <summary>
        /// One road segment stored in the road grid.
        /// </summary>
        private struct Edge
        {
            public Vector2 a;
            public Vector2 b;
        }
    }
}
