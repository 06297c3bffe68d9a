/*
 * Generates small test media once per test run and gives the tests helpers for paths, projects,
 * sources and clips. The first access to Root creates a temporary directory and renders a video,
 * an image and a tone into it through ffmpeg's lavfi inputs. Every path helper goes through Root,
 * so the media exist before any test uses them. NewProject, Add and Clip build a project whose
 * canvas matches the video, register probed sources in it and make clips that refer to them. All
 * times are in microseconds.
 */
using System.Diagnostics;
using VelbeVel.Core;
using VelbeVel.Media;

namespace VelbeVel.Tests.Media;

// Male testovacie media z ffmpeg/lavfi (raz za beh): video 2 s 160x90 s tonom 440 Hz, obrazok so zelenym okrajom, ton 1 s (spicka 0,2).
static class TestMedia
{
    /// <summary>
    /// One second in microseconds, the time unit used by projects and clips.
    /// </summary>
    public const long S = 1_000_000;
    static readonly Lazy<string> Root = new(() =>
    {
        var d = Directory.CreateTempSubdirectory("velbevel-media-").FullName;
        // -shortest cuts the result to the shorter of the two inputs, so video and audio both end
        // at 2 s.
        Ff($"-f lavfi -i testsrc=s=160x90:r=25:d=2 -f lavfi -i sine=f=440:d=2 -shortest -c:v libx264 -pix_fmt yuv420p -c:a aac \"{d}/video.mp4\"");
        Ff($"-f lavfi -i \"color=c=0x00ff00:s=160x90,drawbox=x=40:y=20:w=80:h=50:c=0xff3399:t=fill\" -frames:v 1 \"{d}/image.png\"");
        // 0.2*sin(880*PI*t) is a 440 Hz sine at amplitude 0.2.
        Ff($"-f lavfi -i aevalsrc=0.2*sin(880*PI*t):c=stereo:s=48000:d=1 \"{d}/tone.wav\"");
        return d;
    });
    public static string Video => Path.Combine(Root.Value, "video.mp4");
    public static string Image => Path.Combine(Root.Value, "image.png");
    public static string Tone => Path.Combine(Root.Value, "tone.wav");
    public static string Temp(string name) => Path.Combine(Root.Value, name);

    public static void Ff(string args)
    {
        // Falls back to ffmpeg on PATH when FFmpeg.Path is null. -y overwrites existing files, and
        // -v error limits stderr to real errors.
        using var p = Process.Start(new ProcessStartInfo(FFmpeg.Path ?? "ffmpeg", "-hide_banner -v error -y " + args) { RedirectStandardError = true })!;
        // stderr is read to the end before WaitForExit, so a full pipe buffer cannot block ffmpeg
        // while the test waits on it.
        var err = p.StandardError.ReadToEnd(); p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    /// <summary>
    /// The canvas matches the 160x90 test video, so outputs such as the stabilized clip keep width
    /// 160.
    /// </summary>
    public static Project NewProject() => new() { Aspect = "16:9", Canvas = new Canvas { Width = 160, Height = 90, Fps = 10 } };

    public static async Task<MediaSource> Add(Project p, string path)
    {
        var s = await FFmpeg.SourceFromFileAsync(path);
        // The source is stored under its own Id, so clips can refer to it through SourceId.
        p.Sources[s.Id] = s;
        return s;
    }

    public static Clip Clip(MediaSource s, long start, long dur, string kind = "video") =>
        new() { Id = Editing.NewId(), Kind = kind, SourceId = s.Id, StartUs = start, DurationUs = dur, Out = dur };
}
