/*
 * Rebuilds the app-wide color brushes from the Windows light or dark setting and the accent color,
 * then lets a window take a backdrop or an opaque background to match. Apply must run before
 * Backdrop, because Backdrop reads Dark and the "Bg" brush that Apply stores.
 */
namespace Ablage;

/// <summary>Setzt die Farbpinsel passend zum hellen oder dunklen Windows-Design.</summary>
internal static class Theme
{
    /// <summary>
    /// Set by Apply; false until Apply has run.
    /// </summary>
    public static bool Dark { get; private set; }

    public static void Apply()
    {
        Dark = Native.SystemDark();
        var r = Application.Current.Resources;

        // Replacing the entry under each key lets elements that use these keys dynamically switch
        // to the new brush. Each brush is frozen, which makes it immutable.
        void Set(string key, Color c) => r[key] = Freeze(new SolidColorBrush(c));

        var accent = Native.Accent();
        if (Dark)
        {
            // Auf dunklem Grund ist das System-Blau zu satt – aufhellen.
            accent = Mix(accent, Colors.White, 0.35);
            // With the fallback accent (0, 95, 184), the 35 % mix gives (89, 151, 208), because
            // Mix truncates toward zero.
            Set("Accent", accent);
            // Alpha 51 is about 20 % coverage, compared with 31 (about 12 %) in light mode.
            Set("AccentSoft", Color.FromArgb(51, accent.R, accent.G, accent.B));
            // Black text sits on the lightened accent here, white on the normal one below.
            Set("OnAccent", Color.FromRgb(0, 0, 0));
            Set("Bg",            Color.FromRgb(0x20, 0x20, 0x20));
            Set("Surface",       Color.FromArgb(15, 255, 255, 255));
            Set("SurfaceHover",  Color.FromArgb(26, 255, 255, 255));
            Set("Subtle",        Color.FromArgb(15, 255, 255, 255));
            Set("SubtleHover",   Color.FromArgb(23, 255, 255, 255));
            Set("Stroke",        Color.FromArgb(23, 255, 255, 255));
            Set("Ink",           Colors.White);
            Set("Ink2",          Color.FromRgb(0xC8, 0xC8, 0xC8));
            Set("Ink3",          Color.FromRgb(0x9D, 0x9D, 0x9D));
            Set("Good",          Color.FromRgb(0x6C, 0xCB, 0x5F));
            Set("Warn",          Color.FromRgb(0xFC, 0xE1, 0x00));
            Set("Bad",           Color.FromRgb(0xFF, 0x99, 0xA4));
        }
        else
        {
            Set("Accent", accent);
            Set("AccentSoft", Color.FromArgb(31, accent.R, accent.G, accent.B));
            Set("OnAccent", Colors.White);
            Set("Bg",            Color.FromRgb(0xF3, 0xF3, 0xF3));
            Set("Surface",       Color.FromArgb(179, 255, 255, 255));
            Set("SurfaceHover",  Color.FromArgb(230, 255, 255, 255));
            Set("Subtle",        Color.FromArgb(10, 0, 0, 0));
            Set("SubtleHover",   Color.FromArgb(18, 0, 0, 0));
            Set("Stroke",        Color.FromArgb(20, 0, 0, 0));
            Set("Ink",           Color.FromRgb(0x1A, 0x1A, 0x1A));
            Set("Ink2",          Color.FromRgb(0x5C, 0x5C, 0x5C));
            Set("Ink3",          Color.FromRgb(0x87, 0x87, 0x87));
            Set("Good",          Color.FromRgb(0x0F, 0x7B, 0x0F));
            Set("Warn",          Color.FromRgb(0x9D, 0x5D, 0x00));
            Set("Bad",           Color.FromRgb(0xC4, 0x2B, 0x1C));
        }
    }

    private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
    /// <summary>
    /// Linear interpolation per channel: t = 0 returns a and t = 1 returns b; the result is always
    /// opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
        => Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    public static void Backdrop(Window w, int kind)
    {
        // If the backdrop fails or is unsupported, the window falls back to the opaque Bg brush.
        // On success it stays transparent so the DWM backdrop is visible.
        if (!Native.ApplyBackdrop(w, Dark, kind))
            w.Background = (Brush)Application.Current.Resources["Bg"];
        else
            w.Background = Brushes.Transparent;
    }
}
