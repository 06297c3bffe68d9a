using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeVel.Core;

/// <summary>Zaznam zdielanej kniznice grafik (SharedGraphics). Subory lezia v SharedGraphics.Dir.</summary>
public sealed class SharedGraphic
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Source { get; set; }   // odkial prisla (napr. "photocore")
    public string? SourceId { get; set; }
    public long CreatedAt { get; set; }   // unix ms
    public string Kind { get; set; } = "image"; // image | video
    public long DurationUs { get; set; }
    public string? KeyColor { get; set; }
    public string? File { get; set; }     // nazov suboru v Dir; null = <Id>.png (Add)

    [JsonIgnore] public string Path => File != null ? System.IO.Path.Combine(SharedGraphics.Dir, File) : SharedGraphics.PngPath(Id);
    [JsonIgnore] public string ThumbPath => Kind == "video" ? System.IO.Path.Combine(SharedGraphics.Dir, Id + ".thumb.png") : Path;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
