/*
 * Shows a popup list of candidate target folders and reports the chosen path through a callback.
 * Build lists ranked suggestions from the document text, then up to five recent folders, then the
 * root folders, each group under a header row. A path shows only if it exists and has not appeared
 * in an earlier group. Typing in the search box replaces the list with fuzzy matches over indexed
 * profile paths, and clearing it restores the grouped list. The private constructor means callers
 * go through Open, which attaches the popup that Close hides.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ablage.Core;

namespace Ablage;

/// <summary>Ordner-Wahl im Ablage-Stil: Luftzug, gesucht wird von selbst mit.</summary>
public partial class FolderPicker : UserControl
{
    private static AppState S => AppState.Current;

    private readonly string _docText;
    private readonly Action<string> _picked;
    private Popup? _popup;
    /// <summary>
    /// Path of the last selected non-header row, used by NewFolder as the parent; it keeps its
    /// value when the list is rebuilt.
    /// </summary>
    private string? _parent;
    /// <summary>
    /// The grouped list from Build, shown again whenever the search text trims to empty.
    /// </summary>
    private List<Row> _base = [];

    private FolderPicker(string docText, Action<string> picked)
    {
        InitializeComponent();
        _docText = docText;
        _picked = picked;
        Build();
        // Only path rows update _parent, so landing on a header keeps the previous parent.
        List.SelectionChanged += (_, _) => { if (List.SelectedItem is Row r && r.Selectable) _parent = r.Path; };
        Loaded += (_, _) => Search.Focus();
    }

    /// <summary>Öffnet das Luftzug-Fenster an der Ordnerzeile.</summary>
    public static void Open(FrameworkElement anchor, string docText, Action<string> picked)
    {
        var ui = new FolderPicker(docText, picked);
        var pop = new Popup
        {
            Child = ui,
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            HorizontalOffset = -12,
            VerticalOffset = -6,
        };
        // Set after construction so Close can hide the popup.
        ui._popup = pop;
        pop.IsOpen = true;
    }

    private void Build()
    {
        var rows = new List<Row>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddGroup(string header, IEnumerable<(string path, string hint)> items)
        {
            // The shared set deduplicates case-insensitively across groups. Missing directories
            // fail the first test and are never added to it. A recent folder that is also a
            // suggestion appears only under VORSCHLÄGE.
            var live = items.Where(i => Directory.Exists(i.path) && seen.Add(i.path)).ToList();
            // An empty group adds no header.
            if (live.Count == 0) return;
            rows.Add(new Row(header, "", ""));
            rows.AddRange(live.Select(i => new Row(null, i.path, i.hint)));
        }

        // Was der Index zum Dokument sagt, steht ganz oben — der Nutzer muss den Ordner nur noch bestätigen.
        if (!string.IsNullOrWhiteSpace(_docText))
        {
            var fields = RuleExtractor.Extract(_docText);
            // Only the first 600 characters of the document are used, after the Firma and Typ
            // fields.
            var text = string.Join(" ", [fields.Firma, fields.Typ, _docText.Length > 600 ? _docText[..600] : _docText]);
            var ranks = FolderRanker.Rank(text, fields.Firma.ToLowerInvariant() + "|" + fields.Typ.ToLowerInvariant(), S.Index.Profiles, S.Store.History());
            // Only the top-ranked folder gets the hint text.
            AddGroup("VORSCHLÄGE", ranks.Select((r, i) => (r.Path, i == 0 ? "passt am besten" : "")));
        }

        AddGroup("ZULETZT BENUTZT", S.Settings.RecentFolders.Take(5).Select(p => (p, "")));
        AddGroup("IHRE ORDNER", S.Settings.Roots.Select(p => (p, "")));
        _base = rows;
        Show(rows);
    }

    private void Show(List<Row> rows)
    {
        List.ItemsSource = rows;
        // Selects the first path row, or nothing if every row is a header.
        List.SelectedItem = rows.FirstOrDefault(r => r.Selectable);
    }

    private void SearchChanged(object s, TextChangedEventArgs e)
    {
        var q = Search.Text.Trim();
        if (q.Length == 0) { Show(_base); return; }
        var hits = FolderRanker.Fuzzy(q, S.Index.Profiles.Select(p => p.Path));
        var rows = new List<Row> { new("TREFFER", "", "") };
        rows.AddRange(hits.Select(h => new Row(null, h, "")));
        // With no hits the list is a single header, so Enter and clicks pick nothing.
        if (hits.Count == 0)
            rows = [new Row("KEIN ORDNER GEFUNDEN – mit „+ Neuer Ordner hier“ anlegen", "", "")];
        Show(rows);
    }

    private void Keys(object s, KeyEventArgs e)
    {
        var items = List.ItemsSource as List<Row> ?? [];
        int Next(int from, int dir)
        {
            // Steps from the current index in one direction and skips headers. It returns the
            // start index if no path row is found. With nothing selected (-1), Down tries index 0
            // first, while Up stays at -1.
            for (int i = from + dir; i >= 0 && i < items.Count; i += dir)
                if (items[i].Selectable) return i;
            return from;
        }
        switch (e.Key)
        {
            case Key.Down: List.SelectedIndex = Next(List.SelectedIndex, 1); List.ScrollIntoView(List.SelectedItem); e.Handled = true; break;
            case Key.Up: List.SelectedIndex = Next(List.SelectedIndex, -1); List.ScrollIntoView(List.SelectedItem); e.Handled = true; break;
            case Key.Enter: Pick(List.SelectedItem as Row); e.Handled = true; break;
            case Key.Escape: Close(); e.Handled = true; break;
        }
    }

    private void ListClick(object s, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is Row r && r.Selectable) Pick(r);
    }

    private void Pick(Row? r)
    {
        if (r is null || !r.Selectable) return;
        // The popup closes before the callback runs.
        Close();
        _picked(r.Path);
    }

    private void Close()
    {
        if (_popup is not null) _popup.IsOpen = false;
    }

    private void Browse(object s, RoutedEventArgs e)
    {
        Close();
        // KeepOpen stays true for the whole dialog and is reset in finally even if the dialog
        // throws. Cancelling skips the callback.
        PanelWindow.KeepOpen = true;
        try
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Zielordner wählen",
                InitialDirectory = S.Settings.Roots.FirstOrDefault() ?? "",
            };
            if (dlg.ShowDialog() == true) _picked(dlg.FolderName);
        }
        finally { PanelWindow.KeepOpen = false; }
    }

    private void NewFolder(object s, RoutedEventArgs e)
    {
        var parent = _parent;
        var name = FileNaming.Sanitize(Search.Text.Trim());
        // The parent is checked before the name. Problems are reported through Search.Tag and the
        // popup stays open.
        if (parent is null || !Directory.Exists(parent))
        { Search.Tag = "Erst einen Ordner markieren, dann Namen eingeben"; return; }
        if (Search.Text.Trim().Length == 0)
        { Search.Tag = "Namen für den neuen Ordner eingeben …"; Search.Focus(); return; }
        var path = Path.Combine(parent, name);
        try
        {
            Directory.CreateDirectory(path);
            Close();
            _picked(path);
        }
        catch (Exception ex) { Search.Tag = "Ging nicht: " + ex.Message; }
    }

    /// <summary>
    /// A header row has Header set and an empty Path. A path row has Header null and is the only
    /// kind that can be picked.
    /// </summary>
    public sealed record Row(string? Header, string Path, string Hint)
    {
        public bool Selectable => Header is null;
        public Visibility HeaderVis => Header is null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility RowVis => Header is null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Keeps the last three non-empty segments. For C:\A\B\C\D this gives B, C, D, so Head is
        /// "B  ›  C  ›  " and Tail is "D".
        /// </summary>
        private string[] Parts => Path.Split(System.IO.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).TakeLast(3).ToArray();
        public string Head => Header is not null || Parts.Length <= 1 ? "" : string.Join("  ›  ", Parts.SkipLast(1)) + "  ›  ";
        public string Tail => Header is not null || Parts.Length == 0 ? "" : Parts[^1];
    }
}
