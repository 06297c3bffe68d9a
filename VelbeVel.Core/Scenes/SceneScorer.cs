using System;

namespace VelbeVel.Core.Scenes;

/// <summary>Vzorka analyzy: cas, pohyb voci predoslej vzorke (0..1) a tazisko detailu (0..1).</summary>
public sealed record Sample(long AtUs, double Motion, double FocusX, double FocusY);

/// <summary>Skore scen nad rgb24 ramami.</summary>
public static class SceneScorer
{
    /// <summary>Priemerny absolutny rozdiel dvoch rgb24 ramov, 0..1.</summary>
    public static double FrameDiff(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        int n = Math.Min(a.Length, b.Length);
        if (n == 0) return 0;
        long sum = 0;
        for (int i = 0; i < n; i++) sum += Math.Abs(a[i] - b[i]);
        return sum / (255.0 * n);
    }

    /// <summary>Tazisko detailu (gradient jasu) w×h rgb24 ramu, 0..1 na osi; bez detailu stred.</summary>
    public static (double X, double Y) FocusOfFrame(ReadOnlySpan<byte> rgb, int w, int h)
    {
        static double Luma(ReadOnlySpan<byte> p, int o) => 0.299 * p[o] + 0.587 * p[o + 1] + 0.114 * p[o + 2];
        double sw = 0, sx = 0, sy = 0;
        for (int y = 0; y + 1 < h; y++)
            for (int x = 0; x + 1 < w; x++)
            {
                int o = (y * w + x) * 3;
                double l = Luma(rgb, o), g = Math.Abs(Luma(rgb, o + 3) - l) + Math.Abs(Luma(rgb, o + w * 3) - l);
                sw += g; sx += g * (x + 1.0) / w; sy += g * (y + 1.0) / h;
            }
        return sw > 0 ? (sx / sw, sy / sw) : (0.5, 0.5);
    }
}
