/*
 * Checks beat detection and the level helpers of Beats on synthetic peak lists made of 50 ms
 * bands. It also checks the edits on one-track projects built by Timeline. Each edit test compares
 * the returned count of cuts or retimed clips, then reads the whole track back through Layout as
 * (start, duration, in, out) tuples in track order. All times are in microseconds, with S being
 * one second.
 */
using VelbeVel.Core;

namespace VelbeVel.Tests.Core;

public class BeatsTests
{
    const long S = 1_000_000;

    // Projekt s jednou stopou "video"; klipy (zdroj, in, out, rychlost) idu za sebou.
    static Project Timeline(string kind, params (long In, long Out, double Speed)[] clips)
    {
        var p = new Project();
        p.Sources["src"] = new MediaSource { Id = "src", Kind = kind, DurationUs = 60 * S };
        var tr = p.Track("video");
        foreach (var (i, o, sp) in clips)
            tr.Clips.Add(new Clip { Id = Editing.NewId(), SourceId = "src", In = i, Out = o, Speed = sp, DurationUs = (long)((o - i) / sp) });
        // Ripple fills in StartUs, so every expected layout below starts at 0 and each clip
        // follows the one before it.
        Editing.Ripple(tr);
        return p;
    }

    static (long Start, long Dur, long In, long Out)[] Layout(Project p) =>
        p.Track("video").Clips.Select(c => (c.StartUs, c.DurationUs, c.In, c.Out)).ToArray();

    [Fact]
    public void DetectAndBpmFindPulseEveryHalfSecond()
    {
        // 10 s v 50 ms pasmach, uder kazdych 10 pasiem (0,5 s = 120 BPM), medzi nimi slaby sum
        var peaks = Enumerable.Range(0, 200).Select(i => i % 10 == 5 ? 0.9f : 0.05f + 0.01f * (i % 3)).ToList();
        // Band 5 starts at 5 × 50 ms = 250 ms, and each pulse comes 10 bands (500 ms) later. So
        // every beat must sit at 250 ms modulo 500 ms, and at least 15 of the 20 pulses must be
        // found.
        var beats = Beats.Detect(peaks, 50_000);
        Assert.True(beats.Count >= 15, string.Join(",", beats));
        Assert.All(beats, b => Assert.Equal(250_000, b % 500_000));
        Assert.Equal(120, Beats.EstimateBpm(beats));
        // Three silent bands give no beats. Three beats are expected to be too few for a tempo, so
        // that call returns 0.
        Assert.Empty(Beats.Detect(new float[3], 50_000));
        Assert.Equal(0, Beats.EstimateBpm(beats.Take(3).ToList()));
    }

    [Fact]
    public void SplitVideoCutsOnBeatsAwayFromEdges()
    {
        var p = Timeline("video", (0, 4 * S, 1));
        // 3,8 s je blizsie ako 0,4 s ku koncu -> nereze
        Assert.Equal(2, Beats.SplitVideo(p, new long[] { S, 2 * S, 3_800_000 }));
        Assert.Equal(new[] { (0L, S, 0L, S), (S, S, S, 2 * S), (2 * S, 2 * S, 2 * S, 4 * S) }, Layout(p));
    }

    [Fact]
    public void RetimePhotosStretchesPhotosToNextBeat()
    {
        var p = Timeline("image", (0, S, 1), (0, S, 1), (0, S, 1));
        Assert.Equal(3, Beats.RetimePhotos(p, new long[] { 0, 700_000, 1_500_000, 2_600_000, 4 * S }));
        // Each photo is stretched from one beat to the next: 0–0.7 s, 0.7–1.5 s and 1.5–2.6 s. In
        // stays 0 and Out equals the new duration. The beat at 4 s is left over, since there is no
        // fourth photo.
        Assert.Equal(new[] { (0L, 700_000L, 0L, 700_000L), (700_000, 800_000, 0, 800_000), (1_500_000, 1_100_000, 0, 1_100_000) }, Layout(p));
        // video (nie fotka) ostane
        var v = Timeline("video", (0, S, 1));
        Assert.Equal(0, Beats.RetimePhotos(v, new long[] { 0, 500_000, S }));
        Assert.Equal(S, v.Track("video").Clips[0].DurationUs);
    }

    [Fact]
    public void KeepRangesLeavesOnlyRangesAtClipSpeed()
    {
        // 10 s zdroja pri rychlosti 2 = 5 s na timeline; ponechat 2–4 s a 6–8 s zdroja
        var p = Timeline("video", (0, 10 * S, 2));
        var id = p.Track("video").Clips[0].Id;
        Assert.Equal(2, Beats.KeepRanges(p, id, new[] { (2 * S, 4 * S), (6 * S, 8 * S) }));
        // At speed 2, each 2 s source range takes 1 s of timeline. So the kept pieces sit at 0 s
        // and 1 s, and the project shrinks to 2 s.
        Assert.Equal(new[] { (0L, S, 2 * S, 4 * S), (S, S, 6 * S, 8 * S) }, Layout(p));
        Assert.Equal(id, p.Track("video").Clips[0].Id);
        Assert.Equal(2 * S, p.DurationUs);
        Assert.Equal(0, Beats.KeepRanges(p, "nie", new[] { (0L, S) }));
    }

    [Fact]
    public void CutSilenceRemovesRangesAndClosesGaps()
    {
        var p = Timeline("video", (0, 6 * S, 1), (0, S, 1));
        var id = p.Track("video").Clips[0].Id;
        // posledny rozsah je na timeline kratsi ako 0,1 s -> preskoceny
        Assert.Equal(2, Beats.CutSilence(p, id, new[] { (S, 2 * S), (4 * S, 4_500_000), (5 * S, 5_050_000) }));
        // Cutting 1–2 s and 4–4.5 s leaves source 0–1, 2–4 and 4.5–6 s at timeline 0, 1 and 3 s.
        // The second clip then ripples back from 6 s to 4.5 s.
        Assert.Equal(new[] { (0L, S, 0L, S), (S, 2 * S, 2 * S, 4 * S), (3 * S, 1_500_000, 4_500_000, 6 * S), (4_500_000, S, 0, S) }, Layout(p));
    }

    [Fact]
    public void SilenceHighlightsAndBeatsOnTimeline()
    {
        var peaks = Enumerable.Range(0, 60).Select(i => i is >= 10 and < 30 ? 0.01f : 0.8f).ToList();
        // Quiet bands 10–29 span 0.5–1.5 s. The expected silence is that span narrowed by 120 ms
        // at each end.
        Assert.Equal(new[] { (620_000L, 1_380_000L) }, Beats.SilenceRanges(peaks, 50_000));
        // najhlasnejsie okno 4–5 s, rozsirene na minUs 1,5 s doprava
        var loud = Enumerable.Range(0, 200).Select(i => i / 20 == 4 ? 0.9f : 0.1f).ToList();
        Assert.Equal(new[] { (4 * S, 5_500_000L) }, Beats.Highlights(loud, 50_000, S));
        var music = new Clip { StartUs = 10 * S, DurationUs = 2 * S, In = S, Speed = 2 };
        // The music clip plays source 1–5 s (In 1 s, 2 s long at speed 2). Beats at 1, 2 and 3 s
        // map to 10, 10.5 and 11 s, while those at 0 and 9 s fall outside. every: 2 then keeps
        // every other one.
        Assert.Equal(new long[] { 10 * S, 11 * S }, Beats.OnTimeline(new long[] { 0, S, 2 * S, 3 * S, 9 * S }, music, every: 2));
    }
}
