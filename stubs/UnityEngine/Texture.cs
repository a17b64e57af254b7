// Stand-in of the Unity engine for the ChurchGlass mod: textures, PNG decoding, sprites and render textures (nothing is drawn).
using System;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Keeps texture pixels in memory as colours so that writes, reads, PNG decoding and copies
    /// between textures can be checked without drawing anything. Graphics.Blit samples a Texture2D
    /// into a RenderTexture's own pixel array, and Texture2D.ReadPixels copies back from whichever
    /// RenderTexture is set as RenderTexture.active.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8,
        RGBA32
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum RenderTextureFormat
    {
        ARGB32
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

    /// <summary>
    /// Pixels kept as colours, rounded to the format's precision when set (Alpha8 keeps only alpha, on white);
    /// y = 0 is the bottom row. No mipmaps are kept, as nothing is drawn.
    /// </summary>
    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        private TextureFormat m_format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height, textureFormat);
        }

        private static Texture2D s_white;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
                }
                return s_white;
            }
        }

        // What the format keeps of a colour.
        private Color Quantize(Color c)
        {
            if (m_format == TextureFormat.Alpha8)
            {
                return new Color(1f, 1f, 1f, Byte(c.a) / 255f);
            }
            return new Color(Byte(c.r) / 255f, Byte(c.g) / 255f, Byte(c.b) / 255f, Byte(c.a) / 255f);
        }

        private static byte Byte(float f)
        {
            return (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        }

        // A new texture starts white.
        private void Reinitialize(int width, int height, TextureFormat format)
        {
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            m_format = format;
            m_pixels = new Color[m_width * m_height];
            Color white = Quantize(Color.white);
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = white;
            }
        }

        private int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                return Math.Min(Math.Max(v, 0), size - 1);
            }
            return ((v % size) + size) % size;
        }

        internal Color GetPixel(int x, int y)
        {
            return m_pixels[Wrap(y, m_height) * m_width + Wrap(x, m_width)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Unity clamps or repeats a coordinate outside the texture, by its wrap mode; here
            // such a write is dropped.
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
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = Quantize(colors[i]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = Quantize(colors[i]);
            }
        }

        private int BytesPerPixel
        {
            get { return m_format == TextureFormat.Alpha8 ? 1 : 4; }
        }

        /// <summary>The pixel bytes (alpha only for Alpha8, else r, g, b, a), bottom row first.</summary>
        public byte[] GetRawTextureData()
        {
            int bpp = BytesPerPixel;
            var data = new byte[m_pixels.Length * bpp];
            for (int i = 0; i < m_pixels.Length; i++)
            {
                Color c = m_pixels[i];
                int o = i * bpp;
                if (m_format == TextureFormat.Alpha8)
                {
                    data[o] = Byte(c.a);
                }
                else
                {
                    data[o] = Byte(c.r);
                    data[o + 1] = Byte(c.g);
                    data[o + 2] = Byte(c.b);
                    data[o + 3] = Byte(c.a);
                }
            }
            return data;
        }

        /// <summary>Takes pixel bytes laid out as GetRawTextureData gives them.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            for (int i = 0; i < m_pixels.Length; i++)
            {
                int o = i * bpp;
                m_pixels[i] = m_format == TextureFormat.Alpha8
                    ? new Color(1f, 1f, 1f, data[o] / 255f)
                    : new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f);
            }
        }

        /// <summary>Nothing to upload, as nothing is drawn.</summary>
        public void Apply()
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

        /// <summary>Decodes PNG (or JPEG) bytes into the texture, which takes the image's size; y = 0 is the image's bottom row.</summary>
        public bool LoadImage(byte[] data)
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
            Reinitialize(img.Width, img.Height, TextureFormat.RGBA32);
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
            var t = new Texture2D(m_width, m_height, m_format, false)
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

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        // What was blitted into it, bottom row first; clear until then.
        private Color[] m_pixels;

        private RenderTexture(int width, int height)
        {
            m_width = width;
            m_height = height;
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

        /// <summary>A new render texture of the size (no depth buffer is kept; the format is always 8-bit colour).</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Unity may hand back a pooled texture released earlier; here each call makes a new
            // one.
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                // Unity returns the texture to its pool for reuse; here it is destroyed at once.
                DestroyImmediate(temp);
            }
        }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture (the mod blits only Texture2Ds) into a render texture, scaled to its size by the nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null)
            {
                return;
            }
            // Unity's Blit also makes dest the active render target; this one leaves
            // RenderTexture.active as it was.
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    int sy = y * source.height / dest.height;
                    dest.Set(x, y, ((Texture2D)source).GetPixel(sx, sy));
                }
            }
        }
    }

    /// <summary>Only the texture is kept; nothing is drawn.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }
}
