/*
 * Reads a JSON version manifest into RemoteVersion and reports an update when its Build is higher
 * than the local one. The installer is then reused from disk if it already verifies; otherwise it
 * is streamed to UpdateDir with progress reports. The file is checked against the manifest size
 * and SHA-256 and deleted on a mismatch. Pending logs are flushed before the installer starts.
 * Download failures are thrown to the caller, while check failures come back as "not available".
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelbeVel.Services;

/// <summary>
/// Aktualizácie Windows klienta:
/// version-cs.json (url+sha256+size) → stiahnuť → overiť → spustiť
/// inštalátor.
/// </summary>
public sealed class RemoteVersion
{
    public string Version { get; set; } = "";
    public int Build { get; set; }
    public string Notes { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public static class Update
{
    /// <summary>
    /// The environment variable, when set, wins over any value assigned through the setter.
    /// </summary>
    public static string VersionUrl { get => Environment.GetEnvironmentVariable("VELBEVEL_UPDATE_URL") ?? field; set; } = "https://app.solvedor.example/downloads/velbevel/version-cs.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static string UpdateDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeVel", "update");

    public static async Task<(RemoteVersion? Version, bool Available)> CheckAsync()
    {
        try
        {
            // The timestamp gives each request a distinct URL.
            var d = await Http.GetFromJsonAsync<RemoteVersion>($"{VersionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", Device.Json).ConfigureAwait(false);
            if (d == null) return (null, false);
            // Only a strictly higher build counts: local 41 and remote 42 gives true, while equal
            // builds give false.
            var avail = d.Build > Device.Build;
            Log.Info("update", avail ? "nova verzia" : "aktualne", new { local = Device.Build, remote = d.Build });
            return (d, avail);
        }
        catch (Exception ex) { Log.Warn("update", "kontrola verzie zlyhala", ex.Message); return (null, false); }
    }

    public static async Task<string> DownloadAndInstallAsync(RemoteVersion remote, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdateDir);
        // The name includes the version and build, so retrying the same release can reuse a
        // finished download.
        var file = Path.Combine(UpdateDir, $"VelbeVel-cs-{remote.Version}-{remote.Build}.exe");

        // An existing file counts only if it verifies; otherwise File.Create overwrites it.
        var have = File.Exists(file) && await VerifyAsync(file, remote);
        if (!have)
        {
            Log.Info("update", "stahujem", new { remote.Url, remote.Size });
            // ResponseHeadersRead streams the body instead of buffering it, under the 10-minute
            // client timeout.
            using var res = await Http.GetAsync(remote.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"Stiahnutie zlyhalo (HTTP {(int)res.StatusCode}).");
            // The header length is used first, then the manifest size; if the total is zero or
            // less, no progress is reported.
            var total = res.Content.Headers.ContentLength ?? remote.Size;
            await using (var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(file))
            {
                var buf = new byte[65536];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    // For example, 32 MiB done of 64 MiB reports 0.5.
                    if (total > 0) progress?.Report((double)done / total);
                }
            }
            // This runs after both streams are disposed, so the whole file is on disk when it is
            // hashed.
            if (!await VerifyAsync(file, remote))
            {
                try { File.Delete(file); } catch { }
                throw new InvalidOperationException("Stiahnuty subor nesedi (SHA-256) - skus znova.");
            }
        }

        Log.Info("update", "spustam instalator", new { file });
        // Awaited so queued entries are sent while this process is still running.
        await Log.FlushAsync();
        Process.Start(new ProcessStartInfo(file, "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
        return file;
    }

    private static async Task<bool> VerifyAsync(string file, RemoteVersion remote)
    {
        try
        {
            // Size is checked only when the manifest gives a positive value.
            if (remote.Size > 0 && new FileInfo(file).Length != remote.Size) return false;
            // A manifest without a hash never verifies, so such a release is always rejected.
            if (string.IsNullOrEmpty(remote.Sha256)) return false;
            await using var fs = File.OpenRead(file);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
            // Both sides are lowercased, so the manifest hash may use either case. Any I/O error
            // counts as a mismatch.
            return hash == remote.Sha256.ToLowerInvariant();
        }
        catch { return false; }
    }
}
