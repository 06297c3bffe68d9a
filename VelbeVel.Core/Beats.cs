/*
 * Turns a per-bucket peak envelope into beat times, silent ranges and high-energy ranges, and
 * applies them to the project's "video" track. Detect returns beat times measured from the start
 * of the peak array. EstimateBpm reads their median spacing, and OnTimeline maps them through a
 * music clip onto the timeline for SplitVideo and RetimePhotos. KeepRanges turns the ranges to
 * keep into end trims plus a CutSilence call for interior gaps. Editing methods change the Project
 * in place through Editing, and small records at the end describe filter, sound and font catalog
 * entries.
 */
namespace VelbeVel.Core;

/// <summary>
/// Détection heuristique des temps musicaux : découpe sur les temps,
/// photos en rythme, silences et moments forts.
/// </summary>
public static class Beats
{
    /// <summary>Détection de temps à partir des pics d’un timeline (énergie :
    /// flux d’énergie vs moyenne glissante, seuil ajusté par la sensibilité 0..1).</summary>
    public static List<long> Detect(IReadOnlyList<float> peaks, long bucketUs, double sensitivity = 0.5, long minGapUs = 300_000)
    {
        int n = peaks.Count;
        var outBeats = new List<long>();
        // Fewer than four buckets yields no beats; the peak test below also needs a neighbour on
        // each side.
        if (n < 4) return outBeats;
        double s = Math.Clamp(sensitivity, 0, 1);
        // énergie
        var e = new double[n];
        for (int i = 0; i < n; i++) e[i] = (double)peaks[i] * peaks[i];
        // Number of buckets in half a second, at least one; with 10 ms buckets this is 50.
        int halfBack = Math.Max(1, (int)Math.Round(0.5e6 / bucketUs)); // 0.5 s d’avant
        var flux = new double[n];
        double acc = 0;
        for (int i = 0; i < n; i++)
        {
            // Before e[i] is added, acc holds the sum of the previous min(i, halfBack) energies,
            // so avg is a trailing mean; at i = 0 it equals e[0], giving flux 0.
            double avg = i == 0 ? e[0] : acc / Math.Min(i, halfBack);
            // Only rises above the recent average count as onset energy.
            flux[i] = Math.Max(0, e[i] - avg);
            acc += e[i];
            if (i >= halfBack) acc -= e[i - halfBack];
        }
        // The local statistics use buckets from i - halfWin up to i + halfWin, exclusive, clipped
        // to the array.
        int halfWin = Math.Max(2, (int)Math.Round(2.0e6 / bucketUs)); // ±2 s
        // Sensitivity 0 gives k = 1.8, 0.5 gives 1.1 and 1 gives 0.4 standard deviations above the
        // local mean.
        double k = 1.8 - 1.4 * s;   // sensibilité haute → seuil bas
        double last = double.NegativeInfinity;
        for (int i = 1; i < n - 1; i++)
        {
            int lo = Math.Max(0, i - halfWin), hi = Math.Min(n, i + halfWin);
            double mean = 0; for (int j = lo; j < hi; j++) mean += flux[j]; mean /= hi - lo;
            double varr = 0; for (int j = lo; j < hi; j++) varr += (flux[j] - mean) * (flux[j] - mean);
            double sd = Math.Sqrt(varr / (hi - lo));
            // The constant keeps an all-zero flux region from producing beats.
            double thr = mean + k * sd + 0.005;
            // Ties with neighbours still pass, so a plateau can fire on consecutive buckets; the
            // minGapUs check then drops the extra hits.
            if (flux[i] >= thr && flux[i] >= flux[i - 1] && flux[i] >= flux[i + 1])
            {
                long tUs = i * bucketUs;
                // last starts at negative infinity so the first candidate is always accepted;
                // later gaps are measured from the last accepted beat.
                if (tUs - last >= minGapUs)
                {
                    outBeats.Add(tUs);
                    last = tUs;
                }
            }
        }
        return outBeats;
    }

    /// <summary>Tempo estimé depuis la médiane des intervalles (0 = inconnu).</summary>
    public static int EstimateBpm(IReadOnlyList<long> beats)
    {
        if (beats.Count < 4) return 0;
        var gaps = new List<long>();
        for (int i = 1; i < beats.Count; i++) gaps.Add(beats[i] - beats[i - 1]);
        gaps.Sort();
        // For an even count this takes the upper median: gaps of 400, 500, 500 and 600 ms give 500
        // ms.
        long med = gaps[gaps.Count / 2];
        if (med <= 0) return 0;
        // 6e7 microseconds per minute; 500 ms gives 120 BPM, while 250 ms gives 240, which the
        // loops fold to 120.
        double bpm = 6.0e7 / med;
        while (bpm > 180) bpm /= 2;
        while (bpm < 60) bpm *= 2;
        return (int)Math.Round(bpm);
    }

    /// <summary>Convertit les temps source (du son) en temps timeline.</summary>
    public static List<long> OnTimeline(IReadOnlyList<long> beats, Clip music, int every = 1)
    {
        var outt = new List<long>();
        int k = 0;
        foreach (var b in beats)
        {
            if (b < music.In) continue;
            // The source offset from In is divided by speed (floored at 0.01): In 2 s, StartUs 10
            // s, speed 2 and a beat at 6 s give 12 s.
            long t = music.StartUs + (long)Math.Round((b - music.In) / Math.Max(0.01, music.SpeedOr1));
            // Stops at the first beat past the clip end, so beats are expected in ascending order.
            if (t > music.EndUs) break;
            // k counts only beats inside the clip, so every = 2 keeps the first, third and fifth
            // of them.
            if (k++ % Math.Max(1, every) == 0) outt.Add(t);
        }
        return outt;
    }

    /// <summary>Coupe chaque clip vidéo sur les temps qui tombent à l’intérieur (marge minPieceUs).</summary>
    public static int SplitVideo(Project p, IReadOnlyList<long> beatsTimeline, long minPieceUs = 400_000)
    {
        var track = p.Track("video");
        int count = 0;
        foreach (long t in beatsTimeline)
        {
            // The beat must lie more than minPieceUs inside a clip, so both pieces keep at least
            // that length; later beats search the already split clip list.
            var c = track.Clips.FirstOrDefault(c => t > c.StartUs + minPieceUs && t < c.EndUs - minPieceUs);
            if (c != null && Editing.Split(p, c.Id, t) != null) count++;
        }
        return count;
    }

    /// <summary>Ajuste la durée des photos pour tenir jusqu’au temps suivant ; ripple.</summary>
    public static int RetimePhotos(Project p, IReadOnlyList<long> beatsTimeline, long minUs = 200_000)
    {
        if (beatsTimeline.Count < 2) return 0;
        var track = p.Track("video");
        int done = 0, bi = 0;
        // t is the running timeline position rebuilt from accumulated durations, including the new
        // photo durations.
        long t = 0;
        foreach (var c in track.Clips)
        {
            bool isPhoto = p.Sources.TryGetValue(c.SourceId ?? "", out var ms) && ms.Kind == "image";
            while (bi < beatsTimeline.Count && beatsTimeline[bi] <= t) bi++;
            // A photo is stretched only when that beat is not the last one. With beats at 0.5, 1.0
            // and 1.5 s, a photo at t = 0 gets 0.5 s, but at t = 1.0 bi is 2 and the photo keeps
            // its duration.
            if (isPhoto && bi + 1 <= beatsTimeline.Count - 1)
            {
                // A beat closer than minUs still gives minUs, so t can pass that beat.
                long want = Math.Max(minUs, beatsTimeline[bi] - t);
                c.DurationUs = want;
                // Out moves by the same microseconds as the duration, with no speed factor.
                c.Out = c.In + want;
                t += want;
                done++;
            }
            else t += c.DurationUs;
        }
        Editing.Ripple(track);
        Editing.Touch(p);
        return done;
    }

    /// <summary>Silences dans les pics : plages en µs, réduites de padUs de chaque côté.</summary>
    public static List<(long, long)> SilenceRanges(IReadOnlyList<float> peaks, long bucketUs,
        double threshold = 0.08, long minUs = 600_000, long padUs = 120_000)
    {
        var outp = new List<(long, long)>();
        // Peaks are normalised by their maximum, floored so empty or all-zero input doesn't divide
        // by zero.
        float max = Math.Max(1e-4f, peaks.Count > 0 ? peaks.Max() : 0f);
        int start = -1;
        // Closes an open silent run that ends before endIdx and shrinks it by padUs on each side.
        // With 10 ms buckets, the run 100..200 becomes 1.12–1.88 s, which is kept because 760 ms ≥
        // minUs.
        void Flush(int endIdx)
        {
            if (start < 0) return;
            long a = start * bucketUs + padUs, b = endIdx * bucketUs - padUs;
            if (b - a >= minUs) outp.Add((a, b));
            start = -1;
        }
        for (int i = 0; i < peaks.Count; i++)
        {
            bool silent = peaks[i] / max < threshold;
            if (silent && start < 0) start = i;
            if (!silent) Flush(i);
        }
        // Closes a silent run that reaches the end of the peaks.
        Flush(peaks.Count);
        return outp;
    }

    /// <summary>Moments forts pour viser targetUs : fenêtres d’énergie max + bonus temps.
    /// Renvoie des plages triées, fenêtres adjacentes fusionnées.</summary>
    public static List<(long, long)> Highlights(IReadOnlyList<float> peaks, long bucketUs,
        long targetUs, long windowUs = 1_000_000, long minUs = 1_500_000, IReadOnlyList<long>? beatsUs = null)
    {
        int n = peaks.Count;
        var outp = new List<(long, long)>();
        if (n == 0 || targetUs <= 0) return outp;
        long totalUs = n * bucketUs;
        // A target at least as long as the audio returns the whole span.
        if (targetUs >= totalUs) { outp.Add((0, totalUs)); return outp; }
        int win = Math.Max(1, (int)Math.Round((double)windowUs / bucketUs));
        // Ceiling division, so the last window may be partial.
        int nWin = (n + win - 1) / win;
        var score = new double[nWin];
        for (int w = 0; w < nWin; w++)
        {
            double s = 0; int cnt = 0;
            for (int i = w * win; i < Math.Min(n, (w + 1) * win); i++) { s += (double)peaks[i] * peaks[i]; cnt++; }
            score[w] = cnt > 0 ? s / cnt : 0;
        }
        if (beatsUs != null)
            foreach (long bt in beatsUs)
            {
                int w = (int)(bt / windowUs);
                // Each beat in a window adds a small bonus, so windows with several beats gain
                // more.
                if (w >= 0 && w < nWin) score[w] += 0.02;
            }
        // Windows are taken by score, highest first; ties go to the earlier window.
        var pick = Enumerable.Range(0, nWin).OrderByDescending(i => score[i]).ThenBy(i => i);
        var chosen = new SortedSet<int>();
        long total = 0;
        foreach (int w in pick)
        {
            // Selection stops once the target is reached, so the total can exceed it by up to one
            // window.
            if (total >= targetUs) break;
            chosen.Add(w);
            total += Math.Min(windowUs, totalUs - w * windowUs);
        }
        // fusionner fenêtres adjacentes
        foreach (int w in chosen)
        {
            long a = w * windowUs, b = Math.Min(totalUs, (w + 1) * windowUs);
            // chosen is sorted, so consecutive windows merge: windows 3 and 4 of one second become
            // 3–5 s.
            if (outp.Count > 0 && outp[^1].Item2 == a) outp[^1] = (outp[^1].Item1, b);
            else outp.Add((a, b));
        }
        // chaque plage ≥ minUs (élargie autour de son centre)
        for (int k = 0; k < outp.Count; k++)
        {
            var (a, b) = outp[k];
            if (b - a < minUs)
            {
                // A short range first grows forward up to the next range, then backward down to
                // the previous range's end. With (4 s, 5 s), minUs 1.5 s and the next range at 5.2
                // s, b becomes 5.2 s and a becomes 3.7 s.
                long next = k + 1 < outp.Count ? outp[k + 1].Item1 : totalUs;
                long prev = k > 0 ? outp[k - 1].Item2 : 0;
                b = Math.Min(next, a + minUs);
                if (b - a < minUs) a = Math.Max(prev, b - minUs);
                outp[k] = (a, b);
            }
        }
        return outp;
    }

    /// <summary>Ne garde que les plages données (temps source) du clip : retire le reste, puis ripple.</summary>
    public static int KeepRanges(Project p, string clipId, IReadOnlyList<(long, long)> ranges)
    {
        var track = p.Track("video");
        var c0 = track.Clips.FirstOrDefault(c => c.Id == clipId);
        if (c0 == null || ranges.Count == 0) return 0;
        // The clip's position is captured before any edit so all trim targets use the original
        // geometry.
        long inU = c0.In, outU = c0.Out, st = c0.StartUs, du = c0.DurationUs;
        double sp = c0.SpeedOr1;
        // Ranges are clipped to the clip's In–Out span, empty ones are dropped, and the rest are
        // sorted by start.
        var clamped = ranges.Select(r => (Math.Max(inU, r.Item1), Math.Min(outU, r.Item2)))
            .Where(r => r.Item2 > r.Item1).OrderBy(r => r.Item1).ToList();
        var gaps = new List<(long, long)>();
        long cur = inU;
        foreach (var r in clamped)
        {
            // gaps are the source spans between kept ranges, which are to be removed. Overlapping
            // ranges merge through cur.
            if (r.Item1 > cur) gaps.Add((cur, r.Item1));
            cur = Math.Max(cur, r.Item2);
        }
        if (cur < outU) gaps.Add((cur, outU));
        var mid = gaps.Where(g => g.Item1 > inU && g.Item2 < outU).ToList();
        var fromStart = gaps.Where(g => g.Item1 == inU).ToList();
        var toEnd = gaps.Where(g => g.Item2 == outU && g.Item1 > inU).ToList();
        // The end is trimmed first, then interior gaps, then the start. A source span becomes
        // timeline time by dividing by speed: st 10 s, du 8 s, speed 2 and a 4 s end gap trim the
        // end to 16 s.
        if (toEnd.Count > 0)
            Editing.Trim(p, clipId, "end", st + du - (long)Math.Round((toEnd[0].Item2 - toEnd[0].Item1) / sp));
        if (mid.Count > 0)
            CutSilence(p, clipId, mid);
        if (fromStart.Count > 0)
            Editing.Trim(p, clipId, "start", st + (long)Math.Round((fromStart[0].Item2 - fromStart[0].Item1) / sp));
        Editing.Ripple(track);
        Editing.Touch(p);
        // Returns the number of kept ranges after clamping, not the number of edits.
        return clamped.Count;
    }

    /// <summary>Découpe les segments silencieux et retire leur durée de la vidéo.
    /// Les ranges sont en temps source de la vidéo du clip (remappées via split).</summary>
    public static int CutSilence(Project p, string clipId, IReadOnlyList<(long, long)> ranges)
    {
        var track = p.Track("video");
        var orig = track.Clips.FirstOrDefault(c => c.Id == clipId);
        if (orig == null) return 0;
        string? sourceId = orig.SourceId;
        int done = 0;
        // Only ranges strictly inside the original clip are used, in descending order of source
        // start.
        foreach (var r in ranges.Where(r => r.Item1 > orig.In && r.Item2 < orig.Out).OrderByDescending(r => r.Item1))
        {
            // Finds the current piece of the same source that strictly contains the range, since
            // earlier iterations may have split the clip.
            var c = track.Clips.FirstOrDefault(c => c.Kind == "video" && c.SourceId == sourceId
                && r.Item1 > c.In && r.Item2 < c.Out);
            if (c == null) continue;
            long tStart = c.StartUs + (long)Math.Round((r.Item1 - c.In) / c.SpeedOr1);
            long tEnd = c.StartUs + (long)Math.Round((r.Item2 - c.In) / c.SpeedOr1);
            // Spans shorter than 100 ms on the timeline are skipped.
            if (tEnd - tStart < 100_000) continue;
            if (Editing.Split(p, c.Id, tEnd) == null) continue;
            // After the split at tEnd, the left piece is looked up by its start time and split at
            // tStart; the piece starting at tStart is the silence that gets removed.
            var victim = track.Clips.FirstOrDefault(x => x.StartUs == c.StartUs);
            if (victim == null || Editing.Split(p, victim.Id, tStart) == null) continue;
            var silence = track.Clips.FirstOrDefault(c => c.StartUs == tStart);
            if (silence != null)
            {
                Editing.Remove(p, silence.Id);
                done++;
            }
        }
        return done;
    }
}

// === Bibliothèques : filtres / sons / polices ===

public sealed record FilterDef(string Id, string Name, float[] Matrix);
public sealed record NamedItem(string Id, string Name);
/// <summary>
/// FileName joins Id and Ext with a dot, so Id "click" with Ext "wav" gives "click.wav".
/// </summary>
public sealed record SoundDef(string Id, string Name, string Group, string Ext, long DurationUs)
{
    public string FileName => Id + "." + Ext;
}
public sealed record FontDef(string Id, string Name);
