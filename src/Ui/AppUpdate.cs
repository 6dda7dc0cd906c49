using System.Reflection;
using System.Runtime.CompilerServices;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace AX.Ui;

/// <summary>Updates with Velopack from the source the build names (<c>-p:UpdateSource=</c> a GitHub repository or a web
/// folder URL): checked in the background, downloaded, applied when the program ends. A copy that was not installed, or a
/// build without a source, is never checked.</summary>
public static class AppUpdate
{
    static UpdateManager? _manager;
    static VelopackAsset? _ready;

    /// <summary>The update state, for the About page.</summary>
    public static string Status { get; private set; } = "업데이트를 확인하지 않았습니다";

    /// <summary>Velopack runs the exe with its own arguments when it installs, updates or removes it and waits for it to end:
    /// that has to happen before the app starts, so it runs as the module loads.</summary>
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void RunHooks()
    {
        try { VelopackApp.Build().Run(); }
        catch (Exception ex) { CrashGuard.Log("update-hooks", ex); }
    }

    /// <summary>Checks for a newer <paramref name="name"/> off the UI thread and, when <paramref name="download"/>, takes it
    /// down to be applied on exit.</summary>
    public static void StartBackground(string name, bool download) => _ = Task.Run(() => CheckAsync(name, download));

    static async Task CheckAsync(string name, bool download)
    {
        try
        {
            var url = typeof(AppUpdate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "UpdateSource")?.Value;
            if (string.IsNullOrWhiteSpace(url)) { Status = "업데이트 주소가 정해지지 않은 빌드입니다"; return; }
            IUpdateSource source = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
                ? new GithubSource(url, null, false) : new SimpleWebSource(url);
            // Without an install, Velopack has no locator and the manager could not even be made.
            var manager = VelopackLocator.IsCurrentSet ? new UpdateManager(source) : null;
            if (manager is not { IsInstalled: true }) { Status = "설치하지 않은 사본이라 업데이트하지 않습니다"; return; }
            Status = "업데이트 확인 중…";
            if (await manager.CheckForUpdatesAsync() is not { } update) { Status = $"{name} {manager.CurrentVersion} · 최신입니다"; return; }
            var version = update.TargetFullRelease.Version;
            if (!download) { Status = $"새 버전 {version} 이 있습니다"; return; }
            await manager.DownloadUpdatesAsync(update);
            (_manager, _ready) = (manager, update.TargetFullRelease);
            Status = $"새 버전 {version} 을 받았습니다 · 끝낼 때 바뀝니다";
        }
        catch (Exception ex)
        {
            CrashGuard.Log("update", ex);
            Status = "업데이트를 확인하지 못했습니다 · " + ex.Message;
        }
    }

    /// <summary>Hands a downloaded update to Velopack's updater, which waits for this process to end and puts it in place.</summary>
    public static void ApplyOnExit()
    {
        if (_manager is not { } manager || _ready is not { } ready) return;
        try { manager.WaitExitThenApplyUpdates(ready, silent: true, restart: false); }
        catch (Exception ex) { CrashGuard.Log("update-apply", ex); }
    }
}
