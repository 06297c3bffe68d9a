using System;
using System.Collections.Generic;

namespace VelbeVel.Core;

/// <summary>
/// Cítanie hlasitosti/urovne (peak 0...1) z ulozenych waveform-ov — NIE dekódovanie.
/// Efekty si ukladajú hlasitost do 40ms "levels" pasiem (per-klip).
/// </summary>
public static class Levels
{
    /// <summary>
    /// 40 ms per bucket gives 25 buckets per second.
    /// </summary>
    public const long LevelBucketUs = 40_000;

    /// <summary>Peak 0...1 v case zdroja z cached waveform-u; sourceUs je cas v zdroji v µs.</summary>
    public static double? WaveformPeakAt(IReadOnlyList<double>? wf, long sourceDurationUs, long sourceUs)
    {
        if (wf is null || wf.Count == 0 || sourceDurationUs <= 0) return null;
        // The time is mapped proportionally to an index. With a 10 s source and 100 peaks, 2.5 s
        // gives index 25. Out-of-range times are clamped to the ends.
        int i = (int)Math.Clamp(Math.Floor(sourceUs / (double)sourceDurationUs * wf.Count), 0, wf.Count - 1);
        return wf[i];
    }

    /// <summary>Hlasitost 0...1 v case timeUs z video/audio klipov (stlmene video vynechane). Volac dodá `waveform(MediaSource)` (aj null/prázdne).</summary>
    public static double LoudnessAt(Project p, long timeUs, Func<MediaSource, IReadOnlyList<double>?> waveform)
    {
        double best = 0;
        void Consider(Clip h, bool video)
        {
            if (video && h.IsMuted) return;
            // The clip's range is half-open, so a clip does not count at its EndUs.
            if (timeUs < h.StartUs || timeUs >= h.EndUs) return;
            if (h.SourceId is not { } sid || !p.Sources.TryGetValue(sid, out var s)) return;
            // Timeline time is converted to source time through the in point and speed.
            long sourceUs = h.In + (long)Math.Round((timeUs - h.StartUs) * h.SpeedOr1);
            var peak = waveform(s) is not { } w ? null : WaveformPeakAt(w, s.DurationUs, sourceUs);
            if (peak is null) return;
            // Volume above 1 is capped, so the result stays within the peak range.
            double level = peak.Value * Math.Min(1, h.VolumeOr1);
            if (level > best) best = level;
        }
        // Only video clips on the "video" track and audio clips on the "audio" track are
        // considered. A missing track is treated as empty.
        foreach (var h in p.TrackOf("video")?.Clips ?? new List<Clip>()) if (h.Kind == "video") Consider(h, true);
        foreach (var h in p.TrackOf("audio")?.Clips ?? new List<Clip>()) if (h.Kind == "audio") Consider(h, false);
        // The loudest clip wins. Levels are never summed.
        return Math.Clamp(best, 0, 1);
    }

    /// <summary>Pásma (40ms = LevelBucketUs) z hlasitosti pod efektovým klipom (LoudnessAt). Vráti prázdne pole ak v timeline nie je hlasitosť.</summary>
    public static double[] EffectLevels(Project p, Clip effect, Func<MediaSource, IReadOnlyList<double>?> waveform)
    {
        // At least one bucket is always made. A 100 ms effect gives ceil(2.5) = 3 buckets.
        int bCount = Math.Max(1, (int)Math.Ceiling(effect.DurationUs / (double)LevelBucketUs));
        var le = new double[bCount]; var any = false;
        for (int j = 0; j < bCount; j++)
        {
            // Each bucket is sampled at its midpoint: 20, 60 and 100 ms for that 100 ms effect.
            double lv = LoudnessAt(p, effect.StartUs + j * LevelBucketUs + LevelBucketUs / 2, waveform);
            le[j] = lv; if (lv > 0) any = true;
        }
        // All-zero loudness gives an empty array, which LevelAt treats as "no levels".
        return any ? le : Array.Empty<double>();
    }

    /// <summary>Lineárna interpolácia 40ms pasiem v case tSec od startu klipu. Bez ulozenych pasiem vráti syntetickú pulzujúcu úroveň.</summary>
    public static double LevelAt(IReadOnlyList<double>? levels, double tSec)
    {
        if (levels is null || levels.Count == 0)
        {
            // sin² gives a smooth pulse between 0.35 and 1.0 with a period of 0.5 s.
            double sn = Math.Abs(Math.Sin(2 * Math.PI * tSec));
            return 0.35 + 0.65 * sn * sn;
        }
        // For tSec = 0.05, f = 1.25, so i = 1, j = 2 and k = 0.25.
        double f = tSec * 1_000_000 / LevelBucketUs;
        int i = (int)Math.Clamp(Math.Floor(f), 0d, levels.Count - 1);
        int j = Math.Min(levels.Count - 1, i + 1);
        // Past the last bucket, f is clamped so the last value is held.
        double k = Math.Clamp(f - i, 0, 1);
        return levels[i] + (levels[j] - levels[i]) * k;
    }
}
