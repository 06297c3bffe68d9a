/*
 * Covers the image helpers. Keying finds the border color of a bitmap and removes it on the CPU,
 * and Begin, End and MaskPath cut drawing to a shape. LutAssets loads a colour LUT from a .cube
 * file or a PNG strip and applies it. ScreenRecorder builds ffmpeg capture arguments. The checks
 * read single pixels, path bounds and exact argument strings.
 */
using SkiaSharp;
using VelbeVel.Core;
using VelbeVel.Media;
using static VelbeVel.Tests.Media.TestMedia;

namespace VelbeVel.Tests.Media;

public class ImageTests
{
    [Fact]
    public void KeyingDetectsGreenBorderAndKeysItOut()
    {
        using var img = SKBitmap.Decode(Image);                 // zeleny okraj, ruzovy stred
        var k = Keying.AutoDetect(img)!;
        // Either 0xFE or 0xFF green is accepted for the detected key color.
        Assert.Matches("#00F[EF]00", k.Color);
        using var keyed = Keying.Apply(img, k);
        // The border pixel at (5, 5) becomes fully transparent.
        Assert.Equal(0, keyed.GetPixel(5, 5).Alpha);
        // The pink centre stays opaque and keeps its color.
        Assert.True(keyed.GetPixel(80, 45) is { Alpha: 255, Red: > 240, Green: < 60 });
        using var grey = new SKBitmap(64, 64); grey.Erase(SKColors.Gray);
        // A uniform gray bitmap gives no key.
        Assert.Null(Keying.AutoDetect(grey));
        // SkSL s "half4 main(half4)" Skia 2.88 neprelozi: null + Error, Compositor ide cez CPU Apply
        Assert.Null(Keying.Filter(k));
        Assert.NotNull(Keying.Error);
    }

    [Fact]
    public void MaskKeepsContentOnlyInsideShape()
    {
        var box = new SKRect(0, 0, 100, 100);
        // A full-size circle keeps the centre and loses the corner. A half-size inverted ellipse
        // does the opposite.
        foreach (var (mask, center, corner) in new[] {
            (new Mask { Shape = "circle", Width = 1, Height = 1, Feather = 0 }, 255, 0),
            (new Mask { Shape = "ellipse", Width = 0.5, Height = 0.5, Feather = 0, Invert = true }, 0, 255) })
        {
            using var bmp = new SKBitmap(100, 100);
            using (var c = new SKCanvas(bmp))
            {
                c.Clear(SKColors.Transparent);
                // Begin returns true when the shape applies, and only drawing between Begin and
                // End is limited to the mask.
                Assert.True(Keying.Begin(c, mask, box));
                c.DrawColor(SKColors.Blue);
                Keying.End(c, mask, box);
            }
            Assert.Equal((center, corner), (bmp.GetPixel(50, 50).Alpha, bmp.GetPixel(3, 3).Alpha));
        }
        // X = 0.25 is the centre of the rect, not its left edge. The rect is 50 wide and 100 tall,
        // centred on (25, 50).
        using var path = Keying.MaskPath(new Mask { Shape = "rect", X = 0.25, Width = 0.5, Height = 1, RotationDeg = 90 }, box);
        Assert.Equal(new SKRectI(-25, 25, 75, 75), SKRectI.Round(path.Bounds));   // 50x100 okolo (25, 50) otocene o 90°
        // Shape "none" returns false and never touches the null canvas.
        Assert.False(Keying.Begin(null!, new Mask { Shape = "none" }, box));
    }

    [Fact]
    public void LutAssetsLoadCubeAndPngStripAndApply()
    {
        // invertujuca LUT n=2 ako .cube (red najrychlejsie) aj ako PNG pas 4x2 (x = modra*2 + cervena, y = zelena)
        var cube = Temp("invert.cube");
        File.WriteAllText(cube, "LUT_3D_SIZE 2\n" + string.Concat(
            from b in new[] { 0, 1 } from g in new[] { 0, 1 } from r in new[] { 0, 1 } select $"{1 - r} {1 - g} {1 - b}\n"));
        var png = Temp("invert.png");
        using (var strip = new SKBitmap(4, 2))
        {
            for (int x = 0; x < 4; x++) for (int y = 0; y < 2; y++)
                strip.SetPixel(x, y, new SKColor((byte)(255 - 255 * (x % 2)), (byte)(255 - 255 * y), (byte)(255 - 255 * (x / 2))));
            using var f = File.Create(png); strip.Encode(f, SKEncodedImageFormat.Png, 100);
        }
        using var src = new SKBitmap(2, 1); src.SetPixel(0, 0, new SKColor(255, 0, 0)); src.SetPixel(1, 0, new SKColor(0, 255, 255));
        foreach (var id in new[] { "custom:" + cube, "custom:" + png })
        {
            using var o = LutAssets.Apply(src, LutAssets.Get(id)!, 1, null);
            // Both formats must invert the colors: red becomes cyan and cyan becomes red.
            Assert.Equal((new SKColor(0, 255, 255), new SKColor(255, 0, 0)), (o.GetPixel(0, 0), o.GetPixel(1, 0)));
        }
        // A file that does not exist gives null.
        Assert.Null(LutAssets.Get("custom:" + Temp("ziadna.cube")));
    }

    [Fact]
    public void ScreenRecorderArgsGrabEvenRegionOrWindow()
    {
        var o = new ScreenRecorder.Options { Target = new("Monitor", "screen", 10, 20, 1365, 767), Fps = 25, DrawMouse = false };
        // The odd 1365x767 region is reduced to the even 1364x766 while the offsets pass through
        // unchanged. Passing false selects libx264.
        Assert.Equal("-hide_banner -y -thread_queue_size 512 -f gdigrab -framerate 25 -draw_mouse 0 -offset_x 10 -offset_y 20 " +
            "-video_size 1364x766 -i desktop -vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p\" -c:v libx264 -preset ultrafast -crf 23 -r 25 -an \"o.mp4\"",
            ScreenRecorder.VideoArgs(o, "o.mp4", false));
        o.Target = new("Okno", "window", 0, 0, 800, 600, "Moje \"okno\""); o.Camera = "Cam";
        var a = ScreenRecorder.VideoArgs(o, "o.mp4", true);
        // A window target is captured by its title with the quotes escaped, and a camera adds a
        // second dshow input.
        Assert.Contains("-i \"title=Moje \\\"okno\\\"\" -thread_queue_size 512 -f dshow -i video=\"Cam\" -filter_complex", a);
        // The camera is overlaid 24 px from the bottom-right corner. Passing true selects
        // h264_nvenc.
        Assert.Contains("overlay=W-w-24:H-h-24,format=yuv420p[v]\" -map \"[v]\" -c:v h264_nvenc", a);
    }
}
