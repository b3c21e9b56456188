/*
 * Tests the local runtime and app state against stubbed downloads, placing the files the code
 * under test fetches into Stub.Files. Each test first calls Stub.Use and creates a Sandbox. The
 * tests check model download progress, resuming and removal; that prewarming launches the unpacked
 * server with the chat model and port; that an installer is fetched only when its version is
 * newer; and that transcription depends on the AI mode.
 */
using System.IO.Compression;

namespace Ablage.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task Download_reports_progress_resumes_and_is_removed_again()
    {
        Stub.Use();
        var box = new Sandbox();
        var bytes = new byte[300_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(Stub.Files, LocalRuntime.EmbedModel.File), bytes);
        var rt = new LocalRuntime();
        var seen = new List<double>();
        rt.Progress += (_, p) => seen.Add(p);

        await rt.EnsureAsync(LocalRuntime.EmbedModel, default);
        Assert.Equal(1, seen[^1]);
        Assert.True(LocalRuntime.IsInstalled(LocalRuntime.EmbedModel));
        Assert.Equal(bytes.Length, LocalRuntime.LocalBytes);

        // RemoveLocalAsync returns the freed bytes, which equal the model size because LocalBytes
        // showed it was the only local file.
        Assert.Equal(bytes.Length, await rt.RemoveLocalAsync());
        Assert.False(LocalRuntime.IsInstalled(LocalRuntime.EmbedModel));
        Assert.Equal(0, LocalRuntime.LocalBytes);

        // A download broken off at half goes on from there.
        var models = Directory.CreateDirectory(Path.Combine(box.Data, "models")).FullName;
        // Half the model as a .part file mimics an interrupted download; a first progress report
        // of at least 0.5 shows the fetch resumed at 150,000 of 300,000 bytes.
        File.WriteAllBytes(Path.Combine(models, LocalRuntime.EmbedModel.File + ".part"), bytes[..150_000]);
        seen.Clear();
        await rt.EnsureAsync(LocalRuntime.EmbedModel, default);
        Assert.True(seen[0] >= 0.5);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(models, LocalRuntime.EmbedModel.File)));
    }

    [Fact]
    public async Task Prewarm_starts_the_installed_runtime_with_the_chat_model()
    {
        Stub.Use();
        var box = new Sandbox();
        var build = Directory.CreateTempSubdirectory("llama").FullName;
        var server = Path.Combine(build, OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");
        // The fake server is a shell script that writes its own arguments to args.txt beside
        // itself, so the test can read back how it was started.
        File.WriteAllText(server, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        // Octal 755: the owner may read, write and execute, everyone else may read and execute.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(server, (UnixFileMode)0b111_101_101);
        var zip = Path.Combine(Stub.Files, LocalRuntime.LlamaCpu.File);
        // ZipFile.CreateFromDirectory throws if the target exists, so a leftover archive is
        // removed first.
        File.Delete(zip);
        ZipFile.CreateFromDirectory(build, zip);
        File.WriteAllText(Path.Combine(Stub.Files, LocalRuntime.ChatModelForThisPc.File), "gguf");
        var s = box.State();
        await s.Runtime.EnsureAsync(LocalRuntime.LlamaCpu, default);
        await s.Runtime.EnsureAsync(LocalRuntime.ChatModelForThisPc, default);

        s.Runtime.Prewarm(warmProvider: true, manageProvider: true, warmEmbedding: false);
        var args = Path.Combine(box.Data, "models", "llama-server-cpu", "args.txt");
        // Prewarm returns without waiting for the process, so the test polls until the script has
        // written its arguments.
        await Sandbox.Until(() => File.Exists(args) && File.ReadAllText(args).Length > 0);
        Assert.Equal($"-m {Path.Combine(box.Data, "models", LocalRuntime.ChatModelForThisPc.File)} --host 127.0.0.1 --port {LocalRuntime.ChatPort}", File.ReadAllText(args).Trim());
        s.Runtime.Stop();
    }

    [Fact]
    public async Task Update_fetches_a_newer_installer_and_else_says_current()
    {
        Stub.Use();
        var box = new Sandbox();
        var s = box.State();
        var setup = Path.Combine(Stub.Files, "Ablage-Setup-9.9.9.exe");
        File.WriteAllText(setup, "installer");
        try
        {
            await s.InstallUpdate();
            Assert.Contains("9.9.9", s.Message);
            Assert.Equal("installer", File.ReadAllText(Path.Combine(box.Data, "Updates", "Ablage-Setup-9.9.9.exe")));
        }
        finally { File.Delete(setup); }
        // With the 9.9.9 installer deleted, an older 1.0.0 one should make InstallUpdate report
        // that the app is current.
        File.WriteAllText(Path.Combine(Stub.Files, "Ablage-Setup-1.0.0.exe"), "old");
        await s.InstallUpdate();
        Assert.Contains("aktuell", s.Message);
    }

    [Fact]
    public async Task Speech_goes_to_the_mode_provider_and_rules_have_none()
    {
        Stub.Use();
        var box = new Sandbox();
        var s = box.State(AIMode.Api);
        // A 44-byte header plus 32,000 bytes of audio yields 1.0 seconds, consistent with 16-bit
        // mono at 16 kHz.
        Assert.Equal("1.0 Sekunden Sprache", await s.TranscribeAsync(new byte[44 + 32000], default));
        s.Settings.Mode = AIMode.Local;
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.TranscribeAsync(new byte[44], default));
    }
}
