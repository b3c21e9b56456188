using System.Diagnostics;
using System.IO.Compression;
using System.Net;

namespace Ablage.Core;

/// <summary>A download for the local AI: a model file or a zipped llama.cpp runtime.</summary>
public sealed record Asset(string File, string Label, long Size);

/// <summary>
/// The local AI ("Privat"): models and the llama.cpp runtime, downloaded into the data folder, and
/// the llama-server processes that serve them on loopback through the chat-completions protocol.
/// </summary>
public sealed class LocalRuntime
{
    public const int ChatPort = 8741, EmbedPort = 8742;

    public static Asset EmbedModel { get; } = new("nomic-embed-text-v1.5.Q8_0.gguf", "Suchmodell", 146_000_000);
    public static Asset LlamaCpu { get; } = new("llama-server-cpu.zip", "KI-Laufzeit", 32_000_000);
    public static Asset LlamaVulkan { get; } = new("llama-server-vulkan.zip", "KI-Laufzeit (Grafikkarte)", 48_000_000);
    static readonly Asset Small = new("qwen2.5-1.5b-instruct-q4_k_m.gguf", "Qwen 2.5 1.5B", 1_120_000_000);
    static readonly Asset Medium = new("qwen2.5-3b-instruct-q4_k_m.gguf", "Qwen 2.5 3B", 2_100_000_000);
    static readonly Asset Large = new("qwen2.5-7b-instruct-q4_k_m.gguf", "Qwen 2.5 7B", 4_680_000_000);

    public static double RamGB { get; } = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1e9;
    /// <summary>The largest model that leaves the PC room to work: a model needs about twice its size in memory.</summary>
    public static Asset ChatModelForThisPc => RamGB >= 15 ? Large : RamGB >= 7 ? Medium : Small;
    public static bool HasVulkan => File.Exists(Path.Combine(Environment.SystemDirectory, "vulkan-1.dll"));

    static string Dir => Path.Combine(AppPaths.Data, "models");
    static string PathOf(Asset a) => Path.Combine(Dir, a.File);
    public static bool IsInstalled(Asset a) => File.Exists(PathOf(a));
    public static long LocalBytes => Directory.Exists(Dir) ? new DirectoryInfo(Dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
    /// <summary>Test-Hook: ABLAGE_DOWNLOAD_URL points it at the stand-in of stubs/.</summary>
    static string DownloadUrl => AppPaths.Url("ABLAGE_DOWNLOAD_URL", "https://download.ablage.example/models");

    public string ChatUrl => $"http://127.0.0.1:{ChatPort}/v1";
    /// <summary>What is loading and how far (0…1).</summary>
    public event Action<string, double>? Progress;

    // Models take minutes to load; only the caller's token ends a download.
    readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    Process? _chat, _embed;

    /// <summary>
    /// Loads an asset unless it is there. A broken-off download stays as ".part" and goes on where
    /// it stopped; a runtime is unpacked beside its zip.
    /// </summary>
    public async Task EnsureAsync(Asset a, CancellationToken ct)
    {
        if (IsInstalled(a)) return;
        Directory.CreateDirectory(Dir);
        var part = PathOf(a) + ".part";
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{DownloadUrl}/{a.File}");
        if (have > 0) req.Headers.Range = new(have, null);
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // A server that ignores the range sends the whole file again.
        if (res.StatusCode != HttpStatusCode.PartialContent) have = 0;
        long total = have + (res.Content.Headers.ContentLength ?? a.Size);
        await using (var src = await res.Content.ReadAsStreamAsync(ct))
        await using (var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
        {
            var buf = new byte[1 << 16];
            int n, shown = -1;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                have += n;
                // Whole percents only, so the UI is not flooded.
                if ((int)(100 * have / total) is var pct && pct != shown) Progress?.Invoke(a.Label, (shown = pct) / 100.0);
            }
        }
        if (a.File.EndsWith(".zip")) ZipFile.ExtractToDirectory(part, RuntimeDir(a), overwriteFiles: true);
        File.Move(part, PathOf(a), overwrite: true);
    }

    static string RuntimeDir(Asset a) => Path.Combine(Dir, Path.GetFileNameWithoutExtension(a.File));

    /// <summary>Deletes all local models and runtimes, after stopping what runs from them; returns the bytes freed.</summary>
    public Task<long> RemoveLocalAsync() => Task.Run(() =>
    {
        Stop();
        var bytes = LocalBytes;
        if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true);
        return bytes;
    });

    /// <summary>
    /// Starts the llama-server of the installed runtime for the chat model and the embedding model
    /// as asked, so the first request does not wait for loading. Without manageProvider the chat
    /// server is not kept: a running one is stopped to give its memory back.
    /// </summary>
    public void Prewarm(bool warmProvider, bool manageProvider, bool warmEmbedding)
    {
        if (!manageProvider) Stop(ref _chat);
        if (warmProvider) Start(ref _chat, ChatModelForThisPc, ChatPort, "");
        if (warmEmbedding) Start(ref _embed, EmbedModel, EmbedPort, "--embedding");
    }

    static void Start(ref Process? p, Asset model, int port, string extra)
    {
        if (p is { HasExited: false } || !IsInstalled(model) || Server() is not { } exe) return;
        p = Process.Start(new ProcessStartInfo(exe, $"-m \"{PathOf(model)}\" --host 127.0.0.1 --port {port} {extra}".TrimEnd())
            { UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>The llama-server of the installed runtime, the graphics card's first.</summary>
    static string? Server() => new[] { LlamaVulkan, LlamaCpu }.Where(IsInstalled)
        .SelectMany(a => Directory.EnumerateFiles(RuntimeDir(a), OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server", SearchOption.AllDirectories))
        .FirstOrDefault();

    static void Stop(ref Process? p)
    {
        try { if (p is { HasExited: false }) p.Kill(entireProcessTree: true); } catch { }
        p = null;
    }

    /// <summary>Ends the servers, when the program quits or the models are removed.</summary>
    public void Stop()
    {
        Stop(ref _chat);
        Stop(ref _embed);
    }
}
