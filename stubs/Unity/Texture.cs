// Stands in for Unity's textures (Texture, Texture2D and its pixel calls). Pixels are kept in memory, rows from
// the bottom up as the engine keeps them; LoadImage decodes PNG/JPEG with NuGet StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _px;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
            _px = new Color32[Math.Max(0, width * height)];
            EngineHost.Assets.Add(this);
        }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "white" }; var p = _white._px; for (int i = 0; i < p.Length; i++) p[i] = new Color32(255, 255, 255, 255); }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = c; }
        public Color GetPixel(int x, int y) => _px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixels(Color[] c) { for (int i = 0; i < _px.Length && i < c.Length; i++) _px[i] = c[i]; }
        public void SetPixels32(Color32[] c) => Array.Copy(c, _px, Math.Min(c.Length, _px.Length));
        public Color[] GetPixels() => Array.ConvertAll(_px, p => (Color)p);
        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int w, int h) { width = w; height = h; _px = new Color32[w * h]; return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            for (int i = 0; i < _px.Length && (i + 1) * bpp <= data.Length; i++)
            {
                int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.Alpha8: _px[i] = new Color32(255, 255, 255, data[o]); break;
                    case TextureFormat.RGB24: _px[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    case TextureFormat.ARGB32: _px[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
                    case TextureFormat.BGRA32: _px[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]); break;
                    default: _px[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
                }
            }
        }

        /// <summary>Decodes PNG or JPEG bytes into this texture (size taken from the image); false if they are neither.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            width = img.Width; height = img.Height; format = TextureFormat.RGBA32;
            _px = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int o = ((height - 1 - y) * width + x) * 4;
                    _px[y * width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            return true;
        }
    }
}
