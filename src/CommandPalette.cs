/*
 * Runs a search-and-command popup: typing fills a list of question, document, folder and command
 * rows, and Enter or a click runs the selected row. Update shows the matching commands at once,
 * then after a short pause searches documents and folders on a background task and redraws through
 * Show. A CancellationTokenSource field discards results from older keystrokes. Keys and ListClick
 * run a row's action, and Close raises Closed for the owner to react to.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Ablage.Core;

namespace Ablage;

/// <summary>Der ⌘K-Befehl: Fragen, Suchen, überall.</summary>
public partial class CommandPalette : UserControl
{
    /// <summary>
    /// Read fresh on every access, so the palette always works on the current shared state.
    /// </summary>
    private static AppState S => AppState.Current;
    private readonly MainWindow _main;
    public event Action? Closed;

    /// <summary>
    /// One list row; a row without Run is a group header, so Selectable, HeaderVis and RowVis all
    /// derive from whether Run is null.
    /// </summary>
    public sealed record Item(string? Group, string Glyph, string Title, string Hint, Action? Run)
    {
        public bool Selectable => Run != null;
        public Visibility HeaderVis => Run == null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility RowVis => Run != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fixed commands as glyph, title, hint and action; only the title is matched against typed
    /// words.
    /// </summary>
    private readonly List<(string G, string T, string H, Action A)> _actions;

    public CommandPalette(MainWindow main, string text = "")
    {
        InitializeComponent();
        _main = main;
        var app = (App)Application.Current;
        // The hotkey hints are read from the settings once, when the palette is built.
        _actions =
        [
            ("\uE721", "Fragen & Finden",        "Strg+1", () => _main.Show("ask")),
            ("\uE896", "Eingang",                "Strg+2", () => _main.Show("inbox")),
            ("\uE8B7", "Ordner & Dokumente",     "Strg+3", () => _main.Show("docs")),
            ("\uE710", "Dateien hinzufügen …",   "",       () => { _main.Show("inbox"); _main.AddFiles(); }),
            ("\uE8B7", "Scan-Ordner öffnen",     "",       () => AppState.Open(S.Settings.ScanFolder)),
            ("\uE713", "Einstellungen",          "",       () => _main.Show("settings")),
            ("\uE945", "KI: Empfohlen verwenden", "schnell, ohne Einrichtung", () => S.ModeCloud = true),
            ("\uE72E", "KI: Privat verwenden",    "alles auf diesem PC",       () => S.ModeLocal = true),
            ("\uE72C", "Bibliothek neu einlesen", "alle Ordner prüfen",        () => S.Library.Rescan()),
            ("\uE8A7", "Schnellfenster öffnen",  S.Settings.Hotkey,            () => app.ShowQuick()),
            ("\uE897", "Tastenkürzel anzeigen",  "",                            ShowShortcuts),
        ];
        // Focus and text are set after loading. Update is called directly so the list fills even
        // when the text is empty and no change event fires; if setting Text also raises
        // InputChanged, the earlier run is cancelled through _cts.
        Loaded += (_, _) =>
        {
            Input.Focus();
            Input.Text = text;
            Input.CaretIndex = text.Length;
            Update(text);
        };
    }

    /// <summary>
    /// Replaces the list in place without closing the palette. The rows have empty actions, so they
    /// can be selected, but picking one only closes the palette.
    /// </summary>
    private void ShowShortcuts()
    {
        List.ItemsSource = new List<Item>
        {
            new("TASTENKÜRZEL", "", "", "", null),
            new(null, "\uE765", "Befehlsleiste",            "Strg+K",    () => { }),
            new(null, "\uE765", "Suchen",                   "Strg+F",    () => { }),
            new(null, "\uE765", "Fragen & Finden · Eingang · Ordner", "Strg+1 · 2 · 3", () => { }),
            new(null, "\uE765", "Ablegen (in der Karte)",   "Enter",     () => { }),
            new(null, "\uE765", "Ordner 1–5 wählen",        "Strg+1 … 5 in der Karte", () => { }),
            new(null, "\uE765", "Per Mail · Öffnen",        "Strg+E · Strg+O", () => { }),
            new(null, "\uE765", "Sprechen",                 "Alt+Leertaste", () => { }),
            new(null, "\uE765", "Rückgängig",               "Strg+Z",    () => { }),
            new(null, "\uE765", "Schnellfenster (überall)", S.Settings.Hotkey, () => { }),
        };
        // Index 0 is the header, so the first shortcut row is selected.
        List.SelectedIndex = 1;
    }

    private void InputChanged(object s, TextChangedEventArgs e) => Update(Input.Text);

    private CancellationTokenSource? _cts;
    /// <summary>
    /// async void because it is fired from events; each call cancels the previous one so an older,
    /// slower search cannot overwrite newer results.
    /// </summary>
    private async void Update(string raw)
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var q = raw.Trim();
        var items = new List<Item>();

        var words = q.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Offers a question for at least three characters ending in '?', or three or more words:
        // "wo ist rechnung" has 3 words and qualifies, "ab?" has 3 characters and also qualifies.
        if (q.Length >= 3 && (q.EndsWith('?') || words.Length >= 3))
        {
            items.Add(new("FRAGE", "", "", "", null));
            items.Add(new(null, "\uE945", $"„{q}“ fragen", "Antwort aus Ihren Dokumenten", () => _main.AskQuestion(q)));
        }

        // Befehle
        var acts = _actions.Where(a => words.All(w => a.T.Contains(w, StringComparison.CurrentCultureIgnoreCase))).ToList();
        // Commands appear immediately; an empty query has no words, so All is true and every
        // command is listed.
        Show(items, acts, [], []);

        // One-character queries stop here, with no document or folder search.
        if (q.Length < 2) return;
        // Debounces typing: a newer keystroke cancels the delay and this run ends silently.
        try { await Task.Delay(90, cts.Token); }
        catch { return; }

        var (docs, folders) = await Task.Run(() =>
        {
            var terms = DocSearch.Terms(q);
            // Title hits come first, then paths from full-text chunks; duplicates are removed
            // case-insensitively and at most 7 remain.
            var docs = S.Store.TitleMatches(terms, 6)
                .Concat(S.Store.FtsChunks(terms, 30, false).Select(c => c.Path))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(7).ToList();
            var folders = FolderRanker.Fuzzy(q, S.Index.Profiles.Select(p => p.Path), 5);
            return (docs, folders);
        });
        // Checked again after the background search, since a newer Update may have started
        // meanwhile.
        if (cts.IsCancellationRequested) return;
        Show(items, acts, docs, folders);
    }

    /// <summary>
    /// Builds rows in a fixed order: the question block, then documents, folders and commands, each
    /// under a header row.
    /// </summary>
    private void Show(List<Item> head, List<(string G, string T, string H, Action A)> acts, List<string> docs, List<string> folders)
    {
        var all = new List<Item>(head);
        if (docs.Count > 0)
        {
            all.Add(new("DOKUMENTE", "", "", "", null));
            foreach (var p in docs)
                all.Add(new(null,
                    (string)new ExtGlyphConverter().Convert(p, typeof(string), null!, null!),
                    Path.GetFileNameWithoutExtension(p),
                    string.Join(" › ", (Path.GetDirectoryName(p) ?? "").Split('\\').TakeLast(2)),
                    () => _main.ShowDocument(p)));
        }
        if (folders.Count > 0)
        {
            all.Add(new("ORDNER", "", "", "", null));
            // For C:\A\B\C the hint takes A, B, C and drops C, giving "A › B".
            foreach (var f in folders)
                all.Add(new(null, "\uE8B7", Path.GetFileName(f),
                    string.Join(" › ", f.Split('\\').TakeLast(3).SkipLast(1)),
                    () => _main.ShowFolder(f)));
        }
        if (acts.Count > 0)
        {
            all.Add(new("BEFEHLE", "", "", "", null));
            all.AddRange(acts.Select(a => new Item(null, a.G, a.T, a.H, a.A)));
        }
        // Only reached when there is no question block and nothing matched; the header is not
        // selectable, so Enter falls through to asking the typed text.
        if (all.Count == 0)
            all.Add(new("NICHTS GEFUNDEN – Enter stellt es als Frage", "", "", "", null));

        List.ItemsSource = all;
        // Selects the first runnable row, skipping headers; null if there is none.
        List.SelectedItem = all.FirstOrDefault(i => i.Selectable);
    }

    private void Keys(object s, KeyEventArgs e)
    {
        var items = List.ItemsSource as List<Item> ?? [];
        // Steps past header rows in either direction; if no selectable row lies that way, the
        // selection stays where it was.
        int Next(int from, int dir)
        {
            for (int i = from + dir; i >= 0 && i < items.Count; i += dir)
                if (items[i].Selectable) return i;
            return from;
        }
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.Up:
                List.SelectedIndex = Next(List.SelectedIndex, -1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                break;
            case Key.Down:
                List.SelectedIndex = Next(List.SelectedIndex, 1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                e.Handled = true;
                // A selected row wins over the typed text. The palette closes before the action
                // runs, except for the shortcut list, which the palette shows itself.
                if (List.SelectedItem is Item it && it.Run != null) { if (it.Run != (Action)ShowShortcuts) Close(); it.Run(); return; }
                // With no selectable row, non-empty text is asked as a question; empty text does
                // nothing.
                if (Input.Text.Trim().Length > 0)
                {
                    var q = Input.Text.Trim();
                    Close(); _main.AskQuestion(q);
                }
                break;
        }
    }

    private void ListClick(object s, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext is the row; clicks on headers, whose Run is null, are
        // ignored.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is Item it && it.Run != null)
        { if (it.Run != (Action)ShowShortcuts) Close(); it.Run(); }
    }

    private void BackdropClick(object s, MouseButtonEventArgs e) => Close();
    /// <summary>
    /// Marks the click handled so it does not bubble further up to outer handlers.
    /// </summary>
    private void CardClick(object s, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Only raises Closed; the palette does not hide or remove itself.
    /// </summary>
    private void Close() => Closed?.Invoke();
}
