/*
 * Sends one PNG with a fixed Slovak prompt to a chat-completions endpoint under the user's own
 * bearer key, asks for a JSON-object reply, and parses the model's message text as a second JSON
 * document holding a description and tags. Every failure except the caller's cancellation becomes
 * an InvalidOperationException carrying a message for the status line. One static HttpClient with
 * a two-minute timeout serves all calls.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelbeVel.Services;

/// <summary>OpenAI chat completions s vlastnym klucom uzivatela: popis a znacky obrazka.</summary>
public static class OpenAi
{
    /// <summary>
    /// The environment variable is read on every access, so changing it redirects the next request
    /// without a restart.
    /// </summary>
    public static string Api => Environment.GetEnvironmentVariable("VELBEVEL_OPENAI_API") ?? "https://api.openai.com/v1/chat/completions";
    public const string Model = "gpt-4o-mini";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private const string Prompt = "Popis tento obrazok jednou vetou po slovensky a pridaj 3 az 6 kratkych znaciek po slovensky (malymi pismenami). "
        + "Odpovedz iba JSON v tvare {\"description\": \"...\", \"tags\": [\"...\"]}.";

    /// <summary>Jednoriadkovy popis a znacky k PNG. Kazda chyba (bez kluca, odmietnuty kluc, bez siete) je
    /// InvalidOperationException so spravou pre stavovy riadok; bez kluca sa nic nevola.</summary>
    public static async Task<(string Description, List<string> Tags)> DescribeAsync(string? key, byte[] png, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Zadaj vlastny OpenAI kluc v Nastaveniach.");
        // The image travels inline as a base64 data URL, so the request body is about four thirds
        // of the PNG size plus the prompt.
        using var req = new HttpRequestMessage(HttpMethod.Post, Api) { Content = JsonContent.Create(new
        {
            model = Model,
            response_format = new { type = "json_object" },
            messages = new[] { new { role = "user", content = new object[] {
                new { type = "text", text = Prompt },
                new { type = "image_url", image_url = new { url = "data:image/png;base64," + Convert.ToBase64String(png) } } } } },
        }) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.Trim());
        HttpResponseMessage res;
        try { res = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception e) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("Server OpenAI nie je dostupny: " + e.Message); }
        using var _ = res;
        if (res.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("OpenAI kluc bol odmietnuty - skontroluj ho.");
        string? error = null;
        try
        {
            var data = await res.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
            // An error body without error.message makes GetProperty throw; the empty catch
            // swallows it, error stays null and the generic message with the status code is
            // thrown.
            if (!res.IsSuccessStatusCode) error = data.GetProperty("error").GetProperty("message").GetString();
            else
            {
                // The content field is itself a JSON string and is parsed a second time; missing
                // fields or malformed JSON also fall through to the generic message.
                var a = JsonSerializer.Deserialize<JsonElement>(data.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()!);
                return (a.GetProperty("description").GetString()!.Trim(), a.GetProperty("tags").EnumerateArray().Select(t => t.GetString()!).ToList());
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
        throw new InvalidOperationException(error is null ? $"OpenAI neodpovedal spravne ({(int)res.StatusCode})." : $"OpenAI vratil chybu {(int)res.StatusCode}: {error}");
    }
}
