using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ablage.Core;

/// <summary>Base for everything the views bind to.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    /// <summary>Raises only on a real change, so two-way bindings do not loop.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

public static class Extensions
{
    /// <summary>Runs f on a value, so a null-conditional call can hand it on: <c>It?.Let(S.FileItem)</c>.</summary>
    public static void Let<T>(this T x, Action<T> f) => f(x);
}

public static class AppPaths
{
    /// <summary>
    /// %LOCALAPPDATA%\Ablage. Test-Hook: ABLAGE_DATA points it elsewhere, like ABLAGE_THEME for
    /// the theme.
    /// </summary>
    public static string Data
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("ABLAGE_DATA") is { Length: > 0 } forced ? forced
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ablage");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Server addresses; an ABLAGE_* variable points each at a stand-in on this machine.</summary>
    public static string Url(string variable, string fallback) =>
        (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } u ? u : fallback).TrimEnd('/');
}
