using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace EVRARO;

/// The one process's shared host surface — the main window, the tool message wiring, and the
/// global hotkeys — for windows that aren't the main one, which can't reach it through
/// `Application.Current.MainWindow` and so go through here (3.3.28).
public static class AppHost
{
    private static MainWindow? _main;

    /// Keyboard and mouse shortcuts (3.3.52), read off this process's settings.
    public static UserSettings Settings { get; } = new();

    /// Whether the main window has been built; the `moved-out` reaction (3.4.9) asks before
    /// constructing it just to learn there is nothing there to close.
    public static bool HasMain => _main != null;

    /// The main window, built hidden on first use: an editor (3.3.32) can be launched without
    /// showing it.
    public static MainWindow Main
    {
        get
        {
            if (_main != null) return _main;
            _main = new MainWindow();
            Bench.Mark("main-window");
            Application.Current.MainWindow = _main;
            _main.Hide();
            // The window-close handler saves, but a power-off does not close windows (3.3.50).
            Application.Current.SessionEnding += (_, _) => _main.FlushFrame();
            return _main;
        }
    }

    /// Global hotkeys (3.0.315): one per process, reloaded when the settings window saves instead
    /// of on every action.
    public static HotkeyRelay? Relay { get; private set; }

    /// Called after the single-instance claim, and only for processes that kept it: a process
    /// that handed its work to the real one has no business stealing system-wide keys.
    public static void StartHotkeys()
    {
        if (Relay != null) return;
        Relay = new HotkeyRelay("axe",
            () => Settings.Shortcuts, OnHotkey, () => Settings.Common.ForceHotkeys);
        Relay.Start();
    }

    public static void StopHotkeys()
    {
        Relay?.Dispose();
        Relay = null;
    }

    /// Keeps the settings book on the newest copy across the app's windows (3.0.296).
    public static void AttachSignals(Window window)
    {
        HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle())?.AddHook(
            (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                // Another process saved the common settings.
                if (msg == ToolSignal.Message &&
                    wParam.ToInt32() == (int)ToolSignalKind.CommonSettings &&
                    lParam.ToInt32() != Environment.ProcessId)
                    window.Dispatcher.BeginInvoke(() =>
                    {
                        Settings.Common.Reload();
                        Relay?.Reload();
                        (window as MainWindow)?.CommonSettingsChanged();
                    });
                return IntPtr.Zero;
            });
    }

    private static void OnHotkey(string id) => _ = ShotAsync(id == "shot.lastRegion");

    /// Shots run outside the main window, but through the window's one routine, with its
    /// progress strip (3.0.260).
    private static async Task ShotAsync(bool last)
    {
        Settings.Shot.Reload();
        var error = await HotkeyActions.ShotAsync(
            Settings.Common, Settings.Shot, last, text => _main?.Notify(text));
        if (error != null) _main?.Notify(error);
    }

    /// Settings window, single instance per process; a request has to reach a main window to be
    /// asked for anything.
    public static void OpenSettings(Window owner, SettingsPage page = SettingsPage.General)
        => Main.OpenSettings(owner, page);

    /// One command, several paths (3.0.187): `path` alone stays the single-file form.
    /// `activate` brings up the copy already running (3.4.0).
    public static void OnToolMessage(ToolMessage message)
    {
        switch (message.Cmd)
        {
            case "activate": Main.ShowEditorFromTool(message.Frame); return;
            case "open":
                if (message.IsSend)
                    Main.ReceiveSentAsync(message.Paths, message.Frame);
                else if (message.Path is {} path)
                    Main.OpenFromToolAsync(path, message.At, message.Frame, message.Note);
                return;
            // A picture moved out (3.4.9): let go of it, but only if a main window is already
            // built — there is no window to build just for that (3.4.13).
            case "moved-out":
                if (message.Path is { } gone && long.TryParse(message.Note, out var seat) &&
                    HasMain)
                    Main.MediaMovedOut(gone, seat);
                return;
        }
    }

    public static async Task QuitAsync()
    {
        if (_main != null) await _main.QuitAsync();
        else
        {
            StopHotkeys();
            Application.Current.Shutdown();
        }
    }
}
