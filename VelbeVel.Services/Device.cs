/*
 * Supplies the device identity and environment details that the cloud client sends, plus the JSON
 * options used for its requests and saved state. The device id is 12 characters derived from a
 * SHA-256 hash of the machine GUID (or machine name) joined with the user name, computed once and
 * cached.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using VelbeVel.Core;
using Microsoft.Win32;

namespace VelbeVel.Services;

public static class Device
{
    public const string Platform = "windows-cs";
    public static string Version { get; set; } = "0.0.0";
    public static int Build { get; set; }
    public static string Model => Environment.MachineName;
    public static string Os => Environment.OSVersion.Version.ToString(3);
    public static string Locale => CultureInfo.CurrentUICulture.Name;
    /// <summary>
    /// Created once when the class initializes, so it stays fixed for the whole process.
    /// </summary>
    public static readonly string SessionId = Editing.NewId(); // jedno spustenie = jedna session
    static string? _deviceId;

    /// <summary>
    /// Compute is deterministic, so concurrent first calls produce the same value.
    /// </summary>
    public static string Id => _deviceId ??= Compute();

    static string Compute()
    {
        string machine;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { machine = ""; }
        // Falls back to the machine name when the registry value is missing, empty or unreadable.
        if (string.IsNullOrEmpty(machine)) machine = Environment.MachineName;
        var seed = machine + "|" + Environment.UserName;
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        var sb = new StringBuilder(12);
        // Each of the first 12 hash bytes picks one of 36 characters by modulo, e.g. byte 40 gives
        // "e".
        for (int i = 0; i < 12; i++) sb.Append(alphabet[hash[i] % alphabet.Length]);
        return sb.ToString();
    }

    public static Dictionary<string, object?> Info() => new()
    {
        ["device"] = Id, ["model"] = Model, ["os"] = Os, ["version"] = Version,
        ["build"] = Build, ["platform"] = Platform, ["locale"] = Locale,
    };

    /// <summary>
    /// Writes camelCase names and matches incoming names regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
