/*
 * Sends document text or a question to a chat-completions endpoint and turns the reply into
 * DocFields or an answer string, and sends WAV audio to the transcriptions endpoint. AnalyzeAsync
 * and AnswerAsync build a system prompt and user content and go through Complete, which posts both
 * messages and reads the first choice's content. TranscribeAsync posts a multipart form instead.
 * Both paths end in Send, which adds the key and throws on any failed status.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ablage.Core;

/// <summary>
/// One client of the chat-completions protocol. OpenAI, the vendor's cloud and the local
/// llama-server all speak it, so the modes differ only in address, key and model.
/// </summary>
public sealed class ChatAnalyzer(HttpClient http, string baseUrl, string key, string model)
{
    /// <summary>
    /// WhenWritingNull drops response_format from the body when json is false, so a plain answer
    /// request carries no format field.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The user's own OpenAI key. Test-Hook: ABLAGE_OPENAI_URL points it at a stand-in.</summary>
    public static ChatAnalyzer OpenAI(HttpClient http, string key, string model) =>
        new(http, AppPaths.Url("ABLAGE_OPENAI_URL", "https://api.openai.com/v1"), key, model);

    public async Task<DocFields> AnalyzeAsync(string text, IEnumerable<string> hints, CancellationToken ct)
    {
        // With no hints, known is empty and the sentence naming known senders is left out of the
        // prompt.
        var known = string.Join(", ", hints);
        var system = "Lies das deutsche Dokument und antworte nur mit JSON: {\"datum\": \"yyyy-MM-dd\", \"firma\": Absender ohne Rechtsform, " +
                     "\"typ\": Dokumenttyp wie Rechnung oder Vertrag, \"betreff\": Thema in einem Wort, \"betrag\": \"127,56 EUR\", \"schlagworte\": [Wörter]}." +
                     (known.Length > 0 ? " Schon bekannte Absender: " + known + "." : "");
        // A reply that is not JSON throws here, and AppState's Analyze then takes the rules.
        var o = JsonNode.Parse(await Complete(system, text, json: true, ct))!;
        // A missing key gives an empty string rather than null.
        string S(string k) => o[k]?.GetValue<string>() ?? "";
        // Datum parses only the exact form yyyy-MM-dd: "2024-03-01" becomes a date, while
        // "01.03.2024" leaves it null.
        return new DocFields
        {
            Datum = DateTime.TryParseExact(S("datum"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null,
            Firma = S("firma"), Typ = S("typ"), Betreff = S("betreff"), Betrag = S("betrag"),
            Schlagworte = o["schlagworte"]?.AsArray().Select(x => x!.GetValue<string>()).ToList() ?? [],
        };
    }

    /// <summary>
    /// Each chunk goes in as its file name in brackets, its text and a blank line, with the
    /// question last.
    /// </summary>
    public Task<string> AnswerAsync(string question, IEnumerable<Chunk> chunks, CancellationToken ct) =>
        Complete("Beantworte die Frage kurz auf Deutsch, nur aus den Auszügen der Dokumente, und nenne das Dokument. " +
                 "Setze das Wichtigste zwischen **.",
            string.Concat(chunks.Select(c => $"[{Path.GetFileName(c.Path)}]\n{c.Text}\n\n")) + "Frage: " + question, json: false, ct);

    async Task<string> Complete(string system, string user, bool json, CancellationToken ct)
    {
        var body = new
        {
            model,
            messages = new[] { new { role = "system", content = system }, new { role = "user", content = user } },
            response_format = json ? new { type = "json_object" } : null,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions") { Content = JsonContent.Create(body, options: Json) };
        var answer = await Send(req, ct);
        // Only the first choice is read.
        return answer["choices"]![0]!["message"]!["content"]!.GetValue<string>();
    }

    /// <summary>The transcriptions call of the same protocol: WAV in, text out.</summary>
    public async Task<string> TranscribeAsync(byte[] wav, CancellationToken ct)
    {
        // Model and language are fixed to whisper-1 and de, whatever model the instance was made
        // with.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(wav) { Headers = { ContentType = new("audio/wav") } }, "file", "sprache.wav" },
            { new StringContent("whisper-1"), "model" },
            { new StringContent("de"), "language" },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/audio/transcriptions") { Content = form };
        return (await Send(req, ct))["text"]!.GetValue<string>();
    }

    async Task<JsonNode> Send(HttpRequestMessage req, CancellationToken ct)
    {
        // The local server is made with an empty key, so its requests carry no Authorization
        // header.
        if (key.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var res = await http.SendAsync(req, ct);
        // A failed status throws, so AppState's Ask and Analyze fall back to the rules.
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<JsonNode>(ct))!;
    }
}
