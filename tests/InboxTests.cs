/*
 * These tests follow a document through the inbox: it is ingested into a card with read fields, a
 * name and suggested folders, then filed, undone, discarded, moved by folder choice, mailed, or
 * addressed by voice commands. Setup makes a sandbox with Strom and Auto folders and a rules-only
 * state without Stub.Use, so nothing here needs a server. Files ingested from outside the docs
 * root use "../" paths, so they stay out of the index.
 */
namespace Ablage.Tests;

public class InboxTests
{
    static (Sandbox box, AppState s, string strom) Setup()
    {
        var box = new Sandbox();
        var strom = Directory.CreateDirectory(Path.Combine(box.Docs, "Strom")).FullName;
        Directory.CreateDirectory(Path.Combine(box.Docs, "Auto"));
        return (box, box.State(), strom);
    }

    [Fact]
    public async Task Ingest_files_and_undo_brings_the_card_back()
    {
        var (box, s, strom) = Setup();
        var scan = box.Write("../scan-" + Guid.NewGuid() + ".txt", Sandbox.Invoice);
        // move: true means filing will remove the source file; without it a copy is filed.
        var item = (await s.Ingest(scan, move: true))!;

        Assert.Same(item, Assert.Single(s.Items));
        Assert.Equal("Stadtwerke Musterstadt", item.Fields.Firma);
        Assert.Equal("2026-10-02 Stadtwerke Musterstadt Rechnung Strom", item.Name);
        Assert.Equal(strom, item.Folders[0].Path);
        // The mail address is taken from the invoice's address line.
        Assert.Equal("service@stadtwerke-musterstadt.de", item.Mail);

        s.FileItem(item);
        // The filed name is the card's name plus the source's .txt extension.
        var filed = Path.Combine(strom, item.Name + ".txt");
        Assert.True(File.Exists(filed));
        Assert.False(File.Exists(scan));
        Assert.Empty(s.Items);
        Assert.Equal(filed, Assert.Single(s.Recent).Path);
        Assert.Equal([strom], s.Settings.RecentFolders);
        Assert.Equal(strom, Assert.Single(s.Store.History()).Folder);
        Assert.Contains("Strom", s.Message);

        // Undo must reverse every effect checked above: the file goes back, and the same card,
        // Recent list and filing history return to how they were.
        s.Undo();
        Assert.True(File.Exists(scan));
        Assert.False(File.Exists(filed));
        Assert.Same(item, Assert.Single(s.Items));
        Assert.Empty(s.Recent);
        Assert.Empty(s.Store.History());
    }

    [Fact]
    public async Task A_copy_is_filed_unless_moved_and_names_never_collide()
    {
        var (box, s, strom) = Setup();
        var drop = box.Write("../drop-" + Guid.NewGuid() + ".txt", Sandbox.Invoice);
        s.FileItem((await s.Ingest(drop))!);
        // Ingesting the same file again gives a second card; filing it finds the first name taken
        // and appends (2).
        s.FileItem((await s.Ingest(drop))!);
        Assert.True(File.Exists(drop));
        Assert.True(File.Exists(Path.Combine(strom, "2026-10-02 Stadtwerke Musterstadt Rechnung Strom (2).txt")));
        // Undo removes only the last copy, and the source stays because nothing was moved.
        s.Undo();
        Assert.True(File.Exists(drop));
        Assert.False(File.Exists(Path.Combine(strom, "2026-10-02 Stadtwerke Musterstadt Rechnung Strom (2).txt")));
    }

    [Fact]
    public async Task FileAllConfident_files_only_cards_history_is_sure_of_and_Discard_drops_one()
    {
        var (box, s, strom) = Setup();
        // Filing a.txt records a history entry for Stadtwerke's sender and type, which makes
        // b.txt's card one history is sure of.
        s.FileItem((await s.Ingest(box.Write("a.txt", Sandbox.Invoice)))!);
        var sure = (await s.Ingest(box.Write("b.txt", Sandbox.Invoice)))!;
        // The two notes have no sender or type, so no history applies and they stay in the list,
        // in ingest order.
        var unsure = (await s.Ingest(box.Write("c.txt", "Zettel")))!;
        var other = (await s.Ingest(box.Write("d.txt", "noch ein Zettel")))!;
        s.FileAllConfident();
        Assert.DoesNotContain(sure, s.Items);
        Assert.Equal([unsure, other], s.Items);
        s.Discard(other);
        Assert.Equal([unsure], s.Items);
        s.FileAllConfident();
        // With only unsure cards left, nothing is filed and the message says so.
        Assert.Contains("sicher", s.Message);
    }

    [Fact]
    public async Task Choosing_a_folder_takes_its_style_unless_the_name_was_edited()
    {
        var (box, s, _) = Setup();
        box.Write("Post/2024-01-05_a_brief.pdf", "");
        box.Write("Post/2024-02-05_b_brief.pdf", "");
        // The state was built before the Post files were written, so the index has to read the
        // roots again to learn Post's naming style.
        s.Index.SetRoots(s.Settings.Roots);
        var item = (await s.Ingest(box.Write("x.txt", Sandbox.Invoice)))!;
        s.ChooseFolder(item, Path.Combine(box.Docs, "Post"));
        // Post's files share date first, underscores and lowercase, so the card is renamed in that
        // style.
        Assert.Equal("2026-10-02_stadtwerke musterstadt_rechnung_strom", item.Name);
        Assert.Equal(Path.Combine(box.Docs, "Post"), item.Folder!.Path);
        item.Name = "Eigener Name";
        // UserEdited protects a hand-written name from the next folder's style.
        item.UserEdited = true;
        s.ChooseFolder(item, Path.Combine(box.Docs, "Strom"));
        Assert.Equal("Eigener Name", item.Name);
    }

    [Fact]
    public async Task A_file_arriving_in_the_watched_scan_folder_becomes_a_card()
    {
        var (_, s, _) = Setup();
        string? note = null;
        s.Notify += (title, _) => note = title;
        // The watcher must be started after Setup, so it watches the scan folder under the
        // sandbox's data folder.
        s.RestartWatcher();
        File.WriteAllText(Path.Combine(s.Settings.ScanFolder, "scan.txt"), Sandbox.Invoice);
        await Sandbox.Until(() => s.Items.Count == 1 && note != null);
        // A card from the scan folder moves its file when filed.
        Assert.True(s.Items[0].Move);
        // Undo moves the scan back into the watched folder; its card returns once, not twice.
        s.FileItem(s.Items[0]);
        s.Undo();
        // The wait gives the watcher time to see the file moved back; the card must not appear a
        // second time.
        await Task.Delay(1500);
        Assert.Single(s.Items);
    }

    [Fact]
    public async Task SendMail_makes_a_draft_that_carries_the_file()
    {
        var (box, s, _) = Setup();
        var item = (await s.Ingest(box.Write("brief.txt", Sandbox.Invoice)))!;
        s.SendMail(item, s.RecipientMatching("an die Stadtwerke", item));
        // The draft is written as an .eml file into the Mail folder under the data folder.
        var eml = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(box.Data, "Mail"))));
        Assert.Contains("To: service@stadtwerke-musterstadt.de", eml);
        Assert.Contains("X-Unsent: 1", eml);
        // The attachment is checked by the start of its base64 text, with line breaks removed
        // because the encoded body is wrapped.
        Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(item.Path))[..60], eml.Replace("\r\n", ""));
    }

    [Fact]
    public void Spoken_phrases_become_commands()
    {
        Assert.IsType<VoiceCommand.File>(VoiceCommand.Parse("Ablegen."));
        Assert.IsType<VoiceCommand.Open>(VoiceCommand.Parse("öffnen"));
        Assert.Equal(new VoiceCommand.Rename("Stromrechnung März"), VoiceCommand.Parse("Umbenennen in Stromrechnung März"));
        Assert.Equal(new VoiceCommand.Mail("Steuerberater"), VoiceCommand.Parse("Per Mail an Steuerberater"));
        Assert.Equal(new VoiceCommand.Mail(null), VoiceCommand.Parse("mailen"));
        Assert.Equal(new VoiceCommand.Move("Steuer 2024"), VoiceCommand.Parse("leg es in den Ordner Steuer 2024 ab"));
        // A phrase matching no command is taken as a folder to move to.
        Assert.Equal(new VoiceCommand.Move("Versicherung"), VoiceCommand.Parse("Versicherung"));
    }

    [Fact]
    public void A_spoken_folder_is_found_by_name()
    {
        var (_, s, strom) = Setup();
        Assert.Equal(strom, s.BestFolder("strom"));
        // No folder named like Urlaub exists, so no folder is returned.
        Assert.Null(s.BestFolder("Urlaub"));
    }
}
