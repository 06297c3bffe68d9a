// Shared overlay-GRAPHICS library — user-IMPORTED images/animations reusable
// across ANY project, stored once under Dir (<ProjectStore.Root>/graphics).
//
// Each item is a file plus a JSON metadata record. Video imports keep the
// original MP4, a thumbnail still and the key color used at render.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace VelbeVel.Core
{
    /// <summary>
    /// Stores each library item in Dir as an id-named JSON record beside its media file; the set of
    /// readable JSON records is the library, and deleting a record is what drops an item from it.
    /// </summary>
    public static class SharedGraphics
    {
        public static string Dir => Path.Combine(ProjectStore.Root, "graphics");
        public static string PngPath(string id) => Path.Combine(Dir, id + ".png");
        private static string JsonPath(string id) => Path.Combine(Dir, id + ".json");
        /// <summary>Import an image into the shared library (stored as a PNG).</summary>
        public static SharedGraphic Add(string png, string name, int width, int height, string? source = null, string? sourceId = null)
        {
            Directory.CreateDirectory(Dir);
            // When a sourceId is given, an existing item with the same Source and SourceId is
            // looked up so the new import replaces it; a null Source only matches another null
            // Source.
            var old = sourceId != null ? List().FirstOrDefault(g => g.Source == source && g.SourceId == sourceId) : null;
            var it = new SharedGraphic
            {
                Id = Editing.NewId(),
                Name = name,
                Width = width,
                Height = height,
                Source = source,
                SourceId = sourceId,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // The image is copied (overwriting any file at that path) before the metadata is
            // written, and List skips records whose media file is missing.
            File.Copy(png, PngPath(it.Id), true);
            File.WriteAllText(JsonPath(it.Id), JsonSerializer.Serialize(it));
            // The old record is dropped only after the new one is on disk, so a failure earlier in
            // this method leaves the previous item listed; a failed delete is ignored and leaves
            // both items listed.
            if (old != null) try { File.Delete(JsonPath(old.Id)); } catch { /* ignore */ }
            return it;
        }
        /// <summary>
        /// Import a VIDEO as a sliceable sprite: keeps the original MP4 plus an
        /// optional thumbnail still, and records the key color for render.
        /// </summary>
        public static SharedGraphic AddVideo(string mp4, string thumbPng, string name, int width, int height, long durationUs, string keyColor, string? source = null, string? sourceId = null)
        {
            Directory.CreateDirectory(Dir);
            // Same replace-by-source lookup as in Add, so a re-import of the same source yields a
            // fresh Id and the older entry disappears from List.
            var old = sourceId != null ? List().FirstOrDefault(g => g.Source == source && g.SourceId == sourceId) : null;
            var it = new SharedGraphic
            {
                Id = Editing.NewId(),
                Name = name,
                Width = width,
                Height = height,
                Source = source,
                SourceId = sourceId,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Kind = "video",
                DurationUs = durationUs,
                KeyColor = keyColor,
            };
            // File is set before the copy because it.Path is used as the copy target for the MP4.
            it.File = it.Id + ".mp4";
            File.Copy(mp4, it.Path, true);
            // The thumbnail is optional: it is skipped when thumbPng is null or names a file that
            // does not exist.
            if (thumbPng != null && System.IO.File.Exists(thumbPng)) File.Copy(thumbPng, it.ThumbPath, true);
            File.WriteAllText(JsonPath(it.Id), JsonSerializer.Serialize(it));
            if (old != null) try { File.Delete(JsonPath(old.Id)); } catch { /* ignore */ }
            return it;
        }
        /// <summary>
        /// Returns an empty list when Dir does not exist yet; otherwise parses every JSON record,
        /// silently skipping unreadable or malformed ones.
        /// </summary>
        public static List<SharedGraphic> List()
        {
            if (!Directory.Exists(Dir)) return new List<SharedGraphic>();
            var outList = new List<SharedGraphic>();
            foreach (var jf in Directory.GetFiles(Dir, "*.json"))
            {
                try
                {
                    var it = JsonSerializer.Deserialize<SharedGraphic>(File.ReadAllText(jf));
                    // Records whose media file is gone are left out, so a half-written import does
                    // not show up.
                    if (it != null && System.IO.File.Exists(it.Path)) outList.Add(it);
                }
                catch { /* ignore */ }
            }
            // Newest first, since CreatedAt holds Unix milliseconds taken at import.
            return outList.OrderByDescending(g => g.CreatedAt).ToList();
        }
        /// <summary>
        /// Only the metadata record is deleted, which is enough to hide the item from List; a
        /// missing id is a no-op and errors are swallowed.
        /// </summary>
        public static void Remove(string id)
        {
            try { File.Delete(JsonPath(id)); } catch { /* ignore */ }
        }
    }
    public sealed class TemplateSlot
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// Slot length in microseconds; slot lengths add up into Template.DurationUs.
        /// </summary>
        public long DurationUs { get; set; }
        public Transition? Transition { get; set; }
        public string? FilterId { get; set; }
    }
    public sealed class TemplateText
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Start offset from the template's beginning, in microseconds.
        /// </summary>
        public long AtUs { get; set; }
        public long DurationUs { get; set; }
        /// <summary>Optional text style; null when none is set.</summary>
        public JsonElement? Style { get; set; }
    }
    public sealed class TemplateEffect
    {
        public string EffectId { get; set; } = "";
        public long AtUs { get; set; }
        /// <summary>
        /// Null when no duration is set.
        /// </summary>
        public long? DurationUs { get; set; }
        public double? Intensity { get; set; }
    }
    public sealed class TemplateSound
    {
        public string SoundId { get; set; } = "";
        public long AtUs { get; set; }
        public double? Volume { get; set; }
        public long? FadeOutUs { get; set; }
        public bool? Loop { get; set; }
    }

    /// <summary>An optional animated intro clip that leads into a template.</summary>
    public sealed class TemplateIntro
    {
        /// <summary>
        /// Used when the JSON record gives no EffectId.
        /// </summary>
        public string EffectId { get; set; } = "countdown";
        public long DurationUs { get; set; }
    }
    public sealed class Template
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Aspect { get; set; } = "9:16";
        /// <summary>Optional intro clip lead-in.</summary>
        public TemplateIntro? Intro { get; set; }
        public List<TemplateSlot> Slots { get; set; } = new();
        public List<TemplateText> Texts { get; set; } = new();
        public List<TemplateEffect> Effects { get; set; } = new();
        public List<TemplateSound> Sounds { get; set; } = new();

        /// <summary>custom templates carry these too (round-tripped)</summary>
        public bool? Custom { get; set; }
        /// <summary>
        /// Collects JSON properties that have no matching member, and writes them back on
        /// serialization, so unknown fields survive a load and save.
        /// </summary>
        [System.Text.Json.Serialization.JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

        /// <summary>
        /// Computed and never serialized; a null Intro counts as 0. Example: an intro of 2000000
        /// plus slots of 3000000 and 5000000 gives 10000000 µs, or 10 s.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public long DurationUs => (Intro?.DurationUs ?? 0) + Slots.Sum(s => s.DurationUs);
    }
}
