using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ablage.Core;

namespace Ablage;

public partial class ItemCard : UserControl
{
    public static readonly RoutedCommand FileCmd = new(), PickCmd = new(), MailCmd = new(), OpenCmd = new(), VoiceCmd = new();
    static AppState S => AppState.Current;
    ItemVM? It => DataContext as ItemVM;

    public ItemCard()
    {
        InitializeComponent();
        CommandBindings.Add(new CommandBinding(FileCmd, (_, _) => FileIt(this, new RoutedEventArgs())));
        CommandBindings.Add(new CommandBinding(PickCmd, (_, e) =>
        {
            // The parameter is a 1-based folder number as a string; non-numbers and numbers past
            // the list are ignored, but zero or negatives are not rejected here.
            if (It is { } it && int.TryParse(e.Parameter as string, out var n) && n <= it.Folders.Count) it.Choose(it.Folders[n - 1]);
        }));
        CommandBindings.Add(new CommandBinding(MailCmd, (_, _) => Mail(this, new RoutedEventArgs())));
        CommandBindings.Add(new CommandBinding(OpenCmd, (_, _) => Open(this, new RoutedEventArgs())));
        CommandBindings.Add(new CommandBinding(VoiceCmd, (_, _) => Voice(this, new RoutedEventArgs())));
    }
    void FileIt(object s, RoutedEventArgs e) => It?.Let(S.FileItem);
    void PickFolder(object s, RoutedEventArgs e) { if ((s as FrameworkElement)?.DataContext is FolderVM f) It?.Choose(f); }
    /// <summary>
    /// Marking the name as user-edited keeps a chosen suggestion from being treated as an automatic
    /// one.
    /// </summary>
    void UseSuggestion(object s, RoutedEventArgs e) { if (It is { } it && (s as ContentControl)?.Content is string t) { it.Name = t; it.UserEdited = true; } }
    void Open(object s, RoutedEventArgs e) => It?.Let(it => AppState.Open(it.Path));
    void OpenThumb(object s, MouseButtonEventArgs e) => Open(s, e);
    void Reveal(object s, RoutedEventArgs e) => It?.Let(it => AppState.Reveal(it.Path));
    void Mail(object s, RoutedEventArgs e) { if (It is { } it) S.SendMail(it, it.Mail); }
    void CopyPath(object s, RoutedEventArgs e) { if (It is { } it) try { Clipboard.SetText(it.Path); } catch { } }
    void Upgrade(object s, RoutedEventArgs e) => AppState.Open("https://vendor.example/premium");
    void Discard(object s, RoutedEventArgs e) => It?.Let(S.Discard);

    void MailMenuOpened(object s, RoutedEventArgs e)
    {
        // The menu is rebuilt on every opening so it always lists the addresses of the card's
        // current item.
        MailMenu.Items.Clear();
        if (It is not { } it) return;
        foreach (var addr in it.Emails)
        {
            var mi = new MenuItem { Header = addr };
            mi.Click += (_, _) => S.SendMail(it, addr);
            MailMenu.Items.Add(mi);
        }
        var none = new MenuItem { Header = "Ohne Empfänger" };
        // A null recipient sends the mail without an addressee.
        none.Click += (_, _) => S.SendMail(it, null);
        MailMenu.Items.Add(none);
    }
    void OtherFolder(object s, RoutedEventArgs e)
    {
        if (It is not { } it) return;
        FolderPicker.Open(OtherBtn, it.Text, path => S.ChooseFolder(it, path));
    }
    void NameChanged(object s, TextChangedEventArgs e)
    {
        if (It is not { } it) return;
        // Only typing with focus counts as a user edit; programmatic changes from binding or Tab
        // completion also raise TextChanged.
        if (NameBox.IsKeyboardFocused) it.UserEdited = true;
        var typed = NameBox.Text;
        // Hints start at two typed characters; an exact match is excluded so the hint never
        // repeats the text.
        if (!NameBox.IsKeyboardFocused || typed.Length < 2) { Completion.Visibility = Visibility.Collapsed; Completion.Tag = null; return; }
        var matches = S.Store.PreviousNames(typed, 5).Concat(it.Suggestions).Concat(it.Fields.Schlagworte)
            .Where(x => x.StartsWith(typed, StringComparison.OrdinalIgnoreCase) && !x.Equals(typed, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
        Completion.Text = matches.Count > 0 ? "Tab: " + string.Join("  ·  ", matches) : "";
        // The first match is what Tab inserts, so Tag must be cleared alongside the text when
        // nothing matches.
        Completion.Tag = matches.FirstOrDefault();
        Completion.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Tab is taken only while a hint exists; otherwise it falls through to normal focus
        // movement.
        if (e.Key == Key.Tab && NameBox.IsKeyboardFocused
            && Completion.Tag is string ghost && It is { } it)
        {
            it.Name = ghost;
            // Setting Name rewrites the box, so the caret is moved to the end to keep typing after
            // the completion.
            NameBox.CaretIndex = ghost.Length;
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }
    CancellationTokenSource? _voice;
    async void Voice(object s, RoutedEventArgs e)
    {
        if (It is not { } it) return;
        var speech = PanelWindow.Speech;
        // A second press while listening stops the recognizer instead of starting another session.
        if (speech.Listening) { speech.Stop(); return; }
        _voice = new CancellationTokenSource();
        // Partial results may arrive off the UI thread, hence the dispatcher hop before touching
        // the item.
        Action<string> partial = t => Dispatcher.BeginInvoke(() => it.Transcript = t);
        speech.Partial += partial;
        MicGlyph.Foreground = (Brush)FindResource("Accent");
        try
        {
            var text = await speech.ListenAsync(_voice.Token);
            it.Transcript = text.Length > 0 ? "„" + text + "“" : "";
            if (text.Length > 0) Handle(it, text);
        }
        catch (Exception ex) { it.Transcript = "Sprache: " + ex.Message; }
        finally
        {
            // Unsubscribing in finally keeps later sessions from writing into this card's
            // transcript.
            speech.Partial -= partial;
            MicGlyph.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    void Handle(ItemVM it, string text)
    {
        switch (VoiceCommand.Parse(text))
        {
            case VoiceCommand.File:
                S.FileItem(it);
                break;
            case VoiceCommand.Open:
                AppState.Open(it.Path);
                break;
            case VoiceCommand.Rename r:
                it.Name = FileNaming.Sanitize(r.Name);
                it.UserEdited = true;
                break;
            case VoiceCommand.Mail m:
                S.SendMail(it, m.To is { } to ? S.RecipientMatching(to, it) : it.Mail);
                break;
            // A move goes to the best matching folder; when none matches, the next case treats the
            // whole utterance as a new name.
            case VoiceCommand.Move mv when S.BestFolder(mv.Folder) is { } path:
                S.ChooseFolder(it, path);
                break;
            case VoiceCommand.Move:
                it.Name = FileNaming.Sanitize(text);
                it.UserEdited = true;
                break;
        }
    }
}
