using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace AX.Ui;

/// <summary>Tells the user about failures: a start that failed, and problems <see cref="CrashGuard"/> logged since the last look.</summary>
public static class ProblemReporter
{
    /// <summary>Where the log's length at the last look is kept.</summary>
    static string SeenPath => CrashGuard.LogPath + ".seen";

    /// <summary>The start failed: over the window already shown when <paramref name="alive"/> (the process goes on), else
    /// alone before the process ends.</summary>
    public static void StartupFailed(Exception ex, bool alive)
    {
        var owner = alive ? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible) : null;
        AxMessage.Tell(owner, "시작하지 못했습니다",
            (alive ? "일부가 준비되지 않았습니다 · 작업을 저장한 뒤 다시 켜 주세요." : "다시 켜 보고, 되풀이되면 문제 기록을 보내 주세요.")
            + Environment.NewLine + CrashGuard.LogPath, AxMessageIcon.Warning, ex.ToString());
    }

    /// <summary>Reads the log off the UI thread; when it grew since the last look, offers to open it once the app is idle.</summary>
    public static void CheckInBackground()
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        _ = Task.Run(() =>
        {
            try
            {
                var log = new FileInfo(CrashGuard.LogPath);
                if (!log.Exists) return;
                long.TryParse(File.Exists(SeenPath) ? File.ReadAllText(SeenPath) : "0", out var seen);
                if (log.Length == seen) return;
                // A shorter log started over: all of it is new.
                using var reader = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                reader.BaseStream.Position = seen < log.Length ? seen : 0;
                var news = reader.ReadToEnd();
                File.WriteAllText(SeenPath, log.Length.ToString());
                dispatcher.BeginInvoke(() => Offer(news), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
    }

    static void Offer(string news)
    {
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive || w.IsVisible);
        if (!AxMessage.Confirm(owner, "지난번에 문제가 있었습니다", "문제 기록을 열어 볼까요? 기록을 보내 주시면 고치는 데 도움이 됩니다.",
                "기록 열기", "닫기", AxMessageIcon.Info, detail: news.Length > 4000 ? news[^4000..] : news))
            return;
        try { Process.Start(new ProcessStartInfo(CrashGuard.LogPath) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { CrashGuard.Log("problem-log", e); }
    }
}
