// Stand-in, not the vendor's service: one small local server for what the program reaches over
// the network and that cannot be had here - the vendor cloud (usage against free limits, always
// unpaid; activation always refused), the chat-completions and transcriptions protocol (as the
// vendor cloud, OpenAI and llama-server speak it), the model download host and the update feed.
// Answers are computed from what each request carries.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ablage.Core;

namespace Ablage.Stubs;

public static class StubServer
{
    public const int DocsLimit = 50, AnswersLimit = 20;

    /// <summary>files: the folder served under /files (models, runtimes, installers).</summary>
    public static WebApplication Create(string[] args, string? files = null)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var folder = Path.GetFullPath(files ?? app.Configuration["files"] ?? "files");
        // Use per client and month; the stand-in keeps it in memory.
        var used = new ConcurrentDictionary<string, int>();
        int Used(string client, string kind) => used.GetValueOrDefault($"{client}|{kind}|{DateTime.UtcNow:yyyy-MM}");

        app.MapGet("/v1/status", (string client) => new CloudState(false, Used(client, "docs"), DocsLimit, Used(client, "answers"), AnswersLimit));
        app.MapPost("/v1/activate", () => Results.Json(new { error = "Dieser Code ist nicht gültig." }, statusCode: 403));

        app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))!;
            var client = req.Headers.Authorization.ToString().Replace("Bearer ", "");
            bool fields = body["response_format"]?["type"]?.GetValue<string>() == "json_object";
            var (kind, limit) = fields ? ("docs", DocsLimit) : ("answers", AnswersLimit);
            if (used.AddOrUpdate($"{client}|{kind}|{DateTime.UtcNow:yyyy-MM}", 1, (_, n) => n + 1) > limit)
                return Results.Json(new { error = "Kostenloses Kontingent aufgebraucht." }, statusCode: 429);
            var user = body["messages"]!.AsArray().Last()!["content"]!.GetValue<string>();
            var content = fields ? Fields(user) : Answer(user);
            return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content } } } });
        });

        // Recognising speech is beyond a stand-in: it reports what it heard, in seconds of audio.
        app.MapPost("/v1/audio/transcriptions", async (HttpRequest req) =>
        {
            var wav = (await req.ReadFormAsync()).Files["file"]!;
            var seconds = (wav.Length - 44) / 32000.0;
            return Results.Json(new { text = $"{seconds:0.0} Sekunden Sprache" });
        });

        app.MapGet("/files/{name}", (string name) =>
            File.Exists(Path.Combine(folder, Path.GetFileName(name)))
                ? Results.File(Path.Combine(folder, Path.GetFileName(name)), "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound());

        // The newest installer in the folder, by the version in its name: Ablage-Setup-1.2.3.exe.
        app.MapGet("/update", () =>
        {
            var offers = Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "Ablage-Setup-*.exe")
                .Select(f => (file: Path.GetFileName(f), m: Regex.Match(Path.GetFileName(f), @"-(\d+\.\d+\.\d+)\.exe$")))
                .Where(x => x.m.Success).OrderByDescending(x => Version.Parse(x.m.Groups[1].Value)).ToList() : [];
            return offers.Count == 0 ? Results.Json(new { version = (string?)null })
                : Results.Json(new { version = offers[0].m.Groups[1].Value, url = "/files/" + offers[0].file });
        });
        return app;
    }

    /// <summary>The document's fields, read the way the program's rules read them.</summary>
    static string Fields(string text)
    {
        var f = RuleExtractor.Extract(text);
        return new JsonObject
        {
            ["datum"] = f.Datum?.ToString("yyyy-MM-dd") ?? "", ["firma"] = f.Firma, ["typ"] = f.Typ,
            ["betreff"] = f.Betreff, ["betrag"] = f.Betrag, ["schlagworte"] = new JsonArray([.. f.Schlagworte.Select(s => (JsonNode)s!)]),
        }.ToJsonString();
    }

    /// <summary>The line of the excerpts that shares most words with the question, with its document.</summary>
    static string Answer(string prompt)
    {
        var q = prompt[(prompt.LastIndexOf("Frage:") + 6)..];
        var words = DocSearch.Terms(q);
        string doc = "", best = "";
        int bestHits = 0;
        foreach (var line in prompt[..prompt.LastIndexOf("Frage:")].Split('\n'))
        {
            if (line.StartsWith('[') && line.EndsWith(']')) { doc = line.Trim('[', ']'); continue; }
            int hits = words.Count(w => line.Contains(w, StringComparison.OrdinalIgnoreCase));
            if (hits > bestHits) (bestHits, best) = (hits, $"Laut **{doc}**: {line.Trim()}");
        }
        return bestHits > 0 ? best : "In den Auszügen steht dazu nichts.";
    }
}
