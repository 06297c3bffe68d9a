using System.IO;
using System.Text.Json;
using PhotoCore.Core;
using VelbeVel.Core;

namespace PhotoCore.Editor;

/// <summary>Nastavenia programu v DocStore.Root/settings.json: vlastny OpenAI kluc a ulozene akcie davky.</summary>
public sealed class Settings
{
    public string? OpenAiKey { get; set; }
    public Dictionary<string, BatchAction> Actions { get; set; } = new();

    static string FilePath => Path.Combine(DocStore.Root, "settings.json");

    /// <summary>Chybajuci alebo poskodeny subor = predvolene nastavenia.</summary>
    public static Settings Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(DocStore.Root);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}

/// <summary>Ulozena akcia davkoveho exportu: sirky, upravy farieb a vodoznak.</summary>
public sealed class BatchAction
{
    public string Widths { get; set; } = "1080";
    public ColorAdjust Adjust { get; set; } = new();
    public string Watermark { get; set; } = "";
}
