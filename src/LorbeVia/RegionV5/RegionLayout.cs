/*
 * Builds the region's fixed layout and answers point queries about it: terrain height, road and
 * coast distances, splat weights and area names. Road curves are sampled once from Anchors when
 * the class loads and bucketed into a grid of Cell-sized squares, so Road only checks nearby
 * edges. Height starts from the RegionV4 height and adds the ridge mountains. It then blends in
 * pans, flats, a settlement path and loading ramps in that order, and each pass overrides the one
 * before. Weights, Area and Spot read back through these queries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV5
{
    public static class RegionLayout
    {
        /// <summary>
        /// Cell is the side length of both the road grid buckets and the terrain cells that
        /// TerrainCellChanged tests.
        /// </summary>
        public const float Size = 4000f, Cell=100f;
        /// <summary>
        /// Uses the place's y component as world z and lifts the point a quarter unit above the
        /// surface given by Height.
        /// </summary>
        public static Vector3 Spot(int i) { Vector2 a = Places[i]; return new Vector3(a.x, Height(a.x,a.y)+0.25f, a.y); }
        /// <summary>
        /// Turns each anchor polyline into a dense point list. Each span from k0 to k1 gets max(2,
        /// ceil(span/12)) samples at t in [0,1), so a 100-unit span gives 9. The last anchor is
        /// appended once at the end, so joints between spans are not duplicated.
        /// </summary>
        static Vector2[][] Curves()
        {
            List<Vector2[]> roads=new List<Vector2[]>();
            foreach(Vector2[] a in Anchors)
            {
                List<Vector2> p=new List<Vector2>();
                for(int i=0;i<a.Length-1;i++)
                {
                    // P0 and P1 are the neighbouring anchors, clamped to the span's own ends on
                    // the first and last span.
                    Vector2 k0=a[i],k1=a[i+1],P0=a[Mathf.Max(0,i-1)],P1=a[Mathf.Min(a.Length-1,i+2)];
                    float span=Vector2.Distance(k0,k1);
                    int steps=Mathf.Max(2,Mathf.CeilToInt(span/12));
                    // Spans with both ends in City, both ends on the z=625 line, or both ends on
                    // x=480 north of z=250 are interpolated linearly instead of curved.
                    bool straight=(City(k0.x,k0.y)&&City(k1.x,k1.y))||(Mathf.Abs(k0.y-625)<1&&Mathf.Abs(k1.y-625)<1)||(k0.x==480&&k1.x==480&&k0.y>250&&k1.y>250);
                    for(int s=0;s<steps;s++)
                    {
                        float t=s/(float)steps;
                        // Each tangent is 0.42 of the chord across the neighbouring anchors,
                        // capped at 0.72 of the span, so a short span next to a long one does not
                        // overshoot.
                        Vector2 tan0=Vector2.ClampMagnitude((k1-P0)*.42f,span*.72f), tan1=Vector2.ClampMagnitude((P1-k0)*.42f,span*.72f);
                        // Cubic Hermite basis: at t=0 this gives exactly k0, and it heads toward
                        // k1 as t nears 1.
                        Vector2 pos=straight?Vector2.Lerp(k0,k1,t):(2*t*t*t-3*t*t+1)*k0+(t*t*t-2*t*t+t)*tan0+(-2*t*t*t+3*t*t)*k1+(t*t*t-t*t)*tan1;
                        p.Add(pos);
                    }
                }
                p.Add(a[a.Length-1]); roads.Add(p.ToArray());
            }
            return roads.ToArray();
        }
        /// <summary>
        /// Adds each road edge to every grid cell its bounding box touches after the box is grown
        /// by 180 on all sides. Any point within 180 of an edge therefore finds that edge in its
        /// own cell.
        /// </summary>
        static Dictionary<Vector2Int,List<Edge>> IndexRoads()
        {
            Dictionary<Vector2Int,List<Edge>> map=new Dictionary<Vector2Int,List<Edge>>();
            foreach(Vector2[] r in Roads)for(int i=1;i<r.Length;i++)
            {
                Vector2 a=r[i-1],b=r[i];
                for(int z=Mathf.FloorToInt((Mathf.Min(a.y,b.y)-180)/Cell);z<=Mathf.FloorToInt((Mathf.Max(a.y,b.y)+180)/Cell);z++)
                for(int x=Mathf.FloorToInt((Mathf.Min(a.x,b.x)-180)/Cell);x<=Mathf.FloorToInt((Mathf.Max(a.x,b.x)+180)/Cell);x++)
                {
                    Vector2Int k=new Vector2Int(x,z); if(!map.TryGetValue(k,out List<Edge> edges))map[k]=edges=new List<Edge>(); edges.Add(new Edge{a=a,b=b});
                }
            }
            return map;
        }
        /// <summary>
        /// Projects p onto ab with t clamped to [0,1]. The 0.01 floor on the squared length stops a
        /// zero-length segment from dividing by zero; such a segment yields the distance to a.
        /// </summary>
        public static float Segment(Vector2 p,Vector2 a,Vector2 b){Vector2 d=b-a;return Vector2.Distance(p,a+d*Mathf.Clamp01(Vector2.Dot(p-a,d)/Mathf.Max(.01f,d.sqrMagnitude)));}
        /// <summary>
        /// Searches only the point's own cell. The result is exact when the nearest road is within
        /// 180; farther away it can be too large, and it is 9999 where no edge is indexed.
        /// </summary>
        public static float Road(float x,float z)
        {
            float best=9999;Vector2 p=new Vector2(x,z);
            if(roadGrid.TryGetValue(new Vector2Int(Mathf.FloorToInt(x/Cell),Mathf.FloorToInt(z/Cell)),out List<Edge> edges))foreach(Edge e in edges)best=Mathf.Min(best,Segment(p,e.a,e.b));
            return best;
        }
        /// <summary>
        /// Even-odd ray test against the closed Coast polygon, combined with the nearest edge
        /// distance. j starts at the last vertex to close the ring. The result is positive inside
        /// the polygon and negative outside.
        /// </summary>
        public static float CoastDistance(Vector2 p)
        {
            bool inside=false;float best=9999;
            for(int i=0,j=Coast.Length-1;i<Coast.Length;j=i++)
            {
                Vector2 pi=Coast[i],pj=Coast[j];
                if(pi.y>p.y!=pj.y>p.y&&p.x<(pj.x-pi.x)*(p.y-pi.y)/(pj.y-pi.y)+pi.x)inside=!inside;
                best=Mathf.Min(best,Segment(p,pi,pj));
            }
            return inside?best:-best;
        }
        public static bool City(float x,float z){return x>0&&x<1050&&z>350&&z<1300;}
        static float Noise(float x,float z,float scale,float seed)=>Mathf.PerlinNoise(x*scale+seed,z*scale+seed*.67f);
        /// <summary>
        /// Adds Perlin wobble of about ±15 plus ±3.5 to the coast distance. The wobble is absent
        /// within 300 of Places[7] and fully present from 430. It also shrinks linearly to zero 240
        /// from the coast line, so it is at half strength at 120.
        /// </summary>
        public static float ShoreDistance(float x,float z)
        {
            float baseCoast=CoastDistance(new Vector2(x,z));
            float organic=(Noise(x,z,.007f,211)-.5f)*30+(Noise(x,z,.023f,87)-.5f)*7;
            float city=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(300,430,Vector2.Distance(new Vector2(x,z),Places[7])));
            return baseCoast+organic*(1-city)*Mathf.Clamp01(1-Mathf.Abs(baseCoast)/240);
        }
        static float Dome(float x,float z,float cx,float cz,float rx,float rz)
        {
            float d=new Vector2((x-cx)/rx,(z-cz)/rz).magnitude;
            return 1-Mathf.SmoothStep(0,1,(d));
        }
        public static float RidgeDistance(float x,float z)
        {
            float best=9999; for(int i=1;i<Ridge.Length;i++)best=Mathf.Min(best,Segment(new Vector2(x,z),Ridge[i-1],Ridge[i])); return best;
        }
        /// <summary>
        /// Gives 1 within 70 of the ridge polyline and 0 beyond 205, with a smoothstep between.
        /// </summary>
        public static float BarrierInfluence(float x,float z)
        {
            float d=RidgeDistance(x,z);
            return 1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(70,205,d));
        }
        /// <summary>
        /// Distance from a point to an axis-aligned rectangle given by its centre and half-extents;
        /// it is zero inside.
        /// </summary>
        static float RectDistance(float x,float z,float cx,float cz,float rx,float rz)
        {
            return new Vector2(Mathf.Max(0,Mathf.Abs(x-cx)-rx),Mathf.Max(0,Mathf.Abs(z-cz)-rz)).magnitude;
        }
        /// <summary>
        /// True near either of the two flats, or within 6 of the 22-half-size square around any
        /// pan.
        /// </summary>
        public static bool WorkArea(float x,float z)
        {
            return RectDistance(x,z,260,-650,65,50)<30||RectDistance(x,z,330,-1150,65,45)<25||Array.Exists(NewPans,p=>RectDistance(x,z,p.x,p.y,22,22)<6);
        }
        public static float Height(float x,float z)
        {
            float h=RegionV4.RegionLayout.Height(x,z);
            float dr=RidgeDistance(x,z);
            // The gate uses the un-noised ridge distance, so the mountain term is exactly zero
            // beyond 205.
            if(BarrierInfluence(x,z)>0)
            {
                float organic=(Noise(x,z,.011f,315)-.5f)*32+(Noise(x,z,.035f,94)-.5f)*10;
                float nd=Mathf.Max(0,dr+organic);
                // The shore term adds up to 32 and falls to 0 at nd 205. The interior term falls
                // from 1 at nd 0 to 0 at nd 185.
                float shore=32*(1-Mathf.SmoothStep(0,1,nd/205f));
                float interior=Mathf.Pow(Mathf.Clamp01(1-nd/185f),1.05f);
                // Each peak is (x, z, radius, height) with a linear cone falloff, and only the
                // tallest cone at this point counts. At the first peak's centre with nd 0, the
                // ridge adds 32 plus 130, 125 and up to 18 of noise.
                float primary=0;foreach(Vector4 pk in Peaks)primary=Mathf.Max(primary,pk.w*Mathf.Clamp01(1-Vector2.Distance(new Vector2(x,z),new Vector2(pk.x,pk.y))/pk.z));
                float rugged=130+primary+18*Noise(x,z,.022f,333);
                h+=shore+interior*rugged;
            }
            // Every edit below lies inside this box, which matches the second box in
            // TerrainCellChanged.
            if(x<70||x>705||z<-1330||z>-575)return h;
            foreach(Vector2 pan in NewPans)
            {
                // Cheap reject before the exact rectangle distance.
                if(Mathf.Abs(x-pan.x)>50||Mathf.Abs(z-pan.y)>50)continue;
                float pd=RectDistance(x,z,pan.x,pan.y,19,19);
                // Presses pans to 1.15 inside their 19-half square and returns to the current
                // height 30 units outside it.
                if(pd<30)h=Mathf.Lerp(1.15f,h,Mathf.SmoothStep(0,1,pd/30));
            }
            foreach(Vector2 flat in new[]{new Vector2(260,-650),new Vector2(330,-1150)})
            {
                float fd=RectDistance(x,z,flat.x,flat.y,48,30);
                // Two flats at height 7.5, blending back to the surrounding height over 45 units.
                if(fd<45)h=Mathf.Lerp(7.5f,h,Mathf.SmoothStep(0,1,fd/45));
            }
            // Settlement path polyline whose y values are target heights. The first point is read
            // from the RegionV4 surface so the path meets the ground it starts on.
            Vector3[] settle={new Vector3(360,RegionV4.RegionLayout.Height(360,-1280),-1280),new Vector3(300,8,-1220),new Vector3(285,8,-1000),new Vector3(260,8,-850),new Vector3(260,7.5f,-635)};
            for(int i=1;i<settle.Length;i++)
            {
                Vector3 a=settle[i-1],b=settle[i];Vector2 d=new Vector2(b.x-a.x,b.z-a.z);
                float t=Mathf.Clamp01(Vector2.Dot(new Vector2(x-a.x,z-a.z),d)/d.sqrMagnitude);
                float dist=Vector2.Distance(new Vector2(x,z),new Vector2(a.x,a.z)+d*t);
                // Full pull toward the interpolated path height within 7, and none from 26
                // outward.
                if(dist<26)h=Mathf.Lerp(h,Mathf.Lerp(a.y,b.y,t),1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(7,26,dist)));
            }
            foreach(Vector2 pan in NewPans)
            {
                if(Mathf.Abs(x-pan.x)>30||Mathf.Abs(z-pan.y)>30)continue;
                // Distance to the left (x-21) and top (z+21) edges of the pan's 21-half square.
                // These strips are pulled to 1.65, above the 1.15 pan floor: fully within 2.5 and
                // not at all from 5.
                float center=Mathf.Min(Segment(new Vector2(x,z),new Vector2(pan.x-21,pan.y-21),new Vector2(pan.x-21,pan.y+21)),
                    Segment(new Vector2(x,z),new Vector2(pan.x-21,pan.y+21),new Vector2(pan.x+21,pan.y+21)));
                if(center<5)h=Mathf.Lerp(h,1.65f,1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(2.5f,5,center)));
            }
            // Ramps run last, so they override pans, flats and the path. Their target sits 0.05
            // below the line between the two ends, fully within 3.5 and not at all beyond 12.
            foreach((Vector3 bottom,Vector3 top) in LoadingRamps)
            {
                Vector2 d=new Vector2(top.x-bottom.x,top.z-bottom.z);
                float t=Mathf.Clamp01(Vector2.Dot(new Vector2(x-bottom.x,z-bottom.z),d)/d.sqrMagnitude);
                float dist=Vector2.Distance(new Vector2(x,z),new Vector2(bottom.x,bottom.z)+d*t);
                if(dist<12)h=Mathf.Lerp(h,Mathf.Lerp(bottom.y,top.y,t)-.05f,1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(3.5f,12,dist)));
            }
            return h;
        }
        /// <summary>
        /// Treats (x,z) as the minimum corner of a Cell-sized cell and reports whether it touches
        /// an area where Height differs from the RegionV4 height. The ridge extent ±205 fits inside
        /// the first box, and the second box is the edit box.
        /// </summary>
        public static bool TerrainCellChanged(float x,float z)
        {
            bool Box(float l,float b,float r,float t)=>x+Cell>=l&&x<=r&&z+Cell>=b&&z<=t;
            return Box(-390,-700,560,165)||Box(70,-1330,705,-575);
        }
        /// <summary>
        /// Packs four splat weights into a Color: r is 1 at height 3 or lower and 0 at 9 or higher,
        /// g is scree, b is a pooling band along roads and a is snow.
        /// </summary>
        public static Color Weights(float x,float z,float height)
        {
            float fineMoisture=Noise(x,z,.052f,711)*1.6f+Noise(x,z,.009f,144)*2f;
            float flood=City(x,z)?7:3.8f+Noise(x,z,.004f,191)*1.6f;
            // The pool weight is 1 while road distance plus moisture (0 to 3.6) stays under flood.
            // Flood is 7 in City and 3.8 to 5.4 elsewhere, and the weight drops to 0 at flood plus
            // 2.5.
            float pool=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(flood,flood+2.5f,Road(x,z)+fineMoisture));
            float steep=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,9,height));
            float rocky=Mathf.SmoothStep(0,1,Mathf.InverseLerp(170,260,height));
            // Scree rises from 0 at height 55 to 0.7 at 155 and is cut by 92% where rocky is full.
            float scree=Mathf.Clamp01((height-55)/Cell)*.7f*(1-rocky*.92f);
            float snow=Mathf.Lerp(.22f,.88f,Mathf.SmoothStep(0,1,Noise(x,z,.012f,23)))*(1-steep)*(1-pool);
            // From height 260 rocky is 1, so snow becomes 1 whatever the pool or low-height
            // weights are. At height 300, for example, scree is 0.056.
            snow=Mathf.Lerp(snow,1,rocky);
            return new Color(steep,scree,pool,snow);
        }
        /// <summary>
        /// The first matching rule wins, so the order matters. The mountain test comes before every
        /// other name, and Height is only sampled for the final fallback.
        /// </summary>
        public static string Area(float x,float z)
        {
            if(BarrierInfluence(x,z)>.1f)return "Saltwind Mountains";
            if(Vector2.Distance(new Vector2(x,z),Places[13])<170)return "Rose Salt Mine";
            if(Vector2.Distance(new Vector2(x,z),new Vector2(-450,-1060))<190)return "Giantfall Pool";
            if(City(x,z))return "Valorakk";
            if(x>1080&&z>350&&z<940)return "Valorakk Harbor";
            if(x<0&&z>850)return "Titan Valley Forest";
            if(z>-180&&z<250&&x>-360&&x<1050)return "Southern Highlands";
            if(z>1100)return x>800?"Brine Pits":"Titan Valley Pass";
            if(z<-1130)return x<-250?"Whalebone Shore":"Salt-Beard's Coast";
            if(x<-350&&z>70&&z<900)return "Crystal Spires";
            if(x<-300&&z<70)return "The Great Brine";
            if(x>750&&z>-550&&z<300)return "Saltcutter Camp";
            if(x>200&&z<-500)return "Brine Queen's Pool";
            return Height(x,z)<0?"Saltrock Coastal Waters":"Saltrock Flats";
        }
        /// <summary>
        /// Names[i] labels Places[i], so both arrays must keep the same length and order.
        /// RegionTour passes a Names index to world.Warp, and Spot reads Places by index.
        /// </summary>
        public static readonly string[] Names={"Whalebone Shore","Crystal Spires","The Great Brine","Saltcutter Camp","Brine Queen's Pool","Knut Salt-Beard","Valorakk South Gate","Valorakk Harbor","Brine Pits","Titan Valley Pass","Mountain North Approach","Northwest Forest","Northwest Salt Processing","Rose Salt Mine","Giantfall Pool"};
        public static readonly Vector2[] Places={
            new Vector2(-880,-1240),new Vector2(-680,440),new Vector2(-1100,-440),new Vector2(880,-510),
            new Vector2(850,-720),new Vector2(0,-1280),new Vector2(480,280),new Vector2(1240,620),
            new Vector2(1280,1320),new Vector2(-240,1540),
            new Vector2(360,215),new Vector2(-420,1140),new Vector2(260,-635),new Vector2( 330,-1150),
            new Vector2(-450,-930)
        };
        static readonly Vector2[] Coast={
            new Vector2(-960,2100),new Vector2(-800,1350),new Vector2(-940,900),new Vector2(-1190,610),new Vector2(-1310,200),
            new Vector2(-1400,-120),new Vector2(-1620,-500),new Vector2(-1450,-1040),new Vector2(-1150,-1520),
            new Vector2(-480,-1640),new Vector2(80,-1540),new Vector2(640,-1420),new Vector2(1080,-1150),
            new Vector2(1340,-750),new Vector2(1410,-300),new Vector2(1300,100),new Vector2(1430,620),
            new Vector2(1600,1000),new Vector2(2100,1310),new Vector2(2100,2100)
        };
        /// <summary>
        /// Control points for Curves. Several roads start or end on shared points, so their sampled
        /// lines meet.
        /// </summary>
        static readonly Vector2[][] Anchors={
            new[]{Places[0],new Vector2(-840,-1030),new Vector2(-1040,-800),new Vector2(-1180,-420),new Vector2(-930,-30),
                new Vector2(-860,170),Places[1],new Vector2(-280,330),Places[6],new Vector2(480,760),new Vector2(480,1360),Places[9]},
            new[]{Places[0],new Vector2(-400,-1350),Places[5],new Vector2(360,-1280),new Vector2(840,-1010),
                new Vector2(960,-650),new Vector2(1000,-280),new Vector2(1120,170),new Vector2(1140,580),Places[7]},
            new[]{Places[6],new Vector2(480,625),new Vector2(1100,625),new Vector2(1120,1060),Places[8]},
            new[]{Places[1],new Vector2(-960,-150),new Vector2(-1050,-460)},
            new[]{new Vector2(1000,-280),new Vector2(970,-410),Places[3],new Vector2(870,-550)},
            new[]{new Vector2(480,760),new Vector2(480,625),new Vector2(1060,625),Places[7]},
            new[]{new Vector2(360,-1280),new Vector2(300,-1220),new Vector2(285,-1000),new Vector2(260,-850),Places[12]},
            new[]{new Vector2(300,-1220),Places[13]}
        };
        /// <summary>
        /// Static initialisers run in textual order, so Roads must come after Places and Anchors
        /// and roadGrid after Roads, or they would read null.
        /// </summary>
        public static readonly Vector2[][] Roads=Curves();
        static readonly Dictionary<Vector2Int,List<Edge>> roadGrid=IndexRoads();
        static readonly Vector4[] lakes={new Vector4(-640,-440,400,260),new Vector4(560,-720,245,175),new Vector4(-450,-1060,180,105),new Vector4(170,-1130,100,75),new Vector4(-1040,160,105,65)};
        public static readonly Vector2[] Ridge={new Vector2(-25,-475),new Vector2(-35,-280),new Vector2(-155,-90),new Vector2(60,-95),new Vector2(305,-115)};
        static readonly Vector4[] Peaks={new Vector4(-25,-450,165,125),new Vector4(-45,-265,145,155),new Vector4(-155,-90,160,190),new Vector4(65,-90,145,140),new Vector4(285,-115,170,175)};
        /// <summary>
        /// Pan centres, mostly 42 apart, which is twice the 21 half-size used in Height, so
        /// neighbouring squares touch.
        /// </summary>
        public static readonly Vector2[] NewPans={
            new Vector2(355,-665),new Vector2(397,-665),new Vector2(439,-665),
            new Vector2(355,-707),new Vector2(397,-707),new Vector2(439,-707),
            new Vector2(355,-749),new Vector2(397,-749),new Vector2(439,-749),
            new Vector2(340,-840),new Vector2(382,-840),new Vector2(340,-882),new Vector2(382,-882),new Vector2(340,-924),new Vector2(382,-924),
            new Vector2(545,-895),new Vector2(587,-895),new Vector2(629,-895),new Vector2(545,-937),new Vector2(587,-937),new Vector2(629,-937),
            new Vector2(120,-1225),new Vector2(165,-1225),new Vector2(210,-1225)
        };
        /// <summary>
        /// Each pair is a line along which Height blends from the first point's y to the second's.
        /// The third ramp's first height is read from RegionV4 when the class loads.
        /// </summary>
        public static readonly (Vector3 bottom,Vector3 top)[] LoadingRamps={
            (new Vector3(292,7.65f,-660),new Vector3(334,2.1f,-644)),
            (new Vector3(278,7.95f,-841),new Vector3(319,2.1f,-819)),
            (new Vector3(670,RegionV4.RegionLayout.Height(670,-958)+.2f,-958),new Vector3(650,2.1f,-916)),
            (new Vector3(306,7.65f,-1171),new Vector3(231,2.1f,-1204))
        };
        /// <summary>
        /// One road segment as stored in a grid bucket.
        /// </summary>
        struct Edge{public Vector2 a,b;}
    }
}
