/*
 * Runs the export pipeline end to end with ffmpeg. Full builds a project that uses the video,
 * text, effect and drawing tracks plus a watermark. The tests render one frame to PNG, export an
 * mp4 and an audio-only m4a, and probe the results with FFmpeg.ProbeAsync. They also check the
 * failure paths: a missing input file in the MakeVideo tool, ffmpeg exiting while frames are still
 * piped to it, and the nvenc encoder failing and the export being repeated with libx264.
 */
using System.Reflection;
using SkiaSharp;
using VelbeVel.Core;
using VelbeVel.Media;
using static VelbeVel.Tests.Media.TestMedia;

namespace VelbeVel.Tests.Media;

public class ExportTests
{
    // video, obrazok s prechodom wipe, text so vstupom, efekt, kresba a vodoznak
    static async Task<Project> Full()
    {
        var p = NewProject();
        var v = await Add(p, Video); var img = await Add(p, Image);
        var vt = p.Track("video");
        vt.Clips.Add(Clip(v, 0, S));
        var ic = Clip(img, 0, S); ic.TransitionIn = new Transition { Kind = "wipe-right", DurationUs = 400_000 };
        vt.Clips.Add(ic);
        // Ripple packs the track. Because of the 0.4 s wipe, the image overlaps the last 0.4 s of
        // the video, which is why the project lasts 1.6 s.
        Editing.Ripple(vt);
        var text = Editing.MakeTextClip(0, 1_600_000); text.Text = "Ahoj"; text.AnimationIn = "popup"; text.Y = 0.8; text.FontSizePx = 16;
        p.Track("text").Clips.Add(text);
        // The effect and drawing clips span the whole 1.6 s, so they appear in every rendered
        // frame.
        p.Track("effect").Clips.Add(new Clip { Id = "fx", Kind = "effect", EffectId = "vignette", DurationUs = 1_600_000 });
        p.Track("drawing").Clips.Add(new Clip { Id = "kresba", Kind = "drawing", DurationUs = 1_600_000, Frames =
            [new DrawingFrame { Strokes = [new DrawingStroke { Color = "#FF0000", Width = 6, Points = [0.3, 0.5, 0.7, 0.5] }] }] });
        p.Watermark = new Watermark { Enabled = true, ImageUri = ProjectStore.ToUri(Image), ImageScale = 0.2, Opacity = 1 };
        return p;
    }

    [Fact]
    public void MakeVideoNamesAMissingFileAndExits1()
    {
        var (outp, missing) = (Temp("make-missing.mp4"), Temp("chyba.mp4"));
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        // Runs the MakeVideo tool through dotnet with an output path, one existing input and one
        // missing input.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "MakeVideo.dll"), outp, Video, missing }) psi.ArgumentList.Add(a);
        using var proc = System.Diagnostics.Process.Start(psi)!;
        var err = proc.StandardError.ReadToEnd(); proc.WaitForExit();
        Assert.Equal((1, "Subor neexistuje: " + missing), (proc.ExitCode, err.Trim()));
        // Validation fails before anything is written, so no output file exists.
        Assert.False(File.Exists(outp));
    }

    [Fact]
    public async Task RenderPngAndExportMp4AndAudioOnly()
    {
        var p = await Full();
        Assert.Equal(1_600_000, p.DurationUs);   // obrazok zacina 0,4 s pred koncom videa (prekryv prechodu)
        var png = Temp("frame.png");
        // The wipe runs from 1.2 to 1.6 s, and 0.8 s is its midpoint.
        Exporter.RenderPng(p, 800_000, png);     // uprostred wipe
        using (var bmp = SKBitmap.Decode(png))
        {
            // The PNG has the project canvas size, 160x90 for these fixtures.
            Assert.Equal((160, 90), (bmp.Width, bmp.Height));
            // The centre lies on the red stroke from (0.3, 0.5) to (0.7, 0.5), which covers both
            // video and image there.
            Assert.Equal(SKColors.Red, bmp.GetPixel(80, 45));                  // kresba
            Assert.True(bmp.GetPixel(10, 45) is { Green: > 150, Red: < 100 }); // lava polovica: obrazok (zeleny okraj)
            Assert.True(bmp.GetPixel(120, 45) is { Red: > 150, Green: < 100 }); // prava: este video (cerveny kruh testsrc)
            Assert.True(bmp.GetPixel(127, 70) is { Red: 0, Green: > 250 });    // vodoznak vpravo dole (jeho zeleny okraj)
        }
        // "720p" does not enlarge a 160x90 canvas, because ScaleCanvas only scales down.
        var mp4 = await Exporter.RunAsync(p, new ExportOptions(Temp("out.mp4"), "720p"));
        var probe = await FFmpeg.ProbeAsync(mp4.Path);
        Assert.Equal((160, 90, true, true), (probe.Width, probe.Height, probe.HasVideo, probe.HasAudio));
        Assert.InRange(probe.DurationUs, 1_500_000, 1_700_000);
        Assert.True(mp4.Bytes > 1000);

        var m4a = await Exporter.RunAsync(p, new ExportOptions(Temp("out.m4a"), AudioOnly: true));
        probe = await FFmpeg.ProbeAsync(m4a.Path);
        Assert.Equal((false, true), (probe.HasVideo, probe.HasAudio));
        Assert.InRange(probe.DurationUs, 1_500_000, 1_700_000);
        // An empty project has nothing to export and throws instead of writing a file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Exporter.RunAsync(NewProject(), new ExportOptions(Temp("empty.mp4"))));
    }

    [Fact]
    public async Task FfmpegFailingWhileFramesArePipedEndsTheExport()
    {
        // ffmpeg skonci hned (nezname vystupne pripony), snimky este idu: export musi skoncit chybou, nie visiet
        var p = NewProject();
        var img = await Add(p, Image);
        p.Track("video").Clips.Add(Clip(img, 0, 4 * S));
        // ffmpeg rejects the unknown extension and exits at once while four seconds of frames are
        // still to be piped.
        var run = Exporter.RunAsync(p, new ExportOptions(Temp("chyba.xyz")));
        // WaitAsync bounds the wait: a hang fails the test with a timeout instead of blocking it.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => run.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.StartsWith("ffmpeg prestal citat snimky", ex.Message);
    }

    [Fact]
    public void ScaleCanvasOnlyDownscalesToEvenSizes()
    {
        // The short side is brought down to the preset: 2160 becomes 1080 and 3840 becomes 1920.
        Assert.Equal((1920, 1080), Exporter.ScaleCanvas(3840, 2160, "1080p"));
        // Portrait works the same way: the 1080 short side goes to 720, giving 720x1280.
        Assert.Equal((720, 1280), Exporter.ScaleCanvas(1080, 1920, "720p"));
        // "4k" is larger than the source, so the size stays.
        Assert.Equal((1080, 1920), Exporter.ScaleCanvas(1080, 1920, "4k"));
        // The 1080 short side already matches, but the odd height 1921 is made even, giving 1920.
        Assert.Equal((1080, 1920), Exporter.ScaleCanvas(1080, 1921, "1080p"));
    }

    [Fact]
    public async Task FailedNvencRetriesWithX264()
    {
        // ffmpeg tu ma h264_nvenc, ale bez GPU spadne az pri kodovani: export sa zopakuje cez libx264
        var nv = typeof(Exporter).GetField("_nvenc", BindingFlags.NonPublic | BindingFlags.Static)!;
        nv.SetValue(null, true);
        var p = NewProject();
        var img = await Add(p, Image);
        p.Track("video").Clips.Add(Clip(img, 0, 500_000));
        var r = await Exporter.RunAsync(p, new ExportOptions(Temp("nvenc.mp4"), Nvenc: true));
        Assert.True((await FFmpeg.ProbeAsync(r.Path)).HasVideo);
        // After the failed nvenc attempt, availability reads false and the error text mentions
        // nvenc.
        Assert.False(Exporter.NvencAvailable());
        Assert.Contains("nvenc", Exporter.NvencError, StringComparison.OrdinalIgnoreCase);
    }
}
