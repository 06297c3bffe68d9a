/*
 * Runs ffmpeg as a child process to make processed copies of project media (stabilised, denoised,
 * loudness-normalised) and to export GIFs. Each public method builds a filter command line and
 * passes it to RunAsync, which streams ffmpeg's progress lines, scales them to 0..1 against the
 * source duration and throws on a non-zero exit. Outputs go to a per-project folder named by
 * OutPath. The processed file is then probed back into a new MediaSource with a suffixed display
 * name.
 */
using System.Diagnostics;
using System.Globalization;
using VelbeVel.Core;

namespace VelbeVel.Media;

/// <summary>Vizualne/zvukove operacie cez ffmpeg s percentnym hlasenim; vysledok vzdy novy media subor v projekte.</summary>
public static class MediaOps
{
    /// <summary>
    /// Formats with at most three decimals using the invariant culture, so the filter string always
    /// gets a '.' separator regardless of locale; 18.0 becomes "18" and 13.25 becomes "13.25".
    /// </summary>
    static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Spusti ffmpeg a hlasi progres podla out_time_us.</summary>
    static async Task RunAsync(string args, long durationUs, IProgress<(double p, string stage)>? progress,
        string stage, CancellationToken ct, string? workDir = null)
    {
        // Uses RunAsync's stage label in the error so the caller can tell which pass failed.
        if (FFmpeg.Path is null) throw new InvalidOperationException("ffmpeg.exe chyba");
        var psi = new ProcessStartInfo(FFmpeg.Path,
            "-hide_banner -v error -nostdin -progress pipe:1 " + args)
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        if (workDir is not null) psi.WorkingDirectory = workDir;
        using var p = Process.Start(psi)!;
        // A cancel that lands while a read or the exit wait is pending kills the child too.
        using var kill = ct.Register(() => { try { p.Kill(); } catch { } });
        // Stderr is drained concurrently so ffmpeg cannot block on a full error pipe while stdout
        // is being read; with -v error it carries only error text, used in the exception below.
        var errTask = p.StandardError.ReadToEndAsync();
        string? line;
        while ((line = await p.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
        {
            // Progress is out_time_us divided by the source duration, clamped to 0..1; 5_000_000
            // against 20_000_000 reports 0.25. A duration of zero or less disables reports.
            if (line.StartsWith("out_time_us=") && long.TryParse(line.AsSpan(12), out var us) && durationUs > 0)
                progress?.Report((Math.Clamp((double)us / durationUs, 0, 1), stage));
            if (ct.IsCancellationRequested) { try { p.Kill(); } catch { } ct.ThrowIfCancellationRequested(); }
        }
        // After stdout closes, waiting for exit is still needed before ExitCode can be read.
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        if (p.ExitCode != 0)
            throw new InvalidOperationException("ffmpeg (" + stage + "): " + (await errTask).Trim());
    }

    /// <summary>
    /// Names the output "&lt;source base name&gt;-&lt;suffix&gt;&lt;ext&gt;" in
    /// ImportDir/&lt;project id&gt;, falling back to the source extension; "clip.mov" with "stab"
    /// and ".mp4" gives "clip-stab.mp4". Commands pass -y, so a rerun overwrites it.
    /// </summary>
    static string OutPath(Project project, string srcPath, string suffix, string? ext = null)
    {
        var dir = Path.Combine(ProjectStore.ImportDir, project.Id);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(srcPath) + "-" + suffix +
                                 (ext ?? Path.GetExtension(srcPath)));
    }

    /// <summary>Stabilizacia kamery: vidstab detekcia pohybu (prvy priechod) + transformacia s vyhladzovanim.</summary>
    public static async Task<MediaSource> StabilizeAsync(Project project, MediaSource src, double strength,
        IProgress<(double p, string stage)>? progress, CancellationToken ct)
    {
        var path = ProjectStore.LocalPath(src.Uri) ?? throw new FileNotFoundException(src.Uri);
        Directory.CreateDirectory(ProjectStore.CacheDir);
        // Relativne mena v pracovnom adresari: medzera v absolutnej ceste rozbije filter graf.
        var trfName = FFmpeg.CacheKey(path) + ".trf";
        var trf = Path.Combine(ProjectStore.CacheDir, trfName);
        var outp = OutPath(project, path, "stab", ".mp4");
        // Strength maps linearly and is clamped afterwards, so any input stays in range; strength
        // 0.5 gives shakiness 6 and smoothing 25.
        var shake = (int)Math.Clamp(Math.Round(2 + strength * 8), 1, 10);       // citlivost detekcie
        var smooth = (int)Math.Clamp(Math.Round(5 + strength * 40), 1, 60);     // vyhladzovanie [snimky]

        // The detect pass writes motion data to the .trf file and discards video to the NUL
        // device. The transform pass reads that same file, so the order is fixed and progress
        // restarts at 0 under a new stage label.
        await RunAsync($"-y -i \"{path}\" " +
            $"-vf \"vidstabdetect=shakiness={shake}:accuracy=15:result={trfName}\" -f null NUL",
            src.DurationUs, progress, "Stabilizacia 1/2 - analyza pohybu", ct, ProjectStore.CacheDir).ConfigureAwait(false);
        await RunAsync($"-y -i \"{path}\" " +
            $"-vf \"vidstabtransform=input={trfName}:smoothing={smooth}:optzoom=1:interpol=bicubic," +
            $"unsharp=5:5:0.5:3:3:0\" -c:v libx264 -preset fast -crf 18 -pix_fmt yuv420p " +
            $"-c:a copy -movflags +faststart \"{outp}\"",
            src.DurationUs, progress, "Stabilizacia 2/2 - prepocet", ct, ProjectStore.CacheDir).ConfigureAwait(false);
        // The motion file is deleted only after both passes have succeeded.
        try { File.Delete(trf); } catch { }
        var r = await FFmpeg.SourceFromFileAsync(outp).ConfigureAwait(false);
        r.Name = (src.Name ?? Path.GetFileName(path)) + " (stab)";
        return r;
    }

    /// <summary>Odsumenie zvuku/videa (afftdn) - bez vizualnej degradacie.</summary>
    public static async Task<MediaSource> DenoiseAsync(Project project, MediaSource src, double strength,
        IProgress<(double p, string stage)>? progress, CancellationToken ct)
    {
        var path = ProjectStore.LocalPath(src.Uri) ?? throw new FileNotFoundException(src.Uri);
        var isAudio = src.Kind == "audio";
        var outp = OutPath(project, path, "denoise", isAudio ? ".m4a" : ".mp4");
        // Strength is clamped to 0..1 here, giving 6..30 dB of reduction; 0.5 gives 18 dB.
        double nr = 6 + Math.Clamp(strength, 0, 1) * 24;   // dB
        // Audio sources drop any video stream and become .m4a; video keeps its picture stream
        // uncompressed-copied and only the audio is re-encoded.
        var vcopy = isAudio ? "-vn" : "-c:v copy";
        await RunAsync($"-y -i \"{path}\" -af \"afftdn=nr={F(nr)}:nf=-25:tn=1\" {vcopy} -c:a aac -b:a 192k \"{outp}\"",
            src.DurationUs, progress, "Odsumenie", ct).ConfigureAwait(false);
        var r = await FFmpeg.SourceFromFileAsync(outp).ConfigureAwait(false);
        r.Name = (src.Name ?? Path.GetFileName(path)) + " (odsumene)";
        return r;
    }

    /// <summary>EBU R128 normalizacia hlasitosti (jednopasovy loudnorm).</summary>
    public static async Task<MediaSource> NormalizeAsync(Project project, MediaSource src,
        IProgress<(double p, string stage)>? progress, CancellationToken ct)
    {
        var path = ProjectStore.LocalPath(src.Uri) ?? throw new FileNotFoundException(src.Uri);
        var isAudio = src.Kind == "audio";
        var outp = OutPath(project, path, "loud", isAudio ? ".m4a" : ".mp4");
        var vcopy = isAudio ? "-vn" : "-c:v copy";
        // Single-pass loudnorm aiming at -16 integrated loudness, -1.5 true peak and a loudness
        // range of 11, with the output rate fixed at 48 kHz.
        await RunAsync($"-y -i \"{path}\" -af \"loudnorm=I=-16:TP=-1.5:LRA=11\" {vcopy} -c:a aac -b:a 192k -ar 48000 \"{outp}\"",
            src.DurationUs, progress, "Normalizacia hlasitosti", ct).ConfigureAwait(false);
        var r = await FFmpeg.SourceFromFileAsync(outp).ConfigureAwait(false);
        r.Name = (src.Name ?? Path.GetFileName(path)) + " (norm)";
        return r;
    }

    /// <summary>Export clipu do GIF (palettegen+paletteuse: ostre farby).</summary>
    public static async Task GifAsync(string mp4, string gif, int width, int fps, long durationUs,
        IProgress<(double p, string stage)>? progress, CancellationToken ct)
    {
        // The fps-reduced, width-scaled stream (height -1 keeps aspect ratio) is split. One branch
        // builds a 256-colour palette and the other is mapped through it with Bayer dithering;
        // -loop 0 makes the GIF repeat endlessly.
        await RunAsync($"-y -i \"{mp4}\" -vf \"fps={fps},scale={width}:-1:flags=lanczos,split[s0][s1];" +
            $"[s0]palettegen=max_colors=256:stats_mode=diff[p];[s1][p]paletteuse=dither=bayer:bayer_scale=3\" " +
            $"-loop 0 \"{gif}\"",
            durationUs, progress, "GIF", ct).ConfigureAwait(false);
    }
}
