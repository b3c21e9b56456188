using System.Globalization;

namespace Ablage.Core;

/// <summary>What was read from a document.</summary>
public sealed class DocFields
{
    public DateTime? Datum { get; set; }
    public string Firma { get; set; } = "";
    public string Typ { get; set; } = "";
    public string Betreff { get; set; } = "";
    public string Betrag { get; set; } = "";
    public List<string> Schlagworte { get; set; } = [];
}

/// <summary>How a file name is put together from the fields.</summary>
public sealed class NamingScheme
{
    public List<NamePart> Parts { get; set; } = [NamePart.Datum, NamePart.Firma, NamePart.DokTyp, NamePart.Betreff];
    public string Separator { get; set; } = " ";
    public string DateFormat { get; set; } = "yyyy-MM-dd";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public Casing Casing { get; set; } = Casing.AsRead;

    /// <summary>Parts the document does not have are left out, so no separator stands alone.</summary>
    public string Render(DocFields f)
    {
        var values = Parts.Select(p => p switch
        {
            NamePart.Datum => f.Datum?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? "",
            NamePart.Firma => f.Firma,
            NamePart.DokTyp => f.Typ,
            NamePart.Betreff => f.Betreff,
            _ => f.Betrag,
        }).Where(v => v.Trim().Length > 0);
        var name = Prefix + string.Join(Separator, values) + Suffix;
        name = Casing switch { Casing.Lower => name.ToLowerInvariant(), Casing.Upper => name.ToUpperInvariant(), _ => name };
        return FileNaming.Sanitize(name);
    }
}

public static class FileNaming
{
    static readonly char[] Bad = [.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>Characters Windows forbids in names become spaces; trailing dots and spaces are dropped, as Windows does.</summary>
    public static string Sanitize(string name)
    {
        var clean = new string(name.Select(c => Bad.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray());
        return string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.', ' ');
    }

    /// <summary>"Name.ext", else "Name (2).ext", "Name (3).ext" …; ext "" gives a folder name.</summary>
    public static string UniquePath(string folder, string name, string ext)
    {
        var path = Path.Combine(folder, name + ext);
        for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(folder, $"{name} ({i}){ext}");
        return path;
    }
}
