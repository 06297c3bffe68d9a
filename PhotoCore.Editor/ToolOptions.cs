/*
 * Holds editor tool settings as public mutable fields with preset defaults; with no methods or
 * validation, callers read and write them directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;

namespace PhotoCore.Editor
{
    public sealed class ToolOptions
    {
        /// <summary>
        /// Colours are kept as #RRGGBB hex strings.
        /// </summary>
        public string Color = "#FF4D5E";
        public double BrushSize = 24;
        public double BrushSoftness = 0.3;
        public double BrushOpacity = 1;
        public double Feather;
        public double WandTolerance = 0.12;
        public bool WandContiguous = true;
        public string ShapeKind = "rect";
        public string GradientKind = "linear";
        public string GradientFrom = "#000000";
        public string GradientTo = "#FFFFFF";
        public bool CloneAligned = true;
        public bool ShowRulers = true;
        public bool ShowGrid;
        public double GridStep = 50;
        public bool Snap = true;
        public bool PenPressure = true;
        public string ShapeFill = "#4C8DFF";
        /// <summary>
        /// Only nullable colour; it starts as null, while Feather, ShowGrid and
        /// GradientToTransparent start at 0 or false.
        /// </summary>
        public string? ShapeStroke;
        public double ShapeStrokeWidth = 8;
        public bool GradientToTransparent;
    }
}
