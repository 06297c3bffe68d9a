using System;

namespace VelbeVel.Core;

/// <summary>Farebna matica 4×5 (po riadkoch, posuny v jednotkach 0–255) z korekcie farieb klipu.</summary>
public static class ColorMatrix
{
    /// <summary>Matica z ColorAdjust klipu; null bez korekcie (chyba alebo vsetko 0).</summary>
    public static float[]? For(Clip clip)
    {
        var a = clip.Color;
        if (a == null || (a.Brightness == 0 && a.Contrast == 0 && a.Saturation == 0 && a.Temperature == 0)) return null;
        // Sytost okolo jasu (Rec.709), kontrast okolo stredu 128, jas a teplota ako posuny.
        double s = 1 + Math.Clamp(a.Saturation, -1, 1), c = 1 + Math.Clamp(a.Contrast, -1, 1);
        double[] l = { 0.2126, 0.7152, 0.0722 };
        double off = 128 * (1 - c) + 100 * Math.Clamp(a.Brightness, -1, 1), warm = 30 * Math.Clamp(a.Temperature, -1, 1);
        var m = new float[20];
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++) m[row * 5 + col] = (float)(c * ((1 - s) * l[col] + (row == col ? s : 0)));
            m[row * 5 + 4] = (float)(off + (row == 0 ? warm : row == 2 ? -warm : 0));
        }
        m[18] = 1;
        return m;
    }

    /// <summary>Pre SKColorFilter.CreateColorMatrix (SkiaSharp 2.88: posuny normalizovane 0..1).</summary>
    public static float[] ToSkia(float[] m)
    {
        var r = (float[])m.Clone();
        for (int i = 4; i < 20; i += 5) r[i] /= 255f;
        return r;
    }
}
