/*
 * Static description of the region map. A coastline polygon, named places, road polylines and lake
 * ellipses feed Height, which builds terrain elevation from signed coast distance plus Perlin
 * noise, then flattens it for the city, lakes, roads and harbor. Weights turns road distance and
 * height into four splat channels, and Area names a point by ordered rectangles, falling back to
 * its height.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV2 {
public static class RegionLayout {
    public const float Size = 4000f;
    public const float Cell = 100f;
    public static readonly string[] Names = {"Whalebone Shore","Crystal Spires","The Great Brine","Saltcutter Camp","Brine Queen's Pool","Knut Salt-Beard","Valorakk South Gate","Valorakk Harbor","Brine Pits","Titan Valley Pass"};
    public static readonly Vector2[] Places = {new Vector2(-880,-1240),new Vector2(-680,440),new Vector2(-1100,-440),new Vector2(1000,-280),new Vector2(850,-720),new Vector2(0,-1280),new Vector2(480,280),new Vector2(1240,620),new Vector2(1280,1320),new Vector2(-240,1540)};
    static readonly Vector2[] Coast = {new Vector2(-960,2100),new Vector2(-800,1350),new Vector2(-940,900),new Vector2(-1190,610),new Vector2(-1310,200),new Vector2(-1400,-120),new Vector2(-1620,-500),new Vector2(-1450,-1040),new Vector2(-1150,-1520),new Vector2(-480,-1640),new Vector2(80,-1540),new Vector2(640,-1420),new Vector2(1080,-1150),new Vector2(1340,-750),new Vector2(1410,-300),new Vector2(1300,100),new Vector2(1430,620),new Vector2(1600,1000),new Vector2(2100,1310),new Vector2(2100,2100)};
    public static readonly Vector2[][] Roads = {
        new[]{Places[0],new Vector2(-840,-1030),new Vector2(-1040,-800),new Vector2(-1180,-420),new Vector2(-1100,-30),Places[1],new Vector2(-280,330),Places[6],new Vector2(480,760),new Vector2(480,1360),Places[9]},
        new[]{Places[0],new Vector2(-400,-1350),Places[5],new Vector2(360,-1280),new Vector2(840,-1010),new Vector2(960,-650),Places[3],new Vector2(1120,170),new Vector2(1140,580),Places[7]},
        new[]{Places[6],new Vector2(480,625),new Vector2(1100,625),new Vector2(1120,1060),Places[8]},
        new[]{Places[1],new Vector2(-960,-150),new Vector2(-1050,-460)},
        new[]{Places[3],new Vector2(800,-420),new Vector2(850,-750)},
        new[]{new Vector2(480,760),new Vector2(480,625),new Vector2(1060,625),Places[7]}
    };
    public static Vector3 Spot(int i){Vector2 p=Places[i];return new Vector3(p.x,Height(p.x,p.y)+.25f,p.y);}
    /// <summary>
    /// Distance from p to segment ab. p is projected onto ab with the fraction clamped to 0..1, and
    /// the .01 floor avoids dividing by zero on a zero-length segment.
    /// </summary>
    public static float Segment(Vector2 p,Vector2 a,Vector2 b){Vector2 s=b-a;return Vector2.Distance(p,a+s*Mathf.Clamp01(Vector2.Dot(p-a,s)/Mathf.Max(.01f,s.sqrMagnitude)));}
    /// <summary>
    /// Smallest distance to any road segment, or 9999 if there are none.
    /// </summary>
    public static float Road(float x,float z){Vector2 p=new Vector2(x,z);float d=9999;foreach(var r in Roads)for(int i=1;i<r.Length;i++)d=Mathf.Min(d,Segment(p,r[i-1],r[i]));return d;}
    /// <summary>
    /// An even-odd ray crossing test decides whether p is inside. The result is the edge distance,
    /// positive on land inside the polygon and negative at sea.
    /// </summary>
    static float CoastDistance(Vector2 p){bool inside=false;float near=9999;for(int i=0,j=Coast.Length-1;i<Coast.Length;j=i++){var a=Coast[i];var b=Coast[j];if(a.y>p.y!=b.y>p.y && p.x<(b.x-a.x)*(p.y-a.y)/(b.y-a.y)+a.x)inside=!inside;near=Mathf.Min(near,Segment(p,a,b));}return inside?near:-near;}
    static float Lake(Vector2 p,Vector2 c,Vector2 r){return new Vector2((p.x-c.x)/r.x,(p.y-c.y)/r.y).magnitude;}
    public static bool City(float x,float z){return x>0&&x<1050&&z>350&&z<1300;}
    public static float Height(float x,float z){
        Vector2 p=new Vector2(x,z);
        float sea=CoastDistance(p);
        float noise=Mathf.PerlinNoise(x*.003f+54.8f,z*.003f+71.4f);
        // Land rises 0.12 per metre from the coast up to 23, and sea sinks 0.13 per metre down to
        // -85. So 50 m inland gives 6, and 100 m offshore gives -13.
        float h=sea<0?-Mathf.Min(85,-sea*.13f):Mathf.Min(23,sea*.12f);
        if(sea>12)h+=(noise-.5f)*9*Mathf.Clamp01(sea/70);
        if(sea>70){float n=Mathf.SmoothStep(0,1,Mathf.InverseLerp(1070,1710,z));float rock=Mathf.Pow(Mathf.PerlinNoise(x*.006f+13,z*.006f+19),2);h+=n*(75+130*rock);}
        // Eases toward 25 inside the box x -80..1120, z 260..1380, reaching full weight 90 m in
        // from the edges. Outside the box the negative margin clamps to 0 and leaves h unchanged.
        h=Mathf.Lerp(h,25,Mathf.SmoothStep(0,1,Mathf.Clamp01(Mathf.Min(Mathf.Min(x+80f,1120f-x),Mathf.Min(z-260f,1380f-z))/90f)));
        var lakes=new[]{new Vector4(-640,-440,400,260),new Vector4(560,-720,245,175),new Vector4(-450,-1060,180,105),new Vector4(170,-1130,100,Cell*.75f),new Vector4(-1040,160,105,65)};
        // Below a scaled distance of .78 the floor is -8, and it blends back to the terrain by
        // 1.25.
        foreach(var lake in lakes){float d=Lake(p,new Vector2(lake.x,lake.y),new Vector2(lake.z,lake.w));if(d<1.25f)h=Mathf.Lerp(-8,h,Mathf.SmoothStep(0,1,Mathf.InverseLerp(.78f,1.25f,d)));}
        // Within 24 m of a road on land, height is pulled toward a road level: rising to Cell past
        // z 1100, 25 in the city, otherwise based on coast distance. The pull is complete within 8
        // m.
        float r=Road(x,z); if(r<24&&sea>15){float rh=z>1100?Mathf.Lerp(26,Cell,Mathf.Clamp01((z-1100)/800f)):City(x,z)?25:Mathf.Min(22,sea*.1f);h=Mathf.Lerp(rh,h,Mathf.SmoothStep(0,1,Mathf.InverseLerp(8,24,r)));}
        if(sea>0&&x>1020&&x<1440&&z>375&&z<870){float edge=Mathf.Min(Mathf.Min(x-1020,1440-x),Mathf.Min(z-375,870-z));float terrace=Mathf.Lerp(25,2.7f,Mathf.Clamp01((x-1040)/250));h=Mathf.Lerp(h,terrace,Mathf.SmoothStep(0,1,Mathf.Clamp01(edge/45)));}
        return h;
    }
    /// <summary>
    /// r is 1 below height 2 and 0 above 13, g ramps in from height 40, b is 1 within 5 m of a
    /// road, and a is noise-driven and damped where r or b are high.
    /// </summary>
    public static Color Weights(float x,float z,float height){float road=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(5,13,Road(x,z)));float snow=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(2,13,height));float rock=Mathf.Clamp01((height-40)/70)*.7f;float ice=Mathf.Clamp01(.55f+Mathf.PerlinNoise(x*.008f+15,z*.008f+23)*.5f)*(1-snow)*(1-road);return new Color(snow,rock,road,ice);}
    /// <summary>
    /// The checks are ordered, so the city wins over the harbor, and the northern z&gt;1100 band
    /// wins over later rules.
    /// </summary>
    public static string Area(float x,float z){if(City(x,z))return "Valorakk";if(x>1080&&z>350&&z<940)return "Valorakk Harbor";if(z>1100)return x>800?"Brine Pits":"Titan Valley Pass";if(z<-1130)return x<-250?"Whalebone Shore":"Salt-Beard's Coast";if(x<-350&&z>70&&z<900)return"Crystal Spires";if(x<-300&&z<70)return"The Great Brine";if(x>750&&z>-550&&z<300)return"Saltcutter Camp";if(x>200&&z<-500)return"Brine Queen's Pool";return Height(x,z)<0?"Saltrock Coastal Waters":"Saltrock Flats";}
}
}
