/*
 * Checks how a clip's keyframes are evaluated per channel against a base pose, and how keys are
 * added, replaced, removed and moved in time. The inputs are small hand-made key lists, with the
 * expected results worked out inline.
 */
using VelbeVel.Core;

namespace VelbeVel.Tests.Core;

public class KeyframesTests
{
    static readonly Pose Base = new(0.1, 0.2, 1, 0, 1);

    [Fact]
    public void AtInterpolatesEachChannelAndHoldsOutsideKeys()
    {
        // kanal X ma kluce 1 s a 3 s, Scale len kluc 2 s; poradie vstupu nehra rolu
        var kf = new List<Keyframe> { new() { AtUs = 3_000_000, X = 0.8 }, new() { AtUs = 1_000_000, X = 0.4 }, new() { AtUs = 2_000_000, Scale = 2 } };
        var mid = Keyframes.At(kf, Base, 1_500_000);
        // 1.5 s lies a quarter of the way from the 1 s key (0.4) to the 3 s key (0.8). So X is 0.4
        // plus 0.4 × Ease(0.25).
        Assert.Equal(0.4 + 0.4 * Transitions.Ease(0.25), mid.X, 9);
        Assert.Equal((0.2, 2.0, 1.0), (mid.Y, mid.Scale, mid.Opacity)); // Y z basePose, Scale drzi jediny kluc
        Assert.Equal(0.4, Keyframes.At(kf, Base, 0).X);
        Assert.Equal(0.8, Keyframes.At(kf, Base, 9_000_000).X);
        Assert.Equal(3_000_000, kf[0].AtUs); // vstupny zoznam nepreusporiadany
        Assert.Equal(Base, Keyframes.At(null, Base, 5));
        Assert.Equal(2.5, Keyframes.MaxScale(kf, 2.5));
        Assert.Equal(2, Keyframes.MaxScale(kf, 1));
    }

    [Fact]
    public void SetReplacesWithinOneFrameRemoveAndShift()
    {
        var c = new Clip();
        Keyframes.Set(c, new Keyframe { AtUs = 1_000_000, X = 0.5, Opacity = 0.3 });
        Keyframes.Set(c, new Keyframe { AtUs = 0, X = 0.1 });
        // 1.03 s is 30 ms from the 1 s key, so it replaces that key instead of adding one. 1.034
        // s, further down, is 34 ms away and adds a third key.
        var same = Keyframes.Set(c, new Keyframe { AtUs = 1_030_000, X = 0.9 });
        Assert.Equal(new long[] { 0, 1_000_000 }, c.Keyframes!.Select(k => k.AtUs));
        Assert.Same(c.Keyframes[1], same);
        Assert.Equal((0.9, (double?)null), (same.X!.Value, same.Opacity)); // prepise vsetky kanaly, cas ostane
        Keyframes.Set(c, new Keyframe { AtUs = 1_034_000, X = 1 });
        Assert.Equal(3, c.Keyframes.Count);

        Assert.False(Keyframes.Remove(c, 500_000));
        Assert.True(Keyframes.Remove(c, 1_010_000)); // zmaze 1,0 s aj 1,034 s
        Assert.True(Keyframes.Remove(c, 0));
        Assert.Null(c.Keyframes);

        var src = new List<Keyframe> { new() { AtUs = 100_000 }, new() { AtUs = 900_000 } };
        // Keys at 0.1 s and 0.9 s moved back 0.5 s land at −0.4 s and 0.4 s. The negative one is
        // dropped, and the source list keeps its times.
        Assert.Equal(new long[] { 400_000 }, Keyframes.Shift(src, -500_000)!.Select(k => k.AtUs));
        Assert.Equal(100_000, src[0].AtUs);
        Assert.Null(Keyframes.Shift(src, -1_000_000));
    }
}
