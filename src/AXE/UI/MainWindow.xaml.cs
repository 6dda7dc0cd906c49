/*
 * Serves the editor window's outside entry points and its saved window state. It opens the
 * settings window, shows the editor or a file when a tool asks, changes the recording output
 * folder, and frees memory while the window sits idle. The _busy flag refuses or defers requests
 * while an export runs, and _closeRequested blocks most of them once closing has begun. Window
 * bounds come from settings, or from a frame string a tool passes in, when the window opens. They
 * go back to settings through a debounced timer as the window moves.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EVRARO;
using AX.Media;
using AX.Ui;
using Microsoft.Win32;
using Key = System.Windows.Input.Key;

namespace EVRARO;

public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
{
    public void OpenSettings(Window owner, SettingsPage page = SettingsPage.General)
    {
        // A live settings window is reused rather than duplicated: it gets the new owner, is
        // restored if minimized, and switches to the requested page.
        if (_settingsWindow is { IsLoaded: true })
        {
            if (!ReferenceEquals(_settingsWindow.Owner, owner)) _settingsWindow.Owner = owner;
            if (_settingsWindow.WindowState == WindowState.Minimized) _settingsWindow.WindowState = WindowState.Normal;
            _settingsWindow.ShowPage(page);
            _settingsWindow.Activate();
            return;
        }

        // The relay is passed as a delegate, so the host reads AppHost.Relay each time it calls it
        // rather than once here.
        var host = new EditorSettingsHost(this, _settings.Common, () => AppHost.Relay);
        host.ShortcutsSaved += (_, _) => ShortcutsChanged?.Invoke(this, EventArgs.Empty);
        _settingsWindow = new SettingsWindow(host) { Owner = owner };
        // Clearing the field on close makes the next call build a new window, because a closed WPF
        // window cannot be shown again.
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.ShowPage(page);
    }

    public Rect? SessionBounds => _settings.SessionBounds;

    public void SaveSessionFrame(Rect bounds)
    {
        try { _settings.SetSessionBounds(bounds); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ApplySessionFrame()
    {
        // Only a normal, unshaded window takes stored bounds.
        if (_shaded || WindowState != WindowState.Normal) return;
        // Bounds saved in settings win; a frame given by a tool is used only when nothing has been
        // saved yet.
        Rect? stored = _settings.SessionBounds ?? _givenFrame;
        if (stored is not { } bounds || !SessionFrame.IsUsable(bounds)) return;

        // While set, QueueFrameSave ignores moves, so applying saved bounds is not written
        // straight back. The flag is cleared through the dispatcher at Input priority, so queued
        // work at higher priority still sees it set.
        _applyingFrame = true;
        try { SessionFrame.Apply(this, bounds); }
        finally
        {
            Dispatcher.BeginInvoke(new Action(() => _applyingFrame = false), DispatcherPriority.Input);
        }
    }

    // LocationChanged 는 드래그마다 수십 번 온다. 몰아서 한 번에 저장한다
    private void QueueFrameSave()
    {
        if (_applyingFrame || _shaded || !IsVisible || WindowState != WindowState.Normal) return;
        // Stop then Start restarts the interval, so a drag's many moves end in one save once they
        // pause for a full interval.
        _frameSave.Stop();
        _frameSave.Start();
    }

    private void SaveCurrentFrame()
    {
        // Cancels any pending debounced save, because the current bounds are written right here.
        _frameSave.Stop();
        if (!IsVisible || _shaded || WindowState != WindowState.Normal) return;
        SaveSessionFrame(SessionFrame.Current(this));
    }

    private void OnSettingsRequested(object? sender, EventArgs e) => OpenSettings(this);

    private void OnToolRequested(object? sender, ToolRequestEventArgs e)
    {
    }

    private void OnToolLaunchFailed(object? sender, string id)
        => StatusText.Text = (ToolTable.Find(id)?.Name ?? id) + " 을(를) 열지 못했습니다";

    // 구동의 명령. 편집기가 안 보여 있으면 연다
    public void ShowEditorFromTool(string? frame = null)
    {
        Given(frame);
        if (!IsVisible) OpenEditor();
        if (WindowState == WindowState.Minimized)
            WindowState = _settings.EditorMaximized ? WindowState.Maximized : WindowState.Normal;
        WindowHelpers.BringToFront(this);
    }

    public async Task OpenFromToolAsync(string file, double? at, string? frame, string? note)
    {
        Given(frame);
        // This check comes after Given, so a frame passed by the tool is recorded even when the
        // window is closing.
        if (_closeRequested) return;

        // 넘어온 경로는 손에 든 파일이 아니다. 아직 있는지, 편집기가 받아 주는 모양인지 본다
        var refusal = OpenRefusal(file, File.Exists);
        if (refusal != null)
        {
            // 창을 띄워 놓고 제목줄로만 말하면 보이는 데가 없다. 창이 안 보일 때만
            if (!IsVisible && !_busy) OpenEditor();
            Notify(refusal);
            return;
        }

        // 내보내기 중에는 현재 파일을 열어 두고 있다. 손만 들지 말고 끝나면 집는다
        if (_busy)
        {
            // Only one pending open is held, so a second request during the same export replaces
            // the first.
            _pendingOpen = new PendingOpen(file, at, note);
            Notify("내보내기가 끝나면 엽니다 · " + Path.GetFileName(file));
            WaitForIdle();
            return;
        }

        // A seek time is used only for video files. For example, at = 12.5 on a video opens it
        // 12.5 seconds in; other files, or no time, use OpenFileAsync.
        if (at is { } seek && MediaFolders.IsVideo(file))
            OpenInEditor(file, TimeSpan.FromSeconds(seek));
        else
            await OpenFileAsync(file);

        // This runs after either path, but only if closing has not begun during the await.
        if (!IsVisible && !_closeRequested) OpenEditor();
        if (note != null) Notify(note);
    }

    // 편집기가 열 수 있는 것이냐
    internal static string? OpenRefusal(string file, Func<string, bool> exists)
    {
        string name = Path.GetFileName(file);
        // Existence is checked first, so a missing file gets the "not found" message even when its
        // format is also unsupported.
        if (!exists(file)) return "넘어온 파일이 없습니다 · " + name;
        if (!MediaFolders.IsEditable(file)) return "편집에서 열 수 없는 형식입니다(영상 · .axe 프로젝트) · " + name;
        return null;
    }

    private void Given(string? frame)
    {
        // Only the first frame that parses is kept; once _givenFrame is set, later frames are
        // ignored, and an unparsable string leaves it null.
        if (_givenFrame == null && SettingsBook<EditorSettings.State>.ParseFrame(frame) is (var x, var y, var w, var h))
            _givenFrame = new(x, y, w, h);
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e) => OpenFolder();

    public void OpenFolder()
    {
        // The folder is created first so it can be revealed even before any recording exists; a
        // failure puts its message in the status bar.
        try { Directory.CreateDirectory(OutputDirectory); }
        catch (Exception ex) { StatusText.Text = ex.Message; return; }

        string? error = ShellReveal.Reveal([OutputDirectory]);
        if (error != null) StatusText.Text = error;
    }

    public string? ChooseOutputFolder(Window owner)
    {
        // Returns an error message to show; null means either the folder changed or the dialog was
        // cancelled.
        if (_busy || IsRecording || _closeRequested) return "저장 완료 후 폴더를 변경하세요";

        var dialog = new OpenFolderDialog
        {
            Title = "녹화 저장 폴더 지정",
            InitialDirectory = OutputDirectory
        };
        if (dialog.ShowDialog(owner) != true) return null;
        return SwitchOutputFolder(owner, dialog.FolderName);
    }

    private string? SwitchOutputFolder(Window owner, string folder)
    {
        // The full path is checked for writing before anything is moved; only the listed exception
        // types become a message, and others propagate.
        try { CommonSettings.VerifyWritable(Path.GetFullPath(folder)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "저장 폴더를 사용할 수 없습니다 · " + ex.Message;
        }

        string oldFolder = OutputDirectory;
        // The hold is taken before files move. If storing the new folder fails, AfterFileMove
        // releases it with a failure result, and the setting keeps the old folder.
        var hold = BeforeFileMove(oldFolder, isFolder: true);
        if (hold.Cancelled) return null;
        var result = StorageMove.AskAndMove(owner, oldFolder, folder, "녹화 · 영상");
        try { _settings.SetOutputDirectory(folder); }
        catch (Exception ex)
        {
            AfterFileMove(hold, oldFolder, folder, isFolder: true, false, null);
            return "저장 폴더를 사용할 수 없습니다 · " + ex.Message;
        }
        FollowOutputMove(hold, oldFolder, folder, result);
        RefreshRecent();
        StatusText.Text = result.Note ?? "저장 폴더 · " + OutputDirectory;
        UpdateFolderTooltip();
        UpdateOutputPreview();
        return null;
    }

    private void OnChooseFolderClick(object sender, RoutedEventArgs e)
    {
        string? error = ChooseOutputFolder(this);
        if (error != null) StatusText.Text = error;
    }

    private void UpdateFolderTooltip()
    {
        // Records the folder the tooltip and path box were last built for.
        _shownOutput = OutputDirectory;
        ChooseFolderButton.ToolTip = "저장 폴더 지정" + Environment.NewLine + OutputDirectory;
        ShowOutputPath();
    }

    private void ShowOutputPath()
    {
        // When the text already matches, it is left alone; otherwise the caret goes to the end, so
        // the tail of a long path is visible.
        if (SavePathBox == null || SavePathBox.Text == OutputDirectory) return;
        SavePathBox.Text = OutputDirectory;
        SavePathBox.CaretIndex = SavePathBox.Text.Length;
    }

    private void OnSavePathBrowseClick(object sender, RoutedEventArgs e)
    {
        string? error = ChooseOutputFolder(this);
        if (error != null) StatusText.Text = error;
    }

    private void OnSavePathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitOutputPath();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Clearing first forces ShowOutputPath to rewrite the box, which discards the edit
            // even when it already matched.
            SavePathBox!.Text = "";
            ShowOutputPath();
        }
        else return;

        // Focus moves away. A commit on lost focus would find the box already holding
        // OutputDirectory and stop early.
        SavePathBox!.MoveFocus(new(FocusNavigationDirection.Next));
    }

    private void OnSavePathLostFocus(object sender, RoutedEventArgs e) => CommitOutputPath();

    private void CommitOutputPath()
    {
        if (SavePathBox == null) return;
        // Surrounding spaces and quotes are stripped, so a pasted "D:\Rec" becomes D:\Rec.
        string text = SavePathBox.Text.Trim().Trim('"');
        if (text.Length == 0 || Same(text, OutputDirectory)) { ShowOutputPath(); return; }

        if (_busy || IsRecording || _closeRequested)
        {
            StatusText.Text = "저장 완료 후 폴더를 변경하세요";
            ShowOutputPath();
            return;
        }

        try
        {
            if (!Directory.Exists(text))
            {
                StatusText.Text = "그런 폴더가 없습니다 · " + text;
                ShowOutputPath();
                return;
            }
            string? error = SwitchOutputFolder(this, text);
            if (error != null) StatusText.Text = error;
        }
        catch (Exception ex)
        {
            StatusText.Text = "저장 폴더를 사용할 수 없습니다 · " + ex.Message;
        }
        ShowOutputPath();

        // Trailing separators and case are ignored, so "D:\Rec\" and "d:\rec" count as the same
        // folder.
        static bool Same(string left, string right) =>
            string.Equals(left.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                          right.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                          StringComparison.OrdinalIgnoreCase);
    }

    public async Task OpenFileAsync(string path)
    {
        // Refused requests return without any message; OpenFromToolAsync gives the reason
        // beforehand.
        if (_busy || _closeRequested || !File.Exists(path) || !MediaFolders.IsEditable(path)) return;
        OpenEditor();
        if (WindowState == WindowState.Minimized) WindowState = _settings.EditorMaximized ? WindowState.Maximized : WindowState.Normal;
        WindowHelpers.BringToFront(this);
        await LoadVideoAsync(path);
    }

    public void OpenEditor()
    {
        if (_busy || _closeRequested) return;
        RefreshRecent();
        RestorePreview();
        ApplySessionFrame();
        Show();
        if (_settings.EditorMaximized) WindowState = WindowState.Maximized;
        UpdateMaximizeGlyph();
        SaveEditorState(open: true);
        Activate();
    }

    private void SaveEditorState(bool open)
    {
        // While minimized, the saved maximized flag is kept, because the minimized state does not
        // tell how the window will restore.
        bool maximized = WindowState == WindowState.Minimized ? _settings.EditorMaximized : WindowState == WindowState.Maximized;
        try { _settings.SetEditorState(open, maximized); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void FlushFrame()
    {
        // Saves only when a debounced save is still pending, so nothing is written when no move is
        // waiting.
        if (_frameSave.IsEnabled) SaveCurrentFrame();
    }

    // 창을 접거나 다른 창이 앞에 와 비워 줄 자리
    public void QueueMemoryTrim()
    {
        if (_busy || _closeRequested) return;
        _idleTrim.Stop();
        _idleTrim.Start();
    }

    public void CancelMemoryTrim() => _idleTrim.Stop();

    private void TrimMemory()
    {
        _idleTrim.Stop();
        // The trim is skipped if the window became active again, or an export or close started,
        // while the timer ran.
        if (_busy || _closeRequested || IsActive) return;
        // CompactOnce makes the next full blocking collection also compact the large object heap;
        // the runtime resets the mode after that collection.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }
}
