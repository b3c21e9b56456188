/*
 * Shows the configured root folders as a lazily loaded tree and, for the selected folder, a
 * filterable list of its subfolders followed by its files, with a preview pane for the selected
 * file. Selecting a tree node calls LoadFolder, which enumerates on a worker thread and uses a
 * version counter so only the latest load updates the page. The filter then narrows the loaded
 * rows by name. Double-clicking a file opens it through AppState and double-clicking a folder
 * moves into it. New folders are added as tree nodes, and adding roots saves settings, updates the
 * index and library, and rebuilds the tree.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ablage.Core;

namespace Ablage;

/// <summary>
/// The document tree: a folder tree in a pane next to a list of that folder's files.
/// </summary>
public partial class DocumentsPage : UserControl
{
    public DocumentsPage()
    {
        InitializeComponent();
        BuildTree();
        Preview.Closed += () => { Files.SelectedIndex = -1; };
        Preview.Moved += (_, _) => { if (_folder is not null) LoadFolder(_folder); }; // the row is gone (renamed away)
        // Reloading when the page becomes visible again picks up changes made on disk while it was
        // hidden.
        IsVisibleChanged += (_, _) => { if (IsVisible && _folder is not null) LoadFolder(_folder); };
    }

    static AppState S => AppState.Current;

    /// <summary>
    /// Hidden and system entries are skipped, and inaccessible ones are passed over instead of
    /// throwing. SafeDirs, HasSubfolders and LoadFolder all share these options, so the tree and
    /// the list agree on which folders appear.
    /// </summary>
    private static readonly EnumerationOptions Opts =
        new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };

    private string? _folder;
    /// <summary>
    /// Each LoadFolder call increments this. A load whose number no longer matches when its worker
    /// returns discards its result.
    /// </summary>
    private int _version;
    /// <summary>
    /// Holds every row of the current folder before filtering. LoadFolder replaces it and
    /// ApplyFilter reads it.
    /// </summary>
    private List<FileRow> _all = [];

    /// <summary>
    /// Folder rows have IsFolder true and an empty Ext. For files, Name leaves out the extension.
    /// </summary>
    public sealed record FileRow(string Path, string Name, string Ext, DateTime Modified, bool IsFolder = false);

    // The tree, with folders loading their subfolders as they are expanded.

    private void BuildTree()
    {
        Tree.Items.Clear();
        foreach (var root in S.Settings.Roots.Where(Directory.Exists))
            Tree.Items.Add(Node(root, root: true));

        // Selecting the first root raises FolderSelected, which loads it. With no existing roots,
        // the texts prompt the user to share a folder instead.
        if (Tree.Items.Count > 0) ((TreeViewItem)Tree.Items[0]!).IsSelected = true;
        else { FolderTitle.Text = "Noch keine Ordner"; FolderInfo.Text = "Geben Sie links einen Ordner frei, damit Ablage ihn kennt."; }
    }

    private TreeViewItem Node(string path, bool root = false)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Glyph"), Text = "\uE8B7",
            Margin = new(0, 0, 8, 0), Foreground = (Brush)FindResource(root ? "Accent" : "Ink2"),
        });
        // For a root the label is the last segment after trimming backslashes. A drive root such
        // as C:\ yields an empty name, so the full path is shown.
        panel.Children.Add(new TextBlock
        {
            Text = root ? (Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } r ? r : path) : Path.GetFileName(path),
            FontSize = 13, FontWeight = root ? FontWeights.SemiBold : FontWeights.Normal,
        });

        var item = new TreeViewItem { Header = panel, Tag = path, ToolTip = path };
        // The string stands in until the first expand. The Expanded handler looks for a lone
        // string child to know the folder has not been loaded.
        if (HasSubfolders(path)) item.Items.Add("…"); // placeholder so the arrow appears

        item.Expanded += (_, e) =>
        {
            // Expanded bubbles up from nested items, so the source check keeps a child's expansion
            // from reloading this node. The count and type check let the load run only once, while
            // the placeholder is still there.
            if (!ReferenceEquals(e.OriginalSource, item) || item.Items.Count != 1 || item.Items[0] is not string) return;
            item.Items.Clear();
            foreach (var child in SafeDirs(path)) item.Items.Add(Node(child));
        };

        return item;
    }

    private static IEnumerable<string> SafeDirs(string p)
    {
        // The list is materialized inside the try, so enumeration errors are caught here and give
        // an empty list instead of failing while the tree is filled.
        try { return Directory.EnumerateDirectories(p, "*", Opts).OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch { return []; }
    }

    private static bool HasSubfolders(string p)
    {
        // Any stops at the first subfolder. A folder that can't be read counts as having none, so
        // it gets no expand arrow.
        try { return Directory.EnumerateDirectories(p, "*", Opts).Any(); }
        catch { return false; }
    }

    private void FolderSelected(object s, RoutedPropertyChangedEventArgs<object?> e)
    {
        // Only nodes with a string Tag load, and the load runs without being awaited.
        if (Tree.SelectedItem is TreeViewItem { Tag: string path }) LoadFolder(path);
    }

    /// <summary>Navigate to a folder from elsewhere in the app.</summary>
    public async Task OpenFolder(string path)
    {
        await LoadFolder(path);
    }

    private async Task LoadFolder(string path)
    {
        int v = ++_version;
        _folder = path;
        FolderTitle.Text = Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } n ? n : path;

        var rows = await Task.Run(() =>
        {
            try
            {
                var dir = new DirectoryInfo(path);
                var dirs = dir.EnumerateDirectories("*", Opts).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                              .Select(d => new FileRow(d.FullName, d.Name, "", d.LastWriteTime, true));
                // Names starting with ~$ are left out. Files are sorted newest first, while
                // folders stay alphabetical ahead of them.
                var files = dir.EnumerateFiles("*", Opts).Where(f => !f.Name.StartsWith("~$"))
                               .OrderByDescending(f => f.LastWriteTime)
                               .Select(f => new FileRow(f.FullName, Path.GetFileNameWithoutExtension(f.Name), f.Extension, f.LastWriteTime));
                return dirs.Concat(files).ToList();
            }
            catch { return new List<FileRow>(); }
        });

        if (v != _version) return; // clicked something else meanwhile

        _all = rows;
        int dirCount = rows.Count(r => r.IsFolder), fileCount = rows.Count - dirCount;
        // Example: 2 folders and 1 file give "2 Ordner · 1 Datei". No folders and 1200 files give
        // "1200 Dateien" written with the current culture's group separator.
        FolderInfo.Text = $"{(dirCount > 0 ? $"{dirCount} Ordner · " : "")}{(fileCount == 1 ? "1 Datei" : $"{fileCount:N0} Dateien")}";
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        string q = Filter.Text.Trim();
        // An empty query binds the full list as is. Otherwise rows match on a case-insensitive
        // substring of Name, which excludes file extensions.
        var shown = q.Length == 0 ? _all : _all.Where(r => r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        Files.ItemsSource = shown;
        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FilterChanged(object s, TextChangedEventArgs e) => ApplyFilter();

    private void FileSelected(object s, SelectionChangedEventArgs e)
    {
        var row = Files.SelectedItem as FileRow;
        if (row?.IsFolder == true) row = null;              // folders open on double click, not here
        Preview.Path = row?.Path;
        // The preview column collapses to zero width when no file is selected.
        PreviewCol.Width = row is null ? new(0) : new(360);
    }

    private void OpenFile(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Files.SelectedItem is not FileRow row) return;
        if (!row.IsFolder) { AppState.Open(row.Path); return; }

        // Double click on a folder: select it in the tree and open it.
        if (Tree.SelectedItem is TreeViewItem parent)
        {
            // Expanding first makes the node load its subfolders, so the matching child can be
            // found and selected, which loads it through FolderSelected. If nothing matches, the
            // folder is loaded directly and the tree selection stays unchanged.
            parent.IsExpanded = true;
            foreach (var child in parent.Items.OfType<TreeViewItem>())
                if (string.Equals(child.Tag as string, row.Path, StringComparison.OrdinalIgnoreCase))
                { child.IsSelected = true; child.BringIntoView(); return; }
        }
        LoadFolder(row.Path);
    }

    private void OpenInExplorer(object s, RoutedEventArgs e)
    {
        if (_folder is not null) AppState.Open(_folder);
    }

    private void NewFolder(object s, RoutedEventArgs e)
    {
        // Does nothing unless a folder is loaded and a tree node is selected. The new folder goes
        // under that node.
        if (_folder is null || Tree.SelectedItem is not TreeViewItem parent) return;
        string path = FileNaming.UniquePath(_folder, "Neuer Ordner", "");
        try
        {
            Directory.CreateDirectory(path);
            // Expanding first loads a folder still holding its placeholder, the new one among its
            // other subfolders. A folder loaded before gets only the new node.
            parent.IsExpanded = true;
            var node = parent.Items.OfType<TreeViewItem>().FirstOrDefault(i => string.Equals(i.Tag as string, path, StringComparison.OrdinalIgnoreCase));
            if (node is null) parent.Items.Add(node = Node(path));
            // Selecting the node loads the new, empty folder into the list.
            node.IsSelected = true;
        }
        catch (Exception ex) { FolderInfo.Text = "Ordner anlegen ging nicht: " + ex.Message; }
    }

    private void AddRoot(object s, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Ordner freigeben", Multiselect = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        foreach (var f in dialog.FolderNames)
            if (!S.Settings.Roots.Contains(f, StringComparer.OrdinalIgnoreCase)) S.Settings.Roots.Add(f);
        S.Settings.Save();
        S.Index.SetRoots(S.Settings.Roots);
        S.Library.Rescan();
        // Rebuilding recreates every node, so earlier expansions are lost and the first root is
        // selected again.
        BuildTree();
    }
}
