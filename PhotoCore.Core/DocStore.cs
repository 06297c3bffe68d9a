using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoCore.Core;

/// Ulozisko dokumentov: Root/documents/{id}/document.json a subory vrstiev v .../layers.
public static class DocStore
{
    /// Vlastny priecinok PhotoCore v LocalApplicationData (testy ho presmeruju).
    public static string Root { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoCore");

    private static string DocsDir => Path.Combine(Root, "documents");
    private static string DocFile(string id) => Path.Combine(DocsDir, id, "document.json");
    public static string CacheDir => Path.Combine(Root, "cache");
    public static string LayersDir(string id) => Path.Combine(DocsDir, id, "layers");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static string ToJson(Document d) => JsonSerializer.Serialize(d, Json);

    public static Document FromJson(string json) =>
        JsonSerializer.Deserialize<Document>(json, Json) ?? throw new InvalidDataException("Prazdny dokument");

    /// Vsetky dokumenty, najnovsie upravene prve.
    public static List<Document> ListAll() => !Directory.Exists(DocsDir) ? []
        : Directory.EnumerateDirectories(DocsDir).Select(p => Load(Path.GetFileName(p))).OfType<Document>()
            .OrderByDescending(d => d.UpdatedAt).ToList();

    /// null ak dokument nie je (alebo jeho JSON je poskodeny - hub ho vynecha).
    public static Document? Load(string id)
    {
        var f = DocFile(id);
        if (!File.Exists(f)) return null;
        try { return FromJson(File.ReadAllText(f)); } catch (JsonException) { return null; }
    }

    public static void Save(Document d)
    {
        var f = DocFile(d.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        // zapis cez docasny subor - prerusene ulozenie nepokazi posledny dokument
        File.WriteAllText(f + ".tmp", ToJson(d));
        File.Move(f + ".tmp", f, true);
    }

    public static void Delete(string id)
    {
        var dir = Path.Combine(DocsDir, id);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// Extra kluc CloudWindow: id projektu v cloude, kam ide dalsie nahratie dokumentu.
    private const string CloudIdKey = "cloudProjectId";

    /// Duplikat v hube: kopia so subormi vrstiev, bez cloud id (nahratie kopie neprepise original v cloude).
    public static Document Duplicate(Document d)
    {
        // A JSON round trip gives a copy that shares no objects with the original. The
        // copy then gets a new Id, so its files resolve into a separate layers folder.
        var copy = DocStore.FromJson(DocStore.ToJson(d));
        copy.Id = Editing.NewId();
        copy.Name += " (kopia)";
        // The copy's layers folder must exist before File.Copy writes into it.
        Directory.CreateDirectory(DocStore.LayersDir(copy.Id));
        // Distinct stops a file that several layers reference from being copied more than
        // once. Referenced files that are missing from disk are skipped rather than
        // failing the duplicate.
        foreach (var f in DocStore.ReferencedFiles(d).Distinct())
        {
            var src = DocStore.Resolve(d, f);
            // The same relative name is resolved against the original and against the
            // copy, so the copy's references stay valid. Overwrite is on because the
            // target folder may already hold a file with that name.
            if (File.Exists(src)) File.Copy(src, DocStore.Resolve(copy, f), true);
        }
        copy.Extra?.Remove(CloudIdKey);
        Editing.Touch(copy);
        Save(copy);
        return copy;
    }

    /// Mena suborov, na ktore ukazuju vrstvy (relativne k LayersDir).
    public static IEnumerable<string> ReferencedFiles(Document d) =>
        d.Layers.Where(l => l.File != null).Select(l => l.File!);

    public static string Resolve(Document d, string file) => Path.Combine(LayersDir(d.Id), file);

    /// Balik .photocore: zip s document.json a layers/* .
    public static void ExportPackage(Document d, string pkg)
    {
        if (File.Exists(pkg)) File.Delete(pkg);
        using var z = ZipFile.Open(pkg, ZipArchiveMode.Create);
        using (var w = new StreamWriter(z.CreateEntry("document.json").Open())) w.Write(ToJson(d));
        foreach (var f in ReferencedFiles(d).Distinct())
            if (File.Exists(Resolve(d, f))) z.CreateEntryFromFile(Resolve(d, f), "layers/" + f);
    }

    /// Rozbali balik ako novy dokument (nove Id) do uloziska a vrati ho.
    public static Document ImportPackage(string pkg)
    {
        using var z = ZipFile.OpenRead(pkg);
        var e = z.GetEntry("document.json") ?? throw new InvalidDataException("Subor nie je balik .photocore: " + pkg);
        Document d;
        using (var r = new StreamReader(e.Open())) d = FromJson(r.ReadToEnd());
        d.Id = Editing.NewId();
        d.Extra?.Remove(CloudIdKey);   // cudzi alebo zdielany balik: nahratie ide do noveho projektu, nie odosielatelovho
        var dir = LayersDir(d.Id);
        Directory.CreateDirectory(dir);
        // iba meno suboru - polozka s cestou (../) nezapise mimo priecinka vrstiev
        foreach (var f in z.Entries.Where(x => x.FullName.StartsWith("layers/") && x.Name.Length > 0))
            f.ExtractToFile(Path.Combine(dir, f.Name), true);
        Editing.Touch(d);
        Save(d);
        return d;
    }
}
