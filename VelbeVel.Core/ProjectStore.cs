using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeVel.Core;

/// <summary>
/// Spolocny priecinok aplikacie (LocalApplicationData/VelbeVel) a balik .velbevel:
/// zip s project.json a lokalnymi mediami v media/.
/// </summary>
public static class ProjectStore
{
    internal static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    // Create: bez neho vrati GetFolderPath "" pre chybajuci priecinok (napr. ~/.local/share na cistom Linuxe);
    // Root existuje hned, Log don pise este pred prvym prihlasenim
    public static string Root => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "VelbeVel")).FullName;
    public static string CacheDir => Directory.CreateDirectory(Path.Combine(Root, "cache")).FullName;
    public static string ImportDir => Directory.CreateDirectory(Path.Combine(Root, "imports")).FullName;

    /// <summary>Lokalna cesta k file:// URI alebo absolutnej ceste; inak (http, data:, prazdne) null.</summary>
    public static string? LocalPath(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return null;
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.IsFile) return u.LocalPath;
        return Path.IsPathFullyQualified(uri) ? uri : null;
    }

    public static string ToUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>Zbali projekt a jeho lokalne media (zdroje, obrazky nalepiek, vodoznak, pozadie kresby, vlastne LUT) do pkg.</summary>
    public static void ExportPackage(Project project, string pkg, Action<string>? progress = null)
    {
        var p = Editing.Snapshot(project);
        var files = new Dictionary<string, string>(); // lokalna cesta -> nazov v baliku
        string? Pack(string? uri)
        {
            if (LocalPath(uri) is not { } path || !File.Exists(path)) return uri;
            if (!files.TryGetValue(path, out var entry)) files[path] = entry = $"media/{files.Count}-{Path.GetFileName(path)}";
            return entry;
        }
        Relink(p, Pack);
        if (File.Exists(pkg)) File.Delete(pkg);
        using var zip = ZipFile.Open(pkg, ZipArchiveMode.Create);
        foreach (var (path, entry) in files)
        {
            progress?.Invoke("Balim " + Path.GetFileName(path));
            zip.CreateEntryFromFile(path, entry, CompressionLevel.Fastest);
        }
        using (var w = zip.CreateEntry("project.json").Open()) JsonSerializer.Serialize(w, p, Json);
    }

    /// <summary>Rozbali balik do noveho priecinka v ImportDir a presmeruje media na rozbalene subory.</summary>
    public static Project ImportPackage(string pkg, Action<string>? progress = null)
    {
        using var zip = ZipFile.OpenRead(pkg);
        Project p;
        using (var r = (zip.GetEntry("project.json") ?? throw new InvalidDataException("V baliku chyba project.json")).Open())
            p = JsonSerializer.Deserialize<Project>(r, Json) ?? throw new InvalidDataException("Poskodeny project.json");
        var dir = Path.Combine(ImportDir, Editing.NewId()); // nie p.Id: z cudzieho baliku moze byt hocico
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("media/") && e.Name.Length > 0))
        {
            progress?.Invoke("Rozbalujem " + e.Name);
            Directory.CreateDirectory(dir);
            e.ExtractToFile(Path.Combine(dir, e.Name), true);
        }
        Relink(p, uri => uri != null && uri.StartsWith("media/") ? ToUri(Path.Combine(dir, uri["media/".Length..])) : uri);
        return p;
    }

    /// <summary>Prepise vsetky odkazy projektu na subory funkciou map.</summary>
    private static void Relink(Project p, Func<string?, string?> map)
    {
        foreach (var s in p.Sources.Values) s.Uri = map(s.Uri) ?? "";
        if (p.Watermark != null) p.Watermark.ImageUri = map(p.Watermark.ImageUri);
        foreach (var c in p.Tracks.SelectMany(t => t.Clips))
        {
            c.ImageUri = map(c.ImageUri);
            c.Background = map(c.Background); // farba ostane, map meni len subory
            // vlastna LUT "custom:<cesta>": LutAssets cita cestu, nie URI
            if (c.LutId?.StartsWith("custom:") == true && map(c.LutId[7..]) is { } lut) c.LutId = "custom:" + (LocalPath(lut) ?? lut);
        }
    }
}
