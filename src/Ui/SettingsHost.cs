using System.Reflection;
using System.Windows;

namespace AX.Ui;

/// <summary>The settings window's pages.</summary>
public enum SettingsPage { General, Shortcuts, About }

/// <summary>What the About page shows: the product, its version and, asked each time, the update state.</summary>
public sealed record SettingsAbout(string Product, Func<string> Update)
{
    public string Version { get; } =
        (Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Split('+')[0];
}

/// <summary>What a tool's settings window edits: the common settings, and what only the tool can answer (its output folder,
/// file prefix, its shortcut rows, its About, whether it is busy or closing).</summary>
public abstract class CommonSettingsHost(CommonSettings common, Func<HotkeyRelay?> relay)
{
    public CommonSettings Common => common;
    public abstract SettingsAbout About { get; }
    public abstract IReadOnlyList<ShortcutDef> ShortcutRows { get; }
    /// <summary>Sets the prefix of new files' names; the line to show (done, or why not).</summary>
    public abstract string SetFilePrefix(string value);
    public abstract void OpenFolder();
    /// <summary>Asks for another output folder and moves there; why it did not, or null.</summary>
    public abstract string? ChooseOutputFolder(Window owner);
    public abstract bool IsBusy { get; }
    public abstract bool IsClosing { get; }

    /// <summary>The shortcuts were saved: menus and key handling follow.</summary>
    public event EventHandler? ShortcutsSaved;

    /// <summary>Saves the keys, tells the other tools, takes the global hotkeys again and raises <see cref="ShortcutsSaved"/>.</summary>
    public void SaveShortcuts(IReadOnlyDictionary<string, string> keys)
    {
        common.SetShortcuts(keys);
        ToolSignal.Post(ToolSignalKind.CommonSettings);
        relay()?.Reload();
        ShortcutsSaved?.Invoke(this, EventArgs.Empty);
    }
}
