using System.Windows.Input;
using Ablage.Core;

namespace Ablage;

/// <summary>Fragen &amp; Finden: typing searches, Enter asks, a hit opens in the preview.</summary>
public partial class AskPage : UserControl
{
    private static AppState S => AppState.Current;

    public AskPage()
    {
        InitializeComponent();
        DataContext = S;
        // The hit is unselected so that it opens again when chosen once more.
        Preview.Closed += () => { Results.SelectedIndex = -1; ShowDocument(null); };
    }

    public void FocusSearch() { Question.Focus(); Question.SelectAll(); }

    public void ShowDocument(string? path)
    {
        Preview.Path = path;
        PreviewCol.Width = path is null ? new(0) : new(360);
    }

    private void QuestionKey(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        S.Ask();
        e.Handled = true;
    }

    private void ResultSelected(object s, SelectionChangedEventArgs e)
    {
        if (Results.SelectedItem is DocResult r) ShowDocument(r.Path);
    }
}
