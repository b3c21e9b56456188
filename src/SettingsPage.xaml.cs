/*
 * Builds the settings page, keeping its controls in step with the shared Settings object. The
 * constructor copies each setting into its control while _loading is true, so change handlers
 * fired during setup return early; it then clears the flag and refreshes the premium, local-model
 * and file-name preview displays. Each change handler writes the edited values back into Settings,
 * calls Save and then triggers the matching part of AppState, such as the watcher, index, library
 * or status. In the file-name section, the order and checked state of the part rows, plus the
 * separator, date format, prefix and casing, form the NamingScheme that is both saved and
 * previewed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ablage.Core;
using Microsoft.Win32;

namespace Ablage;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// These shorthands read AppState.Current again on every access, so the page always works with
    /// whatever instance and Settings object are current at that moment.
    /// </summary>
    private static AppState S => AppState.Current;
    private static Settings St => S.Settings;

    /// <summary>
    /// Editable copy of St.Roots bound to the list; SaveRoots copies it back as a whole rather than
    /// applying single changes.
    /// </summary>
    private readonly ObservableCollection<string> _roots;
    private readonly ObservableCollection<PartRow> _parts = [];
    /// <summary>
    /// Raised during construction and in ResetNaming; handlers check it so that filling controls
    /// from code does not save half-filled settings.
    /// </summary>
    private bool _loading = true;

    public SettingsPage()
    {
        InitializeComponent();

        _roots = new ObservableCollection<string>(St.Roots);
        RootsList.ItemsSource = _roots;
        WatchScan.IsChecked = St.WatchScanFolder;
        ScanFolder.Text = St.ScanFolder;
        IndexOn.IsChecked = St.IndexEnabled;

        PartsList.ItemsSource = _parts;
        // The combo boxes hold only display names; the selected index is later mapped back into
        // Seps and Cases, so the items must keep the same order as those arrays.
        foreach (var (n, _) in Seps) Sep.Items.Add(n);
        foreach (var f in DateFormats) DateFmt.Items.Add(f);
        foreach (var (n, _) in Cases) CaseBox.Items.Add(n);
        ShowScheme(St.Scheme, St.LearnFolderStyle);
        // The custom section starts collapsed only when the stored scheme matches the default and
        // folder-style learning is on.
        NameCustom.IsExpanded = !IsRecommended(St.Scheme, St.LearnFolderStyle);

        ModeCloud.IsChecked = St.Mode == AIMode.Cloud;
        ModeLocal.IsChecked = St.Mode == AIMode.Local;
        ModeApi.IsChecked = St.Mode == AIMode.Api;
        Custom.IsExpanded = St.Mode != AIMode.Cloud;
        ApiKey.Password = St.ApiKey;
        ApiModel.Text = St.ApiModel;
        Hotkey.Text = St.Hotkey;
        Autostart.IsChecked = St.Autostart;
        // ToString(3) yields major.minor.build; with a null version only the prefix text remains.
        Version.Text = "Ablage für Windows " + typeof(App).Assembly.GetName().Version?.ToString(3);

        // Progress events can arrive from the background download task, so the handler marshals to
        // the UI thread.
        S.Runtime.Progress += OnRuntimeProgress;
        S.PropertyChanged += (_, e) => { if (e.PropertyName is "CloudState" or "Usage") UpdatePremium(); };
        // The flag is cleared only after every control holds its stored value, so the three update
        // calls below work with real data.
        _loading = false;
        UpdatePremium();
        UpdateLocal();
        UpdatePreview();
    }

    // MARK: - KI

    private void ModeChanged(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        // All three flags are written on any change, so AppState receives the full new choice
        // whichever radio button raised the event.
        S.ModeCloud = ModeCloud.IsChecked == true;
        S.ModeLocal = ModeLocal.IsChecked == true;
        S.ModeApi = ModeApi.IsChecked == true;
        UpdateLocal();
    }

    private void UpdateLocal()
    {
        var chat = LocalRuntime.ChatModelForThisPc;
        // Collects the chat and embedding models not yet installed; their sizes are summed for the
        // texts below, e.g. 4,000,000,000 plus 300,000,000 bytes shows as "4.3 GB".
        var missing = new[] { chat, LocalRuntime.EmbedModel }.Where(a => !LocalRuntime.IsInstalled(a)).ToList();
        LocalInfo.Text = $"Die KI ({chat.Label}) läuft auf Ihrem Rechner, kein Text verlässt den PC. Langsamer als „Empfohlen“; {LocalRuntime.RamGB:F0} GB Arbeitsspeicher erkannt"
                       + (LocalRuntime.HasVulkan ? ", die Grafikkarte hilft mit." : ".");
        ModelState.Text = missing.Count == 0
            ? "KI-Modelle sind geladen und bereit."
            : $"Dafür lädt Ablage einmalig KI-Modelle (etwa {missing.Sum(a => a.Size) / 1e9:F1} GB).";
        DownloadBtn.Content = $"Jetzt laden ({missing.Sum(a => a.Size) / 1e9:F1} GB)";
        DownloadBtn.Visibility = missing.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Lokale Modelle nur melden, wenn sie gerade nicht gebraucht werden – sonst sähe jeder ohne Bedarf
        // eine Speicher-Meldung.
        long local = St.Mode == AIMode.Local ? 0 : LocalRuntime.LocalBytes;
        // In Local mode local is forced to 0, so the box stays hidden; otherwise it appears once
        // the models take more than 20,000,000 bytes, e.g. 2,500,000,000 bytes reads as 2.5 GB.
        FreeSpace.Visibility = local > 20_000_000 ? Visibility.Visible : Visibility.Collapsed;
        FreeText.Text = $"Lokale KI-Modelle für „Privat“ belegen {local / 1e9:F1} GB und werden gerade nicht gebraucht.";
    }

    private async void RemoveLocalAI(object s, RoutedEventArgs e)
    {
        // The button stays disabled until removal finishes so a second click cannot start another
        // removal.
        FreeBtn.IsEnabled = false;
        long freed = await S.Runtime.RemoveLocalAsync();
        FreeBtn.IsEnabled = true;
        UpdateLocal();
        S.RaiseNotify("Speicher freigegeben", $"{freed / 1e9:F1} GB gelöscht. Für „Privat“ lädt Ablage die Modelle bei Bedarf neu.");
    }

    /// <summary>
    /// The models load in order embed, chat, then the Vulkan or CPU runtime; after an exception the
    /// finally block still re-enables the button, hides the bar and recounts what is missing, and
    /// then shows the error in place of the count.
    /// </summary>
    private async void DownloadModels(object s, RoutedEventArgs e)
    {
        string? failed = null;
        DownloadBtn.IsEnabled = false;
        ModelProgress.Visibility = Visibility.Visible;
        try
        {
            // Task.Run keeps the downloads off the UI thread; progress comes back through
            // OnRuntimeProgress, and an exception surfaces at this await.
            await Task.Run(async () =>
            {
                await S.Runtime.EnsureAsync(LocalRuntime.EmbedModel, CancellationToken.None);
                await S.Runtime.EnsureAsync(LocalRuntime.ChatModelForThisPc, CancellationToken.None);
                // Only one runtime build is fetched, chosen by whether Vulkan was detected.
                await S.Runtime.EnsureAsync(LocalRuntime.HasVulkan ? LocalRuntime.LlamaVulkan : LocalRuntime.LlamaCpu, CancellationToken.None);
            });
        }
        catch (Exception ex) { failed = "Unterbrochen: " + ex.Message + " – beim nächsten Mal geht es dort weiter."; }
        finally { DownloadBtn.IsEnabled = true; ModelProgress.Visibility = Visibility.Collapsed; UpdateLocal(); if (failed is not null) ModelState.Text = failed; }
    }

    /// <summary>
    /// BeginInvoke queues the update on the UI thread. The text changes only while the bar is
    /// visible and p is below 1, so a final 100% event does not overwrite the count that
    /// UpdateLocal writes afterwards; p = 0.42 shows as about "… 42 %".
    /// </summary>
    private void OnRuntimeProgress(string text, double p) => Dispatcher.BeginInvoke(() =>
    {
        ModelProgress.Value = p;
        if (p < 1 && ModelProgress.Visibility == Visibility.Visible) ModelState.Text = $"{text} … {p:P0}";
    });

    private void ApiChanged(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        St.ApiKey = ApiKey.Password;
        // An empty or whitespace-only model name falls back to a fixed default name.
        St.ApiModel = ApiModel.Text.Trim().Length > 0 ? ApiModel.Text.Trim() : "gpt-6-luna";
        St.Save();
        S.RefreshStatus();
    }

    private async void TestApi(object s, RoutedEventArgs e)
    {
        // Saves the typed key and model first, so the test uses exactly what is on screen.
        ApiChanged(s, e);
        ApiResult.Text = "Teste …";
        try
        {
            // A 30-second timeout cancels the request; the resulting cancellation lands in the
            // catch block like any other error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var r = await ChatAnalyzer.OpenAI(S.Http, St.ApiKey, St.ApiModel)
                .AnalyzeAsync("Rechnung Nr. 1 der Muster GmbH vom 01.02.2025", [], cts.Token);
            ApiResult.Text = $"Funktioniert. Erkannt: {r.Firma}, {r.Typ}.";
            ApiResult.Foreground = (Brush)FindResource("Good");
        }
        catch (Exception ex)
        {
            // With no key entered, a prompt for the key replaces the raw exception message.
            ApiResult.Text = St.ApiKey.Length == 0 ? "Bitte zuerst einen Schlüssel eintragen." : "Fehler: " + ex.Message;
            ApiResult.Foreground = (Brush)FindResource("Bad");
        }
    }

    // MARK: - Freigabe

    private void SaveRoots()
    {
        // The index gets the new roots before the library rescans, so the rescan covers exactly
        // the saved folders.
        St.Roots = _roots.ToList();
        St.Save();
        S.Index.SetRoots(St.Roots);
        S.Library.Rescan();
    }

    private void AddRoot(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Ordner freigeben", Multiselect = true };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        foreach (var f in dlg.FolderNames)
            if (!_roots.Contains(f, StringComparer.OrdinalIgnoreCase)) _roots.Add(f);
        SaveRoots();
    }

    private void RemoveRoot(object s, RoutedEventArgs e)
    {
        // The button's Tag carries the root string it belongs to; anything else is ignored.
        if ((s as Button)?.Tag is string root) { _roots.Remove(root); SaveRoots(); }
    }

    private void PickScan(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Scan-Ordner wählen", InitialDirectory = ScanFolder.Text };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        ScanFolder.Text = dlg.FolderName;
        // Reuses ScanChanged so a picked folder is saved and the watcher restarted in one path.
        ScanChanged(s, e);
    }

    private void ScanChanged(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        St.ScanFolder = ScanFolder.Text;
        St.WatchScanFolder = WatchScan.IsChecked == true;
        St.Save();
        // The watcher is restarted after Save so it picks up the new folder and on/off state.
        S.RestartWatcher();
        S.RefreshStatus();
    }

    private void IndexChanged(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        St.IndexEnabled = IndexOn.IsChecked == true;
        St.Save();
        // Only turning the index on triggers a rescan; turning it off just saves the flag.
        if (St.IndexEnabled) S.Library.Rescan();
    }

    // MARK: - Dateinamen

    private sealed class PartRow : Observable
    {
        public NamePart Part { get; init; }
        /// <summary>
        /// Any value not listed falls through to "Betrag".
        /// </summary>
        public string Title => Part switch
        {
            NamePart.Datum => "Datum",
            NamePart.Firma => "Firma / Absender",
            NamePart.DokTyp => "Dokumenttyp",
            NamePart.Betreff => "Betreff",
            _ => "Betrag"
        };
        private bool _on;
        public bool On { get => _on; set => Set(ref _on, value); }
    }

    /// <summary>
    /// Each entry pairs the shown label with the separator text actually inserted into names.
    /// </summary>
    private static readonly (string, string)[] Seps =
        [("Leerzeichen", " "), ("Bindestrich mit Abstand  ( - )", " - "), ("Unterstrich  ( _ )", "_"), ("Bindestrich  ( - )", "-")];
    private static readonly (string, Casing)[] Cases =
        [("Wie erkannt", Casing.AsRead), ("alles klein", Casing.Lower), ("ALLES GROSS", Casing.Upper)];
    /// <summary>
    /// The first entry also serves as the fallback when a stored format is not in this list.
    /// </summary>
    private static readonly string[] DateFormats =
        ["yyyy-MM-dd", "yyyyMMdd", "dd.MM.yyyy", "yyyy_MM_dd", "yyyy-MM", "dd-MM-yyyy"];

    private void ShowScheme(NamingScheme s, bool learn)
    {
        _parts.Clear();
        // Enabled parts come first in scheme order, followed by the remaining NamePart values
        // unchecked, so the user can switch on parts that were missing from the scheme.
        foreach (var p in s.Parts) _parts.Add(new PartRow { Part = p, On = true });
        foreach (var p in Enum.GetValues<NamePart>().Where(p => !s.Parts.Contains(p))) _parts.Add(new PartRow { Part = p, On = false });
        // FindIndex returns -1 for an unlisted separator; Math.Max turns that into 0, the plain
        // space.
        Sep.SelectedIndex = Math.Max(0, Array.FindIndex(Seps, x => x.Item2 == s.Separator));
        DateFmt.SelectedItem = DateFormats.Contains(s.DateFormat) ? s.DateFormat : DateFormats[0];
        CaseBox.SelectedIndex = Math.Max(0, Array.FindIndex(Cases, c => c.Item2 == s.Casing));
        Prefix.Text = s.Prefix;
        LearnStyle.IsChecked = learn;
    }

    private static bool IsRecommended(NamingScheme s, bool learn)
    {
        var d = new NamingScheme();
        // Learning must be on and every field must equal a fresh NamingScheme, so switching
        // learning off alone already counts as a custom pattern.
        return learn && s.Parts.SequenceEqual(d.Parts) && s.Separator == d.Separator && s.DateFormat == d.DateFormat
            && string.IsNullOrEmpty(s.Prefix) && string.IsNullOrEmpty(s.Suffix) && s.Casing == d.Casing;
    }

    /// <summary>
    /// Rebuilds the scheme purely from the controls: checked rows in list order, with a -1
    /// selection clamped to the first entry and a missing date format falling back to "yyyy-MM-dd".
    /// </summary>
    private NamingScheme CurrentScheme() => new()
    {
        Parts = _parts.Where(p => p.On).Select(p => p.Part).ToList(),
        Separator = Seps[Math.Max(0, Sep.SelectedIndex)].Item2,
        DateFormat = DateFmt.SelectedItem as string ?? "yyyy-MM-dd",
        Prefix = Prefix.Text,
        Casing = Cases[Math.Max(0, CaseBox.SelectedIndex)].Item2
    };

    /// <summary>Blendet direkt zu „Name der Datei“ und öffnet den Bereich.</summary>
    internal void ShowNaming()
    {
        NameCustom.IsExpanded = true;
        // Forces a layout pass so the newly expanded section has a measured position before the
        // offset is computed.
        UpdateLayout();
        // Adds the title's position inside the scroll viewer to the current offset, minus 90, so
        // the title ends up 90 units below the top edge.
        Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset + NameTitle.TransformToAncestor(Scroll).Transform(new Point()).Y - 90);
    }

    private void ResetNaming(object s, RoutedEventArgs e)
    {
        // The flag keeps SchemeChanged from saving once per refilled control; the explicit call
        // below then saves once.
        _loading = true;
        ShowScheme(new NamingScheme(), learn: true);
        _loading = false;
        SchemeChanged(this, e);
    }

    private void SchemeChanged(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        St.Scheme = CurrentScheme();
        St.LearnFolderStyle = LearnStyle.IsChecked == true;
        St.Save();
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Fixed sample fields, so the preview shows how the current pattern formats a typical
        // document.
        var example = new DocFields { Datum = new DateTime(2026, 10, 2), Firma = "Stadtwerke", Typ = "Rechnung", Betreff = "Strom", Betrag = "127,56 EUR" };
        var scheme = CurrentScheme();
        bool learn = LearnStyle.IsChecked == true;
        bool recommended = IsRecommended(scheme, learn);
        Preview.Text = scheme.Render(example) + ".pdf";
        NameBadge.Visibility = recommended ? Visibility.Visible : Visibility.Collapsed;
        ResetName.Visibility = recommended ? Visibility.Collapsed : Visibility.Visible;
        NameTitle.Text = recommended ? "Datum, Absender, Dokumenttyp, Betreff" : "Eigenes Muster";
        NameInfo.Text = recommended
            ? "Auf einen Blick lesbar und von selbst nach Datum sortiert. Heißen die Dateien im Zielordner schon einheitlich anders, übernimmt Ablage deren Stil."
            : (learn ? "Gilt für neue Dateinamen – außer der Zielordner hat schon einen einheitlichen Stil." : "Gilt für alle neuen Dateinamen.");
    }

    private void Move(NamePart p, int d)
    {
        // Out-of-range moves are ignored, e.g. with five rows, moving the last row (i = 4) down
        // gives 5, which is not below Count, so nothing happens.
        int i = _parts.ToList().FindIndex(x => x.Part == p);
        if (i < 0 || i + d < 0 || i + d >= _parts.Count) return;
        _parts.Move(i, i + d);
        // A reorder is saved and previewed like any other scheme change.
        SchemeChanged(this, new RoutedEventArgs());
    }

    private void PartUp(object s, RoutedEventArgs e) { if ((s as Button)?.Tag is NamePart p) Move(p, -1); }
    private void PartDown(object s, RoutedEventArgs e) { if ((s as Button)?.Tag is NamePart p) Move(p, 1); }

    private void RecordHotkey(object s, KeyEventArgs e)
    {
        // Marking the key handled keeps the keystroke from being typed into the text box.
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier pressed on its own is ignored, so recording waits for the main key.
        if (key is Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        var mods = Keyboard.Modifiers;
        if (mods == ModifierKeys.None) return;

        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Strg");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Umschalt");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // Only space, letters and top-row digits are accepted, e.g. Ctrl+Shift+D5 becomes
        // "Strg+Umschalt+5"; any other key leaves the previous hotkey unchanged.
        string? name = key == Key.Space ? "Leertaste"
            : key is >= Key.A and <= Key.Z ? key.ToString()
            : key is >= Key.D0 and <= Key.D9 ? ((int)key - (int)Key.D0).ToString()
            : null;
        if (name is null) return;
        parts.Add(name);

        Hotkey.Text = string.Join("+", parts);
        St.Hotkey = Hotkey.Text;
        St.Save();
        ((App)Application.Current).ApplyHotkey();
    }

    private void StartChanged(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        St.Autostart = Autostart.IsChecked == true;
        St.Save();
        // The system autostart entry is updated only after the setting is saved.
        App.SetAutostart(St.Autostart);
    }

    // MARK: - Premium

    private void UpdatePremium()
    {
        // Premium counts as active if either the local licence or the cloud state reports it.
        bool active = S.Premium.IsPremium || S.CloudState?.Premium == true;
        PremiumState.Text = active ? "Premium ist aktiv. Danke!" : S.Usage;
        // Without a cloud state the usage line is left empty.
        CloudUsage.Text = S.CloudState is { } l
            ? $"Diesen Monat: {l.DocsUsed} von {l.DocsLimit} Dokumenten, {l.AnswersUsed} von {l.AnswersLimit} Antworten." : "";
    }

    private async void Activate(object s, RoutedEventArgs e)
    {
        string key = Code.Text;
        bool ok = S.Premium.Activate(key);
        // Only the local check decides the result; the cloud activation runs only after local
        // success, and any failure there is swallowed, so the message reflects the local check
        // alone.
        try { if (ok) await S.Cloud.ActivateAsync(key, CancellationToken.None); } catch { }
        CodeResult.Text = ok ? "Aktiviert – Premium ist freigeschaltet." : "Dieser Code ist nicht gültig.";
        CodeResult.Foreground = (Brush)FindResource(ok ? "Good" : "Bad");
        // The code box is cleared only on success, so a mistyped code can be corrected.
        if (ok) Code.Text = "";
        UpdatePremium();
        S.RefreshStatus();
    }

    private void OpenSite(object s, RoutedEventArgs e) => AppState.Open("https://ablage.example");

    private void OpenData(object s, RoutedEventArgs e) => AppState.Open(AppPaths.Data);
}
