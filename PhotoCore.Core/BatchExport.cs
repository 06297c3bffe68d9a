using SkiaSharp;
using VelbeVel.Core;

namespace PhotoCore.Core;

/// Davkovy export (BatchExportDialog): PNG s upravami farieb (ColorMatrix) a textovym vodoznakom do priecinka.
public static class BatchExport
{
    /// <summary>Kazdy dokument v kazdej sirke (vyska v pomere), s upravami a vodoznakom; subor nazov-SxV.png (rovnake nazvy dokumentov s cislom).</summary>
    public static int Run(List<Document> docs, List<int> widths, ColorAdjust adjust, string watermark, string dir, IProgress<string>? progress = null)
    {
        var m = ColorMatrix.For(new Clip { Color = adjust });
        using var filter = m == null ? null : SKColorFilter.CreateColorMatrix(ColorMatrix.ToSkia(m));
        using var r = new Renderer();
        int n = 0;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in docs)
        {
            var safe = string.Concat(d.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            // rovnake mena (kazdy novy dokument je "Bez nazvu"): dalsi dostane cislo, neprepise predosly
            var name = safe;
            for (int i = 2; !used.Add(name); i++) name = $"{safe} ({i})";
            foreach (var w in widths)
            {
                int h = Math.Max(1, (int)Math.Round(w * (double)d.Height / d.Width));
                using var src = r.RenderBitmap(d, w, h, d.Background == "transparent");
                using var dst = new SKBitmap(src.Info);
                using (var c = new SKCanvas(dst))
                {
                    c.Clear(SKColors.Transparent);
                    using (var paint = new SKPaint { ColorFilter = filter }) c.DrawBitmap(src, 0, 0, paint);
                    if (watermark.Length > 0)
                    {
                        using var shadow = SKImageFilter.CreateDropShadow(0, 2, 3, 3, new SKColor(0, 0, 0, 160));
                        using var text = new SKPaint { Color = new SKColor(255, 255, 255, 190), IsAntialias = true,
                            TextSize = Math.Max(12, h / 24f), TextAlign = SKTextAlign.Right, ImageFilter = shadow };
                        c.DrawText(watermark, w - text.TextSize * 0.6f, h - text.TextSize * 0.6f, text);
                    }
                }
                Raster.SavePng(dst, Path.Combine(dir, $"{name}-{w}x{h}.png"));
                n++;
                progress?.Report($"{n} / {docs.Count * widths.Count}: {d.Name} {w} x {h}");
            }
        }
        return n;
    }
}
