// Stand-in for Unity's Texture, Texture2D, Sprite and ImageConversion (CPU pixels, bottom row first, and a real PNG decoder).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        [SerializeField] private FilterMode m_FilterMode = FilterMode.Bilinear;
        [SerializeField] private TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;

        public virtual int width => 0;
        public virtual int height => 0;
        public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }
        public TextureWrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }
    }

    public sealed class Texture2D : Texture
    {
        [SerializeField] private int m_Width;
        [SerializeField] private int m_Height;
        [SerializeField] private TextureFormat m_Format;
        [SerializeField] private bool m_MipChain;
        [SerializeField] private bool m_Linear;
        [SerializeField] private bool m_Readable = true;
        [SerializeField] private Color[] m_Pixels;

        private Texture2D() { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Format = textureFormat;
            m_MipChain = mipChain;
            m_Linear = linear;
            Allocate(width, height);
        }

        private void Allocate(int w, int h)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color[w * h];
            // Unity fills new textures with its uninitialised grey (205, 205, 205, 205).
            Color grey = Store(new Color(205f / 255f, 205f / 255f, 205f / 255f, 205f / 255f));
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = grey;
        }

        public override int width => m_Width;
        public override int height => m_Height;
        public TextureFormat format => m_Format;
        public bool isReadable => m_Readable;

        private void CheckReadable()
        {
            if (!m_Readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        // Stores a colour at the precision of the texture format (8 bits per channel for the byte formats).
        private Color Store(Color c)
        {
            if (m_Format == TextureFormat.RGBAHalf || m_Format == TextureFormat.RGBAFloat) return c;
            // Unity stores RGB565 at 5/6/5 bits and ARGB4444 at 4 bits per channel, and compresses
            // the DXT formats. Here every non-float format keeps 8 bits per channel, so colours
            // read back can differ slightly from Unity's.
            Color q = new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            if (m_Format == TextureFormat.RGB24 || m_Format == TextureFormat.RGB565 || m_Format == TextureFormat.DXT1) q.a = 1f;
            return q;
        }

        private static float Q(float v) => Mathf.Round(Mathf.Clamp01(v) * 255f) / 255f;

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_Pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels: array size (" + colors.Length + ") does not match the texture (" + m_Width + "x" + m_Height + ").");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (m_Pixels.Length == 0) return new Color(0f, 0f, 0f, 0f);
            return m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
        }

        private int Wrap(int i, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((i % n) + n) % n;
                case TextureWrapMode.Mirror:
                    int m = ((i % (2 * n)) + 2 * n) % (2 * n);
                    return m < n ? m : 2 * n - 1 - m;
                case TextureWrapMode.MirrorOnce: return Mathf.Clamp(i < 0 ? -i - 1 : i, 0, n - 1);
                default: return Mathf.Clamp(i, 0, n - 1);
            }
        }

        /// <summary>
        /// Unity uploads the pixels to the GPU here and rebuilds mipmaps when asked. This version
        /// only checks readability and applies makeNoLongerReadable; updateMipmaps is ignored.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        // Replaces the image with decoded pixels (bottom row first); used by ImageConversion.
        internal void SetDecoded(int w, int h, Color[] pixels, TextureFormat fmt, bool readable)
        {
            m_Width = w;
            m_Height = h;
            m_Format = fmt;
            m_Pixels = pixels;
            m_Readable = readable;
        }
    }

    public sealed class Sprite : Object
    {
        [SerializeField] private Texture2D m_Texture;
        [SerializeField] private Rect m_Rect;
        [SerializeField] private Vector2 m_Pivot;
        [SerializeField] private float m_PixelsPerUnit = 100f;

        private Sprite() { }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        /// <summary>Pivot in pixels relative to the rect, as Unity reports it.</summary>
        public Vector2 pivot => m_Pivot;
        public float pixelsPerUnit => m_PixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Decodes a PNG into tex (resizing it); returns false and leaves tex unchanged if it can't.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            Color[] pixels;
            int w, h;
            try
            {
                // Only PNG is decoded here. JPEG data, which Unity's LoadImage also reads, fails
                // the signature check and returns false, leaving tex unchanged.
                if (!Png.Decode(data, out w, out h, out pixels)) return false;
            }
            catch (Exception)
            {
                return false;
            }
            // Unity DXT-compresses a PNG loaded into a DXT texture. Here DXT5 is only the reported
            // format, and the decoded pixels are kept uncompressed at full 8-bit colour.
            TextureFormat fmt = tex.format == TextureFormat.DXT1 || tex.format == TextureFormat.DXT5 ? TextureFormat.DXT5 : TextureFormat.ARGB32;
            tex.SetDecoded(w, h, pixels, fmt, !markNonReadable);
            return true;
        }
    }

    internal static class Png
    {
        private static readonly uint[] s_crcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        private static uint Crc(byte[] d, int off, int len)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = off; i < off + len; i++) c = s_crcTable[(c ^ d[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static uint BE32(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

        internal static bool Decode(byte[] d, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;

            int w = 0, h = 0, depth = 0, type = -1;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            bool seenEnd = false;
            for (int p = 8; p + 12 <= d.Length && !seenEnd;)
            {
                int len = (int)BE32(d, p);
                if (len < 0 || p + 12 + len > d.Length) return false;
                string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                if (Crc(d, p + 4, len + 4) != BE32(d, p + 8 + len)) return false;
                int o = p + 8;
                switch (kind)
                {
                    case "IHDR":
                        if (len < 13) return false;
                        w = (int)BE32(d, o);
                        h = (int)BE32(d, o + 4);
                        depth = d[o + 8];
                        type = d[o + 9];
                        if (d[o + 10] != 0 || d[o + 11] != 0 || d[o + 12] != 0) return false; // interlaced or unknown method
                        break;
                    case "PLTE":
                        palette = new byte[len];
                        Array.Copy(d, o, palette, 0, len);
                        break;
                    case "tRNS":
                        trns = new byte[len];
                        Array.Copy(d, o, trns, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(d, o, len);
                        break;
                    case "IEND":
                        seenEnd = true;
                        break;
                }
                p += 12 + len;
            }
            if (w <= 0 || h <= 0 || idat.Length == 0) return false;

            int channels;
            switch (type)
            {
                case 0: channels = 1; if (depth != 1 && depth != 2 && depth != 4 && depth != 8 && depth != 16) return false; break;
                case 2: channels = 3; if (depth != 8 && depth != 16) return false; break;
                case 3: channels = 1; if (depth > 8 || (depth & (depth - 1)) != 0 || palette == null) return false; break;
                case 4: channels = 2; if (depth != 8 && depth != 16) return false; break;
                case 6: channels = 4; if (depth != 8 && depth != 16) return false; break;
                default: return false;
            }

            int bitsPerPixel = channels * depth;
            int stride = (w * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            byte[] raw = new byte[(long)h * (stride + 1)];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = z.Read(raw, read, raw.Length - read);
                    if (n <= 0) return false;
                    read += n;
                }
            }

            var prev = new byte[stride];
            var cur = new byte[stride];
            var result = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                int rowStart = y * (stride + 1);
                int filter = raw[rowStart];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[rowStart + 1 + i];
                    int a = i >= bpp ? cur[i - bpp] : 0;
                    int b = prev[i];
                    int c = i >= bpp ? prev[i - bpp] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4: x += Paeth(a, b, c); break;
                        default: return false;
                    }
                    cur[i] = (byte)x;
                }
                // PNG rows run top-down; Unity's row 0 is the bottom one.
                int dst = (h - 1 - y) * w;
                for (int x = 0; x < w; x++) result[dst + x] = PixelAt(cur, x, type, depth, palette, trns);
                (prev, cur) = (cur, prev);
            }
            width = w;
            height = h;
            pixels = result;
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            return pb <= pc ? b : c;
        }

        // Sample s (0-based) of the row at the image's bit depth; 16-bit samples keep their full value.
        private static int Sample(byte[] row, int s, int depth)
        {
            switch (depth)
            {
                case 8: return row[s];
                case 16: return row[2 * s] << 8 | row[2 * s + 1];
                default:
                    int bit = s * depth;
                    return (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
            }
        }

        private static Color PixelAt(byte[] row, int x, int type, int depth, byte[] pal, byte[] trns)
        {
            if (type == 3)
            {
                int i = Sample(row, x, depth);
                if (3 * i + 2 >= pal.Length) return new Color(0f, 0f, 0f, 1f);
                return new Color(pal[3 * i] / 255f, pal[3 * i + 1] / 255f, pal[3 * i + 2] / 255f, trns != null && i < trns.Length ? trns[i] / 255f : 1f);
            }
            int ch = type == 0 ? 1 : type == 4 ? 2 : type == 2 ? 3 : 4, max = (1 << depth) - 1;
            var v = new int[ch];
            for (int c = 0; c < ch; c++) v[c] = Sample(row, x * ch + c, depth);
            // tRNS for grey/RGB names one sample value (16 bits per channel) that is fully transparent.
            bool clear = trns != null && (type == 0 || type == 2) && trns.Length >= 2 * ch;
            for (int c = 0; clear && c < ch; c++) clear = v[c] == (trns[2 * c] << 8 | trns[2 * c + 1]);
            float g = B(v[0], depth, max);
            if (ch <= 2) return new Color(g, g, g, ch == 2 ? B(v[1], depth, max) : clear ? 0f : 1f);
            return new Color(g, B(v[1], depth, max), B(v[2], depth, max), ch == 4 ? B(v[3], depth, max) : clear ? 0f : 1f);
        }

        // To 0..1: 16-bit keeps only the high byte (8-bit texture); low depths scale to the full range.
        private static float B(int v, int depth, int max) => depth == 16 ? (v >> 8) / 255f : depth == 8 ? v / 255f : Mathf.Round(v * 255f / max) / 255f;
    }
}
