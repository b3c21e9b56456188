using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

// ABLAGE_DATA and the server addresses are process-wide, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ablage.Tests;

/// <summary>A fresh data folder (ABLAGE_DATA) and a folder for documents, for one test.</summary>
public sealed class Sandbox
{
    public string Data { get; } = Directory.CreateTempSubdirectory("ablage-data").FullName;
    public string Docs { get; } = Directory.CreateTempSubdirectory("ablage-docs").FullName;

    public Sandbox() => Environment.SetEnvironmentVariable("ABLAGE_DATA", Data);

    public string Write(string relative, string text)
    {
        var path = Path.Combine(Docs, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A PDF with one line of text per line given.</summary>
    public string Pdf(string relative, params string[] lines)
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        var page = b.AddPage(PageSize.A4);
        for (int i = 0; i < lines.Length; i++) page.AddText(lines[i], 11, new PdfPoint(50, 800 - 16 * i), font);
        var path = Path.Combine(Docs, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    /// <summary>The program's state on this sandbox, with the docs folder as its root and no AI.</summary>
    public AppState State(AIMode mode = AIMode.Local)
    {
        var s = Settings.Load();
        s.Roots = [Docs];
        s.Mode = mode;
        s.LocalEngine = "rules";
        s.ScanFolder = Path.Combine(Data, "Scans");
        s.Save();
        return new AppState();
    }

    public const string Invoice = """
        Stadtwerke Musterstadt GmbH
        Hauptstrasse 1, 12345 Musterstadt
        service@stadtwerke-musterstadt.de

        Musterstadt, 02.10.2026
        Rechnung Nr. 4711
        Betreff: Ihre Stromrechnung 2026
        Grundpreis 96,00 EUR
        Arbeitspreis 31,56 EUR
        Gesamtbetrag 127,56 EUR
        Bitte zahlen Sie bis zum 16.10.2026.
        """;

    /// <summary>Polls until cond holds, for what happens in the background.</summary>
    public static async Task Until(Func<bool> cond, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !cond() && DateTime.UtcNow < end;) await Task.Delay(50);
        Assert.True(cond());
    }
}

/// <summary>The stand-in server of stubs/, started once, on a free loopback port.</summary>
public static class Stub
{
    public static readonly string Files = Directory.CreateTempSubdirectory("ablage-files").FullName;

    static readonly Lazy<string> Started = new(() =>
    {
        var app = Ablage.Stubs.StubServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], Files);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    /// <summary>Points the program's server addresses at the stand-in.</summary>
    public static void Use()
    {
        var url = Started.Value;
        Environment.SetEnvironmentVariable("ABLAGE_CLOUD_URL", url);
        Environment.SetEnvironmentVariable("ABLAGE_OPENAI_URL", url + "/v1");
        Environment.SetEnvironmentVariable("ABLAGE_DOWNLOAD_URL", url + "/files");
        Environment.SetEnvironmentVariable("ABLAGE_UPDATE_URL", url + "/update");
    }
}
