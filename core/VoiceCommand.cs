/*
 * Parses a spoken phrase into one of five card commands by trying the patterns in a fixed order,
 * rename, mail, move, file, open, and taking the first that matches. Any phrase none of them
 * matches becomes a move to a folder named by the whole phrase.
 */
using System.Text.RegularExpressions;

namespace Ablage.Core;

/// <summary>What a spoken phrase asks of a card.</summary>
public abstract partial record VoiceCommand
{
    public sealed record File : VoiceCommand;
    public sealed record Open : VoiceCommand;
    public sealed record Rename(string Name) : VoiceCommand;
    public sealed record Mail(string? To) : VoiceCommand;
    public sealed record Move(string Folder) : VoiceCommand;

    [GeneratedRegex(@"^(?:umbenennen|benenne\w*(?:\s+(?:es|sie|ihn))?(?:\s+um)?|nenne\s+(?:es|sie|ihn)|name)\s*:?\s+(?:in\s+|zu\s+)?(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex RenameRx();
    [GeneratedRegex(@"\b(?:e-?mail\w*|mail\w*|schick\w*|send\w*)\b(?:.*?\ban\s+(.+))?", RegexOptions.IgnoreCase)]
    private static partial Regex MailRx();
    [GeneratedRegex(@"\b(?:in|nach|unter)\s+(?:den\s+|die\s+|das\s+)?(?:ordner\s+)?(.+?)(?:\s+ab(?:legen)?)?$", RegexOptions.IgnoreCase)]
    private static partial Regex MoveRx();
    [GeneratedRegex(@"\b(?:ablegen|abheften|leg\w*\s+(?:es\s+|sie\s+)?ab|speichern)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FileRx();
    [GeneratedRegex(@"\b(?:öffne\w*|zeig\w*|anzeigen)\b", RegexOptions.IgnoreCase)]
    private static partial Regex OpenRx();

    /// <summary>
    /// Anything else is taken as a folder to move to; the card treats the whole phrase as a name
    /// when no folder fits.
    /// </summary>
    public static VoiceCommand Parse(string text)
    {
        // Trailing punctuation is dropped first, so the name or folder captured up to the end does
        // not keep a final dot.
        var t = text.Trim().TrimEnd('.', '!', '?').Trim();
        // Rename is checked first, so "nenne es Mail an Anna" gives Rename("Mail an Anna"), not a
        // mail.
        if (RenameRx().Match(t) is { Success: true } r) return new Rename(r.Groups[1].Value.Trim());
        if (MailRx().Match(t) is { Success: true } m) return new Mail(m.Groups[1].Success ? m.Groups[1].Value.Trim() : null);
        // Move is checked before file, so "leg es in Steuer ab" gives Move("Steuer"), with the
        // trailing "ab" cut off.
        if (MoveRx().Match(t) is { Success: true } mv) return new Move(mv.Groups[1].Value.Trim());
        if (FileRx().IsMatch(t)) return new File();
        if (OpenRx().IsMatch(t)) return new Open();
        return new Move(t);
    }
}
