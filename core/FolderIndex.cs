using System.Globalization;
using System.Text.RegularExpressions;

namespace Ablage.Core;

/// <summary>The folders below the roots, with what their files' names say about them.</summary>
public sealed class FolderIndex
{
    // Longer formats first, so "2024-03-01" is not taken for "2024-03".
    static readonly string[] DateFormats = ["yyyy-MM-dd", "dd.MM.yyyy", "yyyy_MM_dd", "dd-MM-yyyy", "yyyyMMdd", "yyyy-MM"];
    static readonly string[] Separators = [" - ", "_", " ", "-"];
    static readonly EnumerationOptions Opts = new() { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };

    /// <summary>Swapped whole, so readers on other threads always see a complete list.</summary>
    public IReadOnlyList<FolderProfile> Profiles { get; private set; } = [];

    public void SetRoots(IEnumerable<string> roots) =>
        Profiles = roots.Where(Directory.Exists)
            .SelectMany(r => Directory.EnumerateDirectories(r, "*", Opts).Prepend(r))
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(Profile).ToList();

    static FolderProfile Profile(string dir)
    {
        var names = Directory.EnumerateFiles(dir, "*", new EnumerationOptions { IgnoreInaccessible = true })
            .Select(Path.GetFileNameWithoutExtension).OfType<string>().ToList();
        return new(dir, names.SelectMany(DocSearch.Terms).ToHashSet(), SharedStyle(names));
    }

    /// <summary>
    /// A style is shared when at least two files carry a date in the same format at the same end of
    /// the name, with the same separator and casing.
    /// </summary>
    internal static NamingScheme? SharedStyle(List<string> names)
    {
        if (names.Count < 2) return null;
        var styles = names.Select(Style).ToList();
        if (styles[0] is not { } s || styles.Any(x => x != s)) return null;
        List<NamePart> words = [NamePart.Firma, NamePart.DokTyp, NamePart.Betreff];
        return new NamingScheme
        {
            Parts = s.AtStart ? [NamePart.Datum, .. words] : [.. words, NamePart.Datum],
            DateFormat = s.Format, Separator = s.Separator, Casing = s.Casing,
        };
    }

    record struct NameStyle(string Format, bool AtStart, string Separator, Casing Casing);

    static NameStyle? Style(string name)
    {
        foreach (var f in DateFormats)
        {
            var rx = Regex.Escape(f).Replace("yyyy", @"\d{4}").Replace("MM", @"\d{2}").Replace("dd", @"\d{2}");
            var m = Regex.Match(name, $@"^({rx})(?!\d)|(?<!\d)({rx})$");
            if (!m.Success || !DateTime.TryParseExact(m.Value, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) continue;
            var rest = m.Groups[1].Success ? name[m.Length..] : name[..^m.Length];
            var sep = Separators.FirstOrDefault(rest.Contains);
            if (sep is null) return null;
            var letters = rest.Where(char.IsLetter).ToArray();
            var casing = letters.Length > 0 && letters.All(char.IsLower) ? Casing.Lower
                : letters.Length > 0 && letters.All(char.IsUpper) ? Casing.Upper : Casing.AsRead;
            return new(f, m.Groups[1].Success, sep, casing);
        }
        return null;
    }
}
