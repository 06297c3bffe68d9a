/*
 * Paints a Document into a new premultiplied BGRA SKBitmap for previews and exports. RenderBitmap
 * clears the background, scales document units to the output size and calls Draw for each visible
 * layer with opacity above zero, in list order, so later layers land on top. Draw places each
 * layer around its own center and then paints a bitmap, a shape or text. Bitmap layers come
 * through Bitmap, which keeps decoded files in a cache keyed by resolved path and checked against
 * each file's last write time. RenderBitmap evicts every entry the current render did not touch,
 * and Dispose frees whatever remains.
 */
using SkiaSharp;
using VelbeVel.Media;

namespace PhotoCore.Core;

/// Kreslenie dokumentu do bitmapy (nahlady, export); drzi cache bitmap vrstiev, preto IDisposable.
public sealed class Renderer : IDisposable
{
    /// <summary>
    /// Decoded layer files by resolved path, with the write time seen at load; a null bitmap
    /// records a missing or undecodable file, so it is not retried until its write time changes.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, SKBitmap? Bmp)> _bitmaps = [];
    /// <summary>
    /// Paths requested during the current RenderBitmap call; any cache entry absent from here
    /// afterwards is evicted.
    /// </summary>
    private readonly HashSet<string> _used = [];

    /// Bitmapa (Bgra8888, volajuci ju uvolni) v pozadovanej velkosti; chybajuci rozmer drzi pomer stran.
    /// transparent = bez pozadia; pozadie "transparent" sa inak kresli bielou.
    public SKBitmap RenderBitmap(Document d, int? width = null, int? height = null, bool transparent = false)
    {
        // Max(1, …) keeps the ratios below from dividing by zero on an empty document. Example: a
        // 4000 x 3000 document with width 2048 gives w = 2048 and h = round(3000 * 2048 / 4000) =
        // 1536.
        double dw = Math.Max(1, d.Width), dh = Math.Max(1, d.Height);
        int w = Math.Max(1, width ?? (height is { } hh ? (int)Math.Round(dw * hh / dh) : (int)dw));
        int h = Math.Max(1, height ?? (width is { } ww ? (int)Math.Round(dh * ww / dw) : (int)dh));
        var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var c = new SKCanvas(bmp);
        // Without the transparent flag, a "transparent" background still paints white, and an
        // unparsable colour also falls back to white.
        c.Clear(transparent ? SKColors.Transparent
            : d.Background == "transparent" ? SKColors.White : MediaAssets.Color(d.Background, SKColors.White));
        // After this scale, drawing coordinates are document pixels; 2048 / 4000 gives 0.512 on
        // both axes when the aspect ratio is kept.
        c.Scale((float)(w / dw), (float)(h / dh));
        _used.Clear();
        foreach (var l in d.Layers)
            if (l.Visible && l.Opacity > 0) Draw(c, d, l);
        // cache drzi iba bitmapy tohto vykreslenia (editor pise kazdu pixelovu upravu do noveho suboru)
        foreach (var p in _bitmaps.Keys.Where(p => !_used.Contains(p)).ToList())
        {
            // ToList above snapshots the keys, so entries can be removed while iterating.
            _bitmaps[p].Bmp?.Dispose();
            _bitmaps.Remove(p);
        }
        return bmp;
    }

    private void Draw(SKCanvas c, Document d, Layer l)
    {
        // Save returns the depth before this layer; RestoreToCount at the end undoes the transform
        // and the optional SaveLayer together.
        int n = c.Save();
        // Translate, rotate, then scale: the layer is drawn around its center (X, Y), rotated
        // about it and scaled in its rotated frame.
        c.Translate((float)l.X, (float)l.Y);
        c.RotateDegrees((float)l.RotationDeg);
        c.Scale((float)l.ScaleX, (float)l.ScaleY);
        var mode = BlendMode(l.Blend);
        // priehladnost a prelinanie platia na celu vrstvu naraz (text so stroke a tienom sa neprekryva)
        if (l.Opacity < 1 || mode != SKBlendMode.SrcOver)
        {
            // The whole layer is composited once through this paint; opacity 0.5 gives alpha
            // Math.Round(127.5) = 128, and opacity above 1 is capped at 255.
            using var lp = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Min(1, l.Opacity))), BlendMode = mode };
            c.SaveLayer(lp);
        }
        float hw = (float)l.Width / 2, hh = (float)l.Height / 2;
        if (l.Kind == "bitmap" && l.File != null && Bitmap(DocStore.Resolve(d, l.File)) is { } b)
        {
            // With a layer box set, the bitmap is stretched into it; otherwise it keeps its pixel
            // size, centered on the origin.
            var dst = l.Width > 0 && l.Height > 0 ? new SKRect(-hw, -hh, hw, hh) : SKRect.Create(-b.Width / 2f, -b.Height / 2f, b.Width, b.Height);
            using var p = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            c.DrawBitmap(b, dst, p);
        }
        else if (l.Kind == "shape" && l.Shape is { } s)
        {
            // A "path" shape with no path and any unknown kind both fall back to a rectangle.
            using var path = s.Kind switch
            {
                "path" when s.Path != null => BuildPath(s.Path),
                "ellipse" => Ellipse(hw, hh),
                "star" => Star(hw, hh),
                _ => Rect(hw, hh),
            };
            if (s.Fill != null)
            {
                using var p = new SKPaint { IsAntialias = true, Color = MediaAssets.Color(s.Fill, SKColors.Black) };
                c.DrawPath(path, p);
            }
            // Fill and stroke are independent; a stroke needs both a colour and a positive width.
            if (s.Stroke != null && s.StrokeWidth > 0)
            {
                using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)s.StrokeWidth,
                    StrokeJoin = SKStrokeJoin.Round, StrokeCap = SKStrokeCap.Round, Color = MediaAssets.Color(s.Stroke, SKColors.Black) };
                c.DrawPath(path, p);
            }
        }
        else if (l.Kind == "text" && l.Text is { } t && t.Value.Length > 0)
            DrawText(c, t);
        c.RestoreToCount(n);
    }

    private static SKPath Rect(float hw, float hh) { var p = new SKPath(); p.AddRect(new SKRect(-hw, -hh, hw, hh)); return p; }
    private static SKPath Ellipse(float hw, float hh) { var p = new SKPath(); p.AddOval(new SKRect(-hw, -hh, hw, hh)); return p; }

    /// Patcipa hviezda vpisana do boxu (vnutorny polomer 0,45).
    private static SKPath Star(float hw, float hh)
    {
        var p = new SKPath();
        for (int i = 0; i < 10; i++)
        {
            // Ten vertices 36° apart starting at the top (-90°): even ones on the box edge, odd
            // ones at 0.45 of it, so a non-square box stretches the star.
            double a = -Math.PI / 2 + i * Math.PI / 5, r = i % 2 == 0 ? 1 : 0.45;
            var pt = new SKPoint((float)(Math.Cos(a) * r * hw), (float)(Math.Sin(a) * r * hh));
            if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
        }
        p.Close();
        return p;
    }

    /// Cesta pera -> SKPath: kazdy usek je kubicka krivka Out predchodcu -> In nasledovnika.
    internal static SKPath BuildPath(PenPath path)
    {
        var p = new SKPath();
        var ns = path.Nodes;
        if (ns.Count == 0) return p;
        p.MoveTo((float)ns[0].X, (float)ns[0].Y);
        // Each segment uses the previous node's Out handle and the next node's In handle as its
        // two cubic control points.
        void Seg(PathNode a, PathNode b) => p.CubicTo((float)a.OutX, (float)a.OutY, (float)b.InX, (float)b.InY, (float)b.X, (float)b.Y);
        for (int i = 1; i < ns.Count; i++) Seg(ns[i - 1], ns[i]);
        // A closed path adds the segment from the last node back to the first before closing; a
        // single node yields only a MoveTo.
        if (path.Closed && ns.Count > 1) { Seg(ns[^1], ns[0]); p.Close(); }
        return p;
    }

    private static SKPaint TextPaint(TextInfo t) => new()
    {
        Typeface = MediaAssets.Font(t.FontId), TextSize = (float)t.Size, IsAntialias = true,
        Color = MediaAssets.Color(t.Color, SKColors.White)
    };

    /// Riadky textu; TextBox s AcceptsReturn vklada "\r\n".
    private static string[] Lines(TextInfo t) => t.Value.Split(["\r\n", "\n"], StringSplitOptions.None);

    /// Sirka najdlhsieho riadku a vyska vsetkych riadkov (riadkovanie 1,2).
    internal static (double W, double H) MeasureText(TextInfo t)
    {
        using var p = TextPaint(t);
        var lines = Lines(t);
        // Height is line count times 1.2 * Size, the same line spacing DrawText uses.
        return (lines.Max(s => p.MeasureText(s)), lines.Length * t.Size * 1.2);
    }

    /// Text centrovany na stred vrstvy: tien, potom obrys (polovica pod vyplnou), potom vypln.
    private static void DrawText(SKCanvas c, TextInfo t)
    {
        using var fill = TextPaint(t);
        var lines = Lines(t);
        // Lines are stacked from top so the block is vertically centered on the origin; Size 100
        // with two lines gives lh = 120 and top = -120.
        float lh = (float)t.Size * 1.2f, top = -lh * lines.Length / 2;
        var m = fill.FontMetrics;
        // Centers the font's ascent-to-descent box within each line; Skia's ascent is negative, so
        // ascent -90 and descent 20 at lh 120 put the baseline 5 + 90 = 95 below the line top.
        float baseOff = (lh - (m.Descent - m.Ascent)) / 2 - m.Ascent;
        void Pass(SKPaint p, float dy)
        {
            for (int i = 0; i < lines.Length; i++)
                c.DrawText(lines[i], -fill.MeasureText(lines[i]) / 2, top + i * lh + baseOff + dy, p);
        }
        // The stroke straddles the outline and the fill is painted over its inner half, so
        // doubling keeps the visible outer band at StrokeWidth.
        float sw = (float)t.StrokeWidth * 2;
        // A shadow appears only with blur or a vertical offset; it has no horizontal offset.
        if (t.ShadowBlur > 0 || t.ShadowY != 0)
        {
            using var sh = TextPaint(t);
            sh.Color = MediaAssets.Color(t.ShadowColor, new SKColor(0, 0, 0, 153));
            // With an outline, the shadow is also stroked so it covers the outlined glyphs, not
            // only their fill; the default shadow colour above is black at alpha 153 of 255.
            if (sw > 0) { sh.Style = SKPaintStyle.StrokeAndFill; sh.StrokeWidth = sw; sh.StrokeJoin = SKStrokeJoin.Round; }
            // Blur sigma is half of ShadowBlur.
            if (t.ShadowBlur > 0) sh.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)t.ShadowBlur / 2);
            Pass(sh, (float)t.ShadowY);
        }
        if (sw > 0)
        {
            using var st = TextPaint(t);
            st.Style = SKPaintStyle.Stroke; st.StrokeWidth = sw; st.StrokeJoin = SKStrokeJoin.Round;
            st.Color = MediaAssets.Color(t.StrokeColor, SKColors.Black);
            Pass(st, 0);
        }
        Pass(fill, 0);
    }

    /// <summary>
    /// Null, empty or "normal" give SrcOver; other names lose hyphens and parse case-insensitively,
    /// so "color-dodge" becomes ColorDodge, and unknown names also give SrcOver.
    /// </summary>
    private static SKBlendMode BlendMode(string? b) =>
        b is null or "" or "normal" ? SKBlendMode.SrcOver
        : Enum.TryParse<SKBlendMode>(b.Replace("-", ""), true, out var m) ? m : SKBlendMode.SrcOver;

    /// Bitmapa vrstvy z cache; zmeneny subor (cas zapisu) sa nacita znova.
    private SKBitmap? Bitmap(string path)
    {
        _used.Add(path);
        // A missing file gets DateTime.MinValue, which also skips decoding below.
        var at = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        // A cached entry is reused only while the write time matches; any new write reloads the
        // file.
        if (_bitmaps.TryGetValue(path, out var e) && e.At == at) return e.Bmp;
        // On a miss e is the default tuple with a null bitmap, so this only disposes a stale
        // entry.
        e.Bmp?.Dispose();
        // Raster.Decode returns its own copy, so the cache owns it and disposes it on eviction.
        var b = at == DateTime.MinValue ? null : Raster.Decode(path);
        _bitmaps[path] = (at, b);
        return b;
    }

    public void Dispose()
    {
        // Frees every cached bitmap; bitmaps returned by RenderBitmap belong to the caller and are
        // not tracked here.
        foreach (var e in _bitmaps.Values) e.Bmp?.Dispose();
        _bitmaps.Clear();
    }
}
