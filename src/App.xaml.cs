using System.Windows.Interop;
using Ablage.Core;
using Forms = System.Windows.Forms;

namespace Ablage;

/// <summary>The start: theme, state, windows, tray icon and the global hotkey.</summary>
public partial class App : Application
{
    private const int HotkeyId = 1, WM_HOTKEY = 0x0312;
    private static AppState S => AppState.Current;
    private MainWindow _main = null!;
    private PanelWindow _panel = null!;
    private Forms.NotifyIcon _tray = null!;
    private double? _progress;
    private nint _hwnd;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The brushes must exist before the first window looks them up.
        Theme.Apply();
        AppState.Current = new AppState();
        _main = new MainWindow();
        _panel = new PanelWindow();

        _tray = new Forms.NotifyIcon { Text = "Ablage", ContextMenuStrip = Menu(), Visible = true };
        _tray.MouseClick += (_, m) => { if (m.Button == Forms.MouseButtons.Left) _panel.Toggle(); };
        S.Notify += (title, text) => Dispatcher.BeginInvoke(() => _tray.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.None));
        // The icon shows a ring while a download runs and a dot while cards wait.
        S.Items.CollectionChanged += (_, _) => UpdateIcon();
        S.Runtime.Progress += (_, p) => Dispatcher.BeginInvoke(() => { _progress = p < 1 ? p : null; UpdateIcon(); });
        UpdateIcon();

        // The hotkey needs a window handle; the main window has one before it is shown.
        _hwnd = new WindowInteropHelper(_main).EnsureHandle();
        HwndSource.FromHwnd(_hwnd).AddHook(HotkeyHook);
        ApplyHotkey();

        S.RestartWatcher();
        S.Library.Rescan();
        S.RefreshStatus();
        if (!S.Settings.Onboarded) { _main.Bring(); _main.ShowOnboarding(); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray.Dispose();
        S.Runtime.Stop();
        base.OnExit(e);
    }

    private void UpdateIcon()
    {
        var old = _tray.Icon;
        _tray.Icon = TrayIcon.Icon(_progress, Theme.Dark, S.Items.Count);
        old?.Dispose();
    }

    private Forms.ContextMenuStrip Menu()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Schnellfenster", null, (_, _) => ShowQuick());
        menu.Items.Add("Ablage öffnen", null, (_, _) => ShowMain(null));
        menu.Items.Add("Einstellungen", null, (_, _) => ShowSettings());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Beenden", null, (_, _) => Shutdown());
        return menu;
    }

    private nint HotkeyHook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        if (msg == WM_HOTKEY && w == HotkeyId) { _panel.Toggle(); handled = true; }
        return 0;
    }

    /// <summary>Registers Settings.Hotkey anew; a key another program holds is reported.</summary>
    public void ApplyHotkey()
    {
        Native.UnregisterHotKey(_hwnd, HotkeyId);
        if (Native.ParseHotkey(S.Settings.Hotkey) is not { } k || !Native.RegisterHotKey(_hwnd, HotkeyId, k.mods, k.vk))
            S.RaiseNotify("Tastenkürzel nicht frei", $"„{S.Settings.Hotkey}“ ist schon belegt – in den Einstellungen lässt sich ein anderes wählen.");
    }

    public void ShowQuick() => _panel.ShowPanel();
    public void ShowSettings() => ShowMain("settings");

    /// <summary>Brings the main window up, on the given page or where it was.</summary>
    public void ShowMain(string? page)
    {
        // The window's own Loaded shows the ask page after the first Bring, so on the first
        // opening the page asked for has to follow it.
        if (page is not null && !_main.IsLoaded) _main.Loaded += (_, _) => _main.Show(page);
        _main.Bring();
        if (page is not null) _main.Show(page);
    }

    /// <summary>Windows starts what stands under HKCU\…\Run at sign-in.</summary>
    public static void SetAutostart(bool on)
    {
        using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (on) run.SetValue("Ablage", $"\"{Environment.ProcessPath}\"");
        else run.DeleteValue("Ablage", throwOnMissingValue: false);
    }
}
