/*
 * Wraps an external ffmpeg executable to read media metadata, thumbnails, full frames and audio
 * waveforms, and to stream decoded video frames. FFmpeg locates the executable once when the type
 * is first used, and every helper starts it through RunAsync, which collects stdout bytes and
 * stderr text. Metadata comes from regex matches on the stderr of `ffmpeg -i`. Thumbnails and
 * waveforms are cached on disk under names built by CacheKey. VideoStream keeps one ffmpeg process
 * alive and reads fixed-size bgra frames from a named pipe in order.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VelbeVel.Media;

/// <summary>
/// Rezijny ffmpeg/ffprobe — ako pri projekte na Electrone. Ziadne ffmpeg .dll
/// nie su potrebne: len ffmpeg.exe vedla aplikacie (alebo v PATH / VELBEVEL_FFMPEG).
/// </summary>
public static class FFmpeg
{
    /// <summary>
    /// Seconds are cut to two to six digits in ProbeAsync; the fraction group keeps whatever digit
    /// count ffmpeg printed.
    /// </summary>
    private static readonly Regex DurRe = new("Duration:\\s*(\\d+):(\\d+):(\\d+)\\.(\\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Matches the first video stream line and takes the first WxH pair with 2 to 5 digits per side
    /// that is followed by a comma, whitespace or end of line.
    /// </summary>
    private static readonly Regex VideoRe = new("Stream #\\d+:\\d+.*?: Video: .*?(\\d{2,5})x(\\d{2,5})(?:[,\\s]|$)", RegexOptions.Compiled);
    private static readonly Regex FpsRe = new(@"(\d+(?:\.\d+)?) fps", RegexOptions.Compiled);
    private static readonly Regex RotRe = new(@"rotate\s*:\s*(-?\d+)|displaymatrix:.*?rotation of (-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
    private static readonly string[] ImageExts = [".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".heic"];
    private static readonly string[] AudioExts = [".mp3", ".m4a", ".aac", ".wav", ".ogg", ".flac", ".opus", ".wma"];
    /// <summary>
    /// In-memory peak arrays keyed by the path string exactly as passed, not by CacheKey.
    /// </summary>
    private static readonly Dictionary<string, float[]> WaveCache = new();

    /// <summary>
    /// Resolved once at type initialization; with no ffmpeg found it stays null and every helper
    /// that runs ffmpeg is skipped or throws.
    /// </summary>
    public static string? Path { get; private set; } = Find();

    /// <summary>
    /// Checks candidates in order: the VELBEVEL_FFMPEG variable, ffmpeg.exe beside the app, an
    /// ffmpeg subfolder, a fixed development path, then each PATH entry. The first existing file
    /// wins.
    /// </summary>
    public static string? Find()
    {
        foreach (var c in new[]
        {
            Environment.GetEnvironmentVariable("VELBEVEL_FFMPEG"),
            System.IO.Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
            System.IO.Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe"),
            // fallback do su projektu pri vyvoji (defaultny ffmpeg-static z npm)
            @"C:\Dev\velbevel\desktop\node_modules\ffmpeg-static\ffmpeg.exe",
        })
            if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
        // PATH entries are split on ';' and trimmed, and empty entries are skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            var p = System.IO.Path.Combine(dir.Trim(), "ffmpeg.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public static bool Available => Path != null;

    // ---------------------------------------------------------------- run / meta

    private static async Task<(int Code, string Err, byte[] Out)> RunAsync(string args, CancellationToken ct = default)
    {
        if (Path == null) throw new InvalidOperationException("ffmpeg.exe sa nenasiel");
        var psi = new ProcessStartInfo(Path, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Cancellation kills the process, which ends its streams so the awaits below finish.
        using var proc = Process.Start(psi)!;
        using var kill = ct.Register(() => { try { proc.Kill(); } catch { } });
        using var ms = new MemoryStream();
        // Stdout and stderr are drained at the same time and before waiting for exit, so ffmpeg
        // cannot stall on a full pipe buffer.
        var copy = proc.StandardOutput.BaseStream.CopyToAsync(ms, ct);
        var err = proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        await copy;
        var stderr = await err;
        return (proc.ExitCode, stderr, ms.ToArray());
    }

    /// <summary>Cely stdout (raw video) jedneho ffmpeg behu — napr. <c>-f image2pipe -vcodec png -</c>.</summary>
    public static async Task<byte[]> RawVideoAsync(string args, CancellationToken ct = default)
    {
        var (code, err, bytes) = await RunAsync(args, ct);
        // Fails only when there is a nonzero exit and also no output, so partial output is still
        // returned; the error text is the last nonblank stderr line.
        if (code != 0 && bytes.Length == 0)
            throw new InvalidOperationException("ffmpeg: " + err.Split('\n').LastOrDefault(l => l.Trim().Length > 0));
        return bytes;
    }

    /// <summary>
    /// Lowercased full path, size and last write ticks go through SHA-1, and the first 20 hex
    /// characters are kept, so a rewritten or resized file gets a new key and stale cache files are
    /// not reused.
    /// </summary>
    public static string CacheKey(string path)
    {
        var fi = new FileInfo(path);
        var raw = $"{fi.FullName.ToLowerInvariant()}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(raw)))[..20].ToLowerInvariant();
    }

    public sealed record Probe(long DurationUs, int Width, int Height, int RotationDeg, bool HasAudio, bool HasVideo, double Fps);

    /// <summary>Metadata — z parsovania `ffmpeg -i` vystupu (ffprobe tu nemusi byt).</summary>
    public static async Task<Probe> ProbeAsync(string path)
    {
        // Running with only an input makes ffmpeg exit with an error, so the exit code is ignored
        // and only the stream info printed to stderr is parsed.
        var (_, err, _) = await RunAsync($"-hide_banner -i \"{path}\"");
        long dur = 0;
        var m = DurRe.Match(err);
        if (m.Success)
        {
            // Example: "Duration: 00:01:02.50" pads "50" to "500000", giving 62 × 1,000,000 +
            // 500,000 = 62,500,000 µs.
            var frac = m.Groups[4].Value.PadRight(6, '0')[..6];
            dur = ((long.Parse(m.Groups[1].Value) * 3600 + long.Parse(m.Groups[2].Value) * 60 + long.Parse(m.Groups[3].Value)) * 1000000) +
                  long.Parse(frac);
        }
        var w = 0; var h = 0; var fps = 0.0;
        var hasVideo = false;
        var vm = VideoRe.Match(err);
        if (vm.Success) { w = int.Parse(vm.Groups[1].Value); h = int.Parse(vm.Groups[2].Value); hasVideo = true; }
        var fm = FpsRe.Match(err);
        if (fm.Success) fps = double.Parse(fm.Groups[1].Value, CultureInfo.InvariantCulture);
        var rot = 0;
        var rm = RotRe.Match(err);
        if (rm.Success)
        {
            // Rounded and wrapped into 0..359, e.g. -90 becomes 270.
            rot = ((int)Math.Round(double.Parse(rm.Groups[1].Success ? rm.Groups[1].Value : rm.Groups[2].Value, CultureInfo.InvariantCulture)) % 360 + 360) % 360;
            // A displaymatrix rotation is given in the opposite sense to the rotate tag, so it is
            // flipped, e.g. -90 gives 270 and then 90; 0 stays 0.
            if (rm.Groups[2].Success) rot = (360 - rot) % 360;   // displaymatrix sa uvadza opacne -> normalize
        }
        // Any audio stream line sets HasAudio.
        var hasAudio = err.Contains(": Audio:");
        return new Probe(dur, w, h, rot, hasAudio, hasVideo, fps);
    }

    /// <summary>
    /// Only the lowercased extension decides the kind; unknown or missing extensions count as
    /// video.
    /// </summary>
    public static string KindOf(string path)
    {
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (ImageExts.Contains(ext)) return "image";
        if (AudioExts.Contains(ext)) return "audio";
        return "video";
    }

    // ---------------------------------------------------------------- sources

    public static async Task<VelbeVel.Core.MediaSource> SourceFromFileAsync(string path)
    {
        var kind = KindOf(path);
        // Without ffmpeg the probe is all zeros, so a video keeps kind "video" with zero duration
        // and no audio.
        var meta = Available ? await ProbeAsync(path) : new Probe(0, 0, 0, 0, false, false, 0);
        // A video-extension file that has audio but no video stream is treated as audio.
        if (kind == "video" && !meta.HasVideo && meta.HasAudio) kind = "audio";
        return new VelbeVel.Core.MediaSource
        {
            Id = VelbeVel.Core.Editing.NewId(),
            Uri = VelbeVel.Core.ProjectStore.ToUri(path),
            Kind = kind,
            DurationUs = kind == "image" ? 3_600_000_000L : meta.DurationUs,
            Width = meta.Width,
            Height = meta.Height,
            RotationDeg = meta.RotationDeg,
            HasAudio = kind == "audio" || (kind == "video" && meta.HasAudio),
            Name = System.IO.Path.GetFileName(path),
        };
    }

    /// <summary>Jeden snimok (thumbnail, nierozmazany) do diskoveho cacheu.</summary>
    public static async Task<string?> FrameAsync(string path, long atUs, int width = 320, string? outPath = null)
    {
        if (!Available || !File.Exists(path)) return null;
        var kind = KindOf(path);
        // The time is stored in 0.1 s steps, so 1,250,000 µs and 1,299,999 µs share the file name
        // suffix 12 and the same cached thumbnail.
        outPath ??= System.IO.Path.Combine(VelbeVel.Core.ProjectStore.CacheDir, $"{CacheKey(path)}-{atUs / 100_000}-{width}.png");
        if (File.Exists(outPath)) return outPath;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outPath)!);
        // Still images take no seek; for video the seek comes before -i, with up to three decimals
        // of seconds.
        var ss = kind == "image" ? "" : $"-ss {(atUs / 1e6).ToString("0.###", CultureInfo.InvariantCulture)} ";
        var (code, _, _) = await RunAsync(
            $"-hide_banner -v error -y {ss}-i \"{path}\" -frames:v 1 -vf \"scale={width}:-2\" \"{outPath}\"");
        return code == 0 && File.Exists(outPath) ? outPath : null;
    }

    /// <summary>Plny-snimok pre preview (nie rozmazany).</summary>
    public static async Task<string?> FullFrameAsync(string path, long atUs, string outPath)
    {
        if (!Available || !File.Exists(path)) return null;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outPath)!);
        // Unlike FrameAsync this never reuses an existing file (-y overwrites it) and keeps native
        // resolution.
        var (code, _, _) = await RunAsync($"-hide_banner -v error -y -ss {(atUs / 1e6).ToString("0.###", CultureInfo.InvariantCulture)} -i \"{path}\" -frames:v 1 \"{outPath}\"");
        return code == 0 ? outPath : null;
    }

    /// <summary>
    /// Synchronous lookup that returns only what WaveformAsync already loaded in this process.
    /// </summary>
    public static float[]? Waveform(string path) => WaveCache.TryGetValue(path, out var p) ? p : null;

    /// <summary>Peak-waveform audio (s16le mono, 8 kHz, normalizovany na 0..1), diskovo zacachovany v roznej velkosti.</summary>
    public static async Task<float[]?> WaveformAsync(string path, int buckets = 800)
    {
        if (WaveCache.TryGetValue(path, out var w)) return w;
        if (!Available || !File.Exists(path)) return null;
        // The bucket count is part of the name, so each resolution is cached separately as raw
        // 4-byte floats.
        var cacheFile = System.IO.Path.Combine(VelbeVel.Core.ProjectStore.CacheDir, $"{CacheKey(path)}-wave{buckets}.bin");
        if (File.Exists(cacheFile))
        {
            var disk = await File.ReadAllBytesAsync(cacheFile);
            var floats = new float[disk.Length / 4];
            Buffer.BlockCopy(disk, 0, floats, 0, floats.Length * 4);
            WaveCache[path] = floats;
            return floats;
        }
        // The exit code is ignored; no decoded samples leads to a null result.
        var (_, _, bytes) = await RunAsync($"-hide_banner -v error -i \"{path}\" -vn -ac 1 -ar 8000 -f s16le -");
        var totalSamples = bytes.Length / 2;
        if (totalSamples == 0) return null;
        var peaks = new float[buckets];
        for (var i = 0; i < totalSamples; i++)
        {
            // Samples map to buckets in proportion; the long cast keeps i × buckets from
            // overflowing. Example: 8000 samples and 800 buckets put sample 15 in bucket 1.
            // Math.Min keeps the last index in range.
            var bucket = Math.Min(buckets - 1, (int)((long)i * buckets / totalSamples));
            // Dividing by 32768 gives 0..1, with -32768 giving exactly 1.
            var v = Math.Abs(BitConverter.ToInt16(bytes, i * 2) / 32768f);
            if (v > peaks[bucket]) peaks[bucket] = v;
        }
        WaveCache[path] = peaks;
        try
        {
            Directory.CreateDirectory(VelbeVel.Core.ProjectStore.CacheDir);
            var outBytes = new byte[peaks.Length * 4];
            Buffer.BlockCopy(peaks, 0, outBytes, 0, outBytes.Length);
            await File.WriteAllBytesAsync(cacheFile, outBytes);
        }
        catch { /* cache je dobrovolny — peaky su stale v pamati */ }
        return peaks;
    }
}

/// <summary>
/// Rychly sekvencny dekoder rezu: jeden dlhodobo bezici ffmpeg, ktory preda
/// bgra snimky cez named pipe.
/// </summary>
public sealed class VideoStream : IDisposable
{
    /// <summary>
    /// Frame size, frame rate and start time are fixed for the life of the process; to seek
    /// elsewhere a caller needs a new instance.
    /// </summary>
    public string Path { get; }
    public long StartUs { get; }
    public double Fps { get; }
    public int Width { get; }
    public int Height { get; }
    public int Index { get; private set; }
    public bool Ended { get; private set; }
    private readonly Process _proc;
    private readonly NamedPipeServerStream _pipe;
    private readonly Stream _out;
    private readonly byte[] _buf;
    private readonly int _frameBytes;

    /// <summary>
    /// Timestamp of the next frame to be read, e.g. StartUs 2,000,000, Fps 30, Index 3 gives
    /// 2,100,000.
    /// </summary>
    public long NextUs => StartUs + (long)Math.Round(Index * 1e6 / Fps);

    public VideoStream(string path, long startUs, double fps, int width, int height)
    {
        if (FFmpeg.Path == null) throw new InvalidOperationException("ffmpeg.exe sa nenasiel");
        Path = path;
        StartUs = Math.Max(0, startUs);
        Fps = fps;
        // Sizes are rounded down to even and held to at least 2, e.g. 641 becomes 640 and 1
        // becomes 2.
        Width = Math.Max(2, width / 2 * 2);
        Height = Math.Max(2, height / 2 * 2);
        _frameBytes = Width * Height * 4;
        _buf = new byte[_frameBytes];
        var pipeName = "velbevel-" + Guid.NewGuid().ToString("N");
        // Single-instance inbound pipe with a 32 MiB input buffer, so ffmpeg can run ahead of the
        // reader.
        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.None, 32 * 1024 * 1024, 0);
        var ss = (StartUs / 1e6).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
        var fpsArg = fps.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // On Unix the .NET pipe server is a socket file in the temp folder with a CoreFxPipe_
        // prefix, which ffmpeg opens through its unix: protocol.
        var pipePath = OperatingSystem.IsWindows() ? @"\\.\pipe\" + pipeName
            : "unix:" + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CoreFxPipe_" + pipeName); // .NET na Unixe: socket
        var args = $"-hide_banner -v error -nostdin -ss {ss} -i \"{path}\" -an -sn " +
                   $"-vf \"fps={fpsArg},scale={Width}:{Height}\" -f rawvideo -pix_fmt bgra -y \"{pipePath}\"";
        var psi = new ProcessStartInfo(FFmpeg.Path, args)
        {
            RedirectStandardOutput = false,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        _proc = Process.Start(psi)!;
        // Stderr is read asynchronously and discarded so ffmpeg never blocks on a full stderr
        // buffer.
        _proc.BeginErrorReadLine();
        _proc.ErrorDataReceived += (_, _) => { /* drain */ };
        // The constructor blocks for up to 15 seconds until ffmpeg opens the pipe; on failure
        // everything is released before throwing.
        var connected = _pipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(15));
        if (!connected || (_proc.HasExited && !_pipe.IsConnected))
        {
            try { _proc.Kill(); } catch { }
            _proc.Dispose();
            _pipe.Dispose();
            throw new IOException("ffmpeg neotvoril vystup pre " + System.IO.Path.GetFileName(path));
        }
        _out = _pipe;
    }

    /// <summary>Precita dalsi snimok do bmp. false = koniec prudu.</summary>
    public unsafe bool ReadInto(SkiaSharp.SKBitmap bmp)
    {
        if (Ended) return false;
        var got = 0;
        while (got < _frameBytes)
        {
            int n;
            try { n = _out.Read(_buf, got, _frameBytes - got); }
            catch { n = 0; }
            if (n <= 0) { Ended = true; return false; }
            got += n;
        }
        fixed (byte* src = _buf)
            Buffer.MemoryCopy(src, (void*)bmp.GetPixels(), _frameBytes, _frameBytes);
        Index++;
        return true;
    }

    /// <summary>Zahodi jeden snimok bez kopirovania (forward-skip).</summary>
    public bool Skip()
    {
        if (Ended) return false;
        var got = 0;
        while (got < _frameBytes)
        {
            int n;
            try { n = _out.Read(_buf, got, _frameBytes - got); }
            catch { n = 0; }
            if (n <= 0) { Ended = true; return false; }
            got += n;
        }
        Index++;
        return true;
    }

    /// <summary>
    /// Kills ffmpeg first so it stops writing, then closes the pipe and the process handle; each
    /// step has its own try so one failure does not skip the rest.
    /// </summary>
    public void Dispose()
    {
        try { if (!_proc.HasExited) _proc.Kill(); } catch { }
        try { _pipe.Dispose(); } catch { }
        try { _proc.Dispose(); } catch { }
    }
}
