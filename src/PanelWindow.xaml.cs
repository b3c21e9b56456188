/*
 * Runs the quick-access panel: it shows, places, fades in and hides itself, and hands keys, file
 * drops, file picks and card clicks on to the shared AppState, the App's other windows and Mail.
 * Toggle, ShowPanel and HidePanel cooperate through _hiddenAt, so a Toggle within 250 ms of a hide
 * is ignored. The static flags KeepOpen, Snapshot and Pinned each stop the panel from hiding
 * itself when it loses activation. Each construction replaces the static Speech and AppState's
 * PanelVisible delegate.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Microsoft.Win32;
using Ablage.Core;

namespace Ablage;

public partial class PanelWindow : Window
{
    /// <summary>
    /// The Deactivated handler hides the panel only while KeepOpen, Snapshot and Pinned are all
    /// false. AddFiles sets KeepOpen for the duration of its dialog.
    /// </summary>
    public static bool KeepOpen, Snapshot; // Snapshot: capture-only – laid out off screen
    /// <summary>
    /// Time of the last HidePanel. It starts at DateTime.MinValue, so the first Toggle is never
    /// blocked.
    /// </summary>
    private DateTime _hiddenAt;
    public static bool Pinned;

    /// <summary>The panel's voice dictation capture.</summary>
    public static Speech Speech { get; private set; } = null!;

    private static AppState S => AppState.Current;

    public PanelWindow()
    {
        InitializeComponent();
        DataContext = S;
        Speech = new Speech(S.PrepareSpeechAsync, S.TranscribeAsync);
        // AppState asks the window for its visibility through this delegate instead of holding the
        // window.
        S.PanelVisible = () => IsVisible;
        SourceInitialized += (_, _) => Theme.Backdrop(this, 3);
        Deactivated += (_, _) => { if (!KeepOpen && !Snapshot && !Pinned) HidePanel(); };
        PreviewKeyDown += OnKey;
        Drop += OnDrop;
        // Only file drops are accepted. The drop zone dims to 0.7 and is restored by DragLeave or
        // OnDrop.
        DragEnter += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; DropZone.Opacity = 0.7; };
        DragLeave += (_, _) => DropZone.Opacity = 1.0;
    }

    public void Toggle()
    {
        if (IsVisible)
        {
            HidePanel();
            return;
        }

        // Hidden at t, a Toggle at t+100 ms returns without showing, while one at t+300 ms shows
        // the panel.
        if ((DateTime.Now - _hiddenAt).TotalMilliseconds < 250)
            return;

        ShowPanel();
    }

    public void ShowPanel()
    {
        S.RefreshStatus();
        // A local engine other than "rules" gets its provider warmed and managed. Every other
        // setup warms only the embeddings.
        if (S.Settings.Mode == AIMode.Local && S.Settings.LocalEngine != "rules")
            S.Runtime.Prewarm(warmProvider: true, manageProvider: true, warmEmbedding: true);
        else
            S.Runtime.Prewarm(warmProvider: false, manageProvider: false, warmEmbedding: true);
        if (!IsVisible)
        {
            // Shown fully transparent so the layout can be measured and placed before the fade-in
            // makes it visible. The last fade still holds its end value, so it is removed first.
            BeginAnimation(OpacityProperty, null);
            Opacity = 0;
            Show();
        }

        UpdateLayout();
        // A snapshot is laid out 10000 px left of the screen at full opacity, with no placement,
        // focus or animation.
        if (Snapshot)
        {
            Left = -10000;
            Top = 0;
            Opacity = 1;
            return;
        }

        Place();
        Activate();
        Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);

        // Fades in over 140 ms while sliding up 10 px over 220 ms.
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140));
        var slide = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, fade);
        Slide.BeginAnimation(TranslateTransform.YProperty, slide);

        // With no items the search box gets focus. Otherwise focusing waits for Loaded priority so
        // the cards exist in the visual tree when FindChild searches it.
        if (S.Items.Count == 0)
            SearchBox.Focus();
        else
            Dispatcher.BeginInvoke(() => FocusFirstCard(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void FocusFirstCard() => FindChild<ItemCard>(this)?.Focus();

    /// <summary>The first element of type T below parent, depth first.</summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Each child is tested, then searched into, before its next sibling. If no match is found,
        // null is returned.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (VisualTreeHelper.GetChild(parent, i) is var c && (c as T ?? FindChild<T>(c)) is { } hit) return hit;
        return null;
    }

    public void HidePanel()
    {
        if (!IsVisible) return;
        _hiddenAt = DateTime.Now;
        Hide();
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        var full = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        // Height is capped at the work area minus 24. A work area that starts past the screen's
        // left or top edge puts the panel 12 px from that edge, otherwise 12 px from the right or
        // bottom. Example: on a 1920×1080 screen with a 1040-high work area at 0,0, Left = 1920 −
        // Width − 12 and Top = 1040 − h − 12.
        var h = Math.Min(ActualHeight, area.Height - 24);
        Left = area.Left > full.Left ? area.Left + 12 : area.Right - Width - 12;
        Top = area.Top > full.Top ? area.Top + 12 : area.Bottom - h - 12;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Re-placing after a resize keeps the panel in its corner as its height changes.
        if (IsVisible && !Snapshot) Place();
    }

    private void OnKey(object s, KeyEventArgs e)
    {
        // Ctrl+Z undoes only when focus is outside a TextBox, so text editing keeps its own undo.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (e.Key == Key.Escape)
        {
            // While searching, Escape first clears the query. A second press then hides the panel.
            if (S.Searching) S.Query = ""; else HidePanel();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.Z && Keyboard.FocusedElement is not TextBox) { S.Undo(); e.Handled = true; }
        else if (ctrl && e.Key == Key.F) { SearchBox.Focus(); SearchBox.SelectAll(); e.Handled = true; }
    }

    private void OnDrop(object s, DragEventArgs e)
    {
        DropZone.Opacity = 1;
        // Anything other than a file list is ignored, and each dropped file is ingested with
        // prompting.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        foreach (var f in files)
            S.Ingest(f, prompt: true);
    }

    private void Search_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            S.Ask();
            e.Handled = true;
        }
    }

    private void ClearSearch(object s, RoutedEventArgs e) { S.Query = ""; SearchBox.Focus(); }

    private void Undo(object s, RoutedEventArgs e) => S.Undo();
    private void CloseMessage(object s, RoutedEventArgs e) => S.Message = "";
    private void Upgrade(object s, RoutedEventArgs e) => AppState.Open("https://vendor.example/premium");

    private void AddFiles(object s, RoutedEventArgs e)
    {
        // The modal dialog deactivates the panel, so KeepOpen keeps it shown. The finally block
        // resets the flag and reactivates the panel even if the dialog throws.
        KeepOpen = true;
        try
        {
            var dlg = new OpenFileDialog { Title = "Dokumente hinzufügen", Multiselect = true,
                Filter = "Dokumente und Scans|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.heic|Alle Dateien|*.*" };
            if (dlg.ShowDialog(this) == true)
                foreach (var f in dlg.FileNames) S.Ingest(f, prompt: true);
        }
        finally { KeepOpen = false; Activate(); }
    }

    private void OpenSettings(object s, RoutedEventArgs e) { HidePanel(); ((App)Application.Current).ShowSettings(); }
    /// <summary>
    /// Opens "ask" while searching, "inbox" when items exist, and otherwise null.
    /// </summary>
    private void OpenMain(object s, RoutedEventArgs e) { HidePanel(); ((App)Application.Current).ShowMain(S.Searching ? "ask" : S.Items.Count > 0 ? "inbox" : null); }
    private void OpenMainAsk(object s, RoutedEventArgs e) { HidePanel(); ((App)Application.Current).ShowMain("ask"); }
    /// <summary>
    /// An indeterminate (null) check state counts as unpinned.
    /// </summary>
    private void PinChanged(object s, RoutedEventArgs e) => Pinned = PinBtn.IsChecked == true;

    // cards: click opens, right-click offers open/reveal/mail
    private static string? TagOf(object? s) => (s as FrameworkElement)?.Tag as string ?? ((s as MenuItem)?.DataContext is DocResult d ? d.Path : null);
    private void OpenDoc(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) AppState.Open(p); }
    private void OpenDocMenu(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) AppState.Open(p); }
    private void RevealDocMenu(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) AppState.Reveal(p); }
    /// <summary>
    /// Composes on the thread pool, passing the file name without extension and the single path.
    /// </summary>
    private void MailDocMenu(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) Task.Run(() => Mail.Compose(null, Path.GetFileNameWithoutExtension(p), [p])); }

    private void OpenFolderHit(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) AppState.Open(p); }

    private void OpenRecent(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) AppState.Open(p); }
    private void RevealRecent(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) AppState.Reveal(p); }
    private void MailRecent(object s, RoutedEventArgs e) { if (TagOf(s) is { } p) Task.Run(() => Mail.Compose(null, Path.GetFileNameWithoutExtension(p), [p])); }
}
