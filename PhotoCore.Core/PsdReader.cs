using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

namespace PhotoCore.Core;

public sealed class PsdFile
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// Od spodnej vrstvy (ako Document.Layers).
    public List<PsdLayer> Layers { get; } = [];
    /// Zlozeny obraz celeho suboru.
    public SKBitmap? Merged { get; set; }
}

public sealed class PsdLayer
{
    public string Name { get; init; } = "";
    public int Left { get; init; }
    public int Top { get; init; }
    public SKBitmap Bitmap { get; init; } = null!;
    public double Opacity { get; init; } = 1;
    public bool Visible { get; init; } = true;
    public string Blend { get; init; } = "normal";
}

/// Citanie PSD (verzia 1, RGB 8 bit): vrstvy s kanalmi raw alebo RLE (PackBits) a zlozeny obraz.
public static class PsdReader
{
    /// <summary>
    /// Big-endian cursor over the whole file. Every read advances Pos, and a read past the end
    /// throws instead of returning partial data.
    /// </summary>
    private sealed class Reader(byte[] b)
    {
        public readonly byte[] B = b;
        public int Pos;
        public int U8() => B[Pos++];
        public int U16() { Pos += 2; return BinaryPrimitives.ReadUInt16BigEndian(B.AsSpan(Pos - 2)); }
        public int I16() { Pos += 2; return BinaryPrimitives.ReadInt16BigEndian(B.AsSpan(Pos - 2)); }
        public int I32() { Pos += 4; return BinaryPrimitives.ReadInt32BigEndian(B.AsSpan(Pos - 4)); }
        /// Preskoci blok s dlzkou (u32) na zaciatku.
        public void Skip() { int n = I32(); Pos += n; }
        public string Str(int n) { Pos += n; return Encoding.Latin1.GetString(B, Pos - n, n); }
    }

    private static readonly Dictionary<string, string> Blends = new()
    {
        ["mul "] = "multiply", ["scrn"] = "screen", ["over"] = "overlay", ["dark"] = "darken", ["lite"] = "lighten", ["diff"] = "difference"
    };

    public static PsdFile Read(string path)
    {
        var r = new Reader(File.ReadAllBytes(path));
        // 26 bytes is the fixed header: signature 4, version 2, reserved 6, channels 2, height 4,
        // width 4, depth 2, mode 2.
        if (r.B.Length < 26 || r.Str(4) != "8BPS" || r.U16() != 1) throw new InvalidDataException("Subor nie je PSD: " + path);
        // Six reserved bytes.
        r.Pos += 6;
        // Height comes before width in the header.
        int channels = r.U16(), h = r.I32(), w = r.I32(), depth = r.U16(), mode = r.U16();
        if (depth != 8 || mode != 3) throw new NotSupportedException($"PSD: podporovane je iba RGB 8 bit (hlbka {depth}, rezim {mode}).");
        r.Skip();   // farebny rezim
        r.Skip();   // zdroje obrazu
        var psd = new PsdFile { Width = w, Height = h };
        // Absolute end of the layer and mask section. The cursor jumps here afterwards, so the
        // merged image is found even if layer parsing stops short.
        int lmEnd = r.I32() + r.Pos;
        bool mergedAlpha = false;
        // Layer info length; zero means the file has no layer records.
        if (lmEnd > r.Pos && r.I32() > 0)
        {
            int count = r.I16();
            // zaporny pocet: prvy alfa kanal zlozeneho obrazu je jeho priehladnost
            mergedAlpha = count < 0;
            var recs = new List<(string Name, int L, int T, int W, int H, double Op, bool Vis, string Blend, List<(int Id, int Len)> Ch)>();
            for (int i = 0; i < Math.Abs(count); i++)
            {
                int top = r.I32(), left = r.I32(), bottom = r.I32(), right = r.I32();
                // Per channel: id and data length. The data itself follows only after all layer
                // records.
                var ch = Enumerable.Range(0, r.U16()).Select(_ => (r.I16(), r.I32())).ToList();
                r.Pos += 4;   // 8BIM
                string key = r.Str(4);
                // Opacity 0..255, then the clipping byte is skipped; after the flags a filler byte
                // is skipped.
                int op = r.U8(); r.Pos++;
                int flags = r.U8(); r.Pos++;
                // Jumping to extraEnd skips the padded name and any additional layer info blocks.
                int extraEnd = r.I32() + r.Pos;
                r.Skip();   // maska
                r.Skip();   // rozsahy prelinania
                string name = r.Str(r.U8());
                r.Pos = extraEnd;
                // Flag bit 2 means hidden. Size comes from the bounds: left 10, right 110 gives
                // width 100.
                recs.Add((name, left, top, right - left, bottom - top, op / 255.0, (flags & 2) == 0, Blends.GetValueOrDefault(key, "normal"), ch));
            }
            // Channel data is stored in the same order as the records.
            foreach (var x in recs)
            {
                var planes = new byte[]?[4];
                foreach (var (id, len) in x.Ch)
                {
                    // The length includes the 2-byte compression field. Resetting to end keeps the
                    // next channel aligned even when this one is skipped.
                    int end = r.Pos + len;
                    // -2 = maska vrstvy (iny rozmer) - preskoci sa
                    if (x.W > 0 && x.H > 0 && id is >= -1 and <= 2) planes[id < 0 ? 3 : id] = Plane(r, r.U16(), x.W, x.H);
                    r.Pos = end;
                }
                if (x.W > 0 && x.H > 0)   // prazdne vrstvy (hranice skupin) sa vynechaju
                    psd.Layers.Add(new PsdLayer { Name = x.Name, Left = x.L, Top = x.T, Bitmap = ToBitmap(x.W, x.H, planes),
                        Opacity = x.Op, Visible = x.Vis, Blend = x.Blend });
            }
        }
        r.Pos = lmEnd;
        if (r.Pos + 2 <= r.B.Length && w > 0 && h > 0)
        {
            int comp = r.U16();
            // In the merged image, RLE row counts for all channels sit together before the data,
            // so Plane gets counts: false. Example: 3 channels x 100 rows = 600 bytes.
            if (comp == 1) r.Pos += channels * h * 2;   // pocty bajtov riadkov
            var planes = new byte[]?[4];
            // Channels are stored one after another, so reading stops after RGB, or RGBA when the
            // layer count was negative.
            for (int c = 0; c < Math.Min(channels, mergedAlpha ? 4 : 3); c++) planes[c] = Plane(r, comp, w, h, false);
            psd.Merged = ToBitmap(w, h, planes);
        }
        return psd;
    }

    /// Jeden kanal w x h: 0 = raw, 1 = RLE (PackBits, pred datami pocty bajtov riadkov).
    private static byte[] Plane(Reader r, int comp, int w, int h, bool counts = true)
    {
        var dst = new byte[w * h];
        if (comp == 0) { Array.Copy(r.B, r.Pos, dst, 0, dst.Length); r.Pos += dst.Length; return dst; }
        if (comp != 1) throw new NotSupportedException("PSD: kompresia ZIP nie je podporovana.");
        // Row byte counts, h x 2 bytes, are skipped; decoding does not need them.
        if (counts) r.Pos += h * 2;
        // Runs continue across row boundaries until w x h bytes are filled. A run past the end of
        // dst throws.
        for (int o = 0; o < dst.Length;)
        {
            // PackBits: n >= 0 copies n+1 literal bytes; n in -127..-1 repeats the next byte 1-n
            // times (n = -3 gives 4 copies); -128 is a no-op.
            int n = (sbyte)r.B[r.Pos++];
            if (n >= 0) { Array.Copy(r.B, r.Pos, dst, o, n + 1); r.Pos += n + 1; o += n + 1; }
            else if (n != -128) { dst.AsSpan(o, 1 - n).Fill(r.B[r.Pos++]); o += 1 - n; }
        }
        return dst;
    }

    /// Kanaly R, G, B, A (chybajuci = 0, alfa 255) -> bitmapa RGBA bez premultiplikacie.
    private static SKBitmap ToBitmap(int w, int h, byte[]?[] p)
    {
        // Tightly packed RGBA, w x 4 bytes per row, copied straight into the bitmap's pixels.
        var px = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            px[i * 4] = p[0]?[i] ?? 0; px[i * 4 + 1] = p[1]?[i] ?? 0; px[i * 4 + 2] = p[2]?[i] ?? 0;
            px[i * 4 + 3] = p[3]?[i] ?? 255;
        }
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        return bmp;
    }
}
