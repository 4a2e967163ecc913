/*
 * Holds a static, fixed layout for a 4000-unit square region: named places, a coastline polygon,
 * roads, and a height function built on RegionV3.RegionLayout.Height. Road polylines are computed
 * once from Anchors by Curves. IndexRoads then buckets their segments into 100-unit grid cells, so
 * Road only measures nearby segments. Height, Weights and Area all build on Road, ShoreDistance
 * and City. Static initializers run in textual order, so Places must come before Anchors, Anchors
 * before Roads, and Roads before roadGrid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV4
{
    public static class RegionLayout
    {
        public const float Size = 4000f;
        public const float Cell = 100f;

        /// <summary>
        /// Names[i] labels Places[i]; both arrays have 12 entries. Each Vector2 holds a world x and
        /// z.
        /// </summary>
        public static readonly string[] Names = { "Whalebone Shore", "Crystal Spires", "The Great Brine", "Saltcutter Camp", "Brine Queen's Pool", "Knut Salt-Beard", "Valorakk South Gate", "Valorakk Harbor", "Brine Pits", "Titan Valley Pass", "Southern Highlands", "Northwest Forest" };

        public static readonly Vector2[] Places = {
            new Vector2(-880, -1240), new Vector2(-680, 440), new Vector2(-1100, -440), new Vector2(880, -510), new Vector2(850, -720), new Vector2(0, -1280),
            new Vector2(480, 280), new Vector2(1240, 620), new Vector2(1280, 1320), new Vector2(-240, 1540), new Vector2(210, 20), new Vector2(-420, 1140)
        };

        /// <summary>
        /// Closed polygon with an implied edge from the last vertex back to the first.
        /// CoastDistance uses it for both the inside test and the distance.
        /// </summary>
        static readonly Vector2[] Coast = {
            new Vector2(-960, 2100), new Vector2(-800, 1350), new Vector2(-940, 900), new Vector2(-1190, 610), new Vector2(-1310, 200), new Vector2(-1400, -120),
            new Vector2(-1620, -500), new Vector2(-1450, -1040), new Vector2(-1150, -1520), new Vector2(-480, -1640), new Vector2(80, -1540), new Vector2(640, -1420),
            new Vector2(1080, -1150), new Vector2(1340, -750), new Vector2(1410, -300), new Vector2(1300, 100), new Vector2(1430, 620), new Vector2(1600, 1000),
            new Vector2(2100, 1310), new Vector2(2100, 2100)
        };

        /// <summary>
        /// Each array holds the control points of one road. Several reuse Places entries, which is
        /// why this field must be declared after Places.
        /// </summary>
        static readonly Vector2[][] Anchors =
        {
            new Vector2[]{ Places[0], new Vector2(-840,-1030), new Vector2(-1040,-800), new Vector2(-1180,-420), new Vector2(-930,-30), new Vector2(-860,170), Places[1],
                new Vector2(-280,330), Places[6], new Vector2(480,760), new Vector2(480,1360), Places[9] },
            new Vector2[]{ Places[0], new Vector2(-400,-1350), Places[5], new Vector2(360,-1280), new Vector2(840,-1010), new Vector2(960,-650), new Vector2(1000,-280),
                new Vector2(1120,170), new Vector2(1140,580), Places[7] },
            new Vector2[]{ Places[6], new Vector2(480,625), new Vector2(1100,625), new Vector2(1120,1060), Places[8] },
            new Vector2[]{ Places[1], new Vector2(-960,-150), new Vector2(-1050,-460) },
            new Vector2[]{ new Vector2(1000,-280), new Vector2(970,-410), Places[3], new Vector2(870,-550) },
            new Vector2[]{ new Vector2(480,760), new Vector2(480,625), new Vector2(1060,625), Places[7] }
        };

        public static readonly Vector2[][] Roads = Curves();

        static readonly Vector4[] lakes = {
            new Vector4(-640, -440, 400, 260), new Vector4(560, -720, 245, 175), new Vector4(-450, -1060, 180, 105),
            new Vector4(170, -1130, 100, 75), new Vector4(-1040, 160, 105, 65)
        };

        /// <summary>
        /// Returns place i on the terrain surface, raised 0.25 above the height there, with the
        /// Vector2's y used as world z.
        /// </summary>
        public static Vector3 Spot(int i)
        {
            var place = Places[i];
            return new Vector3(place.x, Height(place.x, place.y) + 0.25f, place.y);
        }

        /// <summary>
        /// Builds each road as a cubic Hermite curve through its anchors. Tangents are 0.42 times
        /// the chord between neighbouring anchors, and at the ends the endpoint stands in for the
        /// missing neighbour. Each span gets ceil(distance / 12) samples, with at least 2; for
        /// example, a 100-unit span gets 9.
        /// </summary>
        static Vector2[][] Curves()
        {
            var result = new List<Vector2[]>();
            foreach (var input in Anchors)
            {
                var samples = new List<Vector2>();
                for (int i = 0; i < input.Length - 1; i++)
                {
                    var p0 = input[i]; var p1 = input[i + 1];
                    var before = input[Mathf.Max(0, i - 1)]; var after = input[Mathf.Min(input.Length - 1, i + 2)];
                    float distance = Vector2.Distance(p0, p1); int steps = Mathf.Max(2, Mathf.CeilToInt(distance / 12f));
                    // Spans are straight when both ends are in the city, both lie on z = 625, or
                    // both lie at x = 480 above z = 250.
                    bool linear = (City(p0.x, p0.y) && City(p1.x, p1.y)) || (Mathf.Abs(p0.y - 625f) < 1 && Mathf.Abs(p1.y - 625f) < 1) ||
                        (p0.x == 480 && p1.x == 480 && p0.y > 250 && p1.y > 250);
                    for (int step = 0; step < steps; step++)
                    {
                        float f = step / (float)steps;
                        var m0 = (p1 - before) * 0.42f; var m1 = (after - p0) * 0.42f;
                        // Tangents are capped at 0.72 times the span length, which limits
                        // overshoot when a short span sits between distant anchors.
                        m0 = Vector2.ClampMagnitude(m0, distance * 0.72f); m1 = Vector2.ClampMagnitude(m1, distance * 0.72f);
                        samples.Add(linear ? Vector2.Lerp(p0, p1, f) :
                            (2*f*f*f-3*f*f+1)*p0 + (f*f*f-2*f*f+f)*m0 + (-2*f*f*f+3*f*f)*p1 + (f*f*f-f*f)*m1);
                    }
                }
                // The sampling loop stops before f = 1, so the final anchor is appended here.
                samples.Add(input[input.Length - 1]);
                result.Add(samples.ToArray());
            }
            return result.ToArray();
        }

        struct Edge { public Vector2 a, b; }
        /// <summary>
        /// Each segment is added to every cell its bounding box touches after widening by 180. A
        /// query cell therefore holds every segment within 180 units of it. For example,
        /// (0,0)–(50,0) covers x cells -2..2 and z cells -2..1, which is 20 cells.
        /// </summary>
        static Dictionary<Vector2Int, List<Edge>> IndexRoads()
        {
            var result = new Dictionary<Vector2Int, List<Edge>>();
            foreach (var polyline in Roads)
            {
                for (int i = 1; i < polyline.Length; i++)
                {
                    var a = polyline[i - 1]; var b = polyline[i];
                    int minZ = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - 180) / Cell);
                    int maxZ = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + 180) / Cell);
                    int minX = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - 180) / Cell);
                    int maxX = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + 180) / Cell);
                    for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++)
                    {
                        var key = new Vector2Int(x, z);
                        if (!result.TryGetValue(key, out var bucket)) result[key] = bucket = new List<Edge>();
                        bucket.Add(new Edge{ a = a, b = b });
                    }
                }
            }
            return result;
        }

        static readonly Dictionary<Vector2Int, List<Edge>> roadGrid = IndexRoads();

        /// <summary>
        /// Projects p onto ab, clamps to the segment and measures the distance. The 0.01 floor
        /// avoids dividing by zero when a equals b.
        /// </summary>
        public static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a; return Vector2.Distance(p, a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.01f, ab.sqrMagnitude)));
        }

        /// <summary>
        /// Returns the exact nearest-road distance up to 180 units. Farther away it returns a
        /// distance to some segment in the cell, or 9999 if the cell has no entry.
        /// </summary>
        public static float Road(float x, float z)
        {
            float best = 9999; var p = new Vector2(x, z);
            if (roadGrid.TryGetValue(new Vector2Int(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var nearby))
                foreach (var e in nearby) best = Mathf.Min(best, Segment(p, e.a, e.b));
            return best;
        }

        /// <summary>
        /// Uses an even-odd ray crossing test to decide whether p is inside. The result is the
        /// distance to the nearest coastline edge, positive inside the polygon and negative
        /// outside.
        /// </summary>
        public static float CoastDistance(Vector2 p)
        {
            bool inside = false; float distance = 9999f;
            for (int i = 0, j = Coast.Length - 1; i < Coast.Length; j = i++)
            {
                var a = Coast[i]; var b = Coast[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                distance = Mathf.Min(distance, Segment(p, a, b));
            }
            return inside ? distance : -distance;
        }

        public static bool City(float x, float z) { return x > 0 && x < 1050 && z > 350 && z < 1300; }
        static float Noise(float x, float z, float scale, float seed) { return Mathf.PerlinNoise(x * scale + seed, z * scale + seed * .67f); }
        public static float ShoreDistance(float x, float z)
        {
            float coast = CoastDistance(new Vector2(x, z));
            // The two noise terms wobble the shoreline by up to about ±15 and ±3.5.
            float wave = (Noise(x, z, .007f, 211) - .5f) * 30f + (Noise(x, z, .023f, 87) - .5f) * 7f;
            float harbor = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(300f, 430f, Vector2.Distance(new Vector2(x, z), Places[7])));
            // The wobble fades to nothing when |coast| reaches 240 and within 300 of Valorakk
            // Harbor (Places[7]), coming back fully by 430.
            return coast + wave * (1f - harbor) * Mathf.Clamp01(1f - Mathf.Abs(coast) / 240f);
        }
        /// <summary>
        /// Returns 1 at the ellipse centre, easing down to 0 at normalised radius 1 and beyond.
        /// </summary>
        static float Body(float x, float z, float cx, float cz, float rx, float rz)
        {
            float d = new Vector2((x - cx) / rx, (z - cz) / rz).magnitude;
            return 1f - Mathf.SmoothStep(0, 1, d);
        }
        public static float Height(float x, float z)
        {
            // Local edits are then applied in order. Each later Lerp pulls toward its own target,
            // so later shapes override earlier ones where they overlap.
            float baseHeight = MeldeMex.LorbeVia.RegionV3.RegionLayout.Height(x, z);
            float isles = 62f * Body(x, z, -120, 40, 280, 220) + 75f * Body(x, z, 250, -35, 260, 205) + 55f * Body(x, z, 835, 85, 230, 225);
            // The three hills are flattened within 25 units of a road and reach full height by
            // 150. They are added only on ground already above 4 that lies more than 120 from the
            // shore.
            isles *= Mathf.SmoothStep(0, 1, Mathf.InverseLerp(25f, 150f, Road(x, z)));
            if (baseHeight > 4f && ShoreDistance(x, z) > 120f) baseHeight += isles;
            float ramsteck = Body(x, z, 210, 20, 62, 58);
            // Pulls the ground toward height 83 inside the small ellipse at (210, 20), reaching 83
            // fully once its value passes 0.75.
            if (ramsteck > 0f) baseHeight = Mathf.Lerp(baseHeight, 83f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.05f, .75f, ramsteck)));
            float approach = new Vector2((x + 640f) / 400f, (z + 440f) / 260f).magnitude;
            // Lowers the ground by up to 10 inside the ellipse centred at (-640, -440): the full
            // 10 within normalised radius 0.5, fading to 0 by 0.84.
            baseHeight -= 10f * (1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.50f, .84f, approach)));
            float summit = new Vector2((x - 876f) / 115f, (z + 507f) / 115f).magnitude;
            if (summit < 1f) baseHeight = Mathf.Lerp(baseHeight, 7.5f, 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.48f, 1f, summit)));
            float shelf = new Vector2((x - 843f) / 76f, (z + 543f) / 65f).magnitude;
            if (shelf < 1f) baseHeight = Mathf.Lerp(baseHeight, 7.5f, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.45f, 1f, shelf)));
            // Measures distance to a rectangle centred at (746, -668) with half-sizes 46 × 50.
            // Inside the rectangle the distance is 0, which gives height -0.4, and at 65 units out
            // the original height returns.
            float ax = Mathf.Max(Mathf.Abs(x - 746f) - 46f, 0f), az = Mathf.Max(Mathf.Abs(z + 668f) - 50f, 0f);
            float pool = Mathf.Sqrt(ax*ax + az*az);
            if (pool < 65f) baseHeight = Mathf.Lerp(-0.4f, baseHeight, Mathf.SmoothStep(0f, 1f, pool / 65f));
            var a = new Vector2(871f, -557f); var b = new Vector2(795f, -620f); var p = new Vector2(x, z);
            var segment = b - a; var along = Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude);
            float edge = Vector2.Distance(p, Vector2.Lerp(a, b, along));
            if (edge < 42f)
            {
                // Slopes from 7.45 at a down to 0.58 at b. Within 5 units of the a–b line the
                // slope replaces the terrain fully, blending out by 42.
                float flat = Mathf.Lerp(7.45f, .58f, along);
                float transition = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5f, 42f, edge));
                baseHeight = Mathf.Lerp(baseHeight, flat, transition);
            }
            return baseHeight;
        }
        /// <summary>
        /// True when the 100-unit cell whose lower corner is (x, z) overlaps any of the three
        /// rectangles. For example, x = -500 reaches -400 and so touches the first box, which
        /// starts at -405.
        /// </summary>
        public static bool TerrainCellChanged(float x, float z)
        {
            bool Box(float l, float b, float r, float t) { return x + Cell >= l && x <= r && z + Cell >= b && z <= t; }
            return Box(-405f, -280f, 1090f, 330f) || Box(-985f, -670f, -295f, -210f) || Box(610f, -790f, 1090f, -160f);
        }

        /// <summary>
        /// Packs blend weights as water in r, tundra in g, rock in b and grass in a. They are not
        /// normalised to sum to 1.
        /// </summary>
        public static Color Weights(float x, float z, float height)
        {
            float wobble = Noise(x, z, .052f, 711) * 1.6f + Noise(x, z, .009f, 144) * 2f;
            // The conditional yields 7 inside the city. Elsewhere it yields 3.8 plus noise, giving
            // 3.8–5.4.
            float start = City(x, z) ? 7 : 3.8f + Noise(x, z, .004f, 191) * 1.6f;
            // Rock is 1 up to the start distance from a road (after the noise wobble) and drops to
            // 0 by start + 2.5.
            float rock = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(start, start + 2.5f, Road(x, z) + wobble));
            float water = 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 9f, height));
            // Tundra rises from 0 at height 55 to 0.7 at 155, with Cell (100) used as the divisor.
            float tundra = Mathf.Clamp01((height - 55f) / Cell) * .7f;
            float grass = Mathf.Lerp(.22f, .88f, Mathf.SmoothStep(0, 1, Noise(x, z, .012f, 23))) * (1 - water) * (1 - rock);
            return new Color(water, tundra, rock, grass);
        }

        /// <summary>
        /// The first matching test wins, so order matters. For example, (-100, 1200) returns Titan
        /// Valley Forest before the z &gt; 1100 test is reached. Unmatched points are named by the
        /// sign of their height.
        /// </summary>
        public static string Area(float x, float z)
        {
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
            return Height(x, z) < 0 ? "Saltrock Coastal Waters" : "Saltrock Flats";
        }
    }
}
