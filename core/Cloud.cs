using System.Net.Http.Json;
using System.Text.Json;

namespace Ablage.Core;

/// <summary>This month's use of the vendor's cloud against its free limits.</summary>
public sealed record CloudState(bool Premium, int DocsUsed, int DocsLimit, int AnswersUsed, int AnswersLimit);

/// <summary>The vendor's cloud: usage, activation, and its AI behind the chat-completions protocol.</summary>
public sealed class Cloud(HttpClient http, Settings settings)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Test-Hook: ABLAGE_CLOUD_URL points it at the stand-in of stubs/.</summary>
    static string Url => AppPaths.Url("ABLAGE_CLOUD_URL", "https://cloud.ablage.example");

    /// <summary>The cloud counts use per installation, so the client id is its key.</summary>
    public ChatAnalyzer Chat() => new(http, Url + "/v1", settings.ClientId, "ablage");

    public async Task<CloudState> StatusAsync(CancellationToken ct) =>
        (await http.GetFromJsonAsync<CloudState>($"{Url}/v1/status?client={Uri.EscapeDataString(settings.ClientId)}", Json, ct))!;

    public async Task ActivateAsync(string code, CancellationToken ct) =>
        (await http.PostAsJsonAsync($"{Url}/v1/activate", new { client = settings.ClientId, code }, ct)).EnsureSuccessStatusCode();
}
