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
        var local = new PenPath { Id = path.Id, Name = path.Name, Closed = path.Closed, Nodes = path.Nodes.Select(n => new PathNode
        {
            X = n.X - cx, Y = n.Y - cy, InX = n.InX - cx, InY = n.InY - cy, OutX = n.OutX - cx, OutY = n.OutY - cy
        }).ToList() };
        return new Layer { Id = Editing.NewId(), Name = path.Name, Kind = "shape", X = cx, Y = cy,
            Width = Math.Max(1, b.Width), Height = Math.Max(1, b.Height),
            Shape = new ShapeInfo { Kind = "path", Fill = fill, Stroke = stroke, StrokeWidth = width, Path = local } };
    }
}
