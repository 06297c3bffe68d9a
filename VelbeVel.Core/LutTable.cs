/*
 * Keeps a 3D color lookup table as packed 8-bit RGB and maps colors through it. ParseCube turns
 * .cube text into bytes and Identity builds a pass-through table, and both go through the
 * constructor's size check. Sample finds the surrounding grid points; Plane blends four of them
 * inside one blue slice by reading through Px, and Sample then blends two slices and mixes the
 * result with the input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace VelbeVel.Core;

/// <summary>
/// 3D LUT v pamäti: uloženie RGB888, index = (green*N + blue)*N + red. .cube = text: "# komentár", "TITLE", "LUT_3D_SIZE n",
/// DOMAIN riadky, potom n³ riadkov "R G B" v 0…1 s red najrýchlejšie.
/// 1D LUT nepodporované.
/// </summary>
public sealed class LutTable
{
    public byte[] Rgb { get; }
    public int N { get; }

    public LutTable(byte[] rgb, int n)
    {
        // Extra bytes are allowed; n = 33 needs at least 33³·3 = 107,811 bytes. The array is
        // stored as given, not copied.
        if (n < 2 || rgb.Length < n * n * n * 3) throw new ArgumentException("LUT tabulka je neuplna");
        Rgb = rgb;
        N = n;
    }

    /// <summary>
    /// x packs blue·N + red and y is green, so Px(b·N + r, g) reads entry (g·N + b)·N + r.
    /// </summary>
    private float Px(int x, int y, int ch) => Rgb[(y * N * N + x) * 3 + ch] / 255f;

    /// <summary>Trilineárny sample, vstupy 0...1, výsledok 0...1, zmiešaný s pôvodnou farbou podľa strength.</summary>
    public (float R, float G, float B) Sample(float r, float g, float b, float strength = 1)
    {
        var n = N;
        float fr = r * (n - 1), fg = g * (n - 1);
        int r0 = (int)MathF.Floor(fr), g0 = (int)MathF.Floor(fg);
        // Capping the upper neighbor keeps an input of exactly 1 inside the table: with n = 33, r
        // = 1 gives fr = 32, r0 = r1 = 32 and tr = 0.
        int r1 = Math.Min(r0 + 1, n - 1), g1 = Math.Min(g0 + 1, n - 1);
        float tr = fr - r0, tg = fg - g0;
        float fb = b * (n - 1);
        int b0 = (int)MathF.Floor(fb), b1 = Math.Min(b0 + 1, n - 1);
        float tb = fb - b0;

        Span<float> o = stackalloc float[3];
        for (int ch = 0; ch < 3; ch++)
        {
            float o0 = Plane(b0, r0, r1, g0, g1, tr, tg, ch);
            float o1 = Plane(b1, r0, r1, g0, g1, tr, tg, ch);
            o[ch] = o0 + (o1 - o0) * tb;
        }
        // A strength of 0 returns the input color, 1 returns the table color, and 0.5 gives the
        // midpoint.
        return (r + (o[0] - r) * strength, g + (o[1] - g) * strength, b + (o[2] - b) * strength);
    }

    /// <summary>
    /// Blends bilinearly over red (fx) and green (fy) within the single blue slice bIdx.
    /// </summary>
    private float Plane(int bIdx, int x0, int x1, int y0, int y1, float fx, float fy, int ch)
    {
        int bz = bIdx * N;
        float top = Px(bz + x0, y0, ch) * (1 - fx) + Px(bz + x1, y0, ch) * fx;
        float bot = Px(bz + x0, y1, ch) * (1 - fx) + Px(bz + x1, y1, ch) * fx;
        return top * (1 - fy) + bot * fy;
    }

    /// <summary>Identita (bez zmeny) vo velkosti n.</summary>
    public static LutTable Identity(int n = Lut.N)
    {
        var rgb = new byte[n * n * n * 3];
        for (int z = 0; z < n; z++) for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                int i = (z * n * n + y * n + x) * 3;
                // x is red, z green, y blue, which matches the storage order; with n = 33, x = 16
                // gives Math.Round(127.5) = 128.
                rgb[i] = (byte)Math.Round(x / (double)(n - 1) * 255);
                rgb[i + 1] = (byte)Math.Round(z / (double)(n - 1) * 255);
                rgb[i + 2] = (byte)Math.Round(y / (double)(n - 1) * 255);
            }
        return new LutTable(rgb, n);
    }

    public static LutTable ParseCube(string text)
    {
        int size = 0;
        var floats = new List<float>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("TITLE") || line.StartsWith("DOMAIN")) continue;
            // A later LUT_3D_SIZE line replaces an earlier one, and a malformed number makes
            // int.Parse throw.
            if (line.StartsWith("LUT_3D_SIZE")) { size = int.Parse(line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[1]); continue; }
            if (line.StartsWith("LUT_1D_SIZE")) throw new InvalidDataException("1D LUT nie je podporovana (treba LUT_3D_SIZE).");
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A line is skipped without error if its first three tokens are not invariant-culture
            // floats.
            if (t.Length >= 3 && float.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                floats.Add(x); floats.Add(y); floats.Add(z);
            }
        }
        // Any triples beyond size³ are ignored.
        if (size < 2 || floats.Count < size * size * size * 3) throw new InvalidDataException("Subor .cube je neuplny alebo nema LUT_3D_SIZE.");
        var rgb = new byte[size * size * size * 3];
        int k = 0;
        for (int bl = 0; bl < size; bl++)
            for (int gr = 0; gr < size; gr++)
                for (int rd = 0; rd < size; rd++)
                {
                    // In the file red changes fastest, then green, then blue. The loops read in
                    // that order and place each value into green-major storage after clamping it
                    // to 0…1.
                    int i = (gr * size * size + bl * size + rd) * 3; // stored: red fastest
                    rgb[i] = (byte)Math.Round(Math.Clamp(floats[k], 0f, 1f) * 255);
                    rgb[i + 1] = (byte)Math.Round(Math.Clamp(floats[k + 1], 0f, 1f) * 255);
                    rgb[i + 2] = (byte)Math.Round(Math.Clamp(floats[k + 2], 0f, 1f) * 255);
                    k += 3;
                }
        return new LutTable(rgb, size);
    }
}
