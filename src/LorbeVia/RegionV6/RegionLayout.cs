/*
 * Defines one region's fixed map layout: named places, spline roads, city streets, procedurally
 * placed capital buildings, coast and ridge shapes, a terrain height function and per-point
 * texture weights and area names. Static fields initialise in textual order, so Places must
 * precede Anchors, Anchors must precede Roads, and Roads must precede roadGrid, or IndexRoads
 * would read a null array. Height layers its own shaping over RegionV4's base height and calls
 * CapitalTerrain. CapitalTerrain reaches NearbyBuildings, whose first call builds the city
 * buildings. That build calls Road, so the road grid must already exist before any height near the
 * city is sampled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace MeldeMex.LorbeVia.RegionV6
{
    public static class RegionLayout
    {
        /// <summary>
        /// One footprint. p holds world x in p.x and world z in p.y. Yaw is in degrees and is
        /// applied about the vertical axis by CapitalTerrain. The generated list uses kind values 0
        /// to 4.
        /// </summary>
        public struct Building
        {
            public Vector2 p;
            public float width, length, height, yaw;
            public int kind;
            public string name;
        }
        /// <summary>
        /// One road segment as stored in a roadGrid cell.
        /// </summary>
        struct Edge { public Vector2 a, b; }
        /// <summary>
        /// Cell is the side of the square buckets used by both spatial grids. The x lower bound in
        /// MakeBuildings and the cliff ramp in Weights also read it, so changing it moves those
        /// too.
        /// </summary>
        public const float Size = 4000f, Cell = 100f;
        /// <summary>
        /// A 3D polyline (x, height, z) that CapitalTerrain grades the ground towards. In plan it
        /// follows the last Anchors road, but it ends at x=80 instead of 170. The first height is
        /// sampled from the RegionV4 base at the south gate.
        /// </summary>
        static readonly Vector3[] incursionPath = { new Vector3(480, RegionV4.RegionLayout.Height(480,280),280), new Vector3(510,40,70), new Vector3(440,45,-190), new Vector3(300,42,-355), new Vector3(80,48,-355) };
        /// <summary>
        /// Parallel to Places: Names[i] labels Places[i]. Other code indexes Places by position (6,
        /// 7, 12, 13 and more), so the order of both arrays must be kept.
        /// </summary>
        public static readonly string[] Names = { "Whalebone Shore", "Crystal Spires", "The Great Brine", "Saltcutter Camp", "Brine Queen's Pool", "Knut Salt-Beard", "Valorakk South Gate", "Valorakk Harbor", "Brine Pits", "Titan Valley Pass", "Mountain North Approach", "Northwest Forest", "Northwest Salt Processing", "Rose Salt Mine", "Giantfall Pool", "Brine Pits Entrance", "Valorakk Great Hall", "Great Brine Rose Grove" };
        public static readonly Vector2[] Places = { new Vector2(-880,-1240), new Vector2(-680,440), new Vector2(-1100,-440), new Vector2(880,-510), new Vector2(850,-720), new Vector2(0,-1280), new Vector2(480,280), new Vector2(1240,620), new Vector2(1280,1320), new Vector2(-240,1540), new Vector2(360,215), new Vector2(-420,1140), new Vector2(260,-635), new Vector2(330,-1150), new Vector2(-450,-930), new Vector2(170,-355), new Vector2(260,1070), new Vector2(-780,-730) };
        /// <summary>
        /// A closed coast polygon in world x/z. CoastDistance also uses the edge from the last
        /// vertex back to the first, so the two far 2100 corners close the land side.
        /// </summary>
        static readonly Vector2[] Coast = { new Vector2(-960,2100), new Vector2(-800,1350), new Vector2(-940,900), new Vector2(-1190,610), new Vector2(-1310,200), new Vector2(-1400,-120), new Vector2(-1620,-500), new Vector2(-1450,-1040), new Vector2(-1150,-1520), new Vector2(-480,-1640), new Vector2(80,-1540), new Vector2(640,-1420), new Vector2(1080,-1150), new Vector2(1340,-750), new Vector2(1410,-300), new Vector2(1300,100), new Vector2(1430,620), new Vector2(1600,1000), new Vector2(2100,1310), new Vector2(2100,2100) };
        /// <summary>
        /// Each inner array holds the control points of one road, and a Hermite curve passes
        /// through every point. Several roads reuse Places entries so they end exactly on
        /// landmarks. Branches start on a control point of another road, such as (1000,-280),
        /// (480,760), (360,-1280) or (300,-1220), so the sampled roads meet at shared vertices.
        /// </summary>
        static readonly Vector2[][] Anchors = {
            new[]{Places[0],new Vector2(-840,-1030),new Vector2(-1040,-800),new Vector2(-1180,-420),new Vector2(-930,-30),new Vector2(-860,170),Places[1],new Vector2(-280,330),Places[6],new Vector2(480,760),new Vector2(480,1360),Places[9]},
            new[]{Places[0],new Vector2(-400,-1350),Places[5],new Vector2(360,-1280),new Vector2(840,-1010),new Vector2(960,-650),new Vector2(1000,-280),new Vector2(1120,170),new Vector2(1140,580),Places[7]},
            new[]{Places[6],new Vector2(480,625),new Vector2(1100,625),new Vector2(1120,1060),Places[8]},new[]{Places[1],new Vector2(-960,-150),new Vector2(-1050,-460)},
            new[]{new Vector2(1000,-280),new Vector2(970,-410),Places[3],new Vector2(870,-550)},new[]{new Vector2(480,760),new Vector2(480,625),new Vector2(1060,625),Places[7]},
            new[]{new Vector2(360,-1280),new Vector2(300,-1220),new Vector2(285,-1000),new Vector2(260,-850),Places[12]},new[]{new Vector2(300,-1220),Places[13]},
            new[]{new Vector2(480,280),new Vector2(510,70),new Vector2(440,-190),new Vector2(300,-355),new Vector2(170,-355)}
        };
        /// <summary>
        /// Holds the nine spline roads followed by the seven city streets, so indices 0 to 8 are
        /// curves and 9 to 15 are streets.
        /// </summary>
        public static readonly Vector2[][] Roads = AllRoads();

        /// <summary>
        /// Each access builds new arrays, and MakeBuildings reads it on every loop pass. The street
        /// order matters: MakeBuildings gives street 6 warehouses and street 3 market houses.
        /// </summary>
        public static Vector2[][] CityStreets => new[]
        {
            new[]{new Vector2(480,350),new Vector2(455,480),new Vector2(500,620),new Vector2(560,750),new Vector2(530,900),new Vector2(475,1060),new Vector2(480,1300)},
            new[]{new Vector2(480,480),new Vector2(315,480),new Vector2(210,610),new Vector2(245,780),new Vector2(300,890),new Vector2(260,1030),new Vector2(320,1190),new Vector2(480,1300)},
            new[]{new Vector2(500,620),new Vector2(700,570),new Vector2(875,610),new Vector2(1040,625)},
            new[]{new Vector2(245,780),new Vector2(390,745),new Vector2(560,750),new Vector2(735,795),new Vector2(930,740),new Vector2(1040,625)},
            new[]{new Vector2(300,890),new Vector2(420,975),new Vector2(530,900),new Vector2(715,990),new Vector2(890,960),new Vector2(960,795)},
            new[]{new Vector2(260,1030),new Vector2(350,1120),new Vector2(475,1060),new Vector2(670,1190),new Vector2(885,1130),new Vector2(890,960)},
            new[]{new Vector2(700,570),new Vector2(760,455),new Vector2(960,415),new Vector2(990,565)}
        };

        // Precomputed once. Roads are static, so per-sample grid lookups replace a scan of every road segment.
        static readonly Dictionary<Vector2Int, List<Edge>> roadGrid = IndexRoads();
        /// <summary>
        /// Filled on the first CityBuildings read. It is never rebuilt afterwards.
        /// </summary>
        static List<Building> capitalBuildings;
        /// <summary>
        /// Built on the first NearbyBuildings call from the CityBuildings list as it stands then.
        /// </summary>
        static Dictionary<Vector2Int, List<Building>> buildingGrid;
        public static List<Building> CityBuildings => capitalBuildings ?? (capitalBuildings = MakeBuildings());

        /// <summary>
        /// Passed by ref so every helper draws from one Random stream and appends to one list. The
        /// layout then depends only on the seed and on the order of the draws.
        /// </summary>
        struct BuildState { public Random rng; public List<Building> list; }

        static List<Building> MakeBuildings()
        {
            // The fixed seed gives the same town every run. Candidates rejected at the bounds or
            // overlap test skip the height draw, so changing any filter shifts every later
            // position.
            var state = new BuildState { list = new List<Building>(), rng = new Random(66104) };
            // Capital-specific landmarks and civic buildings.
            AddBuilding("Royal antler great hall", 185, 1085, 52, 88, 38, 110, 3, ref state);
            AddBuilding("Salt exchange and counting house", 660, 735, 38, 60, 26, 270, 2, ref state);
            AddBuilding("Shipwright guild hall", 890, 525, 35, 62, 25, 335, 2, ref state);
            AddBuilding("Stone hearth craft hall", 310, 665, 32, 52, 23, 215, 2, ref state);
            AddBuilding("Temple of the seaward oath", 340, 1230, 38, 60, 31, 180, 3, ref state);
            AddBuilding("Harbor customs hall", 1115, 655, 28, 46, 23, 270, 2, ref state);
            AddBuilding("Harbor north salt warehouse", 1180, 763, 32, 63, 23, 90, 4, ref state);
            AddBuilding("Harbor south salt warehouse", 1170, 458, 32, 67, 23, 90, 4, ref state);
            AddBuilding("Great market covered hall", 570, 830, 26, 49, 18, 10, 1, ref state);

            // Frontage layout. Footprints are placed along both sides of each street and
            // skipped when they come too close to a road or an existing building.
            for (int si = 0; si < CityStreets.Length; si++)
            {
                var s = CityStreets[si];
                for (int i = 1; i < s.Length; i++)
                {
                    // outward is the segment direction turned a quarter turn clockwise. For
                    // example, an axis of (1,0) gives (0,-1). Multiplying by side -1 or 1 puts
                    // houses on both sides.
                    Vector2 s0 = s[i-1], s1 = s[i], axis = (s1-s0).normalized, outward = new Vector2(axis.y, -axis.x);
                    float len = Vector2.Distance(s0,s1);
                    // Slots start 29 in and stop 18 short of the segment end, spaced 37 to 51
                    // apart. A 100-long segment gets d=29 and about 73, so two slots per side. A
                    // segment of 47 or less gets none.
                    for (float d = 29f; d < len-18f; d += RandomRange(37,51,ref state))
                        foreach (float side in new[]{-1f,1f})
                        {
                            // The centre sits 30 to 37 off the street centreline.
                            Vector2 p = Vector2.Lerp(s0,s1,d/len) + outward*side*RandomRange(30,37,ref state);
                            float w = RandomRange(17,23,ref state), l = RandomRange(25,37,ref state);
                            // Keeps houses inside x 100..1000 and z 397..1290 and at least 22 from
                            // every road. Road returns 9999 for cells without indexed segments, so
                            // such points pass the road test.
                            if (p.x < Cell || p.x > 1000 || p.y < 397 || p.y > 1290 || Road(p.x,p.y) < 22) continue;
                            bool overlaps = false;
                            foreach (var old in state.list)
                            {
                                // Treats both footprints as circles of 0.6 times their larger
                                // side. An existing 20x30 house and a new 20x30 one conflict when
                                // their centres are under 36 apart. Every earlier entry is
                                // checked, landmarks included.
                                if (Vector2.Distance(p,old.p) < Mathf.Max(old.width,old.length)*.6f + Mathf.Max(w,l)*.6f)
                                { overlaps = true; break; }
                            }
                            if (overlaps) continue;
                            // Street 6 gives kind 4, street 3 gives kind 1, and every other street
                            // gives kind 0. The name on the next line follows the kind.
                            int k = si == 6 ? 4 : si == 3 ? 1 : 0;
                            Vector2 faceRoad = -outward*side;
                            // faceRoad points back at the street. atan2(x, z-component) in degrees
                            // gives 0 for facing +z and 90 for facing +x. The height is drawn
                            // last, so only accepted houses consume that draw.
                            AddBuilding(k==4?"Salt merchant warehouse":k==1?"Market quarter house":"Terraced timber home",p.x,p.y,w,l,RandomRange(13,19,ref state),Mathf.Atan2(faceRoad.x,faceRoad.y)*Mathf.Rad2Deg,k,ref state);
                        }
                }
            }
            return state.list;
        }

        /// <summary>
        /// Linear in [min, max) from one NextDouble draw.
        /// </summary>
        static float RandomRange(float min, float max, ref BuildState state) => Mathf.Lerp(min, max, (float)state.rng.NextDouble());
        static void AddBuilding(string n,float x,float z,float w,float l,float h,float yaw,int kind,ref BuildState state) => state.list.Add(new Building{name=n,p=new Vector2(x,z),width=w,length=l,height=h,yaw=yaw,kind=kind});

        /// <summary>
        /// Returns the bucket for the cell holding (x,z), or null if no building touches it. The
        /// returned list is shared, so callers must not change it.
        /// </summary>
        static List<Building> NearbyBuildings(float x,float z)
        {
            if (buildingGrid == null)
            {
                buildingGrid = new Dictionary<Vector2Int, List<Building>>();
                foreach (var building in CityBuildings)
                {
                    // Each building is registered in every cell within 0.7 of its larger side plus
                    // 20. For the sizes placed here, that reaches past the footprint corners plus
                    // the 12-unit blend ring in CapitalTerrain. For example, a 26x49 hall at
                    // (570,830) gets range 54.3, which covers cells x 5..6 and z 7..8.
                    var b = building; float range = Mathf.Max(b.width,b.length) * .7f + 20f;
                    for (int cz=Mathf.FloorToInt((b.p.y-range)/Cell); cz<=Mathf.FloorToInt((b.p.y+range)/Cell); cz++)
                    for (int cx=Mathf.FloorToInt((b.p.x-range)/Cell); cx<=Mathf.FloorToInt((b.p.x+range)/Cell); cx++)
                    {
                        var key=new Vector2Int(cx,cz);
                        if (!buildingGrid.TryGetValue(key,out var list)) buildingGrid[key]=list=new List<Building>();
                        list.Add(b);
                    }
                }
            }

            int gx=Mathf.FloorToInt(x/Cell),gz=Mathf.FloorToInt(z/Cell);
            return buildingGrid.TryGetValue(new Vector2Int(gx,gz),out var nearby) ? nearby : null;
        }

        // A compact hilltop capital. The plateau rises to the north.
        public static float CapitalFloor(float x,float z)
        {
            // south falls from 1 at x≤120 to 0 at x≥1020, and rise goes from 0 at z≤430 to 1 at
            // z≥1100. At (120,1100) the result is 25+48+3·sin(4.5), about 70.1. For x≥1020 the
            // floor is a flat 25.
            float south=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(120,1020,x)), rise=Mathf.SmoothStep(0,1,Mathf.InverseLerp(430,1100,z));
            return 25+south*(10+38*rise)+3*Mathf.Sin((z-350)*.006f)*south;
        }
        /// <summary>
        /// Distance to a three-segment ridge line along the capital's western side, running from z
        /// 470 to 1340.
        /// </summary>
        public static float CityRidgeDistance(float x,float z){Vector2 p=new(x,z);return Mathf.Min(Segment(p,new Vector2(-25,470),new Vector2(-75,780)),Mathf.Min(Segment(p,new Vector2(-75,780),new Vector2(-35,1050)),Segment(p,new Vector2(-35,1050),new Vector2(5,1340))));}
        /// <summary>
        /// This segment shares z=-355 with the end of incursionPath.
        /// </summary>
        public static float EntranceDistance(float x,float z)=>Segment(new Vector2(x,z),new Vector2(80,-355),new Vector2(195,-355));

        /// <summary>
        /// Central differences one unit either side, halved, give the height gradient magnitude as
        /// rise per unit. Each call costs four Height evaluations.
        /// </summary>
        public static float Steep(float x,float z)
        {
            float dx=Height(x+1,z)-Height(x-1,z), dz=Height(x,z+1)-Height(x,z-1);
            return new Vector2(dx,dz).magnitude*.5f;
        }

        /// <summary>
        /// The steps run in order and each one lerps over the result of the last: first the ridge,
        /// then the plateau blend, then the building pads, then the gate road. A later step
        /// therefore wins where they overlap.
        /// </summary>
        static float CapitalTerrain(float x,float z,float h)
        {
            // Raise a ridge along the western edge of the capital, then blend the capital
            // interior towards its plateau floor.
            float edge = CityRidgeDistance(x,z);
            if (edge < 145f)
            {
                const float Border = 95f, EscarpRise = 72f;
                float wobble=(Noise(x,z,.019f,163)-.5f)*12f;
                // inset is the noisy distance from the ridge line. At inset 0 the wall and body
                // are full, which adds 13+72 plus 25 to 57 of detail. The wall drops between 68
                // and 99, the body ends at 95, and the 13-unit term ends at 145.
                float inset=Mathf.Max(0,edge+wobble);
                float body=Mathf.Clamp01(1-inset/Border);
                float detail=25f+32f*Mathf.Pow(Noise(x,z,.006f,813),2f);
                float wall=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(68,99,inset));
                h=h+13f*Mathf.Clamp01(1-inset/145f)+EscarpRise*wall+detail*Mathf.Pow(body,1.1f);
            }
            if (x>55&&x<1110&&z>320&&z<1450)
            {
                // The blend weight rises from 0 at the rectangle edge to 1 after 65 (west), 80
                // (east), 60 (south) or 110 (north) units inward. For example, x=87.5 far from the
                // other edges gives 0.5, which smoothstep keeps at 0.5.
                float city=Mathf.Clamp01(Mathf.Min(Mathf.Min((x-55)/65,(1110-x)/80),Mathf.Min((z-320)/60,(1450-z)/110)));
                h=Mathf.Lerp(h,CapitalFloor(x,z),Mathf.SmoothStep(0,1,city));
                var nearby=NearbyBuildings(x,z);
                if (nearby != null) foreach (var building in nearby)
                {
                    var b=building;
                    // Frontage houses stop at x 1000, so this skips only the three harbour
                    // landmarks east of 1050.
                    if (b.p.x>1050) continue;
                    // Rotating by -yaw puts the sample in the building's frame. dist is the
                    // distance outside the footprint grown by 2%. The pad takes the plateau height
                    // at the building centre, fully at the edge and fading out by 12.
                    Vector3 local=Quaternion.Euler(0,-b.yaw,0)*new Vector3(x-b.p.x,0,z-b.p.y);
                    float dist=new Vector2(Mathf.Max(0,Mathf.Abs(local.x)-b.width*.51f),Mathf.Max(0,Mathf.Abs(local.z)-b.length*.51f)).magnitude;
                    if (dist<12) h=Mathf.Lerp(h,CapitalFloor(b.p.x,b.p.y),1-Mathf.SmoothStep(0,1,dist/12));
                }
            }
            // Grade the terrain along the road from the south gate down to the pits entrance.
            if (x>60&&x<555&&z>-405&&z<305)
            {
                // Near each segment the ground is pulled to the path height interpolated along it.
                // The pull is full within 9 and gone at 25. The first segment fades in over its
                // first 40 units, so the grade meets the plateau at the gate. A point 20 in gets
                // weight 0.5.
                for (int i=1;i<incursionPath.Length;i++)
                {
                    var A=incursionPath[i-1];var B=incursionPath[i];var ab=new Vector2(B.x-A.x,B.z-A.z);
                    float t=Mathf.Clamp01(Vector2.Dot(new Vector2(x-A.x,z-A.z),ab)/ab.sqrMagnitude);
                    float d=Vector2.Distance(new Vector2(x,z),new Vector2(A.x,A.z)+ab*t);
                    if(d<25f){float end=i==1?Mathf.SmoothStep(0,1,Mathf.Clamp01(t*ab.magnitude/40f)):1;h=Mathf.Lerp(h,Mathf.Lerp(A.y,B.y,t),end*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(9f,25f,d))));}
                }
            }
            return h;
        }

        /// <summary>
        /// Places the point 0.25 above the terrain. An index outside Places throws.
        /// </summary>
        public static Vector3 Spot(int i) { var p = Places[i]; return new Vector3(p.x, Height(p.x,p.y) + .25f, p.y); }

        static Vector2[][] AllRoads()
        {
            var roads=new List<Vector2[]>(Curves());
            roads.AddRange(CityStreets);
            return roads.ToArray();
        }

        /// <summary>
        /// Samples each Anchors road as a cubic Hermite spline, with tangents taken from the
        /// neighbouring controls at 0.42 scale. At the ends the missing neighbour is replaced by
        /// the end point itself. Segments are cut into ceil(length/12) steps, at least 2, so a
        /// 100-long span gives 9 points. The start of the next span closes each span, and the final
        /// control is appended after the loop.
        /// </summary>
        static Vector2[][] Curves()
        {
            var result = new List<Vector2[]>();
            foreach (var controls in Anchors) {
                var points = new List<Vector2>();
                for (int i = 0; i < controls.Length - 1; i++) {
                    Vector2 p0=controls[i], p1=controls[i+1], p2=controls[Mathf.Max(0,i-1)], p3=controls[Mathf.Min(controls.Length-1,i+2)];
                    float length = Vector2.Distance(p0,p1);
                    int steps = Mathf.Max(2, Mathf.CeilToInt(length / 12f));
                    // Spans lying on the z=625 line or on the x=480 line north of z 250, or spans
                    // with both ends inside City, are sampled as straight lines instead of curves.
                    bool cityStreet = (Mathf.Abs(p0.y-625)<1 && Mathf.Abs(p1.y-625)<1)||(p0.x==480&&p1.x==480&&p0.y>250&&p1.y>250);
                    bool straight = City(p0.x,p0.y) && City(p1.x,p1.y) || cityStreet;
                    for (int j = 0; j < steps; j++) {
                        float t = j / (float)steps;
                        Vector2 m0 = (p1-p2) * .42f;
                        Vector2 m1 = (p3-p0) * .42f;
                        // Clamp tangents so a tight input loop cannot create a tiny control
                        // triangle with unrepresentative segment distances.
                        m0 = Vector2.ClampMagnitude(m0, length * .72f);
                        m1 = Vector2.ClampMagnitude(m1, length * .72f);
                        // The four factors are the standard Hermite basis h00, h10, h01 and h11.
                        Vector2 p = straight ? Vector2.Lerp(p0,p1,t) : (2*t*t*t-3*t*t+1)*p0 + (t*t*t-2*t*t+t)*m0 + (-2*t*t*t+3*t*t)*p1 + (t*t*t-t*t)*m1;
                        points.Add(p);
                    }
                }
                points.Add(controls[controls.Length-1]);
                result.Add(points.ToArray());
            }
            return result.ToArray();
        }

        /// <summary>
        /// Each segment is added to every cell its bounding box touches once grown by 180. Any
        /// point within 180 of a segment therefore finds that segment in its own cell, so Road is
        /// exact up to that distance. For example, a 12-long segment from (0,0) lands in 16 cells.
        /// </summary>
        static Dictionary<Vector2Int, List<Edge>> IndexRoads()
        {
            var grid=new Dictionary<Vector2Int,List<Edge>>();
            foreach (var road in Roads)
            {
                for (int i=1;i<road.Length;i++)
                {
                    var a=road[i-1]; var b=road[i];
                    for (int gz=Mathf.FloorToInt((Mathf.Min(a.y,b.y)-180)/Cell);gz<=Mathf.FloorToInt((Mathf.Max(a.y,b.y)+180)/Cell);gz++)
                    for (int gx=Mathf.FloorToInt((Mathf.Min(a.x,b.x)-180)/Cell);gx<=Mathf.FloorToInt((Mathf.Max(a.x,b.x)+180)/Cell);gx++)
                    {
                        var key=new Vector2Int(gx,gz);
                        if(!grid.TryGetValue(key,out var list)) grid[key]=list=new List<Edge>();
                        list.Add(new Edge{a=a,b=b});
                    }
                }
            }
            return grid;
        }

        public static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // The 0.01 floor stops a zero-length segment from dividing by zero. The result is then
            // the distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(.01f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }

        // Nearby road segments only.
        public static float Road(float x, float z)
        {
            float nearest = 9999f; Vector2 p=new(x,z);
            // 9999 means no indexed segment is near this cell, which implies no road within 180.
            if (!roadGrid.TryGetValue(new Vector2Int(Mathf.FloorToInt(x/Cell),Mathf.FloorToInt(z/Cell)),out var edges)) return nearest;
            foreach (var e in edges) nearest = Mathf.Min(nearest,Segment(p,e.a,e.b));
            return nearest;
        }

        /// <summary>
        /// Even-odd ray casting decides whether p is inside the polygon, while the same loop tracks
        /// the nearest edge. The result is that distance, positive inside and negative outside.
        /// </summary>
        public static float CoastDistance(Vector2 p)
        {
            bool inside = false; float least = 9999;
            for (int i = 0, j = Coast.Length-1; i < Coast.Length; j=i++)
            {
                var a=Coast[i]; var b=Coast[j];
                // The division only runs when the edge straddles p.y, so b.y-a.y is never zero
                // there.
                if (((a.y>p.y)!=(b.y>p.y)) && p.x < (b.x-a.x)*(p.y-a.y)/(b.y-a.y)+a.x) inside=!inside;
                least=Mathf.Min(least,Segment(p,a,b));
            }
            return inside ? least : -least;
        }

        public static bool City(float x, float z) { return x>0&&x<1050&&z>350&&z<1300; }

        /// <summary>
        /// Perlin noise of about 0 to 1, with the seed shifting x and z by different amounts so
        /// that each seed reads a different patch.
        /// </summary>
        static float Noise(float x, float z, float scale, float seed) => Mathf.PerlinNoise(x*scale+seed, z*scale+seed*.67f);
        // Positive inland, matching CoastDistance. Noise adds headlands and inlets away
        // from the harbor and fades out far from the coastline.
        public static float ShoreDistance(float x,float z)
        {
            float broad=CoastDistance(new Vector2(x,z));
            float detail=(Noise(x,z,.007f,211)-.5f)*30+(Noise(x,z,.023f,87)-.5f)*7;
            // far is 1 within 300 of the harbour and 0 beyond 430, which suppresses the noise near
            // the harbour. Farther from the coast the noise also fades, reaching zero at |broad|
            // 240. For example, broad 120 keeps half.
            float far=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(300,430,Vector2.Distance(new Vector2(x,z),Places[7])));
            return broad+detail*(1-far)*Mathf.Clamp01(1-Mathf.Abs(broad)/240);
        }

        /// <summary>
        /// An elliptical falloff with radii rx and rz: 1 at the centre, 0 at a normalised radius of
        /// 1 or more.
        /// </summary>
        static float Dome(float x, float z, float cx, float cz, float rx, float rz)
        {
            float q = new Vector2((x-cx)/rx,(z-cz)/rz).magnitude;
            return 1-Mathf.SmoothStep(0,1,q);
        }

        public static readonly Vector2[] Ridge = {new Vector2(-25,-475),new Vector2(-35,-280),new Vector2(-155,-90),new Vector2(-325,35)};
        static readonly Vector4[] lakes = {new Vector4(-640,-440,400,260),new Vector4(560,-720,245,175),new Vector4(-450,-1060,180,105),new Vector4(170,-1130,100,75),new Vector4(-1040,160,105,65)};
        /// <summary>
        /// Per Height's use, x and z are the centre, the z component is the radius and w is the
        /// peak height of a linear cone.
        /// </summary>
        static readonly Vector4[] Peaks = {new Vector4(-25,-450,125,35),new Vector4(-45,-265,130,53),new Vector4(-155,-90,135,46),new Vector4(-325,35,130,44),new Vector4(65,-90,120,38),new Vector4(285,-115,125,43)};
        /// <summary>
        /// Pan centres on a 42-unit grid. Height flattens each one and raises rims on its west and
        /// north edges, and WorkArea tests against them.
        /// </summary>
        public static readonly Vector2[] NewPans = {
            new Vector2(355,-665),new Vector2(397,-665),new Vector2(439,-665),new Vector2(355,-707),new Vector2(397,-707),new Vector2(439,-707),new Vector2(355,-749),new Vector2(397,-749),new Vector2(439,-749),
            new Vector2(340,-840),new Vector2(382,-840),new Vector2(340,-882),new Vector2(382,-882),new Vector2(340,-924),new Vector2(382,-924),new Vector2(545,-895),new Vector2(587,-895),new Vector2(629,-895),
            new Vector2(545,-937),new Vector2(587,-937),new Vector2(629,-937),new Vector2(120,-1225),new Vector2(165,-1225),new Vector2(210,-1225)
        };
        // Four logistics ramps lead down from the mine and warehouse areas.
        public static readonly (Vector3 high,Vector3 bridge)[] LoadingRamps = {
            (new Vector3(292,7.65f,-660),new Vector3(334,2.1f,-644)),(new Vector3(278,7.95f,-841),new Vector3(319,2.1f,-819)),
            (new Vector3(670,RegionV4.RegionLayout.Height(670,-958)+.2f,-958),new Vector3(650,2.1f,-916)),(new Vector3(306,7.65f,-1171),new Vector3(231,2.1f,-1204))
        };

        /// <summary>
        /// Also includes a spur from (-155,-90) east to (305,-115) that is not in Ridge.
        /// </summary>
        public static float RidgeDistance(float x, float z)
        {
            float best = 9999;
            for(int i=1;i<Ridge.Length;i++)best=Mathf.Min(best,Segment(new Vector2(x,z),Ridge[i-1],Ridge[i]));
            best=Mathf.Min(best,Segment(new Vector2(x,z),new Vector2(-155,-90),new Vector2(305,-115)));
            return best;
        }

        public static float BarrierInfluence(float x, float z)
        {
            float ridge=RidgeDistance(x,z);

            // 1 within 65 of the ridge, easing to 0 at 150.
            return 1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(65,150,ridge));
        }

        /// <summary>
        /// Zero inside the axis-aligned rectangle with half extents rx and rz.
        /// </summary>
        static float RectDistance(float x, float z, float cx, float cz, float rx, float rz)
            => new Vector2(Mathf.Max(0,Mathf.Abs(x-cx)-rx),Mathf.Max(0,Mathf.Abs(z-cz)-rz)).magnitude;

        public static bool WorkArea(float x,float z)
        {
            // The two pad centres match Height's platforms, but with their own rectangle sizes and
            // margins. Pans count only within 6 of a 22 half-size square.
            return RectDistance(x,z,260,-650,65,50) < 30 || RectDistance(x,z,330,-1150,65,45) < 25 || Array.Exists(NewPans,p=>RectDistance(x,z,p.x,p.y,22,22)<6);
        }

        /// <summary>
        /// After the barrier and capital, the salt-works steps run in order and each later one
        /// overrides the earlier: pan floors, pads, mine road, pan rims, then ramps.
        /// </summary>
        public static float Height(float x, float z)
        {
            // The base map comes from the previous region, with a mountain barrier,
            // the capital plateau and the salt works shaped on top of it.
            float h = RegionV4.RegionLayout.Height(x,z), ridge=RidgeDistance(x,z);
            if(BarrierInfluence(x,z)>0)
            {
                float wobble=(Noise(x,z,.013f,315)-.5f)*15+(Noise(x,z,.041f,94)-.5f)*5;
                float i=Mathf.Max(0,ridge+wobble);
                float posted=0;foreach(var p in Peaks)posted=Mathf.Max(posted,p.w*Mathf.Clamp01(1-Vector2.Distance(new Vector2(x,z),new Vector2(p.x,p.y))/p.z));
                // On the ridge line, with i at 0, the barrier adds 16+56+22 plus the tallest peak
                // cone. At the (-45,-265) peak centre that is 147 over the base.
                float wall=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(58,88,i)),body=Mathf.Clamp01(1-i/90);
                // Keep the computed coast/entrance floor visible near the edge; the higher
                // multi-peak body only takes over in the interior barrier.
                h += 16*Mathf.Clamp01(1-i/150) + 56*wall + (22+posted)*Mathf.Pow(body,1.1f);
            }
            h = CapitalTerrain(x,z,h);
            // Skips all salt-works shaping outside the box holding those features.
            if (x<70||x>705||z<-1330||z>-575) return h;
            foreach(var p in NewPans)
            {
                if(Mathf.Abs(x-p.x)>50||Mathf.Abs(z-p.y)>50)continue;
                float r=RectDistance(x,z,p.x,p.y,19,19);
                // The pan floor sits at 1.15 inside a 19 half-size square and blends back to the
                // terrain over 30.
                if(r<30) h=Mathf.Lerp(1.15f,h,Mathf.SmoothStep(0,1,r/30));
            }
            // Warehouse and mine platforms still eliminate slope at their computed pad height.
            foreach(var p in new[]{new Vector2(260,-650),new Vector2(330,-1150)})
            {
                float r=RectDistance(x,z,p.x,p.y,48,30);
                // Both pads level to 7.5 within a 48x30 half-size rectangle and blend back over
                // 45.
                if(r<45) h=Mathf.Lerp(7.5f,h,Mathf.SmoothStep(0,1,r/45));
            }
            // In plan this matches Anchors road 6 up to Places[12]. It starts at base height and
            // runs at 8, then 7.5 at the warehouse.
            var pts=new[]{new Vector3(360,RegionV4.RegionLayout.Height(360,-1280),-1280),new Vector3(300,8,-1220),new Vector3(285,8,-1000),new Vector3(260,8,-850),new Vector3(260,7.5f,-635)};
            for(int i=1;i<pts.Length;i++)
            {
                var A=pts[i-1];var B=pts[i];var ab=new Vector2(B.x-A.x,B.z-A.z);
                float t=Mathf.Clamp01(Vector2.Dot(new Vector2(x-A.x,z-A.z),ab)/ab.sqrMagnitude);
                float d=Vector2.Distance(new Vector2(x,z),new Vector2(A.x,A.z)+ab*t);
                if(d<26)h=Mathf.Lerp(h,Mathf.Lerp(A.y,B.y,t),1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(7,26,d)));
            }
            foreach(var p in NewPans)
            {
                if(Mathf.Abs(x-p.x)>30||Mathf.Abs(z-p.y)>30)continue;
                // Only the west and north edges get a rim. At 42 spacing, a pan's west edge lies
                // on its east neighbour's... rather, its west neighbour's east edge, so adjacent
                // pans share a divider.
                float s=Mathf.Min(Segment(new Vector2(x,z),new Vector2(p.x-21,p.y-21),new Vector2(p.x-21,p.y+21)),Segment(new Vector2(x,z),new Vector2(p.x-21,p.y+21),new Vector2(p.x+21,p.y+21)));
                // The rim is raised to 1.65, fully within 2.5 and fading out by 5.
                if(s<5)h=Mathf.Lerp(h,1.65f,1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(2.5f,5,s)));
            }
            foreach(var ramp in LoadingRamps)
            {
                Vector3 A=ramp.high,B=ramp.bridge;Vector2 ab=new Vector2(B.x-A.x,B.z-A.z);
                float t=Mathf.Clamp01(Vector2.Dot(new Vector2(x-A.x,z-A.z),ab)/ab.sqrMagnitude),d=Vector2.Distance(new Vector2(x,z),new Vector2(A.x,A.z)+ab*t);
                // The ramp is graded 0.05 under the line between its two heights, fully within 3.5
                // and fading out by 12.
                if(d<12)h=Mathf.Lerp(h,Mathf.Lerp(A.y,B.y,t)-.05f,1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(3.5f,12,d)));
            }
            return h;
        }

        public static bool TerrainCellChanged(float x,float z)
        {
            // (x,z) is the cell's minimum corner. Box reports whether the cell
            // [x,x+Cell]×[z,z+Cell] overlaps the rectangle given as left, bottom, right, top.
            bool Box(float l,float b,float r,float t)=>x+Cell>=l&&x<=r&&z+Cell>=b&&z<=t;
            return Box(-540,-670,530,215)||Box(-240,285,1130,1520)||Box(110,-425,555,300);
        }

        /// <summary>
        /// Returns unnormalised splat weights: r is sand, g is cliff, b is road and a is grass.
        /// </summary>
        public static Color Weights(float x, float z, float height)
        {
            float rock = Noise(x,z,.052f,711)*1.6f + Noise(x,z,.009f,144)*2;
            // Roads are 7 wide inside City and 3.8 to 5.4 elsewhere. The noise is added only
            // outside the city, because + binds tighter than ?:. The rock noise adds 0 to 3.6 to
            // the road distance, which roughens the edges.
            float trail = City(x,z) ? 7 : 3.8f + Noise(x,z,.004f,191)*1.6f;
            float road = 1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(trail,trail+2.5f,Road(x,z)+rock));
            float sand = 1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,9,height));
            float stone=Mathf.SmoothStep(0,1,Mathf.InverseLerp(170,260,height));
            // Cliff ramps from height 55 over 100 units up to 0.7, then is cut by up to 92% as
            // stone rises.
            float cliff=Mathf.Clamp01((height-55)/Cell)*.7f*(1-stone*.92f);
            float grass = Mathf.Lerp(.22f,.88f,Mathf.SmoothStep(0,1,Noise(x,z,.012f,23))) * (1-sand) * (1-road);
            // Above 170 the stone blend pushes the grass channel towards 1.
            grass=Mathf.Lerp(grass,1,stone);
            return new Color(sand,cliff,road,grass);
        }

        /// <summary>
        /// The first matching rule wins, so the order sets priority. For example, a point inside
        /// City with z over 1100 is named Valorakk. The last fallback calls Height, which is the
        /// costly path.
        /// </summary>
        public static string Area(float x, float z)
        {
            if(Vector2.Distance(new Vector2(x,z),new Vector2(110,-355))<60) return "Brine Pits Entrance";
            if(BarrierInfluence(x,z)>.1f) return "Saltwind Mountains";
            if(Vector2.Distance(new Vector2(x,z),Places[13])<170) return "Rose Salt Mine";
            if(Vector2.Distance(new Vector2(x,z),new Vector2(-450,-1060))<190) return "Giantfall Pool";
            if (City(x,z)) return "Valorakk";
            if (x > 1080 && z>350 && z<940) return"Valorakk Harbor";
            if (x < 0 && z > 850) return"Titan Valley Forest";
            if (z>-180 && z<250 && x>-360 && x<1050) return "Southern Highlands";
            if (z > 1100) return x > 800 ? "Brine Pits" : "Titan Valley Pass";
            if (z < -1130) return x < -250 ? "Whalebone Shore" : "Salt-Beard's Coast";
            if (x < -350 && z>70 && z<900) return "Crystal Spires";
            if (x < -300 && z<70) return "The Great Brine";
            if (x > 750 && z>-550 && z<300) return "Saltcutter Camp";
            if (x > 200 && z < -500) return "Brine Queen's Pool";
            return Height(x,z) < 0 ? "Saltrock Coastal Waters" : "Saltrock Flats";
        }
    }
}
