/*
 * Writes each log entry as a line to a local file and, while Enabled, also queues it for upload
 * and keeps it in a 150-entry list used for tickets. Start creates a timer that flushes after 5 s
 * and then every 15 s, and a crash entry triggers an immediate flush. Each flush sends up to 200
 * queued entries and requeues them if sending fails. TicketAsync sends a report together with the
 * last 120 recent entries.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using VelbeVel.Core;

namespace VelbeVel.Services;

/// <summary>
/// Centrálny log: lokálny súbor + dávkové odosielanie na server
/// (action=log|ticket).
/// </summary>
public static class Log
{
    /// <summary>
    /// The environment variable overrides the default endpoint on every access.
    /// </summary>
    public static string Endpoint => Environment.GetEnvironmentVariable("VELBEVEL_LOG_ENDPOINT") ?? "https://app.solvedor.example/api/velbevel-log.php";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly ConcurrentQueue<Dictionary<string, object?>> Queue = new();
    /// <summary>
    /// Recent is shared between Push and TicketAsync, so it is only touched under its own lock.
    /// </summary>
    private static readonly List<Dictionary<string, object?>> Recent = new();
    private static Timer? _flushTimer;
    /// <summary>
    /// Keeps the timer and the crash path from starting a second flush while one is running.
    /// </summary>
    private static bool _flushing;

    public static string LocalPath => Path.Combine(ProjectStore.Root, "velbevel.log");
    public static bool Enabled { get; set; } = true;

    public static void Start()
    {
        // Repeated calls keep the first timer. The callback discards the flush task, so its
        // outcome is not observed.
        if (_flushTimer == null)
            _flushTimer = new Timer(_ => _ = FlushAsync(), null, 5000, 15000);
    }

    public static void Info(string tag, string msg, object? data = null) => Push("info", tag, msg, data);
    public static void Warn(string tag, string msg, object? data = null) => Push("warn", tag, msg, data);
    public static void Error(string tag, string msg, object? data = null) => Push("error", tag, msg, data);
    public static void Crash(string msg, Exception ex) => Push("crash", "app", msg, ex.ToString());

    private static void Push(string level, string tag, string msg, object? data)
    {
        var e = new Dictionary<string, object?>
        {
            ["t"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
            ["level"] = level, ["tag"] = tag, ["msg"] = msg,
        };
        // Strings are stored as they are, and other objects become JSON text, so "data" is always
        // a string.
        if (data != null) e["data"] = data is string s ? s : JsonSerializer.Serialize(data, Device.Json);
        // The local write runs even when Enabled is false, and its failures are ignored, so
        // logging never throws here.
        try { File.AppendAllText(LocalPath, $"{e["t"]} [{level}] {tag}: {msg}{(data != null ? " " + e["data"] : "")}{Environment.NewLine}"); }
        catch { }
        if (!Enabled) return;
        Queue.Enqueue(e);
        // The 151st entry pushes out index 0, which keeps only the newest 150.
        lock (Recent) { Recent.Add(e); if (Recent.Count > 150) Recent.RemoveAt(0); }
        if (level == "crash") _ = FlushAsync(); // pád dôležitejší než šetrná frekvencia
    }

    public static async Task FlushAsync()
    {
        // Returns at once instead of waiting, so a caller does not get a guarantee that its
        // entries were sent.
        if (_flushing || Queue.IsEmpty) return;
        _flushing = true;
        var batch = new List<Dictionary<string, object?>>();
        try
        {
            while (batch.Count < 200 && Queue.TryDequeue(out var e)) batch.Add(e);
            var body = Device.Info();
            body["session"] = Device.SessionId;
            body["entries"] = batch;
            var r = await Http.PostAsJsonAsync($"{Endpoint}?action=log", body, Device.Json).ConfigureAwait(false);
            // Failed entries go back behind any entries queued in the meantime, so the server can
            // receive them out of order.
            if (!r.IsSuccessStatusCode)
                foreach (var e in batch) Queue.Enqueue(e);
        }
        catch { foreach (var e in batch) Queue.Enqueue(e); } // bez siete: dávka sa pošle nabudúce
        finally { _flushing = false; }
    }

    /// <summary>
    /// „Nahlásiť chybu“ → tiket na server spolu s informáciami o zariadení a poslednými logmi.
    /// Vráti (ok, správa) – pri úspechu s číslom tiketu, ak ho server vráti.
    /// </summary>
    public static async Task<(bool Ok, string Msg)> TicketAsync(string subject, string message, string email)
    {
        var body = Device.Info();
        body["session"] = Device.SessionId;
        body["subject"] = subject;
        body["message"] = message;
        body["email"] = email;
        // The snapshot is taken under the lock, so concurrent Push calls cannot change it while it
        // is sent.
        lock (Recent) body["log"] = Recent.TakeLast(120).ToList();
        try
        {
            var r = await Http.PostAsJsonAsync($"{Endpoint}?action=ticket", body, Device.Json).ConfigureAwait(false);
            var data = await r.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
            if (data.TryGetProperty("error", out var err))
                return (false, err.GetString() ?? "chyba");
            // "ticket" wins over "id". A numeric 42 gives "Tiket #42 zalozeny.", and neither field
            // gives "Odoslane.".
            var no = data.TryGetProperty("ticket", out var t) ? t.ToString() : data.TryGetProperty("id", out var i) ? i.ToString() : "";
            return (true, string.IsNullOrEmpty(no) ? "Odoslane." : $"Tiket #{no} zalozeny.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
