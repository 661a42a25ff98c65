// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, Sprite and ImageConversion: pixels kept on the CPU, PNG through BigGustave (not Unity's code).
using System;
using System.IO;
using BigGustave;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGBFloat = 11, RFloat = 14, RHalf = 15, R8 = 16, BGRA32 = 20 }
public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

// What Unity throws when a script touches pixels it may not read.
public class UnityException : Exception
{
    public UnityException() { }
    public UnityException(string message) : base(message) { }
    public UnityException(string message, Exception inner) : base(message, inner) { }
}

// Rows run bottom-up: pixel (x, y) is at index y * width + x, y = 0 the bottom row.
public class Texture : Object
{
    internal int w, h;
    internal Color32[] px = new Color32[0];

    public virtual int width { get => w; set => throw new NotSupportedException("Texture.width can't be set."); }
    public virtual int height { get => h; set => throw new NotSupportedException("Texture.height can't be set."); }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    public virtual bool isReadable => false;
    public virtual int mipmapCount => 1;

    internal void Allocate(int width, int height)
    {
        w = Math.Max(width, 0); h = Math.Max(height, 0);
        px = new Color32[w * h];
    }

    // Bilinear read with Unity's texel centres (u * width - 0.5), used by GetPixelBilinear and Blit.
    internal Color Sample(float u, float v)
    {
        if (w == 0 || h == 0) return Color.clear;
        float fx = u * w - 0.5f, fy = v * h - 0.5f;
        int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
        float tx = fx - x0, ty = fy - y0;
        Color a = At(x0, y0), b = At(x0 + 1, y0), c = At(x0, y0 + 1), d = At(x0 + 1, y0 + 1);
        return Color.LerpUnclamped(Color.LerpUnclamped(a, b, tx), Color.LerpUnclamped(c, d, tx), ty);
    }

    internal Color32 At(int x, int y) => px[Wrap(y, h) * w + Wrap(x, w)];

    int Wrap(int i, int n)
    {
        switch (wrapMode)
        {
            case TextureWrapMode.Repeat: return ((i % n) + n) % n;
            case TextureWrapMode.Mirror:
                int p = ((i % (2 * n)) + 2 * n) % (2 * n);
                return p < n ? p : 2 * n - 1 - p;
            default: return Math.Clamp(i, 0, n - 1);
        }
    }

    protected internal override Object CloneObject()
    {
        var t = (Texture)base.CloneObject();
        t.px = (Color32[])px.Clone();
        return t;
    }
}

public class Texture2D : Texture
{
    bool readable = true;
    bool mips;
    static Texture2D white;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    /// <summary>
    /// linear is ignored in this stub, whose pixels carry no colour-space flag, whereas in Unity it
    /// marks the texture as holding linear rather than sRGB data.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        Allocate(width, height);
        format = textureFormat; mips = mipChain;
        // A new texture is not blank in Unity either; the stand-in starts it transparent black.
    }

    public TextureFormat format { get; private set; }
    public override bool isReadable => readable;
    public override int mipmapCount => mips ? 1 + (int)MathF.Floor(MathF.Log2(Math.Max(1, Math.Max(w, h)))) : 1;

    public static Texture2D whiteTexture => white ? white : white = Solid("UnityWhite", new Color32(255, 255, 255, 255));
    static Texture2D Solid(string name, Color32 c)
    {
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        Array.Fill(t.px, c);
        return t;
    }

    void Readable()
    {
        if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
    }

    public Color GetPixel(int x, int y) { Readable(); return At(x, y); }
    /// <summary>
    /// The mip level is ignored in these overloads because only one level of pixels is kept,
    /// whereas Unity reads the named mip level.
    /// </summary>
    public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
    public Color GetPixelBilinear(float u, float v) { Readable(); return Sample(u, v); }
    public Color GetPixelBilinear(float u, float v, int mipLevel) => GetPixelBilinear(u, v);

    public Color[] GetPixels() { Readable(); return Array.ConvertAll(px, c => (Color)c); }
    public Color[] GetPixels(int miplevel) => GetPixels();
    public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
    {
        Readable();
        var r = new Color[blockWidth * blockHeight];
        for (int j = 0; j < blockHeight; j++)
            for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = px[(y + j) * w + x + i];
        return r;
    }
    public Color32[] GetPixels32() { Readable(); return (Color32[])px.Clone(); }
    public Color32[] GetPixels32(int miplevel) => GetPixels32();

    public void SetPixel(int x, int y, Color color)
    {
        Readable();
        if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color;
    }
    public void SetPixels(Color[] colors) => SetPixels(colors, 0);
    public void SetPixels(Color[] colors, int miplevel)
    {
        Readable();
        if (colors == null || colors.Length != px.Length) throw new ArgumentException($"Texture2D.SetPixels: size of data ({colors?.Length}) does not match the texture ({w}x{h}).");
        for (int i = 0; i < px.Length; i++) px[i] = colors[i];
    }
    public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
    {
        Readable();
        for (int j = 0; j < blockHeight; j++)
            for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = colors[j * blockWidth + i];
    }
    public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
    public void SetPixels32(Color32[] colors, int miplevel)
    {
        Readable();
        if (colors == null || colors.Length != px.Length) throw new ArgumentException($"Texture2D.SetPixels32: size of data ({colors?.Length}) does not match the texture ({w}x{h}).");
        Array.Copy(colors, px, px.Length);
    }

    // The upload is a no-op; makeNoLongerReadable drops CPU access as Unity does.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        Readable();
        if (makeNoLongerReadable) readable = false;
    }

    // Copies from RenderTexture.active (rect in its pixels, bottom-up); with no active target
    // (the screen, which is not drawn) the pixels are left as they are.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        Readable();
        var rt = RenderTexture.active;
        if (!rt) return;
        int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
        for (int j = 0; j < sh; j++)
            for (int i = 0; i < sw; i++)
            {
                int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                if (x < 0 || y < 0 || x >= rt.w || y >= rt.h || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                px[dy * w + dx] = rt.px[y * rt.w + x];
            }
    }

    public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
    public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; mips = hasMipMap; return Reinitialize(width, height); }
    public bool Resize(int width, int height) => Reinitialize(width, height);
    public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

    internal void SetReadable(bool value) => readable = value;
}

public static class ImageConversion
{
    // PNG only (JPG is not decoded here): false when the bytes don't decode, as Unity returns.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex == null) throw new ArgumentNullException(nameof(tex));
        if (data == null || data.Length == 0) return false;
        Png png;
        try { png = Png.Open(data); }
        catch (Exception) { return false; }
        // The texture's format is left as it was here, whereas Unity's LoadImage switches it to
        // RGB24 for JPG or ARGB32 for PNG; the size changes in both.
        tex.Allocate(png.Width, png.Height);
        for (int y = 0; y < png.Height; y++)
            for (int x = 0; x < png.Width; x++)
            {
                var p = png.GetPixel(x, y);
                // PNG rows run top-down, Unity's bottom-up.
                tex.px[(png.Height - 1 - y) * png.Width + x] = new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
            }
        tex.SetReadable(!markNonReadable);
        return true;
    }
    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

    public static byte[] EncodeToPNG(this Texture2D tex)
    {
        if (tex == null) throw new ArgumentNullException(nameof(tex));
        if (!tex.isReadable) throw new ArgumentException($"Texture '{tex.name}' is not readable; EncodeToPNG needs a readable texture.");
        var b = PngBuilder.Create(tex.width, tex.height, true);
        for (int y = 0; y < tex.height; y++)
            for (int x = 0; x < tex.width; x++)
            {
                var c = tex.px[(tex.height - 1 - y) * tex.width + x];
                b.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
            }
        using var ms = new MemoryStream();
        b.Save(ms);
        return ms.ToArray();
    }
}

// A render target: holds pixels so Graphics.Blit can copy into it and ReadPixels read from it.
public class RenderTexture : Texture
{
    static readonly System.Collections.Generic.List<RenderTexture> pool = new();
    bool created, temporary;

    public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        Allocate(width, height);
        this.depth = depth; this.format = format; this.readWrite = readWrite;
    }

    public static RenderTexture active { get; set; }
    /// <summary>
    /// Setting the size reallocates the pixels at any time here, even after Create, whereas Unity
    /// does not allow the size of an already created render texture to change.
    /// </summary>
    public override int width { get => w; set => Allocate(value, h); }
    public override int height { get => h; set => Allocate(w, value); }
    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }
    internal RenderTextureReadWrite readWrite;
    public int antiAliasing { get; set; } = 1;
    public bool IsCreated() => created;
    public bool Create() { created = true; return true; }
    /// <summary>
    /// Create and Release only flip a flag in this stub, and the pixels stay allocated, whereas in
    /// Unity Release frees the hardware resources.
    /// </summary>
    public void Release() { created = false; }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
        RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
    {
        // Released temporaries of the same shape are handed out again, as Unity pools them.
        for (int i = 0; i < pool.Count; i++)
        {
            var r = pool[i];
            if (!r) { pool.RemoveAt(i--); continue; }
            // Only size, depth and format are matched here, so a pooled texture's readWrite and
            // antiAliasing can differ from the request, whereas Unity matches on the whole
            // description.
            if (r.w == width && r.h == height && r.depth == depthBuffer && r.format == format)
            {
                pool.RemoveAt(i);
                Array.Clear(r.px);
                return r;
            }
        }
        return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer", temporary = true, antiAliasing = antiAliasing, created = true };
    }

    public static void ReleaseTemporary(RenderTexture temp)
    {
        if (!temp || !temp.temporary || pool.Contains(temp)) return;
        if (active == temp) active = null;
        pool.Add(temp);
    }
}

public sealed class Sprite : Object
{
    Texture2D tex;
    Rect area;
    Vector2 pivotPx;
    float ppu = 100f;

    Sprite() { }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
    {
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        return new Sprite { tex = texture, area = rect, pivotPx = new Vector2(pivot.x * rect.width, pivot.y * rect.height), ppu = pixelsPerUnit };
    }
    /// <summary>
    /// extrude is ignored here, whereas Unity uses it to extend the sprite's generated mesh by that
    /// many pixels beyond its outline.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit);

    public Texture2D texture => tex;
    public Rect rect => area;
    // In pixels from the rect's bottom-left corner, as Unity reports it.
    public Vector2 pivot => pivotPx;
    public float pixelsPerUnit => ppu;
    public Bounds bounds => new(new Vector3((area.width * 0.5f - pivotPx.x) / ppu, (area.height * 0.5f - pivotPx.y) / ppu, 0f),
                                new Vector3(area.width / ppu, area.height / ppu, 0.2f));
}
