/*
 * Tests the audio editing operations of LanvaVio.Core and its History on AudioBuffer, which holds
 * interleaved float samples, a channel count and a sample rate. Ramp writes f/1000 into frame f,
 * and Frames rounds the samples back ×1000, so every assertion shows which source frames survived
 * an edit. The Ops calls change the buffer in place, and Cut also returns the removed part.
 * History snapshots are pushed before each edit so Undo and Redo can restore them.
 */
using LanvaVio.Core;

namespace VelbeVel.Tests.LanvaVio;

// LanvaVio.Core ako ho pouziva MainWindow: strihy, efekty, ticho, historia, priebeh.
public class AudioEditTests
{
    // mono buffer s hodnotami 0, 1, 2, ... (v tisicinach), aby bolo vidiet, ktore snimky ostali
    static AudioBuffer Ramp(int frames, int channels = 1)
    {
        // Interleaved layout: sample c of frame f is at f * channels + c, and every channel of a
        // frame gets the same value.
        var d = new float[frames * channels];
        for (int f = 0; f < frames; f++) for (int c = 0; c < channels; c++) d[f * channels + c] = f / 1000f;
        return new AudioBuffer(d, channels, 1000);
    }

    /// <summary>
    /// Returns one int per sample, not per frame, so stereo buffers show each value twice.
    /// </summary>
    static int[] Frames(AudioBuffer a) => a.Data.Select(v => (int)Math.Round(v * 1000)).ToArray();

    [Fact]
    public void CutThenPasteAtCursorMovesTheSelection()
    {
        var a = Ramp(10);
        // Cut removes frames [2, 5) from a and returns them as their own buffer.
        var clip = Ops.Cut(a, 2, 5);
        Assert.Equal(new[] { 2, 3, 4 }, Frames(clip));
        Assert.Equal(new[] { 0, 1, 5, 6, 7, 8, 9 }, Frames(a));
        // Position 7 is the end of the now 7-frame buffer, so the cut frames land after 9.
        Ops.Insert(a, 7, clip);
        Assert.Equal(new[] { 0, 1, 5, 6, 7, 8, 9, 2, 3, 4 }, Frames(a));
    }

    [Fact]
    public void DeleteAndTrimKeepTheRightFrames()
    {
        var a = Ramp(10);
        // The bounds are normalised to [3, 8), which removes frames 3 through 7.
        Ops.Delete(a, 8, 3);                       // prehodene hranice
        Assert.Equal(new[] { 0, 1, 2, 8, 9 }, Frames(a));
        Ops.Delete(a, 2, 2);                       // prazdny vyber nic nemaze
        Assert.Equal(5, a.Frames);
        var b = Ramp(10);
        // Trim keeps [3, 10) because the end 50 is limited to the buffer length.
        Ops.Trim(b, 3, 50);                        // koniec za bufferom sa orezava
        Assert.Equal(new[] { 3, 4, 5, 6, 7, 8, 9 }, Frames(b));
    }

    [Fact]
    public void StereoPasteOfMonoClipFillsBothChannels()
    {
        var a = new AudioBuffer(new float[4], 2, 1000);
        Ops.Insert(a, 1, new AudioBuffer(new[] { 0.5f }, 1, 1000));
        // The mono frame is copied into both channels of the new frame 1, between the two existing
        // silent stereo frames.
        Assert.Equal(new[] { 0f, 0f, 0.5f, 0.5f, 0f, 0f }, a.Data);
    }

    [Fact]
    public void MixInBeforeTheStartIsClampedAndPastTheEndGrows()
    {
        var a = Ramp(3);
        // Starting at -2, the 2-frame clip is moved to frame 0 rather than dropped: 0+5 = 5 and
        // 1+5 = 6, while frame 2 stays at 2.
        Ops.MixIn(a, -2, new AudioBuffer(new[] { 0.005f, 0.005f }, 1, 1000));
        Assert.Equal(new[] { 5, 6, 2 }, Frames(a));
        // At frame 2 the clip adds 1 to the existing 2 to make 3. Its second frame is past the
        // end, so the buffer grows to 4 frames.
        Ops.MixIn(a, 2, new AudioBuffer(new[] { 0.001f, 0.001f }, 1, 1000));
        Assert.Equal(new[] { 5, 6, 3, 1 }, Frames(a));
    }

    [Fact]
    public void NormalizeAndGainMoveThePeak()
    {
        var a = new AudioBuffer(new[] { 0.5f, -0.25f, 0.1f, 0f }, 1, 1000);
        // Normalize returns the gain it applied in dB, which is the -1 dB target minus the old
        // peak level in dB.
        double g = Ops.Normalize(a, 0, a.Frames, -1);
        Assert.Equal(-1 - Ops.ToDb(0.5), g, 6);
        Assert.Equal(-1, Ops.ToDb(Ops.Peak(a, 0, a.Frames)), 3);
        Ops.Gain(a, 0, 1, 3);                      // +3 dB nad -1 dB je orezane na 1
        Assert.Equal(1f, a.Data[0]);
        var quiet = new AudioBuffer(new float[8], 1, 1000);
        // Called without a target. A silent buffer has no peak to raise, so the gain is 0.
        Assert.Equal(0, Ops.Normalize(quiet, 0, 8));   // ticho sa nezosilnuje
    }

    [Fact]
    public void FadesRampToAndFromZero()
    {
        var a = new AudioBuffer(Enumerable.Repeat(1f, 5).ToArray(), 1, 1000);
        Ops.Fade(a, 0, 5, true);
        // The default fade-in curve is quadratic over the range: (i/4)² gives 0, 0.0625, 0.25,
        // 0.5625 and 1.
        Assert.Equal(new[] { 0f, 0.0625f, 0.25f, 0.5625f, 1f }, a.Data);
        var b = new AudioBuffer(Enumerable.Repeat(1f, 5).ToArray(), 1, 1000);
        Ops.Fade(b, 0, 5, false, "linear");
        // The linear fade-out gives 1 - i/4.
        Assert.Equal(new[] { 1f, 0.75f, 0.5f, 0.25f, 0f }, b.Data);
    }

    [Fact]
    public void RemoveSilenceShortensLongPausesOnly()
    {
        // 1 s ton, 2 s ticho, 1 s ton, 0.3 s ticho, 1 s ton pri 1000 Hz vzorkovani
        var parts = new List<float>();
        void Tone(double s) { for (int i = 0; i < s * 1000; i++) parts.Add(0.5f * (float)Math.Sin(i * 0.7)); }
        void Quiet(double s) { for (int i = 0; i < s * 1000; i++) parts.Add(0); }
        Tone(1); Quiet(2); Tone(1); Quiet(0.3); Tone(1);
        var a = new AudioBuffer(parts.ToArray(), 1, 1000);
        // Threshold -40 dB, minimum pause 0.6 s, kept pause 0.25 s. The 2 s gap shrinks to 0.25 s,
        // removing 1.75 s, and the 0.3 s gap is shorter than the minimum and stays.
        double removed = Ops.RemoveSilence(a, -40, 0.6, 0.25);
        Assert.Equal(1.75, removed, 2);
        Assert.Equal(5.3 - 1.75, a.Seconds, 2);
    }

    [Fact]
    public void AutoThresholdSitsBetweenFloorAndSpeech()
    {
        // Too short a buffer falls back to -45 dB.
        Assert.Equal(-45, Ops.AutoThreshold(new AudioBuffer(new float[100], 1, 1000)));  // kratke
        // A flat level has no floor-to-speech contrast and also gives -45 dB.
        Assert.Equal(-45, Ops.AutoThreshold(new AudioBuffer(Enumerable.Repeat(0.5f, 2000).ToArray(), 1, 1000))); // ploche
        var d = new float[4000];
        for (int i = 0; i < d.Length; i++) d[i] = i < 2000 ? 0.001f : 0.5f;
        double t = Ops.AutoThreshold(new AudioBuffer(d, 1, 1000));
        // The threshold is placed a quarter of the way from the quiet level to the loud level in
        // dB.
        Assert.Equal(Ops.ToDb(0.001) + (Ops.ToDb(0.5) - Ops.ToDb(0.001)) * 0.25, t, 3);
        // With NaN as the threshold, FindSilence still returns exactly one run, the quiet first 2
        // s.
        Assert.Single(Ops.FindSilence(new AudioBuffer(d, 1, 1000), double.NaN, 0.6));
    }

    [Fact]
    public void ReverseMonoAndInsertSilence()
    {
        var a = Ramp(4, 2);
        // Marks the right channel of frame 0 so the reversal below shows that channels keep their
        // order inside each frame.
        a.Data[1] = 0.9f;
        Ops.Reverse(a, 0, 4);
        // Reversal moves whole frames. Frame 0, with left 0 and right 900, ends up last.
        Assert.Equal(new[] { 3, 3, 2, 2, 1, 1, 0, 900 }, Frames(a));
        Ops.ToMono(a, 3, 4);
        // Frame 3 gets the average of its channels, (0 + 900) / 2 = 450, in both.
        Assert.Equal(new[] { 450, 450 }, Frames(a)[6..]);
        Ops.InsertSilence(a, 1, 2);
        Assert.Equal(6, a.Frames);
        // Two silent frames inserted at frame 1 take sample indices 2..5 and grow the buffer from
        // 4 to 6 frames.
        Assert.Equal(new[] { 0, 0, 0, 0 }, Frames(a)[2..6]);
    }

    [Fact]
    public void UndoRedoRestoreSnapshotsAndNewEditDropsRedo()
    {
        var a = Ramp(6);
        var h = new History();
        // Push stores the state before the edit under its label, so undoing "Zmazať" brings back
        // all 6 frames.
        h.Push(a, "Zmazať"); Ops.Delete(a, 0, 3);
        h.Push(a, "Obrátiť"); Ops.Reverse(a, 0, a.Frames);
        Assert.Equal("Obrátiť", h.UndoLabel);
        Assert.True(h.Undo(a)); Assert.True(h.Undo(a));
        Assert.Equal(6, a.Frames);
        Assert.False(h.Undo(a));
        Assert.True(h.Redo(a));
        // Redo restores the state after the first edit, frames 3..5 of the original ramp.
        Assert.Equal(new[] { 3, 4, 5 }, Frames(a));
        h.Push(a, "+3 dB");
        // A new push after an undo discards the redo entries.
        Assert.False(h.CanRedo);
    }

    [Fact]
    public void HistoryDropsOldestPastLimit()
    {
        var a = Ramp(3);
        var h = new History { Limit = 2 };
        // Three pushes with a limit of 2: the snapshots hold 3, 2 and 1 frames, and the 3-frame
        // one is dropped, so after the loop the buffer is empty.
        for (int i = 0; i < 3; i++) { h.Push(a, "k" + i); Ops.Delete(a, 0, 1); }
        Assert.True(h.Undo(a)); Assert.True(h.Undo(a)); Assert.False(h.Undo(a));
        // Two undos reach the 2-frame snapshot, and the third finds nothing.
        Assert.Equal(2, a.Frames);
    }

    [Fact]
    public void PeaksGiveMinMaxPerColumn()
    {
        var a = new AudioBuffer(new[] { 0.2f, -0.4f, 0.6f, 0.1f }, 1, 1000);
        // Four frames in two columns of two frames each. Each column reports (min, max).
        var p = Ops.Peaks(a, 0, 4, 2);
        Assert.Equal((-0.4f, 0.2f), p[0]);
        // The second column holds 0.6 and 0.1, yet its minimum reads 0, so each column's range
        // includes zero.
        Assert.Equal((0f, 0.6f), p[1]);
        // Asking for more columns than frames still returns the requested count.
        Assert.Equal(4, Ops.Peaks(a, 0, 2, 4).Length);   // viac stlpcov nez snimok
    }
}
