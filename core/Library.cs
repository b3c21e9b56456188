using UglyToad.PdfPig;

namespace Ablage.Core;

/// <summary>Keeps the store's texts in step with the files below the roots.</summary>
public sealed class Library(Settings settings, Store store)
{
    static readonly string[] TextFiles = [".txt", ".md", ".csv", ".eml"];
    static readonly EnumerationOptions Opts = new() { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
    readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>Runs in the background; a second call waits for the first, so two walks never write at once.</summary>
    public Task Rescan() => Task.Run(async () =>
    {
        await _one.WaitAsync();
        try { if (settings.IndexEnabled) Scan(); }
        finally { _one.Release(); }
    });

    void Scan()
    {
        var stored = store.Stamps();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in settings.Roots.Where(Directory.Exists).SelectMany(r => Directory.EnumerateFiles(r, "*", Opts)))
        {
            if (!Readable(file) || !seen.Add(file)) continue;
            var stamp = File.GetLastWriteTimeUtc(file).Ticks;
            if (stored.TryGetValue(file, out var old) && old == stamp) continue;
            // A file that cannot be read now (locked, broken PDF) is tried again on the next rescan.
            try { store.Put(file, stamp, ReadText(file)); } catch { }
        }
        foreach (var gone in stored.Keys.Where(p => !seen.Contains(p))) store.Remove(gone);
    }

    static bool Readable(string path) => Path.GetExtension(path).ToLowerInvariant() is var x && (x == ".pdf" || TextFiles.Contains(x));

    /// <summary>The text of a PDF or plain text file; other files (scans as images) have none.</summary>
    public static string ReadText(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (TextFiles.Contains(ext)) return File.ReadAllText(path);
        if (ext != ".pdf") return "";
        using var pdf = PdfDocument.Open(path);
        // Words on one baseline make a line, top to bottom, so the rules can read the letter line by line.
        return string.Join("\n", pdf.GetPages().SelectMany(p => p.GetWords()
            .GroupBy(w => Math.Round(w.BoundingBox.Bottom)).OrderByDescending(g => g.Key)
            .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)))));
    }
}
