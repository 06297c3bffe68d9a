using VelbeVel.Core;
using SkiaSharp;

namespace VelbeVel.Media;

/// <summary>Предоставление видео-кадров для рендеринга.</summary>
public interface IFrameSource
{
    /// <summary>Кадр, актуальный для момента <paramref name="sourceUs"/>.</summary>
    SKBitmap? Frame(MediaSource src, long sourceUs, long stepUs, int maxW, int maxH);
}
