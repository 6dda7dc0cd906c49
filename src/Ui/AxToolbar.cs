using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AX.Ui;

/// <summary>One tool of the AX suite: its id (its exe's name), its name for people, and the files it takes when sent.</summary>
public sealed record SuiteTool(string Id, string Name, Func<string, bool>? Takes);

/// <summary>The suite's tools, in the order the toolbar shows them.</summary>
public static class ToolTable
{
    public static IReadOnlyList<SuiteTool> All { get; } =
    [
        new("AXR", "AXR 녹화", null),
        new("AXS", "AXS 캡처", MediaFolders.IsImage),
        new("AXE", "AXE 편집", MediaFolders.IsEditable),
    ];

    public static SuiteTool? Find(string id) => All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
}

public sealed class ToolRequestEventArgs(string id) : EventArgs
{
    public string Id => id;
}

/// <summary>The suite's tools strip: a button per tool (this one lit), the settings button. A tool is started beside this
/// program's exe; files are sent to it with <c>--send</c>.</summary>
public sealed class AxToolbar : StackPanel
{
    readonly Dictionary<SuiteTool, Button> _buttons = [];

    public event EventHandler<ToolRequestEventArgs>? ToolRequested;
    /// <summary>A tool could not be started: its id.</summary>
    public event EventHandler<string>? LaunchFailed;
    public event EventHandler? SettingsRequested;
    /// <summary>A line for the status bar.</summary>
    public event EventHandler<string>? Notice;

    public AxToolbar()
    {
        Orientation = Orientation.Horizontal;
        foreach (var tool in ToolTable.All)
        {
            var self = IsSelf(tool);
            var button = Tool(tool.Id, tool.Name + (self ? " · 지금 쓰는 도구" : " 열기"));
            if (self) button.FontWeight = FontWeights.Bold;
            button.Click += (_, _) =>
            {
                ToolRequested?.Invoke(this, new ToolRequestEventArgs(tool.Id));
                if (!self) Launch(tool, []);
            };
            if (tool.Takes is not null && !self)
            {
                button.AllowDrop = true;
                button.DragEnter += (_, e) => Over(tool, e);
                button.DragOver += (_, e) => Over(tool, e);
                button.Drop += (_, e) =>
                {
                    e.Handled = true;
                    Light(null);
                    if (Files(e.Data) is { } paths && Sendable(tool, paths)) Send(tool, paths);
                };
            }
            _buttons[tool] = button;
        }
        var settings = Tool("⚙", "설정");
        settings.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    Button Tool(string text, string tip)
    {
        var button = new Button
        {
            Content = text, ToolTip = tip, Focusable = false, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(1, 0, 1, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Paint.Solid(0xFFE6E6E6),
        };
        Children.Add(button);
        return button;
    }

    static bool IsSelf(SuiteTool tool) =>
        string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), tool.Id, StringComparison.OrdinalIgnoreCase);

    static bool Sendable(SuiteTool tool, IReadOnlyList<string> paths) =>
        !IsSelf(tool) && tool.Takes is { } takes && paths.Count > 0 && paths.All(takes);

    internal static IReadOnlyList<string>? Files(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;

    void Over(SuiteTool tool, DragEventArgs e)
    {
        e.Effects = Files(e.Data) is { } paths && Sendable(tool, paths) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Dims the tools that do not take <paramref name="paths"/>; null lights them all again.</summary>
    internal void Light(IReadOnlyList<string>? paths)
    {
        foreach (var (tool, button) in _buttons)
            button.Opacity = paths is null || Sendable(tool, paths) ? 1 : 0.4;
    }

    /// <summary>The tools the files can be sent to, as a menu; one dimmed line when none takes them.</summary>
    public ContextMenu SendMenu(IReadOnlyList<string> paths)
    {
        var menu = new ContextMenu();
        foreach (var tool in ToolTable.All.Where(t => Sendable(t, paths)))
        {
            var item = new MenuItem { Header = tool.Name + "(으)로 보내기" };
            item.Click += (_, _) => Send(tool, paths);
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "보낼 수 있는 도구가 없습니다", IsEnabled = false });
        return menu;
    }

    void Send(SuiteTool tool, IReadOnlyList<string> paths)
    {
        if (Launch(tool, ["--send", .. paths]))
            Notice?.Invoke(this, tool.Name + "(으)로 보냈습니다 · " + (paths.Count == 1 ? Path.GetFileName(paths[0]) : paths.Count + "개"));
    }

    /// <summary>Starts the tool's exe beside this one; a running copy takes the arguments over itself.</summary>
    bool Launch(SuiteTool tool, IEnumerable<string> args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, tool.Id + ".exe");
        try
        {
            if (File.Exists(exe))
            {
                using var process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
                if (process is not null) return true;
            }
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            CrashGuard.Log("launch:" + tool.Id, ex);
        }
        LaunchFailed?.Invoke(this, tool.Id);
        return false;
    }
}

/// <summary>The other tools' buttons as places to drop files on: lit while files are dragged over the window.</summary>
public sealed class SendPanes(AxToolbar toolbar)
{
    public SendPanes Watch(Window window)
    {
        window.PreviewDragEnter += (_, e) => toolbar.Light(AxToolbar.Files(e.Data));
        window.PreviewDrop += (_, _) => toolbar.Light(null);
        window.PreviewDragLeave += (_, e) =>
        {
            // Leaving one part for another also raises DragLeave; only the window's edge puts the tools back.
            var at = e.GetPosition(window);
            if (at.X <= 0 || at.Y <= 0 || at.X >= window.ActualWidth || at.Y >= window.ActualHeight) toolbar.Light(null);
        };
        return this;
    }

    /// <summary>A drag that began in the window has ended, dropped or called off: every tool lights again.</summary>
    public void DragEnded() => toolbar.Light(null);
}
