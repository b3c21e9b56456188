using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace Ablage.Core;

/// <summary>A search hit; Snippet marks the hits with ‹ ›.</summary>
public sealed record DocResult(string Path, string Snippet);

// Search, answers, the AI of each mode, cloud and premium, local runtime, speech and update.
public sealed partial class AppState
{
    public HttpClient Http { get; } = new();
    public Cloud Cloud { get; }
    public Premium Premium { get; } = new();
    public LocalRuntime Runtime { get; } = new();

    private string _query = "";
    /// <summary>Typing searches at once: titles first, then the text, and the folders by name.</summary>
    public string Query { get => _query; set { if (Set(ref _query, value)) Search(); } }
    public bool Searching => Query.Trim().Length > 0;
    public List<DocResult> Results { get; private set; } = [];
    public List<FolderVM> FolderHits { get; private set; } = [];

    private string _answer = "";
    /// <summary>The answer to the last question, with ** around what matters most.</summary>
    public string Answer { get => _answer; private set => Set(ref _answer, value); }

    private CloudState? _cloudState;
    public CloudState? CloudState { get => _cloudState; private set => Set(ref _cloudState, value); }
    private string _usage = "";
    public string Usage { get => _usage; private set => Set(ref _usage, value); }

    void Search()
    {
        var terms = DocSearch.Terms(Query);
        var chunks = Store.FtsChunks(terms, 30, false);
        Results = Store.TitleMatches(terms, 6).Select(p => new DocResult(p, chunks.FirstOrDefault(c => c.Path == p)?.Snippet ?? ""))
            .Concat(chunks.Select(c => new DocResult(c.Path, c.Snippet)))
            .DistinctBy(r => r.Path, StringComparer.OrdinalIgnoreCase).Take(7).ToList();
        FolderHits = FolderRanker.Fuzzy(Query, Index.Profiles.Select(p => p.Path), 5).Select(p => Folder(p, false)).ToList();
        Raise(nameof(Searching));
        Raise(nameof(Results));
        Raise(nameof(FolderHits));
    }

    /// <summary>Answers Query from the best chunks: by the mode's AI, else by rules.</summary>
    public async Task Ask()
    {
        var q = Query.Trim();
        if (q.Length == 0) return;
        Answer = "…";
        var chunks = Store.FtsChunks(DocSearch.Terms(q), 5, true);
        if (Ai() is { } ai)
            try { Answer = await ai.AnswerAsync(q, chunks, CancellationToken.None); return; }
            catch (Exception ex) { Fallback(ex); }
        Answer = RuleAnswer(q, chunks);
    }

    /// <summary>The line of the best chunk that holds most of the question's words, and where it stands.</summary>
    static string RuleAnswer(string q, List<Chunk> chunks)
    {
        if (chunks.Count == 0) return "Dazu steht nichts in Ihren Dokumenten.";
        var terms = DocSearch.Terms(q);
        var line = Regex.Split(chunks[0].Text, @"(?<=[.!?])\s+|\n")
            .OrderByDescending(s => terms.Count(t => s.Contains(t, StringComparison.OrdinalIgnoreCase))).First();
        return $"**{Path.GetFileNameWithoutExtension(chunks[0].Path)}:** {line.Trim()}";
    }

    async Task<DocFields> Analyze(string text)
    {
        if (text.Trim().Length > 0 && Ai() is { } ai)
            try
            {
                // The senders filed before, so the AI spells a known sender the same way again.
                var known = Store.History().Select(h => h.Key.Split('|')[0]).Where(f => f.Length > 0).Distinct().Take(30).ToList();
                return await ai.AnalyzeAsync(text, known, CancellationToken.None);
            }
            catch (Exception ex) { Fallback(ex); }
        return RuleExtractor.Extract(text);
    }

    void Fallback(Exception ex) => Message = $"KI nicht erreichbar ({ex.Message}) – die Regeln haben übernommen.";

    /// <summary>The mode's AI; Local with the engine "rules" has none.</summary>
    ChatAnalyzer? Ai() => Settings.Mode switch
    {
        AIMode.Cloud => Cloud.Chat(),
        AIMode.Api => ChatAnalyzer.OpenAI(Http, Settings.ApiKey, Settings.ApiModel),
        _ => Settings.LocalEngine == "rules" ? null : new ChatAnalyzer(Http, Runtime.ChatUrl, "", "local"),
    };

    // Setting one true switches the mode; false leaves it, as the radio buttons send both.
    public bool ModeCloud { get => Settings.Mode == AIMode.Cloud; set { if (value) SetMode(AIMode.Cloud); } }
    public bool ModeLocal { get => Settings.Mode == AIMode.Local; set { if (value) SetMode(AIMode.Local); } }
    public bool ModeApi { get => Settings.Mode == AIMode.Api; set { if (value) SetMode(AIMode.Api); } }

    void SetMode(AIMode mode)
    {
        Settings.Mode = mode;
        Settings.Save();
        Raise(nameof(ModeCloud));
        Raise(nameof(ModeLocal));
        Raise(nameof(ModeApi));
        _ = RefreshStatus();
    }

    /// <summary>Asks the cloud for this month's use while it is the mode; the other modes have no limits.</summary>
    public async Task RefreshStatus()
    {
        try { CloudState = Settings.Mode == AIMode.Cloud ? await Cloud.StatusAsync(CancellationToken.None) : null; }
        catch { CloudState = null; }
        Usage = CloudState is { } s ? $"Kostenlos: {s.DocsUsed} von {s.DocsLimit} Dokumenten und {s.AnswersUsed} von {s.AnswersLimit} Antworten diesen Monat."
            : Settings.Mode switch
            {
                AIMode.Api => "Eigener API-Schlüssel – die Kosten laufen über Ihr Konto.",
                AIMode.Local => "Privat – alles läuft auf diesem PC, ohne Grenzen.",
                _ => "Die Cloud ist gerade nicht erreichbar.",
            };
    }

    /// <summary>Local mode needs its server running before the first words arrive.</summary>
    public Task PrepareSpeechAsync(CancellationToken ct)
    {
        if (Settings.Mode == AIMode.Local) Runtime.Prewarm(warmProvider: true, manageProvider: true, warmEmbedding: false);
        return Task.CompletedTask;
    }

    /// <summary>Recorded speech (WAV) to text, through the mode's provider.</summary>
    public Task<string> TranscribeAsync(byte[] wav, CancellationToken ct) =>
        Ai() is { } ai ? ai.TranscribeAsync(wav, ct) : throw new InvalidOperationException("Sprache braucht eine KI – „nur Regeln“ erkennt keine Sprache.");

    sealed record UpdateOffer(string? Version, string? Url);

    /// <summary>Fetches and starts a newer installer from the update feed, else says the program is current.</summary>
    public async Task InstallUpdate()
    {
        var current = typeof(AppState).Assembly.GetName().Version!;
        try
        {
            var feed = AppPaths.Url("ABLAGE_UPDATE_URL", "https://ablage.example/update");
            var offer = await Http.GetFromJsonAsync<UpdateOffer>(feed);
            if (offer is not { Version: { } v, Url: { } url } || Version.Parse(v) <= current)
            {
                Message = $"Ablage ist aktuell (Version {current.ToString(3)}).";
                return;
            }
            var source = new Uri(new Uri(feed), url);
            var file = Path.Combine(AppPaths.Data, "Updates", Path.GetFileName(source.LocalPath));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, await Http.GetByteArrayAsync(source));
            Message = $"Version {v} wird installiert …";
            Open(file);
        }
        catch (Exception ex) { Message = "Update ging nicht: " + ex.Message; }
    }
}
