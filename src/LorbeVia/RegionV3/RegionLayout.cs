/*
 * Holds the fixed layout of the region: named places, a coastline polygon and spline roads built
 * from anchor lists. Deterministic functions built on them give terrain height, texture weights
 * and area names for any world x,z. Height combines the shore distance with Perlin noise and then
 * applies overrides in sequence for the northern rise, the city plateau, lakes and the harbor.
 * Roads is computed once at type initialization and indexed into a grid of cells, so Road only
 * checks edges near the query point. Vector2 y stands for world z throughout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV3
{
    public static class RegionLayout
    {
        /// <summary>
        /// Size is the width of a square centred on the origin. Cell is the road-grid cell size,
        /// but the value 100 is also reused inside Height and Weights, so changing it reshapes the
        /// terrain too.
        /// </summary>
        public const float Size = 4000f;
        public const float Cell = 100f;
        /// <summary>
        /// Names and Places are parallel by index.
        /// </summary>
        public static readonly string[] Names =
        {
            "Whalebone Shore", "Crystal Spires", "The Great Brine", "Saltcutter Camp",
            "Brine Queen's Pool", "Knut Salt-Beard", "Valorakk South Gate",
            "Valorakk Harbor", "Brine Pits", "Titan Valley Pass"
        };
        public static readonly Vector2[] Places =
        {
            new(-880, -1240), new(-680, 440), new(-1100, -440), new(1000, -280),
            new(850, -720), new(0, -1280), new(480, 280), new(1240, 620),
            new(1280, 1320), new(-240, 1540)
        };
        /// <summary>
        /// A closed polygon: CoastDistance also joins the last point back to the first.
        /// </summary>
        static readonly Vector2[] Coast =
        {
            new(-960, 2100), new(-800, 1350), new(-940, 900), new(-1190, 610),
            new(-1310, 200), new(-1400, -120), new(-1620, -500), new(-1450, -1040),
            new(-1150, -1520), new(-480, -1640), new(80, -1540), new(640, -1420),
            new(1080, -1150), new(1340, -750), new(1410, -300), new(1300, 100),
            new(1430, 620), new(1600, 1000), new(2100, 1310), new(2100, 2100)
        };
        /// <summary>
        /// Each row is a polyline that Curves turns into one road. Entries taken from Places make
        /// the roads pass exactly through those places.
        /// </summary>
        static readonly Vector2[][] Anchors =
        {
            new[] { Places[0], new Vector2(-840,-1030), new Vector2(-1040,-800),
                    new Vector2(-1180,-420), new Vector2(-930,-30), new Vector2(-860,170),
                    Places[1], new Vector2(-280,330), Places[6], new Vector2(480,760),
                    new Vector2(480,1360), Places[9] },
            new[] { Places[0], new Vector2(-400,-1350), Places[5], new Vector2(360,-1280),
                    new Vector2(840,-1010), new Vector2(960,-650), Places[3],
                    new Vector2(1120,170), new Vector2(1140,580), Places[7] },
            new[] { Places[6], new Vector2(480,625), new Vector2(1100,625),
                    new Vector2(1120,1060), Places[8] },
            new[] { Places[1], new Vector2(-960,-150), new Vector2(-1050,-460) },
            new[] { Places[3], new Vector2(800,-420), new Vector2(850,-750) },
            new[] { new Vector2(480,760), new Vector2(480,625), new Vector2(1060,625),
                    Places[7] }
        };

        /// <summary>
        /// Each anchor pair becomes about one point every 12 units, and never fewer than 2. A
        /// 100-unit gap gives ceil(8.33) = 9 points. A pair's end point comes from the next pair's
        /// t = 0, and the final anchor is added once after the loop.
        /// </summary>
        static Vector2[][] Curves()
        {
            var routes = new List<Vector2[]>();
            foreach (var anchor in Anchors)
            {
                var path = new List<Vector2>();
                for (int j = 0; j < anchor.Length - 1; j++)
                {
                    Vector2 a = anchor[j], b = anchor[j + 1];
                    // At the ends, the previous and next indices clamp onto the segment's own
                    // endpoints, which shortens the tangents there.
                    Vector2 previous = anchor[Mathf.Max(0, j - 1)];
                    Vector2 next = anchor[Mathf.Min(anchor.Length - 1, j + 2)];
                    float length = Vector2.Distance(a, b);
                    int steps = Mathf.Max(2, Mathf.CeilToInt(length / 12f));
                    // These runs are drawn straight: both ends in the city, both on the z = 625
                    // line, or both on x = 480 above z = 250. For example, (480,280) to (480,625)
                    // is straight.
                    bool edgeRun = (City(a.x, a.y) && City(b.x, b.y)) ||
                                   (Mathf.Abs(a.y - 625) < 1 && Mathf.Abs(b.y - 625) < 1) ||
                                   (a.x == 480 && b.x == 480 && a.y > 250 && b.y > 250);
                    for (int i = 0; i < steps; i++)
                    {
                        float t = i / (float)steps;
                        // Hermite tangents are 0.42 of the neighbour chord, capped at 0.72 of the
                        // segment length to limit overshoot.
                        Vector2 m0 = Vector2.ClampMagnitude((b - previous) * .42f, length * .72f);
                        Vector2 m1 = Vector2.ClampMagnitude((next - a) * .42f, length * .72f);
                        Vector2 point = edgeRun ? Vector2.Lerp(a, b, t)
                                                : (2*t*t*t-3*t*t+1) * a + (t*t*t-2*t*t+t) * m0 +
                                                  (-2*t*t*t+3*t*t) * b + (t*t*t-t*t) * m1;
                        path.Add(point);
                    }
                }
                path.Add(anchor[anchor.Length - 1]);
                routes.Add(path.ToArray());
            }
            return routes.ToArray();
        }
        /// <summary>
        /// Static initializers run in textual order, so Places, Anchors, Roads and then roadGrid
        /// must stay declared in that order.
        /// </summary>
        public static readonly Vector2[][] Roads = Curves();

        struct Edge { public Vector2 a, b; }
        static readonly Dictionary<Vector2Int, List<Edge>> roadGrid = IndexRoads();
        /// <summary>
        /// Each edge goes into every cell its bounding box touches after padding by 40. Any edge
        /// within 40 units of a point is therefore listed in that point's cell.
        /// </summary>
        static Dictionary<Vector2Int, List<Edge>> IndexRoads()
        {
            var index = new Dictionary<Vector2Int, List<Edge>>();
            foreach (var route in Roads)
            {
                for (int i = 1; i < route.Length; i++)
                {
                    Vector2 a = route[i - 1], b = route[i];
                    int z0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - 40) / Cell);
                    int z1 = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + 40) / Cell);
                    int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - 40) / Cell);
                    int x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + 40) / Cell);
                    for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
                    {
                        var key = new Vector2Int(x, z);
                        if (!index.TryGetValue(key, out var edges)) index[key] = edges = new List<Edge>();
                        edges.Add(new Edge { a = a, b = b });
                    }
                }
            }
            return index;
        }

        static readonly Vector4[] lakes = {
            new(-640, -440, 400, 260), new(560, -720, 245, 175), new(-450, -1060, 180, 105),
            new(170, -1130, 100, 75), new(-1040, 160, 105, 65)
        };

        public static Vector3 Spot(int i)
        {
            Vector2 p = Places[i];
            return new Vector3(p.x, Height(p.x, p.y) + .25f, p.y);
        }

        public static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            return Vector2.Distance(p, a + d * Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(.01f, d.sqrMagnitude)));
        }
        /// <summary>
        /// Exact only up to 40 units. Farther away, the result may be too large, or 9999 when the
        /// cell has no edges.
        /// </summary>
        public static float Road(float x, float z)
        {
            float best = 9999; Vector2 p = new(x,z);
            if (roadGrid.TryGetValue(new Vector2Int(
                Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var edges))
                foreach (var e in edges) best = Mathf.Min(best, Segment(p, e.a, e.b));
            return best;
        }
        /// <summary>
        /// Even-odd ray casting decides whether p is inside the polygon. The result is positive on
        /// land and negative at sea, and its size is the distance to the nearest coast edge.
        /// </summary>
        public static float CoastDistance(Vector2 p)
        {
            bool inside = false; float d = 9999; int j = Coast.Length - 1;
            for (int i = 0; i < Coast.Length; i++)
            {
                Vector2 a = Coast[i], b = Coast[j];
                if ((a.y > p.y) != (b.y > p.y) &&
                    p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                d = Mathf.Min(d, Segment(p, a, b)); j = i;
            }
            return inside ? d : -d;
        }
        public static bool City(float x,float z) => x>0&&x<1050&&z>350&&z<1300;
        static float Noise(float x,float z,float scale,float seed) => Mathf.PerlinNoise(x*scale+seed, z*scale+seed*.67f);
        public static float ShoreDistance(float x,float z)
        {
            float d = CoastDistance(new Vector2(x,z));
            // Noise wobble of up to about ±18 fades out once the shore is 240 or more away. It is
            // fully suppressed within 300 of the harbor, and blends back in between 300 and 430.
            float bay = (Noise(x,z,.007f,211)-.5f)*30 + (Noise(x,z,.023f,87)-.5f)*7;
            float mouth = 1 - Mathf.SmoothStep(0,1,Mathf.InverseLerp(300,430,Vector2.Distance(new Vector2(x,z),Places[7])));
            return d + bay * (1-mouth) * Mathf.Clamp01(1-Mathf.Abs(d)/240);
        }
        public static float Height(float x,float z)
        {
            float d = ShoreDistance(x,z), region=Noise(x,z,.003f,54.8f);
            float shelf=36+Noise(x,z,.0045f,14)*34, cliff=18+Noise(x,z,.006f,84)*28, inland=24+Noise(x,z,.004f,111)*19;
            float volcanic=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.49f,.69f,Noise(x,z,.0032f,319)));
            cliff = Mathf.Lerp(cliff, Cell, volcanic); inland=Mathf.Lerp(inland,20,volcanic);
            float h;
            if (d < 0)
            {
                // Depth 100 gives 35*.09 + 65*.16 = 13.55 below zero, and the floor is -85.
                float depth=-d; h=-(Mathf.Min(depth,35)*.09f+Mathf.Max(0,depth-35)*.16f);
                h=Mathf.Max(-85,h);
            }
            else
            {
                // Land first rises 0.055 per unit across the shelf. It then climbs by inland
                // across the cliff width, following a smoothstep.
                float edge=Mathf.Min(d,shelf)*.055f, up=Mathf.SmoothStep(0,1,Mathf.InverseLerp(shelf,shelf+cliff,d));
                h=edge + up*inland + (region-.5f)*10*Mathf.Clamp01(d/130);
                h += (Noise(x,z,.022f,68)-.5f)*1.2f*Mathf.Clamp01(d/24);
            }
            // Only well inland (d > 100): terrain rises northward, ramping from z 1070 to 1710.
            if (d > Cell)
            {
                float buttress=Mathf.SmoothStep(0,1,Mathf.InverseLerp(1070,1710,z));
                h += buttress*(75+130*Mathf.Pow(Noise(x,z,.006f,13),2));
            }
            // Flattens toward height 25 with 90-unit soft margins, and 220 on the north side. This
            // is applied after the earlier shaping, so it overrides them.
            float cityZone = Mathf.SmoothStep(0,1,Mathf.Clamp01(Mathf.Min(Mathf.Min(Mathf.Min((x+80)/90,(1120-x)/90),(z-260)/90),(1520-z)/220)));
            h=Mathf.Lerp(h,25,cityZone);
            foreach (var lake in lakes)
            {
                // Each lake is an ellipse: centre (x,y), radii (z,w). f < 0.78 is fully -8, and
                // the height blends back to h by f = 1.25.
                float f = new Vector2((x-lake.x)/lake.z,(z-lake.y)/lake.w).magnitude;
                f += (Noise(x,z,.012f,241)-.5f)*.09f;
                if (f < 1.25f) h=Mathf.Lerp(-8,h,Mathf.SmoothStep(0,1,Mathf.InverseLerp(.78f,1.25f,f)));
            }
            // Harbor rectangle, land only. The target height goes from 25 at x ≤ 1040 down to 2.7
            // at x ≥ 1290, and is fully reached 45 units in from the rectangle's edge.
            if (d>0 && x>1020 && x<1440 && z>375 && z<870)
            {
                float inset=Mathf.Min(Mathf.Min(x-1020,1440-x),Mathf.Min(z-375,870-z));
                h=Mathf.Lerp(h,Mathf.Lerp(25,2.7f,Mathf.Clamp01((x-1040)/250)),Mathf.SmoothStep(0,1,Mathf.Clamp01(inset/45)));
            }
            return h;
        }
        /// <summary>
        /// Returns channel weights packed as rock, stone, road, grass in r, g, b, a.
        /// </summary>
        public static Color Weights(float x,float z,float height)
        {
            float shape = Noise(x,z,.052f,711)*1.6f + Noise(x,z,.009f,144)*2;
            float width = City(x,z)?7f:3.8f+Noise(x,z,.004f,191)*1.6f;
            // Roads are 7 wide in the city and 3.8..5.4 elsewhere, softened over 2.5 units. Adding
            // noise to the distance roughens their edges.
            float road = 1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(width,width+2.5f,Road(x,z)+shape));
            // Full at height 3 or lower, zero from 9 up.
            float rock = 1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,9,height));
            float stone = Mathf.Clamp01((height-55)/Cell)*.7f;
            float grass = Mathf.Lerp(.22f,.88f,Mathf.SmoothStep(0,1,Noise(x,z,.012f,23)))*(1-rock)*(1-road);
            return new Color(rock,stone,road,grass);
        }
        /// <summary>
        /// The first matching rule wins. (500,1200) lies in the city and returns Valorakk even
        /// though z &gt; 1100, and (1100,500) falls outside City and reaches the harbor rule.
        /// </summary>
        public static string Area(float x,float z)
        {
            if (City(x,z)) return "Valorakk";
            if (x>1080 && z>350 && z<940) return "Valorakk Harbor";
            if (z>1100) return x>800?"Brine Pits":"Titan Valley Pass";
            if (z<-1130) return x<-250?"Whalebone Shore":"Salt-Beard's Coast";
            if (x<-350 && z>70 && z<900) return "Crystal Spires";
            if (x<-300 && z<70) return "The Great Brine";
            if (x>750 && z>-550 && z<300) return "Saltcutter Camp";
            if (x>200 && z<-500) return "Brine Queen's Pool";
            return Height(x,z)>=0?"Saltrock Flats":"Saltrock Coastal Waters";
        }
    }
}
