// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture and ImageConversion: textures keep
// their size and pixels (SetPixel, GetPixels32, Apply). Nothing is rendered: ReadPixels copies from
// the active RenderTexture (blank unless a camera cleared it) or gives opaque black for the screen.
// ImageConversion's LoadImage internal call (EngineIcalls) sizes a texture from a PNG or JPEG
// header.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum TextureFormat
{
    RGB24 = 3,
    RGBA32 = 4,
}

public enum FilterMode
{
    Point = 0,
    Bilinear = 1,
}

public enum RenderTextureFormat
{
    ARGB32 = 0,
}

public class Texture : Object
{
    internal int m_width;
    internal int m_height;
    internal FilterMode m_filterMode = FilterMode.Bilinear;

    public Texture() : base() { }

    public Texture(IntPtr ptr) : base(ptr) { }

    public int width => ((Texture)Self).m_width;

    public int height => ((Texture)Self).m_height;

    public FilterMode filterMode
    {
        get { return ((Texture)Self).m_filterMode; }
        set { ((Texture)Self).m_filterMode = value; }
    }
}

public class Texture2D : Texture
{
    internal Color32[] m_pixels = Array.Empty<Color32>();
    internal bool m_readable = true;

    static Texture2D() => EngineIcalls.Register();

    public Texture2D() : base() { }

    public Texture2D(IntPtr ptr) : base(ptr) { }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base()
    {
        Allocate(width, height);
    }

    private Texture2D Me => (Texture2D)Self;

    // A new texture's pixels: Unity leaves them undefined; here they start clear.
    internal void Allocate(int w, int h)
    {
        if (w < 0 || h < 0) throw new ArgumentException("Texture dimensions must not be negative.");
        var me = Me;
        me.m_width = w;
        me.m_height = h;
        me.m_pixels = new Color32[w * h];
    }

    private void CheckReadable()
    {
        if (!Me.m_readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
    }

    public void SetPixel(int x, int y, Color color)
    {
        var me = Me;
        CheckReadable();
        if (x < 0 || y < 0 || x >= me.m_width || y >= me.m_height) return;
        me.m_pixels[y * me.m_width + x] = color;
    }

    public Il2CppStructArray<Color32> GetPixels32()
    {
        CheckReadable();
        return Me.m_pixels;
    }

    // The pixels are the texture here; there is no GPU copy to upload to.
    public void Apply() { }

    // Copies a block of the active render target: the active RenderTexture, else the screen
    // (opaque black, as nothing is rendered).
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var me = Me;
        CheckReadable();
        RenderTexture target = RenderTexture.active;
        int w = (int)source.width, h = (int)source.height;
        for (int j = 0; j < h; j++)
        {
            int ty = destY + j;
            if (ty < 0 || ty >= me.m_height) continue;
            for (int i = 0; i < w; i++)
            {
                int tx = destX + i;
                if (tx < 0 || tx >= me.m_width) continue;
                me.m_pixels[ty * me.m_width + tx] = target != null
                    ? target.PixelAt((int)source.x + i, (int)source.y + j)
                    : new Color32(0, 0, 0, 255);
            }
        }
    }
}

public class RenderTexture : Texture
{
    private static readonly List<RenderTexture> s_pool = new List<RenderTexture>();

    internal Color32[] m_pixels = Array.Empty<Color32>();
    internal int m_depth;
    internal RenderTextureFormat m_format;
    internal bool m_inPool;

    public RenderTexture() : base() { }

    public RenderTexture(IntPtr ptr) : base(ptr) { }

    public static RenderTexture active { get; set; }

    // A released temporary of the same size and format is reused, as Unity does.
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
    {
        s_pool.RemoveAll(t => t == null);
        foreach (var t in s_pool)
        {
            if (t.m_inPool && t.m_width == width && t.m_height == height && t.m_depth == depthBuffer && t.m_format == format)
            {
                t.m_inPool = false;
                t.Clear(Color.clear);
                return t;
            }
        }
        var created = new RenderTexture { name = "TempBuffer", m_width = width, m_height = height, m_depth = depthBuffer, m_format = format };
        created.m_pixels = new Color32[width * height];
        s_pool.Add(created);
        return created;
    }

    public static void ReleaseTemporary(RenderTexture temp)
    {
        if (temp == null) return;
        var me = (RenderTexture)temp.Self;
        me.m_inPool = true;
        if (active == me) active = null;
    }

    // What a camera clearing into this target leaves: every pixel the given colour.
    internal void Clear(Color color)
    {
        var me = (RenderTexture)Self;
        Array.Fill(me.m_pixels, (Color32)color);
    }

    internal Color32 PixelAt(int x, int y)
    {
        var me = (RenderTexture)Self;
        if (x < 0 || y < 0 || x >= me.m_width || y >= me.m_height) return default;
        return me.m_pixels[y * me.m_width + x];
    }
}

internal static class ImageConversion
{
    // Unity decodes the image; the stand-in reads its size from the PNG IHDR or JPEG SOF header
    // and sizes the texture to it (the pixels are left blank).
    internal static bool LoadImage(Texture2D tex, ReadOnlySpan<byte> data, bool markNonReadable)
    {
        if (!TryReadSize(data, out int width, out int height)) return false;
        var me = (Texture2D)tex.Self;
        me.Allocate(width, height);
        me.m_readable = !markNonReadable;
        return true;
    }

    internal static bool TryReadSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        // PNG: signature, then the IHDR chunk with big-endian width and height.
        if (data.Length >= 24 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71
            && data[12] == (byte)'I' && data[13] == (byte)'H' && data[14] == (byte)'D' && data[15] == (byte)'R')
        {
            width = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16));
            height = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20));
            return width > 0 && height > 0;
        }
        // JPEG: walk the marker segments to a start-of-frame (SOF0..SOF15 but DHT, JPG, DAC).
        if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
        {
            int i = 2;
            while (i + 4 <= data.Length)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                int length = (data[i + 2] << 8) | data[i + 3];
                if (length < 2) return false;
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (i + 9 > data.Length) return false;
                    height = (data[i + 5] << 8) | data[i + 6];
                    width = (data[i + 7] << 8) | data[i + 8];
                    return width > 0 && height > 0;
                }
                i += 2 + length;
            }
        }
        return false;
    }
}
