namespace LanvaVio.Core;

/// <summary>
/// Pure, testable editing operations on an <see cref="AudioBuffer"/>.
/// Ranges are [start, end) in frames; everything is clamped.
/// </summary>
public static class Ops
{
    // ---------- structural edits ----------

    public static AudioBuffer Cut(AudioBuffer a, int start, int end)
    {
        // The removed audio is sliced before Delete replaces the backing array.
        var (s, e) = a.Clamp(start, end);
        var removed = a.Slice(s, e);
        Delete(a, s, e);
        return removed;
    }

    public static void Delete(AudioBuffer a, int start, int end)
    {
        var (s, e) = a.Clamp(start, end);
        // An empty or reversed-to-empty range leaves Data untouched.
        if (e <= s) return;
        int ch = a.Channels;
        var data = new float[a.Data.Length - (e - s) * ch];
        Array.Copy(a.Data, 0, data, 0, s * ch);
        Array.Copy(a.Data, e * ch, data, s * ch, a.Data.Length - e * ch);
        a.Replace(data);
    }

    public static void Trim(AudioBuffer a, int start, int end)
    {
        var (s, e) = a.Clamp(start, end);
        a.Replace(a.Data[(s * a.Channels)..(e * a.Channels)]);
    }

    public static void Insert(AudioBuffer a, int at, AudioBuffer clip)
    {
        at = Math.Clamp(at, 0, a.Frames);
        var src = Convert(clip, a.Channels);
        int ch = a.Channels;
        var data = new float[a.Data.Length + src.Length];
        Array.Copy(a.Data, 0, data, 0, at * ch);
        Array.Copy(src, 0, data, at * ch, src.Length);
        // The tail moves past the inserted samples; the clip has already been converted to this
        // buffer's channel count.
        Array.Copy(a.Data, at * ch, data, at * ch + src.Length, a.Data.Length - at * ch);
        a.Replace(data);
    }

    /// <summary>Mix a clip over the buffer starting at <paramref name="at"/>,
    /// growing the buffer as needed.</summary>
    public static void MixIn(AudioBuffer a, int at, AudioBuffer clip, float gain = 1f)
    {
        var src = Convert(clip, a.Channels);
        int ch = a.Channels;
        // A start before the buffer is clamped to its first frame, as in Insert.
        at = Math.Max(0, at);
        int need = at * ch + src.Length;
        if (need > a.Data.Length)
        {
            var grown = new float[need];
            // Growing pads with zeros, so mixing past the end sounds like mixing over silence.
            Array.Copy(a.Data, grown, a.Data.Length);
            a.Replace(grown);
        }
        for (int i = 0; i < src.Length; i++)
            a.Data[at * ch + i] = Math.Clamp(a.Data[at * ch + i] + src[i] * gain, -1f, 1f);
    }

    private static float[] Convert(AudioBuffer clip, int channels)
    {
        // When the channel counts match, the clip's own array is returned without copying.
        if (clip.Channels == channels) return clip.Data;
        var data = new float[clip.Frames * channels];
        for (int f = 0; f < clip.Frames; f++)
        {
            float mono = 0;
            for (int c = 0; c < clip.Channels; c++) mono += clip.Data[f * clip.Channels + c];
            mono /= clip.Channels;
            for (int c = 0; c < channels; c++)
                data[f * channels + c] = clip.Channels == 1 ? clip.Data[f] : mono;
        }
        return data;
    }

    public static void InsertSilence(AudioBuffer a, int at, int frames)
        => Insert(a, at, new AudioBuffer(new float[Math.Max(0, frames) * a.Channels],
                                         a.Channels, a.Rate));

    // ---------- non-destructive-in-place edits ----------

    public static void Gain(AudioBuffer a, int start, int end, double db)
    {
        var (s, e) = a.Clamp(start, end);
        // Decibels to amplitude: +6 dB gives about 1.995 and -6 dB about 0.501.
        float g = (float)Math.Pow(10, db / 20);
        for (int i = s * a.Channels; i < e * a.Channels; i++)
            a.Data[i] = Math.Clamp(a.Data[i] * g, -1f, 1f);
    }

    /// <summary>Linear ramp, squared when <paramref name="curve"/> is "log" (the default).</summary>
    public static void Fade(AudioBuffer a, int start, int end, bool fadeIn, string curve = "log")
    {
        var (s, e) = a.Clamp(start, end);
        int len = e - s;
        // Ranges of zero or one frame are skipped, since the ramp divides by len - 1.
        if (len <= 1) return;
        for (int f = 0; f < len; f++)
        {
            // The ramp reaches 0 and 1 exactly at the range ends; with len 5 the steps are 0, .25,
            // .5, .75, 1, or 0, .0625, .25, .5625, 1 when squared.
            double lin = (double)f / (len - 1);
            double v = fadeIn ? lin : 1 - lin;
            if (curve == "log") v *= v; // squared ramp
            for (int c = 0; c < a.Channels; c++)
                a.Data[(s + f) * a.Channels + c] *= (float)v;
        }
    }

    // ---------- analysis ----------

    public static float Peak(AudioBuffer a, int start, int end)
    {
        var (s, e) = a.Clamp(start, end);
        float peak = 0;
        for (int i = s * a.Channels; i < e * a.Channels; i++)
        {
            float v = Math.Abs(a.Data[i]);
            if (v > peak) peak = v;
        }
        return peak;
    }

    public static double Rms(AudioBuffer a, int start, int end)
    {
        var (s, e) = a.Clamp(start, end);
        double sum = 0;
        int n = (e - s) * a.Channels;
        if (n == 0) return 0;
        for (int i = s * a.Channels; i < e * a.Channels; i++) sum += a.Data[i] * a.Data[i];
        return Math.Sqrt(sum / n);
    }

    /// <summary>
    /// Near-zero levels floor at -120 dB instead of reaching log10(0).
    /// </summary>
    public static double ToDb(double v) => v <= 1e-9 ? -120 : 20 * Math.Log10(v);

    public static double Normalize(AudioBuffer a, int start, int end, double targetDb = -1)
    {
        float peak = Peak(a, start, end);
        // Near-silent ranges are left alone, so tiny noise is never blown up to full scale.
        if (peak < 1e-6) return 0;
        // Gain in dB moving the peak to the target: a 0.5 peak (about -6 dB) with target -1 gets
        // about +5 dB.
        double gain = targetDb - ToDb(peak);
        Gain(a, start, end, gain);
        return gain;
    }

    /// <summary>Time-reverse [start, end) in place.</summary>
    public static void Reverse(AudioBuffer a, int start, int end)
    {
        var (s, e) = a.Clamp(start, end);
        int ch = a.Channels;
        for (int i = s, j = e - 1; i < j; i++, j--)
            for (int c = 0; c < ch; c++)
                (a.Data[i * ch + c], a.Data[j * ch + c]) = (a.Data[j * ch + c], a.Data[i * ch + c]);
    }

    /// <summary>Average all channels of a range down to mono (written to every channel), in place.</summary>
    public static void ToMono(AudioBuffer a, int start, int end)
    {
        var (s, e) = a.Clamp(start, end);
        int ch = a.Channels;
        if (ch < 2) return;
        for (int f = s; f < e; f++)
        {
            float sum = 0;
            for (int c = 0; c < ch; c++) sum += a.Data[f * ch + c];
            sum /= ch;
            for (int c = 0; c < ch; c++) a.Data[f * ch + c] = sum;
        }
    }

    /// <summary>Find silent regions: windows below <paramref name="thresholdDb"/> lasting
    /// at least <paramref name="minSeconds"/>. Regions are returned as frame ranges.</summary>
    public static List<(int start, int end)> FindSilence(AudioBuffer a,
        double thresholdDb = double.NaN, double minSeconds = 0.6)
    {
        // At 48 kHz each window is 960 frames; the last window may be shorter, and Rms clamps it.
        int win = Math.Max(1, a.Rate / 50); // 20 ms analysis window
        if (double.IsNaN(thresholdDb))
            thresholdDb = AutoThreshold(a);
        var res = new List<(int, int)>();
        int? runStart = null;
        for (int f = 0; f < a.Frames; f += win)
        {
            bool silent = ToDb(Rms(a, f, f + win)) < thresholdDb;
            if (silent && runStart == null) runStart = f;
            if (!silent && runStart != null)
            {
                // A run ends at the first loud window and counts only if it lasts at least
                // minSeconds.
                if ((double)(f - runStart.Value) / a.Rate >= minSeconds)
                    res.Add((runStart.Value, f));
                runStart = null;
            }
        }
        // A silent run that reaches the end of the buffer closes at Frames.
        if (runStart != null && (double)(a.Frames - runStart.Value) / a.Rate >= minSeconds)
            res.Add((runStart.Value, a.Frames));
        return res;
    }

    /// <summary>Pick a threshold relative to the recording's own level: between the
    /// quiet background (10th percentile RMS) and the speech peak (90th percentile).</summary>
    public static double AutoThreshold(AudioBuffer a)
    {
        int win = Math.Max(1, a.Rate / 50);
        var levels = new List<double>();
        for (int f = 0; f < a.Frames; f += win) levels.Add(ToDb(Rms(a, f, f + win)));
        // Fewer than ten windows (under about 0.2 s) give too few levels for percentiles, so a
        // fixed -45 dB is used.
        if (levels.Count < 10) return -45;
        levels.Sort();
        double floor = levels[levels.Count / 10];
        double top = levels[levels.Count * 9 / 10];
        // Dynamic range too flat => mostly noise, mostly speech, or continuous —
        // a threshold would either delete nothing or everything
        if (top - floor < 15) return -45;
        // quarter of the way up from the background
        return Math.Max(-60, floor + (top - floor) * 0.25);
    }

    /// <summary>Finds all silent regions and shortens each to a short gap, in place.
    /// Returns the number of seconds removed.</summary>
    public static double RemoveSilence(AudioBuffer a, double thresholdDb = double.NaN,
        double minSeconds = 0.6, double keepSeconds = 0.25)
    {
        var regions = FindSilence(a, thresholdDb, minSeconds);
        // Half the kept gap on each side: 0.25 s at 48 kHz keeps 6000 frames at each end of a
        // region.
        int keep = (int)(keepSeconds * a.Rate / 2);
        // Delete from the end backwards so earlier frame indices stay valid
        int removedFrames = 0;
        foreach (var (s, e) in regions.OrderByDescending(r => r.start))
        {
            // compress to keepSeconds (half kept on each side)
            int start = s + keep;
            int end = e - keep;
            // Regions shorter than keepSeconds are left whole.
            if (end > start)
            {
                Delete(a, start, end);
                removedFrames += end - start;
            }
        }
        return (double)removedFrames / a.Rate;
    }

    /// <summary>Min/max per pixel column, for the waveform display.</summary>
    public static (float min, float max)[] Peaks(AudioBuffer a, int start, int end, int columns)
    {
        var (s, e) = a.Clamp(start, end);
        columns = Math.Max(1, columns);
        var res = new (float, float)[columns];
        // Fractional frames per column; when columns outnumber frames each column is pushed to at
        // least one frame, clamped to the range end.
        double span = (double)(e - s) / columns;
        int ch = a.Channels;
        for (int c = 0; c < columns; c++)
        {
            int s0 = s + (int)(c * span);
            int e0 = Math.Max(s0 + 1, s + (int)((c + 1) * span));
            e0 = Math.Min(e0, e);
            // Starting at zero means every column spans 0, even when all its samples share one
            // sign.
            float mn = 0, mx = 0;
            // Sampling stride keeps each column to about 256 frames, so short peaks between the
            // sampled frames can be missed.
            int stepLimit = Math.Max(1, (e0 - s0) / 256); // cap work per column
            for (int f = s0; f < e0; f += stepLimit)
                for (int ch2 = 0; ch2 < ch; ch2++)
                {
                    float v = a.Data[f * ch + ch2];
                    if (v < mn) mn = v;
                    if (v > mx) mx = v;
                }
            res[c] = (mn, mx);
        }
        return res;
    }
}
