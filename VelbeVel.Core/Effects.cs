/*
 * Holds chroma key and mask settings with defaults: keying pure green at tolerance 0.18, and a
 * centered rectangle covering 80% of the clip.
 */
namespace VelbeVel.Core;

public sealed class ChromaKey
{
    public bool Enabled { get; set; } = true;
    public string Color { get; set; } = "#00FF00";
    public double Tolerance { get; set; } = 0.18;
    public double Softness { get; set; } = 0.12;
    public double Spill { get; set; } = 0.5;
    /// <summary>
    /// A memberwise copy is enough here because every property is a value type or an immutable
    /// string.
    /// </summary>
    public ChromaKey Clone() => (ChromaKey)MemberwiseClone();
}

public sealed class Mask
{
    public string Shape { get; set; } = "rect"; // "rect" | "ellipse"
    public double X { get; set; } = 0.5; // stred, normalizované v klipe (0…1)
    public double Y { get; set; } = 0.5;
    public double Width { get; set; } = 0.8;
    public double Height { get; set; } = 0.8;
    public double Feather { get; set; } = 0.02;
    public double RotationDeg { get; set; }
    public bool Invert { get; set; }
    public Mask Clone() => (Mask)MemberwiseClone();
}
