// Stand-in for part of the Unity engine: Texture, Texture2D and RenderTexture as pixel data in memory (no GPU).
using System;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
        RGB24 = 3,
        RGBA32 = 4,
        RFloat = 18,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        RFloat = 14,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    /// <summary>Base of textures: a size and sampling settings over a grid of pixels (row 0 at the bottom).</summary>
    public class Texture : Object
    {
        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color[Math.Max(0, width * height)];
        }

        public int width { get; internal set; }

        public int height { get; internal set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>The colour pixels, row by row from the bottom.</summary>
        internal Color[] Pixels { get; set; }

        /// <summary>What a blit or read-back sees of this texture.</summary>
        internal virtual Color[] ReadableColors => Pixels;

        /// <summary>Nearest-pixel copy of <paramref name="source"/> scaled to this texture's size.</summary>
        internal void CopyScaled(Color[] source, int sourceWidth, int sourceHeight)
        {
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                return;
            }

            for (var y = 0; y < height; y++)
            {
                var sy = Math.Min(sourceHeight - 1, y * sourceHeight / height);
                for (var x = 0; x < width; x++)
                {
                    var sx = Math.Min(sourceWidth - 1, x * sourceWidth / width);
                    Pixels[y * width + x] = source[sy * sourceWidth + sx];
                }
            }
        }

        internal override Object CloneObject()
        {
            var clone = (Texture)base.CloneObject();
            clone.Pixels = (Color[])Pixels.Clone();
            return clone;
        }
    }

    /// <summary>A texture whose pixels the program sets and reads; new ones are transparent black.</summary>
    public class Texture2D : Texture
    {
        static Texture2D s_Black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
        {
            format = textureFormat;
        }

        public TextureFormat format { get; }

        /// <summary>A shared 4x4 texture of (0, 0, 0, 0).</summary>
        public static Texture2D blackTexture
        {
            get
            {
                if (s_Black == null)
                {
                    s_Black = new Texture2D(4, 4) { name = "UnityBlack" };
                }

                return s_Black;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                Pixels[y * width + x] = color;
            }
        }

        public Color[] GetPixels() => (Color[])Pixels.Clone();

        public Color32[] GetPixels32() => Array.ConvertAll(Pixels, c => (Color32)c);

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors.Length);
            Pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors.Length);
            Pixels = Array.ConvertAll(colors, c => (Color)c);
        }

        void CheckLength(int length)
        {
            if (length != Pixels.Length)
            {
                throw new ArgumentException($"Texture2D: {length} colours given for {Pixels.Length} pixels.");
            }
        }

        /// <summary>Copies the rectangle <paramref name="source"/> of RenderTexture.active to (destX, destY) of this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var active = RenderTexture.active;
            if (active == null)
            {
                Debug.LogError("ReadPixels: no active RenderTexture to read from.");
                return;
            }

            var colors = active.ReadableColors;
            for (var y = 0; y < (int)source.height; y++)
            {
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx >= 0 && sy >= 0 && sx < active.width && sy < active.height)
                    {
                        SetPixel(destX + x, destY + y, colors[sy * active.width + sx]);
                    }
                }
            }
        }

        /// <summary>Uploads to the GPU in the engine; nothing to do here.</summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }
    }

    /// <summary>
    /// A render target: colour pixels and, with a depth buffer, depth values (cleared to 1). Only
    /// clears and blits change it, since nothing is drawn. A Depth-format target reads back its
    /// depth values in the red channel.
    /// </summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : base(width, height)
        {
            this.depth = depth;
            this.format = format;
            DepthValues = new float[Math.Max(0, width * height)];
            Fill(DepthValues, 1f);
        }

        /// <summary>The target ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        public int depth { get; }

        public RenderTextureFormat format { get; }

        internal float[] DepthValues { get; private set; }

        internal override Color[] ReadableColors => format == RenderTextureFormat.Depth
            ? Array.ConvertAll(DepthValues, d => new Color(d, 0, 0, 0))
            : Pixels;

        public bool Create() => true;

        public bool IsCreated() => true;

        public void Release()
        {
        }

        internal void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depthValue)
        {
            if (clearColor)
            {
                Fill(Pixels, backgroundColor);
            }

            if (clearDepth)
            {
                Fill(DepthValues, depthValue);
            }
        }

        static void Fill<T>(T[] array, T value)
        {
            for (var i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        internal override Object CloneObject()
        {
            var clone = (RenderTexture)base.CloneObject();
            clone.DepthValues = (float[])DepthValues.Clone();
            return clone;
        }
    }
}
