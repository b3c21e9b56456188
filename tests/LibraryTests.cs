/*
 * These tests cover the index: Library.Rescan reads PDF and text files under the roots into the
 * Store, and the Store's title and full-text searches, filing records and folder profiles are
 * checked against what was written. Each test uses its own sandbox, and some open a Store on a
 * separate database file to test it without the library.
 */
namespace Ablage.Tests;

public class LibraryTests
{
    [Fact]
    public async Task Rescan_indexes_pdf_and_text_follows_changes_and_deletions()
    {
        var box = new Sandbox();
        var pdf = box.Pdf("Wohnung/Mietvertrag.pdf", "Mietvertrag fuer die Wohnung", "Die Kaution betraegt 1500 Euro.");
        var note = box.Write("Auto/Werkstatt.txt", "Inspektion am Kombi erledigt");
        var s = box.State();
        await s.Library.Rescan();

        // TitleMatches finds the PDF by the start of its file name.
        Assert.Equal([pdf], s.Store.TitleMatches(["miet"], 5));
        // The third argument false means every term must match; the snippet marks the matched
        // word.
        var hit = Assert.Single(s.Store.FtsChunks(["kaution"], 5, false));
        Assert.Equal(pdf, hit.Path);
        Assert.Contains("‹Kaution›", hit.Snippet);

        File.WriteAllText(note, "Reifenwechsel im Herbst");
        // The write time is pushed a minute ahead so the rescan surely sees the file as changed,
        // even if rewriting it within the same clock tick kept its time.
        File.SetLastWriteTimeUtc(note, DateTime.UtcNow.AddMinutes(1));
        File.Delete(pdf);
        await s.Library.Rescan();
        Assert.Equal(note, Assert.Single(s.Store.FtsChunks(["reifenwechsel"], 5, false)).Path);
        // The old text of the changed file must be gone, not kept beside the new one.
        Assert.Empty(s.Store.FtsChunks(["inspektion"], 5, false));
        Assert.Empty(s.Store.TitleMatches(["miet"], 5));
    }

    [Fact]
    public async Task With_index_off_nothing_is_read()
    {
        var box = new Sandbox();
        box.Write("a.txt", "Kaution");
        var s = box.State();
        s.Settings.IndexEnabled = false;
        await s.Library.Rescan();
        // Stamps are empty, so Rescan read no file while indexing was off.
        Assert.Empty(s.Store.Stamps());
    }

    [Fact]
    public void Chunk_search_needs_every_term_unless_any()
    {
        var box = new Sandbox();
        var store = new Store(Path.Combine(box.Data, "t.db"));
        store.Put("/a.txt", 1, "Strom Rechnung");
        store.Put("/b.txt", 1, "Gas Rechnung");
        // Terms match word starts, so rech finds Rechnung, and both terms are needed, which leaves
        // only /a.txt.
        Assert.Equal(["/a.txt"], store.FtsChunks(["strom", "rech"], 5, false).Select(c => c.Path));
        // With true, any term suffices, so both documents come back.
        Assert.Equal(2, store.FtsChunks(["strom", "gas"], 5, true).Count);
        // Quotes and wildcards in a term are words, not query syntax.
        Assert.Empty(store.FtsChunks(["\"x"], 5, false));
        Assert.Empty(store.TitleMatches(["%"], 5));
    }

    [Fact]
    public void Profiles_list_each_folder_and_the_style_its_files_share()
    {
        var box = new Sandbox();
        box.Write("Strom/2024-01-05_stadtwerke_rechnung.pdf", "");
        box.Write("Strom/2024-02-05_stadtwerke_rechnung.pdf", "");
        box.Write("Post/2024-01-05 Brief.pdf", "");
        box.Write("Post/Notiz.pdf", "");
        var s = box.State();
        // The root folder gets a profile too, not only its subfolders.
        Assert.Equal(new[] { box.Docs, Path.Combine(box.Docs, "Post"), Path.Combine(box.Docs, "Strom") }.Order(), s.Index.Profiles.Select(p => p.Path).Order());
        var strom = s.Index.Profiles.Single(p => p.Path.EndsWith("Strom"));
        Assert.Contains("stadtwerke", strom.Words);
        Assert.Equal(("_", "yyyy-MM-dd", Casing.Lower, NamePart.Datum), (strom.Style!.Separator, strom.Style.DateFormat, strom.Style.Casing, strom.Style.Parts[0]));
        // Post's two files are named differently, so no shared style is derived.
        Assert.Null(s.Index.Profiles.Single(p => p.Path.EndsWith("Post")).Style);
    }

    [Fact]
    public void Previous_names_come_from_filings()
    {
        var box = new Sandbox();
        var store = new Store(Path.Combine(box.Data, "t.db"));
        var id = store.AddFiling("a|b", box.Docs, "Stromrechnung 2024");
        store.AddFiling("a|b", box.Docs, "Gas 2024");
        // PreviousNames matches a word start inside the filed names, so only the Stromrechnung
        // filing is returned.
        Assert.Equal(["Stromrechnung 2024"], store.PreviousNames("strom", 5));
        store.RemoveFiling(id);
        // Removing the filing by its id removes its name from the results as well.
        Assert.Empty(store.PreviousNames("strom", 5));
    }
}
