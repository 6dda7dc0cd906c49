/*
 * Adapts the shared settings host to the editor: output prefix, folder and busy or closing queries
 * go to the main window, and it supplies a fixed shortcut subset and an about entry.
 */
using System.Windows;
using AX.Base;

namespace EVRARO;

/// <summary>The editor's settings surface. Output, shortcuts, about, and
/// readiness are answered here, from the main window.</summary>
public sealed class EditorSettingsHost : CommonSettingsHost
{
    MainWindow _window;
    public EditorSettingsHost(MainWindow window, CommonSettings common, Func<HotkeyRelay?> relay) : base(common, relay)
    {
        _window = window;
        // The lambda reads the update status each time it is asked, not once at construction.
        About = new SettingsAbout("AXE", () => AppUpdate.Status);
    }
    /// <summary>
    /// Built once per type: only shortcuts in the four listed groups, copied to an array.
    /// </summary>
    static readonly IReadOnlyList<ShortcutDef> Rows = Shortcuts.All.Where(s => s.Group is "편집 창" or "미디어 목록" or "창 전환" or "LIST EXPLORER").ToArray();
    public override SettingsAbout About { get; }
    public override IReadOnlyList<ShortcutDef> ShortcutRows => Rows;
    public override string SetFilePrefix(string value) => _window.SetFilePrefix(value);
    public override void OpenFolder() => _window.OpenFolder();
    public override string? ChooseOutputFolder(Window owner) => _window.ChooseOutputFolder(owner);
    public override bool IsBusy => _window.IsBusy;
    public override bool IsClosing => _window.IsClosing;
}
