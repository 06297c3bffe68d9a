/*
 * Tests the FFmpeg wrapper and the readers built on it. It probes size, duration, audio, fps and
 * rotation, imports video, image and audio sources through Add, grabs scaled and full-size frames,
 * and caches waveform peaks both in memory and in a file. It also counts how often FrameSource
 * reopens its decoder during forward steps and jumps, and checks the sample times of
 * SceneAnalyzer.
 */
using SkiaSharp;
using VelbeVel.Core;
using VelbeVel.Media;
using static VelbeVel.Tests.Media.TestMedia;

namespace VelbeVel.Tests.Media;

public class FFmpegTests
{
    [Fact]
    public async Task ProbeSourcesThumbnailAndFullFrame()
    {
        var v = await FFmpeg.ProbeAsync(Video);
        Assert.Equal((160, 90, true, true, 25.0), (v.Width, v.Height, v.HasVideo, v.HasAudio, v.Fps));
        Assert.InRange(v.DurationUs, 1_950_000, 2_100_000);
        var p = new Project();
        var (sv, si, st) = (await Add(p, Video), await Add(p, Image), await Add(p, Tone));
        Assert.Equal(("video", true), (sv.Kind, sv.HasAudio));
        // A still image gets a duration of 3_600_000_000 µs, one hour, along with its pixel width.
        Assert.Equal(("image", 3_600_000_000L, 160), (si.Kind, si.DurationUs, si.Width));
        Assert.Equal(("audio", true, 1_000_000L), (st.Kind, st.HasAudio, st.DurationUs));
        var thumb = await FFmpeg.FrameAsync(Video, 500_000, 80, Temp("thumb.png"));
        // A width of 80 keeps the aspect ratio: 90 × 80 / 160 = 45 is odd and comes out as 46.
        using (var b = SKBitmap.Decode(thumb)) Assert.Equal((80, 46), (b.Width, b.Height));
        var full = await FFmpeg.FullFrameAsync(Video, 500_000, Temp("full.png"));
        using (var b = SKBitmap.Decode(full)) Assert.Equal((160, 90), (b.Width, b.Height));
        // A missing file gives null instead of an exception.
        Assert.Null(await FFmpeg.FrameAsync(Temp("chyba.mp4"), 0));
    }

    [Fact]
    public async Task ProbeKeepsTheSignOfTheRotation()
    {
        // displaymatrix -90 (video z mobilu na vysku) = otocenie o 90, +90 = 270
        foreach (var r in new[] { 90, 270 }) Ff($"-i \"{Video}\" -c copy -metadata:s:v:0 rotate={r} \"{Temp($"rot{r}.mp4")}\"");
        var (plus, minus) = (await FFmpeg.ProbeAsync(Temp("rot90.mp4")), await FFmpeg.ProbeAsync(Temp("rot270.mp4")));
        // So a file tagged rotate=90 reads back as 270, and one tagged 270 reads back as 90.
        Assert.Equal((270, 90), (plus.RotationDeg, minus.RotationDeg));
    }

    [Fact]
    public async Task WaveformIsCachedInMemoryAndOnDisk()
    {
        var peaks = await FFmpeg.WaveformAsync(Tone, 50);
        Assert.Equal(50, peaks!.Length);
        // The tone's peak is 0.2, so every one of the 50 bins is near 0.2.
        Assert.All(peaks, x => Assert.InRange(x, 0.19, 0.21));
        // The synchronous call and a repeat of the async call return the very same array instance.
        Assert.Same(peaks, FFmpeg.Waveform(Tone));
        Assert.Same(peaks, await FFmpeg.WaveformAsync(Tone, 50));
        // The disk copy is named after CacheKey plus the bin count and stores 4-byte floats in a
        // row.
        var disk = File.ReadAllBytes(Path.Combine(ProjectStore.CacheDir, FFmpeg.CacheKey(Tone) + "-wave50.bin"));
        Assert.Equal(peaks, Enumerable.Range(0, 50).Select(i => BitConverter.ToSingle(disk, i * 4)));
    }

    [Fact]
    public async Task FrameSourceDecodesVideoForwardAndReopensOnSeekBack()
    {
        var p = new Project();
        var src = await Add(p, Video);
        using var fs = new FrameSource();
        var first = Copy(fs.Frame(src, 0, 40_000, 160, 90));
        // Steps of 40 ms, one frame at 25 fps, read onward from the decoder that is already open.
        for (long t = 40_000; t <= 400_000; t += 40_000) Assert.NotNull(fs.Frame(src, t, 40_000, 160, 90));
        Assert.Equal(1, fs.Reopens);                            // dopredu jeden ffmpeg cez pipe
        var later = Copy(fs.Frame(src, 1_000_000, 40_000, 160, 90));
        Assert.NotEqual(first, later);                          // testsrc sa hybe
        // The jump from 0.4 s to 1.0 s is too far to read through, so the decoder is reopened.
        Assert.Equal(2, fs.Reopens);                            // skok o viac ako SeekAheadFrames = novy dekoder
        // Going back to 0 also reopens, and it returns the same pixels as the first read.
        Assert.Equal(first, Copy(fs.Frame(src, 0, 40_000, 160, 90)));
        Assert.Equal(3, fs.Reopens);                            // aj skok vzad
        // 4 bytes per pixel at 160x90.
        Assert.Equal(160 * 90 * 4, first.Length);
    }

    static byte[] Copy(SKBitmap? b) => b!.Bytes;

    [Fact]
    public async Task SceneAnalyzerSamplesEvery400Ms()
    {
        // With 0 and 0 as the range, the whole file is sampled every 400 ms, up to 1.6 s of the
        // roughly 2 s video.
        var s = await SceneAnalyzer.AnalyzeAsync(Video, 0, 0);
        Assert.Equal([0L, 400_000, 800_000, 1_200_000, 1_600_000], s.Select(x => x.AtUs));
        // The first sample has no earlier frame to compare with, so its motion is 0.
        Assert.Equal(0, s[0].Motion);
        Assert.True(s[1].Motion > 0);
        var part = await SceneAnalyzer.AnalyzeAsync(Video, 1_000_000, 1_800_000);
        // The range 1.0 to 1.8 s yields 1.0 and 1.4. The end point 1.8 is excluded.
        Assert.Equal([1_000_000L, 1_400_000], part.Select(x => x.AtUs));
    }
}
