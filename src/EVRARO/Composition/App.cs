using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace EVRARO;

public partial class App : Application
{
    private ToolHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashGuardUi.Install(this);
        DevTitle.Install();
        try { await StartAsync(e); }
        catch (Exception ex)
        {
            CrashGuard.Log("startup", ex);
            if (Windows.OfType<Window>().Any(w => w.IsVisible))
            {
                // Startup already built a visible window before dying partway: report over it,
                // and the process stays alive (3.4.19).
                ProblemReporter.StartupFailed(ex, alive: true);
            }
            else
            {
                ProblemReporter.StartupFailed(ex, alive: false);
                Shutdown(1);
            }
        }
    }

    /// Whatever is left after the options are taken is the file to open; `--tool` and its value
    /// are accepted and skipped.
    internal static ToolMessage Parse(string[] args)
    {
        var rest = args.ToList();
        var send = ToolArgs.TakeSend(rest);   // consumes --send and its tail when present (3.3.34)
        args = rest.ToArray();
        string? edit = null, frame = null, note = null;
        double? at = null;
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--tool": Arg(args, ref i); break;
                // Open this file (by path) (3.3.55).
                case "--edit": edit = Arg(args, ref i); break;
                // `at` is seconds; a malformed or non-finite value is dropped rather than
                // seeking to NaN.
                case "--at":
                    at = double.TryParse(Arg(args, ref i), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var a)
                        && double.IsFinite(a) ? a : null; break;
                // `--frame w,h` -- the running tool's dock axis (3.3.1).
                case "--frame": frame = Arg(args, ref i); break;
                // An asker's piece to recognise among the edit points (3.4.0).
                case "--note": note = Arg(args, ref i); break;
                // The file argument (3.3.23): single instance, whatever it is opened with.
                default: if (!args[i].StartsWith("--", StringComparison.Ordinal) && edit == null) edit = args[i]; break;
            }
        if (send is { Count: > 0 }) return ToolMessage.Send(send) with { Frame = frame };
        edit = edit != null && File.Exists(edit) ? Path.GetFullPath(edit) : null;
        return edit != null ? new ToolMessage("open", edit, at, Frame: frame, Note: note)
                            : ToolMessage.Activate with { Frame = frame, Note = note };
    }

    /// The value after the option at `i`, stepping past it; null when the option is last.
    private static string? Arg(string[] args, ref int i)
        => i + 1 < args.Length ? args[++i] : null;

    private async Task StartAsync(StartupEventArgs e)
    {
        Bench.Mark("startup");
        if (e.Args.Length is 2 or 3 && e.Args[0] == "--check-package")
        {
            Shutdown(await PackageCheck.RunAsync(e.Args[1], e.Args.Length == 3 && e.Args[2] == "--installed"));
            return;
        }
        var message = Parse(e.Args);
        // The editor is its own program (3.4.12): its own host name; a second instance hands its
        // message to the copy already running (3.3.3, 3.1.6).
        _host = ToolHost.Claim("axe", true);
        if (_host == null)
        {
            await SecondInstance.HandOffAsync("axe", message);
            Shutdown();
            return;
        }
        _host.Listen(m => Dispatcher.BeginInvoke(() => AppHost.OnToolMessage(m)));
        ToolSignal.Post(ToolSignalKind.PickWindowSettings);
        AppHost.StartHotkeys();
        AppHost.OnToolMessage(message);
        // Only the copy that kept the claim checks; a second instance hands off and exits above
        // (3.4.12).
        AppUpdate.StartBackground("AXE", true);
        ProblemReporter.CheckInBackground();
    }

    public static void ReleaseHost()
    {
        if (Current is App app) { app._host?.Dispose(); app._host = null; }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppHost.StopHotkeys();
        _host?.Dispose();
        _host = null;
        ToolSignal.Post(ToolSignalKind.PickWindowSettings);
        AppUpdate.ApplyOnExit();
        base.OnExit(e);
    }
}
