/*
 * Tests the model-backed features against a local stub server that serves placeholder model files.
 * A lazily started mirror builds those files once and hands out their base URL. WithMirror points
 * ModelCatalog at that mirror, moves any installed model aside, runs the test body and restores
 * the model afterwards. The tests cover background removal with model download and import,
 * undoable background removal inside a photo session, and caption transcription together with the
 * private Split helper and the conversion to timed text clips.
 */
using System.Reflection;
using System.Text;
using PhotoCore.Core;
using PhotoEditing = PhotoCore.Core.Editing;
using VelbeVel.Core;
using VelbeVel.Media;
using static VelbeVel.Tests.Media.TestMedia;

namespace VelbeVel.Tests.Media;

// Modely zo zastupneho zrkadla (VelbeVel.Stubs na 127.0.0.1): skutocny model sa na chvilu odlozi a potom vrati.
// Spolu s PhotoCoreTests (zdielany staticky DocStore.Root).
[Collection("photocore")]
public class ModelTests
{
    /// <summary>
    /// The Lazy is created once per test run, so every test shares one directory and one running
    /// stub server. The returned URL ends in "models/" so that model file names can be added
    /// directly.
    /// </summary>
    static readonly Lazy<Task<string>> Mirror = new(async () =>
    {
        var root = Temp("mirror");
        Directory.CreateDirectory(Path.Combine(root, "models"));
        Padded(Path.Combine(root, "models", "u2net.onnx"), U2NetStandIn());
        Padded(Path.Combine(root, "models", "ggml-small.bin"), []);
        return await VelbeVel.Stubs.StubServer.StartAsync(root) + "models/";
    });

    // subor nad 100 MB (MinBytes), ktory je zaroven platny protobuf: zvysok je doc_string z nul (riedky subor)
    static void Padded(string path, byte[] head)
    {
        using var f = File.Create(path);
        // Writes the header bytes, then the tag for field 6 with wire type 2, then a varint length
        // of 100_000_000. SetLength then adds exactly that many zero bytes, so the file parses as
        // a complete message.
        f.Write([.. head, .. V(6 << 3 | 2), .. V(100_000_000)]);
        f.SetLength(f.Length + 100_000_000);
    }

    // ONNX s tvarmi U2-Net: x[1,3,320,320] -> ReduceMean(axes=1) -> y[1,1,320,320]
    static byte[] U2NetStandIn()
    {
        // Io builds one graph input or output: a name and a tensor type whose shape is four
        // dimensions, 1, c, 320 and 320.
        byte[] Io(int field, string name, int c) => L(field, Str(1, name), L(2, L(1, I(1, 1), L(2, [.. new long[] { 1, c, 320, 320 }.SelectMany(d => L(1, I(1, d)))]))));
        var node = L(1, Str(1, "x"), Str(2, "y"), Str(4, "ReduceMean"), L(5, Str(1, "axes"), I(8, 1), I(20, 7)));
        return [.. I(1, 7), .. L(8, I(2, 13)), .. L(7, node, Str(2, "g"), Io(11, "x", 3), Io(12, "y", 1))];
    }
    /// <summary>
    /// Encodes v as a base-128 varint with the low groups first. For example, 300 becomes 0xAC
    /// 0x02: the low seven bits 0x2C get the continuation bit, and the remainder 2 follows.
    /// </summary>
    static byte[] V(long v) { var b = new List<byte>(); do { b.Add((byte)((v & 0x7F) | (v > 0x7F ? 0x80 : 0))); v >>= 7; } while (v > 0); return [.. b]; }
    /// <summary>
    /// A varint field: the tag is the field number shifted left by three with wire type 0, followed
    /// by the value.
    /// </summary>
    static byte[] I(int f, long v) => [.. V(f << 3), .. V(v)];
    /// <summary>
    /// A length-delimited field (wire type 2): the parts are concatenated and prefixed with their
    /// total length as a varint.
    /// </summary>
    static byte[] L(int f, params byte[][] parts) { var c = parts.SelectMany(x => x).ToArray(); return [.. V(f << 3 | 2), .. V(c.Length), .. c]; }
    static byte[] Str(int f, string s) => L(f, Encoding.UTF8.GetBytes(s));

    static async Task WithMirror(ModelCatalog.Model m, Func<Task> body)
    {
        // This must run before PathOf and the download, so that EnsureAsync fetches from the stub
        // rather than from the configured source.
        ModelCatalog.Mirror = await Mirror.Value;
        var path = ModelCatalog.PathOf(m);
        // Moves an already installed model aside, so the test begins without it and the download
        // path is exercised. The flag true overwrites a backup left behind by an earlier aborted
        // run.
        if (File.Exists(path)) File.Move(path, path + ".test-bak", true);
        try { await body(); }
        finally { ModelCatalog.Remove(m); if (File.Exists(path + ".test-bak")) File.Move(path + ".test-bak", path); }
    }

    [Fact]
    public Task BackgroundRemoverDownloadsModelAndCutsOutSubject() => WithMirror(ModelCatalog.U2Net, async () =>
    {
        Assert.False(ModelCatalog.Ready(ModelCatalog.U2Net));
        var r = await BackgroundRemover.RemoveAsync(Image, Temp("cutout.png"));   // EnsureAsync stiahne model zo zrkadla
        Assert.True(BackgroundRemover.ModelReady);
        Assert.True(r.Cropped);                                                   // ruzovy stred 80x50 + okraj 2 px
        // The 80x50 subject plus a 2 px margin on each side gives 84x54.
        Assert.Equal((84, 54), (r.Width, r.Height));
        var copy = Temp("u2net-copy.onnx");
        File.Copy(ModelCatalog.PathOf(ModelCatalog.U2Net), copy, true);
        ModelCatalog.Remove(ModelCatalog.U2Net);
        Assert.False(ModelCatalog.Ready(ModelCatalog.U2Net));
        // The PNG is not a valid model file, so the import must be rejected.
        Assert.Throws<InvalidOperationException>(() => ModelCatalog.Import(ModelCatalog.U2Net, Image));   // primaly subor
        ModelCatalog.Import(ModelCatalog.U2Net, copy);
        Assert.True(ModelCatalog.Ready(ModelCatalog.U2Net));
        File.Delete(copy);
    });

    [Fact]
    public Task SessionRemovesLayerBackgroundAndUndoBringsTheOriginalBack() => WithMirror(ModelCatalog.U2Net, async () =>
    {
        DocStore.Root = Temp("photocore");
        using var s = new Session(PhotoEditing.CreateDocument("d", 320, 180, "#FFFFFF"));
        var l = s.ImportImage(Image, false)!;
        var old = l.File;
        Assert.True(await s.RemoveBackgroundAsync(l.Id));
        var now = s.Doc.Find(l.Id)!;
        using var b = Raster.Decode(DocStore.Resolve(s.Doc, now.File!))!;
        // The session keeps the full 160x90 layer, and its position, instead of cropping to the
        // subject.
        Assert.Equal((160, 90, 160.0, 90.0), (b.Width, b.Height, now.Width, now.Height));      // bez orezania, miesto ostava
        Assert.Equal((0, 255), (b.GetPixel(10, 10).Alpha, b.GetPixel(80, 45).Alpha));          // zeleny okraj je pozadie
        Assert.True(s.Undo());
        Assert.Equal(old, s.Doc.Find(l.Id)!.File);
    });

    [Fact]
    public Task CaptionsMixUpToWhisperThenSplitAndClips() => WithMirror(ModelCatalog.WhisperSmall, async () =>
    {
        var p = NewProject();
        var tone = await Add(p, Tone);
        // The clip covers the full second of the tone, so there is audio to mix for transcription.
        p.Track("audio").Clips.Add(Clip(tone, 0, S, "audio"));
        var stages = new List<string>();
        // zo zrkadla pride nulovy "model": zvuk sa zmixuje, Whisper ho odmietne
        await Assert.ThrowsAsync<Whisper.net.WhisperModelLoadException>(() =>
            Captions.TranscribeAsync(p, "sk", false, new Progress<(double, string stav)>(x => stages.Add(x.stav))));
        Assert.True(Captions.ModelReady);
        // Progress<T> posts its callbacks asynchronously, so the stage texts can arrive after the
        // exception. The short wait lets them reach the list.
        await Task.Delay(100);
        Assert.Contains("Pripravujem zvuk", stages);
        Assert.Contains("Rozpoznavam rec (Whisper)", stages);

        // Split is private, so it is called through reflection. The second argument, 10 s, is the
        // limit beyond which the segment at 20 s disappears from the result.
        var split = (List<CaptionSegment>)typeof(Captions).GetMethod("Split", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [
            new List<CaptionSegment> { new(0, 100_000, "Ahoj"), new(1 * S, 7 * S, "Prva veta je tu. A druha je trocha dlhsia nez prva, aby sa rozdelila."), new(20 * S, 21 * S, "po konci") },
            10 * S])!;
        // The 100 ms segment is expected to grow to 400 ms. The long segment is split at the
        // sentence end, in proportion to the character counts 16 and 52: 1 s + 6_000_000 × 16 / 68
        // ≈ 2_411_764.
        Assert.Equal([(0L, 400_000L, "Ahoj"), (S, 2_411_764, "Prva veta je tu."), (2_411_764, 7_000_000, "A druha je trocha dlhsia nez prva, aby sa rozdelila.")],
            split.Select(s => (s.StartUs, s.EndUs, s.Text)));
        var clips = Captions.ToClips(split, 2 * S, karaoke: true);
        // With the 2 s limit, the second segment (1 s to 2.41 s) is cut to 1 s and the third,
        // which starts after 2 s, is dropped.
        Assert.Equal([(0L, 400_000L), (S, S)], clips.Select(c => (c.StartUs, c.DurationUs)));
        Assert.All(clips, c => Assert.Equal(("text", "karaoke", 56.0, 0.86), (c.Kind, c.AnimationIn, c.FontSizePx, c.Y)));
    });
}
