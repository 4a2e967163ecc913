// Stand-in for UnityEngine textures and sprites (Unity engine): Texture, Texture2D (pixels kept), RenderTexture, Sprite.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, Default = 7, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, DefaultHDR = 9, R16 = 28 }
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

        /// <summary>
        /// Always true here, for every kind of texture; in Unity an imported texture whose
        /// Read/Write option is off reports false.
        /// </summary>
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
                // Half formats keep full float precision here, although Unity stores them as
                // 16-bit floats, so a value read back in Unity can be rounded.
                case TextureFormat.RHalf:
                case TextureFormat.RGHalf:
                case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat:
                case TextureFormat.RGFloat:
                case TextureFormat.RGBAFloat:
                    return c;
                // Every other format, including ones with fewer channels or bits such as RGB24,
                // RGB565 or Alpha8, keeps all four channels at 8 bits here; Unity keeps only what
                // the format can hold, so an RGB24 texture reads back with alpha 1.
                default:
                    return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            }
        }

        static float Q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;

        public void SetPixel(int x, int y, Color color)
        {
            // Out-of-range coordinates are dropped here, while Unity clamps or repeats them
            // according to the texture's wrap mode.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Write[y * w + x] = Store(color);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);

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

        // Pixels already live on the "GPU" side too, so uploading has nothing left to do.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public partial class RenderTexture : Texture
    {
        public int depth;
        public RenderTextureFormat format = RenderTextureFormat.ARGB32;
        public int antiAliasing = 1;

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

        // Nothing is allocated for a render target here, so there is nothing to free.
        public void Release() { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public SpriteMeshType meshType { get; private set; }

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        /// <summary>
        /// The pivot and extrude arguments are not kept in this stub, unlike Unity, which stores
        /// the pivot on the sprite in pixels.
        /// </summary>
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
                pixelsPerUnit = pixelsPerUnit,
                meshType = meshType,
                border = border,
                name = "",
            };
        }
    }
}
