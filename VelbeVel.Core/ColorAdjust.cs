/*
 * Holds four color settings for a clip, each kept in -1…1, and Clone copies them into a separate
 * instance.
 */
namespace VelbeVel.Core;

// Korekcia farieb klipu.
public sealed class ColorAdjust
{
    public double Brightness { get; set; } // -1...1
    public double Contrast { get; set; }   // -1...1
    public double Saturation { get; set; } // -1...1
    public double Temperature { get; set; } // -1...1 (modra ↔ oranzova)

    public ColorAdjust Clone() => new() { Brightness = Brightness, Contrast = Contrast, Saturation = Saturation, Temperature = Temperature };
}
