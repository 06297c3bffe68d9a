using NAudio.Wave;
using LanvaVio.Core;

namespace LanvaVio.App;

/// <summary>Playback from any position with a notification when it stops.</summary>
public sealed class Player : IDisposable
{
    private WaveOutEvent? _out;
    private Source? _src;
    private int _startFrame;

    public event Action? Stopped;

    public bool Playing => _out?.PlaybackState == PlaybackState.Playing;

    /// <summary>Current playback position in frames (-1 = no output).</summary>
    public int PositionFrames(AudioBuffer a)
    {
        if (_out == null || _src == null) return -1;
        // Byte position divided by 4 bytes per float and by the channel count gives frames played
        // since Play.
        long pos = _out.GetPosition() / 4 / a.Channels;
        // Capped at the buffer length because the output position can run past the data.
        return (int)Math.Min(a.Frames, _startFrame + pos);
    }

    /// <summary>Play the frames from <paramref name="fromFrame"/> up to <paramref name="toFrame"/>.</summary>
    public void Play(AudioBuffer a, int fromFrame, int toFrame)
    {
        // Starting new playback always disposes the previous output first.
        Stop();
        _startFrame = Math.Clamp(fromFrame, 0, a.Frames);
        _src = new Source
        {
            Audio = a,
            Pos = (long)_startFrame * a.Channels,
            End = (long)Math.Clamp(toFrame, _startFrame, a.Frames) * a.Channels,
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(a.Rate, a.Channels),
        };
        _out = new WaveOutEvent { DesiredLatency = 120 };
        _out.Init(_src);
        // Fires on every stop, including Stop() and the end of the range; the late stop of an
        // output that a newer Play has already replaced is not passed on.
        _out.PlaybackStopped += (s, _) => { if (s == _out || _out == null) Stopped?.Invoke(); };
        _out.Play();
    }

    public void Stop()
    {
        if (_out != null)
        {
            // Stop errors are ignored so the device is always disposed.
            try { _out.Stop(); } catch { }
            _out.Dispose();
            _out = null;
        }
        _src = null;
    }

    public void Dispose() => Stop();

    private sealed class Source : ISampleProvider
    {
        public AudioBuffer Audio = null!;
        public long Pos, End;           // in samples (not frames!)
        public WaveFormat WaveFormat { get; set; } = null!;

        public int Read(float[] buffer, int offset, int count)
        {
            // Bounded by both End and the real data length, so a shortened buffer cannot be read
            // past its end.
            long avail = Math.Min(End, Audio.Data.Length) - Pos;
            int n = (int)Math.Max(0, Math.Min(count, avail));
            if (n > 0) Array.Copy(Audio.Data, Pos, buffer, offset, n);
            Pos += n;
            // Returning 0 ends playback and raises PlaybackStopped.
            return n;
        }
    }
}
