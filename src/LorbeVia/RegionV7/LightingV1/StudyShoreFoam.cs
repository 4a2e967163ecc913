/*
 * Draws animated foam ribbons along the shoreline where the ocean depth crosses 0.3 units. When
 * the camera enters a new 64-unit cell, at most once per second, Place scans a grid around it for
 * depth crossings, keeps up to 100 well-spaced segments nearest the view and builds the triangle
 * list. Every 0.05 seconds Animate moves each ribbon shoreward and back with the swell and
 * rewrites vertex positions, colours and UVs. The ribbons are only rendered while the study is not
 * in its Original mode. The mesh, material and noise texture are created here and destroyed on
 * teardown.
 */
using System.Collections.Generic; using UnityEngine; using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.RegionV7.LightingV1 {
    [DefaultExecutionOrder(210)] public sealed class StudyShoreFoam : MonoBehaviour {
        public StudyOcean ocean; private struct Segment { public Vector3 center; public Vector3 normal; public float slope, seed; }
        /// <summary>
        /// The anchor starts at an impossible cell, so the first LateUpdate always runs Place.
        /// </summary>
        private readonly List<Segment> segments = new List<Segment>(); private Vector2Int anchor = new Vector2Int(int.MaxValue,int.MaxValue);
        private Mesh mesh; private Material material; private Texture2D pattern; private MeshRenderer renderer;
        private Vector3[] vertices; private Vector2[] uv; private Color[] colors; private int[] triangles; private float nextMesh, nextPlace;
        public int Segments => segments.Count;
        public float FoamEnergy { get; private set; }
        public void Initialize(StudyOcean owner) {
            // Fails loudly if the wash shader is missing or unsupported, rather than rendering
            // with a broken material.
            ocean = owner; var shader = Shader.Find("TORRERIO/Weather/Shore wash"); if (!shader || !shader.isSupported) throw new System.InvalidOperationException("Shore wash shader unavailable");
            material = new Material(shader); pattern = BuildPattern(); material.SetTexture("_BaseMap",pattern);
            mesh = new Mesh { name = "Irregular shallow-water foam ribbons", indexFormat = IndexFormat.UInt32 }; mesh.MarkDynamic(); gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
            renderer = gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false; gameObject.layer=29;
        }
        private Texture2D BuildPattern() {
            var texture = new Texture2D(128,128,TextureFormat.RGBA32,true); var pixels=new Color[128*128];
            for (int z=0;z<128;z++) for (int x=0;x<128;x++) {
                // Three noise octaves weighted 0.58, 0.28 and 0.14 sum to at most 1; the smoothed
                // 0.39 to 0.65 band becomes alpha, giving patchy white foam.
                float large=Mathf.PerlinNoise(x*.057f,z*.057f), medium=Mathf.PerlinNoise(x*.17f+13,z*.17f), fine=Mathf.PerlinNoise(x*.41f,z*.41f+31);
                float wash=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.39f,.65f,large*.58f+medium*.28f+fine*.14f)); pixels[z*128+x]=new Color(1,1,1,wash);
            }
            texture.SetPixels(pixels); texture.Apply(); texture.wrapMode=TextureWrapMode.Repeat; texture.filterMode=FilterMode.Trilinear; return texture;
        }
        private void LateUpdate() {
            if (!ocean || !ocean.Ready) return; bool visible = ocean.study.Original==false; renderer.enabled=visible; if(!visible) return;
            Vector3 view=ocean.study.controls.cameraControl.transform.position; var requested=new Vector2Int(Mathf.FloorToInt(view.x/64f),Mathf.FloorToInt(view.z/64f));
            if (Time.time>nextPlace && requested!=anchor) { anchor=requested; nextPlace=Time.time+1f; Place(view); }
            if (Time.time>nextMesh) { nextMesh=Time.time+.05f; Animate(); }
        }
        private void Place(Vector3 view) {
            segments.Clear(); float baseX=anchor.x*64, baseZ=anchor.y*64; var candidates=new List<Vector3>();
            // The grid spans 38 by 38 cells of 12 units, from 192 behind the anchor cell's corner
            // to 264 ahead of it. A sign change on a cell edge marks the 0.3 contour, located by
            // linear interpolation: da=0.2 and db=-0.6 place it a quarter of the way from a to b.
            for (int dz=-16;dz<=21;dz++) for (int dx=-16;dx<=21;dx++) {
                Vector3 a=new Vector3(baseX+dx*12,0,baseZ+dz*12), b=a+Vector3.right*12, c=a+Vector3.forward*12;
                float da=ocean.Depth(a)-.3f,db=ocean.Depth(b)-.3f,dc=ocean.Depth(c)-.3f;
                if (da*db<0) candidates.Add(Vector3.Lerp(a,b,da/(da-db)));
                if (da*dc<0) candidates.Add(Vector3.Lerp(a,c,da/(da-dc)));
            }
            // Nearest candidates are taken first, and any within 10 units of an accepted segment
            // are skipped.
            candidates.Sort((a,b)=>(a-view).sqrMagnitude.CompareTo((b-view).sqrMagnitude));
            foreach(var p in candidates) {
                if (segments.Count>=100) break; if (segments.Exists(s=>(s.center-p).sqrMagnitude<100)) continue;
                // A central-difference depth gradient over 8 units; near-flat spots are dropped,
                // and the normal points toward deeper water.
                var raw=new Vector3(ocean.Depth(p+Vector3.right*4)-ocean.Depth(p-Vector3.right*4),0,ocean.Depth(p+Vector3.forward*4)-ocean.Depth(p-Vector3.forward*4));
                if (raw.sqrMagnitude<.004f) continue; var n=raw.normalized;
                float slope=(ocean.Depth(p+n*8)-ocean.Depth(p-n*8))/16; segments.Add(new Segment { center=p, normal=n, slope=slope, seed=Mathf.PerlinNoise(p.x*.037f,p.z*.037f) });
            }
            // Each segment gets a 9 by 7 vertex grid, so 8 by 6 quads of two triangles; the arrays
            // are sized here and filled by Animate.
            int count=segments.Count*9*7; vertices=new Vector3[count]; uv=new Vector2[count]; colors=new Color[count];
            var t=new List<int>();
            for(int s=0;s<segments.Count;s++) for(int row=0;row<6;row++) for(int col=0;col<8;col++) {
                int b=s*9*7+row*9+col; t.AddRange(new[]{b,b+8+1,b+1,b+1,b+8+1,b+8+2});
            }
            triangles=t.ToArray(); mesh.Clear();
        }
        private void Animate() {
            if (vertices==null) return; int n=0; float total=0; float state=ocean.SeaState;
            foreach(var s in segments) {
                // A steeper slope narrows the ribbon from 5.5 to 1.6 units, and rougher seas widen
                // it by up to 1.25 times.
                var tangent=Vector3.Cross(Vector3.up,s.normal); float shallow=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.06f,.32f,s.slope));
                float width=Mathf.Lerp(5.5f,1.6f,shallow)*Mathf.Lerp(.65f,1.25f,state);
                // Swell phase is read 15 units seaward, so the runup follows the incoming wave.
                float cycle=ocean.SwellPhase(s.center+s.normal*15f);
                float crest=.5f+.5f*Mathf.Sin(cycle), runup=Mathf.SmoothStep(0,1,crest);
                float wave=Mathf.Lerp(.16f,1f,Mathf.Pow(crest,.7f));
                total+=wave;
                // As the crest rises the ribbon slides from 2.2 plus its width offshore to 0.2,
                // running up the beach.
                float runupOffset=Mathf.Lerp(2.2f+width,.2f,runup);
                for(int row=0;row<=6;row++) for(int col=0;col<=8;col++) {
                    float along=col/8f,across=row/6f; float meander=Mathf.Sin((along+s.seed)*8)*.35f;
                    var p=s.center+tangent*((along-.5f)*18)+s.normal*(runupOffset+(across-.5f)*width+meander);
                    // Alpha fades out toward dry ground below 0.3 depth and again between 2.3 and
                    // 5 units deep, and each vertex sits 0.035 above the water.
                    float depth=ocean.Depth(p); float shore=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.015f,.3f,depth)); float deepFade=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(2.3f,5f,depth));
                    p.y=ocean.Height(p)+.035f; vertices[n]=p; uv[n]=new Vector2(p.x*.2f+Time.time*.018f,p.z*.2f-Time.time*.012f);
                    float profile=Mathf.Max(0,Mathf.Sin(along*Mathf.PI))*Mathf.Pow(Mathf.Max(0,Mathf.Sin(across*Mathf.PI)),.7f);
                    float noise=.5f+.5f*Mathf.PerlinNoise(p.x*.23f+Time.time*.13f,p.z*.23f);
                    colors[n]=new Color(.92f,.97f,.98f,profile*shore*deepFade*wave*noise*Mathf.Lerp(.8f,1,state)); n++;
                }
            }
            // FoamEnergy is the mean wave weight, between 0.16 and 1, or 0 with no segments.
            FoamEnergy=segments.Count>0 ? total/segments.Count : 0;
            mesh.vertices=vertices; mesh.uv=uv; mesh.colors=colors; mesh.triangles=triangles; mesh.RecalculateBounds();
        }
        private void OnDestroy() {
            if(mesh) Destroy(mesh); if(material) Destroy(material); if(pattern) Destroy(pattern);
        }
    }
}
