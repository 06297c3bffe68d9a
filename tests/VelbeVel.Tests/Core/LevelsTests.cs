/*
 * Checks loudness lookups over time on the project from Mix. Each waveform peak covers 200 ms of
 * the video source and 100 ms of the music source. Also checks the standalone level curve given by
 * LevelAt.
 */
using VelbeVel.Core;

namespace VelbeVel.Tests.Core;

public class LevelsTests
{
    // video (hlasne, stlmene) 0–2 s a hudba 0–1 s s hlasitostou 0,5; waveform 10 vrcholov na zdroj
    static Project Mix(bool videoMuted)
    {
        var p = new Project();
        p.Sources["v"] = new MediaSource { Id = "v", DurationUs = 2_000_000, Waveform = Enumerable.Repeat(0.9, 10).ToList() };
        p.Sources["a"] = new MediaSource { Id = "a", Kind = "audio", DurationUs = 1_000_000, Waveform = Enumerable.Range(0, 10).Select(i => i / 10.0).ToList() };
        p.Track("video").Clips.Add(new Clip { Id = "cv", SourceId = "v", DurationUs = 2_000_000, Out = 2_000_000, Muted = videoMuted });
        p.Track("audio").Clips.Add(new Clip { Id = "ca", Kind = "audio", SourceId = "a", DurationUs = 1_000_000, Out = 1_000_000, Volume = 0.5 });
        return p;
    }

    [Fact]
    public void LoudnessAtTakesLoudestUnmutedClip()
    {
        Func<MediaSource, IReadOnlyList<double>?> wf = s => s.Waveform;
        // With the video unmuted, its 0.9 peak outweighs the music played at half volume.
        Assert.Equal(0.9, Levels.LoudnessAt(Mix(false), 500_000, wf));
        var muted = Mix(true);
        Assert.Equal(0.4, Levels.LoudnessAt(muted, 850_000, wf), 9);  // vrchol 8/10 × hlasitost 0,5
        Assert.Equal(0, Levels.LoudnessAt(muted, 1_000_000, wf));           // koniec klipu je mimo
        Assert.Equal(0, Levels.LoudnessAt(new Project(), 0, wf));
        Assert.Equal(0.9, Levels.WaveformPeakAt(new[] { 0.1, 0.9 }, 10, 99));
        Assert.Null(Levels.WaveformPeakAt(new double[0], 10, 0));
    }

    [Fact]
    public void EffectLevelsAndLevelAt()
    {
        var p = Mix(true);
        var fx = new Clip { Kind = "effect", StartUs = 900_000, DurationUs = 100_000 };
        var lv = Levels.EffectLevels(p, fx, s => s.Waveform);
        // Only the music is heard. Its last peak, 0.9 at half volume, gives 0.45 at 0.92 s and
        // 0.96 s, and at 1.0 s the music clip has ended.
        Assert.Equal(new[] { 0.45, 0.45, 0 }, lv.Select(v => Math.Round(v, 9))); // 0,92 / 0,96 / 1,0 s
        Assert.Empty(Levels.EffectLevels(p, new Clip { StartUs = 5_000_000, DurationUs = 40_000 }, s => s.Waveform));

        Assert.Equal(0.25, Levels.LevelAt(new[] { 0.0, 1.0 }, 0.01), 9);
        Assert.Equal(1.0, Levels.LevelAt(new[] { 0.0, 1.0 }, 5));
        // With no levels, the expected curve starts at 0.35 and reaches 1.0 by 0.25.
        Assert.Equal(0.35, Levels.LevelAt(null, 0), 9);
        Assert.Equal(1.0, Levels.LevelAt(null, 0.25), 9);
    }
}
