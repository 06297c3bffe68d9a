// Zastupuje OpenAI chat completions (OpenAi.cs): bez "Authorization: Bearer <kluc>" odpovie 401 v tvare chyby API,
// inak dekoduje PNG z data URL v spravach a vrati chat.completion s JSON popisom a znackami z velkosti a hlavnych farieb obrazka.
using System.Text.Json;
using SkiaSharp;

namespace VelbeVel.Stubs;

static class OpenAiStub
{
    static readonly (string Name, SKColor C)[] Palette =
    [
        ("cervena", new(220, 30, 30)), ("oranzova", new(250, 140, 20)), ("zlta", new(240, 220, 30)), ("zelena", new(40, 170, 40)),
        ("modra", new(30, 60, 220)), ("fialova", new(140, 40, 180)), ("ruzova", new(250, 120, 180)), ("hneda", new(130, 80, 40)),
        ("biela", new(245, 245, 245)), ("siva", new(128, 128, 128)), ("cierna", new(15, 15, 15)),
    ];

    static string Name(SKColor p) => p.Alpha < 128 ? "priehladna" : Palette.MinBy(c =>
        (c.C.Red - p.Red) * (c.C.Red - p.Red) + (c.C.Green - p.Green) * (c.C.Green - p.Green) + (c.C.Blue - p.Blue) * (c.C.Blue - p.Blue)).Name;

    public static async Task<IResult> Handle(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || auth[7..].Trim().Length == 0)
            return Results.Json(new { error = new { message = "Chyba API kluc (Authorization: Bearer).", type = "invalid_request_error" } }, statusCode: 401);
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
        var url = body.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("content"))
            .SelectMany(m => m.ValueKind == JsonValueKind.Array ? m.EnumerateArray() : Enumerable.Empty<JsonElement>())
            .Where(p => p.GetProperty("type").GetString() == "image_url").Select(p => p.GetProperty("image_url").GetProperty("url").GetString()!).FirstOrDefault();
        using var bmp = url?.StartsWith("data:image/png;base64,") == true ? SKBitmap.Decode(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..])) : null;
        // Only a base64 PNG data URL is accepted, and anything else gets a 400. The OpenAI API
        // also accepts JPEG, WEBP and GIF images, http image URLs, and messages with no image at
        // all.
        if (bmp is null) return Results.Json(new { error = new { message = "Chyba obrazok PNG (image_url data:image/png;base64).", type = "invalid_request_error" } }, statusCode: 400);

        // hlavne farby: kazdy pixel k najblizsej farbe palety; najcastejsia a dalsie aspon s 20 % plochy (najviac 3)
        var main = bmp.Pixels.GroupBy(Name).OrderByDescending(g => g.Count())
            .Where((g, i) => i == 0 || g.Count() * 5 >= bmp.Pixels.Length).Take(3).Select(g => g.Key).ToList();
        var shape = bmp.Width > bmp.Height ? "na sirku" : bmp.Width < bmp.Height ? "na vysku" : "stvorec";
        var content = JsonSerializer.Serialize(new
        {
            description = $"Obrazok {bmp.Width} x {bmp.Height} px, prevazne {string.Join(" a ", main)} farba.",
            tags = main.Append(shape),
        });
        // There is no usage block, which the OpenAI API includes in every non-streamed completion.
        // The content is a fixed-form JSON string built from pixel colours, not model output.
        return Results.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model = body.TryGetProperty("model", out var m) ? m.GetString() : "stub",
            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
        });
    }
}
