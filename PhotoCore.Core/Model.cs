using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoCore.Core;

/// Dokument PhotoCore: platno a vrstvy (Layers[0] je spodna vrstva).
public sealed class Document
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// Farba "#RRGGBB" alebo "transparent".
    public string Background { get; set; } = "#FFFFFF";
    public List<Layer> Layers { get; set; } = [];
    /// Cesty pera - ostavaju v dokumente vedla tvarov z nich, aby sa dali upravovat.
    public List<PenPath> Paths { get; set; } = [];
    public string? Description { get; set; }
    public List<string>? Tags { get; set; }
    public long CreatedAt { get; set; }   // unix ms
    public long UpdatedAt { get; set; }

    // forward-compat: neznamy member v JSON ostane pri round-tripe (cloud tu drzi id projektu)
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public Layer? Find(string id) => Layers.FirstOrDefault(l => l.Id == id);
}

/// Vrstva: bitmap, tvar alebo text; X/Y je stred v px dokumentu.
public sealed class Layer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "bitmap";   // bitmap | shape | text
    public bool Visible { get; set; } = true;
    public double X { get; set; }
    public double Y { get; set; }
    /// Prirodzena velkost pred skalovanim.
    public double Width { get; set; }
    public double Height { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double RotationDeg { get; set; }
    public double Opacity { get; set; } = 1;
    /// normal, multiply, screen, overlay, ... (meno SKBlendMode, pomlcky sa ignoruju)
    public string Blend { get; set; } = "normal";
    /// Bitmap: subor v DocStore.LayersDir(doc.Id) alebo absolutna cesta.
    public string? File { get; set; }
    public ShapeInfo? Shape { get; set; }
    public TextInfo? Text { get; set; }
}

public sealed class ShapeInfo
{
    public string Kind { get; set; } = "rect";     // rect | ellipse | star | path
    public string? Fill { get; set; }
    public string? Stroke { get; set; }
    public double StrokeWidth { get; set; } = 8;
    /// Kind "path": uzly relativne k stredu vrstvy.
    public PenPath? Path { get; set; }
}

public sealed class TextInfo
{
    public string Value { get; set; } = "";
    public string FontId { get; set; } = "sans-serif";
    public double Size { get; set; } = 64;
    public string Color { get; set; } = "#FFFFFF";
    public string StrokeColor { get; set; } = "#000000";
    public double StrokeWidth { get; set; }
    public double ShadowBlur { get; set; }
    public double ShadowY { get; set; }
    public string ShadowColor { get; set; } = "#00000099";
}

/// Cesta pera: uzly s uchytmi (kubicke Bezierove krivky), otvorena alebo uzavreta.
public sealed class PenPath
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<PathNode> Nodes { get; set; } = [];
    public bool Closed { get; set; }
}

/// Uzol cesty; uchyty In/Out su absolutne body (roh = uchyty v bode).
public sealed class PathNode
{
    public double X { get; set; }
    public double Y { get; set; }
    public double InX { get; set; }
    public double InY { get; set; }
    public double OutX { get; set; }
    public double OutY { get; set; }

    public static PathNode Corner(double x, double y) => new() { X = x, Y = y, InX = x, InY = y, OutX = x, OutY = y };

    /// Hladky uzol: Out = (x, y), In zrkadlovo cez bod.
    public void SetSmooth(double x, double y)
    {
        OutX = x; OutY = y;
        InX = 2 * X - x; InY = 2 * Y - y;
    }
}
