using VelbeVel.Core.Scenes;

namespace VelbeVel.Media;

/// <summary>Lahka analyza obsahu pre rozhodovacie jadro: nizky raw-video prud (0,4 s) - pohyb + tazisko detailu.
/// Zdielane FrameDiff/FocusOfFrame zije v Core/Scenes/SceneScorer.</summary>
public static class SceneAnalyzer
{
    /// <summary>Vzorky zo zadaneho useku. fromUs/toUs = 0, keby to chceme cele.</summary>
    public static async Task<List<Sample>> AnalyzeAsync(string path, long fromUs, long toUs, CancellationToken ct = default)
    {
        // Frames are downscaled to 64x36 rgb24, 6912 bytes each.
        const int w = 64, h = 36;
        const double fps = 2.5;                      // 0,4 s medzi vzorkami
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        // Seeking is placed before -i and duration after it, so -t counts from the seek point;
        // zero values omit both and analyse the whole file.
        var ss = fromUs > 0 ? $"-ss {(fromUs / 1e6).ToString("0.###", ic)} " : "";
        var dur = toUs > fromUs ? $"-t {((toUs - fromUs) / 1e6).ToString("0.###", ic)} " : "";
        var raw = await FFmpeg.RawVideoAsync(
            $"-hide_banner -v error {ss}-i \"{path}\" {dur}-vf \"fps={fps.ToString("0.###", ic)},scale={w}:{h}:flags=area\" -pix_fmt rgb24 -f rawvideo -", ct);
        return Samples(raw, w, h, fromUs);
    }

    /// <summary>Cista logika nad rgb24 ramami - testovatelna bez ffmpegu.</summary>
    static List<Sample> Samples(byte[] raw, int w, int h, long fromUs)
    {
        // A trailing incomplete frame is ignored by the integer division.
        int frame = w * h * 3, n = raw.Length / frame;
        var outS = new List<Sample>(n);
        for (int i = 0; i < n; i++)
        {
            var cur = new ReadOnlySpan<byte>(raw, i * frame, frame);
            // The first sample has no predecessor, so its motion is 0.
            double diff = i == 0 ? 0 : SceneScorer.FrameDiff(new ReadOnlySpan<byte>(raw, (i - 1) * frame, frame), cur);
            (double x, double y) = SceneScorer.FocusOfFrame(cur, w, h);
            // Timestamps assume exactly 2.5 fps: sample i sits at fromUs + i * 400 ms, e.g. the
            // fourth at fromUs + 1.2 s.
            outS.Add(new Sample(fromUs + i * 400_000L, diff, x, y));
        }
        return outS;
    }
}
