/*
 * Keeps a signed-in session with a JSON-over-HTTP cloud service and moves packaged projects to and
 * from it. Most actions go through one request helper, which turns transport failures, unreadable
 * bodies, non-success codes or an "error" field into CloudException, with a pending email when the
 * server reports an unverified account. Login and verification store the token and user in a state
 * file that Load reads back, then refresh the project lists, quota and usage; logout and a
 * rejected session clear them. Uploads run as a begin call, numbered raw chunks and a finish call;
 * downloads stream to a file and can then be imported.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelbeVel.Core;

namespace VelbeVel.Services;

public sealed class CloudUser
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Name { get; set; }
    public string? Tier { get; set; }
}

public sealed class CloudProject
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public long DurationUs { get; set; }
    public string? Aspect { get; set; }
    public string Updated { get; set; } = "";
    public bool Mine { get; set; }
    public string? Owner { get; set; }
    public string? Link { get; set; }
    public List<string> SharedWith { get; set; } = new();
    public int Versions { get; set; }

    /// <summary>
    /// Computed from Aspect and never serialized; RefreshAsync uses it to split listings into
    /// project and photo lists.
    /// </summary>
    [JsonIgnore]
    public bool IsPhoto => Aspect == Cloud.PhotoAspect;
}

public sealed class CloudVersion
{
    public string V { get; set; } = "";
    public long Size { get; set; }
    public long DurationUs { get; set; }
    public string Created { get; set; } = "";
}

/// <summary>
/// Thrown for every failure this client reports; PendingEmail is set only when the server flags the
/// account as still awaiting its emailed code.
/// </summary>
public sealed class CloudException : Exception
{
    public string? PendingEmail { get; }
    public CloudException(string message, string? pendingEmail = null) : base(message) =>
        PendingEmail = pendingEmail;
}

/// <summary>Cloud klient. Token sa uklada do cloud.json.</summary>
public sealed class Cloud
{
    /// <summary>
    /// Read on every access, so the environment variable overrides the built-in endpoint; each
    /// request appends an action query parameter to it.
    /// </summary>
    public static string Api => Environment.GetEnvironmentVariable("VELBEVEL_CLOUD_API") ?? "https://app.clipsync.example/api/velbevel-cloud.php";
    /// <summary>
    /// One client shared by all instances and the static helpers; its ten-minute timeout applies to
    /// each single request, including each chunk upload.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Upper limit for upload chunks (4 MiB); the server's chunkBytes can only lower it.
    /// </summary>
    private const int Chunk = 4 * 1024 * 1024;
    public const string PhotoAspect = "photo";

    public static string StatePath => Path.Combine(ProjectStore.Root, "cloud.json");

    public CloudUser? User { get; private set; }
    public string? Token { get; private set; }
    public long Quota { get; private set; }
    public long Used { get; private set; }
    public string? PendingEmail { get; private set; }
    /// <summary>
    /// RefreshAsync swaps in new list objects, so a caller holding an older reference keeps the old
    /// contents; LogoutAsync clears the current lists in place.
    /// </summary>
    public List<CloudProject> Mine { get; private set; } = new();
    public List<CloudProject> Shared { get; private set; } = new();
    public List<CloudProject> MinePhotos { get; private set; } = new();
    public List<CloudProject> SharedPhotos { get; private set; } = new();
    /// <summary>
    /// A state file whose user part fails to load leaves this false even when a token was restored.
    /// </summary>
    public bool LoggedIn => Token is not null && User is not null;

    /// <summary>
    /// Restores state only when both token and user keys exist; a missing file, malformed JSON or
    /// read error is swallowed and leaves the client signed out. Lists, quota and usage stay empty
    /// until RefreshAsync runs.
    /// </summary>
    public void Load()
    {
        try
        {
            if (!File.Exists(StatePath)) return;
            var doc = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(StatePath), Device.Json);
            if (doc.TryGetProperty("token", out var t) && doc.TryGetProperty("user", out var u))
            {
                Token = t.GetString();
                User = JsonSerializer.Deserialize<CloudUser>(u, Device.Json);
            }
        }
        catch { }
    }

    /// <summary>
    /// Persists only token and user; write failures are ignored, so the session still works in
    /// memory but won't survive a restart.
    /// </summary>
    void Save()
    {
        try
        {
            Directory.CreateDirectory(ProjectStore.Root);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new { token = Token, user = User }, Device.Json));
        }
        catch { }
    }

    /// <summary>
    /// Builds the request from the action query, an optional JSON body using the shared camelCase
    /// options, and a bearer header unless auth is false or no token is held.
    /// </summary>
    async Task<JsonElement> CallAsync(string action, HttpMethod method, object? body = null, bool auth = true, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, Api + "?action=" + action);
        if (body is not null) req.Content = JsonContent.Create(body, options: Device.Json);
        if (auth && Token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        HttpResponseMessage res;
        // Any send failure, cancellation included, is rethrown as CloudException carrying the
        // original message.
        try { res = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception e) { throw new CloudException("Server nie je dostupny: " + e.Message); }
        JsonElement data;
        // The body must parse as JSON even on error statuses; otherwise only the numeric status is
        // reported.
        try { data = await res.Content.ReadFromJsonAsync<JsonElement>(Device.Json, ct).ConfigureAwait(false); }
        catch { throw new CloudException($"Server neodpovedal spravne ({(int)res.StatusCode})."); }
        // A success status whose body still has an error field counts as a failure.
        if (!res.IsSuccessStatusCode || data.TryGetProperty("error", out _))
        {
            string? msg = data.TryGetProperty("error", out var m) ? m.GetString() : null;
            // PendingEmail is filled only when pending is the JSON literal true and an email field
            // exists; pending given as the string "true" yields null.
            string? pending = data.TryGetProperty("pending", out var p) && p.ValueKind == JsonValueKind.True
                && data.TryGetProperty("email", out var e) ? e.GetString() : null;
            // Without an error message the status code is used, e.g. a 500 gives "Chyba 500".
            throw new CloudException(msg ?? $"Chyba {(int)res.StatusCode}", pending);
        }
        return data;
    }

    // ---- Ucet ----

    /// <summary>Zaregistruje ucet. Ucet je neplatny, kym uzivatel nepotvrdi kod z mailu -
    /// prihlasit sa neda. Vrati spravu servera.</summary>
    public async Task<string> RegisterAsync(string email, string password, string name)
    {
        // Sent without a bearer token; the response must contain email, kept in PendingEmail for
        // the later VerifyAsync call.
        var d = await CallAsync("register", HttpMethod.Post, new { email, password, name, device = Device.Id }, auth: false);
        PendingEmail = d.GetProperty("email").GetString();
        Log.Info("cloud", "registracia - caka na kod");
        return d.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
    }

    public async Task VerifyAsync(string email, string code)
    {
        var d = await CallAsync("verify", HttpMethod.Post, new { email, code, device = Device.Id }, auth: false);
        // A successful verification signs in directly: token and user replace the current state,
        // are saved, and the lists are reloaded.
        Token = d.GetProperty("token").GetString();
        User = JsonSerializer.Deserialize<CloudUser>(d.GetProperty("user"), Device.Json);
        PendingEmail = null;
        Save();
        Log.Info("cloud", "ucet overeny");
        await RefreshAsync();
    }

    public Task ResendAsync(string email) =>
        CallAsync("resend", HttpMethod.Post, new { email }, auth: false);

    public async Task LoginAsync(string email, string password)
    {
        JsonElement d;
        try
        {
            d = await CallAsync("login", HttpMethod.Post, new { email, password, device = Device.Id }, auth: false);
        }
        catch (CloudException e)
        {
            // Keeps the unverified address so the caller can offer code entry, then rethrows the
            // same exception.
            if (e.PendingEmail is not null) PendingEmail = e.PendingEmail; // neovereny ucet
            throw;
        }
        Token = d.GetProperty("token").GetString();
        User = JsonSerializer.Deserialize<CloudUser>(d.GetProperty("user"), Device.Json);
        Save();
        Log.Info("cloud", "prihlasenie");
        await RefreshAsync();
    }

    public async Task LogoutAsync()
    {
        // Server-side logout is tried only with a token and any error is ignored; the state file
        // and in-memory session are cleared regardless.
        if (Token is not null) { try { await CallAsync("logout", HttpMethod.Post, new { }); } catch { } }
        try { File.Delete(StatePath); } catch { }
        Token = null; User = null; Mine.Clear(); Shared.Clear(); MinePhotos.Clear(); SharedPhotos.Clear(); Used = 0;
    }

    public async Task RefreshAsync()
    {
        // One list call returns both owned and shared items, split below by IsPhoto; quota, used
        // and an optional fresh user are updated alongside.
        if (Token is null) return;
        try
        {
            var d = await CallAsync("list", HttpMethod.Get);
            var mine = JsonSerializer.Deserialize<List<CloudProject>>(d.GetProperty("mine"), Device.Json) ?? new();
            var shared = JsonSerializer.Deserialize<List<CloudProject>>(d.GetProperty("shared"), Device.Json) ?? new();
            // For example, an owned item with aspect "photo" lands in MinePhotos, and every other
            // aspect, including null, lands in Mine.
            Mine = mine.Where(p => !p.IsPhoto).ToList();
            Shared = shared.Where(p => !p.IsPhoto).ToList();
            MinePhotos = mine.Where(p => p.IsPhoto).ToList();
            SharedPhotos = shared.Where(p => p.IsPhoto).ToList();
            // quota and used must be present; the lists above are already replaced if reading them
            // throws.
            Quota = d.GetProperty("quota").GetInt64();
            Used = d.GetProperty("used").GetInt64();
            if (d.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object)
                User = JsonSerializer.Deserialize<CloudUser>(u, Device.Json);
        }
        catch (CloudException e) when (e.Message.Contains("prihlas", StringComparison.OrdinalIgnoreCase))
        {
            // A CloudException whose message contains "prihlas" in any case is treated as a
            // rejected session: the saved file, token and user are dropped before rethrowing,
            // while other errors leave state untouched.
            try { File.Delete(StatePath); } catch { }
            Token = null; User = null;
            throw;
        }
    }

    // ---- Projekty ----

    public async Task<CloudProject> UploadAsync(Project project,
        IProgress<(double Fraction, string Phase)>? progress = null, CancellationToken ct = default)
    {
        // Checked before packaging so no temporary package is written without a session.
        if (Token is null) throw new CloudException("Najprv sa prihlas.");

        progress?.Report((0, "Balim projekt"));
        // A GUID-based name keeps concurrent uploads apart; the finally block deletes the package
        // after success, failure or cancellation.
        var pkg = Path.Combine(ProjectStore.CacheDir, $"cloud-{Guid.NewGuid():N}.velbevel");
        try
        {
            // Packaging runs on the thread pool and reports its phase texts at fraction 0.
            await Task.Run(() => ProjectStore.ExportPackage(project, pkg,
                s => progress?.Report((0, s))), ct);
            return await UploadFileAsync(pkg, project.Id, project.Name,
                project.DurationUs, project.Aspect, progress, ct);
        }
        finally { try { File.Delete(pkg); } catch { } }
    }

    /// <summary>Nahrava uz zabaleny .velbevel subor.</summary>
    public async Task<CloudProject> UploadFileAsync(string pkg, string projectId, string name,
        long durationUs, string? kind,
        IProgress<(double Fraction, string Phase)>? progress = null, CancellationToken ct = default)
    {
        if (Token is null) throw new CloudException("Najprv sa prihlas.");
        var size = new FileInfo(pkg).Length;
        // The begin call announces size and metadata; kind travels as aspect, so passing
        // PhotoAspect makes the item list as a photo.
        var begin = await CallAsync("upload_begin", HttpMethod.Post, new
        {
            id = projectId, name, size, modified = "", durationUs, aspect = kind,
        }, ct: ct);
        var uploadId = begin.GetProperty("uploadId").GetString()!;
        // Takes the smaller of the local cap and the server's value, e.g. a server value of 1 MiB
        // gives 1 MiB chunks and 16 MiB gives 4 MiB.
        var chunk = (int)Math.Min(Chunk, begin.GetProperty("chunkBytes").GetInt64());

        using (var fs = File.OpenRead(pkg))
        {
            // One buffer is reused; each chunk request completes before the buffer is refilled.
            var buf = new byte[chunk];
            long sent = 0;
            int index = 0;
            while (sent < size)
            {
                ct.ThrowIfCancellationRequested();
                // The last chunk takes the remainder: a 10 MiB file with 4 MiB chunks sends 4, 4
                // and 2 MiB at indexes 0, 1 and 2.
                var len = (int)Math.Min(chunk, size - sent);
                int got = 0;
                // Read may return fewer bytes than asked, so it loops until the chunk is full or
                // the stream ends.
                while (got < len) { int n = fs.Read(buf, got, len - got); if (n <= 0) break; got += n; }

                // Chunks bypass CallAsync because the body is raw bytes; the upload id and index
                // tie each piece to its upload and position.
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{Api}?action=upload_chunk&upload={uploadId}&index={index}");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                req.Content = new ByteArrayContent(buf, 0, len);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                {
                    string msg = $"Chyba {(int)res.StatusCode}";
                    try
                    {
                        // Error text is read from a JSON body when one exists; otherwise the
                        // status message stands.
                        var d = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
                        if (d.TryGetProperty("error", out var me)) msg = me.GetString() ?? msg;
                    }
                    catch { }
                    throw new CloudException(msg);
                }
                sent += len; index++;
                // The percentage uses integer division, e.g. 3 MiB of 7 MiB shows 42 %.
                progress?.Report(((double)sent / size, $"Nahravam {sent * 100 / size} %"));
            }
        }

        // The finish call returns the stored project; lists are refreshed before it is returned.
        var fin = await CallAsync("upload_finish", HttpMethod.Post, new { uploadId }, ct: ct);
        var cp = JsonSerializer.Deserialize<CloudProject>(fin.GetProperty("project"), Device.Json)!;
        Log.Info("cloud", "nahrane", new { id = cp.Id, size });
        await RefreshAsync();
        return cp;
    }

    public async Task<Project> DownloadAndImportAsync(string? id, string? shareToken,
        IProgress<(double Fraction, string Phase)>? progress = null, CancellationToken ct = default,
        string? version = null)
    {
        // A share token needs no session; an id download does. The package goes to a unique cache
        // file that is deleted in finally after the import.
        if (shareToken is null && Token is null) throw new CloudException("Najprv sa prihlas.");
        var target = Path.Combine(ProjectStore.CacheDir, $"cloud-dl-{Guid.NewGuid():N}.velbevel");
        try
        {
            await DownloadFileAsync(id, shareToken, target, progress, ct, version);
            // Fraction stays at 1 while the import reports its own phase texts.
            progress?.Report((1, "Rozbalujem"));
            var p = await Task.Run(() => ProjectStore.ImportPackage(target,
                s => progress?.Report((1, s))), ct);
            Log.Info("cloud", "stiahnute", new { id = id ?? "share", p.Name });
            return p;
        }
        finally { try { File.Delete(target); } catch { } }
    }

    /// <summary>Stiahne item do suboru bez importu.</summary>
    public async Task DownloadFileAsync(string? id, string? shareToken, string target,
        IProgress<(double Fraction, string Phase)>? progress = null, CancellationToken ct = default,
        string? version = null)
    {
        if (shareToken is null && Token is null) throw new CloudException("Najprv sa prihlas.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A share token takes precedence over id and ignores version; only id downloads can
        // request a version through v.
        var url = shareToken is not null
            ? Api + "?action=download&share=" + shareToken
            : Api + "?action=download&id=" + id + (version is null ? "" : "&v=" + version);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Shared links are fetched without a bearer header.
        if (shareToken is null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Completing at headers lets the body stream straight to disk instead of being buffered
        // whole.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) throw new CloudException($"Stiahnutie zlyhalo ({(int)res.StatusCode}).");
        // Without a Content-Length the total is 0 and no progress is reported.
        var total = res.Content.Headers.ContentLength ?? 0;
        await using var src = await res.Content.ReadAsStreamAsync(ct);
        // Creates or overwrites the target file.
        await using var dst = File.Create(target);
        var buf = new byte[65536];
        long done = 0; int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            if (total > 0) progress?.Report(((double)done / total, $"Stahujem {done * 100 / total} %"));
        }
    }

    public async Task RemoveAsync(string id)
    {
        // The listing is reloaded after deletion so Mine and the photo lists drop the item.
        await CallAsync("delete", HttpMethod.Post, new { id });
        await RefreshAsync();
    }

    // ---- Hystoria verzii ----

    public async Task<List<CloudVersion>> VersionsAsync(string id)
    {
        // The escaped id is appended to the action value, so it travels in the query string of
        // this GET.
        var d = await CallAsync("versions&id=" + Uri.EscapeDataString(id), HttpMethod.Get);
        return JsonSerializer.Deserialize<List<CloudVersion>>(d.GetProperty("versions"), Device.Json) ?? new();
    }

    public async Task RestoreAsync(string id, string v)
    {
        // Restoring is a server action on version v; the local lists are refreshed afterwards.
        await CallAsync("restore", HttpMethod.Post, new { id, v });
        Log.Info("cloud", "verzia obnovena", new { id, v });
        await RefreshAsync();
    }

    // ---- Zdielanie ----

    public async Task<CloudProject> ShareAsync(string id, string? email = null)
    {
        // The lists are refreshed before the returned project, with its updated sharing state, is
        // parsed.
        var d = await CallAsync("share", HttpMethod.Post, new { id, email });
        await RefreshAsync();
        return JsonSerializer.Deserialize<CloudProject>(d.GetProperty("project"), Device.Json)!;
    }

    public async Task<CloudProject> UnshareAsync(string id, string? email = null)
    {
        var d = await CallAsync("unshare", HttpMethod.Post, new { id, email });
        await RefreshAsync();
        return JsonSerializer.Deserialize<CloudProject>(d.GetProperty("project"), Device.Json)!;
    }

    /// <summary>Nahlad linku bez prihlasenia.</summary>
    public static async Task<JsonElement> ShareInfoAsync(string token) =>
        await (await Http.GetAsync(Api + "?action=share_info&t=" + Uri.EscapeDataString(token)))
            .Content.ReadFromJsonAsync<JsonElement>(Device.Json);

    /// <summary>Vytiahne token z odkazu aj z holej 32 cifer</summary>
    public static string? ShareTokenFrom(string text)
    {
        // First searches anywhere in the text for a share or t parameter of 16 to 64 hex digits,
        // e.g. "?t=ABCDEF0123456789" yields "abcdef0123456789".
        var m = System.Text.RegularExpressions.Regex.Match(text, @"[?&](?:share|t)=([a-f0-9]{16,64})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value.ToLowerInvariant();
        // Otherwise the whole trimmed text must be exactly 32 hex digits; anything else gives
        // null.
        m = System.Text.RegularExpressions.Regex.Match(text.Trim(), "^([a-f0-9]{32})$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Uses binary units with the current culture's decimal separator, e.g. 1572864 gives 1.5 MB;
    /// kilobytes use integer division, so 2047 shows 2 kB.
    /// </summary>
    public static string FormatBytes(long b) =>
        b >= 1073741824 ? $"{b / 1073741824.0:0.0} GB" :
        b >= 1048576 ? $"{b / 1048576.0:0.0} MB" : $"{b / 1024} kB";
}
