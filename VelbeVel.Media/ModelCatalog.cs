/*
 * Keeps a fixed list of model files, their expected and minimum sizes and their download sources,
 * and manages their presence on disk. Ready treats a model as installed when its file exists and
 * reaches MinBytes. EnsureAsync downloads a missing model into a ".part" file, first from the
 * mirror and then from the origin, and moves it into place only after the size check. Import
 * installs a user-supplied file after the same size check, and Remove deletes the file.
 */
namespace VelbeVel.Media;

/// <summary>Registrovane modely: co su, kde su a odkial sa pripadne stiahnu (zrkadlo + povodny zdroj).
/// Cesta k suboru je jedna pravda - vsetky appky maju modely v %LOCALAPPDATA%\VelbeVel\models a sdielaju ich.</summary>
public static class ModelCatalog
{
    /// <summary>Zrkadlo: ModelCatalog.Mirror + polozka.File.</summary>
    public static string Mirror { get; set; } = Environment.GetEnvironmentVariable("VELBEVEL_MODEL_MIRROR") ?? "https://models.example/downloads/velbevel/models/";

    /// <summary>
    /// Bytes is the nominal size shown to users and used as a progress total when the server gives
    /// no length; MinBytes is the smallest file accepted as complete. WhisperMedium is the only
    /// entry with InBundle false.
    /// </summary>
    public sealed record Model(string Id, string File, string Name, string Purpose, string Apps,
        long Bytes, long MinBytes, string Origin, bool InBundle = true);

    public static readonly Model WhisperSmall = new("whisper-small", "ggml-small.bin",
        "Whisper small", "Automaticke titulky a prepis reci (slovencina, cestina, anglictina...)",
        "VelbeVel", 487_601_967, 100_000_000,
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin");
    public static readonly Model WhisperMedium = new("whisper-medium", "ggml-medium.bin",
        "Whisper medium", "Presnejsie titulky (pomalsie, 1,5 GB)",
        "VelbeVel", 1_533_763_059, 1_000_000_000,
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-medium.bin", false);
    public static readonly Model U2Net = new("u2net", "u2net.onnx",
        "U2-Net", "Odstranenie pozadia, nalepky z fotky, vyber predmetu, e-shop davka",
        "VelbeVel, PhotoCore", 175_997_641, 100_000_000,
        "https://github.com/danielgatis/rembg/releases/download/v0.0.0/u2net.onnx");
    public static readonly Model SegFormer = new("segformer", "segformer-ade-b0.onnx",
        "SegFormer", "Vyber oblohy, osob, zelene, vody, budov...",
        "PhotoCore", 15_335_446, 10_000_000,
        "https://huggingface.co/Xenova/segformer-b0-finetuned-ade-512-512/resolve/main/onnx/model.onnx");
    public static readonly Model Swin2SR = new("swin2sr", "swin2sr-x4.onnx",
        "Swin2SR x4", "Zvacsenie a vylepsenie fotky (2x / 4x)",
        "PhotoCore", 21_438_622, 15_000_000,
        "https://huggingface.co/Xenova/swin2SR-realworld-sr-x4-64-bsrgan-psnr/resolve/main/onnx/model_quantized.onnx");
    public static readonly Model LaMa = new("lama", "lama_fp32.onnx",
        "LaMa", "Odstranenie objektu z fotky (inteligentne doplnenie)",
        "PhotoCore", 208_044_816, 150_000_000,
        "https://huggingface.co/Carve/LaMa-ONNX/resolve/main/lama_fp32.onnx");

    /// <summary>
    /// Find returns the first match in this order.
    /// </summary>
    public static readonly Model[] All = { WhisperSmall, U2Net, SegFormer, Swin2SR, LaMa, WhisperMedium };

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeVel", "models");

    public static string PathOf(Model m) => Path.Combine(Dir, m.File);
    /// <summary>
    /// Size, not just existence, decides readiness: a 50 MB ggml-small.bin is below 100_000_000 and
    /// counts as missing.
    /// </summary>
    public static bool Ready(Model m) => File.Exists(PathOf(m)) && new FileInfo(PathOf(m)).Length >= m.MinBytes;
    /// <summary>
    /// Id is matched case-sensitively, the file name case-insensitively.
    /// </summary>
    public static Model? Find(string idOrFile) => All.FirstOrDefault(m =>
        m.Id == idOrFile || m.File.Equals(idOrFile, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses decimal units; 487_601_967 shows as "487 MB", 500_000 as "1 MB", and 1_533_763_059 as
    /// "1.5 GB" with the current culture's decimal separator.
    /// </summary>
    public static string Mb(long bytes) => bytes < 1_000_000_000 ? $"{Math.Max(1, bytes / 1_000_000)} MB" : $"{bytes / 1e9:0.0} GB";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };

    /// <summary>Zabezpeci model - ak nie je, stiahne (najprv zrkadlo, potom povodny zdroj).</summary>
    public static async Task EnsureAsync(Model m, IProgress<(double p, string stage)>? progress = null,
        CancellationToken ct = default)
    {
        if (Ready(m)) return;
        Directory.CreateDirectory(Dir);
        // Writing to a side file keeps a half-downloaded model from ever sitting at the real path.
        var tmp = PathOf(m) + ".part";
        Exception? last = null;
        // The mirror URL is Mirror concatenated with the file name, so Mirror must end with a path
        // separator.
        foreach (var url in new[] { Mirror + m.File, m.Origin })
        {
            try
            {
                progress?.Report((0, $"Stahujem model {m.Name} ({Mb(m.Bytes)}) - len raz"));
                // Reading only headers first lets the body be streamed to disk instead of buffered
                // in memory.
                using var res = await Http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)res.StatusCode}");
                // Falls back to the catalog size when the server omits Content-Length.
                long total = res.Content.Headers.ContentLength ?? m.Bytes, done = 0;
                await using var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using (var dst = File.Create(tmp))
                {
                    var buf = new byte[1 << 20]; int n; var lastPct = -1;
                    while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                        done += n;
                        // Reports only when the integer percent changes, so a download emits at
                        // most about a hundred updates; the MB figure uses 1 << 20 bytes.
                        int pct = total > 0 ? (int)(done * 100 / total) : 0;
                        if (pct != lastPct) { lastPct = pct; progress?.Report((total > 0 ? (double)done / total : 0, $"Stahujem model {m.Name} {pct} % ({done / (1 << 20)} MB)")); }
                    }
                }
                // Checked after the write stream is closed so the full length is seen; a truncated
                // body fails here and the next source is tried.
                if (new FileInfo(tmp).Length < m.MinBytes) throw new InvalidOperationException("neuplny subor");
                File.Move(tmp, PathOf(m), true);
                return;
            }
            catch (OperationCanceledException) { try { File.Delete(tmp); } catch { } throw; }
            catch (Exception e) { last = e; try { File.Delete(tmp); } catch { } }
        }
        // Reached only when both sources failed; the message carries the last error.
        throw new InvalidOperationException("Model " + m.Name + " sa neda stiahnut: " + last?.Message);
    }

    /// <summary>Vymaze subor modelu.</summary>
    public static void Remove(Model m)
    {
        try { File.Delete(PathOf(m)); } catch { }
    }

    /// <summary>Manualne doplnenie modelu zo suboru (ak sa neda stiahnut).</summary>
    public static void Import(Model m, string file)
    {
        // Size is the only check made on the file; the copy overwrites any existing model file.
        if (new FileInfo(file).Length < m.MinBytes) throw new InvalidOperationException("Subor je prilis maly - nie je to tento model.");
        Directory.CreateDirectory(Dir);
        File.Copy(file, PathOf(m), true);
    }
}
