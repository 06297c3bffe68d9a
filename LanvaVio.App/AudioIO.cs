/*
 * Runs an external ffmpeg process for each operation and exchanges audio with it as raw
 * interleaved little-endian 32-bit floats over its standard streams. LoadAsync reads decoded
 * samples from ffmpeg's output. SaveAsync and FilterAsync both go through PipeAsync, which writes
 * the buffer into ffmpeg's input and can also collect its output. The rate and channel count given
 * on the command line must match the AudioBuffer, because the raw stream has no header.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LanvaVio.Core;
using VelbeVel.Media;

namespace LanvaVio.App;

/// <summary>
/// Audio I/O via FFmpeg: import of any format, export to one of many,
/// filters over a whole buffer.
/// </summary>
public static class AudioIO
{
    public const string OpenFilter =
        "Zvuk a video|*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg;*.opus;*.wma;*.mp4;*.mov;*.mkv;*.webm;*.avi|" +
        "Vsetky subory|*.*";

    /// <summary>Supported export formats (extension, label, codec args).</summary>
    public static readonly (string Ext, string Label, string Args)[] Formats =
    {
        ("wav", "WAV (bezstratovy, 24 bit)", "-c:a pcm_s24le"),
        ("mp3", "MP3 (192 kbps)", "-c:a libmp3lame -b:a 192k"),
        ("m4a", "M4A / AAC (192 kbps)", "-c:a aac -b:a 192k"),
        ("flac", "FLAC (bezstratovy, mensi)", "-c:a flac"),
        ("ogg", "OGG Vorbis", "-c:a libvorbis -q:a 6"),
    };

    /// <summary>
    /// This is looked up on every access, so each call fails before any process starts when no
    /// ffmpeg path is known.
    /// </summary>
    private static string Ff => VelbeVel.Media.FFmpeg.Path
        ?? throw new InvalidOperationException("ffmpeg.exe sa nenasiel.");

    /// <summary>Decode any input into a stereo float32 AudioBuffer (48 kHz).</summary>
    public static async Task<AudioBuffer> LoadAsync(string path, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(Ff,
            $"-hide_banner -v error -i \"{path}\" -vn -ac 2 -ar {AudioBuffer.DefaultRate} -f f32le -")
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        // Error output is read at the same time as standard output; reading them one after the
        // other could stall once ffmpeg fills the unread pipe.
        var errTask = p.StandardError.ReadToEndAsync(ct);
        using var ms = new MemoryStream();
        await p.StandardOutput.BaseStream.CopyToAsync(ms, ct);
        await p.WaitForExitAsync(ct);
        var err = await errTask;
        // Fewer than 8 bytes means not even one stereo frame (two 4-byte floats) came out; the
        // first non-empty line of ffmpeg's error output is added to the message.
        if (ms.Length < 8)
            throw new InvalidOperationException(
                "Subor nema zvuk alebo sa neda precitat. " +
                (err.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? ""));
        // GetBuffer returns the stream's internal array, which can be longer than Length, so only
        // whole floats up to Length are copied; for example, 1000 bytes give 250 samples.
        var bytes = ms.GetBuffer();
        var data = new float[ms.Length / 4];
        Buffer.BlockCopy(bytes, 0, data, 0, data.Length * 4);
        return new AudioBuffer(data, 2, AudioBuffer.DefaultRate);
    }

    /// <summary>Save an AudioBuffer to a file; the format follows the extension or an explicit choice.</summary>
    public static async Task SaveAsync(AudioBuffer a, string path, string? formatExt = null, CancellationToken ct = default)
    {
        var ext = (formatExt ?? Path.GetExtension(path).TrimStart('.')).ToLowerInvariant();
        // An extension missing from Formats gives the default tuple, whose Args is null, so no
        // codec arguments are passed and ffmpeg picks an encoder from the output extension;
        // "song.MP3" becomes "mp3" and gets libmp3lame at 192k.
        var args = Formats.FirstOrDefault(f => f.Ext == ext).Args ?? "";
        await PipeAsync(a, $"-hide_banner -v error -y -f f32le -ar {a.Rate} -ac {a.Channels} -i - {args} \"{path}\"",
            null, ct);
        if (!File.Exists(path)) throw new InvalidOperationException("Export zlyhal.");
    }

    /// <summary>Apply an FFmpeg filter chain (-af) to the whole buffer and return the result.</summary>
    public static async Task<AudioBuffer> FilterAsync(AudioBuffer a, string filter, CancellationToken ct = default)
    {
        using var output = new MemoryStream();
        await PipeAsync(a,
            $"-hide_banner -v error -f f32le -ar {a.Rate} -ac {a.Channels} -i - -af \"{filter}\" " +
            $"-ar {a.Rate} -ac {a.Channels} -f f32le -", output, ct);
        var data = new float[output.Length / 4];
        Buffer.BlockCopy(output.GetBuffer(), 0, data, 0, data.Length * 4);
        return new AudioBuffer(data, a.Channels, a.Rate);
    }

    private static async Task PipeAsync(
        AudioBuffer a, string args, Stream? output, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Ff, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = output != null,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        // Error output, and standard output when requested, are drained on running tasks before
        // writing starts, so ffmpeg cannot block on a full output pipe while this side is blocked
        // writing its input.
        var errTask = p.StandardError.ReadToEndAsync(ct);
        var outTask = output != null ? p.StandardOutput.BaseStream.CopyToAsync(output, ct) : Task.CompletedTask;

        var bytes = MemoryMarshal.AsBytes(a.Data.AsSpan()).ToArray();
        try { await p.StandardInput.BaseStream.WriteAsync(bytes, ct); }
        catch (IOException) { /* ffmpeg ended early */ }
        // Closing the input signals end of stream, which lets ffmpeg finish and exit.
        p.StandardInput.Close();

        await outTask;
        await p.WaitForExitAsync(ct);
        var err = await errTask;
        // A non-zero exit code raises an error carrying the last non-empty line ffmpeg wrote to
        // error output.
        if (p.ExitCode != 0)
            throw new InvalidOperationException(
                "ffmpeg: " + (err.Split('\n').LastOrDefault(l => l.Trim().Length > 0) ?? ""));
    }

    /// <summary>Convert a finished recording (WAV) into a buffer.</summary>
    public static Task<AudioBuffer> LoadRecordingAsync(string wav) => LoadAsync(wav);
}
