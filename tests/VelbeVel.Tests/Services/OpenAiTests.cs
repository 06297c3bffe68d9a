/*
 * A 64 × 32 red picture with a blue left quarter is encoded as PNG and sent to DescribeAsync with
 * a key. The local server answers with the expected description and tags, and a blank key is
 * refused with InvalidOperationException.
 */
using SkiaSharp;
using VelbeVel.Services;

namespace VelbeVel.Tests.Services;

[Collection("services")]
public class OpenAiTests
{
    [Fact]
    public async Task DescriptionAndTagsComeFromThePictureAndAnEmptyKeyIsRefused()
    {
        await Stand.Url;
        using var b = new SKBitmap(64, 32);
        b.Erase(SKColors.Red);
        // 16 of 64 columns are blue, which is one quarter, and the rest stays red.
        using (var c = new SKCanvas(b)) c.DrawRect(0, 0, 16, 32, new SKPaint { Color = SKColors.Blue });   // stvrtina modra
        var png = b.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        var (description, tags) = await OpenAi.DescribeAsync("sk-vlastny", png);
        Assert.Equal("Obrazok 64 x 32 px, prevazne cervena a modra farba.", description);
        Assert.Equal(["cervena", "modra", "na sirku"], tags);
        // A key made of whitespace counts as empty.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => OpenAi.DescribeAsync(" ", png));
        Assert.Equal("Zadaj vlastny OpenAI kluc v Nastaveniach.", e.Message);
    }
}
