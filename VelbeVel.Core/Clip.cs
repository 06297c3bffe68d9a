using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeVel.Core;

/// <summary>
/// Klip na stope. Kind: video | audio | text | sticker | effect | drawing (PIP = video na stope "overlay").
/// Cas v µs; In/Out su v case zdroja, StartUs/DurationUs v case timeline.
/// </summary>
public sealed class Clip
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "video";
    public string? SourceId { get; set; }
    public long StartUs { get; set; }
    public long DurationUs { get; set; }
    [JsonIgnore] public long EndUs => StartUs + DurationUs;
    public long In { get; set; }
    public long Out { get; set; }

    // zvuk
    public double? Speed { get; set; }
    [JsonIgnore] public double SpeedOr1 => Speed is > 0 ? Speed.Value : 1;
    public double? Volume { get; set; }
    [JsonIgnore] public double VolumeOr1 => Volume ?? 1;
    public bool? Muted { get; set; }
    [JsonIgnore] public bool IsMuted => Muted == true;
    public double? Reverb { get; set; }   // 0…1
    public bool Ducking { get; set; }     // pocas klipu stisi ostatne (Editing.DuckGainAt)
    public long? FadeInUs { get; set; }
    public long? FadeOutUs { get; set; }

    // obraz
    public Transition? TransitionIn { get; set; }
    public List<Keyframe>? Keyframes { get; set; }
    public Transform? Transform { get; set; }
    public double? Opacity { get; set; }
    public bool? Mirror { get; set; }
    public ColorAdjust? Color { get; set; } // korekcia farieb (ColorMatrix)
    public string? LutId { get; set; }
    public double? LutStrength { get; set; }
    public ChromaKey? ChromaKey { get; set; }
    public Mask? Mask { get; set; }
    public string? KenBurns { get; set; }
    public string? Fill { get; set; }       // "blur" = rozmazane okraje

    // efekt
    public string? EffectId { get; set; }
    public double? Intensity { get; set; }
    public int? Seed { get; set; }

    // text
    public string? Text { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSizePx { get; set; }
    [JsonInclude] public string? ColorHex { get; private set; }
    public void SetColorHex(string? hex) => ColorHex = hex;
    public string? Align { get; set; }      // left | center | right
    public string? StrokeColor { get; set; }
    public double? StrokeWidthPx { get; set; }
    public string? BackgroundColor { get; set; }
    public string? AnimationIn { get; set; }
    public string? AnimationOut { get; set; }

    // poloha textu / nalepky (0…1)
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Scale { get; set; }
    public double? RotationDeg { get; set; }

    // nalepka
    public string? ImageUri { get; set; }
    public double? ImageAspect { get; set; } // vyska / sirka
    public string? StickerId { get; set; }
    public StickerMotion? Motion { get; set; }

    // kresba
    public string? Background { get; set; } // farba alebo URI obrazka
    public List<DrawingFrame>? Frames { get; set; }
    public double? Fps { get; set; }
    public bool? Loop { get; set; }

    // forward-compat: neznamy member v JSON ostane pri round-tripe
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>Keyframe v µs od startu klipu; null kanal = keyframe ho nenastavuje.</summary>
public sealed class Keyframe
{
    public long AtUs { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Scale { get; set; }
    public double? RotationDeg { get; set; }
    public double? Opacity { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
    public Keyframe Clone() => (Keyframe)MemberwiseClone();
}
