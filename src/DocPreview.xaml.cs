using System.IO;
using Ablage.Core;

namespace Ablage;

/// <summary>A document's name and text beside a list, to open or move it.</summary>
public partial class DocPreview : UserControl
{
    public event Action? Closed;
    /// <summary>Old and new path of a moved document.</summary>
    public event Action<string, string>? Moved;
    private string? _path;
    // The text that was read, for the folder picker; the body shows placeholders instead.
    private string _text = "";

    public DocPreview() => InitializeComponent();

    public string? Path { get => _path; set { _path = value; Load(); } }

    private async void Load()
    {
        var p = _path;
        _text = "";
        Visibility = p is null ? Visibility.Collapsed : Visibility.Visible;
        if (p is null) return;
        NameText.Text = System.IO.Path.GetFileName(p);
        Info.Text = System.IO.Path.GetDirectoryName(p);
        Body.Text = "…";
        Exception? error = null;
        var text = await Task.Run(() => { try { return Library.ReadText(p); } catch (Exception ex) { error = ex; return ""; } });
        // Another document may have been chosen while this one was read.
        if (p != _path) return;
        _text = text;
        Body.Text = error is not null ? "Nicht lesbar: " + error.Message
            : text.Length > 0 ? text[..Math.Min(text.Length, 8000)] : "Kein Text – „Öffnen“ zeigt das Dokument.";
    }

    private void OpenClick(object s, RoutedEventArgs e) { if (_path is { } p) AppState.Open(p); }
    private void CloseClick(object s, RoutedEventArgs e) => Closed?.Invoke();

    private void MoveClick(object s, RoutedEventArgs e)
    {
        if (_path is not { } old) return;
        FolderPicker.Open(MoveBtn, _text, folder =>
        {
            try
            {
                var dest = FileNaming.UniquePath(folder, System.IO.Path.GetFileNameWithoutExtension(old), System.IO.Path.GetExtension(old));
                File.Move(old, dest);
                Path = dest;
                // The search follows the document to its new place.
                AppState.Current.Library.Rescan();
                Moved?.Invoke(old, dest);
            }
            catch (Exception ex) { Info.Text = "Verschieben ging nicht: " + ex.Message; }
        });
    }
}
