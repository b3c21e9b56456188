/*
 * Provides XAML value converters that turn bools, nulls, counts, strings and paths into
 * visibility, glyph characters, shortened path text and brushes, plus two attached properties that
 * turn marked-up strings into bold runs in a TextBlock. Each converter is stateless and one-way,
 * with ConvertBack throwing, except NotBoolConverter and PathPartConverter.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace Ablage;

// ── Wertumwandler: kleine Helfer für Sichtbarkeit und Farben ─────────────────
public sealed class NotVisConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null and any other value show the element.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class NotBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything other than true, including null, becomes true; ConvertBack negates the same way.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => !(v is true);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => !(v is true);
}

/// Sichtbar, sobald ein Wert vorhanden ist; bei null ausgeblendet.
public sealed class NullVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v == null ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Ausgeblendet bei leerem Text oder 0; mit Parameter "zero" umgekehrt.
public sealed class EmptyVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Only empty strings, int 0 and null count as empty; other types, even numeric zeros of
        // another type, count as filled.
        var empty = v switch { string s => s.Length == 0, int n => n == 0, null => true, _ => false };
        if (p as string == "zero") empty = !empty;
        return empty ? Visibility.Collapsed : Visibility.Visible;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Endung → Icon (Datei-Glyphschrift Segoe MDL2).
public sealed class ExtGlyphConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Accepts a full path or a bare extension: "C:\Scan\Brief.PDF" becomes ".pdf", and ".pdf"
        // stays ".pdf"; "pdf" without a dot matches nothing and gets the default glyph.
        var x = (v as string ?? "").ToLowerInvariant();
        if (x.Contains('.')) x = Path.GetExtension(x);
        return x switch
        {
            ".pdf" => "\uEA90",                                     // Dokument
            ".png" or ".jpg" or ".tif" or ".bmp" or ".jpeg" or ".tiff" or ".heic" => "\uEB9F",
            ".eml" => "\uE715",
            ".csv" or ".xlsx" => "\uE80A",
            _ => "\uE8A5",
        };
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Pfad gekürzt: nur die letzten zwei Ordner zeigen.
public sealed class FolderNameConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Empty segments are dropped, so "C:\A\B\" yields C:, A, B and shows "A  ›  B".
        var parts = (v as string ?? "").Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        return string.Join("  ›  ", parts.TakeLast(2));
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Pfad aufgespalten: mit Parameter "name" der letzte Teil, sonst der übergeordnete Ordner.
public sealed class PathPartConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Trailing separators are trimmed first so a folder path still yields its own name;
        // "C:\A\b.pdf" gives "b.pdf" for "name" and "C:\A" otherwise.
        var full = (v as string ?? "").TrimEnd(Path.DirectorySeparatorChar);
        var leaf = Path.GetFileName(full);
        // Applies to a bare root such as "C:\": the "name" form shows the whole root and the
        // parent is empty.
        if (leaf.Length == 0) return p as string == "name" ? full : "";
        return p as string == "name" ? leaf : (Path.GetDirectoryName(full) ?? "");
    }
    /// <summary>
    /// Returning Binding.DoNothing leaves the source value unchanged on edits.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// Antwort mit Fett: „**Frist:** 31.12.2026" → dicker Text ohne die Sternchen.
/// __…__ wird wie **…** behandelt.
public static class RichAnswer
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string), typeof(RichAnswer), new(defaultValue: "", propertyChangedCallback: (d, e) =>
    {
        if (d is not TextBlock tb) return;
        tb.Inlines.Clear();
        // After splitting on "**", odd-indexed parts lie between markers: "a **b** c" gives "a ",
        // "b", " c" with "b" bold. An unclosed "**x" still makes x bold. Empty parts are skipped
        // but keep their index.
        var parts = (e.NewValue as string ?? "").Replace("__", "**").Split("**");
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0)
                tb.Inlines.Add(i % 2 == 1 ? new Run(parts[i]) { FontWeight = FontWeights.SemiBold } : new Run(parts[i]));
    }));
    public static void SetText(DependencyObject d, string v) => d.SetValue(TextProperty, v);
    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
}

public static class Highlight
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Highlight), new(defaultValue: "", propertyChangedCallback: (d, e) =>
    {
        // Applies only to TextBlocks, and rebuilds all inlines on every change.
        if (d is not TextBlock tb) return;
        tb.Inlines.Clear();
        bool on = false;
        // Both ‹ and › toggle the highlight, regardless of which appears: "a ‹b› c" bolds b, and
        // so would "a ›b‹ c".
        foreach (var part in (e.NewValue as string ?? "").Split('‹', '›'))
        {
            if (part.Length > 0)
            {
                var r = new Run(part);
                // A resource reference rather than a fixed brush, so the highlight follows later
                // changes to "Ink".
                if (on) { r.FontWeight = FontWeights.SemiBold; r.SetResourceReference(Run.ForegroundProperty, "Ink"); }
                tb.Inlines.Add(r);
            }
            on = !on;
        }
    }));
    public static void SetText(DependencyObject d, string v) => d.SetValue(TextProperty, v);
    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
}

/// Status-Wert → Pinsel aus den Ressourcen der App (Standard: "Good").
public sealed class StatusBrushConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
        => Application.Current.Resources[v as string ?? "Good"];
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
