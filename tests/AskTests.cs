/*
 * These tests drive the question and search side of AppState against the local server that
 * Stub.Use starts, in each AI mode: rules only, a chat API, and the cloud. Every test builds a
 * fresh sandbox holding one rental-contract text file and rescans it first, so searches and
 * answers have exactly one document to go by.
 */
namespace Ablage.Tests;

public class AskTests
{
    static async Task<(Sandbox box, AppState s)> Setup(AIMode mode)
    {
        // Stub.Use points the cloud, API, download and update addresses at the shared local
        // server; every Setup sets them again, so a test that changes one does not affect the next
        // test.
        Stub.Use();
        var box = new Sandbox();
        box.Write("Wohnung/Mietvertrag.txt", "Mietvertrag fuer die Wohnung in der Hauptstrasse.\nDie Kaution betraegt 1500 Euro.\nDie Miete ist zum Monatsersten faellig.");
        var s = box.State(mode);
        // Rescan has to finish before any query, or the index would still be empty.
        await s.Library.Rescan();
        return (box, s);
    }

    [Fact]
    public async Task Typing_fills_results_with_marked_snippets_and_folder_hits()
    {
        var (box, s) = await Setup(AIMode.Local);
        // Setting Query alone starts the search; the hit is marked with ‹ › around the matched
        // word.
        s.Query = "kaution";
        Assert.True(s.Searching);
        Assert.Contains("‹Kaution›", Assert.Single(s.Results).Snippet);
        // A partial word is enough to match the folder name Wohnung.
        s.Query = "wohn";
        Assert.Equal(Path.Combine(box.Docs, "Wohnung"), Assert.Single(s.FolderHits).Path);
        s.Query = "";
        Assert.False(s.Searching);
    }

    [Fact]
    public async Task Rules_answer_from_the_matching_document()
    {
        var (_, s) = await Setup(AIMode.Local);
        s.Query = "Wie hoch ist die Kaution?";
        await s.Ask();
        Assert.Equal("**Mietvertrag:** Die Kaution betraegt 1500 Euro.", s.Answer);
        s.Query = "Urlaub";
        await s.Ask();
        Assert.Equal("Dazu steht nichts in Ihren Dokumenten.", s.Answer);
    }

    [Fact]
    public async Task Api_mode_answers_and_reads_fields_through_the_chat_protocol()
    {
        var (_, s) = await Setup(AIMode.Api);
        s.Query = "Wie hoch ist die Kaution?";
        await s.Ask();
        // The server's chat answer takes the excerpt line sharing most query words with the
        // question; only the Kaution line contains kaution, and the header it falls under carries
        // the file name with its extension.
        Assert.Equal("Laut **Mietvertrag.txt**: Die Kaution betraegt 1500 Euro.", s.Answer);
        // A json_object request is answered with RuleExtractor's fields, so the API path must give
        // the same sender, type and date as the rules.
        var f = await ChatAnalyzer.OpenAI(s.Http, "sk-test", "gpt-test").AnalyzeAsync(Sandbox.Invoice, ["Stadtwerke"], default);
        Assert.Equal(("Stadtwerke Musterstadt", "Rechnung", new DateTime(2026, 10, 2)), (f.Firma, f.Typ, f.Datum));
        Assert.Equal("", s.Message);
    }

    [Fact]
    public async Task Cloud_mode_counts_use_and_shows_it()
    {
        var (box, s) = await Setup(AIMode.Cloud);
        // The "../" places the file beside the docs folder, outside the root.
        var item = await s.Ingest(box.Write("../in-" + Guid.NewGuid() + ".txt", Sandbox.Invoice));
        Assert.Equal("Stadtwerke Musterstadt", item!.Fields.Firma);
        s.Query = "Kaution?";
        await s.Ask();
        await s.RefreshStatus();
        // One ingest counts one docs use and one Ask counts one answers use, against limits of 50
        // and 20.
        Assert.Equal(new CloudState(false, 1, 50, 1, 20), s.CloudState);
        Assert.Contains("1 von 50", s.Usage);
        Assert.Equal("", s.Message);
    }

    [Fact]
    public async Task Premium_codes_are_refused_offline_and_by_the_cloud()
    {
        var (_, s) = await Setup(AIMode.Cloud);
        Assert.False(s.Premium.Activate("kein-code"));
        Assert.False(s.Premium.Activate("eyJwbGFuIjoicHJlbWl1bSJ9.MEUCIQCmZ3d8"));
        Assert.False(s.Premium.IsPremium);
        // The server answers 403 to any activation code, and this call turns that into
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => s.Cloud.ActivateAsync("eyJ9.MEU", default));
    }

    [Fact]
    public async Task With_the_server_down_rules_take_over_and_say_so()
    {
        var (box, s) = await Setup(AIMode.Api);
        // This overrides the address Stub.Use set, so the API call fails and the rules answer in
        // its place.
        Environment.SetEnvironmentVariable("ABLAGE_OPENAI_URL", "http://127.0.0.1:1/v1");
        s.Query = "Kaution";
        await s.Ask();
        Assert.Equal("**Mietvertrag:** Die Kaution betraegt 1500 Euro.", s.Answer);
        Assert.Contains("Regeln", s.Message);
        // Message is cleared so the second check shows that Ingest reports the fallback on its
        // own.
        s.Message = "";
        var item = await s.Ingest(box.Write("x.txt", Sandbox.Invoice));
        Assert.Equal("Stadtwerke Musterstadt", item!.Fields.Firma);
        Assert.Contains("Regeln", s.Message);
    }
}
