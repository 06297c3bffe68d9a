using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeVel.Core;

/// <summary>Projekt: platno, stopy s klipmi a zdroje (id → MediaSource). Cas v µs.</summary>
public sealed class Project
{
    public string Id { get; set; } = Editing.NewId();
    public string Name { get; set; } = "";
    public string Aspect { get; set; } = "9:16"; // "photo" = fotka (Cloud.PhotoAspect)
    public Canvas Canvas { get; set; } = new();
    public List<Track> Tracks { get; set; } = new();
    public Dictionary<string, MediaSource> Sources { get; set; } = new();
    public Watermark? Watermark { get; set; }
    public long UpdatedAt { get; set; } // unix ms (Editing.Touch)

    // forward-compat: neznamy member v JSON ostane pri round-tripe
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Koniec posledneho klipu na hociktorej stope.</summary>
    [JsonIgnore]
    public long DurationUs => Tracks.SelectMany(t => t.Clips).Select(c => c.EndUs).DefaultIfEmpty(0).Max();

    /// <summary>Stopa daneho druhu; chybajuca sa vytvori.</summary>
    public Track Track(string kind)
    {
        var t = TrackOf(kind);
        if (t == null) Tracks.Add(t = new Track { Kind = kind });
        return t;
    }

    /// <summary>Stopa daneho druhu alebo null.</summary>
    public Track? TrackOf(string kind) => Tracks.FirstOrDefault(t => t.Kind == kind);

    /// <summary>Klip hlavnej stopy v case t. Pri prekryve (crossfade) vrati odchadzajuci klip – prichadzajuci kresli Compositor.CrossfadeAt.</summary>
    public (Clip Clip, long LocalUs)? VideoClipAt(long t)
    {
        var c = TrackOf("video")?.Clips.FirstOrDefault(c => c.Kind == "video" && t >= c.StartUs && t < c.EndUs);
        return c == null ? null : (c, t - c.StartUs);
    }

    public List<Clip> OverlaysAt(long t) => (TrackOf("overlay")?.Clips ?? new()).Where(c => c.Kind == "video" && t >= c.StartUs && t < c.EndUs).ToList();
    public List<Clip> EffectsAt(long t) => KindAt("effect", t);
    public List<Clip> TextsAt(long t) => KindAt("text", t);
    public List<Clip> StickersAt(long t) => KindAt("sticker", t);
    public List<Clip> DrawingsAt(long t) => KindAt("drawing", t);
    private List<Clip> KindAt(string kind, long t) => Tracks.SelectMany(tr => tr.Clips).Where(c => c.Kind == kind && t >= c.StartUs && t < c.EndUs).ToList();

    /// <summary>Cas v zdroji: in point + lokalny cas × rychlost.</summary>
    public static long SourceTimeUs(Clip clip, long localUs) => clip.In + (long)Math.Round(localUs * clip.SpeedOr1);
}

public sealed class Track
{
    public string Kind { get; set; } = "video"; // video | audio | overlay | text | …
    public bool Muted { get; set; }
    public List<Clip> Clips { get; set; } = new();
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class Canvas
{
    public int Width { get; set; } = 1080;
    public int Height { get; set; } = 1920;
    public int Fps { get; set; } = 30;
    public string? BackgroundColor { get; set; } = "#000000";
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class Watermark
{
    public bool Enabled { get; set; }
    public string? ImageUri { get; set; }
    public double? ImageScale { get; set; } // podiel sirky platna
    public double Opacity { get; set; } = 0.8;
    public string? Text { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
