using System.Text.Json.Serialization;

namespace VelbeVel.Core;

/// <summary>
/// Prechod klipu. Cas je vsade v mikrosekundach (µs).
/// </summary>
public sealed class Transition
{
    /// <summary>
    /// DurationUs is in microseconds.
    /// </summary>
    public string Kind { get; set; } = "none"; // crossfade | wipe-left | wipe-right | wipe-up | wipe-down | none
    public long DurationUs { get; set; }
    /// <summary>
    /// Returns an independent copy. Both members are values.
    /// </summary>
    public Transition Clone() => new() { Kind = Kind, DurationUs = DurationUs };
}

public sealed class Transform
{
    /// <summary>
    /// Unlike Pose, these are canvas coordinates rather than 0..1.
    /// </summary>
    public double X { get; set; } // stred, kanva koordinaty
    public double Y { get; set; }
    /// <summary>
    /// The default of 1.0 means no zoom.
    /// </summary>
    public double Scale { get; set; } = 1.0;
    public double RotationDeg { get; set; }
    public Transform Clone() => new() { X = X, Y = Y, Scale = Scale, RotationDeg = RotationDeg };
}
