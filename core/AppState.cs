using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Ablage.Core;

/// <summary>A filed document: where it went, and what Undo needs to bring it back.</summary>
public sealed record Filed(string Path, ItemVM Item, long FilingId);

/// <summary>Everything the program's windows share: settings, store, index, inbox, search and AI.</summary>
public sealed partial class AppState : Observable
{
    public static AppState Current { get; set; } = null!;

    public Settings Settings { get; }
    public Store Store { get; }
    public FolderIndex Index { get; } = new();
    public Library Library { get; }
    public ObservableCollection<ItemVM> Items { get; } = [];
    public ObservableCollection<Filed> Recent { get; } = [];
    /// <summary>Set by the panel, so a new document is announced only when nobody sees its card.</summary>
    public Func<bool>? PanelVisible { get; set; }
    /// <summary>Title and text for a balloon of the tray icon.</summary>
    public event Action<string, string>? Notify;

    private string _message = "";
    public string Message { get => _message; set => Set(ref _message, value); }

    // Made on the UI thread, so the watcher's arrivals can be handed back to it.
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly Stack<Filed> _undo = new();
    private FileSystemWatcher? _watcher;

    public AppState()
    {
        Settings = Settings.Load();
        Store = new Store(Path.Combine(AppPaths.Data, "ablage.db"));
        Library = new Library(Settings, Store);
        Cloud = new Cloud(Http, Settings);
        Index.SetRoots(Settings.Roots);
    }

    public void RaiseNotify(string title, string text) => Notify?.Invoke(title, text);

    static string Key(DocFields f) => f.Firma.ToLowerInvariant() + "|" + f.Typ.ToLowerInvariant();

    FolderVM Folder(string path, bool sure) =>
        new(path, Index.Profiles.FirstOrDefault(p => p.Path.Equals(path, StringComparison.OrdinalIgnoreCase))?.Style, sure);

    /// <summary>
    /// Reads a new document into a card: fields, ranked folders and a name. With move the original
    /// is moved when filed; with prompt a balloon tells of it while the panel is hidden.
    /// </summary>
    public async Task<ItemVM?> Ingest(string path, bool move = false, bool prompt = false)
    {
        // A card that waits already is not made twice, as when Undo moves a scan back into the watched folder.
        if (!File.Exists(path) || Items.Any(i => i.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return null;
        var text = await Task.Run(() => { try { return Library.ReadText(path); } catch { return ""; } });
        var fields = await Analyze(text);
        var item = new ItemVM(path, text, fields, Settings, move);
        // Ranked on the same words as the folder picker: sender, type and the start of the text.
        var ranks = FolderRanker.Rank(string.Join(" ", fields.Firma, fields.Typ, text.Length > 600 ? text[..600] : text), Key(fields), Index.Profiles, Store.History());
        foreach (var r in ranks) item.Folders.Add(Folder(r.Path, r.Sure));
        if (item.Folders.Count > 0) item.Choose(item.Folders[0]);
        else item.Name = item.Render(Settings.Scheme);
        // Other ways to name it: the user's scheme and the styles of the other folders.
        item.Suggestions = item.Folders.Select(f => f.Style).OfType<NamingScheme>().Prepend(Settings.Scheme)
            .Select(item.Render).Append($"{fields.Typ} {fields.Betreff}".Trim())
            .Where(s => s.Length > 0 && s != item.Name).Distinct().ToList();
        Items.Add(item);
        if (prompt && PanelVisible?.Invoke() != true) RaiseNotify("Neues Dokument", item.Name);
        return item;
    }

    public void FileItem(ItemVM item)
    {
        if ((item.Folder ?? item.Folders.FirstOrDefault()) is not { } folder) { Message = "Bitte zuerst einen Ordner wählen."; return; }
        try
        {
            var name = FileNaming.Sanitize(item.Name) is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(item.Path);
            var dest = FileNaming.UniquePath(folder.Path, name, Path.GetExtension(item.Path));
            if (item.Move) File.Move(item.Path, dest); else File.Copy(item.Path, dest);
            var filed = new Filed(dest, item, Store.AddFiling(Key(item.Fields), folder.Path, Path.GetFileNameWithoutExtension(dest)));
            if (Settings.IndexEnabled) Store.Put(dest, File.GetLastWriteTimeUtc(dest).Ticks, item.Text);
            Settings.RecentFolders.Remove(folder.Path);
            Settings.RecentFolders.Insert(0, folder.Path);
            while (Settings.RecentFolders.Count > 10) Settings.RecentFolders.RemoveAt(10);
            Settings.Save();
            Items.Remove(item);
            Recent.Insert(0, filed);
            _undo.Push(filed);
            Message = $"Abgelegt in „{folder}“ als „{Path.GetFileName(dest)}“.";
        }
        catch (Exception ex) { Message = "Ablegen ging nicht: " + ex.Message; }
    }

    public void FileAllConfident()
    {
        var sure = Items.Where(i => i.Confident).ToList();
        foreach (var i in sure) FileItem(i);
        if (sure.Count == 0) Message = "Keine Karte ist sicher genug – bitte einzeln ablegen.";
    }

    public void ChooseFolder(ItemVM item, string path)
    {
        var f = item.Folders.FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (f is null) item.Folders.Insert(0, f = Folder(path, false));
        item.Choose(f);
    }

    public void Discard(ItemVM item) => Items.Remove(item);

    /// <summary>Takes back the last filing: the file returns (or its copy goes) and the card is back.</summary>
    public void Undo()
    {
        if (!_undo.TryPop(out var f)) { Message = "Nichts rückgängig zu machen."; return; }
        // The card is back before the file, so the scan folder's watcher finds it waiting.
        Items.Insert(0, f.Item);
        try
        {
            if (f.Item.Move) File.Move(f.Path, f.Item.Path); else File.Delete(f.Path);
            Store.Remove(f.Path);
            Store.RemoveFiling(f.FilingId);
            Recent.Remove(f);
            Message = $"„{f.Item.Name}“ ist wieder im Eingang.";
        }
        catch (Exception ex) { Items.Remove(f.Item); Message = "Rückgängig ging nicht: " + ex.Message; }
    }

    public string? BestFolder(string spoken) => FolderRanker.Fuzzy(spoken, Index.Profiles.Select(p => p.Path), 1).FirstOrDefault();

    /// <summary>The address of the document that the spoken name fits, e.g. "Stadtwerke" → service@stadtwerke.de.</summary>
    public string? RecipientMatching(string spoken, ItemVM item) =>
        item.Emails.FirstOrDefault(e => DocSearch.Terms(spoken).Any(w => e.Contains(w, StringComparison.OrdinalIgnoreCase)));

    public void SendMail(ItemVM item, string? to)
    {
        try
        {
            Mail.Compose(to, item.Name, [item.Path]);
            Message = to is null ? "Mail-Entwurf ist offen." : $"Mail-Entwurf an {to} ist offen.";
        }
        catch (Exception ex) { Message = "Mail ging nicht: " + ex.Message; }
    }

    /// <summary>Watches the scan folder while the setting is on; what arrives becomes a card.</summary>
    public void RestartWatcher()
    {
        _watcher?.Dispose();
        _watcher = null;
        if (!Settings.WatchScanFolder) return;
        Directory.CreateDirectory(Settings.ScanFolder);
        _watcher = new FileSystemWatcher(Settings.ScanFolder) { EnableRaisingEvents = true };
        _watcher.Created += (_, e) => Arrived(e.FullPath);
        _watcher.Renamed += (_, e) => Arrived(e.FullPath);
    }

    async void Arrived(string path)
    {
        // A scanner goes on writing after it creates the file; it is taken once nobody else holds it.
        for (int i = 0; i < 20; i++)
        {
            try { using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) break; }
            catch (IOException) { await Task.Delay(500); }
        }
        if (_ui is null) await Ingest(path, move: true, prompt: true);
        else _ui.Post(_ => _ = Ingest(path, move: true, prompt: true), null);
    }

    /// <summary>Opens a file, folder or address with the program Windows has for it.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }

    public static void Reveal(string path)
    {
        try { Process.Start("explorer.exe", $"/select,\"{path}\""); } catch { }
    }
}
