using System.Collections.ObjectModel;

namespace Ablage.Core;

/// <summary>A target folder on a card; Sure when earlier filings point there.</summary>
public sealed class FolderVM(string path, NamingScheme? style, bool sure)
{
    public string Path => path;
    /// <summary>The naming style the folder's files share, if they share one.</summary>
    public NamingScheme? Style => style;
    public bool Sure => sure;
    /// <summary>The card's buttons show the folder's own name.</summary>
    public override string ToString() => System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
}

/// <summary>A document waiting in the inbox: one card in the quick panel.</summary>
public sealed class ItemVM(string path, string text, DocFields fields, Settings settings, bool move) : Observable
{
    public string Path => path;
    public string Text => text;
    public DocFields Fields => fields;
    /// <summary>The original leaves its place when filed; otherwise a copy is filed.</summary>
    public bool Move => move;
    public bool UserEdited { get; set; }
    public List<string> Suggestions { get; set; } = [];
    public ObservableCollection<FolderVM> Folders { get; } = [];
    public FolderVM? Folder { get; private set; }
    public List<string> Emails { get; } = RuleExtractor.Emails(text);
    /// <summary>The default recipient: the first address the document names.</summary>
    public string? Mail => Emails.FirstOrDefault();

    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }
    private string _transcript = "";
    public string Transcript { get => _transcript; set => Set(ref _transcript, value); }

    /// <summary>Sure cards may be filed all at once, without a look.</summary>
    public bool Confident => (Folder ?? Folders.FirstOrDefault())?.Sure == true;

    /// <summary>A name the user typed stays; otherwise the name follows the folder's style.</summary>
    public void Choose(FolderVM f)
    {
        Folder = f;
        if (!UserEdited) Name = Render(settings.LearnFolderStyle && f.Style is { } s ? s : settings.Scheme);
    }

    /// <summary>A document with no readable fields keeps its own name.</summary>
    public string Render(NamingScheme scheme) =>
        scheme.Render(fields) is { Length: > 0 } n ? n : System.IO.Path.GetFileNameWithoutExtension(path);
}
