/*
 * Runs a three-step first-start flow: an intro, a folder selection built from toggle checkboxes,
 * and a last step whose Local choice picks the AI mode. Show switches the visible panel and button
 * texts from _step, and Back and Next move it. Next on the last step writes the chosen folders and
 * mode into the shared settings, saves them, hands the roots to the index and library, and raises
 * Finished.
 */
using System.IO;
using Microsoft.Win32;
using Ablage.Core;

namespace Ablage;

public partial class OnboardingView : UserControl
{
    private static AppState S => AppState.Current;
    public event Action? Finished;
    /// <summary>
    /// Current step, 0 to 2; only Show changes it.
    /// </summary>
    private int _step;

    public OnboardingView()
    {
        InitializeComponent();

        // Typische Dokument-Orte vorschlagen.
        var candidates = new List<string>(S.Settings.Roots)
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        var od = Environment.GetEnvironmentVariable("OneDrive");
        var odc = Environment.GetEnvironmentVariable("OneDriveCommercial");
        foreach (var p in new[] { od, odc })
            if (!string.IsNullOrEmpty(p)) candidates.Add(Path.Combine(p, "Dokumente"));

        // Only existing folders are offered, with duplicates removed ignoring case. All are
        // pre-checked when no roots exist yet; otherwise only those already among the roots are
        // checked.
        foreach (var c in candidates.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            AddChoice(c, S.Settings.Roots.Count == 0 || S.Settings.Roots.Contains(c, StringComparer.OrdinalIgnoreCase));

        ScanText.Text = $"Neue Scans erwartet Ablage im Ordner „{S.Settings.ScanFolder}“ – das lässt sich später ändern.";
        // Both model sizes are summed and divided by 1e9, so 4.2e9 plus 0.3e9 shows as "4.5 GB".
        LocalText.Text = $"Kein Text verlässt den Rechner. Dafür lädt Ablage einmalig etwa {(LocalRuntime.ChatModelForThisPc.Size + LocalRuntime.EmbedModel.Size) / 1e9:F1} GB " +
            $"und arbeitet langsamer ({LocalRuntime.RamGB:F0} GB Arbeitsspeicher erkannt).";

        Show(0);
    }

    private void AddChoice(string path, bool on)
    {
        // The trailing backslash is trimmed first so "C:\Daten\" yields "Daten" rather than an
        // empty name.
        var name = Path.GetFileName(path.TrimEnd('\\'));
        var cb = new CheckBox
        {
            Style = (Style)FindResource("Toggle"),
            IsChecked = on,
            Tag = path,
            Margin = new Thickness(0, 0, 0, 10),
            Content = new StackPanel { Children = {
                new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 14 },
                new TextBlock { Text = path, Style = (Style)FindResource("Caption") },
            }},
        };
        // Chosen depends on this exact nesting of a CheckBox inside a Border and reads the path
        // back from Tag.
        FolderChoices.Children.Add(new Border { Style = (Style)FindResource("Group"), Child = cb });
    }

    private IEnumerable<string> Chosen() =>
        FolderChoices.Children.OfType<Border>().Select(b => b.Child).OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag);

    private void AddFolder(object s, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "Ordner freigeben", Multiselect = true };
        if (d.ShowDialog(Window.GetWindow(this)) == true)
            foreach (var f in d.FolderNames) AddChoice(f, true);
    }

    internal void Show(int i)
    {
        _step = i;
        Step1.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = i == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = i == 2 ? Visibility.Visible : Visibility.Collapsed;
        BackBtn.Visibility = i > 0 ? Visibility.Visible : Visibility.Collapsed;
        NextBtn.Content = i == 0 ? "Los geht’s" : i == 1 ? "Weiter" : "Fertig";
        // The intro has no step number, so only steps 1 and 2 are counted.
        StepText.Text = i == 0 ? "" : $"Schritt {i} von 2";
    }

    private void Back(object s, RoutedEventArgs e) => Show(Math.Max(0, _step - 1));

    private void Next(object s, RoutedEventArgs e)
    {
        // Leaving the folder step needs at least one checked folder; otherwise the hint replaces
        // ScanText and the step stays.
        if (_step == 1 && !Chosen().Any())
        {
            ScanText.Text = "Bitte mindestens einen Ordner wählen – sonst kann Ablage nichts finden.";
            return;
        }
        if (_step < 2) { Show(_step + 1); return; }

        // Settings are saved before the index, library and status pick up the new roots.
        var st = S.Settings;
        st.Roots = Chosen().ToList();
        st.Mode = Local.IsChecked == true ? AIMode.Local : AIMode.Cloud;
        st.Onboarded = true;
        st.Save();
        S.Index.SetRoots(st.Roots);
        S.Library.Rescan();
        S.RefreshStatus();

        // The local model download runs in the background. The empty continuation observes the
        // task's outcome, and Finished fires without waiting for the download.
        if (st.Mode == AIMode.Local)
            _ = Task.Run(async () => await S.Runtime.EnsureAsync(LocalRuntime.ChatModelForThisPc, CancellationToken.None))
                .ContinueWith(_ => { });

        Finished?.Invoke();
    }
}
