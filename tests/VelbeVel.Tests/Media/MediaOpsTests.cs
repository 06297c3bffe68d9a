/*
 * Tests the media operations end to end on the small generated clips from TestMedia. The first
 * test runs stabilize, denoise and normalize against a fresh project, checks the kind, size, audio
 * and duration of each result, and then renders and probes a GIF. The second test starts a GIF
 * export on an input that never delivers data and checks that cancelling the token leaves no
 * ffmpeg process behind.
 */
using VelbeVel.Media;
using static VelbeVel.Tests.Media.TestMedia;

namespace VelbeVel.Tests.Media;

public class MediaOpsTests
{
    [Fact]
    public async Task StabilizeDenoiseNormalizeAndGif()
    {
        var p = NewProject();
        var (video, tone) = (await Add(p, Video), await Add(p, Tone));
        var last = 0.0;
        // Keeps the highest progress value seen, because progress reports may arrive out of order.
        // Only StabilizeAsync gets this reporter, so the later check on last measures that call
        // alone.
        var prog = new Progress<(double p, string stage)>(x => last = Math.Max(last, x.p));
        var stab = await MediaOps.StabilizeAsync(p, video, 0.5, prog, default);
        Assert.Equal(("video", 160, true), (stab.Kind, stab.Width, stab.HasAudio));
        Assert.EndsWith("(stab)", stab.Name);
        var den = await MediaOps.DenoiseAsync(p, tone, 0.5, null, default);
        Assert.Equal("audio", den.Kind);
        Assert.EndsWith("-denoise.m4a", den.Uri);
        var norm = await MediaOps.NormalizeAsync(p, video, null, default);
        Assert.Equal(("video", true), (norm.Kind, norm.HasAudio));
        // The source clips last 1 s (tone) and 2 s (video), so this range accepts either length
        // with some slack.
        foreach (var s in new[] { stab, den, norm }) Assert.InRange(s.DurationUs, 900_000, 2_100_000);
        var gif = Temp("clip.gif");
        // Width 80 from the 160x90 source keeps the 16:9 ratio, which gives the 80x45 checked
        // below.
        await MediaOps.GifAsync(Video, gif, 80, 5, video.DurationUs, null, default);
        var g = await FFmpeg.ProbeAsync(gif);
        Assert.Equal((80, 45), (g.Width, g.Height));
        Assert.True(last > 0.5);
        // A path that was never created must make GifAsync throw rather than return an empty GIF.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MediaOps.GifAsync(Temp("chyba.mp4"), gif, 80, 5, 0, null, default));
    }

    [Fact]
    public async Task CancelKillsTheRunningFfmpeg()
    {
        // vstup je FIFO, do ktoreho nikto nepise: ffmpeg caka, kym ho zrusenie neukonci
        var fifo = Temp($"fifo-{Guid.NewGuid():N}.mp4");
        // mkfifo creates the named pipe before ffmpeg opens it. Disposing the Process only
        // releases the handle.
        using (var mk = System.Diagnostics.Process.Start("mkfifo", fifo)) mk.WaitForExit();
        // The token cancels itself after 700 ms, while ffmpeg is still blocked reading the pipe.
        using var cts = new CancellationTokenSource(700);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => MediaOps.GifAsync(fifo, Temp("fifo.gif"), 80, 5, S, null, cts.Token));
        // Gives the killed process time to exit before /proc is scanned.
        await Task.Delay(500);
        // Looks through /proc/<pid>/cmdline for any process still holding the FIFO path. A read
        // that throws, for example because the process has just ended, counts as no match.
        Assert.DoesNotContain(Directory.GetDirectories("/proc"), d => { try { return File.ReadAllText(d + "/cmdline").Contains(fifo); } catch { return false; } });
        File.Delete(fifo);
    }
}
