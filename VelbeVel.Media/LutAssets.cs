/*
 * Turns a LUT id into a file path, loads the table once and caches it, and applies it per pixel to
 * bitmaps. Get resolves the path through PathFor, reads a .cube text file or a PNG strip through
 * Load, and stores the result, null included, in a shared cache. Apply then runs each pixel
 * through an optional colour matrix and LutTable.Sample.
 */
using VelbeVel.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace VelbeVel.Media;

/// <summary>3D LUT (assets/luts/*.png so sirkou n*n a vyskou n, alebo .cube), cache per id.</summary>
public static class LutAssets
{
    private static readonly Dictionary<string, LutTable?> _cache = new();

    public static string? PathFor(string id)
    {
        // The text after the seven-character "custom:" prefix is used directly as the file path.
        if (id.StartsWith("custom:", StringComparison.Ordinal)) return id[7..];
        return Lut.ById(id) != null ? Path.Combine(MediaAssets.AssetsDir, "luts", id + ".png") : null;
    }

    public static LutTable? Get(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Loading happens inside the lock, so each id is loaded at most once; callers for other
        // ids wait meanwhile.
        lock (_cache)
        {
            if (_cache.TryGetValue(id, out var t)) return t;
            // A missing file or a load exception is cached as null and is not retried for that id.
            try { t = Load(PathFor(id)); } catch { t = null; }
            return _cache[id] = t;
        }
    }

    private static LutTable? Load(string? path)
    {
        if (path == null || !File.Exists(path)) return null;
        if (path.EndsWith(".cube", StringComparison.OrdinalIgnoreCase)) return LutTable.ParseCube(File.ReadAllText(path));
        using var bmp = SKBitmap.Decode(path);
        if (bmp == null) return null;
        int n = bmp.Height;
        // The strip must be exactly n*n wide; for example, a 16-high image must be 256 wide, which
        // gives 16*16*16*3 = 12288 bytes.
        if (bmp.Width != n * n) return null;
        var data = new byte[n * n * n * 3];
        // The loop reads bytes 0..2 as B, G, R, so other formats are copied to Bgra8888 first; the
        // finally disposes that copy.
        var conv = bmp.ColorType == SKColorType.Bgra8888 ? null : bmp.Copy(SKColorType.Bgra8888);
        try
        {
            var src = conv ?? bmp;
            unsafe
            {
                byte* p = (byte*)src.GetPixels();
                int rb = src.RowBytes;
                for (int blue = 0; blue < n; blue++)
                    for (int tile = 0; tile < n * n; tile++)
                    {
                        byte* q = p + blue * rb + tile * 4;
                        // The row index is the slowest-varying index in data, and each entry is
                        // stored as R, G, B.
                        int o = (blue * n * n + tile) * 3;
                        data[o] = q[2]; data[o + 1] = q[1]; data[o + 2] = q[0];
                    }
            }
            return new LutTable(data, n);
        }
        finally { conv?.Dispose(); }
    }

    /// <summary>LUT nad bitmapou s volitelnou farebnou maticou (pred LUT). Premultiplied vstup sa pred LUT odnasobi alfou a vystup sa znova prenasobi; alfa ostava.</summary>
    public static unsafe SKBitmap Apply(SKBitmap src, LutTable lut, float strength, float[]? matrix)
    {
        // Unpremul input keeps Unpremul output; every other alpha type writes Premul.
        var dst = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, src.AlphaType == SKAlphaType.Unpremul ? SKAlphaType.Unpremul : SKAlphaType.Premul);
        byte* sp = (byte*)src.GetPixels(), dp = (byte*)dst.GetPixels();
        int srow = src.RowBytes, drow = dst.RowBytes;
        int w = src.Width, h = src.Height;
        bool premul = src.AlphaType == SKAlphaType.Premul;
        float st = Math.Clamp(strength, 0, 1);
        var m = matrix;
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            byte* s = sp + y * srow, d = dp + y * drow;
            for (int x = 0; x < w; x++)
            {
                float a = s[3] / 255f, b = s[0] / 255f, g = s[1] / 255f, r = s[2] / 255f;   // Bgra8888 = B,G,R,A
                // Fully transparent and fully opaque pixels skip the division.
                if (premul && a > 0 && a < 1) { r /= a; g /= a; b /= a; }
                if (m != null)
                {
                    // The matrix holds three rows of five floats, indices 0..14. The fifth column
                    // is an offset on a 0..255 scale, so m[4] = 255 adds 1.0 to red.
                    float rr = m[0] * r + m[1] * g + m[2] * b + m[3] * a + m[4] / 255f;
                    float gg = m[5] * r + m[6] * g + m[7] * b + m[8] * a + m[9] / 255f;
                    float bb = m[10] * r + m[11] * g + m[12] * b + m[13] * a + m[14] / 255f;
                    r = Math.Clamp(rr, 0, 1); g = Math.Clamp(gg, 0, 1); b = Math.Clamp(bb, 0, 1);
                }
                var (or_, og, ob) = lut.Sample(r, g, b, st);
                // Unpremul output keeps straight colour values.
                float pm = premul ? a : 1f;
                d[0] = (byte)(Math.Clamp(ob, 0, 1) * pm * 255f + 0.5f);
                d[1] = (byte)(Math.Clamp(og, 0, 1) * pm * 255f + 0.5f);
                d[2] = (byte)(Math.Clamp(or_, 0, 1) * pm * 255f + 0.5f);
                d[3] = s[3];
                s += 4; d += 4;
            }
        });
        return dst;
    }
}
