/*
 * Cuts the main subject out of a photo with the U2-Net ONNX model and saves it as a PNG with a
 * transparent background. RemoveAsync awaits the model download, then on a worker thread loads the
 * image upright and size-limited via LoadOriented and packs it into a 320x320 normalized tensor.
 * Inference produces a grayscale mask, which is stretched back to the loaded size, turned into
 * alpha, optionally cropped to the visible region plus a margin, and saved. Result reports the
 * saved path, final size and whether cropping happened.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace VelbeVel.Media;

/// <summary>Vycucne objekt z fotky (U2-Net): RGBA PNG s priehladnym pozadim, orezane na obsah. Model sa stiahne raz.</summary>
public static class BackgroundRemover
{
    public const string ModelName = "u2net.onnx";
    private const int Side = 320;

    public static string ModelPath => Path.Combine(Captions.ModelsDir, ModelName);
    /// <summary>
    /// An existing file of 100,000,000 bytes or less still reports false.
    /// </summary>
    public static bool ModelReady => File.Exists(ModelPath) && new FileInfo(ModelPath).Length > 100_000_000;

    public static Task EnsureModelAsync(IProgress<(double pct, string what)>? progress, CancellationToken ct = default)
        => ModelCatalog.EnsureAsync(ModelCatalog.U2Net, progress, ct);

    /// <summary>maxSide limituje velkost vstupu/vystupu (retina screenshot byva 3-4Kx2K = pomale+vela pamate).
    /// cropToContent: false nastavi canvas na povodnu velkost (napr. pre animacny canvas).</summary>
    public static async Task<Result> RemoveAsync(string inputPath, string outPng, IProgress<(double pct, string what)>? progress = null,
        CancellationToken ct = default, int maxSide = 1600, bool cropToContent = true)
    {
        await EnsureModelAsync(progress, ct);

        return await Task.Run(() =>
        {
            progress?.Report((0.1, "Citam fotku"));
            using var src = LoadOriented(inputPath, maxSide) ?? throw new InvalidOperationException("Obrazok sa neda precitat.");
            // The image is squashed to 320x320 whatever its aspect ratio; stretching the mask back
            // to the source size later undoes that distortion.
            using var resized = src.Resize(new SKImageInfo(Side, Side, SKColorType.Bgra8888, SKAlphaType.Unpremul), SKFilterQuality.Medium);

            // U2-Net: vstup 1x3x320x320, normalizacia z ImageNet (RGB).
            var input = new DenseTensor<float>(new[] { 1, 3, Side, Side });
            float[] mean = { 0.485f, 0.456f, 0.406f }, std = { 0.229f, 0.224f, 0.225f };
            unsafe
            {
                var px = (byte*)resized.GetPixels();
                for (int y = 0; y < Side; y++)
                    for (int x = 0; x < Side; x++)
                    {
                        // Bgra8888 stores bytes as B,G,R,A, so offset +2 feeds channel 0 (red), +1
                        // green and +0 blue, matching the RGB order of mean and std.
                        int i = (y * Side + x) * 4; // BGRA
                        input[0, 0, y, x] = (px[i + 2] / 255f - mean[0]) / std[0];
                        input[0, 1, y, x] = (px[i + 1] / 255f - mean[1]) / std[1];
                        input[0, 2, y, x] = (px[i] / 255f - mean[2]) / std[2];
                    }
            }

            progress?.Report((0.3, "Segmentujem (U2-Net)"));
            // Each call builds a new session from ModelPath and feeds the tensor to the model's
            // first declared input.
            using var session = new InferenceSession(ModelPath);
            var inputName = session.InputMetadata.Keys.First();
            using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) });
            // The first output is read as one channel at [0,0,y,x]; higher values end up more
            // opaque.
            var outT = results.First().AsTensor<float>();

            // min-max normalizacia + threshold do alfa masky.
            float minV = float.MaxValue, maxV = float.MinValue;
            for (int y = 0; y < Side; y++) for (int x = 0; x < Side; x++) { var v = outT[0, 0, y, x]; if (v < minV) minV = v; if (v > maxV) maxV = v; }
            // If every output value is equal, range becomes 1e-6 instead of zero, so every mask
            // byte is 0 and the whole image turns transparent without a crop.
            float range = Math.Max(1e-6f, maxV - minV);
            using var mask = new SKBitmap(Side, Side, SKColorType.Gray8, SKAlphaType.Opaque);
            unsafe
            {
                var mp = (byte*)mask.GetPixels();
                for (int y = 0; y < Side; y++)
                    for (int x = 0; x < Side; x++)
                        mp[y * Side + x] = (byte)Math.Clamp((outT[0, 0, y, x] - minV) / range * 255f, 0, 255);
            }

            // maska naspat na povodnu velkost, potom aplikuj na origin (== najhladsie, bez haloov z 320px).
            using var maskBig = mask.Resize(new SKImageInfo(src.Width, src.Height, SKColorType.Gray8, SKAlphaType.Opaque), SKFilterQuality.High);
            progress?.Report((0.8, "Vyrezavam"));
            using var outBmp = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            int minX = src.Width, maxX = -1, minY = src.Height, maxY = -1;
            unsafe
            {
                byte* s = (byte*)src.GetPixels(), m = (byte*)maskBig.GetPixels(), d = (byte*)outBmp.GetPixels();
                for (int y = 0; y < src.Height; y++)
                    for (int x = 0; x < src.Width; x++)
                    {
                        int i = (y * src.Width + x) * 4;
                        // Linear ramp between 30% and 70% of the mask: a mask byte of 76 or less
                        // gives alpha 0, 179 or more gives 255, and 128 gives (0.502-0.30)/0.40 =
                        // 0.505, about 129.
                        float a = Math.Clamp((m[y * src.Width + x] / 255f - 0.30f) / 0.40f, 0f, 1f);
                        d[i] = s[i]; d[i + 1] = s[i + 1]; d[i + 2] = s[i + 2];
                        d[i + 3] = (byte)Math.Round(a * 255);
                        // Only alpha above 8 widens the bounding box; if no pixel qualifies, maxX
                        // stays -1 and cropping is skipped.
                        if (d[i + 3] > 8) { if (x < minX) minX = x; if (x > maxX) maxX = x; if (y < minY) minY = y; if (y > maxY) maxY = y; }
                    }
            }

            SKBitmap final = outBmp;
            bool cropped = false;
            if (cropToContent && maxX >= minX && maxY >= minY)
            {
                // Margin is 1% of the longer side but at least 2 pixels; for 1600x1200 that is 16
                // pixels, clamped to the image edges below.
                int pad = Math.Max(2, (int)(Math.Max(src.Width, src.Height) * 0.01));
                int cx = Math.Max(0, minX - pad), cy = Math.Max(0, minY - pad);
                int cw = Math.Min(src.Width, maxX + 1 + pad) - cx, ch = Math.Min(src.Height, maxY + 1 + pad) - cy;
                // When the padded box already covers the whole image, outBmp is saved as is and
                // Cropped stays false.
                if (cx != 0 || cy != 0 || cw != src.Width || ch != src.Height)
                {
                    var subset = new SKBitmap(cw, ch, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                    outBmp.ExtractSubset(subset, new SKRectI(cx, cy, cx + cw, cy + ch));
                    // Copy gives final its own pixels, so it stays valid after subset and outBmp
                    // are disposed.
                    final = subset.Copy();
                    subset.Dispose();
                    cropped = true;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outPng)!);
            using (var img = SKImage.FromBitmap(final))
            using (var data = img.Encode(SKEncodedImageFormat.Png, 100))
            using (var fs = File.Create(outPng)) data.SaveTo(fs);
            var outcome = new Result(outPng, final.Width, final.Height, cropped);
            // final is either outBmp, which its using disposes, or the cropped copy owned here.
            if (!ReferenceEquals(final, outBmp)) final.Dispose();
            progress?.Report((1, "Hotovo"));
            return outcome;
        }, ct);
    }

    /// <summary>Fotky sa otacaju v Skii len cez metadata (EXIF) -> bez toho je screenshot/foto portretu polezeny.
    /// Orient aj s limitovanim zmensenim (bounded mem) narovnane.</summary>
    private static SKBitmap? LoadOriented(string path, int maxSide)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return null;
        var info = codec.Info;
        var decoded = new SKBitmap(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // A failed or incomplete decode returns null, which RemoveAsync turns into
        // InvalidOperationException.
        if (codec.GetPixels(decoded.Info, decoded.GetPixels()) != SKCodecResult.Success) { decoded.Dispose(); return null; }  // SKCodecResult, nie bool
        // Only the three pure rotations are handled; mirrored and any other origins are drawn
        // unrotated.
        var src = codec.EncodedOrigin switch
        {
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };
        int w = (src == 90 || src == 270) ? decoded.Height : decoded.Width;
        int h = (src == 90 || src == 270) ? decoded.Width : decoded.Height;
        // Scale is capped at 1, so only shrinking happens: a 4000x3000 RightTop photo gives
        // w=3000, h=4000, scale 0.4 and a 1200x1600 result.
        float scale = Math.Min(1f, (float)maxSide / Math.Max(w, h));
        var rot = new SKBitmap((int)(w * scale), (int)(h * scale), SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(rot);
        canvas.Clear(SKColors.Transparent);
        // Transforms apply to the drawing in reverse order: the bitmap's center moves to the
        // origin, is rotated, moved to the upright center, then scaled.
        canvas.Scale(scale);
        canvas.Translate(w / 2f, h / 2f);
        canvas.RotateDegrees(src);
        canvas.Translate(-decoded.Width / 2f, -decoded.Height / 2f);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(decoded, 0, 0, paint);
        decoded.Dispose();
        return rot;
    }

    public sealed record Result(string Path, int Width, int Height, bool Cropped);
}
