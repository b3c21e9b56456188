using System.IO;
using NAudio.Wave;

namespace Ablage;

/// <summary>
/// Dictation from the microphone: records until Stop, a pause after speaking, or 15 seconds, then
/// hands the WAV to the transcribe function of the current mode.
/// </summary>
public sealed class Speech(Func<CancellationToken, Task> prepare, Func<byte[], CancellationToken, Task<string>> transcribe)
{
    private static readonly WaveFormat Format = new(16000, 16, 1);
    private TaskCompletionSource? _done;

    public bool Listening { get; private set; }
    /// <summary>What is going on while the card waits; may be raised off the UI thread.</summary>
    public event Action<string>? Partial;

    public async Task<string> ListenAsync(CancellationToken ct)
    {
        await prepare(ct);
        var pcm = new MemoryStream();
        var done = _done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        double spoke = 0, quiet = 0, total = 0;
        using (var mic = new WaveIn { WaveFormat = Format, BufferMilliseconds = 100 })
        {
            mic.DataAvailable += (_, e) =>
            {
                lock (pcm) pcm.Write(e.Buffer, 0, e.BytesRecorded);
                double secs = e.BytesRecorded / (double)Format.AverageBytesPerSecond, peak = 0;
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2) peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768.0));
                total += secs;
                if (peak > 0.06) { spoke += secs; quiet = 0; } else quiet += secs;
                // A pause of over a second after speaking ends the phrase.
                if ((spoke > 0.3 && quiet > 1.2) || total > 15) done.TrySetResult();
            };
            mic.RecordingStopped += (_, _) => done.TrySetResult();
            using var reg = ct.Register(() => done.TrySetResult());
            mic.StartRecording();
            Listening = true;
            Partial?.Invoke("Ich höre zu …");
            try { await done.Task; }
            finally { mic.StopRecording(); Listening = false; }
        }
        ct.ThrowIfCancellationRequested();
        if (spoke == 0) return "";
        Partial?.Invoke("Erkenne …");
        var wav = new MemoryStream();
        using (var writer = new WaveFileWriter(wav, Format))
            lock (pcm) writer.Write(pcm.GetBuffer(), 0, (int)pcm.Length);
        return (await transcribe(wav.ToArray(), ct)).Trim();
    }

    public void Stop() => _done?.TrySetResult();
}
