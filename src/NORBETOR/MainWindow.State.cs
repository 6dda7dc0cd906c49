/*
 * Holds the editor window's state and setup: user settings, per-file recording options, picked
 * clip ids, the clip clipboard, lanes and the timeline presenter, zoom and panel flags. Three
 * DispatcherTimers handle delayed work: saving the window frame, saving the timecode and trimming
 * memory. SetUp, called from the constructor, creates presenters and panels, attaches the timers
 * and window and control events, and adds a window message hook once a native handle exists. The
 * remaining members support opening and saving. They ask before discarding changes, refresh the
 * title after a save, and name a project. They probe a media file, caching one result keyed by
 * path and last-write time, and append files to the end of the timeline, opening a file as the
 * project when none is loaded.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace EVRARO;

/// <summary>편집 창의 상태와 차림 — 설정, 고른 것, 트랙 줄, 타이머, 창 훅, 열기와 저장의 뒷일.</summary>
public sealed partial class MainWindow
{
    private readonly UserSettings _settings = AppHost.Settings;
    /// <summary>파일별 녹화 설정 — 열 때 읽거나 정하고, 내보내면 그 결과로 바뀐다.</summary>
    private readonly Dictionary<string, RecordingOptions> _fileOptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Clip ids compare ordinally, while _fileOptions keys are paths compared without regard to
    /// case.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    /// <summary>
    /// Copied clips are held on the window, apart from any project; CopyPicked fills this and Paste
    /// reads it.
    /// </summary>
    private ImmutableArray<CopiedClip> _clipboard = ImmutableArray<CopiedClip>.Empty;
    private readonly List<ClipLane> _lanes = [];
    private readonly Dictionary<TrackKind, double> _laneHeights = [];
    private readonly TimelinePresenter _timeline = new();
    /// <summary>더한 패널이 탭을 단 칸들.</summary>
    private IReadOnlyDictionary<EditorSlot, PanelSlot> PanelSlots = new Dictionary<EditorSlot, PanelSlot>();
    private EditorTrackSet? _tracks;
    /// <summary>트랙 머리가 그려진 모양 — 종류·이름·켜짐이 바뀌면 머리를 다시 짓는다.</summary>
    private string _layout = "";
    private ImmutableArray<Track> _viewerTracks = ImmutableArray<Track>.Empty;
    private double _zoom = 1;
    private double _viewZoom = 1;
    private bool _loop;
    private bool _ramPreview;
    private bool _mediaOpen = true;
    private bool _inspectorOpen = true;
    private (long Frame, double Length, double Fps, bool FrameFirst) _positionShown;
    private readonly List<Task> _previewReleases = [];
    /// <summary>
    /// The Tick handlers for these timers are attached in SetUp; the intervals are 600 ms, 20 s and
    /// 400 ms.
    /// </summary>
    private readonly DispatcherTimer _frameSave = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly DispatcherTimer _idleTrim = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer _timecodeSave = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly ExportEta _exportEta = new();
    private readonly Stopwatch _exportClock = new();

    /// <summary>내보내는 중이면 참 — 그동안은 열기·닫기·폴더 바꾸기를 미룬다.</summary>
    private bool _busy => _exporting;

    /// <summary>
    /// Read-only public views of the busy and closing flags.
    /// </summary>
    public bool IsBusy => _busy;
    public bool IsClosing => _closeRequested;

    /// <summary>AX 녹화기가 지금 녹화 중인지 — 녹화기가 녹화하는 동안 쥐고 있는 이름으로 안다.</summary>
    private static bool IsRecording
    {
        // Recording is detected by opening an existing named mutex; when it exists, the handle is
        // released at once. An UnauthorizedAccessException from TryOpenExisting means the mutex
        // exists but cannot be opened, so it counts as recording too.
        get
        {
            try
            {
                if (!Mutex.TryOpenExisting(@"Local\AX.Recording", out var held)) return false;
                held.Dispose();
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return true; }
        }
    }

    /// <summary>저장 폴더 — 없으면 만든다(만들 수 없어도 길은 돌려준다).</summary>
    private string OutputDirectory
    {
        get
        {
            // A failure to create the folder is swallowed, so callers such as the open dialog
            // still get a path.
            try { _settings.EnsureOutputDirectory(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            return _settings.OutputDirectory;
        }
    }

    /// <summary>파일 이름 앞 글자를 바꾼다 — 보일 한 줄(바꿨거나, 왜 못 바꿨는지).</summary>
    public string SetFilePrefix(string value)
    {
        // The steps run in order: validate, persist, and refresh the export name only after the
        // save succeeds. The returned text is meant for a status line.
        if (!UserSettings.TryCleanPrefix(value, out var prefix)) return "파일 이름 앞에 쓸 수 없는 글자가 있습니다";
        try { _settings.SetFilePrefix(prefix); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "저장하지 못했습니다 · " + ex.Message; }
        RefreshExportName();
        return "파일 이름 앞 글자 · " + prefix;
    }

    /// <summary>창을 차린다 — 생성자가 부른다(`_media`는 생성자만 채운다).</summary>
    private void SetUp()
    {
        Title = "AXE";
        _inspector = new InspectorPresenter(this, InspectorControls());
        HookCaptions();
        HookRecovery();
        InitViewer();
        SetUpPreview();
        SetUpSend();
        // The caption list panel is registered before MountPanels runs.
        EditorPanels.Register(new CaptionListPanel());
        MountPanels();
        RestoreSidePanels();
        BuildContainerChoices();
        // Moving or resizing the window queues a frame save. Deactivating queues a memory trim,
        // and reactivating cancels it.
        _frameSave.Tick += (_, _) => SaveCurrentFrame();
        _idleTrim.Tick += (_, _) => TrimMemory();
        _timecodeSave.Tick += (_, _) => SaveTimecode();
        LocationChanged += (_, _) => QueueFrameSave();
        SizeChanged += (_, _) => QueueFrameSave();
        Activated += (_, _) => CancelMemoryTrim();
        Deactivated += (_, _) => QueueMemoryTrim();
        // Editor state is not saved while minimized, so a minimized size is never stored.
        StateChanged += (_, _) => { UpdateMaximizeGlyph(); if (WindowState != WindowState.Minimized) SaveEditorState(true); };
        // The native handle only exists after SourceInitialized, so the message hook and signal
        // attachment happen here instead of directly in SetUp.
        SourceInitialized += (_, _) =>
        {
            _handle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(_handle)?.AddHook(OnWindowMessage);
            AppHost.AttachSignals(this);
        };
        IsVisibleChanged += (_, _) => QueueLegacyCleanup();
        Playhead.ValueChanged += (_, e) => _inspector?.PlayheadMoved(e.NewValue);
        Ruler.MarkDragged += OnRulerMarkDragged;
        Ruler.SeekRequested += (_, seconds) => SeekTo(seconds);
        CropArea.RegionPicked += OnCropPicked;
        CropArea.CropRequested += (_, _) => OnCropApplyClick(this, new RoutedEventArgs());
        CropArea.ManualEntryRequested += (_, _) => ShowCropInput();
        CropArea.SelectionChanged += (_, _) => UpdateCropButton();
        PreviewKeyDown += OnEditKeyDown;
        LoadTimecode();
        InitTools();
        ShowWholeProject();
        UpdateFolderTooltip();
        ClearClipInfo();
    }

    /// <summary>최대화가 작업 표시줄을 덮지 않게 모니터의 작업 칸에 맞춘다.</summary>
    private nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only WM_GETMINMAXINFO is handled. The method returns 0 and leaves handled false, so
        // default processing continues with the adjusted structure.
        if (msg != WM_GETMINMAXINFO) return 0;
        var monitor = MonitorFromWindow(hwnd, 2);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return 0;
        var limits = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // MaxPosition is relative to the monitor's origin. Example: on a 1920×1080 monitor at
        // (0,0) with a 40 px taskbar at the top, the work area is (0,40)-(1920,1080), so
        // MaxPosition is (0,40) and MaxSize is 1920×1040.
        limits.MaxPosition = new NativePoint { X = info.Work.Left - info.Monitor.Left, Y = info.Work.Top - info.Monitor.Top };
        limits.MaxSize = new NativePoint { X = info.Work.Right - info.Work.Left, Y = info.Work.Bottom - info.Work.Top };
        // The adjusted structure is written back into the message's native memory; false means the
        // old contents are not released first.
        Marshal.StructureToPtr(limits, lParam, false);
        return 0;
    }

    /// <summary>고친 것을 버려도 되는지 — 저장할지 묻고, 저장하면 참.</summary>
    private bool ConfirmDiscard()
    {
        // Pending caption edits are flushed before the dirty check.
        FlushCaptions();
        if (_edit is not { IsDirty: true } edit) return true;
        var name = ProjectNameOf(edit);
        var answer = MessageBox.Show(this, $"\"{name}\" 의 고친 내용을 저장할까요?", "AXE", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes returns whatever SaveProject returns, so a failed or cancelled save keeps the
        // project open. Cancel, or closing the box, returns false.
        return answer switch
        {
            MessageBoxResult.Yes => SaveProject(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    /// <summary>저장한 뒤 — 비상 저장본을 치우고, 이름과 목록을 새로 보인다.</summary>
    private void AfterSave(string path)
    {
        // After a save the pending rename marker is cleared and the recovery copy for this session
        // is dropped.
        _rootRenamed = null;
        DropRecover(_edit);
        UpdateProjectTitle();
        RefreshRecent();
        StatusText.Text = "프로젝트를 저장했습니다 · " + path;
    }

    /// <summary>프로젝트의 이름 — 파일이 있으면 그 이름, 없으면 첫 영상의 이름.</summary>
    private static string ProjectNameOf(EditSession edit) =>
        Path.GetFileNameWithoutExtension(edit.FilePath ?? edit.FirstVideo ?? edit.Project.Sources.FirstOrDefault()?.Name) is { Length: > 0 } name
            ? name : "새 프로젝트";

    private void UpdateProjectTitle()
    {
        var edit = _edit;
        ProjectNameRun.Text = edit is null ? "" : ProjectNameOf(edit);
        ProjectDirtyRun.Text = edit is { IsDirty: true } ? " ●" : "";
        // _titleDirty remembers whether the dirty marker is currently shown.
        _titleDirty = edit is { IsDirty: true };
        Title = edit is null ? "AXE" : ProjectNameOf(edit) + (_titleDirty ? " ●" : "") + " — AXE";
    }

    /// <summary>인스펙터의 파일 칸 — 보이는 첫 영상과 그 원본 수.</summary>
    private void DescribeProject()
    {
        var project = _edit?.Project;
        // The source being previewed is preferred; if none matches, the first source is used.
        var source = project?.Sources.FirstOrDefault(s => SamePath(s.ResolvedPath, _previewPath)) ?? project?.Sources.FirstOrDefault();
        if (project is null || source is null) { ClearClipInfo(); return; }
        DescribeClip(source.ResolvedPath!, source.Duration, source.Width, source.Height, source.FrameRate.Value, source.Codec, project.Sources.Length);
    }

    /// <summary>파일을 읽는다 — 그림은 머리만, 영상은 ffprobe 로. 같은 파일은 한 번만.</summary>
    private async Task<SourceProbe> ProbeAsync(string path)
    {
        // The cache holds a single entry keyed by path plus last-write ticks, so an edited file,
        // or any other file, is probed again.
        var stamp = File.GetLastWriteTimeUtc(path).Ticks;
        if (SamePath(_probeSeen.Path, path) && _probeSeen.At == stamp) return _probeSeen.Report;
        // Still images are read on the thread pool, and a null result becomes an IOException
        // naming the file.
        var probe = InsertMedia.IsStill(path)
            ? await Task.Run(() => InsertMedia.StillProbe(path)) ?? throw new IOException("그림을 읽지 못했습니다 · " + Path.GetFileName(path))
            : await MediaTools.ProbeSourceAsync(path);
        RememberProbe(path, probe);
        return probe;
    }

    private void RememberProbe(string path, SourceProbe probe)
    {
        // The timestamp is read again here; if the file cannot be read, the cache is simply not
        // updated.
        try { _probeSeen = (path, File.GetLastWriteTimeUtc(path).Ticks, probe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>미디어를 타임라인 맨 뒤에 붙인다 — 프로젝트가 없으면 그 파일로 연다.</summary>
    private async Task AppendMediaAsync(string path)
    {
        if (_edit is null) { await LoadVideoAsync(path); return; }
        if (!InsertMedia.CanInsert(path)) { StatusText.Text = "타임라인에 넣을 수 없는 파일입니다 · " + Path.GetFileName(path); return; }
        var probe = await ProbeAsync(path);
        // The session is checked again after the await because it may have been closed or replaced
        // while probing.
        if (_edit is not { } edit) return;
        // Inserting at the sequence length puts the clip at the current end of the timeline.
        if (RunEdit(new InsertClip(path, probe, ProjectQueries.SequenceLength(edit.Project))))
            StatusText.Text = "타임라인 맨 뒤에 붙였습니다 · " + Path.GetFileName(path);
    }

    private void OnOpenFileClick(object sender, RoutedEventArgs e)
    {
        // With no project the dialog picks one file and accepts project files. With a project it
        // allows several media files, including .aac, but no project files.
        var dialog = new OpenFileDialog
        {
            Title = _edit is null ? "열기" : "미디어 넣기",
            Filter = _edit is null ? "영상 · 그림 · 프로젝트|*.mp4;*.mkv;*.mov;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.axe;*.m4a;*.wav;*.mp3|모든 파일|*.*"
                : "영상 · 그림 · 소리|*.mp4;*.mkv;*.mov;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.m4a;*.wav;*.mp3;*.aac|모든 파일|*.*",
            InitialDirectory = OutputDirectory,
            Multiselect = _edit is not null,
        };
        if (dialog.ShowDialog(this) != true) return;
        if (_edit is null) { Fire(LoadVideoAsync(dialog.FileName), "파일 열기 실패"); return; }
        Fire(AppendAllAsync(dialog.FileNames), "미디어를 넣지 못했습니다");
    }

    /// <summary>여러 미디어를 차례로 맨 뒤에 붙인다.</summary>
    private async Task AppendAllAsync(IEnumerable<string> paths)
    {
        // Files are appended one at a time, so each insert sees the length left by the one before.
        // An exception stops the remaining files and reaches the caller's Fire.
        foreach (var path in paths) await AppendMediaAsync(path);
    }
}
