// A stand-in for the Unity engine: textures. Texture2D keeps its pixels (SetPixel(s), SetPixelData, ReadPixels of
// the stand-in renderer's blank frame) and EncodeToPNG writes a real PNG; render textures hold no image.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RG16 = 62, R8 = 63
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, DefaultHDR = 9 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int m_Width, m_Height, m_MipCount = 1;

        public virtual int width { get => m_Width; set => throw new NotSupportedException("Setting width is not supported."); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Setting height is not supported."); }
        public int mipmapCount => m_MipCount;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal static int MipsFor(int w, int h, bool mips) => mips ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) + 1 : 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        bool m_Readable = true;

        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width; m_Height = height; format = textureFormat;
            m_MipCount = MipsFor(width, height, mipChain);
        }

        protected internal override void OnCloned() { if (m_Pixels != null) m_Pixels = (Color[])m_Pixels.Clone(); }

        static Texture2D s_White, s_Black;
        public static Texture2D whiteTexture => s_White != null ? s_White : s_White = Filled(Color.white, "UnityWhite");
        public static Texture2D blackTexture => s_Black != null ? s_Black : s_Black = Filled(Color.black, "UnityBlack");
        static Texture2D Filled(Color c, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.Pixels();
            Array.Fill(t.m_Pixels, c);
            return t;
        }

        // The pixels, made on first use; a new texture starts cleared to (0, 0, 0, 0).
        Color[] Pixels()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            return m_Pixels ??= new Color[m_Width * m_Height];
        }

        int Index(int x, int y)
        {
            x = Wrap(x, m_Width); y = Wrap(y, m_Height);
            return y * m_Width + x;
        }
        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) { v %= size; return v < 0 ? v + size : v; }
            return v < 0 ? 0 : v >= size ? size - 1 : v;
        }

        public Color GetPixel(int x, int y) => Pixels()[Index(x, y)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Pixels()[y * m_Width + x] = color;
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        /// <summary>
        /// The miplevel argument is ignored, so every call writes the full-size level; in Unity it
        /// picks which mip level receives the colours.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel)
        {
            var p = Pixels();
            if (colors.Length < p.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, p, p.Length);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        /// <summary>
        /// As with SetPixels, miplevel is ignored here and the top level is always written, while
        /// Unity writes the level it names.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            var p = Pixels();
            if (colors.Length < p.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
        }

        // Raw data in the texture's format, converted to colours: one byte or float per channel as the format says.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Data for any mip level other than 0 is dropped without a word, where Unity writes it
            // into that level.
            if (mipLevel != 0) return;
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data)).Slice(sourceDataStartIndex * Marshal.SizeOf<T>()).ToArray();
            Decode(format, bytes, Pixels());
        }

        internal static void Decode(TextureFormat format, byte[] b, Color[] p)
        {
            int n = p.Length;
            float B(int i) => b[i] / 255f;
            float F(int i) => BitConverter.ToSingle(b, i * 4);
            for (int i = 0; i < n; i++)
                switch (format)
                {
                    case TextureFormat.R8: case TextureFormat.Alpha8:
                        if (i < b.Length) p[i] = format == TextureFormat.R8 ? new Color(B(i), 0f, 0f, 1f) : new Color(0f, 0f, 0f, B(i)); break;
                    case TextureFormat.RG16: if (2 * i + 1 < b.Length) p[i] = new Color(B(2 * i), B(2 * i + 1), 0f, 1f); break;
                    case TextureFormat.RGB24: if (3 * i + 2 < b.Length) p[i] = new Color(B(3 * i), B(3 * i + 1), B(3 * i + 2), 1f); break;
                    case TextureFormat.RGBA32: if (4 * i + 3 < b.Length) p[i] = new Color(B(4 * i), B(4 * i + 1), B(4 * i + 2), B(4 * i + 3)); break;
                    case TextureFormat.ARGB32: if (4 * i + 3 < b.Length) p[i] = new Color(B(4 * i + 1), B(4 * i + 2), B(4 * i + 3), B(4 * i)); break;
                    case TextureFormat.RFloat: if (4 * i + 3 < b.Length) p[i] = new Color(F(i), 0f, 0f, 1f); break;
                    case TextureFormat.RGFloat: if (8 * i + 7 < b.Length) p[i] = new Color(F(2 * i), F(2 * i + 1), 0f, 1f); break;
                    case TextureFormat.RGBAFloat: if (16 * i + 15 < b.Length) p[i] = new Color(F(4 * i), F(4 * i + 1), F(4 * i + 2), F(4 * i + 3)); break;
                    // Formats Unity accepts here, such as RHalf, RGBAHalf, RGB565 or BGRA32, throw
                    // in this stub instead of being decoded.
                    default: throw new NotSupportedException("The stand-in does not decode " + format + " pixel data.");
                }
        }

        // The stand-in renderer draws nothing: the frame (screen or RenderTexture.active) is opaque black.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var p = Pixels();
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && ty >= 0 && tx < m_Width && ty < m_Height) p[ty * m_Width + tx] = RenderTexture.BlankFrame;
                }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        // There is no GPU copy to upload; dropping readability frees the pixels as Unity does.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!makeNoLongerReadable) return;
            m_Readable = false;
            m_Pixels = null;
        }

        public byte[] EncodeToPNG()
        {
            var p = Pixels();
            bool alpha = format != TextureFormat.RGB24 && format != TextureFormat.R8 && format != TextureFormat.RG16 && format != TextureFormat.RFloat && format != TextureFormat.RGFloat;
            return Png.Encode(m_Width, m_Height, alpha, (x, y) => p[y * m_Width + x]);
        }
    }

    public sealed class Texture3D : Texture
    {
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            // The depth and the format are not kept, so they cannot be read back, while Unity's
            // Texture3D reports both.
            m_Width = width; m_Height = height;
            m_MipCount = MipsFor(Math.Max(width, depth), height, mipChain);
        }

        // Nothing reads a volume back: the data given is not kept.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        internal static readonly Color BlankFrame = new Color(0f, 0f, 0f, 1f);

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            // The depth-buffer size and the format are dropped here; a Unity RenderTexture keeps
            // both.
            m_Width = width; m_Height = height;
        }

        public override int width { get => m_Width; set => m_Width = value; }
        public override int height { get => m_Height; set => m_Height = value; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get => m_MipCount > 1; set => m_MipCount = MipsFor(m_Width, m_Height, value); }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// Nothing is allocated: Create always reports success and Release frees nothing, where
        /// Unity makes and frees the GPU surface.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    // PNG with 8-bit RGB or RGBA samples, rows from the top (Unity's y = 0 is the bottom row), zlib data, CRC-32 per chunk.
    internal static class Png
    {
        static uint[] s_Crc;

        internal static byte[] Encode(int w, int h, bool alpha, Func<int, int, Color> pixel)
        {
            int channels = alpha ? 4 : 3;
            var raw = new byte[h * (1 + w * channels)];
            int o = 0;
            for (int row = 0; row < h; row++)
            {
                raw[o++] = 0; // no filter
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixel(x, y);
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)w); BigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", compressed);
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            BigEndian(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte[] b, int start, int count)
        {
            if (s_Crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_Crc = t;
            }
            for (int i = start; i < start + count; i++) crc = s_Crc[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
