// Stand-in for UnityEngine textures and sprites (Unity engine): Texture, Texture2D (pixels kept), RenderTexture, Sprite.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, Default = 7, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, DefaultHDR = 9, R16 = 28 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        protected int w, h;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;

        protected Texture() { }

        public virtual int width
        {
            get { return w; }
            set { w = value; }
        }

        public virtual int height
        {
            get { return h; }
            set { h = value; }
        }

        public Vector2 texelSize => new Vector2(w > 0 ? 1f / w : 0f, h > 0 ? 1f / h : 0f);
        public virtual bool isReadable => true;
    }

    public partial class Texture2D : Texture
    {
        // The pixel array with its owner: an engine-side field copy shares it until the copy first writes.
        sealed class Pixels
        {
            internal object owner;
            internal Color[] data;
        }

        Pixels pixels;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public bool mipmap { get; private set; }
        public bool linear { get; private set; }
        static Texture2D white, black;

        Texture2D() { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width;
            h = height;
            format = textureFormat;
            mipmap = mipChain;
            this.linear = linear;
            name = "";
            // A new texture's memory is uninitialised in Unity; here it starts as transparent black.
            pixels = new Pixels { owner = this, data = new Color[Math.Max(0, width * height)] };
        }

        public int mipmapCount => mipmap ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;

        Color[] Read
        {
            get
            {
                if (pixels == null) pixels = new Pixels { owner = this, data = new Color[Math.Max(0, w * h)] };
                return pixels.data;
            }
        }

        Color[] Write
        {
            get
            {
                var data = Read;
                if (!ReferenceEquals(pixels.owner, this)) pixels = new Pixels { owner = this, data = (Color[])data.Clone() };
                return pixels.data;
            }
        }

        public static Texture2D whiteTexture => white != null ? white : (white = Filled("White", Color.white));
        public static Texture2D blackTexture => black != null ? black : (black = Filled("Black", new Color(0f, 0f, 0f, 0f)));

        static Texture2D Filled(string n, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < 16; i++) t.pixels.data[i] = c;
            return t;
        }

        // 8-bit formats keep 256 levels per channel, so a stored colour reads back quantised as in Unity.
        Color Store(Color c)
        {
            switch (format)
            {
                case TextureFormat.RHalf:
                case TextureFormat.RGHalf:
                case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat:
                case TextureFormat.RGFloat:
                case TextureFormat.RGBAFloat:
                    return c;
                default:
                    return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            }
        }

        static float Q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;

        int Index(int x, int y)
        {
            // Out-of-range coordinates follow the wrap mode, as GetPixel does.
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % w) + w) % w;
                y = ((y % h) + h) % h;
            }
            else
            {
                x = Math.Clamp(x, 0, w - 1);
                y = Math.Clamp(y, 0, h - 1);
            }
            return y * w + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Write[y * w + x] = Store(color);
        }

        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return default;
            return Read[Index(x, y)];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(0, 0, w, h, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var data = Write;
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    data[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            var data = Write;
            for (int i = 0; i < w * h; i++)
            {
                var c = colors[i];
                data[i] = Store(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            }
        }

        public Color[] GetPixels() => (Color[])Read.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            var data = Read;
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = data[(y + j) * w + x + i];
            }
            return result;
        }

        public Color32[] GetPixels32()
        {
            var data = Read;
            var result = new Color32[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                var c = data[i];
                result[i] = new Color32((byte)Math.Round(Math.Clamp(c.r, 0f, 1f) * 255f), (byte)Math.Round(Math.Clamp(c.g, 0f, 1f) * 255f), (byte)Math.Round(Math.Clamp(c.b, 0f, 1f) * 255f), (byte)Math.Round(Math.Clamp(c.a, 0f, 1f) * 255f));
            }
            return result;
        }

        // Pixels already live on the "GPU" side too, so uploading has nothing left to do.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mipmap);

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            w = width;
            h = height;
            this.format = format;
            mipmap = hasMipMap;
            pixels = new Pixels { owner = this, data = new Color[Math.Max(0, width * height)] };
            return true;
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool created;
        public int depth;
        public RenderTextureFormat format = RenderTextureFormat.ARGB32;
        public int antiAliasing = 1;
        public bool useMipMap;
        public bool autoGenerateMips = true;
        public bool enableRandomWrite;

        // The target that rendering and ReadPixels would use; null is the screen.
        public static RenderTexture active { get; set; }

        RenderTexture() { }

        public RenderTexture(int width, int height, int depth)
        {
            w = width;
            h = height;
            this.depth = depth;
            name = "";
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth)
        {
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public bool Create()
        {
            created = true;
            return true;
        }

        public void Release()
        {
            created = false;
        }

        public bool IsCreated() => created;

        // Temporary targets are pooled by their size and format and handed out again once released.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var rt = pool[i];
                if (rt != null && rt.w == width && rt.h == height && rt.depth == depthBuffer && rt.format == format)
                {
                    pool.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public SpriteMeshType meshType { get; private set; }
        Vector2 pivotNormalized;

        Sprite() { }

        // The pivot in pixels from the rect's bottom-left corner, as Unity reports it.
        public Vector2 pivot => new Vector2(pivotNormalized.x * rect.width, pivotNormalized.y * rect.height);

        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((0.5f - pivotNormalized.x) * size.x, (0.5f - pivotNormalized.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            // Unity refuses a rect that leaves the texture.
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect lies outside the texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivotNormalized = pivot,
                pixelsPerUnit = pixelsPerUnit,
                meshType = meshType,
                border = border,
                name = "",
            };
        }
    }
}
