namespace Ablage.Core;

public static class DocSearch
{
    static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "der", "die", "das", "den", "dem", "des", "ein", "eine", "einen", "einem", "und", "oder", "ist", "sind", "war",
        "wann", "wie", "was", "wo", "wer", "welche", "welcher", "ich", "mein", "meine", "meiner", "habe", "hat", "hab",
        "im", "in", "am", "an", "auf", "aus", "für", "von", "vom", "zu", "zum", "zur", "mit", "bei", "viel", "noch", "es",
    };

    /// <summary>The words of a query worth searching: lower case, no punctuation, no filler words.</summary>
    public static List<string> Terms(string q) =>
        new string(q.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2 && !Stop.Contains(w)).Distinct().ToList();
}

/// <summary>A folder as the index knows it: the words of its files' names and the style they share.</summary>
public sealed record FolderProfile(string Path, HashSet<string> Words, NamingScheme? Style);
/// <summary>A filing as the store remembers it; Key is "firma|typ".</summary>
public sealed record Filing(long Id, string Key, string Folder, string Name, DateTime At);
public sealed record RankedFolder(string Path, double Score)
{
    /// <summary>Earlier filings of the same sender and type make a folder sure.</summary>
    public bool Sure => Score >= FolderRanker.HistoryWeight;
}

public static class FolderRanker
{
    public const double HistoryWeight = 10;

    /// <summary>A folder's own name, whichever separator its path uses.</summary>
    static string Leaf(string path) => path.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";

    /// <summary>Folders whose name holds every typed word; a word at the start of the name ranks first.</summary>
    public static List<string> Fuzzy(string q, IEnumerable<string> paths, int max = 8)
    {
        var words = DocSearch.Terms(q);
        if (words.Count == 0) return [];
        return paths.Select(p => (p, name: Leaf(p).ToLowerInvariant(), full: p.ToLowerInvariant()))
            .Where(x => words.All(w => x.full.Contains(w)))
            .OrderByDescending(x => words.Count(w => x.name.StartsWith(w)))
            .ThenByDescending(x => words.Count(w => x.name.Contains(w)))
            .ThenBy(x => x.p.Length)
            .Take(max).Select(x => x.p).ToList();
    }

    /// <summary>
    /// Each earlier filing of the same "firma|typ" into a folder counts most; then the words the
    /// document shares with the folder's name and its files' names. A document with neither
    /// sender nor type ("|") has no history to go by.
    /// </summary>
    public static List<RankedFolder> Rank(string text, string key, IEnumerable<FolderProfile> profiles, IEnumerable<Filing> history, int max = 5)
    {
        var words = DocSearch.Terms(text).ToHashSet();
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in profiles)
        {
            var own = DocSearch.Terms(Leaf(p.Path));
            // German compounds: the folder "Strom" fits "Stromrechnung", "Rechnungen" fits "Rechnung".
            var s = own.Count(t => words.Any(w => Math.Min(t.Length, w.Length) >= 3 && (w.StartsWith(t) || t.StartsWith(w)))) * 2
                + p.Words.Count(words.Contains) / (1.0 + Math.Sqrt(p.Words.Count));
            if (s > 0) scores[p.Path] = s;
        }
        foreach (var h in history.Where(h => h.Key == key && key != "|" && Directory.Exists(h.Folder)))
            scores[h.Folder] = scores.GetValueOrDefault(h.Folder) + HistoryWeight;
        return scores.OrderByDescending(x => x.Value).Take(max).Select(x => new RankedFolder(x.Key, x.Value)).ToList();
    }
}
