// Stand-in for UnityEngine.Terrain and TerrainData (Unity engine), rendering side: the heightmap's size and scale kept.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class TerrainData : Object
    {
        int resolution = 33;
        Vector3 extent = new Vector3(1000f, 600f, 1000f);
        RenderTexture heightTexture;

        public TerrainData() { }

        public Vector3 size
        {
            get { return extent; }
            set { extent = value; }
        }

        // World units per heightmap sample in x and z, and the full height range in y.
        public Vector3 heightmapScale => new Vector3(extent.x / (resolution - 1), extent.y, extent.z / (resolution - 1));

        public RenderTexture heightmapTexture
        {
            get
            {
                if (heightTexture == null) heightTexture = new RenderTexture(resolution, resolution, 0, RenderTextureFormat.R16) { name = "Terrain heightmap" };
                return heightTexture;
            }
        }
    }

    public sealed partial class Terrain : Behaviour
    {
        static readonly List<Terrain> all = new List<Terrain>();
        public TerrainData terrainData;

        public Terrain()
        {
            all.Add(this);
        }

        static List<Terrain> Live()
        {
            all.RemoveAll(t => t == null);
            return all.FindAll(t => t.isActiveAndEnabled);
        }

        public static Terrain activeTerrain
        {
            get
            {
                var live = Live();
                return live.Count > 0 ? live[0] : null;
            }
        }
    }
}
