using System.Text.Json;

namespace VelbeVel.Media;

/// <summary>Jeden segment prepisu.</summary>
public sealed record CaptionSegment(long StartUs, long EndUs, string Text);
