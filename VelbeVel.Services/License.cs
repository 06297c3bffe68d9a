/*
 * Keeps the license state in a JSON file at StatePath and syncs it with a license server, where
 * each request is a POST whose action goes in the query string. Load derives Status from the
 * stored state. CheckAsync reloads that state and then asks the server; if no usable reply
 * arrives, it keeps the stored result, so a network failure never locks the app. ActivateAsync
 * stores the token the server returns for a key. DeactivateAsync clears the token locally whatever
 * the server answers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using VelbeVel.Core;

namespace VelbeVel.Services;

/// <summary>
/// Licenčný klient (activate / check / deactivate). Offline-tolerantný grace režim:
/// sieťová chyba nikdy nezamkne – ostáva posledný potvrdený stav do spätného pripojenia.
/// </summary>
public sealed class License
{
    /// <summary>
    /// The environment variable overrides the built-in endpoint and is read on every access, so a
    /// change applies from the next request.
    /// </summary>
    public static string Endpoint => Environment.GetEnvironmentVariable("VELBEVEL_LICENSE_ENDPOINT") ?? "https://solvedor.example/api/licenses.php";

    public static string AppId { get; set; } = "velbevel";
    public static string? StateDir { get; set; }
    /// <summary>
    /// When StateDir is null, the file goes under ProjectStore.Root.
    /// </summary>
    public static string StatePath => Path.Combine(StateDir ?? ProjectStore.Root, "license.json");

    /// <summary>
    /// An 8-second timeout throws inside PostAsync, which turns it into a null reply and so into
    /// the offline path.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// This is the persisted shape. Status, Message, Reason and Offline are not stored and are
    /// rebuilt by Load or by a server reply.
    /// </summary>
    private sealed class Stored
    {
        public bool Licensing { get; set; }
        public string? Token { get; set; }
        public string? KeyHint { get; set; }
        public string? ExpiresAt { get; set; }
        public long LastCheck { get; set; }
    }

    private Stored _s = new();

    public bool Licensing => _s.Licensing;
    public string Status { get; private set; } = "unknown";
    public string? KeyHint => _s.KeyHint;
    public string? Message { get; private set; }
    public string? Reason { get; private set; }
    public bool Offline { get; private set; }
    /// <summary>
    /// For example, if Licensing is false the app is never locked; if Licensing is true and Status
    /// is "revoked", it is locked.
    /// </summary>
    public bool Locked => _s.Licensing && Status != "ok";

    public void Load()
    {
        try
        {
            if (File.Exists(StatePath))
                _s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(StatePath), Device.Json) ?? new Stored();
        }
        catch { _s = new Stored(); }
        // With licensing off, Status is "ok"; with licensing on and a token, "ok"; with licensing
        // on and no token, "needs_key". A missing file leaves _s as it was, while an unreadable
        // file resets it, so licensing becomes off.
        Status = !_s.Licensing ? "ok" : (_s.Token != null ? "ok" : "needs_key");
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_s, Device.Json));
        }
        catch (Exception ex) { Log.Warn("license", "stav sa neulozil", ex.Message); }
    }

    /// <summary>
    /// Extra keys are written after the device info and "app", so they win on a name clash. Any
    /// exception, including a timeout or a non-JSON body, yields null, and an HTTP error status is
    /// not checked.
    /// </summary>
    private async Task<JsonElement?> PostAsync(string action, Dictionary<string, object?> extra)
    {
        var body = Device.Info();
        body["app"] = AppId;
        foreach (var (k, v) in extra) body[k] = v;
        try
        {
            var r = await Http.PostAsJsonAsync($"{Endpoint}?action={action}", body, Device.Json).ConfigureAwait(false);
            return await r.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a string.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Overí stav kľúča na serveri. Sieťová chyba = grace.</summary>
    public async Task CheckAsync()
    {
        Load();
        var data = await PostAsync("check", new() { ["token"] = _s.Token });
        // A null reply, a non-object reply or an object with an "error" property counts as
        // offline; nothing is saved, and Message and Reason keep their previous values.
        if (data is not { ValueKind: JsonValueKind.Object } d || d.TryGetProperty("error", out _))
        {
            Offline = true;
            Status = !_s.Licensing ? "ok" : (_s.Token != null ? "ok" : "needs_key");
            Log.Info("license", "check offline", new { Status, _s.Licensing });
            return;
        }
        // Licensing is on only when the reply holds a literal true, so if the field is absent the
        // server has turned licensing off.
        _s.Licensing = d.TryGetProperty("licensing", out var lic) && lic.ValueKind == JsonValueKind.True;
        _s.LastCheck = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The token and key hint change only when the reply has them as strings. expires_at is
        // cleared when present but not a string, and kept when absent.
        if (Str(d, "token") is { } t) _s.Token = t;
        if (Str(d, "key_hint") is { } kh) _s.KeyHint = kh;
        if (d.TryGetProperty("expires_at", out var ex))
            _s.ExpiresAt = ex.ValueKind == JsonValueKind.String ? ex.GetString() : null;
        // A missing status counts as "ok".
        Status = Str(d, "status") ?? "ok";
        // Dropping the token is saved, so after a restart Load yields "needs_key" instead of "ok".
        if (Status is "revoked" or "needs_key") _s.Token = null;
        Message = Str(d, "message");
        Reason = Str(d, "reason");
        Offline = false;
        Save();
        Log.Info("license", "check", new { Status, _s.Licensing });
    }

    /// <summary>Zadanie kľúča – aktivuje toto zariadenie.</summary>
    public async Task<(bool Ok, string? Error)> ActivateAsync(string key)
    {
        // With no reply, Status and the stored state stay unchanged.
        var data = await PostAsync("activate", new() { ["key"] = key.Trim() });
        if (data is not { ValueKind: JsonValueKind.Object } d)
            return (false, "Server neodpoveda. Skontroluj pripojenie na internet.");
        var ok = d.TryGetProperty("ok", out var okv) && okv.ValueKind == JsonValueKind.True;
        // Success needs both "ok": true and a string token.
        if (!ok || Str(d, "token") == null)
        {
            var err = Str(d, "error") ?? "Aktivacia zlyhala.";
            Log.Warn("license", "aktivacia zamietnuta", new { err, st = Str(d, "status") });
            // Only a "blocked" status changes state here, and only in memory, because nothing is
            // saved.
            if (Str(d, "status") == "blocked") { Status = "blocked"; Reason = err; }
            return (false, err);
        }
        _s.Token = Str(d, "token");
        _s.KeyHint = Str(d, "key_hint");
        // Activation turns licensing on whatever the previous state was.
        _s.Licensing = true;
        if (d.TryGetProperty("expires_at", out var ex))
            _s.ExpiresAt = ex.ValueKind == JsonValueKind.String ? ex.GetString() : null;
        Status = "ok"; Message = Str(d, "message"); Reason = null;
        Save();
        Log.Info("license", "aktivovane", new { _s.KeyHint });
        return (true, null);
    }

    public async Task DeactivateAsync()
    {
        // The reply is ignored, so deactivation also happens offline.
        await PostAsync("deactivate", new() { ["token"] = _s.Token });
        _s.Token = null;
        Status = _s.Licensing ? "needs_key" : "ok";
        Save();
        Log.Info("license", "deaktivovane", null);
    }
}
