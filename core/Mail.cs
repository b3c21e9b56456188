using System.Text;

namespace Ablage.Core;

/// <summary>Mail drafts, handed to the user's mail program.</summary>
public static class Mail
{
    /// <summary>
    /// Writes an unsent .eml (X-Unsent: 1 makes Outlook and others open it as a draft to send) with
    /// the files attached, opens it, and returns its path.
    /// </summary>
    public static string Compose(string? to, string subject, IEnumerable<string> files)
    {
        var dir = Path.Combine(AppPaths.Data, "Mail");
        Directory.CreateDirectory(dir);
        var eml = FileNaming.UniquePath(dir, FileNaming.Sanitize(subject) is { Length: > 0 } n ? n : "Dokument", ".eml");
        const string b = "----=_Ablage";
        var sb = new StringBuilder()
            .Append("X-Unsent: 1\r\n")
            .Append(to is null ? "" : $"To: {to}\r\n")
            .Append($"Subject: =?utf-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))}?=\r\n")
            .Append($"MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"{b}\"\r\n\r\n")
            .Append($"--{b}\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nIm Anhang: {subject}\r\n");
        foreach (var f in files)
        {
            // RFC 2231 keeps umlauts in the attachment's name.
            var name = Uri.EscapeDataString(Path.GetFileName(f));
            sb.Append($"--{b}\r\nContent-Type: application/octet-stream\r\nContent-Transfer-Encoding: base64\r\n")
              .Append($"Content-Disposition: attachment; filename*=utf-8''{name}\r\n\r\n")
              .Append(Convert.ToBase64String(File.ReadAllBytes(f), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
        }
        File.WriteAllText(eml, sb.Append($"--{b}--\r\n").ToString());
        AppState.Open(eml);
        return eml;
    }
}
