using SkiaSharp;

namespace PhotoCore.Core;

/// Zakladne upravy dokumentu.
public static class Editing
{
    public static string NewId() => Guid.NewGuid().ToString("N");

    public static void Touch(Document d) => d.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// background: farba "#RRGGBB" alebo "transparent".
    public static Document CreateDocument(string name, int w, int h, string background)
    {
        var d = new Document { Id = NewId(), Name = name, Width = w, Height = h, Background = background };
        Touch(d);
        d.CreatedAt = d.UpdatedAt;
        return d;
    }

    /// Tvar (rect, ellipse, star) navrch, v strede platna.
    public static Layer AddShapeLayer(Document d, string kind, double w, double h, string? fill, string? stroke)
    {
        var l = new Layer { Id = NewId(), Name = kind, Kind = "shape", X = d.Width / 2.0, Y = d.Height / 2.0,
            Width = w, Height = h, Shape = new ShapeInfo { Kind = kind, Fill = fill, Stroke = stroke } };
        d.Layers.Add(l);
        return l;
    }

    /// Text navrch, v strede platna.
    public static Layer AddTextLayer(Document d, string text, double size)
    {
        var t = new TextInfo { Value = text, Size = size };
        var (w, h) = Renderer.MeasureText(t);
        var l = new Layer { Id = NewId(), Name = text, Kind = "text", X = d.Width / 2.0, Y = d.Height / 2.0,
            Width = w, Height = h, Text = t };
        d.Layers.Add(l);
        return l;
    }

    /// Sirka a vyska textovej vrstvy znova z textu (po zmene textu alebo velkosti).
    public static void Measure(Layer l) => (l.Width, l.Height) = Renderer.MeasureText(l.Text!);

    /// Matica z lokalnych suradnic vrstvy (stred = 0, pred skalovanim) do px dokumentu - v poradi ako kresli Renderer.
    public static SKMatrix Transform(Layer l) => SKMatrix.CreateScale((float)l.ScaleX, (float)l.ScaleY)
        .PostConcat(SKMatrix.CreateRotationDegrees((float)l.RotationDeg)).PostConcat(SKMatrix.CreateTranslation((float)l.X, (float)l.Y));

    /// Najvyssia viditelna vrstva, ktorej obdlznik obsahuje bod dokumentu; null ked ziadna.
    public static Layer? LayerAt(Document d, double x, double y) => d.Layers.LastOrDefault(l => l.Visible
        && Transform(l).TryInvert(out var m) && m.MapPoint((float)x, (float)y) is var p
        && Math.Abs(p.X) <= l.Width / 2 && Math.Abs(p.Y) <= l.Height / 2);
}

/// Cesty pera a tvarove vrstvy z nich.
public static class PenPaths
{
    public static PenPath Create(string name) => new() { Id = Editing.NewId(), Name = name };

    /// Tvarova vrstva z cesty: stred = stred obrysu, uzly sa ulozia relativne k nemu.
    public static Layer ToShapeLayer(PenPath path, string? fill, string? stroke, double width)
    {
        using var sp = Renderer.BuildPath(path);
        var b = sp.TightBounds;
        double cx = b.MidX, cy = b.MidY;
        return new Layer { Id = Editing.NewId(), Name = path.Name, Kind = "shape", X = cx, Y = cy,
            Width = Math.Max(1, b.Width), Height = Math.Max(1, b.Height),
            Shape = new ShapeInfo { Kind = "path", Fill = fill, Stroke = stroke, StrokeWidth = width, Path = Map(path, (x, y) => (x - cx, y - cy)) } };
    }

    /// Cesta tvarovej vrstvy v px dokumentu (uzly cez polohu, mierku a rotaciu vrstvy).
    public static PenPath DocPath(Layer l)
    {
        var m = Editing.Transform(l);
        return Map(l.Shape!.Path!, (x, y) => { var p = m.MapPoint((float)x, (float)y); return (p.X, p.Y); });
    }

    /// Presunie uzol i cesty tvarovej vrstvy na bod dokumentu (uchyty idu s nim): cesta v Document.Paths sa nahradi
    /// a vrstva sa z nej postavi znova cez ToShapeLayer - Id, meno, viditelnost, priehladnost, prelinanie a farby ostanu.
    public static void MoveNode(Document d, Layer l, int i, double x, double y)
    {
        var p = DocPath(l);
        var n = p.Nodes[i];
        double dx = x - n.X, dy = y - n.Y;
        (n.X, n.Y, n.InX, n.InY, n.OutX, n.OutY) = (x, y, n.InX + dx, n.InY + dy, n.OutX + dx, n.OutY + dy);
        var s = l.Shape!;
        s.StrokeWidth *= Math.Sqrt(Math.Abs(l.ScaleX * l.ScaleY));   // mierka sa vpeci do uzlov, obrys si necha hrubku, akou bol kresleny
        var nl = ToShapeLayer(p, s.Fill, s.Stroke, s.StrokeWidth);
        (l.X, l.Y, l.Width, l.Height, l.ScaleX, l.ScaleY, l.RotationDeg, s.Path) = (nl.X, nl.Y, nl.Width, nl.Height, 1, 1, 0, nl.Shape!.Path);
        d.Paths.RemoveAll(q => q.Id == p.Id);
        d.Paths.Add(p);
    }

    private static PenPath Map(PenPath p, Func<double, double, (double X, double Y)> f) => new()
    {
        Id = p.Id, Name = p.Name, Closed = p.Closed, Nodes = p.Nodes.Select(n =>
        {
            var (a, i, o) = (f(n.X, n.Y), f(n.InX, n.InY), f(n.OutX, n.OutY));
            return new PathNode { X = a.X, Y = a.Y, InX = i.X, InY = i.Y, OutX = o.X, OutY = o.Y };
        }).ToList()
    };
}
