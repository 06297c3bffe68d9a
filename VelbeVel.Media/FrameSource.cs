using VelbeVel.Core;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace VelbeVel.Media;

/// <summary>
/// Zdroj framov: video sa dekoduje sekvencne DOPREDU (decoder ostava otvoreny).
/// Opakovany dotaz na ten isty cas vrati posledny bitmap, plynule prehravanie = O(1) na frame;
/// scrub vzad / vzdialeny seek = reopen decodera od ciela.
/// </summary>
public sealed class FrameSource : IFrameSource, IDisposable
{
    /// <summary>Max. pocet dekodovacich slotov na zdroj: strih A|B a trim-seek nesu vlastny decoder - viac slotov = lacnejsi prechod pri strihu a trim seeku.</summary>
    public int MaxSlotsPerSource { get; set; } = 3;
    /// <summary>Kolko framov dopredu nad poslednym dekodovanym: scrub dopredu do tejto vzdialenosti dekodujeme postupne, dalej raz seek (reopen).</summary>
    public int SeekAheadFrames { get; set; } = 12;
    /// <summary>
    /// Counts decoder opens, including failed ones; each reopen is a seek, so a high count during
    /// playback means slots are not being reused.
    /// </summary>
    public int Reopens { get; private set; }

    private sealed class Slot
    {
        public VideoStream? Stream;
        public SKBitmap? Bitmap;
        /// <summary>
        /// long.MinValue marks "no frame decoded yet"; a real source time is clamped to zero or
        /// more, so it can never match.
        /// </summary>
        public long BitmapUs = long.MinValue;
        public long StepUs;
        public int W, H;
        /// <summary>
        /// A higher value means used more recently; when every slot is busy, the one with the
        /// lowest value is evicted.
        /// </summary>
        public long LastUse;                         // LRU per source pri vybere slotu
    }

    private readonly Dictionary<string, List<Slot>> _slots = new();
    private readonly Dictionary<string, SKBitmap?> _images = new();
    private long _useCounter;

    /// <summary>Rozmer dekodovaneho framu v pixeloch (najviac maxW x maxH, parne pre yuv420p), nikdy vacsi ako zdroj.</summary>
    public static (int W, int H) FitSize(MediaSource src, int maxW, int maxH)
    {
        // Kvoli rotation metadata (portret: coded 1920x1080 + rotacia 90) je
        // bitmap v orientacii zobrazenia - pomer/cielovy rozmer musi pocitat WxH PO rotacii,
        // inak sa obraz pri kresleni roztiahne.
        int rot = src.RotationDeg;
        // Example: coded 1920x1080 with rotation 90 gives a display size of 1080x1920 before
        // fitting.
        bool swap = rot == 90 || rot == 270;
        double sw = swap ? src.Height : src.Width, sh = swap ? src.Width : src.Height;
        // With unknown dimensions, fall back to a 16:9 aspect so the scale stays finite.
        if (sw <= 0 || sh <= 0) { sw = 16; sh = 9; }
        double s = Math.Min(maxW / sw, maxH / sh);
        // Never upscale; a small source stays at its own size and only gets rounded to even.
        if (s > 1) s = 1;
        // Rounded down to even and at least 2. Example: 1080x1920 fitted to 640x360 gives
        // s=0.1875, so 202.5 rounds to 202 and 360 stays 360.
        return (Math.Max(2, (int)Math.Round(sw * s) / 2 * 2), Math.Max(2, (int)Math.Round(sh * s) / 2 * 2));
    }

    /// <summary>Slot sa da pouzit bez reopenu: rovnaky rozmer a krok, ciel v okne [NextUs - pol kroku .. NextUs + SeekAheadFrames krokov].</summary>
    private bool Fits(Slot s, long sourceUs, long stepUs, int w, int h) =>
        s.Stream is { Ended: false } && s.W == w && s.H == h && s.StepUs == stepUs && sourceUs >= s.Stream.NextUs - stepUs / 2 && sourceUs <= s.Stream.NextUs + stepUs * SeekAheadFrames;

    /// <summary>
    /// Returns a bitmap owned by the slot or the image cache; callers must not dispose it, and the
    /// next call may overwrite it.
    /// </summary>
    public SKBitmap? Frame(MediaSource src, long sourceUs, long stepUs, int maxW, int maxH)
    {
        string? path = ProjectStore.LocalPath(src.Uri);
        if (path == null || !File.Exists(path)) return null;                   // chybajuce media: prazdny ram
        if (src.Kind == "image") return Image(path);
        if (!FFmpeg.Available) return null;
        var (w, h) = FitSize(src, maxW, maxH);
        // A 1 ms minimum step keeps 1e6 / stepUs finite and the decode windows non-zero.
        stepUs = Math.Max(1000, stepUs);
        // Clamped to the last microsecond so a request past the end still lands inside the clip.
        sourceUs = Math.Clamp(sourceUs, 0, Math.Max(0, src.DurationUs - 1));
        if (!_slots.TryGetValue(src.Id, out var slots)) _slots[src.Id] = slots = new List<Slot>();
        // An exact hit only needs the same size; another step size still reuses an already decoded
        // frame.
        var slot = slots.FirstOrDefault(s => s.Bitmap != null && s.BitmapUs == sourceUs && s.W == w && s.H == h)       // cached
                   ?? slots.FirstOrDefault(s => Fits(s, sourceUs, stepUs, w, h));                                       // dekoduj dalej na tomto slote
        if (slot == null)                                                      // ziadny slot nepasuje (novy strih, skok) -> nove miesto dekodovania
        {
            // Free slots are taken first, then a new one while under the cap, and only then the
            // least recently used slot is evicted.
            slot = slots.FirstOrDefault(s => s.Stream == null || s.Stream.Ended);
            if (slot == null && slots.Count < MaxSlotsPerSource) slots.Add(slot = new Slot());
            if (slot == null) slot = slots.OrderBy(s => s.LastUse).First();
            slot.Stream?.Dispose();
            Reopens++;
            // If the open fails, the slot keeps its old bitmap and BitmapUs, so the caller gets
            // the last picture instead of null.
            try { slot.Stream = new VideoStream(path, sourceUs, 1e6 / stepUs, w, h); } catch { slot.Stream = null; slot.LastUse = ++_useCounter; return slot.Bitmap; }
            slot.StepUs = stepUs; slot.W = w; slot.H = h;
            // A new stream invalidates the cached time even when the bitmap buffer is reused.
            slot.BitmapUs = long.MinValue;
            if (slot.Bitmap == null || slot.Bitmap.Width != w || slot.Bitmap.Height != h)
            {
                slot.Bitmap?.Dispose();
                slot.Bitmap = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque);
            }
        }
        slot.LastUse = ++_useCounter;
        // A hit on the cache or the reopen path returns without touching the stream.
        if (slot.BitmapUs == sourceUs) return slot.Bitmap;
        var vs = slot.Stream!;   // posun z poslednej pozicie do ciela: zvysok medzery dekodovat postupne
        while (vs.NextUs + stepUs / 2 < sourceUs && !vs.Ended) if (!vs.Skip()) break;
        // ReadInto failing without Ended leaves BitmapUs unchanged, so the old picture is
        // returned.
        if (!vs.Ended && vs.ReadInto(slot.Bitmap!))
            slot.BitmapUs = sourceUs;
        else if (vs.Ended && slot.BitmapUs == long.MinValue)   // stream skoncil bez framu (ciel za poslednym dekodovatelnym framom): dekodovat koniec klipu a drzat posledny frame
        {
            vs.Dispose(); slot.Stream = null;
            // Reads to the end of a short tail window starting two steps before the duration; the
            // last decoded frame wins and is labelled with the requested time so repeat calls hit
            // the cache.
            try { using var pre = new VideoStream(path, Math.Max(0, src.DurationUs - 2 * stepUs), 1e6 / stepUs, w, h); while (pre.ReadInto(slot.Bitmap!)) slot.BitmapUs = sourceUs; } catch { }
        }
        return slot.Bitmap;
    }

    /// <summary>
    /// Images are cached by path, failures included (null), so a bad file is decoded only once.
    /// </summary>
    private SKBitmap? Image(string path)
    {
        if (_images.TryGetValue(path, out var cached))
            return cached;
        SKBitmap? bmp;
        try                                                         // dekodovanie s EXIF orientaciou
        {
            // Only the 90, 180 and 270 origins are handled; mirrored EXIF origins fall through
            // unrotated.
            using var codec = SKCodec.Create(path);
            if (codec == null) { _images[path] = null; return null; }
            var info = codec.Info;
            var dec = new SKBitmap(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            codec.GetPixels(dec.Info, dec.GetPixels());
            bmp = codec.EncodedOrigin switch
            {
                SKEncodedOrigin.RightTop => Rotate(dec, 90),
                SKEncodedOrigin.BottomRight => Rotate(dec, 180),
                SKEncodedOrigin.LeftBottom => Rotate(dec, 270),
                _ => dec
            };
        }
        catch { bmp = null; }
        _images[path] = bmp;
        return bmp;
    }

    /// <summary>
    /// Takes ownership of src and disposes it; the caller must use only the returned bitmap.
    /// </summary>
    private static SKBitmap Rotate(SKBitmap src, int deg)
    {
        bool swap = deg == 90 || deg == 270;
        var dst = new SKBitmap(swap ? src.Height : src.Width, swap ? src.Width : src.Height, src.ColorType, src.AlphaType);
        using var cv = new SKCanvas(dst);
        // Rotating about the destination centre and then offsetting by half the source centres the
        // swapped dimensions.
        cv.Translate(dst.Width / 2f, dst.Height / 2f);
        cv.RotateDegrees(deg);
        cv.Translate(-src.Width / 2f, -src.Height / 2f);
        cv.DrawBitmap(src, 0, 0);
        src.Dispose();
        return dst;
    }

    /// <summary>Zatvori decodery (idle / background) - dalsie Frame() ich znova otvori od sourceUs.</summary>
    public void CloseStreams()
    {
        // Bitmaps are kept, so cached frames still answer exact-time requests until a reopen.
        foreach (var l in _slots.Values) foreach (var s in l) { s.Stream?.Dispose(); s.Stream = null; }
    }

    public void Dispose()
    {
        foreach (var l in _slots.Values) foreach (var s in l) { s.Stream?.Dispose(); s.Bitmap?.Dispose(); }
        _slots.Clear();
        foreach (var b in _images.Values) b?.Dispose();
        _images.Clear();
    }
}
