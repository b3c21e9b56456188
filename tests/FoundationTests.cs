/*
 * These tests pin down the pure building blocks with no server: field extraction from letter text,
 * file naming schemes, settings persistence, folder ranking and fuzzy folder search, and unique
 * paths and search terms. Only the settings and UniquePath tests touch the disk, through a sandbox
 * whose data folder is set as ABLAGE_DATA.
 */
namespace Ablage.Tests;

public class FoundationTests
{
    [Fact]
    public void Invoice_gives_date_sender_type_subject_and_total()
    {
        var f = RuleExtractor.Extract(Sandbox.Invoice);
        // The date is the letter date 02.10.2026, not the payment deadline 16.10.2026 further
        // down.
        Assert.Equal(new DateTime(2026, 10, 2), f.Datum);
        Assert.Equal("Stadtwerke Musterstadt", f.Firma);
        Assert.Equal("Rechnung", f.Typ);
        Assert.Equal("Strom", f.Betreff);
        // The amount comes from the Gesamtbetrag line.
        Assert.Equal("127,56 EUR", f.Betrag);
    }

    [Fact]
    public void Letter_rules_read_written_dates_and_fall_back_to_the_letterhead()
    {
        // The first line is taken as sender because no other line names one, and the date is
        // written with a month name.
        var f = RuleExtractor.Extract("Finanzamt Musterstadt\nam 3. März 2025 erging der Steuerbescheid.\nErstattung 12,00 EUR, Nachzahlung 250,00 EUR");
        Assert.Equal(new DateTime(2025, 3, 3), f.Datum);
        Assert.Equal("Finanzamt Musterstadt", f.Firma);
        Assert.Equal("Bescheid", f.Typ);
        // No line says it is the total, so the largest amount counts.
        Assert.Equal("250,00 EUR", f.Betrag);
        // A first line that is only a postcode and town gives no sender.
        Assert.Equal("", RuleExtractor.Extract("12345 Irgendwo\nkein Datum hier").Firma);
    }

    [Fact]
    public void Default_scheme_renders_date_sender_type_subject()
    {
        var f = RuleExtractor.Extract(Sandbox.Invoice);
        // The default order is date, sender, type, subject, joined by spaces, with the date as
        // yyyy-MM-dd.
        Assert.Equal("2026-10-02 Stadtwerke Musterstadt Rechnung Strom", new NamingScheme().Render(f));
    }

    [Fact]
    public void Scheme_skips_missing_parts_and_applies_casing_prefix_and_forbidden_characters()
    {
        var s = new NamingScheme { Separator = "_", Casing = Casing.Lower, Prefix = "Scan ", DateFormat = "yyyyMMdd" };
        // The prefix is lowercased too and joined without a separator, the slash in A/B becomes a
        // space, and the missing subject leaves no trailing separator.
        Assert.Equal("scan 20250102_a b_vertrag", s.Render(new DocFields { Datum = new(2025, 1, 2), Firma = "A/B", Typ = "Vertrag" }));
        // With no field set, nothing is rendered at all, not even a separator.
        Assert.Equal("", new NamingScheme().Render(new DocFields()));
    }

    [Fact]
    public void Settings_round_trip_through_the_data_folder()
    {
        var box = new Sandbox();
        var s = Settings.Load();
        s.Roots = [box.Docs];
        s.Mode = AIMode.Api;
        s.Scheme.Casing = Casing.Upper;
        s.RecentFolders.Add("X");
        s.Save();
        var back = Settings.Load();
        // Settings are written into the sandbox's data folder because Sandbox set ABLAGE_DATA.
        Assert.True(File.Exists(Path.Combine(box.Data, "settings.json")));
        Assert.Equal([box.Docs], back.Roots);
        Assert.Equal(AIMode.Api, back.Mode);
        Assert.Equal(Casing.Upper, back.Scheme.Casing);
        Assert.Equal(["X"], back.RecentFolders);
    }

    [Fact]
    public void Rank_puts_the_folder_history_filed_the_sender_into_first()
    {
        var box = new Sandbox();
        var strom = Directory.CreateDirectory(Path.Combine(box.Docs, "Strom")).FullName;
        var wohnung = Directory.CreateDirectory(Path.Combine(box.Docs, "Wohnung")).FullName;
        FolderProfile[] profiles = [new(strom, [], null), new(wohnung, [], null)];
        // The filing record ties the key stadtwerke|rechnung to Wohnung, so Wohnung ranks first
        // even though the text names Strom; only the folder from history is Sure.
        var ranks = FolderRanker.Rank("Rechnung Strom", "stadtwerke|rechnung", profiles, [new(1, "stadtwerke|rechnung", wohnung, "x", DateTime.UtcNow)]);
        Assert.Equal([wohnung, strom], ranks.Select(r => r.Path));
        Assert.True(ranks[0].Sure);
        Assert.False(ranks[1].Sure);
        // A document with neither sender nor type has no history to go by.
        Assert.DoesNotContain(FolderRanker.Rank("", "|", profiles, [new(1, "|", wohnung, "x", DateTime.UtcNow)]), r => r.Path == wohnung);
    }

    [Fact]
    public void Fuzzy_needs_every_word_and_ranks_name_starts_first()
    {
        string[] paths = [@"C:\Ablage\Steuer\2024", @"C:\Ablage\Steuer", @"C:\Ablage\Versicherung\Steuerberater"];
        // A path whose last folder name starts with the term comes before one where the term only
        // starts an earlier folder name: Steuer\2024 ends in 2024, so it is last.
        Assert.Equal([@"C:\Ablage\Steuer", @"C:\Ablage\Versicherung\Steuerberater", @"C:\Ablage\Steuer\2024"], FolderRanker.Fuzzy("steuer", paths));
        // Both words must match, which leaves only the path containing Steuer and 2024.
        Assert.Equal([@"C:\Ablage\Steuer\2024"], FolderRanker.Fuzzy("Steuer 2024", paths));
        // A query of only punctuation matches nothing.
        Assert.Empty(FolderRanker.Fuzzy("?", paths));
    }

    [Fact]
    public void UniquePath_numbers_taken_names_and_Terms_drop_filler_words()
    {
        var box = new Sandbox();
        // An empty extension makes UniquePath usable for folder names; a free name comes back
        // unchanged.
        Assert.Equal(Path.Combine(box.Docs, "Neuer Ordner"), FileNaming.UniquePath(box.Docs, "Neuer Ordner", ""));
        Directory.CreateDirectory(Path.Combine(box.Docs, "Neuer Ordner"));
        Assert.Equal(Path.Combine(box.Docs, "Neuer Ordner (2)"), FileNaming.UniquePath(box.Docs, "Neuer Ordner", ""));
        // The colon becomes a space and the trailing dot and space are trimmed.
        Assert.Equal("a b", FileNaming.Sanitize("a:b. "));
        // Terms lowercases, drops the filler words and the question mark, and keeps the number.
        Assert.Equal(["stromrechnung", "2024"], DocSearch.Terms("Wann ist die Stromrechnung 2024?"));
    }
}
