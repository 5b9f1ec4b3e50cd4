// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, their formats, Graphics, ScreenCapture, ImageConversion and UnityEngine.Rendering.AsyncGPUReadback (Unity engine).
using System;
using System.IO;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RG16 = 62, R8 = 63
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24,
        RG16 = 25, BGRA10101010_XR = 26, BGR101010_XR = 27, R16 = 28
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    /// <summary>A texture whose pixels live in memory (allocated when first touched), so copies, reads and encodes work.</summary>
    public partial class Texture : Object
    {
        internal int m_Width, m_Height;
        private Color[] m_Pixels;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal Color[] Pixels
        {
            get
            {
                int n = Math.Max(0, m_Width) * Math.Max(0, m_Height);
                if (m_Pixels == null || m_Pixels.Length != n) m_Pixels = new Color[n];
                return m_Pixels;
            }
            set => m_Pixels = value;
        }

        /// <summary>Copies src's pixels into this texture, scaling by nearest sample when the sizes differ.</summary>
        internal void CopyPixelsFrom(Texture src)
        {
            if (src == null || src.m_Width <= 0 || src.m_Height <= 0 || m_Width <= 0 || m_Height <= 0) return;
            Color[] s = src.Pixels, d = Pixels;
            if (src.m_Width == m_Width && src.m_Height == m_Height) { Array.Copy(s, d, d.Length); return; }
            for (int y = 0; y < m_Height; y++)
            {
                int sy = Math.Min(src.m_Height - 1, y * src.m_Height / m_Height);
                for (int x = 0; x < m_Width; x++)
                    d[y * m_Width + x] = s[sy * src.m_Width + Math.Min(src.m_Width - 1, x * src.m_Width / m_Width)];
            }
        }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width; m_Height = height; format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        private static Texture2D s_Black, s_White;
        public static Texture2D blackTexture => s_Black ? s_Black : (s_Black = Solid("UnityBlack", new Color(0f, 0f, 0f, 0f)));
        public static Texture2D whiteTexture => s_White ? s_White : (s_White = Solid("UnityWhite", new Color(1f, 1f, 1f, 1f)));
        private static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            Color[] p = t.Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = c;
            return t;
        }

        internal void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Pixels[y * m_Width + x] = color;
        }

        /// <summary>Bilinear sample at normalized (u, v), wrapping or clamping by wrapMode.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            if (m_Width <= 0 || m_Height <= 0) return new Color(0f, 0f, 0f, 0f);
            float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color c00 = Texel(x0, y0), c10 = Texel(x0 + 1, y0), c01 = Texel(x0, y0 + 1), c11 = Texel(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(c00, c10, fx), Color.Lerp(c01, c11, fx), fy);
        }
        private Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Math.Clamp(x, 0, m_Width - 1); y = Math.Clamp(y, 0, m_Height - 1); }
            return Pixels[y * m_Width + x];
        }

        /// <summary>Uploads to the GPU in Unity; the pixels here are already where readers look.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }


        /// <summary>Reads a block of the active render target (the screen, which is black, when none is active) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>
        /// Unity reports an error when the rectangle reaches outside the active target. Here those
        /// pixels are read as opaque black, like the screen, and recalculateMipMaps is ignored
        /// because no mip levels exist.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture src = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int px = sx + x, py = sy + y;
                    Color c = new Color(0f, 0f, 0f, 1f);
                    if (src != null && px >= 0 && py >= 0 && px < src.m_Width && py < src.m_Height) c = src.Pixels[py * src.m_Width + px];
                    SetPixel(destX + x, destY + y, c);
                }
        }

        // ---- raw data in the texture's format ----
        private int BytesPerPixel
        {
            get
            {
                switch (format)
                {
                    case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                    case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: case TextureFormat.RGB565: case TextureFormat.R16:
                    case TextureFormat.RHalf: case TextureFormat.RG16: return 2;
                    case TextureFormat.RGB24: return 3;
                    case TextureFormat.RGHalf: case TextureFormat.RFloat: return 4;
                    case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: return 8;
                    case TextureFormat.RGBAFloat: return 16;
                    default: return 4;
                }
            }
        }

        /// <summary>
        /// Only the top level is encoded, even when the constructor asked for a mip chain. Unity's
        /// raw data also holds every mip level after the top one.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            Color[] p = Pixels;
            int bpp = BytesPerPixel;
            var data = new byte[p.Length * bpp];
            for (int i = 0; i < p.Length; i++) EncodeTexel(p[i], data, i * bpp);
            return data;
        }
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            Color[] p = Pixels;
            if (data == null || data.Length < p.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < p.Length; i++) p[i] = DecodeTexel(data, i * bpp);
        }
        public void LoadRawTextureData(NativeArray<byte> data) => LoadRawTextureData(data.ToArray());

        private static byte B(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);
        private static float F(byte b) => b / 255f;

        private void EncodeTexel(Color c, byte[] d, int o)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: d[o] = B(c.a); break;
                case TextureFormat.R8: d[o] = B(c.r); break;
                case TextureFormat.RG16: d[o] = B(c.r); d[o + 1] = B(c.g); break;
                case TextureFormat.R16: BitConverter.TryWriteBytes(d.AsSpan(o), (ushort)Math.Clamp((int)Math.Round(c.r * 65535f), 0, 65535)); break;
                case TextureFormat.RGB24: d[o] = B(c.r); d[o + 1] = B(c.g); d[o + 2] = B(c.b); break;
                case TextureFormat.ARGB32: d[o] = B(c.a); d[o + 1] = B(c.r); d[o + 2] = B(c.g); d[o + 3] = B(c.b); break;
                case TextureFormat.BGRA32: d[o] = B(c.b); d[o + 1] = B(c.g); d[o + 2] = B(c.r); d[o + 3] = B(c.a); break;
                case TextureFormat.RHalf: BitConverter.TryWriteBytes(d.AsSpan(o), (Half)c.r); break;
                case TextureFormat.RGHalf: BitConverter.TryWriteBytes(d.AsSpan(o), (Half)c.r); BitConverter.TryWriteBytes(d.AsSpan(o + 2), (Half)c.g); break;
                case TextureFormat.RGBAHalf: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(d.AsSpan(o + 2 * k), (Half)c[k]); break;
                case TextureFormat.RFloat: BitConverter.TryWriteBytes(d.AsSpan(o), c.r); break;
                case TextureFormat.RGFloat: BitConverter.TryWriteBytes(d.AsSpan(o), c.r); BitConverter.TryWriteBytes(d.AsSpan(o + 4), c.g); break;
                case TextureFormat.RGBAFloat: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(d.AsSpan(o + 4 * k), c[k]); break;
                case TextureFormat.RGB565:
                {
                    int v = (Math.Clamp((int)Math.Round(c.r * 31f), 0, 31) << 11) | (Math.Clamp((int)Math.Round(c.g * 63f), 0, 63) << 5) | Math.Clamp((int)Math.Round(c.b * 31f), 0, 31);
                    BitConverter.TryWriteBytes(d.AsSpan(o), (ushort)v); break;
                }
                case TextureFormat.ARGB4444: case TextureFormat.RGBA4444:
                {
                    int a = (int)Math.Round(c.a * 15f), r = (int)Math.Round(c.r * 15f), g = (int)Math.Round(c.g * 15f), b = (int)Math.Round(c.b * 15f);
                    int v = format == TextureFormat.ARGB4444 ? (a << 12) | (r << 8) | (g << 4) | b : (r << 12) | (g << 8) | (b << 4) | a;
                    BitConverter.TryWriteBytes(d.AsSpan(o), (ushort)v); break;
                }
                default: d[o] = B(c.r); d[o + 1] = B(c.g); d[o + 2] = B(c.b); d[o + 3] = B(c.a); break;
            }
        }

        private Color DecodeTexel(byte[] d, int o)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: return new Color(0f, 0f, 0f, F(d[o]));
                case TextureFormat.R8: return new Color(F(d[o]), 0f, 0f, 1f);
                case TextureFormat.RG16: return new Color(F(d[o]), F(d[o + 1]), 0f, 1f);
                case TextureFormat.R16: return new Color(BitConverter.ToUInt16(d, o) / 65535f, 0f, 0f, 1f);
                case TextureFormat.RGB24: return new Color(F(d[o]), F(d[o + 1]), F(d[o + 2]), 1f);
                case TextureFormat.ARGB32: return new Color(F(d[o + 1]), F(d[o + 2]), F(d[o + 3]), F(d[o]));
                case TextureFormat.BGRA32: return new Color(F(d[o + 2]), F(d[o + 1]), F(d[o]), F(d[o + 3]));
                case TextureFormat.RHalf: return new Color((float)BitConverter.ToHalf(d, o), 0f, 0f, 1f);
                case TextureFormat.RGHalf: return new Color((float)BitConverter.ToHalf(d, o), (float)BitConverter.ToHalf(d, o + 2), 0f, 1f);
                case TextureFormat.RGBAHalf: return new Color((float)BitConverter.ToHalf(d, o), (float)BitConverter.ToHalf(d, o + 2), (float)BitConverter.ToHalf(d, o + 4), (float)BitConverter.ToHalf(d, o + 6));
                case TextureFormat.RFloat: return new Color(BitConverter.ToSingle(d, o), 0f, 0f, 1f);
                case TextureFormat.RGFloat: return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), 0f, 1f);
                case TextureFormat.RGBAFloat: return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12));
                case TextureFormat.RGB565:
                {
                    int v = BitConverter.ToUInt16(d, o);
                    return new Color(((v >> 11) & 31) / 31f, ((v >> 5) & 63) / 63f, (v & 31) / 31f, 1f);
                }
                case TextureFormat.ARGB4444: case TextureFormat.RGBA4444:
                {
                    int v = BitConverter.ToUInt16(d, o);
                    float n0 = ((v >> 12) & 15) / 15f, n1 = ((v >> 8) & 15) / 15f, n2 = ((v >> 4) & 15) / 15f, n3 = (v & 15) / 15f;
                    return format == TextureFormat.ARGB4444 ? new Color(n1, n2, n3, n0) : new Color(n0, n1, n2, n3);
                }
                default: return new Color(F(d[o]), F(d[o + 1]), F(d[o + 2]), F(d[o + 3]));
            }
        }

        // ---- image files ----
        /// <summary>Rows top-down, 8-bit RGBA, as image files hold them (Unity's rows run bottom-up).</summary>
        internal byte[] ToRgba8TopDown(bool alpha)
        {
            Color[] p = Pixels;
            int comps = alpha ? 4 : 3;
            var data = new byte[m_Width * m_Height * comps];
            for (int y = 0; y < m_Height; y++)
            {
                int row = (m_Height - 1 - y) * m_Width * comps;
                for (int x = 0; x < m_Width; x++)
                {
                    Color c = p[y * m_Width + x];
                    int o = row + x * comps;
                    data[o] = B(c.r); data[o + 1] = B(c.g); data[o + 2] = B(c.b);
                    if (alpha) data[o + 3] = B(c.a);
                }
            }
            return data;
        }

        /// <summary>Replaces size and pixels with those of a PNG or JPG file's bytes; false if they are not an image.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable. Unity drops the CPU-side copy
        /// when it is true.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            m_Width = img.Width; m_Height = img.Height;
            if (format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32) format = TextureFormat.RGBA32;
            Pixels = null;
            Color[] p = Pixels;
            for (int y = 0; y < m_Height; y++)
                for (int x = 0; x < m_Width; x++)
                {
                    int o = ((m_Height - 1 - y) * m_Width + x) * 4;
                    p[y * m_Width + x] = new Color(F(img.Data[o]), F(img.Data[o + 1]), F(img.Data[o + 2]), F(img.Data[o + 3]));
                }
            return true;
        }
    }

    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.ToRgba8TopDown(true), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(tex.ToRgba8TopDown(false), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data, false);
    }

    public partial class RenderTexture : Texture
    {
        private bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderBuffer colorBuffer => new RenderBuffer(this);

        /// <summary>The target that ReadPixels reads from; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; Pixels = null; }
        public bool IsCreated() => m_Created;

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        /// <summary>
        /// Each call builds a new texture and ignores readWrite. Unity instead hands back a pooled
        /// temporary texture that matches the request when one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        /// <summary>
        /// The texture is destroyed at once here. Unity returns it to the temporary pool for later
        /// GetTemporary calls.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            temp.Release();
            DestroyImmediate(temp);
        }
    }

    public partial struct RenderBuffer
    {
        internal readonly RenderTexture owner;
        internal RenderBuffer(RenderTexture owner) { this.owner = owner; }
    }

    public static partial class Graphics
    {
        /// <summary>No shading happens here: the source's pixels are copied to the destination (nothing when it is the screen).</summary>
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.CopyPixelsFrom(source); }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, Material mat) { }
    }

    public static partial class ScreenCapture
    {
        /// <summary>Nothing is drawn, so the capture is a black opaque texture of the screen's size.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);
            Color[] p = tex.Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0f, 0f, 0f, 1f);
            return tex;
        }
    }
}

namespace UnityEngine.Rendering
{
    public partial struct AsyncGPUReadbackRequest
    {
        private readonly byte[] m_Data;
        internal AsyncGPUReadbackRequest(byte[] data) { m_Data = data; }
        /// <summary>
        /// The request here is already complete when it is made, so this returns at once.
        /// </summary>
        public void WaitForCompletion() { }
        /// <summary>
        /// layer is ignored because only one layer's bytes are kept. In Unity it selects which
        /// layer of the readback to return.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            T[] arr = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(m_Data ?? Array.Empty<byte>()).ToArray();
            return new NativeArray<T>(arr);
        }
    }

    public static partial class AsyncGPUReadback
    {
        /// <summary>Reads the texture's pixels at once, laid out in its format (RG floats for RGFloat, 8-bit RGBA otherwise...).</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback)
        {
            if (src == null) return new AsyncGPUReadbackRequest(null);
            // mipIndex is ignored, and the pixels are read at the source's full size. Unity reads
            // the requested mip level.
            var tmp = new Texture2D(src.width, src.height, ReadbackFormat(src), false);
            tmp.CopyPixelsFrom(src);
            var req = new AsyncGPUReadbackRequest(tmp.GetRawTextureData());
            Object.DestroyImmediate(tmp);
            // The callback runs before Request returns. Unity calls it on a later frame, once the
            // GPU copy has finished, so here code that waits a frame for the callback sees it done
            // already.
            callback?.Invoke(req);
            return req;
        }

        private static TextureFormat ReadbackFormat(Texture src)
        {
            if (src is Texture2D t2) return t2.format;
            if (src is RenderTexture rt)
                switch (rt.format)
                {
                    case RenderTextureFormat.RGFloat: return TextureFormat.RGFloat;
                    case RenderTextureFormat.RFloat: return TextureFormat.RFloat;
                    case RenderTextureFormat.RGHalf: return TextureFormat.RGHalf;
                    case RenderTextureFormat.RHalf: return TextureFormat.RHalf;
                    case RenderTextureFormat.ARGBHalf: return TextureFormat.RGBAHalf;
                    case RenderTextureFormat.ARGBFloat: return TextureFormat.RGBAFloat;
                    case RenderTextureFormat.R8: return TextureFormat.R8;
                    case RenderTextureFormat.RG16: return TextureFormat.RG16;
                    case RenderTextureFormat.BGRA32: return TextureFormat.BGRA32;
                }
            return TextureFormat.RGBA32;
        }
    }
}
