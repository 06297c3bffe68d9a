/*
 * Plain position, scale and rotation values; Scale starts at 0, unlike Transform's 1.
 */
namespace VelbeVel.Core;

public sealed class StickerPose
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Scale { get; set; }
    public double RotationDeg { get; set; }
}
