namespace VelbeVel.Core;

public sealed class StickerMotion
{
    /// <summary>
    /// DurationUs is measured from the clip start.
    /// </summary>
    public long DurationUs { get; set; } // trvanie prechodu k cielovej poze To (od startu klipu)
    public StickerPose To { get; set; } = new();
}
