/*
 * Checks the pure render rules in Transitions, Particles, ColorMatrix, Drawing and SceneScorer
 * against exact expected outputs. Each test feeds fixed progress fractions, microsecond times,
 * tiny byte frames or inline Clip objects and asserts start and end values, midpoints and
 * determinism. The tests share no fields and build all their inputs inline, so they need no order.
 */
using VelbeVel.Core;
using VelbeVel.Core.Scenes;

namespace VelbeVel.Tests.Core;

// Pravidla renderu, ako ich vola Compositor / Keyframes / SceneAnalyzer.
public class RulesTests
{
    [Fact]
    public void WipeMaskOpensAcrossTheTransition()
    {
        // Only the mask kinds go through MaskAlpha. A crossfade or a null kind reports no mask.
        Assert.True(Transitions.IsMask("wipe-left") && Transitions.IsMask("dissolve"));
        Assert.False(Transitions.IsMask("crossfade") || Transitions.IsMask(null));
        // The helper fixes every argument except progress p and position u, so the asserts below
        // walk one point across the wipe.
        double A(double p, double u) => Transitions.MaskAlpha("wipe-left", p, u, 0.5, 9 / 16.0, Transitions.DissolveNoise);
        Assert.Equal(0, A(0, 1));                  // zaciatok: nic z prichadzajuceho
        Assert.Equal(1, A(1, 0));                  // koniec: cely
        Assert.Equal(1, A(0.5, 0.9));              // wipe-left odkryva sprava
        // At p = 0.5 a point at u = 0.9 is already revealed and one at u = 0.1 is not, so the edge
        // sweeps from right to left.
        Assert.Equal(0, A(0.5, 0.1));
        // dissolve: v polovici cast bodov otvorena, cast zatvorena
        var d = Enumerable.Range(0, 400).Select(i => Transitions.MaskAlpha("dissolve", 0.5, i % 20 / 20.0, i / 20 / 20.0, 1, Transitions.DissolveNoise)).ToList();
        // Halfway through, the grid must hold both fully closed and fully open points, so the
        // dissolve is not a uniform partial blend.
        Assert.Contains(d, a => a == 0); Assert.Contains(d, a => a == 1);
    }

    [Fact]
    public void SlideAndFadeStatesEndIdle()
    {
        // At takes the kind, the duration and the elapsed time, both in microseconds.
        var s = Transitions.At("slide-left", 1_000_000, 0);
        Assert.Equal(1, s.Tx, 6);                                           // zacina mimo platna vpravo
        Assert.InRange(Transitions.At("slide-left", 1_000_000, 500_000).Tx, 0.01, 0.99);
        // At exactly the full duration the state is already Idle, not a final non-idle step.
        Assert.Equal(TransitionState.Idle, Transitions.At("slide-left", 1_000_000, 1_000_000));
        Assert.Equal(0, Transitions.At("fade", 1_000_000, 0).Opacity, 6);   // z ciernej
        Assert.Equal(0.5, Transitions.At("fade", 1_000_000, 500_000).Opacity, 6);
        // Crossfade gives Idle even early in the transition, so At drives no state for it.
        Assert.Equal(TransitionState.Idle, Transitions.At("crossfade", 1_000_000, 100));
        // Ease maps the midpoint to itself.
        Assert.Equal(0.5, Transitions.Ease(0.5), 6);
    }

    [Fact]
    public void TypewriterAndKaraokeFollowTime()
    {
        Assert.Equal(1, Transitions.TypewriterVisibleWords(0));
        // At 310 ms the typewriter shows three words. The same budget is passed by ref through
        // successive lines, and each call consumes words from it.
        int budget = Transitions.TypewriterVisibleWords(310_000);            // 3 slova, rozpocet ide cez riadky
        Assert.Equal("raz dva", Transitions.PrefixByWords("raz dva", ref budget));
        // "raz dva" used 2 of the 3 words, so only "tri" fits here, without the double space that
        // follows it.
        Assert.Equal("tri", Transitions.PrefixByWords("tri  styri", ref budget));
        // Once the budget is spent a later line yields an empty string.
        Assert.Equal("", Transitions.PrefixByWords("pat", ref budget));
        // Spans are [start, end) character offsets. The newline and the following space at 7 and 8
        // separate "dva" from "tri", which starts at 9.
        Assert.Equal(new[] { (0, 3), (4, 7), (9, 12) }, Transitions.WordSpans("raz dva\n tri"));
        Assert.Equal(0, Transitions.KaraokeWordIndex("a b c d", 0, 4_000_000));
        // Four words over 4 s: at 2.5 s the result is index 2, and past the end it stays on the
        // last word, index 3.
        Assert.Equal(2, Transitions.KaraokeWordIndex("a b c d", 2_500_000, 4_000_000));
        Assert.Equal(3, Transitions.KaraokeWordIndex("a b c d", 9_000_000, 4_000_000));
        // Text with no words gives -1 instead of an index.
        Assert.Equal(-1, Transitions.KaraokeWordIndex("  ", 0, 4_000_000));
        // The highlight color is derived from the base color, so yellow and white text get
        // different highlights.
        Assert.NotEqual(Transitions.KaraokeHighlightColor("#FFFF00"), Transitions.KaraokeHighlightColor("#FFFFFF"));
    }

    [Fact]
    public void LettersEnterOneByOneAndEntrancesFade()
    {
        // Animations that are not letter-based return null instead of per-letter states.
        Assert.Null(Transitions.LetterStates("fade", "ahoj", 0));
        // One state per character. At 150 ms the earlier letters have progressed further than the
        // later ones.
        var st = Transitions.LetterStates("letters", "ahoj", 150_000)!;
        Assert.Equal(4, st.Length);
        Assert.True(st[0].Alpha > st[1].Alpha && st[1].Alpha > st[3].Alpha);   // skor zacate pismeno je dalej
        Assert.True(st[0].Dy > 0);
        // Long after the entrance, every letter of letter-pop sits at the settled tuple (1, 1, 0).
        Assert.All(Transitions.LetterStates("letter-pop", "ahoj", 2_000_000)!, g => Assert.Equal((1.0, 1.0, 0.0), g));
        var t = new Clip { Kind = "text", DurationUs = 2_000_000, AnimationIn = "fade", AnimationOut = "fade" };
        // With fade in and fade out on a 2 s clip, alpha is 0 at the very start, 1 in the middle
        // and back to 0 at the exact end.
        Assert.Equal(0, Transitions.TextAlpha(t, 0)); Assert.Equal(1, Transitions.TextAlpha(t, 1_000_000)); Assert.Equal(0, Transitions.TextAlpha(t, 2_000_000));
        Assert.Equal(1, Transitions.PopScaleAt(1_000_000)); Assert.True(Transitions.PopScaleAt(0) < 0.1);
        // The sticker starts at pose (0.2, 0.2, 0.3) and moves over 1 s to the target pose in
        // Motion.To.
        var sticker = new Clip { Kind = "sticker", X = 0.2, Y = 0.2, Scale = 0.3, Motion = new StickerMotion { DurationUs = 1_000_000, To = new StickerPose { X = 0.8, Y = 0.6, Scale = 0.5 } } };
        // 1.5 s is past the 1 s motion, so the pose must hold at the target instead of
        // overshooting.
        var end = Transitions.StickerPoseAt(sticker, 1_500_000);
        Assert.Equal((0.8, 0.6, 0.5), (end.X, end.Y, end.Scale));
        Assert.Equal(0.2, Transitions.StickerPoseAt(sticker, 0).X);
    }

    [Fact]
    public void KenBurnsEnds()
    {
        // The result is a tuple whose first element is Zoom and whose second is the x pan. zoom-in
        // starts at identity and ends at 1.2.
        Assert.Equal((1.0, 0.0, 0.0), Transitions.KenBurns("zoom-in", 0));
        Assert.Equal(1.2, Transitions.KenBurns("zoom-in", 1).Zoom, 6);
        Assert.Equal(1.2, Transitions.KenBurns("zoom-out", 0).Zoom, 6);
        var (z, px, _) = Transitions.KenBurns("pan-left", 1);
        // After a full left pan the offset is negative and at most (z - 1) / 2, for example 0.1 at
        // z = 1.2.
        Assert.True(px < 0 && Math.Abs(px) <= (z - 1) / 2);                 // posun ostava v presahu zoomu
        // An unknown kind gives identity at any progress.
        Assert.Equal((1.0, 0.0, 0.0), Transitions.KenBurns("nic", 0.5));
    }

    [Fact]
    public void ParticlesAreDeterministicAndVisualizerFollowsLevels()
    {
        // Same arguments give an equal particle list, and changing only the third argument from 7
        // to 8 changes it.
        var a = Particles.At("confetti", 1, 7, 1.3, 1080, 1920, null);
        Assert.NotEmpty(a);
        Assert.Equal(a, Particles.At("confetti", 1, 7, 1.3, 1080, 1920, null));
        Assert.NotEqual(a, Particles.At("confetti", 1, 8, 1.3, 1080, 1920, null));
        // Bars sums particle heights of the visualizer for 50 equal level values. Levels of 0.9
        // must give more than three times the total of 0.2.
        float Bars(double lv) => Particles.At("visualizer", 1, 1, 0.5, 1080, 1920, Enumerable.Repeat(lv, 50).ToArray()).Sum(p => p.H);
        Assert.True(Bars(0.9) > Bars(0.2) * 3);
        // With null levels the visualizer still draws a pulse taller than the one for all-zero
        // levels.
        Assert.True(Bars(0) < Particles.At("visualizer", 1, 1, 0.25, 1080, 1920, null).Sum(p => p.H));   // bez pasiem pulz
        var cd = Particles.At("countdown", 1, 0, 1.5, 1080, 1920, null);
        // At 1.5 s the countdown symbol reads "2" and the pie sweep is 180, half of a full turn.
        Assert.Equal("2", cd.Single(p => p.Shape == ParticleShape.Symbol).Text);
        Assert.Equal(180, cd.Single(p => p.Shape == ParticleShape.Pie).Sweep, 3);
        // At 3.2 s the countdown has finished and yields no particles.
        Assert.Empty(Particles.At("countdown", 1, 0, 3.2, 1080, 1920, null));
        var snow = new Clip { Kind = "effect", EffectId = "snow" };
        var shake = new Clip { Kind = "effect", EffectId = "shake", StartUs = 0, DurationUs = 5_000_000 };
        // A snow effect contributes no shake, so the offset tuple is all zeros.
        Assert.Equal((0.0, 0.0, 0.0), Particles.ShakeForEffects(new[] { snow }, 1_234_567));
        // Adding a shake clip that spans the time makes the combined offset non-zero.
        Assert.NotEqual((0.0, 0.0, 0.0), Particles.ShakeForEffects(new[] { snow, shake }, 1_234_567));
    }

    [Fact]
    public void ColorMatrixIdentityAndBrightness()
    {
        // With no Color, or an all-default ColorAdjust, For returns null instead of an identity
        // matrix.
        Assert.Null(ColorMatrix.For(new Clip()));
        Assert.Null(ColorMatrix.For(new Clip { Color = new ColorAdjust() }));
        var m = ColorMatrix.For(new Clip { Color = new ColorAdjust { Brightness = 0.5 } })!;
        // A 4x5 row-major matrix on a 0..255 scale. Brightness 0.5 becomes an offset of 50 at
        // indices 4, 9 and 14 for R, G and B, and alpha is untouched.
        Assert.Equal(new float[] { 1, 0, 0, 0, 50, 0, 1, 0, 0, 50, 0, 0, 1, 0, 50, 0, 0, 0, 1, 0 }, m);
        Assert.Equal(50 / 255f, ColorMatrix.ToSkia(m)[4], 5);                  // Skia 2.88: posuny 0..1
        var gray = ColorMatrix.For(new Clip { Color = new ColorAdjust { Saturation = -1 } })!;
        // Index 0 is red-from-red and index 5 is green-from-red. At saturation -1 they are equal,
        // so every channel takes the same weighted sum.
        Assert.Equal(gray[0], gray[5], 5);                                     // R aj G z rovnakeho jasu
    }

    [Fact]
    public void DrawingFramesLoopOrEnd()
    {
        var d = new Clip { Kind = "drawing", Fps = 10, Frames = new() { new(), new(), new() }, Loop = true };
        // At 10 fps a frame lasts 100 ms, so 150 ms is frame 1 and 250 ms is frame 2. At 300 ms
        // frame 3 would be past the three frames, so looping wraps it to 0.
        Assert.Equal(new[] { 0, 1, 2, 0 }, new long[] { 0, 150_000, 250_000, 300_000 }.Select(t => Drawing.FrameIndex(d, t)));
        d.Loop = false;
        // Without looping, a time past the last frame gives -1.
        Assert.Equal(-1, Drawing.FrameIndex(d, 300_000));
        Assert.True(Drawing.IsImageBackground("file:///tmp/a.png"));
        Assert.False(Drawing.IsImageBackground("#112233"));
        // A width of 8 comes out as 4 px, which matches scaling by 540 / 1080.
        Assert.Equal(4, Drawing.StrokeWidthPx(8, 1080, 540));
    }

    [Fact]
    public void FrameDiffAndFocusOnSmallFrames()
    {
        const int w = 8, h = 4;
        var black = new byte[w * h * 3];
        var white = Enumerable.Repeat((byte)255, w * h * 3).ToArray();
        // Frames are packed RGB bytes. The difference is 0 for identical frames and 1 for black
        // against white.
        Assert.Equal(0, SceneScorer.FrameDiff(black, black));
        Assert.Equal(1, SceneScorer.FrameDiff(black, white));
        // A frame with no detail gives the centre, (0.5, 0.5).
        Assert.Equal((0.5, 0.5), SceneScorer.FocusOfFrame(black, w, h));
        var dot = (byte[])black.Clone();
        // The offset (1 * 8 + 6) * 3 = 42 is pixel x = 6, y = 1, which lies at 6/8 across and 1/4
        // down.
        var o = (1 * w + 6) * 3; dot[o] = dot[o + 1] = dot[o + 2] = 255;    // detail vpravo hore
        var (x, y) = SceneScorer.FocusOfFrame(dot, w, h);
        Assert.True(x > 0.7 && y < 0.5);
    }
}
