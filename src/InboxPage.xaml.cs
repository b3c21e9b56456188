/*
 * The inbox page binds to the shared AppState. Its buttons pass chosen files to Ingest with move:
 * true, file all confident items, open the scan folder after creating it, and open the path stored
 * in the clicked element's Tag.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ablage.Core;

namespace Ablage;

public partial class InboxPage : UserControl
{
    private static AppState S => AppState.Current;

    public InboxPage()
    {
        InitializeComponent();
        DataContext = S;
    }

    private void AddFiles(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dokumente hinzufügen",
            Multiselect = true,
            Filter = "Dokumente und Scans|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.heic|Alle Dateien|*.*",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            foreach (var f in dlg.FileNames) S.Ingest(f, move: true);
    }

    private void FileAll(object s, RoutedEventArgs e) => S.FileAllConfident();

    private void OpenScans(object s, RoutedEventArgs e)
    {
        // Creating the folder first means Open always receives an existing folder.
        Directory.CreateDirectory(S.Settings.ScanFolder);
        AppState.Open(S.Settings.ScanFolder);
    }

    private void OpenRecent(object s, RoutedEventArgs e)
    {
        // Elements without a string Tag do nothing.
        if ((s as FrameworkElement)?.Tag is string p) AppState.Open(p);
    }
}
