/*
 * Exports a project to a video or audio file by driving an external ffmpeg process. RunAsync
 * snapshots the project, clamps the clip range and mixes all audio into a temporary 16-bit stereo
 * WAV. It then either encodes that WAV alone to AAC, or starts ffmpeg with raw BGRA frames on
 * stdin plus the WAV as a second input. PipeFrames renders frames in parallel batches, each worker
 * owning its own source, compositor and bitmap. A single writer thread feeds the frames to stdin
 * in frame order through a bounded pool of reused buffers. The NVENC probe result and the last
 * export's timings live in static fields shared by all callers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using VelbeVel.Core;
using SkiaSharp;

namespace VelbeVel.Media;

/// <summary>
/// Quality values "720p" and "4k" are recognised by ScaleCanvas and anything else means 1080. Fps 0
/// falls back to the canvas rate. Null clip bounds mean project start and end, and RunAsync clamps
/// both bounds to the project duration.
/// </summary>
public sealed record ExportOptions(
    string OutputPath, string Quality = "1080p", int Fps = 0,
    bool AudioOnly = false, bool Nvenc = false,
    long? ClipStartUs = null, long? ClipEndUs = null);

public sealed record ExportResult(
    string Path, long DurationUs, long Bytes, int Width, int Height, TimeSpan Elapsed)
{
    // Detailne casovanie posledneho exportu, aby sa dalo
    // hned vidiet, ktora cast (render? zapis do ffmpeg-u?) je skutocne pomala.
    public static long RenderMs, CopyMs, WriteMs, FrameMs;
    public static int Reopens, WorkersUsed;
}

// Export = render + ffmpeg. Snimky sa renderuju rovnakym renderom aky uzivatel
// vidi v nahlade a prud surovych BGRA snimkov ide rovno do ffmpeg-u cez stdin;
// zvuk sa zmixuje v .NET -> WAV -> finalny mux. Ziadne PNG na diskoch.
public static class Exporter
{
    // max. pocet render vlakien. Default (0) = pocetjadier/4 (ohranicene 1..4).
    // Override: Exporter.Workers pred RunAsync.
    public static int Workers;

    public static (int W, int H) ScaleCanvas(int width, int height, string quality)
    {
        // Rounds to the nearest multiple of two with a floor of 2, since the yuv420p output halves
        // chroma resolution in each direction.
        static int Even(double n) => Math.Max(2, (int)Math.Round(n / 2) * 2);
        var target = quality switch { "720p" => 720, "4k" => 2160, _ => 1080 };
        var min = Math.Min(width, height);
        // The shorter side is brought down to the target and canvases already within it are only
        // evened, never upscaled. Example: 3840x2160 at "1080p" gives scale 0.5 and 1920x1080,
        // while 1000x750 at "720p" gives scale 0.96 and 960x720.
        if (min <= target) return (Even(width), Even(height));
        var scale = (double)target / min;
        return (Even(width * scale), Even(height * scale));
    }

    public static long SuggestBitrate(int w, int h, int fps)
        => (long)Math.Round((double)w * h * fps * 0.07); // pre 1080p30 ~4,4 Mb/s

    private static bool? _nvenc;
    public static bool NvencAvailable()
    {
        // The probe runs once and its result is cached; the fallback in RunAsync can later force
        // the cached value to false.
        if (_nvenc != null) return _nvenc.Value;
        try
        {
            // Encodes one 64x64 black frame to the null muxer. Exit code 0 means h264_nvenc works
            // here; otherwise the trimmed stderr is kept in NvencError.
            var psi = new ProcessStartInfo(FFmpeg.Path, "-hide_banner -v error -f lavfi -i color=c=black:s=64x64:r=1 -frames:v 1 -c:v h264_nvenc -f null -")
            { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // Stderr is read to the end before waiting, and the wait itself is capped at 15
            // seconds.
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            _nvenc = p.ExitCode == 0;
            if (_nvenc == false) NvencError = err.Trim();
        }
        catch { _nvenc = false; }
        return _nvenc.Value;
    }
    public static string? NvencError { get; private set; }

    public static async Task<ExportResult> RunAsync(
        Project project, ExportOptions o,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (FFmpeg.Path == null) throw new InvalidOperationException("ffmpeg.exe sa nenasiel - export bez neho nejde.");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var p = Editing.Snapshot(project); // export ide z cistej kopie
        var startUs = Math.Max(0, o.ClipStartUs ?? 0);
        // The start is clamped to at least 0 and the end to at most the duration. An empty or
        // inverted range, including an empty project, throws.
        var endUs = Math.Min(p.DurationUs, o.ClipEndUs ?? p.DurationUs);
        if (endUs <= startUs) throw new InvalidOperationException("Projekt je prazdny - nie je co exportovat.");
        var durUs = endUs - startUs;
        var fps = o.Fps > 0 ? o.Fps : Math.Max(1, p.Canvas.Fps);
        var (W, H) = ScaleCanvas(p.Canvas.Width, p.Canvas.Height, o.Quality);
        // Any old output is deleted so that the existence check at the end proves this run
        // produced the file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(o.OutputPath))!);
        if (File.Exists(o.OutputPath)) File.Delete(o.OutputPath);

        // The temporary WAV gets a unique name in the cache directory, and the finally below
        // deletes it once encoding ends or fails.
        var wav = Path.Combine(ProjectStore.CacheDir, $"export-{Guid.NewGuid():N}.wav");
        using (var mixer = new AudioMixer(p))
        {
            // Mixer sources are prepared before any samples are rendered. The WAV pass reports
            // progress only for audio-only exports; for video, frame rendering drives progress.
            await Task.WhenAll(mixer.Prepare()).ConfigureAwait(false);
            await Task.Run(() => WriteWav(mixer, wav, startUs, durUs, o.AudioOnly ? progress : null, ct), ct)
                .ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();

        try
        {
            if (o.AudioOnly)
            {
                var (code, err) = await RunFfmpeg(
                    $"-hide_banner -v error -y -i \"{wav}\" -c:a aac -b:a 192k \"{o.OutputPath}\"", ct).ConfigureAwait(false);
                if (code != 0) throw new InvalidOperationException("ffmpeg (zvuk): " + err.Trim());
            }
            else
            {
                // NVENC is used only when it is requested and the cached probe passes.
                var nvenc = o.Nvenc && NvencAvailable();
                var vcodec = nvenc ? "-c:v h264_nvenc -preset p4 -rc vbr" : "-c:v libx264 -preset veryfast -threads 0";
                var vbit = SuggestBitrate(W, H, fps);
                // Input 0 is raw BGRA at WxH and fps from stdin, and input 1 is the WAV. -shortest
                // stops at the shorter stream, and +faststart moves the index to the front of the
                // file.
                var args =
                    $"-hide_banner -v error -y -f rawvideo -pix_fmt bgra -s {W}x{H} -r {fps} -i pipe:0 -i \"{wav}\" " +
                    $"{vcodec} -b:v {vbit} -maxrate {vbit * 3 / 2} -bufsize {vbit * 2} -pix_fmt yuv420p -r {fps} " +
                    $"-c:a aac -b:a 192k -movflags +faststart -shortest \"{o.OutputPath}\"";
                try
                {
                    await Task.Run(() => PipeFrames(p, args, W, H, fps, startUs, durUs, progress, ct), ct)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException ex) when (nvenc && ex.Message.Contains("nvenc", StringComparison.OrdinalIgnoreCase))
                {
                    // NVENC zlyhal az v praci (driver + prekodovanie) -> zopakuj x264
                    _nvenc = false; NvencError = ex.Message;
                    args = args.Replace($"-c:v h264_nvenc -preset p4 -rc vbr", "-c:v libx264 -preset veryfast -threads 0");
                    await Task.Run(() => PipeFrames(p, args, W, H, fps, startUs, durUs, progress, ct), ct)
                        .ConfigureAwait(false);
                }
            }
        }
        finally { try { File.Delete(wav); } catch { } }

        ct.ThrowIfCancellationRequested();
        if (!File.Exists(o.OutputPath)) throw new InvalidOperationException("Vystupny subor nevznikol.");
        return new ExportResult(o.OutputPath, durUs, new FileInfo(o.OutputPath).Length, W, H, sw.Elapsed);
    }

    /// <summary>
    /// The header is the canonical 44-byte PCM layout: format 1, 2 channels, 48 kHz, byte rate
    /// 192000, block align 4, 16 bits. Sizes come from the precomputed sample count, so the header
    /// is never rewritten. Example: 2.5 s gives 120000 sample frames, 480000 data bytes and a RIFF
    /// size of 480036.
    /// </summary>
    private static void WriteWav(AudioMixer mixer, string path, long startUs, long durUs,
        IProgress<double>? progress, CancellationToken ct)
    {
        const int Rate = 48000, Chunk = 4096;
        var total = (long)Math.Round(durUs / 1e6 * Rate);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        using var bw = new BinaryWriter(fs);
        var dataBytes = total * 4;
        bw.Write("RIFF"u8); bw.Write((int)(36 + dataBytes)); bw.Write("WAVE"u8);
        bw.Write("fmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)2);
        bw.Write(Rate); bw.Write(Rate * 2 * 2); bw.Write((short)4); bw.Write((short)16);
        bw.Write("data"u8); bw.Write((int)dataBytes);

        var mix = new float[Chunk * 2];
        var bytes = new byte[Chunk * 4];
        // Samples are written in chunks of 4096 frames; 2.5 s gives 29 full chunks and a final
        // chunk of 1216. Each chunk's start time is recomputed from the sample count, so rounding
        // never accumulates.
        for (long done = 0; done < total;)
        {
            ct.ThrowIfCancellationRequested();
            var n = (int)Math.Min(Chunk, total - done);
            var tUs = startUs + (long)Math.Round(done * 1e6 / Rate); // cas zrovna tejto vzorky
            mixer.Render(tUs, n, mix);
            for (int i = 0; i < n * 2; i++)
            {
                // The mix is interleaved L/R, so n frames means n*2 floats. Each float is scaled,
                // clamped to the short range and stored little-endian, low byte first.
                var s = (short)Math.Clamp(Math.Round(mix[i] * 32767f), short.MinValue, short.MaxValue);
                bytes[i * 2] = (byte)s; bytes[i * 2 + 1] = (byte)(s >> 8);
            }
            fs.Write(bytes, 0, n * 4);
            done += n;
            progress?.Report((double)done / total);
        }
    }

    // Render: decoder -> SKBitmap v pamati -> ffmpeg stdin, opakovane. Snimky sa
    // renderuju paralelne po davkach a zapisuju sa v poradi samostatnym vlaknom.
    private static void PipeFrames(
        Project p, string args, int W, int H, int fps, long startUs, long durUs,
        IProgress<double>? progress, CancellationToken ct)
    {
        // ffmpeg starts before any rendering. Its stderr is drained in the background and the text
        // is later added to error messages.
        var psi = new ProcessStartInfo(FFmpeg.Path, args)
        { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        var errTask = proc.StandardError.ReadToEndAsync(); // drain

        // The default is a quarter of the cores within 1..4; 16 cores give 4 workers and 2 cores
        // give 1.
        var workers = Workers > 0 ? Workers : Math.Clamp(Environment.ProcessorCount / 4, 1, 4);
        var scale = (float)W / p.Canvas.Width;
        // Frames are counted with a ceiling, so 2.5 s at 30 fps gives 75. Frame fi is sampled at
        // startUs + round(fi*1e6/fps).
        var total = (long)Math.Ceiling(durUs * fps / 1e6);
        var stdin = proc.StandardInput.BaseStream;
        var frameBytes = W * H * 4;

        // worker i ma vlastny FrameSource + Compositor + bitmapu + kanvas
        var sources = new FrameSource[workers];
        var comps = new Compositor[workers];
        var bmps = new SKBitmap[workers];
        var canvases = new SKCanvas[workers];
        int queue;
        BlockingCollection<byte[]> free;
        System.Collections.Concurrent.ConcurrentDictionary<long, byte[]>? ready;
        AutoResetEvent? readyEvent;
        Exception? writeError;
        for (int i = 0; i < workers; i++)
        {
            // Worker i always renders frames i, i+workers, i+2*workers and so on, so each source
            // steps forward by workers frames at a time.
            sources[i] = new FrameSource { SeekAheadFrames = 4 * workers };
            comps[i] = new Compositor(sources[i])
                { MaxFrameW = Math.Max(W, H), MaxFrameH = Math.Max(W, H) };
            bmps[i] = new SKBitmap(W, H, SKColorType.Bgra8888, SKAlphaType.Premul);
            canvases[i] = new SKCanvas(bmps[i]);
        }
        // The pool holds 2*workers+1 buffers, for example 9 with 4 workers, each W*H*4 bytes
        // (8,294,400 at 1080p). This caps memory, because a renderer blocks in TryTake until the
        // writer hands a buffer back.
        queue = workers * 2 + 1;
        free = new BlockingCollection<byte[]>(queue);
        for (int i = 0; i < queue; i++) free.Add(new byte[frameBytes]);
        ready = new(); readyEvent = new(false); writeError = null;
        var done = false;
        // separatne stopky pre render a pre zapis do ffmpeg stdin
        var swW = new Stopwatch();
        // The writer polls the dictionary for the next frame index and waits up to 50 ms on the
        // event when it is missing. After each write it returns the buffer to the pool. Closing
        // stdin after the last frame lets ffmpeg finish. On failure it records the error and
        // completes the pool, so blocked renderers return.
        var writer = new Thread(() =>
        {
            // zapisuje hotove snimky do ffmpeg stdin v poradi podla cisla snimku
            try {
                long current = 0;
                while (current < total)
                {
                    if (ready!.TryRemove(current, out var fr))
                    {
                        swW.Start();
                        stdin.Write(fr, 0, frameBytes);
                        swW.Stop();
                        free.Add(fr);
                        current++;
                        continue;
                    }
                    // The writer also exits early once rendering is marked done with nothing
                    // pending, as happens after the finally clears the dictionary.
                    if (done && ready!.IsEmpty) return;
                    readyEvent!.WaitOne(50);
                }
                stdin.Flush(); stdin.Close();
            } catch (Exception ex) { writeError = ex; free.CompleteAdding(); } // renderers waiting for a buffer give up
        }) { IsBackground = true, Name = "export-writer" };
        writer.Start();
        try
        {
            var swR = new Stopwatch(); // render (paralelna cast)
            int written = 0;
                var opts = new System.Threading.Tasks.ParallelOptions
                    { MaxDegreeOfParallelism = workers, CancellationToken = ct };
                // Frames are rendered in batches of up to workers frames, and the Parallel.For
                // index picks the worker state, so concurrent iterations never share a canvas.
                // Example: 75 frames with 4 workers gives 18 batches of 4 and one of 3.
                while (written < total)
                {
                    ct.ThrowIfCancellationRequested();
                    // A writer failure is checked before each batch and rethrown as an IOException
                    // for the handler below.
                    if (writeError != null) throw new IOException(writeError.Message, writeError);
                    int batchStart = written;
                    int batch = (int)Math.Min(workers, total - written);
                    swR.Start();
                    System.Threading.Tasks.Parallel.For(0, batch, opts, local =>
                    {
                        var fi = batchStart + local;
                        var tUs = startUs + (long)Math.Round(fi * 1e6 / fps);
                        var c = canvases[local];
                        // The canvas is reused across frames, so without the reset each Scale
                        // would compound on the previous one.
                        c.ResetMatrix();
                        c.Scale(scale);
                        comps[local].Render(c, p, tUs);
                        c.Flush();
                        // No buffer comes back once the writer has failed; writeError ends the loop.
                        if (!free.TryTake(out var fr, Timeout.Infinite, ct)) return;
                        // Copying the pixels out frees the bitmap for this worker's next frame.
                        // Keying the ready map by frame index lets the writer restore order.
                        System.Runtime.InteropServices.Marshal.Copy(bmps[local].GetPixels(), fr, 0, frameBytes);
                        ready[fi] = fr;
                        readyEvent.Set();
                    });
                    swR.Stop();
                    written += batch;
                    ExportResult.RenderMs = swR.ElapsedMilliseconds;
                    ExportResult.FrameMs = comps[0].FrameMs;
                    ExportResult.Reopens = sources.Sum(x => x.Reopens);
                    ExportResult.CopyMs = 0; ExportResult.WriteMs = swW.ElapsedMilliseconds; ExportResult.WorkersUsed = workers;
                    // Progress is reported roughly every third batch; with 4 workers that happens
                    // after 12, 24, ... frames. The final 1.0 is reported at the end.
                    if ((written / workers) % 3 == 0) progress?.Report((double)written / total);
                }
                // Setting done and signalling wakes the writer. Join then waits until every frame
                // is written and stdin is closed.
                done = true;
                readyEvent.Set();
                writer.Join();
            if (writeError != null) throw new IOException(writeError.Message, writeError);
        }
        catch (OperationCanceledException) { try { proc.Kill(); } catch { } throw; }
        catch (IOException ex)
        {
            try { proc.Kill(); } catch { }
            // A failed stdin write is converted here with ffmpeg's full stderr attached.
            // errTask.Result waits for stderr to close, which the kill causes. If that text
            // mentions nvenc, RunAsync retries with x264.
            throw new InvalidOperationException("ffmpeg prestal citat snimky: " + ex.Message + "\n" + errTask.Result.Trim());
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        { try { proc.Kill(); } catch { } throw ex.InnerException!; }
        finally
        {
            // A writer still waiting for frames that will never come ends here.
            done = true; ready.Clear(); readyEvent.Set();
            // Only the per-worker canvases, bitmaps and sources are released here.
            for (int i = 0; i < workers; i++)
            {
                canvases[i].Dispose();
                bmps[i].Dispose();
                sources[i].Dispose();
            }
        }

        // Once stdin is closed, ffmpeg's exit code decides success, and the error message carries
        // its stderr.
        proc.WaitForExit();
        var err = errTask.Result;
        if (proc.ExitCode != 0) throw new InvalidOperationException($"ffmpeg (video, kod {proc.ExitCode}): " + err.Trim());
        progress?.Report(1.0);
    }

    private static async Task<(int code, string err)> RunFfmpeg(string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(FFmpeg.Path, args)
        { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        // On cancellation this registration kills the process, and WaitForExitAsync(ct) then
        // throws OperationCanceledException.
        using var kill = ct.Register(() => { try { proc.Kill(); } catch { } });
        var err = proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        return (proc.ExitCode, await err.ConfigureAwait(false));
    }

    // Jeden snimok do PNG na casovej pozicii
    public static void RenderPng(Project p, long tUs, string outPath, int? width = null)
    {
        using var src = new FrameSource();
        var w = width ?? p.Canvas.Width;
        // Height keeps the canvas aspect; a 1920x1080 canvas at width 640 gives 360. The canvas
        // scale makes the project-coordinate composition fill the bitmap.
        var h = (int)Math.Round(w * (double)p.Canvas.Height / p.Canvas.Width);
        var comp = new Compositor(src) { MaxFrameW = Math.Max(w, h), MaxFrameH = Math.Max(w, h) };
        using var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Scale((float)w / p.Canvas.Width);
        comp.Render(canvas, p, tUs);
        canvas.Flush();
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        using var fs = File.Create(outPath);
        data.SaveTo(fs);
    }
}
