using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace AX.Ui;

/// <summary>Hooks the app's unhandled failures to <see cref="CrashGuard"/>: logged, the open work saved as emergency copies, the user told.</summary>
public static class CrashGuardUi
{
    static bool _told;

    public static void Install(Application app)
    {
        app.DispatcherUnhandledException += (_, e) => OnUiFailure(app, e);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
            CrashGuard.Log("fatal", ex);
            CrashGuard.RunEmergency(ex.Message);
            // Any thread may be dying here, with no dispatcher to show a window: the system's own box.
            if (e.IsTerminating)
                MessageBox(IntPtr.Zero, "문제가 생겨 끝납니다 · 열려 있던 작업은 비상 저장했습니다. 다시 켜면 되살릴 수 있습니다.\n\n" + ex.Message, "AXE", 0x10);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashGuard.Log("task", e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>A failure on the UI thread: the window stays up, but only after its work is saved; the user is told once.</summary>
    static void OnUiFailure(Application app, DispatcherUnhandledExceptionEventArgs e)
    {
        CrashGuard.Log("ui", e.Exception);
        CrashGuard.RunEmergency(e.Exception.Message);
        e.Handled = true;
        if (_told) return;
        _told = true;
        try
        {
            AxMessage.Tell(app.MainWindow, "문제가 생겼습니다",
                "열려 있던 작업은 비상 저장했습니다 · 저장한 뒤 다시 켜는 것이 안전합니다.", AxMessageIcon.Warning, e.Exception.ToString());
        }
        catch (InvalidOperationException) { /* 끝나는 중이라 창을 띄울 수 없다. 기록은 남았다 */ }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(IntPtr owner, string text, string caption, uint type);
}
