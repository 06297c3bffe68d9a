using System.Runtime.CompilerServices;

namespace LanvaVio.Core;

/// <summary>
/// An audio clip held entirely in memory as interleaved float samples.
/// A minute of stereo 48 kHz audio is ~23 MB, so in-memory is the right
/// trade-off for voice/podcast lengths.
/// </summary>
public sealed class AudioBuffer
{
    public const int DefaultRate = 48000;

    public int Rate { get; }
    public int Channels { get; }

    /// <summary>Interleaved samples: frame-major, channel-minor.</summary>
    public float[] Data { get; private set; }

    /// <summary>
    /// Integer division, so Frames and every frame index below assume Data holds whole frames.
    /// </summary>
    public int Frames => Data.Length / Channels;
    public double Seconds => (double)Frames / Rate;

    public AudioBuffer(float[] data, int channels = 2, int rate = DefaultRate)
    {
        if (channels < 1) throw new ArgumentException(nameof(channels));
        Channels = channels;
        Rate = rate;
        // A length that is not a multiple of the channel count is cut down to whole frames, so 7
        // samples in stereo keep 6 and Frames is 3.
        Data = data.Length % channels == 0 ? data : data[..(data.Length - data.Length % channels)];
    }

    public static AudioBuffer Silence(double seconds, int channels = 2,
                                      int rate = DefaultRate)
        => new(new float[(int)Math.Round(seconds * rate) * channels], channels, rate);

    /// <summary>
    /// The sample array is copied, so edits to the clone leave this buffer unchanged.
    /// </summary>
    public AudioBuffer Clone() => new((float[])Data.Clone(), Channels, Rate);

    /// <summary>
    /// Clamped to [0, Frames], so a time past the end maps to Frames rather than throwing.
    /// </summary>
    public int ToFrame(double seconds) => Math.Clamp((int)Math.Round(seconds * Rate), 0, Frames);
    public double ToSeconds(int frame) => (double)frame / Rate;

    public (int s, int e) Clamp(int start, int end)
    {
        // Swapped bounds are reordered, so Clamp(300, 100) gives (100, 300), and both ends stay
        // inside [0, Frames].
        int s = Math.Clamp(Math.Min(start, end), 0, Frames);
        int e = Math.Clamp(Math.Max(start, end), 0, Frames);
        return (s, e);
    }

    public AudioBuffer Slice(int start, int end)
    {
        var (s, e) = Clamp(start, end);
        return new AudioBuffer(Data[(s * Channels)..(e * Channels)], Channels, Rate);
    }

    /// <summary>Replace the backing array (used by size-changing edits).</summary>
    internal void Replace(float[] data) => Data = data;
}
