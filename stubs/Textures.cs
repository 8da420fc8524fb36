/*
 * Stand-in for Unity's textures and graphics (UnityEngine.CoreModule and ImageConversionModule):
 * Texture2D keeps real pixel data in pinned memory, bottom row first as in the engine, in RGBA32
 * or block-compressed DXT1/DXT5 with a mip chain; LoadImage decodes PNG with StbImageSharp and
 * EncodeToPNG writes it with StbImageWriteSharp. RenderTexture, Graphics, Sprite, Material and
 * Shader cover the calls the plug-in makes. Nothing is drawn on a screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, ETC_RGB4 = 34, ETC2_RGBA8 = 47, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4Crunched = 64, ETC2_RGBA8Crunched = 65 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public virtual bool isReadable => true;
        /// <summary>Level 0 as RGBA bytes, bottom row first.</summary>
        internal virtual byte[] Rgba() { return new byte[width * height * 4]; }
    }

    public sealed class Texture2D : Texture
    {
        byte[] data = Array.Empty<byte>();
        int levels = 1;
        bool readable = true;
        public TextureFormat format { get; private set; }
        public bool isDataSRGB { get; private set; } = true;
        public override int mipmapCount => levels;
        public override bool isReadable => readable;
        public override GraphicsFormat graphicsFormat => Formats.ToGraphics(format, isDataSRGB);

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain ? Formats.FullChain(width, height) : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear) { Init(width, height, format, Math.Max(1, mipCount), !linear); }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            Init(width, height, Formats.ToTexture(format), (flags & TextureCreationFlags.MipChain) != 0 ? Formats.FullChain(width, height) : 1, Formats.IsSrgb(format));
        }
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags) { Init(width, height, Formats.ToTexture(format), Math.Max(1, mipCount), Formats.IsSrgb(format)); }

        void Init(int w, int h, TextureFormat f, int mips, bool srgb)
        {
            width = w; height = h; format = f; levels = mips; isDataSRGB = srgb;
            data = GC.AllocateArray<byte>((int)Formats.Size(f, w, h, mips), pinned: true);
        }

        public bool Reinitialize(int w, int h, GraphicsFormat f, bool hasMipMap) { Init(w, h, Formats.ToTexture(f), hasMipMap ? Formats.FullChain(w, h) : 1, Formats.IsSrgb(f)); return true; }

        public unsafe Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : unmanaged
        {
            fixed (byte* p = data) return new Unity.Collections.NativeArray<T>(p, data.Length / sizeof(T));
        }
        public byte[] GetRawTextureData() { return (byte[])data.Clone(); }
        public void LoadRawTextureData(byte[] bytes) { if (bytes.Length < data.Length) throw new UnityException("LoadRawTextureData: not enough data provided"); Buffer.BlockCopy(bytes, 0, data, 0, data.Length); }

        public Color32[] GetPixels32() { return GetPixels32(0); }
        public Color32[] GetPixels32(int level)
        {
            byte[] rgba = Level(level, out int w, out int h);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            return px;
        }
        public void SetPixels32(Color32[] colors) { SetPixels32(0, 0, width, height, colors); }
        public void SetPixels32(int x, int y, int w, int h, Color32[] colors)
        {
            // Only RGBA32 and ARGB32 pass this check, and both are written in RGBA byte order;
            // Unity also accepts other uncompressed formats such as RGB24 and Alpha8, and lays
            // ARGB32 out with alpha first.
            Uncompressed();
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    Color32 c = colors[row * w + col];
                    int o = ((y + row) * width + x + col) * 4;
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a;
                }
        }
        public void SetPixel(int x, int y, Color color) { SetPixels32(x, y, 1, 1, new Color32[] { color }); }
        /// <summary>
        /// Coordinates are not clamped or wrapped here, so one outside the texture reads another
        /// pixel or throws; Unity applies the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { byte[] rgba = Rgba(); int o = (y * width + x) * 4; return new Color32(rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3]); }
        void Uncompressed() { if (format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32) throw new UnityException("Unsupported texture format - needs to be RGBA32 for SetPixels"); }

        /// <summary>Rebuilds the mip chain of an RGBA32 texture by averaging 2x2 blocks.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded, and only RGBA32 mips are rebuilt; marking the texture no longer
            // readable only changes isReadable, so GetPixels32 still returns pixels where Unity
            // would report that the texture is not readable.
            if (updateMipmaps && levels > 1 && format == TextureFormat.RGBA32)
            {
                int w = width, h = height, src = 0;
                for (int l = 1; l < levels; l++)
                {
                    int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2), dst = src + w * h * 4;
                    for (int y = 0; y < nh; y++)
                        for (int x = 0; x < nw; x++)
                            for (int c = 0; c < 4; c++)
                            {
                                int x2 = Math.Min(x * 2 + 1, w - 1), y2 = Math.Min(y * 2 + 1, h - 1);
                                int sum = data[src + ((y * 2) * w + x * 2) * 4 + c] + data[src + ((y * 2) * w + x2) * 4 + c]
                                        + data[src + (y2 * w + x * 2) * 4 + c] + data[src + (y2 * w + x2) * 4 + c];
                                data[dst + (y * nw + x) * 4 + c] = (byte)((sum + 2) / 4);
                            }
                    src = dst; w = nw; h = nh;
                }
            }
            if (makeNoLongerReadable) readable = false;
        }

        internal bool Load(byte[] png, bool markNonReadable)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(png, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // A failed decode returns false and leaves the texture untouched, whereas Unity
            // replaces it with a small placeholder image; a decoded image is always stored here as
            // RGBA32.
            Init(img.Width, img.Height, TextureFormat.RGBA32, levels > 1 ? Formats.FullChain(img.Width, img.Height) : 1, isDataSRGB);
            Formats.FlipRows(img.Data, 0, data, img.Width, img.Height);
            Apply(true, markNonReadable);
            return true;
        }

        public byte[] EncodeToPNG()
        {
            byte[] top = new byte[width * height * 4];
            Formats.FlipRows(Rgba(), 0, top, width, height);
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(top, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        /// <summary>Copies from the active RenderTexture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // recalculateMipMaps is ignored and the copy goes into level 0 without bounds checks;
            // with no active RenderTexture this throws, where Unity reads from the screen.
            Texture rt = RenderTexture.active;
            byte[] src = rt.Rgba();
            for (int y = 0; y < (int)source.height; y++)
                Buffer.BlockCopy(src, (((int)source.y + y) * rt.width + (int)source.x) * 4, data, ((destY + y) * width + destX) * 4, (int)source.width * 4);
        }

        internal override byte[] Rgba() { return Level(0, out _, out _); }
        byte[] Level(int level, out int w, out int h)
        {
            long offset = Formats.Size(format, width, height, level);
            w = Math.Max(1, width >> level); h = Math.Max(1, height >> level);
            return Formats.Decode(format, data, (int)offset, w, h);
        }
        internal byte[] Raw => data;
        internal void CopyFrom(Texture2D src) { Init(src.width, src.height, src.format, src.levels, src.isDataSRGB); Buffer.BlockCopy(src.data, 0, data, 0, data.Length); }
        internal void SetRgba(byte[] rgba) { Buffer.BlockCopy(rgba, 0, data, 0, Math.Min(rgba.Length, data.Length)); Apply(true); }
    }

    public sealed class RenderTexture : Texture
    {
        internal byte[] Pixels;
        public static RenderTexture active { get; set; }
        RenderTexture(int w, int h) { width = w; height = h; Pixels = new byte[w * h * 4]; }
        /// <summary>
        /// Each call makes a new render texture and ignores depth, format and readWrite; Unity
        /// hands back pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return new RenderTexture(w, h); }
        public static void ReleaseTemporary(RenderTexture rt) { Destroy(rt); }
        internal override byte[] Rgba() { return Pixels; }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture into a render texture, scaling by nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity makes dest the active render target after a Blit; this stub leaves
            // RenderTexture.active unchanged.
            byte[] src = source.Rgba();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    Buffer.BlockCopy(src, ((y * source.height / dest.height) * source.width + x * source.width / dest.width) * 4, dest.Pixels, (y * dest.width + x) * 4, 4);
        }

        /// <summary>Copies all the data of a texture of the same size, format and mip count.</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            // Both arguments must be Texture2D here, so a RenderTexture throws an invalid cast,
            // although Unity's CopyTexture accepts render textures.
            var s = (Texture2D)src; var d = (Texture2D)dst;
            if (s.width != d.width || s.height != d.height || s.format != d.format || s.mipmapCount != d.mipmapCount)
                throw new UnityException("Graphics.CopyTexture called with mismatching texture sizes or formats");
            Buffer.BlockCopy(s.Raw, 0, d.Raw, 0, d.Raw.Length);
        }

        /// <summary>Copies pixels between textures of the same size into an uncompressed destination.</summary>
        public static bool ConvertTexture(Texture src, Texture dst)
        {
            var d = dst as Texture2D;
            if (d == null || GraphicsFormatUtility.IsCompressedFormat(d.graphicsFormat) || src.width != d.width || src.height != d.height) return false;
            d.SetRgba(src.Rgba());
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) { return tex.Load(data, markNonReadable); }
        public static bool LoadImage(this Texture2D tex, byte[] data) { return tex.Load(data, false); }
    }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's lower left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Shader : Object
    {
        internal static readonly Dictionary<string, Color> Globals = new Dictionary<string, Color>();
        public static void SetGlobalColor(string name, Color c) { Globals[name] = c; }
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; textures["_MainTex"] = null; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; foreach (var kv in source.textures) textures[kv.Key] = kv.Value; }
        public Texture mainTexture
        {
            get => textures.TryGetValue("_MainTex", out Texture t) ? t : null;
            [MethodImpl(MethodImplOptions.NoInlining)] set => textures["_MainTex"] = value;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture t) ? t : null; }
        /// <summary>
        /// The answer depends on the stored textures rather than on the shader: _MainTex and _Color
        /// always count, as does any name passed to SetTexture.
        /// </summary>
        public bool HasProperty(string name) { return textures.ContainsKey(name) || name == "_Color"; }
    }

    /// <summary>Sizes and pixel decoding of the formats the stand-in textures hold.</summary>
    internal static class Formats
    {
        internal static bool Block(TextureFormat f) { return f != TextureFormat.RGBA32 && f != TextureFormat.ARGB32; }
        internal static int BlockBytes(TextureFormat f) { return f == TextureFormat.DXT1 || f == TextureFormat.DXT1Crunched || f == TextureFormat.ETC_RGB4 || f == TextureFormat.ETC_RGB4Crunched ? 8 : 16; }
        internal static int FullChain(int w, int h) { int n = 1; while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; } return n; }
        internal static long Size(TextureFormat f, int w, int h, int levels)
        {
            long total = 0;
            for (int l = 0; l < levels; l++)
            {
                total += Block(f) ? (long)((w + 3) / 4) * ((h + 3) / 4) * BlockBytes(f) : (long)w * h * 4;
                w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
            }
            return total;
        }
        internal static bool IsSrgb(GraphicsFormat g) { return g.ToString().EndsWith("SRGB"); }
        internal static TextureFormat ToTexture(GraphicsFormat g)
        {
            switch (g)
            {
                case GraphicsFormat.RGBA_DXT1_SRGB: case GraphicsFormat.RGBA_DXT1_UNorm: return TextureFormat.DXT1;
                case GraphicsFormat.RGBA_DXT5_SRGB: case GraphicsFormat.RGBA_DXT5_UNorm: return TextureFormat.DXT5;
                default: return TextureFormat.RGBA32;
            }
        }
        internal static GraphicsFormat ToGraphics(TextureFormat f, bool srgb)
        {
            switch (f)
            {
                case TextureFormat.DXT1: case TextureFormat.DXT1Crunched: return srgb ? GraphicsFormat.RGBA_DXT1_SRGB : GraphicsFormat.RGBA_DXT1_UNorm;
                case TextureFormat.DXT5: case TextureFormat.DXT5Crunched: return srgb ? GraphicsFormat.RGBA_DXT5_SRGB : GraphicsFormat.RGBA_DXT5_UNorm;
                case TextureFormat.ETC_RGB4: case TextureFormat.ETC_RGB4Crunched: case TextureFormat.ETC2_RGBA8: case TextureFormat.ETC2_RGBA8Crunched: return GraphicsFormat.RGBA_ETC2_SRGB;
                default: return srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }
        internal static void FlipRows(byte[] src, int offset, byte[] dst, int w, int h)
        {
            for (int y = 0; y < h; y++) Buffer.BlockCopy(src, offset + y * w * 4, dst, (h - 1 - y) * w * 4, w * 4);
        }

        /// <summary>One mip level as RGBA bytes; DXT1 and DXT5 blocks are decoded.</summary>
        internal static byte[] Decode(TextureFormat f, byte[] data, int offset, int w, int h)
        {
            var rgba = new byte[w * h * 4];
            if (!Block(f)) { Buffer.BlockCopy(data, offset, rgba, 0, rgba.Length); return rgba; }
            int bw = (w + 3) / 4, bb = BlockBytes(f);
            bool bc3 = bb == 16;
            var colors = new byte[16];
            for (int by = 0; by < (h + 3) / 4; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int b = offset + (by * bw + bx) * bb, c = bc3 ? b + 8 : b;
                    int c0 = data[c] | data[c + 1] << 8, c1 = data[c + 2] | data[c + 3] << 8;
                    Rgb565(c0, colors, 0); Rgb565(c1, colors, 4);
                    for (int k = 0; k < 3; k++)
                    {
                        if (c0 > c1 || bc3) { colors[8 + k] = (byte)((2 * colors[k] + colors[4 + k]) / 3); colors[12 + k] = (byte)((colors[k] + 2 * colors[4 + k]) / 3); }
                        else { colors[8 + k] = (byte)((colors[k] + colors[4 + k]) / 2); colors[12 + k] = 0; }
                    }
                    colors[3] = colors[7] = colors[11] = 255; colors[15] = (byte)(c0 > c1 || bc3 ? 255 : 0);
                    uint idx = (uint)(data[c + 4] | data[c + 5] << 8 | data[c + 6] << 16 | data[c + 7] << 24);
                    ulong aidx = 0; int a0 = 255, a1 = 255;
                    if (bc3) { a0 = data[b]; a1 = data[b + 1]; for (int k = 0; k < 6; k++) aidx |= (ulong)data[b + 2 + k] << (8 * k); }
                    for (int p = 0; p < 16; p++)
                    {
                        int x = bx * 4 + p % 4, y = by * 4 + p / 4;
                        if (x >= w || y >= h) continue;
                        int o = (y * w + x) * 4, ci = (int)(idx >> (2 * p) & 3) * 4;
                        rgba[o] = colors[ci]; rgba[o + 1] = colors[ci + 1]; rgba[o + 2] = colors[ci + 2]; rgba[o + 3] = colors[ci + 3];
                        if (bc3) rgba[o + 3] = Alpha(a0, a1, (int)(aidx >> (3 * p) & 7));
                    }
                }
            return rgba;
        }
        static void Rgb565(int c, byte[] o, int at) { o[at] = (byte)((c >> 11 & 31) * 255 / 31); o[at + 1] = (byte)((c >> 5 & 63) * 255 / 63); o[at + 2] = (byte)((c & 31) * 255 / 31); }
        static byte Alpha(int a0, int a1, int i)
        {
            if (i == 0) return (byte)a0;
            if (i == 1) return (byte)a1;
            if (a0 > a1) return (byte)(((8 - i) * a0 + (i - 1) * a1) / 7);
            if (i == 6) return 0;
            if (i == 7) return 255;
            return (byte)(((6 - i) * a0 + (i - 1) * a1) / 5);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101, RGBA_ETC2_SRGB = 136 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, DontUploadUponCreate = 1024 }
    public static class GraphicsFormatUtility
    {
        public static bool IsCompressedFormat(GraphicsFormat f) { return f != GraphicsFormat.R8G8B8A8_SRGB && f != GraphicsFormat.R8G8B8A8_UNorm && f != GraphicsFormat.None; }
    }
}

namespace Unity.Collections
{
    public unsafe struct NativeArray<T> where T : unmanaged
    {
        internal readonly void* Ptr;
        public int Length { get; }
        internal NativeArray(void* ptr, int length) { Ptr = ptr; Length = length; }
        /// <summary>
        /// No index is bounds-checked here, while Unity's safety checks, when enabled, throw on an
        /// out-of-range index.
        /// </summary>
        public T this[int i] { get => ((T*)Ptr)[i]; set => ((T*)Ptr)[i] = value; }
        public T[] ToArray() { var a = new T[Length]; for (int i = 0; i < Length; i++) a[i] = this[i]; return a; }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(Unity.Collections.NativeArray<T> a) where T : unmanaged { return a.Ptr; }
    }
}
