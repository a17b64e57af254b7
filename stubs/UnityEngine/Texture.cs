// Stand-in of the Unity engine for the ChurchGlass mod: textures, PNG decoding, sprites and render textures (nothing is drawn).
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;

        public int width
        {
            get { return m_width; }
        }

        public int height
        {
            get { return m_height; }
        }
    }

    /// <summary>Pixels kept as colours, rounded to the format's precision when set; y = 0 is the bottom row.</summary>
    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        private TextureFormat m_format;
        private bool m_mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat, mipChain);
        }

        private static Texture2D s_white;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                }
                return s_white;
            }
        }

        private void Fill(Color c)
        {
            Color q = Quantize(c);
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = q;
            }
        }

        // What the format keeps of a colour.
        private Color Quantize(Color c)
        {
            switch (m_format)
            {
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, Byte(c.a) / 255f);
                case TextureFormat.RGB24:
                    return new Color(Byte(c.r) / 255f, Byte(c.g) / 255f, Byte(c.b) / 255f, 1f);
                default:
                    return new Color(Byte(c.r) / 255f, Byte(c.g) / 255f, Byte(c.b) / 255f, Byte(c.a) / 255f);
            }
        }

        private static byte Byte(float f)
        {
            return (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        }

        private void Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            m_format = format;
            m_mipChain = hasMipMap;
            m_pixels = new Color[m_width * m_height];
            // A new texture's content is undefined in the engine; the stand-in starts it white.
            Fill(Color.white);
        }

        private int Wrap(int v, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp:
                    return Math.Min(Math.Max(v, 0), size - 1);
                case TextureWrapMode.Mirror:
                    {
                        int period = size * 2;
                        int m = ((v % period) + period) % period;
                        return m < size ? m : period - 1 - m;
                    }
                default:
                    return ((v % size) + size) % size;
            }
        }

        public Color GetPixel(int x, int y)
        {
            return m_pixels[Wrap(y, m_height) * m_width + Wrap(x, m_width)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                return;
            }
            m_pixels[y * m_width + x] = Quantize(color);
        }

        /// <summary>Bilinear sample at normalized coordinates, with the wrap mode.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_width - 0.5f;
            float fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color c00 = GetPixel(x0, y0);
            Color c10 = GetPixel(x0 + 1, y0);
            Color c01 = GetPixel(x0, y0 + 1);
            Color c11 = GetPixel(x0 + 1, y0 + 1);
            Color bottom = c00 + (c10 - c00) * tx;
            Color top = c01 + (c11 - c01) * tx;
            return bottom + (top - bottom) * ty;
        }

        public Color[] GetPixels()
        {
            return (Color[])m_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("SetPixels: the array has the wrong size.");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_pixels[i] = Quantize(colors[i]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("SetPixels32: the array has the wrong size.");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_pixels[i] = Quantize(colors[i]);
            }
        }

        private int BytesPerPixel
        {
            get { return m_format == TextureFormat.Alpha8 ? 1 : m_format == TextureFormat.RGB24 ? 3 : 4; }
        }

        /// <summary>The pixel bytes of the top mip level in the format's channel order, bottom row first.</summary>
        public byte[] GetRawTextureData()
        {
            int bpp = BytesPerPixel;
            var data = new byte[m_pixels.Length * bpp];
            for (int i = 0; i < m_pixels.Length; i++)
            {
                Color c = m_pixels[i];
                int o = i * bpp;
                switch (m_format)
                {
                    case TextureFormat.Alpha8: data[o] = Byte(c.a); break;
                    case TextureFormat.RGB24: data[o] = Byte(c.r); data[o + 1] = Byte(c.g); data[o + 2] = Byte(c.b); break;
                    case TextureFormat.RGBA32: data[o] = Byte(c.r); data[o + 1] = Byte(c.g); data[o + 2] = Byte(c.b); data[o + 3] = Byte(c.a); break;
                    case TextureFormat.ARGB32: data[o] = Byte(c.a); data[o + 1] = Byte(c.r); data[o + 2] = Byte(c.g); data[o + 3] = Byte(c.b); break;
                }
            }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            if (data.Length < m_pixels.Length * bpp)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int i = 0; i < m_pixels.Length; i++)
            {
                int o = i * bpp;
                Color c;
                switch (m_format)
                {
                    case TextureFormat.Alpha8: c = new Color(1f, 1f, 1f, data[o] / 255f); break;
                    case TextureFormat.RGB24: c = new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, 1f); break;
                    case TextureFormat.ARGB32: c = new Color(data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f, data[o] / 255f); break;
                    default: c = new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f); break;
                }
                m_pixels[i] = c;
            }
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Reads pixels from the active render texture (black where there is none, as nothing is drawn).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, rt != null ? rt.Pixel((int)source.x + x, (int)source.y + y) : Color.black);
                }
            }
        }

        /// <summary>Decodes PNG (or JPEG) bytes into the texture; rows are turned so that y = 0 is the bottom.</summary>
        public bool LoadImage(byte[] data)
        {
            return LoadImage(data, false);
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0)
            {
                return false;
            }
            Reinitialize(img.Width, img.Height, TextureFormat.RGBA32, m_mipChain);
            byte[] d = img.Data;
            for (int y = 0; y < img.Height; y++)
            {
                int srcRow = img.Height - 1 - y;
                for (int x = 0; x < img.Width; x++)
                {
                    int o = (srcRow * img.Width + x) * 4;
                    m_pixels[y * m_width + x] = new Color(d[o] / 255f, d[o + 1] / 255f, d[o + 2] / 255f, d[o + 3] / 255f);
                }
            }
            return true;
        }

        internal override Object CloneAsset()
        {
            var t = new Texture2D(m_width, m_height, m_format, m_mipChain)
            {
                filterMode = filterMode,
                wrapMode = wrapMode,
                anisoLevel = anisoLevel,
                hideFlags = hideFlags
            };
            t.m_pixels = (Color[])m_pixels.Clone();
            return t;
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTextureFormat format;
        public int depth;
        // What was blitted into it, bottom row first; clear until then.
        private Color[] m_pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            this.format = format;
            m_pixels = new Color[width * height];
        }

        internal Color Pixel(int x, int y)
        {
            return m_pixels[Math.Min(Math.Max(y, 0), m_height - 1) * m_width + Math.Min(Math.Max(x, 0), m_width - 1)];
        }

        internal void Set(int x, int y, Color c)
        {
            m_pixels[y * m_width + x] = c;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                DestroyImmediate(temp);
            }
        }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture into a render texture, scaled to its size by the nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null)
            {
                return;
            }
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    int sy = y * source.height / dest.height;
                    dest.Set(x, y, source is RenderTexture r ? r.Pixel(sx, sy) : ((Texture2D)source).GetPixel(sx, sy));
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        /// <summary>pivot is given relative to the rect (0..1); the sprite keeps it in pixels, as the engine does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                return null;
            }
            if (rect.x < 0f || rect.y < 0f || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect lies outside the texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }
}
