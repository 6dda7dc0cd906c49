using System.Diagnostics;

namespace AX.Base;

/// <summary>Logs failures to <c>ax-crash.log</c> in the settings folder and runs the registered emergency saves when the program is about to die.</summary>
public static class CrashGuard
{
    static readonly Lock Gate = new();
    static readonly List<(string Name, Action<string> Save)> Saves = [];

    /// <summary>A line for the user after something went wrong.</summary>
    public static event Action<string>? Notice;

    public static string LogPath => Path.Combine(SettingsFolder.Default, "ax-crash.log");

    /// <summary>Appends the failure to the log; never throws. The log starts over past 1 MB.</summary>
    public static void Log(string what, Exception ex)
    {
        lock (Gate)
            try
            {
                Directory.CreateDirectory(SettingsFolder.Default);
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1 << 20) File.Move(LogPath, LogPath + ".old", true);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{what}] {ex}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Registers a save to run in an emergency (it is given the reason); disposing takes it back.</summary>
    public static IDisposable OnEmergency(string name, Action<string> save)
    {
        var entry = (name, save);
        lock (Gate) Saves.Add(entry);
        return new Release(() => { lock (Gate) Saves.Remove(entry); });
    }

    /// <summary>Runs every registered save for the unhandled-failure hook, each failure logged, and tells the user.</summary>
    public static void RunEmergency(string reason)
    {
        (string Name, Action<string> Save)[] saves;
        lock (Gate) saves = [.. Saves];
        foreach (var (name, save) in saves)
            try { save(reason); }
            catch (Exception ex) { Log($"emergency:{name}", ex); }
        if (saves.Length > 0) Notice?.Invoke("문제가 생겨 작업을 비상 저장했습니다 · " + reason);
    }
}

/// <summary>Whether some long work (a save, an export) is under way, so idle chores wait.</summary>
public static class AppBusy
{
    static int _count;

    public static bool Any => Volatile.Read(ref _count) > 0;

    /// <summary>Marks <paramref name="name"/> as running until the mark is disposed.</summary>
    public static IDisposable Enter(string name)
    {
        Interlocked.Increment(ref _count);
        Trace.WriteLine("busy: " + name);
        return new Release(() => Interlocked.Decrement(ref _count));
    }
}

/// <summary>Start-up timing marks, written to the trace.</summary>
public static class Bench
{
    public static void Mark(string name) =>
        Trace.WriteLine($"bench: {name} {(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:0} ms");
}

public static class PathCompare
{
    /// <summary>Whether two paths name the same place: full paths compared case-insensitively; null equals only null.</summary>
    public static bool Same(string? a, string? b) =>
        a is null || b is null ? a is null && b is null : string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);

    static string Full(string path)
    {
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}

/// <summary>Runs its action once, on the first dispose.</summary>
sealed class Release(Action undo) : IDisposable
{
    int _done;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _done, 1) == 0) undo();
    }
}
