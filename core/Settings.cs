using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ablage.Core;

public enum AIMode { Cloud, Local, Api }
public enum NamePart { Datum, Firma, DokTyp, Betreff, Betrag }
public enum Casing { AsRead, Lower, Upper }

/// <summary>The user's choices, kept as settings.json in the data folder.</summary>
public sealed class Settings
{
    public List<string> Roots { get; set; } = [];
    /// <summary>Newest first; observable because the inbox page lists it live.</summary>
    public ObservableCollection<string> RecentFolders { get; set; } = [];
    public string ScanFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Scans");
    public bool WatchScanFolder { get; set; } = true;
    public bool IndexEnabled { get; set; } = true;
    public AIMode Mode { get; set; } = AIMode.Cloud;
    /// <summary>"rules" runs no model at all, only the RuleExtractor.</summary>
    public string LocalEngine { get; set; } = "llama";
    public string ApiKey { get; set; } = "";
    public string ApiModel { get; set; } = "gpt-6-luna";
    public string Hotkey { get; set; } = "Strg+Alt+A";
    public bool Autostart { get; set; }
    public bool Onboarded { get; set; }
    public bool TrayHintShown { get; set; }
    public NamingScheme Scheme { get; set; } = new();
    public bool LearnFolderStyle { get; set; } = true;
    /// <summary>Identifies this installation to the cloud, which counts the free use per client.</summary>
    public string ClientId { get; set; } = Guid.NewGuid().ToString("N");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    static string File => Path.Combine(AppPaths.Data, "settings.json");

    /// <summary>A missing or broken file gives the defaults of a first run.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(File), Json) ?? new(); }
        catch { return new(); }
    }

    public void Save() => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this, Json));
}
