// Stand-in for the SoundTouch .NET library (SoundTouchProcessor, SettingId), which no registry here serves.
// Only the members PcmSource.Stretch calls. The pitch-preserving time stretch is handed on to NWaves
// (phase vocoder with phase locking): input is kept until Flush, then each channel is stretched whole.
using NWaves.Operations;
using NWaves.Operations.Tsm;
using NWaves.Signals;

namespace SoundTouch;

public enum SettingId { UseAntiAliasFilter, UseQuickSeek }

public sealed class SoundTouchProcessor
{
    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;
    public double Tempo { get; set; } = 1;
    readonly List<float> _in = new();
    float[] _out = [];
    int _outPos;

    public void SetSetting(SettingId id, int value) { } // NWaves has no such switches

    public void PutSamples(ReadOnlySpan<float> samples, int frames) => _in.AddRange(samples[..(frames * Channels)]);

    public int ReceiveSamples(Span<float> dst, int maxFrames)
    {
        int frames = Math.Min(maxFrames, (_out.Length - _outPos) / Channels);
        _out.AsSpan(_outPos, frames * Channels).CopyTo(dst);
        _outPos += frames * Channels;
        return frames;
    }

    public void Flush()
    {
        int ch = Channels, n = _in.Count / ch, len = (int)Math.Round(n / Tempo);
        _out = new float[len * ch]; _outPos = 0;
        for (int c = 0; c < ch && n > 0; c++)
        {
            var x = new float[n];
            for (int i = 0; i < n; i++) x[i] = _in[i * ch + c];
            var y = Operation.TimeStretch(new DiscreteSignal(SampleRate, x), 1 / Tempo, TsmAlgorithm.PhaseVocoderPhaseLocking).Samples;
            for (int i = 0; i < Math.Min(len, y.Length); i++) _out[i * ch + c] = y[i];
        }
        _in.Clear();
    }
}
