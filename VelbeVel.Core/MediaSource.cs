using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelbeVel.Core;

public sealed class MediaSource
{
    /// <summary>
    /// Stays an empty string until it is assigned.
    /// </summary>
    public string Id { get; set; } = ""; // id-*
    public string Uri { get; set; } = "";
    public string Kind { get; set; } = "video";

    /// <summary>
    /// DurationUs is in microseconds. Levels treats 0 or negative as "no waveform lookup".
    /// </summary>
    public long DurationUs { get; set; }
    // Video-only
    public int Width { get; set; }
    public int Height { get; set; }
    public int RotationDeg { get; set; }
    public bool HasAudio { get; set; }

    public List<string>? Thumbnails { get; set; } // JPEG data-URI
    /// <summary>
    /// Entries are spread evenly over DurationUs, and their count sets the time resolution.
    /// </summary>
    public List<double>? Waveform { get; set; }   // peak 0...1 na vzorku

    // forward-compat: neznamy member v JSON ostane pri round-tripe
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    // zobrazovany nazov
    public string? Name { get; set; }
}
