// Stand-in for the Unity engine's textures, sprites and image conversion: the engine cannot be had here,
// and nothing is drawn. A texture keeps its size, settings and the pixels set on it; LoadImage reads a
// PNG's size from its header (the pixels are not decoded) and EncodeToPNG writes a real PNG of the kept
// pixels. Render targets and screen captures stay blank, since nothing renders.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        [SerializeField] internal int width_, height_;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public int width => width_;
        public int height => height_;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        /// <summary>The pixels row by row from the bottom; null until some are set (then the texture is clear).</summary>
        [SerializeField] Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { width_ = width; height_ = height; this.format = format; }
        Texture2D() { }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                var c = new Color[16]; for (int i = 0; i < 16; i++) c[i] = Color.white;
                white.SetPixels(c);
                return white;
            }
        }

        Color[] Pixels => pixels ?? (pixels = new Color[width_ * height_]);
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length != width_ * height_) throw new ArgumentException("Array size must be at least width*height"); pixels = (Color[])colors.Clone(); }
        public Color GetPixel(int x, int y) => Pixels[Wrap(y, height_) * width_ + Wrap(x, width_)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width_ && y < height_) Pixels[y * width_ + x] = c; }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1);
        /// <summary>Bilinear sample at normalized coordinates (0..1 across the texture).</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            if (width_ == 0 || height_ == 0) return Color.clear;
            float x = u * width_ - .5f, y = v * height_ - .5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y); float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>Copies from the active render target: nothing is rendered, so the area reads clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }
        /// <summary>Takes the size from a PNG's header (IHDR) and clears the pixels; false for data that is not a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || Encoding.ASCII.GetString(data, 1, 3) != "PNG" || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            width_ = BigEndian(data, 16); height_ = BigEndian(data, 20); pixels = null;
            return true;
        }
        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];

        /// <summary>A PNG (8-bit RGBA, top row first) of the kept pixels.</summary>
        internal byte[] Png()
        {
            var raw = new MemoryStream();
            for (int y = height_ - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width_; x++) { Color32 c = Pixels[y * width_ + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var head = new byte[13]; Put(head, 0, (uint)width_); Put(head, 4, (uint)height_); head[8] = 8; head[9] = 6;
            Chunk(png, "IHDR", head); Chunk(png, "IDAT", Zlib(raw.ToArray())); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Put(byte[] d, int i, uint v) { d[i] = (byte)(v >> 24); d[i + 1] = (byte)(v >> 16); d[i + 2] = (byte)(v >> 8); d[i + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[data.Length + 12]; Put(b, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4); Array.Copy(data, 0, b, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++) { crc ^= b[i]; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            Put(b, b.Length - 4, ~crc); s.Write(b, 0, b.Length);
        }
        static byte[] Zlib(byte[] data)
        {
            var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Fastest, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0; foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            var sum = new byte[4]; Put(sum, 0, b << 16 | a); z.Write(sum, 0, 4);
            return z.ToArray();
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Png();
        /// <summary>There is no JPEG encoder here: the pixels are written as a PNG (nothing is rendered into them anyway).</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => tex.Png();
    }

    public class RenderTexture : Texture
    {
        public int depth;
        public RenderTexture(int width, int height, int depth) { width_ = width; height_ = height; this.depth = depth; }
        RenderTexture() { }
        /// <summary>The render target ReadPixels reads from (null: the screen).</summary>
        public static RenderTexture active { get; set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture ? texture.name : "" };
    }

    /// <summary>Nothing renders, so a capture writes no file and a captured texture is a clear screen-sized one.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }
}
