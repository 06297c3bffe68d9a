/*
 * Stores freehand strokes, each with a color, a width and flat x,y point pairs; both Clone methods
 * copy deeply, so a copy never shares point lists with its source.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelbeVel.Core;

public sealed class DrawingStroke
{
    public string Color { get; set; } = "#FFFFFF";
    public double Width { get; set; } = 8; // kanva px
    /// <summary>
    /// Values alternate x and y, so a stroke of n points holds 2n entries.
    /// </summary>
    public List<double> Points { get; set; } = new(); // normalized abs: [x0,y0,x1,y1,…] 0…1
    public DrawingStroke Clone() => new() { Color = Color, Width = Width, Points = new List<double>(Points) };
}

public sealed class DrawingFrame
{
    public List<DrawingStroke> Strokes { get; set; } = new();
    public DrawingFrame Clone() => new() { Strokes = Strokes.Select(s => s.Clone()).ToList() };
}
