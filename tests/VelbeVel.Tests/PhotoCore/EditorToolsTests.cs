/*
 * Tests the PhotoCore editor tools directly on bitmaps, layers and documents: the soft brush,
 * linear and radial gradients, the magic wand with feathering and clearing, the offset clone
 * brush, pen-path editing and pixel undo through a session. The class points the static
 * DocStore.Root at its own temporary directory for the lifetime of each instance and deletes the
 * directory on Dispose. Most tests check single pixels whose expected values follow from the
 * geometry set up in the test.
 */
using PhotoCore.Core;
using SkiaSharp;

namespace VelbeVel.Tests.PhotoCore;

// Nastroje editora cez PhotoCore.Core, ako ich vola EditorWindow: stetec, prechod, palicka, klon, pero, undo pixelov.
[Collection("photocore")]   // DocStore.Root je staticky - nie subezne s PhotoCoreTests
public class EditorToolsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, and Dispose deletes it recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("photocore-tools-").FullName;

    public EditorToolsTests() => DocStore.Root = _dir;
    public void Dispose() => Directory.Delete(_dir, true);

    static SKBitmap Fill(int w, int h, SKColor c)
    {
        var b = Pixels.Blank(w, h);
        b.Erase(c);
        return b;
    }

    [Fact]
    public void BrushColoursAlongThePathWithSoftFalloff()
    {
        // vrstva 100x50 na (150, 50) v dvojnasobnej mierke: bod dokumentu (70, 50) je px (10, 25)
        var l = new Layer { X = 150, Y = 50, Width = 100, Height = 50, ScaleX = 2, ScaleY = 2 };
        using var b = Pixels.Blank(100, 50);
        // X and Y are the layer centre: the left edge is 150 − 100 = 50 in document units, so (70
        // − 50) / 2 = 10. The top edge is 50 − 50 = 0, so 50 / 2 = 25.
        Assert.Equal(new SKPoint(10, 25), Pixels.ToLayer(l, b, 70, 50));
        // With scale 2, one document unit is half a layer pixel. The brush size of 40 therefore
        // becomes 20 px.
        Assert.Equal(0.5f, Pixels.Scale(l, b));
        var pts = new[] { (70, 50), (150, 50), (190, 50) }.Select(p => Pixels.ToLayer(l, b, p.Item1, p.Item2))
            .Select(p => new SKPoint3(p.X, p.Y, 1)).ToList();
        Pixels.Brush(b, pts, 40 * Pixels.Scale(l, b), 0.5, 1, SKColors.Red);
        // The three points map to pixels 10, 50 and 70 on row 25, and the stroke fills every pixel
        // between them.
        foreach (var x in new[] { 10, 50, 70 }) Assert.Equal(SKColors.Red, b.GetPixel(x, 25));
        byte A(int y) => b.GetPixel(50, y).Alpha;
        // Pixel row 21 is 4 px from the stroke centre at row 25. Rows 17, 16 and 14 are 8, 9 and
        // 11 px away.
        Assert.Equal(255, A(21));                                    // vnutorna polovica polomeru 10 je plna
        Assert.True(A(17) > A(16) && A(16) > 0);                     // potom klesa k okraju
        Assert.Equal(0, A(14));
        Assert.Equal(0, b.GetPixel(85, 25).Alpha);                   // za koncom tahu (x 70 + polomer)
    }

    [Fact]
    public void GradientEndsAndMiddle()
    {
        using var b = Pixels.Blank(101, 4);
        // The end points sit on the centres of the first and last pixel. Pixel 50, whose centre is
        // at 50.5, lies exactly halfway, so its red is about 127.
        Pixels.Gradient(b, new SKPoint(0.5f, 2), new SKPoint(100.5f, 2), false, SKColors.Black, SKColors.White);
        Assert.Equal((0, 255, 255), (b.GetPixel(0, 1).Red, b.GetPixel(100, 1).Red, b.GetPixel(100, 1).Alpha));
        Assert.InRange(b.GetPixel(50, 1).Red, 125, 130);
        using var r = Fill(101, 101, SKColors.Blue);                 // radialny do priehladnej nad modrou
        Pixels.Gradient(r, new SKPoint(50.5f, 50.5f), new SKPoint(100.5f, 50.5f), true, SKColors.Red, SKColors.Red.WithAlpha(0));
        Assert.Equal(SKColors.Red, r.GetPixel(50, 50));
        Assert.Equal(SKColors.Blue, r.GetPixel(100, 50));
        // Halfway out, at radius 25 of 50, the red is about half transparent over blue, so both
        // channels come out near 128.
        var mid = r.GetPixel(75, 50);
        Assert.InRange(mid.Red, 120, 135); Assert.InRange(mid.Blue, 120, 135);
    }

    [Fact]
    public void WandWithAndWithoutContiguityThenFeatherAndClear()
    {
        using var b = Fill(30, 10, SKColors.Red);                    // cervena | modra | skoro cervena
        // Columns 10 to 19 are blue. Columns 20 to 29 are a colour close to red, which only a
        // tolerance of 0.1 can reach from the seed.
        for (int x = 10; x < 30; x++) for (int y = 0; y < 10; y++) b.SetPixel(x, y, x < 20 ? SKColors.Blue : new SKColor(240, 10, 0));
        // The mask holds one float per pixel, indexed y × width + x. Here that is row 5, seeded at
        // (2, 5).
        var near = Pixels.Wand(b, 2, 5, 0.1, true);
        Assert.Equal((1f, 1f, 0f, 0f), (near[5 * 30 + 0], near[5 * 30 + 9], near[5 * 30 + 10], near[5 * 30 + 25]));
        var all = Pixels.Wand(b, 2, 5, 0.1, false);
        Assert.Equal((1f, 0f, 1f), (all[5 * 30 + 9], all[5 * 30 + 15], all[5 * 30 + 25]));
        Assert.Equal(0f, Pixels.Wand(b, 2, 5, 0.01, false)[5 * 30 + 25]);   // mimo tolerancie
        // A feather radius of 2 keeps column 4 fully selected and softens the boundary at column
        // 10.
        var soft = Pixels.Feather(near, 30, 2);
        Assert.Equal(1f, soft[5 * 30 + 4], 3);
        Assert.InRange(soft[5 * 30 + 10], 0.1f, 0.9f);
        Pixels.Clear(b, soft);
        Assert.Equal((0, 255), (b.GetPixel(4, 5).Alpha, b.GetPixel(15, 5).Alpha));
        Assert.InRange(b.GetPixel(10, 5).Alpha, 30, 230);
    }

    [Fact]
    public void CloneCopiesFromTheOffset()
    {
        using var b = Fill(40, 20, SKColors.White);
        for (int y = 0; y < 20; y++) b.SetPixel(8, y, SKColors.Green);          // zdroj: zvisla zelena ciara x = 8
        // Each destination point samples its colour 22 px to the left, so x 30.5 takes from x 8.5,
        // the green line.
        Pixels.Clone(b, [new SKPoint3(30.5f, 4, 1), new SKPoint3(30.5f, 16, 1)], new SKPoint(-22, 0), 6, 0, 1);
        Assert.Equal(SKColors.Green, b.GetPixel(30, 10));
        Assert.Equal(SKColors.White, b.GetPixel(32, 10));            // vedla ciary zdroja biela
        Assert.Equal(SKColors.White, b.GetPixel(30, 0));             // mimo tahu nic
    }

    [Fact]
    public void PenPathBecomesShapeLayerAndMovingANodeEditsIt()
    {
        var d = Editing.CreateDocument("Pero", 200, 200, "#000000");
        var path = PenPaths.Create("Trojuholnik");
        path.Nodes.AddRange([PathNode.Corner(20, 20), PathNode.Corner(100, 20), PathNode.Corner(20, 100)]);
        path.Closed = true;
        d.Paths.Add(path);
        var l = PenPaths.ToShapeLayer(path, "#FF0000", null, 0);
        l.Name = "Moj tvar";
        d.Layers.Add(l);
        // Moving node 1 from (100, 20) to (180, 20) widens the bounds to x 20..180, which gives
        // centre X 100 and Width 160.
        PenPaths.MoveNode(d, l, 1, 180, 20);
        Assert.Equal(("Moj tvar", 100.0, 160.0), (l.Name, l.X, l.Width));
        Assert.Same(l, d.Layers.Single());
        Assert.Equal(180, d.Paths.Single(p => p.Id == path.Id).Nodes[1].X);
        Assert.Equal((180.0, 20.0), (PenPaths.DocPath(l).Nodes[1].X, PenPaths.DocPath(l).Nodes[1].Y));
        using var r = new Renderer();
        using var bmp = r.RenderBitmap(d);
        // The new edge from (180, 20) to (20, 100) passes x 150 at y 35, so (150, 25) lies inside
        // the triangle. At x 60 the edge is at y 80, so (60, 90) lies outside.
        Assert.Equal(SKColors.Red, bmp.GetPixel(150, 25));           // novy roh je vyplneny
        Assert.Equal(SKColors.Black, bmp.GetPixel(60, 90));
    }

    [Fact]
    public void DraggingANodeOfAScaledPathKeepsTheOutlineWidth()
    {
        var d = Editing.CreateDocument("Pero", 200, 200, "#000000");
        var path = PenPaths.Create("Stvorec");
        path.Nodes.AddRange([PathNode.Corner(40, 40), PathNode.Corner(100, 40), PathNode.Corner(100, 100), PathNode.Corner(40, 100)]);
        path.Closed = true;
        var l = PenPaths.ToShapeLayer(path, "#FF0000", "#FFFFFF", 8);
        (l.ScaleX, l.ScaleY) = (1.5, 1.5);                            // horna hrana y 25, obrys 12 px: y 19..31
        d.Layers.Add(l);
        using var r = new Renderer();
        SKColor At() { using var b = r.RenderBitmap(d); return b.GetPixel(70, 20); }
        Assert.Equal(SKColors.White, At());
        // If the move dropped the 1.5 scale from the stroke, the 8 px outline would only cover y
        // 21..29 and miss the sampled pixel at y 20.
        PenPaths.MoveNode(d, l, 2, 150, 150);                        // horna hrana sa nehybe
        Assert.Equal(SKColors.White, At());
    }

    [Fact]
    public void TextWithWindowsLineBreaksMeasuresAndRendersAsWithNewlines()
    {
        SKBitmap Render(string text, out Layer l)
        {
            var d = Editing.CreateDocument("T", 200, 120, "#000000");
            l = Editing.AddTextLayer(d, text, 40);
            using var r = new Renderer();
            return r.RenderBitmap(d);
        }
        using var crlf = Render("Ab\r\nAb", out var a);             // TextBox s AcceptsReturn vklada \r\n
        using var lf = Render("Ab\nAb", out var b);
        // Both layers must measure the same and render to identical bytes.
        Assert.Equal((b.Width, b.Height), (a.Width, a.Height));
        Assert.Equal(lf.Bytes, crlf.Bytes);
    }

    [Fact]
    public void PixelEditIsUndoneAndRedoneThroughTheSession()
    {
        var s = new Session(Editing.CreateDocument("U", 40, 40, "transparent"));
        using (var red = Fill(40, 40, SKColors.Red)) s.AddBitmapLayer(red, "Vrstva", false);
        var l = s.Doc.Layers[0];
        using (var b = Pixels.Load(s.Doc, l)!)
        {
            Pixels.Brush(b, [new SKPoint3(20, 20, 1)], 10, 0, 1, SKColors.Blue);
            // The brush edit becomes undoable only when the changed bitmap goes back to the
            // session under a label.
            s.SetLayerBitmap("Stetec", l.Id, b);
        }
        using var r = new Renderer();
        SKColor At() { using var v = r.RenderBitmap(s.Doc); return v.GetPixel(20, 20); }
        Assert.Equal(SKColors.Blue, At());
        Assert.True(s.Undo());
        Assert.Equal(SKColors.Red, At());
        Assert.True(s.Redo());
        Assert.Equal(SKColors.Blue, At());
    }
}
