using System.Text;
using System.Text.Json;
using PhotoCore.Core;
using SkiaSharp;

namespace VelbeVel.Tests.PhotoCore;

// PhotoCore.Core ako ho volaju HubWindow a CloudWindow: dokumenty, ulozisko, balik, render, relacia, PSD, pero.
[Collection("photocore")]
public class PhotoCoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("photocore-").FullName;

    public PhotoCoreTests() => DocStore.Root = Path.Combine(_dir, "store");
    public void Dispose() => Directory.Delete(_dir, true);

    static SKColor Px(SKBitmap b, int x, int y) => b.GetPixel(x, y);

    static string Png(string path, int w, int h, SKColor c)
    {
        using var b = new SKBitmap(w, h);
        b.Erase(c);
        Raster.SavePng(b, path);
        return path;
    }

    [Fact]
    public void ShapesAndTextRenderWithBlendOpacityAndScale()
    {
        var d = Editing.CreateDocument("t", 200, 100, "#000000");
        var star = Editing.AddShapeLayer(d, "star", 80, 80, "#FF0000", null);
        star.X = 50; star.Y = 50; star.RotationDeg = 10;
        var el = Editing.AddShapeLayer(d, "ellipse", 60, 60, "#00FF00", "#FFFFFF");
        el.X = 150; el.Y = 50; el.Opacity = 0.5; el.Blend = "screen";
        var t = Editing.AddTextLayer(d, "AAAA", 30);
        t.Y = 85; t.Text!.StrokeWidth = 2; t.Text.ShadowBlur = 4; t.Text.ShadowY = 2;
        Assert.Equal(100, t.X);
        using var r = new Renderer();
        using var b = r.RenderBitmap(d, 100, null, false);            // polovicna velkost, pomer ostane
        Assert.Equal((100, 50), (b.Width, b.Height));
        Assert.Equal(SKColors.Red, Px(b, 25, 25));
        var g = Px(b, 75, 25);                                       // screen na ciernej s 50 %
        Assert.InRange(g.Green, 120, 135); Assert.Equal(0, g.Red);
        Assert.Equal(SKColors.Black, Px(b, 2, 2));
        Assert.Contains(Enumerable.Range(30, 40), x => Px(b, x, 42).Red > 200);   // text
        using var tr = r.RenderBitmap(d, null, null, true);
        Assert.Equal((200, 100, 0), (tr.Width, tr.Height, (int)Px(tr, 2, 2).Alpha));
    }

    [Fact]
    public void StoreListDuplicateAndPackage()
    {
        var a = Editing.CreateDocument("A", 50, 40, "transparent");
        a.Tags = ["more"]; a.Description = "popis";
        a.Extra = new() { ["cloudProjectId"] = JsonSerializer.SerializeToElement("p-1") };
        using (var s = new Session(a)) s.ImportImage(Png(Path.Combine(_dir, "in.png"), 10, 10, SKColors.Blue), true);
        var b = Editing.CreateDocument("B", 10, 10, "#FFFFFF");
        b.UpdatedAt = a.UpdatedAt + 1000;
        DocStore.Save(b);
        Assert.Equal(new[] { "B", "A" }, DocStore.ListAll().Select(x => x.Name));
        var la = DocStore.Load(a.Id)!;
        Assert.Equal(("popis", "more", "p-1"), (la.Description, la.Tags![0], la.Extra!["cloudProjectId"].GetString()));

        // duplikat ako v hube
        var copy = DocStore.FromJson(DocStore.ToJson(la));
        copy.Id = Editing.NewId();
        Directory.CreateDirectory(DocStore.LayersDir(copy.Id));
        foreach (var f in DocStore.ReferencedFiles(la).Distinct())
            File.Copy(DocStore.Resolve(la, f), DocStore.Resolve(copy, f), true);
        DocStore.Save(copy);
        Assert.Single(DocStore.ReferencedFiles(copy));
        Assert.True(File.Exists(DocStore.Resolve(copy, DocStore.ReferencedFiles(copy).First())));

        // balik: novy dokument s vrstvou a Extra
        var pkg = Path.Combine(_dir, "a.photocore");
        DocStore.ExportPackage(la, pkg);
        DocStore.Delete(la.Id);
        Assert.Null(DocStore.Load(la.Id));
        var im = DocStore.ImportPackage(pkg);
        Assert.NotEqual(la.Id, im.Id);
        Assert.Equal("p-1", DocStore.Load(im.Id)!.Extra!["cloudProjectId"].GetString());
        using var r = new Renderer();
        using var bmp = r.RenderBitmap(im, null, null, true);        // modra vrstva zvacsena na vysku 40
        Assert.Equal((SKColors.Blue, (byte)0), (Px(bmp, 25, 20), Px(bmp, 2, 20).Alpha));
        Assert.Equal(3, DocStore.ListAll().Count);
        DocStore.Delete(im.Id); DocStore.Delete(copy.Id); DocStore.Delete(b.Id);
        Assert.Empty(DocStore.ListAll());
    }

    [Fact]
    public void SessionEditUndoRedoAndImports()
    {
        var d = Editing.CreateDocument("S", 100, 100, "#FFFFFF");
        DocStore.Save(d);
        var s = new Session(d);
        var l = s.ImportImage(Png(Path.Combine(_dir, "p.png"), 40, 20, SKColors.Red), false)!;
        Assert.Equal((50.0, 50.0, 1.0, 40.0), (l.X, l.Y, l.ScaleX, l.Width));
        s.Edit("Posun", x => x.Find(l.Id)!.X = 10);
        Assert.Equal("Posun", s.History.UndoLabel);
        Assert.True(s.Undo());
        Assert.Equal(50, s.Doc.Find(l.Id)!.X);
        Assert.True(s.Undo());
        Assert.Null(s.Doc.Find(l.Id));
        Assert.False(s.Undo());
        Assert.True(s.Redo()); Assert.True(s.Redo());
        Assert.Equal(10, s.Doc.Find(l.Id)!.X);
        s.History.Clear();
        Assert.False(s.History.CanUndo || s.History.CanRedo);
        s.Dispose();                                                 // neulozene zmeny sa ulozia
        Assert.Equal(10, DocStore.Load(d.Id)!.Find(l.Id)!.X);

        // pokazeny a chybajuci subor
        var bad = Path.Combine(_dir, "bad.jpg");
        File.WriteAllText(bad, "nie je obrazok");
        Assert.Null(Raster.Decode(bad));
        Assert.Contains("bad.jpg", Raster.LastDecodeError);
        Assert.Null(new Session(d).ImportImage(Path.Combine(_dir, "nic.png"), false));
        Assert.NotNull(Raster.LastDecodeError);
    }

    // PSD 60x40: spodna vrstva cervena raw (10,5 30x20), horna modra RLE (35,15 20x20, 50 %), zlozeny obraz zeleny
    static void WritePsd(string path)
    {
        var o = new List<byte>();
        void U16(List<byte> l, int v) => l.AddRange([(byte)(v >> 8), (byte)v]);
        void I32(List<byte> l, int v) => l.AddRange([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
        List<byte> Chan(bool rle, int w, int h, byte v)
        {
            var c = new List<byte> { 0, (byte)(rle ? 1 : 0) };
            if (!rle) c.AddRange(Enumerable.Repeat(v, w * h));
            else { for (int i = 0; i < h; i++) U16(c, 2); for (int i = 0; i < h; i++) c.AddRange([(byte)(1 - w), v]); }
            return c;
        }
        var layers = new[] { (L: 10, T: 5, W: 30, H: 20, Rgb: new byte[] { 255, 0, 0 }, Rle: false, Op: 255, Name: "Cervena"),
                             (L: 35, T: 15, W: 20, H: 20, Rgb: new byte[] { 0, 0, 255 }, Rle: true, Op: 128, Name: "Modra") };
        var info = new List<byte>(); var data = new List<byte>();
        U16(info, 2);
        foreach (var x in layers)
        {
            I32(info, x.T); I32(info, x.L); I32(info, x.T + x.H); I32(info, x.L + x.W); U16(info, 4);
            foreach (var (id, v) in new[] { (0, x.Rgb[0]), (1, x.Rgb[1]), (2, x.Rgb[2]), (0xFFFF, (byte)255) })
            {
                var c = Chan(x.Rle, x.W, x.H, v);
                U16(info, id); I32(info, c.Count); data.AddRange(c);
            }
            info.AddRange(Encoding.ASCII.GetBytes("8BIMnorm")); info.AddRange([(byte)x.Op, 0, 0, 0]);
            var name = new List<byte> { (byte)x.Name.Length }; name.AddRange(Encoding.ASCII.GetBytes(x.Name));
            while (name.Count % 4 != 0) name.Add(0);
            I32(info, 8 + name.Count); I32(info, 0); I32(info, 0); info.AddRange(name);
        }
        info.AddRange(data);
        if (info.Count % 2 == 1) info.Add(0);
        o.AddRange(Encoding.ASCII.GetBytes("8BPS")); U16(o, 1); o.AddRange(new byte[6]); U16(o, 3);
        I32(o, 40); I32(o, 60); U16(o, 8); U16(o, 3); I32(o, 0); I32(o, 0);
        I32(o, info.Count + 8); I32(o, info.Count); o.AddRange(info); I32(o, 0);
        U16(o, 0); foreach (var v in new byte[] { 0, 255, 0 }) o.AddRange(Enumerable.Repeat(v, 60 * 40));
        File.WriteAllBytes(path, o.ToArray());
    }

    [Fact]
    public void PsdReadAndImportKeepsLayersInPlace()
    {
        var path = Path.Combine(_dir, "t.psd");
        WritePsd(path);
        var psd = PsdReader.Read(path);
        Assert.Equal((60, 40, 2), (psd.Width, psd.Height, psd.Layers.Count));
        Assert.Equal(("Modra", 35, 15, SKColors.Blue), (psd.Layers[1].Name, psd.Layers[1].Left, psd.Layers[1].Top, psd.Layers[1].Bitmap.GetPixel(19, 19)));
        Assert.Equal(new SKColor(0, 255, 0), psd.Merged!.GetPixel(59, 39));

        var d = Editing.CreateDocument("P", 120, 80, "transparent");
        using var s = new Session(d);
        var ls = s.ImportPsd(path, true);                            // fit: zdvojnasobene
        Assert.Equal(2, ls.Count);
        Assert.Equal((50.0, 30.0, 2.0), (ls[0].X, ls[0].Y, ls[0].ScaleX));
        using var r = new Renderer();
        using var b = r.RenderBitmap(s.Doc, null, null, true);
        Assert.Equal(SKColors.Red, Px(b, 30, 20));                   // iba cervena
        Assert.Equal(SKColors.Blue, Px(b, 100, 60).WithAlpha(255));  // iba modra (50 %)
        Assert.InRange(Px(b, 100, 60).Alpha, 126, 130);
        Assert.Equal(0, Px(b, 5, 5).Alpha);
        Assert.Throws<InvalidDataException>(() => PsdReader.Read(Png(Path.Combine(_dir, "x.png"), 2, 2, SKColors.Red)));
    }

    [Fact]
    public void PenPathsBecomeShapeLayers()
    {
        var d = Editing.CreateDocument("Pero", 200, 200, "#000000");
        var box = PenPaths.Create("Stvorec");                        // rohy + jeden hladky uzol, uzavreta
        var right = PathNode.Corner(150, 100); right.SetSmooth(150, 140);
        Assert.Equal((150.0, 60.0), (right.InX, right.InY));
        box.Nodes.AddRange([PathNode.Corner(50, 50), PathNode.Corner(150, 50), right, PathNode.Corner(150, 150), PathNode.Corner(50, 150)]);
        box.Closed = true;
        var line = PenPaths.Create("Ciara");                         // otvorena, iba obrys
        line.Nodes.AddRange([PathNode.Corner(20, 180), PathNode.Corner(180, 180)]);
        d.Paths.AddRange([box, line]);
        var bl = PenPaths.ToShapeLayer(box, "#FF0000", "#FFFFFF", 4);
        Assert.Equal((100.0, 100.0, 100.0), (bl.X, bl.Y, bl.Width));
        d.Layers.Add(bl);
        d.Layers.Add(PenPaths.ToShapeLayer(line, null, "#00FF00", 6));
        var back = DocStore.FromJson(DocStore.ToJson(d));
        Assert.Equal(2, back.Paths.Count);
        using var r = new Renderer();
        using var b = r.RenderBitmap(back, null, null, false);
        Assert.Equal(SKColors.Red, Px(b, 100, 100));
        Assert.Equal(SKColors.White, Px(b, 50, 100));                // obrys na hrane
        Assert.Equal(new SKColor(0, 255, 0), Px(b, 100, 180));
        Assert.Equal(SKColors.Black, Px(b, 100, 170));               // otvorena cesta sa nevyplna
    }
}
