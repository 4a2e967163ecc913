// Stand-in for UnityEngine.Terrain and TerrainData (Unity engine), rendering side: the heightmap kept and sampled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class TerrainData : Object
    {
        int resolution = 33;
        float[,] heights = new float[33, 33];
        Vector3 extent = new Vector3(1000f, 600f, 1000f);
        RenderTexture heightTexture;

        public TerrainData() { }

        // The resolution is always 2^n + 1 samples per side, as Unity rounds it.
        public int heightmapResolution
        {
            get { return resolution; }
            set
            {
                int r = Mathf.Clamp(Mathf.NextPowerOfTwo(Math.Max(32, value - 1)), 32, 4096) + 1;
                resolution = r;
                heights = new float[r, r];
                heightTexture = null;
            }
        }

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

        // heights[y, x] with values from 0 to 1 of the terrain's height, as Unity indexes them.
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++) r[y, x] = heights[yBase + y, xBase + x];
            }
            return r;
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            int h = values.GetLength(0), w = values.GetLength(1);
            for (int y = 0; y < h && yBase + y < resolution; y++)
            {
                for (int x = 0; x < w && xBase + x < resolution; x++) heights[yBase + y, xBase + x] = Mathf.Clamp01(values[y, x]);
            }
        }

        public float GetHeight(int x, int y) => heights[Math.Clamp(y, 0, resolution - 1), Math.Clamp(x, 0, resolution - 1)] * extent.y;

        // Bilinear height in world units at normalised coordinates (0..1 across the terrain).
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (resolution - 1), fy = Mathf.Clamp01(y) * (resolution - 1);
            int x0 = Math.Min((int)fx, resolution - 2), y0 = Math.Min((int)fy, resolution - 2);
            float tx = fx - x0, ty = fy - y0;
            float a = Mathf.Lerp(heights[y0, x0], heights[y0, x0 + 1], tx);
            float b = Mathf.Lerp(heights[y0 + 1, x0], heights[y0 + 1, x0 + 1], tx);
            return Mathf.Lerp(a, b, ty) * extent.y;
        }
    }

    public sealed partial class Terrain : Behaviour
    {
        static readonly List<Terrain> all = new List<Terrain>();
        public TerrainData terrainData;
        public Material materialTemplate;
        public bool drawInstanced;
        public float basemapDistance = 1000f;
        public float heightmapPixelError = 5f;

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

        public static Terrain[] activeTerrains => Live().ToArray();

        // Height of the surface under a world point, relative to the terrain's own position, as Unity returns it.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 local = worldPosition - transform.position;
            Vector3 size = terrainData.size;
            return terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
        }
    }
}
