/*
 * Turns a project's audio into timed caption text with a Whisper model, and can turn that text
 * into text clips. TranscribeAsync first makes sure the model file chosen by the shared ModelSize
 * field is present. It then renders a snapshot of the project through AudioMixer and reduces the
 * audio to one mono sample per three frames. That audio is streamed through a Whisper processor,
 * and Split cuts the raw segments into short timed chunks. ToClips is a separate step that callers
 * run on the result.
 */
using VelbeVel.Core;
using Whisper.net;
using Whisper.net.Ggml;

namespace VelbeVel.Media;

public static class Captions
{
    public static string ModelsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeVel", "models");
    public static string ModelName => $"ggml-{ModelSize}.bin";
    public static string ModelPath => Path.Combine(ModelsDir, ModelName);
    /// <summary>
    /// The model counts as ready only when the file exists and is larger than 100,000,000 bytes, so
    /// a smaller file at that path is reported as not ready.
    /// </summary>
    public static bool ModelReady => File.Exists(ModelPath) && new FileInfo(ModelPath).Length > 100_000_000;

    public static bool ModelReadyFor(string size)
        => File.Exists(Path.Combine(ModelsDir, $"ggml-{size}.bin"))
        && new FileInfo(Path.Combine(ModelsDir, $"ggml-{size}.bin")).Length > 100_000_000;

    /// <summary>
    /// The medium catalog entry is used only when ModelSize is exactly "medium"; any other value
    /// gets the small entry.
    /// </summary>
    public static Task EnsureModelAsync(IProgress<(double frac, string stav)>? progress, CancellationToken ct = default)
        => ModelCatalog.EnsureAsync(ModelSize == "medium" ? ModelCatalog.WhisperMedium : ModelCatalog.WhisperSmall, progress, ct);

    /// <summary>
    /// ModelName, ModelPath, ModelReady and EnsureModelAsync all read this field when called, so
    /// changing it redirects every one of them.
    /// </summary>
    public static string ModelSize = "small";

    /// <summary>
    /// The "auto" code makes TranscribeAsync switch on Whisper language detection instead of a
    /// fixed language.
    /// </summary>
    public static readonly (string Kod, string Nazov)[] Languages =
    [ ("sk", "Slovencina"), ("cs", "Cestina"), ("en", "Anglictina"), ("de", "Nemcina"),
      ("hu", "Madarcina"), ("pl", "Polstina"), ("auto", "Rozpoznat") ];

    /// Prepise cisty dialog do titulkov (timestampy v uzivatelskom case).
    public static async Task<List<CaptionSegment>> TranscribeAsync(
        Project project, string language, bool onlyVoice,
        IProgress<(double frac, string stav)>? progress = null, CancellationToken ct = default,
        bool translateToEnglish = false)
    {
        await EnsureModelAsync(progress, ct);
        var p = Editing.Snapshot(project);
        // VoiceOnly changes the snapshot p, not the project passed in.
        if (onlyVoice) VoiceOnly(p);
        long trvanie = p.DurationUs;
        // A zero or negative duration returns an empty list without running Whisper, but only
        // after the model has been ensured.
        if (trvanie <= 0) return [];

        // render celeho mixu do 16 kHz mono
        progress?.Report((0, "Pripravujem zvuk"));
        // Number of stereo frames at the mixer rate; for example, at 48000 frames per second, 2.5
        // s gives 120000 frames and a buffer of 40001 mono samples.
        long n48 = (long)Math.Round(trvanie / 1_000_000.0 * AudioMixer.Rate);
        var s16 = new float[n48 / 3 + 1];
        {
            using var mix = new AudioMixer(p);
            await Task.WhenAll(mix.Prepare()).ConfigureAwait(false);
            // Holds 48000 interleaved stereo frames, the most that one Render call at 53 asks for.
            var blok = new float[96000];
            // The accumulator and its counter persist across blocks, so a group of three frames
            // can span two Render calls.
            long pozicia = 0; int idx = 0; float akum = 0; int pocet = 0;
            while (pozicia < n48)
            {
                ct.ThrowIfCancellationRequested();
                int pocet48 = (int)Math.Min(48000, n48 - pozicia);
                mix.Render(pozicia * 1_000_000 / AudioMixer.Rate, pocet48, blok);
                for (int i = 0; i < pocet48; i++)
                {
                    akum += (blok[i * 2] + blok[i * 2 + 1]) * 0.5f;
                    // Every third frame stores the group's average, and idx is bounds-checked
                    // against the +1 sized buffer; a final group of fewer than three frames is
                    // dropped.
                    if (++pocet == 3) { if (idx < s16.Length) s16[idx++] = akum / 3; akum = 0; pocet = 0; }
                }
                pozicia += pocet48;
                // Audio preparation fills the progress range from 0.02 to 0.2.
                progress?.Report((0.02 + 0.18 * pozicia / n48, "Pripravujem zvuk"));
            }
        }

        // rozpoznavanie
        progress?.Report((0.2, "Rozpoznavam rec (Whisper)"));
        var vysledok = new List<CaptionSegment>();
        await Task.Run(async () =>
        {
            using var tovarne = WhisperFactory.FromPath(ModelPath);
            var builder = tovarne.CreateBuilder()
                .WithThreads(Math.Max(2, Environment.ProcessorCount - 1));
            builder = language == "auto" ? builder.WithLanguageDetection() : builder.WithLanguage(language);
            if (translateToEnglish) builder = builder.WithTranslate();
            using var processor = builder.Build();
            double celkovoSek = trvanie / 1_000_000.0;
            await foreach (var seg in processor.ProcessAsync(s16, ct))
            {
                var text = seg.Text.Trim();
                // Segments that are empty after trimming are skipped.
                if (text.Length == 0) continue;
                vysledok.Add(new CaptionSegment((long)(seg.Start.TotalSeconds * 1_000_000), (long)(seg.End.TotalSeconds * 1_000_000), text));
                // Recognition fills the progress range from 0.2 to 0.98, based on how far the
                // segment end lies into the total duration; the duration is floored at 1 s.
                progress?.Report((0.2 + 0.78 * Math.Min(1, seg.End.TotalSeconds / Math.Max(1, celkovoSek)),
                    $"Rozpoznavam rec: {text[..Math.Min(40, text.Length)]}"));
            }
        }, ct);

        // The count reported here is taken before Split, so it can differ from the number of
        // segments returned.
        progress?.Report((1, $"Hotovo: {vysledok.Count} titulkov"));
        return Split(vysledok, trvanie);
    }

    /// Rozdeli dlhe segmenty (>10 slov alebo >7 s) na kratke titulky; casy
    /// proporcionalne k poctu znakov.
    private static List<CaptionSegment> Split(List<CaptionSegment> segs, long endUs)
    {
        var vysledok = new List<CaptionSegment>();
        foreach (var s in segs)
        {
            // The start is clamped to 0, and the end is pushed to at least 0.4 s after the start
            // but kept within endUs; a 2.0–2.1 s segment becomes 2.0–2.4 s.
            long start = Math.Max(0, s.StartUs), end = Math.Min(endUs, Math.Max(s.EndUs, start + 400_000));
            if (start >= endUs) continue;
            var slova = s.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Short segments keep their original text; only split segments are rebuilt from words
            // joined by single spaces.
            if (slova.Length <= 10 && end - start <= 7_000_000) { vysledok.Add(new CaptionSegment(start, end, s.Text)); continue; }
            // max ~45 znakov (~ 2 riadky)
            var chunky = new List<string>();
            var akt = new List<string>();
            foreach (var w in slova)
            {
                akt.Add(w);
                // A chunk closes once its word lengths plus one per word reach 45, or at a word
                // ending in '.', '?' or '!'; for example, "Hello there." closes at once.
                if (akt.Sum(x => x.Length + 1) >= 45 || w.EndsWith('.') || w.EndsWith('?') || w.EndsWith('!'))
                { chunky.Add(string.Join(' ', akt)); akt.Clear(); }
            }
            if (akt.Count > 0) chunky.Add(string.Join(' ', akt));
            int celkovo = chunky.Sum(x => x.Length), ostava = chunky.Count;
            long c = start;
            foreach (var ch in chunky)
            {
                // The time left is shared in proportion to the characters left. For example, 6 s
                // split into chunks of 30 and 15 characters gives 4 s and 2 s. The 0.4 s minimum
                // shrinks to an equal share of the time left, so later chunks still start before
                // end; the last one is clamped to end.
                long t = Math.Max(Math.Min(400_000, (end - c) / ostava--), (long)((end - c) * (double)ch.Length / Math.Max(1, celkovo)));
                celkovo -= ch.Length;
                vysledok.Add(new CaptionSegment(c, Math.Min(end, c + t), ch));
                c += t;
            }
        }
        return vysledok;
    }

    /// Z titulkov spravi textove klipy na video vrstve (mozu byt upravovane).
    public static List<Clip> ToClips(List<CaptionSegment> segments, long endUs, bool karaoke = false)
    {
        var clipy = new List<Clip>();
        foreach (var s in segments)
        {
            if (s.StartUs >= endUs) continue;
            // The end is clamped to endUs but the duration is floored at 0.4 s, so a clip starting
            // at 9.9 s with endUs at 10 s runs to 10.3 s.
            var c = Editing.MakeTextClip(s.StartUs, Math.Max(400_000, Math.Min(s.EndUs, endUs) - s.StartUs));
            c.Text = s.Text;
            c.FontSizePx = 56;
            c.Y = 0.86;
            c.BackgroundColor = "#000000AA";
            c.StrokeWidthPx = 0;
            c.StrokeColor = null;
            c.AnimationIn = karaoke ? "karaoke" : "none";
            c.AnimationOut = null;
            clipy.Add(c);
        }
        return clipy;
    }

    // ---- Ziskat cisty dialog (ducking) ----

    private static void VoiceOnly(Project p)
    {
        var audio = p.Track("audio");
        if (!audio.Clips.Any(c => c.Ducking)) return; // bez ducking domnienky nie je cim oddelit reC od hudby
        // Video and overlay clips are muted, and every audio clip without Ducking is removed, so
        // only ducking-flagged clips reach the mix.
        foreach (var c in p.Track("video").Clips) c.Muted = true;
        foreach (var c in p.TrackOf("overlay")?.Clips ?? []) c.Muted = true;
        audio.Clips.RemoveAll(c => !c.Ducking);
    }
}
