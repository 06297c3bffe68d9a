/*
 * Loads fonts, SVG stickers and bitmaps from disk by id or path and keeps each result in a
 * per-kind dictionary. Each dictionary is guarded by its own lock, and failed loads are cached
 * too, so a file added later is not picked up. Color converts hex strings to SKColor.
 */
using SkiaSharp;
using Svg.Skia;

namespace VelbeVel.Media;

/// Cache fontov, stickerov a bitmap loga pre preview aj export (jeden rendr).
public static class MediaAssets
{
    /// Ulozisko pouzivatelom vlozenych fontov (user:xxx) — nastavi app pri starte.
    public static string? UserFontsDir { get; set; }

    /// <summary>
    /// Font entries hold SKTypeface.Default on failure, while sticker and bitmap entries hold null.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface?> Fonts = [];
    private static readonly Dictionary<string, SKPicture?> Stickers = [];
    private static readonly Dictionary<string, SKBitmap?> Bitmaps = [];

    public static string AssetsDir { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "assets");

    public static SKTypeface Font(string id)
    {
        // An empty id or "sans-serif" returns the default typeface without touching the cache.
        if (string.IsNullOrEmpty(id) || id == "sans-serif") return SKTypeface.Default;
        lock (Fonts)
        {
            if (Fonts.TryGetValue(id, out var ft)) return ft!;
            if (id.StartsWith("sys:"))
            {
                ft = SKTypeface.FromFamilyName(id["sys:".Length..]) ?? SKTypeface.Default;
                Fonts[id] = ft;
                return ft;
            }
            if (id.StartsWith("user:"))
            {
                // Tries the name with ".ttf" and then ".otf" inside UserFontsDir; if the directory
                // is unset or neither file exists, the default typeface is used.
                string? path = UserFontsDir is { } dir
                    ? new[] { ".ttf", ".otf" }.Select(e => Path.Combine(dir, id["user:".Length..] + e))
                        .FirstOrDefault(File.Exists)
                    : null;
                ft = path is null ? SKTypeface.Default
                    : SKTypeface.FromFile(path) ?? SKTypeface.Default;
                Fonts[id] = ft;
                return ft;
            }
            // Any other id is looked up as a bundled .ttf under AssetsDir/fonts.
            string bundledPath = Path.Combine(AssetsDir, "fonts", id + ".ttf");
            ft = File.Exists(bundledPath) ? SKTypeface.FromFile(bundledPath) ?? SKTypeface.Default : SKTypeface.Default;
            Fonts[id] = ft;
            return ft;
        }
    }

    public static SKPicture? Sticker(string id)
    {
        lock (Stickers)
        {
            if (Stickers.TryGetValue(id, out var pic)) return pic;
            string path = Path.Combine(AssetsDir, "stickers", id + ".svg");
            pic = null;
            if (File.Exists(path))
            {
                // A parse failure is cached as null just like a missing file.
                try { pic = new SKSvg().Load(path); } catch { pic = null; }
            }
            Stickers[id] = pic;
            return pic;
        }
    }

    public static SKBitmap? Bitmap(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        lock (Bitmaps)
        {
            if (Bitmaps.TryGetValue(path, out var b)) return b;
            // Entries are keyed by the exact path string, so two spellings of the same file are
            // decoded separately.
            try { b = File.Exists(path) ? SKBitmap.Decode(path) : null; } catch { b = null; }
            Bitmaps[path] = b;
            return b;
        }
    }

    /// Hex (#RRGGBB alebo #RRGGBBAA) -> SKColor.
    public static SKColor Color(string? hex, SKColor fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        string h = hex.TrimStart('#');
        // For example, "#FF000080" becomes "#80FF0000", which is red with alpha 0x80; six-digit
        // values pass through unchanged, and anything that fails to parse returns the fallback.
        if (h.Length == 8) h = h[6..8] + h[..6]; // RRGGBBAA -> AARRGGBB
        return SKColor.TryParse("#" + h, out var c) ? c : fallback;
    }
}
