using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AX.Ui;

public static class WindowHelpers
{
    /// <summary>Puts a shown window in front and gives it the keyboard, even when another program holds the foreground.</summary>
    public static void BringToFront(Window window)
    {
        if (!window.IsVisible) return;
        window.Activate();
        window.Topmost = true;    // a flip of topmost lifts it over the window in front
        window.Topmost = false;
        if (new WindowInteropHelper(window).Handle is var hwnd && hwnd != 0) SetForegroundWindow(hwnd);
        window.Focus();
    }

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hwnd);
}

/// <summary>A window's remembered frame in device-independent pixels.</summary>
public static class SessionFrame
{
    /// <summary>Big enough to use, and its title strip on the desktop as the screens lie now.</summary>
    public static bool IsUsable(Rect frame)
    {
        if (!double.IsFinite(frame.X) || !double.IsFinite(frame.Y) || !(frame.Width >= 200 && frame.Height >= 120)) return false;
        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var title = Rect.Intersect(new Rect(frame.X, frame.Y, frame.Width, 32), desktop);
        return !title.IsEmpty && title.Width >= 80 && title.Height >= 16;
    }

    public static void Apply(Window window, Rect frame)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        (window.Left, window.Top, window.Width, window.Height) = (frame.X, frame.Y, frame.Width, frame.Height);
    }

    /// <summary>The frame now; a maximized or minimized window's frame to restore.</summary>
    public static Rect Current(Window window) => window.WindowState == WindowState.Normal
        ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
        : window.RestoreBounds;
}

public static class TitleBarTheme
{
    /// <summary>A dark system title bar (Windows 10 20H1 and later; elsewhere it stays as it is).</summary>
    public static void Apply(Window window)
    {
        var helper = new WindowInteropHelper(window);
        if (helper.Handle != 0) Dark(helper.Handle);
        else window.SourceInitialized += (_, _) => Dark(helper.Handle);
    }

    static void Dark(nint hwnd)
    {
        var on = 1;
        _ = DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int));   // DWMWA_USE_IMMERSIVE_DARK_MODE
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}

/// <summary>The editor's own title bar: the row it takes, and how far its contents sit in from the window's edge.</summary>
public static class TitleBarSize
{
    public static GridLength Row { get; } = new(38);
    public static Thickness Inset { get; } = new(8, 0, 0, 0);
}

public static class TitleBarFit
{
    /// <summary>Lays the title bar out at once, so the widths read right after a change (a pinned width, a wider button) are current.</summary>
    public static void Fit(FrameworkElement bar)
    {
        bar.InvalidateMeasure();
        bar.UpdateLayout();
    }
}
