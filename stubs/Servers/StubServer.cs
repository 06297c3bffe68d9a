// Zastupuje vonkajsie servery klientov VelbeVel.Services (na 127.0.0.1, stav v priecinku root):
//   api/velbevel-cloud.php   cloud API (Cloud.cs) - CloudStub.cs
//   api/licenses.php         licencny server (License.cs) - vzdy odmietne: treba kluc, aktivacia zlyha
//   api/velbevel-log.php     log server (Log.cs) - davky logov do <root>/log/entries.jsonl, tikety do <root>/log/tickets
//   downloads/velbevel/      aktualizacie (Update.cs) - version-cs.json k instalatoru, ktory sam podava
//   models/<subor>           zrkadlo modelov (ModelCatalog.EnsureAsync) - subory z <root>/models
//   v1/chat/completions      OpenAI chat completions (OpenAi.cs) - OpenAiStub.cs: popis a znacky z velkosti a farieb PNG
using System.Security.Cryptography;
using System.Text.Json;

namespace VelbeVel.Stubs;

public static class StubServer
{
    /// <summary>Spusti vsetky zastupne servery v procese na volnom porte; vrati "http://127.0.0.1:PORT/".</summary>
    public static async Task<string> StartAsync(string root)
    {
        var app = Build(root, "http://127.0.0.1:0");
        await app.StartAsync();
        return app.Urls.First().TrimEnd('/') + "/";
    }

    public static WebApplication Build(string root, string url)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = b.Build();
        app.Urls.Add(url.TrimEnd('/'));

        var cloud = new CloudStub(Path.Combine(root, "cloud"));
        app.MapMethods("api/velbevel-cloud.php", ["GET", "POST"], cloud.Handle);

        app.MapPost("api/licenses.php", (HttpContext c) => c.Request.Query["action"].ToString() switch
        {
            "check" => Results.Json(new { licensing = true, status = "needs_key", message = "Zadaj licencny kluc." }),
            "activate" => Results.Json(new { ok = false, status = "invalid", error = "Kluc nie je platny." }),
            "deactivate" => Results.Json(new { ok = true }),
            _ => Results.Json(new { error = "Neznama akcia." }, statusCode: 400),
        });

        var gate = new object();
        var logDir = Directory.CreateDirectory(Path.Combine(root, "log", "tickets")).Parent!.FullName;
        app.MapPost("api/velbevel-log.php", async (HttpContext c) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(c.Request.Body);
            lock (gate)
            {
                if (c.Request.Query["action"] == "log")
                {
                    File.AppendAllText(Path.Combine(logDir, "entries.jsonl"), body.GetRawText() + "\n");
                    return Results.Json(new { ok = true });
                }
                if (c.Request.Query["action"] != "ticket") return Results.Json(new { error = "Neznama akcia." }, statusCode: 400);
                var n = Directory.GetFiles(Path.Combine(logDir, "tickets")).Length + 1;
                File.WriteAllText(Path.Combine(logDir, "tickets", $"{n}.json"), body.GetRawText());
                Console.WriteLine($"[log] tiket #{n}: {body.GetProperty("subject")}");
                return Results.Json(new { ok = true, ticket = n });
            }
        });

        var dl = Directory.CreateDirectory(Path.Combine(root, "downloads", "velbevel")).FullName;
        var setup = Path.Combine(dl, "VelbeVel-cs-setup.exe");
        if (!File.Exists(setup)) File.WriteAllText(setup, "Zastupny instalator VelbeVel - nic neinstaluje.\n");
        // Version 0.2.0, build 200 and the notes are fixed values rather than a published release.
        // Only url, sha256 and size follow the placeholder installer, which is reread on each
        // request.
        app.MapGet("downloads/velbevel/version-cs.json", (HttpContext c) =>
        {
            var bytes = File.ReadAllBytes(setup);
            return Results.Json(new
            {
                version = "0.2.0", build = 200, notes = "Zastupna verzia.",
                url = $"{c.Request.Scheme}://{c.Request.Host}/downloads/velbevel/{Path.GetFileName(setup)}",
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), size = bytes.Length,
            });
        });
        app.MapGet("downloads/velbevel/{file}", (string file) => Serve(Path.Combine(dl, Path.GetFileName(file))));
        var models = Directory.CreateDirectory(Path.Combine(root, "models")).FullName;
        app.MapGet("models/{file}", (string file) => Serve(Path.Combine(models, Path.GetFileName(file))));
        app.MapPost("v1/chat/completions", OpenAiStub.Handle);
        return app;
    }

    static IResult Serve(string path) => File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
}
