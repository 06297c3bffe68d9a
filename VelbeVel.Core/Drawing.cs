using System;

namespace VelbeVel.Core;

/// <summary>Pravidla rucne kreslenej animacie (klip "drawing").</summary>
public static class Drawing
{
    /// <summary>Snimka v case localUs podla Fps; pri Loop dookola, inak -1 za koncom (aj bez snimok).</summary>
    public static int FrameIndex(Clip d, long localUs)
    {
        int n = d.Frames?.Count ?? 0;
        if (n == 0 || localUs < 0) return -1;
        double fps = d.Fps ?? 0;
        long i = fps > 0 ? (long)Math.Floor(localUs * fps / 1_000_000) : 0;
        return d.Loop == true ? (int)(i % n) : i < n ? (int)i : -1;
    }

    /// <summary>Pozadie je obrazok (URI/cesta), nie farba ako "#RRGGBB".</summary>
    public static bool IsImageBackground(string? background) =>
        !string.IsNullOrEmpty(background) && !background.StartsWith('#') && background.IndexOfAny(new[] { '/', '\\', ':' }) >= 0;

    /// <summary>Hrubka tahu z px kanvy (sirka canvasWidthPx) na px vystupu sirky W.</summary>
    public static double StrokeWidthPx(double width, double canvasWidthPx, float W) => canvasWidthPx > 0 ? width * W / canvasWidthPx : width;
}
