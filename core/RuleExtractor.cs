using System.Globalization;
using System.Text.RegularExpressions;

namespace Ablage.Core;

/// <summary>Reads the fields of German letters and invoices by rules, with no model.</summary>
public static partial class RuleExtractor
{
    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    // The earliest word in the text wins, so "Stromabrechnung" gives Abrechnung, not Rechnung.
    static readonly string[] Types =
        ["Abrechnung", "Rechnung", "Mahnung", "Gutschrift", "Angebot", "Auftragsbestätigung", "Lieferschein",
         "Kündigung", "Vertrag", "Bescheid", "Kontoauszug", "Versicherungsschein", "Quittung", "Bestätigung"];
    static readonly string[] Topics =
        ["Strom", "Gas", "Wasser", "Fernwärme", "Heizung", "Nebenkosten", "Miete", "Internet", "Telefon", "Mobilfunk",
         "Rundfunk", "Kfz", "Haftpflicht", "Hausrat", "Krankenversicherung", "Rente", "Steuer", "Gehalt", "Lohn", "Versicherung"];

    [GeneratedRegex(@"\b(\d{1,2})\.\s?(\d{1,2})\.\s?(\d{4})\b|\b(\d{4})-(\d{2})-(\d{2})\b|\b(\d{1,2})\.\s?(Januar|Februar|März|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember)\s+(\d{4})\b")]
    private static partial Regex DateRx();
    [GeneratedRegex(@"(?:€|EUR)\s*(\d{1,3}(?:\.\d{3})*,\d{2})|(\d{1,3}(?:\.\d{3})*,\d{2})\s*(?:€|EUR)")]
    private static partial Regex AmountRx();
    [GeneratedRegex(@"^(.*?\S)\s*,?\s+(GmbH\s*&\s*Co\.?\s*KG|GmbH|AG|KG|OHG|SE|UG|GbR|e\.\s?V\.|mbH|KGaA)\b", RegexOptions.Multiline)]
    private static partial Regex FirmRx();
    [GeneratedRegex(@"^\s*(?:Betreff|Betr\.)\s*:?\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex SubjectRx();
    [GeneratedRegex(@"gesamt|summe|zu zahlen|endbetrag|rechnungsbetrag|zahlbetrag", RegexOptions.IgnoreCase)]
    private static partial Regex TotalRx();
    [GeneratedRegex(@"\b\p{Lu}\p{Ll}{4,}\b")]
    private static partial Regex NounRx();
    [GeneratedRegex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+")]
    private static partial Regex MailRx();

    public static DocFields Extract(string text)
    {
        var f = new DocFields { Datum = Date(text), Firma = Firm(text), Typ = Earliest(text, Types), Betrag = Amount(text) };
        var subject = SubjectRx().Match(text) is { Success: true } m ? m.Groups[1].Value.Trim() : "";
        // A topic word makes a short subject ("Strom"); a subject line without one is kept, shortened.
        f.Betreff = Earliest(subject, Topics) is { Length: > 0 } t ? t
            : subject.Length > 0 ? string.Join(' ', subject.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5))
            : Earliest(text, Topics);
        // Keywords are the nouns the letter repeats most, for the name completion.
        f.Schlagworte = NounRx().Matches(text).Select(x => x.Value).Where(w => !f.Firma.Contains(w))
            .GroupBy(w => w).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(8).ToList();
        return f;
    }

    /// <summary>The e-mail addresses a document names, in order.</summary>
    public static List<string> Emails(string text) => MailRx().Matches(text).Select(m => m.Value.TrimEnd('.')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    static DateTime? Date(string text)
    {
        foreach (Match m in DateRx().Matches(text))
        {
            var g = m.Groups;
            var s = g[1].Success ? $"{g[1].Value}.{g[2].Value}.{g[3].Value}"
                : g[4].Success ? $"{g[6].Value}.{g[5].Value}.{g[4].Value}"
                : $"{g[7].Value}. {g[8].Value} {g[9].Value}";
            if (DateTime.TryParseExact(s, ["d.M.yyyy", "d. MMMM yyyy"], De, DateTimeStyles.None, out var d)) return d;
        }
        return null;
    }

    /// <summary>The first line with a legal form names the sender, without that form; else the letterhead's first line.</summary>
    static string Firm(string text)
    {
        if (FirmRx().Match(text) is { Success: true } m) return m.Groups[1].Value.Trim();
        var first = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        return first.Length is > 0 and <= 40 && !char.IsDigit(first[0]) ? first : "";
    }

    static string Earliest(string text, string[] words)
    {
        var hit = words.Select(w => (w, i: text.IndexOf(w, StringComparison.OrdinalIgnoreCase))).Where(x => x.i >= 0)
            .OrderBy(x => x.i).ThenByDescending(x => x.w.Length).FirstOrDefault();
        return hit.w ?? "";
    }

    /// <summary>The amount on a line that says it is the total; else the largest amount.</summary>
    static string Amount(string text)
    {
        var found = text.Split('\n').SelectMany(l => AmountRx().Matches(l).Select(m => (total: TotalRx().IsMatch(l),
            value: decimal.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, De)))).ToList();
        if (found.Count == 0) return "";
        var pick = found.Where(x => x.total).Select(x => x.value).DefaultIfEmpty(found.Max(x => x.value)).Last();
        return pick.ToString("N2", De) + " EUR";
    }
}
