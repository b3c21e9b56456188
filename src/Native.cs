/*
 * Wraps the Win32 and DWM calls that WPF lacks. ApplyBackdrop styles a window's frame and, on new
 * enough builds, extends it over the client area and requests a backdrop. SystemDark and Accent
 * read the user's theme and accent color from the current-user registry. ParseHotkey turns text
 * such as "Ctrl+K" into the modifier and key values that RegisterHotKey takes. The methods share
 * no state.
 */
using System.Runtime.InteropServices;

namespace Ablage;

/// <summary>Alles, was WPF nicht von Haus aus kann: Mica/Acryl, Systemfarben, globale Hotkeys.</summary>
internal static class Native
{
    // ─── DWM: Backdrop + dunkle Titelleiste ───
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins m);
    [StructLayout(LayoutKind.Sequential)]
    private struct Margins { public int L, R, T, B; }

    public static bool IsWin11 => Environment.OSVersion.Version.Build >= 22000;

    public static bool ApplyBackdrop(Window w, bool dark, int backdrop)
    {
        // EnsureHandle creates the HWND if the window has not been shown yet, so this can run
        // before Show.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(w).EnsureHandle();
        int on = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20 /*DARK_MODE*/, ref on, 4);
        int round = 2 /*ROUND*/;
        DwmSetWindowAttribute(hwnd, 33, ref round, 4);
        // On builds below 22621 only dark mode and corner rounding are applied, and false tells
        // the caller to paint an opaque background.
        if (Environment.OSVersion.Version.Build < 22621) return false;
        // Margins of -1 extend the frame over the whole client area; with the transparent
        // composition background below, the backdrop shows through the window.
        var m = new Margins { L = -1, R = -1, T = -1, B = -1 };
        DwmExtendFrameIntoClientArea(hwnd, ref m);
        System.Windows.Interop.HwndSource.FromHwnd(hwnd)!.CompositionTarget.BackgroundColor
            = Colors.Transparent;
        // Success is reported only when this last call returns 0.
        return DwmSetWindowAttribute(hwnd, 38, ref backdrop, 4) == 0;
    }

    // ─── Systemfarben ───
    public static bool SystemDark()
    {
        // Test-Hook: ABLAGE_THEME=dark|light überschreibt die Windows-Einstellung.
        var forced = Environment.GetEnvironmentVariable("ABLAGE_THEME");
        // Any non-empty value other than exactly "dark" (case-sensitive) forces light.
        if (!string.IsNullOrEmpty(forced)) return forced == "dark";
        using var k = Microsoft.Win32.Registry.CurrentUser
            .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // Dark only when AppsUseLightTheme exists as an integer equal to 0; a missing key or value
        // means light.
        return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
    }

    public static Color Accent()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
            if (k?.GetValue("AccentColor") is int v)
            {
                uint u = (uint)v; // DWM liefert ABGR
                // Example: 0x00332211 gives R 0x11, G 0x22, B 0x33; the top byte is dropped.
                return Color.FromRgb((byte)(u & 0xFF), (byte)((u >> 8) & 0xFF), (byte)((u >> 16) & 0xFF));
            }
        }
        catch { }
        return Color.FromRgb(0, 95, 184);
    }

    // ─── Globale Hotkeys ───
    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    public static (uint mods, uint vk)? ParseHotkey(string s)
    {
        uint mods = 0x4000 /*NOREPEAT*/, vk = 0;
        foreach (var part in s.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "alt":          mods |= 0x1; break;
                case "ctrl" or "strg": mods |= 0x2; break;
                case "shift" or "umschalt": mods |= 0x4; break;
                case "win":          mods |= 0x8; break;
                case "space" or "leertaste": vk = 0x20; break;
                default:
                    // Single letters and digits become their uppercase character, which equals the
                    // Windows virtual-key code; other unknown parts are ignored, and a later key
                    // replaces an earlier one.
                    if (part.Length == 1 && char.IsLetterOrDigit(part[0])) vk = char.ToUpperInvariant(part[0]);
                    break;
            }
        }
        // Example: "Ctrl+Shift+K" gives mods 0x4006 and vk 0x4B; modifiers alone or an empty
        // string give null.
        return vk == 0 ? null : (mods, vk);
    }
}
