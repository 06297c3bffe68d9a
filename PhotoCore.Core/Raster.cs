using SkiaSharp;
using VelbeVel.Core;
using VelbeVel.Media;

namespace PhotoCore.Core;

/// Nacitanie a ulozenie rastrovych obrazkov.
public static class Raster
{
    /// Dovod posledneho neuspesneho Decode (null po uspechu).
    public static string? LastDecodeError { get; private set; }

    /// PNG/JPG/WebP/BMP/GIF s EXIF orientaciou (cez FrameSource ako obrazok vo VelbeVel); null pri chybe.
    public static SKBitmap? Decode(string path)
    {
        LastDecodeError = null;
        if (!File.Exists(path)) { LastDecodeError = "Subor neexistuje: " + path; return null; }
        using var fs = new FrameSource();
        var b = fs.Frame(new MediaSource { Kind = "image", Uri = ProjectStore.ToUri(path) }, 0, 0, 0, 0);
        if (b == null) LastDecodeError = "Nepodporovany alebo poskodeny obrazok: " + Path.GetFileName(path);
        // bitmapu vlastni FrameSource - vraciame kopiu
        return b?.Copy();
    }

    public static void SavePng(SKBitmap bmp, string path)
    {
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        using var f = File.Create(path);
        data.SaveTo(f);
    }
}

public static class PhotoInput
{
    /// Filter dialogu Otvorit v hube.
    public const string OpenFilter = "Obrazky a PSD|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.psd;*.photocore|PhotoCore balik|*.photocore|Vsetky subory|*.*";
}
