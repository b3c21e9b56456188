using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Ablage.Core;

namespace Ablage;

public partial class MainWindow : Window
{
    static AppState S => AppState.Current;
    readonly Dictionary<string, FrameworkElement> _pages = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = S;
        // The backdrop needs a window handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => Theme.Backdrop(this, 2);
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                foreach (var f in files) S.Ingest(f, true);
                Show("inbox");
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            // While onboarding covers the window, shortcuts are ignored so they cannot navigate
            // behind it.
            if (Overlay.Visibility == Visibility.Visible) return;
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.K)
            { OpenPalette(this, new RoutedEventArgs()); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            { Show("ask"); _pages["ask"].Let(p => ((AskPage)p).FocusSearch()); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.D1)
            { Show("ask"); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.D2)
            { Show("inbox"); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.D3)
            { Show("docs"); e.Handled = true; }
        };
        Closing += (_, e) =>
        {
            // Closing only hides the window so the app keeps running in the tray; the hint is
            // shown once and persisted.
            e.Cancel = true;
            Hide();
            if (!S.Settings.TrayHintShown)
            {
                S.Settings.TrayHintShown = true;
                S.Settings.Save();
                S.RaiseNotify("Ablage läuft weiter", "Unten rechts neben der Uhr – ein Klick aufs Symbol öffnet das Schnellfenster.");
            }
        };
        Loaded += (_, _) => Show("ask");
    }

    /// <summary>
    /// Pages are created on first use and cached, so each keeps its state across switches; unknown
    /// keys yield the ask page.
    /// </summary>
    FrameworkElement Page(string key) => _pages.TryGetValue(key, out var p) ? p : _pages[key] = key switch
    {
        "inbox" => new InboxPage(),
        "docs" => new DocumentsPage(),
        "settings" => new SettingsPage(),
        _ => new AskPage(),
    };
    public void Show(string key)
    {
        var nav = key switch { "inbox" => NavInbox, "docs" => NavDocs, "settings" => NavSettings, _ => NavAsk };
        // Checking the radio button raises Navigate, which sets the content; only when it is
        // already checked does this set it directly.
        if (nav.IsChecked != true) { nav.IsChecked = true; return; }
        Host.Content = Page(key);
    }
    void Navigate(object s, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent before Host exists.
        if (!IsLoaded && Host == null) return;
        if (s is RadioButton r && r.Tag is string key)
        {
            Host.Content = Page(key);
            Host.BeginAnimation(OpacityProperty, new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(160)));
        }
    }
    void OpenPalette(object s, RoutedEventArgs e) => OpenPaletteWith("");
    public void OpenPaletteWith(string text)
    {
        var palette = new CommandPalette(this, text);
        // The palette clears its host on close so the next opening starts with a fresh instance.
        palette.Closed += () => { PaletteHost.Visibility = Visibility.Collapsed; PaletteHost.Content = null; };
        PaletteHost.Content = palette;
        PaletteHost.Visibility = Visibility.Visible;
    }
    void OpenPlan(object s, RoutedEventArgs e) => Show("settings");
    void InstallUpdate(object s, RoutedEventArgs e) => S.InstallUpdate();

    public void AddFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Dokumente hinzufügen",
            Filter = "Dokumente und Scans|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.heic|Alle Dateien|*.*" };
        if (dlg.ShowDialog(this) == true) foreach (var f in dlg.FileNames) S.Ingest(f, true);
    }
    public void AskQuestion(string q) { Show("ask"); S.Query = q; S.Ask(); }
    public void ShowDocument(string path) { Show("ask"); ((AskPage)Page("ask")).ShowDocument(path); }
    public void ShowFolder(string path) { Show("docs"); ((DocumentsPage)Page("docs")).OpenFolder(path); }
    public void Bring()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
    public void ShowOnboarding()
    {
        // Any open palette is removed first so it cannot sit above the onboarding overlay.
        PaletteHost.Visibility = Visibility.Collapsed;
        PaletteHost.Content = null;
        var view = new OnboardingView();
        view.Finished += () => { Overlay.Visibility = Visibility.Collapsed; Overlay.Content = null; Show("ask"); };
        Overlay.Content = view;
        Overlay.Visibility = Visibility.Visible;
    }
}
