using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

using global::AX.Editing;
using global::AX.Ui;

using Microsoft.Win32;

namespace EVRARO;

/// <summary>
/// 편집 창: 미디어 패널, 미리보기와 타임라인, 인스펙터.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>기억해 둔 칸의 폭과 타임라인 높이를 되돌립니다. 없으면 패널의 기본값대로 둡니다.</summary>
    private void RestorePanelSizes()
    {
        PanelSizes sizes = _settings.PanelSizes;
        if (sizes.MediaWidth is { } mediaWidth)
            MediaColumn.Width = new System.Windows.GridLength(System.Math.Clamp(mediaWidth, MediaColumn.MinWidth, MediaColumn.MaxWidth));
        if (sizes.InspectorWidth is { } inspectorWidth)
            InspectorColumn.Width = new System.Windows.GridLength(System.Math.Clamp(inspectorWidth, InspectorColumn.MinWidth, InspectorColumn.MaxWidth));
        if (sizes.TimelineHeight is { } height)
            SetTimelineHeight(height);
        if (sizes.TreeWidth is { } treeWidth)
        {
            _treeWanted = System.Math.Clamp(treeWidth, TreeMin, TreeMax);
            BinTreeHost.Width = _treeWanted.Value;
        }

        EditorPane.SizeChanged += (_, e) => { if (e.HeightChanged && _timelineWanted != null) ApplyTimelineHeight(); };
    }

    /// <summary>타임라인 높이를 원하는 값으로 기억하고 적용합니다.</summary>
    private void SetTimelineHeight(double height)
    {
        _timelineWanted = System.Math.Max(TimelineMin, height);
        TrackScroller.MaxHeight = double.PositiveInfinity;
        ApplyTimelineHeight();
    }

    /// <summary>원하는 높이를 편집 영역에 남은 높이 안에서, 최솟값 아래로는 내려가지 않게 적용합니다.</summary>
    private void ApplyTimelineHeight()
    {
        if (_timelineWanted is not { } wanted) return;
        System.Windows.Controls.RowDefinitionCollection rows = EditorPane.RowDefinitions;
        double room = EditorPane.ActualHeight > 0
            ? EditorPane.ActualHeight - rows[1].ActualHeight - rows[0].MinHeight - ViewerFrame.Margin.Top
            : double.PositiveInfinity;
        TimelineRow.Height = new(System.Math.Max(TimelineMin, System.Math.Min(wanted, room)));
    }

    private void OnTimelineSplitterDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) =>
        SetTimelineHeight(TimelineRow.ActualHeight - e.VerticalChange);

    private void OnTimelineSplitterDone(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _timelineWanted = TimelineRow.ActualHeight;
        SavePanelSizes();
    }

    private void OnPanelSplitterDone(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) => SavePanelSizes();

    private void OnBinTreeSplitterDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) =>
        SetTreeWidth(BinTreeHost.ActualWidth + e.HorizontalChange);

    /// <summary>빈 트리의 폭. 최소폭부터 미디어 칸 안의 최대폭 사이로 묶습니다.</summary>
    internal void SetTreeWidth(double width)
    {
        double general = System.Math.Max(TreeMin, (MediaColumn.ActualWidth > 0 ? MediaColumn.ActualWidth : MediaColumn.Width.Value) - 120);
        BinTreeHost.Width = System.Math.Clamp(double.IsFinite(width) ? width : TreeMin, TreeMin, System.Math.Min(TreeMax, general));
    }

    private void OnBinTreeSplitterDone(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _treeWanted = BinTreeHost.Width;
        SavePanelSizes();
    }

    /// <summary>칸의 폭을 적습니다. 펼친 칸은 잰 폭을, 접힌 칸은 기억해 둔 폭을 적고, 잴 폭이 없으면 비워 둡니다.
    /// 저장하지 못해도 멈추지 않습니다.</summary>
    private void SavePanelSizes()
    {
        static double? Width(bool open, System.Windows.Controls.ColumnDefinition column, System.Windows.GridLength unfolded)
        {
            if (!open) return unfolded.IsAbsolute ? unfolded.Value : null;
            return column.ActualWidth > 0 ? column.ActualWidth : null;
        }

        PanelSizes next = new(
            Width(_mediaOpen, MediaColumn, _mediaWidth),
            Width(_inspectorOpen, InspectorColumn, _inspectorWidth),
            _timelineWanted,
            _treeWanted);
        try { _settings.SetPanelSizes(next); }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>창 수준에서 받는 패널 단축키. 텍스트 상자의 Tab은 건드리지 않습니다.</summary>
    internal bool PanelKey(System.Windows.Input.KeyEventArgs e)
    {
        if (ShortcutKey.IsTextTab(e)) return false;
        if (IsShortcut("explorer.panel", e)) { OnMediaPanelToggleClick(this, new()); return true; }
        if (IsShortcut("inspector.panel", e)) { OnInspectorToggleClick(this, new()); return true; }
        return false;
    }

    private void PinTopBarWidth()
    {
        if (_shaded || RootRows.ActualWidth <= 0) { TopBarPad.ClearValue(System.Windows.FrameworkElement.WidthProperty); return; }
        TopBarPad.Width = System.Math.Max(0, RootRows.ActualWidth - TopBarPad.Margin.Left - TopBarPad.Margin.Right);
        RefitTitleBar();
    }

    /// <summary>좌우 칸과 미리보기 최소폭을 더한 값으로 창의 최소폭을 맞추고 돌려줍니다. 제목줄 바닥값보다 좁아지지 않습니다.</summary>
    public double FitMinWidth()
    {
        static double Side(System.Windows.Controls.ColumnDefinition column) =>
            column.ActualWidth > 0 ? column.ActualWidth
                : column.Width.IsAbsolute ? column.Width.Value : column.MinWidth;
        double all = Side(MediaColumn) + MediaSplitColumn.Width.Value + ViewerColumn.MinWidth
            + InspectorSplitColumn.Width.Value + Side(InspectorColumn);
        double floor = TopBarFloor;
        double min = System.Math.Max(floor, System.Math.Ceiling(all));
        if (!_shaded && System.Math.Abs(MinWidth - min) > 0.5) MinWidth = min;
        return min;
    }

    /// <summary>미디어 패널이 펼쳐져 있는지.</summary>
    public bool MediaPanelOpen => _mediaOpen;

    /// <summary>미디어 패널의 접고 펴기.</summary>
    private void OnMediaPanelToggleClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowMediaPanel(!_mediaOpen);
        SaveSidePanels();
    }

    /// <summary>인스펙터 칸의 접고 펴기.</summary>
    private void OnInspectorToggleClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowInspector(!_inspectorOpen);
        SaveSidePanels();
    }

    /// <summary>칸의 접음/펴짐 상태를 기억해 다음 창도 그대로 이어 갑니다. 디스크가 막혀도 멈추지 않습니다.</summary>
    private void SaveSidePanels()
    {
        try { _settings.SetSidePanels(_mediaOpen, _inspectorOpen); }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>미디어 패널을 접거나 폅니다. 닫으면 폭과 최솟값을 기억해 두고 좁은 띠로 접으며, 본문과 스플리터는
    /// 함께 가립니다. 열 때는 기억해 둔 폭과 최솟값을 되돌립니다.</summary>
    private void ShowMediaPanel(bool open)
    {
        if (open == _mediaOpen) return;
        _mediaOpen = open;
        if (open)
        {
            MediaColumn.MinWidth = _mediaMin;
            MediaColumn.Width = _mediaWidth;
        }
        else
        {
            _mediaWidth = MediaColumn.Width;
            _mediaMin = MediaColumn.MinWidth;
            MediaColumn.MinWidth = 0;
            MediaColumn.Width = new(40);
        }
        Visibility stays = open ? Visibility.Visible : Visibility.Collapsed;
        TreeToggleButton.Visibility = MediaHeadTools.Visibility = stays;
        SlotBody(EditorSlot.Left, MediaBody).Visibility = MediaFooter.Visibility = stays;
        MediaFoldUpdate.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        MediaSplitter.Visibility = stays;
        MediaSplitColumn.Width = new(open ? 6 : 0);
        MediaHeader.Margin = open ? new(6, 10, 8, 6) : new(6, 10, 6, 6);
        MediaPanelToggle.Margin = open ? new(0, 0, 4, 0) : new(0);
        MediaPanelToggle.ToolTip = open ? "패널 접기" : "패널 펴기";
    }

    /// <summary>인스펙터를 접거나 폅니다. 닫으면 폭과 최솟값을 기억해 두고 좁은 띠로 접으며, 제목·본문·스플리터는
    /// 함께 가립니다.</summary>
    private void ShowInspector(bool open)
    {
        if (open == _inspectorOpen) return;
        _inspectorOpen = open;
        if (open)
        {
            InspectorColumn.MinWidth = _inspectorMin;
            InspectorColumn.Width = _inspectorWidth;
        }
        else
        {
            _inspectorWidth = InspectorColumn.Width;
            _inspectorMin = InspectorColumn.MinWidth;
            InspectorColumn.MinWidth = 0;
            InspectorColumn.Width = new(40);
        }
        Visibility stays = open ? Visibility.Visible : Visibility.Collapsed;
        InspectorTitle.Visibility = SlotBody(EditorSlot.Right, InspectorBody).Visibility = InspectorSplitter.Visibility = stays;
        InspectorSplitColumn.Width = new(open ? 6 : 0);
        InspectorHeader.Margin = open ? new(14, 10, 6, 6) : new(6, 10, 6, 6);
        InspectorToggle.ToolTip = InspectorLook.Tip(open, _settings.ShortcutFor("inspector.panel"));
    }

    /// <summary>플레이어에서 보던 영상을 편집 창에서 엽니다. 이미 이 프로젝트에 있으면 그 자리로 재생헤드를 옮기고,
    /// 아니면 파일을 열어 그 자리로 갑니다.</summary>
    public async void OpenInEditor(string path, TimeSpan at)
    {
        FlushCaptions();
        if (InProject(path) && !_busy && !_closeRequested)
        {
            bool placed = SeekToSource(path, at);
            OpenEditor();
            if (WindowState == WindowState.Minimized)
                WindowState = _settings.EditorMaximized ? WindowState.Maximized : WindowState.Normal;
            WindowHelpers.BringToFront(this);
            if (!placed) StatusText.Text = "플레이어에서 보던 자리는 타임라인에 없습니다(잘라 낸 곳) · 재생헤드는 그대로 둡니다 · " + System.IO.Path.GetFileName(path);
            return;
        }
        try
        {
            await OpenFileAsync(path);
            if (SamePath(_previewPath, path)) SeekToSource(path, at);
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException)) { Report("편집 창에서 열지 못했습니다", ex); }
    }

    /// <summary>이 영상이 이미 이 프로젝트에서 쓰이고 있는지. 단일 영상 편집에서는 불러온 그 파일이어야 합니다.</summary>
    private bool InProject(string path) => UsesFile(path) && (!IsPlainVideo || IsLoadedClip(path));

    /// <summary>미리보기 중인 파일이고 수정 시각이 편집을 시작할 때와 같은지.</summary>
    private bool IsLoadedClip(string path)
    {
        if (_edit is null || !SamePath(_previewPath, path)) return false;
        try { return System.IO.File.Exists(path) && System.IO.File.GetLastWriteTimeUtc(path) == _editingStamp; }
        catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /* ---- 미리보기 엔진 ---- */

    /// <summary>RAM 미리보기 설정을 버튼에 올리고, 창의 표시·상태 변화를 따라가게 합니다.</summary>
    private void SetUpPreview()
    {
        _ramPreview = _settings.RamPreview;
        _settingRam = true;
        try { RamPlayButton.IsChecked = _ramPreview; }
        finally { _settingRam = false; }
        IsVisibleChanged += (_, _) => FollowVisibility();
        StateChanged += (_, _) => FollowVisibility();
    }

    /// <summary>창이 숨겨지면 엔진을 놓고, 최소화되면 멈춰 쉬게 하며, 다시 보이면 되살립니다.</summary>
    private void FollowVisibility()
    {
        if (!IsVisible)
        {
            ReleasePreview(false);
            return;
        }
        _previewMinimized = WindowState == WindowState.Minimized;
        PreviewEngine? engine = _engine;
        if (engine is null) { RestorePreview(); return; }
        if (_previewMinimized) engine.Pause();
        ApplyPreviewSuspend(engine);
        if (!_previewMinimized) PresentFrame();
    }

    private void ApplyPreviewSuspend(PreviewEngine engine)
    {
        if (_previewSuspended || _previewMinimized) engine.Suspend();
        else engine.Resume();
    }

    /// <summary>편집 중인데 엔진이 없으면 미리보기 엔진을 새로 만들어 지금 자리에 맞춥니다.</summary>
    private void RestorePreview()
    {
        if (_engine is not null || _edit is not { } session || _closeRequested || !IsVisible || WindowState == WindowState.Minimized) return;
        try
        {
            PreviewEngine engine = new(RenderCompiler.Instance, new System.Windows.Threading.DispatcherSynchronizationContext(Dispatcher));
            engine.PlaybackChanged += OnPreviewPlayback;
            engine.WaitingChanged += OnPreviewWaiting;
            engine.CachedSpansChanged += OnPreviewSpans;
            engine.FrameReady += OnPreviewFrameReady;
            engine.CanvasChanged += OnPreviewCanvas;
            engine.Error += OnPreviewError;
            _engine = engine;
            engine.RamMode = _ramPreview;
            engine.Loop = _loop;
            ApplyPreviewSuspend(engine);
            _appliedCanvas = null;
            SyncPreviewCanvas(engine);
            engine.SetProject(session.Project, session.InGesture);
            if (engine.CurrentFrame != PlayheadFrame) engine.Seek(PlayheadFrame);
            PresentFrame();
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            ReleasePreview(wait: true);
            StatusText.Text = "미리보기를 차리지 못했습니다 · " + ex.Message;
        }
    }

    /// <summary>엔진을 놓습니다. 기다리지 않으면 정리를 뒤로 넘기고, 기다리면 남은 정리까지 마칩니다.</summary>
    private void ReleasePreview(bool wait = true)
    {
        PreviewEngine? engine = _engine;
        if (engine is not null)
        {
            _engine = null;
            engine.PlaybackChanged -= OnPreviewPlayback;
            engine.WaitingChanged -= OnPreviewWaiting;
            engine.CachedSpansChanged -= OnPreviewSpans;
            engine.FrameReady -= OnPreviewFrameReady;
            engine.CanvasChanged -= OnPreviewCanvas;
            engine.Error -= OnPreviewError;
            if (wait) engine.Dispose();
            else { _previewReleases.RemoveAll(task => task.IsCompleted); _previewReleases.Add(System.Threading.Tasks.Task.Run(engine.Dispose)); }
            SetRenderHook(false);
            _playing = false;
            _peeking = false;
            _previewBitmap = null;
            CacheView.Source = null;
            Ruler.CachedSpans = System.Array.Empty<(double, double)>();
            ClearWaitingNote();
            UpdatePlayGlyph();
            QueueMemoryTrim();
        }
        if (wait) WaitPreviewReleases();
    }

    /// <summary>놓아 둔 엔진들의 정리를 5초까지 기다립니다.</summary>
    private void WaitPreviewReleases()
    {
        if (_previewReleases.Count == 0) return;
        try { System.Threading.Tasks.Task.WaitAll(_previewReleases.ToArray(), 5000); }
        catch (AggregateException) { }
        _previewReleases.RemoveAll(task => task.IsCompleted);
    }

    /// <summary>파일을 다시 읽은 뒤 첫 영상과 미리보기를 되살립니다.</summary>
    private void RestoreAfterFiles()
    {
        EnsureFirstVideo();
        RestorePreview();
    }

    /// <summary>미리보기 엔진을 잠시 쉬게 하거나 다시 돌립니다.</summary>
    private void SuspendPreview(bool suspend)
    {
        _previewSuspended = suspend;
        PreviewEngine? engine = _engine;
        if (engine is not null) ApplyPreviewSuspend(engine);
    }

    /// <summary>RAM 미리보기 켬/끔을 저장하고 엔진에 알립니다. 끄면 메모리를 정리합니다.</summary>
    private void OnRamPreviewChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_settingRam) return;
        _ramPreview = RamPlayButton.IsChecked ?? false;
        try { _settings.SetRamPreview(_ramPreview); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusText.Text = "RAM 프리뷰 설정을 저장하지 못했습니다 · " + ex.Message; }
        PreviewEngine? engine = _engine;
        if (engine is not null) engine.RamMode = _ramPreview;
        if (!_ramPreview) QueueMemoryTrim();
    }

    private void OnPlayClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_edit is null || _engine is not { } engine) return;
        if (engine.IsPlaying) { engine.Pause(); return; }

        (long start, long end) = PlayRange();
        if (end <= start)
        {
            StatusText.Text = SelectionLoopButton.IsChecked == true
                ? _edit.Project is { } project && ProjectQueries.LoopRange(project) is not null
                    ? "선택 범위가 타임라인 끝 뒤에 있습니다 · 선택 범위를 다시 찍거나 선택 범위 반복을 끄세요"
                    : "재생할 구간이 없습니다 · 클립을 올리거나 구간(파란 손잡이)을 벌리세요"
                : "재생할 구간이 없습니다 · 클립을 올리거나 구간(파란 손잡이)을 벌리세요";
            return;
        }
        _peeking = false;
        if (engine.CurrentFrame != PlayheadFrame) engine.Seek(PlayheadFrame);
        engine.Play(start, end, _loop);
    }

    /// <summary>재생 구간. 선택 범위 반복이 켜져 있고 선택 범위가 있으면 타임라인 길이로 자른 그 범위, 아니면 표시된 구간.</summary>
    private (long Start, long End) PlayRange()
    {
        if (_edit is null) return (0, 0);
        Project project = _edit.Project;
        return SelectionLoopButton?.IsChecked != true || ProjectQueries.LoopRange(project) is not { } loop
            ? ProjectQueries.MarkedRange(project)
            : (System.Math.Min(loop.Start, ProjectQueries.SequenceLength(project)), System.Math.Min(loop.End, ProjectQueries.SequenceLength(project)));
    }

    /// <summary>재생 중이면 재생 구간을 새 범위로 맞춥니다.</summary>
    private void UpdatePlayRange()
    {
        PreviewEngine? engine = _engine;
        if (engine is not { IsPlaying: true }) return;
        (long start, long end) = PlayRange();
        engine.SetPlayRange(start, end);
    }

    private void OnSelectionLoopChanged(object sender, System.Windows.RoutedEventArgs e) => UpdatePlayRange();

    private void OnLoopChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        _loop = ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked ?? false;
        if (_engine is { } engine) engine.Loop = _loop;
    }

    /// <summary>재생헤드를 N프레임만큼 옮깁니다 — 재생 중이면 멈춥니다.</summary>
    private void Step(int frames)
    {
        if (_edit is null) return;
        _engine?.Pause();
        SeekTo(Rate.ToSeconds(System.Math.Max(0, PlayheadFrame + frames)));
    }

    /// <summary>재생헤드의 초.</summary>
    private double CurrentSeconds => Playhead.Value;

    /// <summary>재생헤드를 가장 가까운 프레임으로 옮기고 미리보기도 그 자리로 맞춥니다.</summary>
    private void SeekTo(double seconds)
    {
        if (_edit is null) return;
        FrameRate rate = Rate;
        long frame = System.Math.Clamp(rate.RoundFrames(seconds), 0, LastFrame);
        double value = System.Math.Min(rate.ToSeconds(frame), Playhead.Maximum);
        _updating = true;
        try { Playhead.Value = value; }
        finally { _updating = false; }
        SeekPreview(value);
    }

    /// <summary>재생헤드가 갈 수 있는 마지막 프레임.</summary>
    private long LastFrame => System.Math.Max(0, Rate.FloorFrames(Playhead.Maximum));

    private void OnSeek(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updating) SeekPreview(e.NewValue);
    }

    /// <summary>미리보기를 그 초가 속한 프레임으로 옮기고, 재생헤드를 그 프레임의 시작에 맞춥니다.</summary>
    private void SeekPreview(double seconds)
    {
        FrameRate rate = Rate;
        long frame = System.Math.Clamp(rate.FloorFrames(seconds), 0, LastFrame);
        double value = System.Math.Min(rate.ToSeconds(frame), Playhead.Maximum);
        if (Playhead.Value != value)
        {
            _updating = true;
            try { Playhead.Value = value; }
            finally { _updating = false; }
        }
        ShowPosition(frame);
        PreviewEngine? engine = _engine;
        if (engine is null) return;
        _peeking = false;
        engine.Seek(frame);
        if (!engine.IsPlaying) PresentFrame();
    }

    /// <summary>그 프레임의 타임코드와 자막 자리를 보입니다.</summary>
    private void ShowPosition(long frame)
    {
        if (TimecodeArea is null || CaptionArea is null) return;
        FrameRate rate = Rate;
        double seconds = rate.ToSeconds(frame);
        TimeSpan position = FrameTime(frame, rate);
        TimecodeArea.Time = position;
        CaptionArea.Time = seconds;
        UpdatePositionText(position);
    }

    /// <summary>시간을 그 시간이 속한 프레임으로 내려 보입니다.</summary>
    private void ShowPosition(TimeSpan position) => ShowPosition(System.Math.Max(0, Rate.FloorFrames((position.Ticks + 1) / (double)TimeSpan.TicksPerSecond)));

    /// <summary>프레임의 시작 시각을 틱 단위로 올림해 구합니다. 긴 시간에도 넘치지 않게 Int128로 셉니다.</summary>
    private static TimeSpan FrameTime(long frame, FrameRate rate) =>
        TimeSpan.FromTicks((long)(((System.Int128)System.Math.Max(0L, frame) * rate.Den * TimeSpan.TicksPerSecond + rate.Num - 1) / rate.Num));

    /// <summary>드래그 중 재생하지 않고 그 자리의 그림을 보여줍니다. null이면 재생헤드 자리의 그림으로 돌아갑니다.</summary>
    private void PeekPreview(double? seconds)
    {
        PreviewEngine? engine = _engine;
        if (engine is null || engine.IsPlaying) { _peeking = false; return; }
        if (seconds is { } target)
        {
            _peeking = true;
            long frame = System.Math.Clamp(Rate.RoundFrames(target), 0, LastFrame);
            ShowPosition(frame);
            engine.Seek(frame);
        }
        else
        {
            if (!_peeking) return;
            _peeking = false;
            ShowPosition(PlayheadFrame);
            engine.Seek(PlayheadFrame);
        }
        PresentFrame();
    }

    /// <summary>엔진의 현재 프레임을 화면에 올리고, 재생 중이면 재생헤드가 따라가게 합니다.</summary>
    private void PresentFrame()
    {
        if (_engine is not { } engine || _previewBitmap is not { } bitmap) return;
        long frame = PreviewBitmap.Present(engine, bitmap);
        if (engine.IsPlaying) FollowEngine(frame);
    }

    /// <summary>엔진이 보인 프레임으로 재생헤드와 위치 표시를 옮깁니다.</summary>
    private void FollowEngine(long frame)
    {
        double target = System.Math.Min(Rate.ToSeconds(frame), Playhead.Maximum);
        if (Playhead.Value != target)
        {
            _updating = true;
            try { Playhead.Value = target; }
            finally { _updating = false; }
        }
        ShowPosition(frame);
    }

    /// <summary>재생 중 화면이 그려질 때마다 엔진의 프레임을 올립니다.</summary>
    private void OnRenderTick(object? sender, System.EventArgs e)
    {
        PreviewEngine? engine = _engine;
        if (engine is not { IsPlaying: true } || _previewBitmap is not { } bitmap) return;
        FollowEngine(PreviewBitmap.Present(engine, bitmap));
    }

    /// <summary>화면 렌더 이벤트에 걸거나 풉니다.</summary>
    private void SetRenderHook(bool on)
    {
        if (on == _renderHooked) return;
        _renderHooked = on;
        if (on) System.Windows.Media.CompositionTarget.Rendering += OnRenderTick;
        else System.Windows.Media.CompositionTarget.Rendering -= OnRenderTick;
    }

    /// <summary>재생·멈춤이 바뀌면 렌더 훅과 재생 버튼을 맞추고, 멈추면 멈춘 자리로 재생헤드를 옮깁니다.</summary>
    private void OnPreviewPlayback(object? sender, System.EventArgs e)
    {
        if (sender != _engine || _engine is not { } engine) return;
        _playing = engine.IsPlaying;
        SetRenderHook(_playing);
        UpdatePlayGlyph();
        if (!_playing) FollowEngine(engine.CurrentFrame);
    }

    /// <summary>멈춰 있을 때 새 프레임이 준비되면 보여줍니다.</summary>
    private void OnPreviewFrameReady(object? sender, System.EventArgs e)
    {
        if (sender != _engine || _engine is not { IsPlaying: false }) return;
        PresentFrame();
    }

    /// <summary>캔버스가 바뀌면 미리보기 비트맵을 새로 만듭니다.</summary>
    private void OnPreviewCanvas(object? sender, System.EventArgs e)
    {
        if (sender != _engine || _engine is not { } engine) return;
        _previewBitmap = PreviewBitmap.Create(engine);
        CacheView.Source = _previewBitmap;
    }

    /// <summary>캐시된 구간이 바뀌면 눈금자의 표시를 다시 그립니다.</summary>
    private void OnPreviewSpans(object? sender, System.EventArgs e)
    {
        if (sender != _engine || _engine is not { } engine) return;
        FrameRate rate = engine.FrameRate;
        Ruler.CachedSpans = [.. engine.CachedSpans().Select(span => (rate.ToSeconds(span.Start), rate.ToSeconds(span.End)))];
    }

    /// <summary>엔진의 오류를 상태 줄에 보입니다.</summary>
    private void OnPreviewError(object? sender, string message)
    {
        if (sender != _engine) return;
        StatusText.Text = message;
    }

    private void OnPreviewWaiting(object? sender, System.EventArgs e)
    {
        if (sender != _engine || _engine is not { } engine) return;
        if (!engine.IsWaiting) { ClearWaitingNote(); return; }
        if (_waitingNote is not null) return;
        DispatcherTimer delay = _waitingDelay ??= CreateWaitingDelay();
        if (!delay.IsEnabled) delay.Start();
    }

    /// <summary>기다림이 잠시 이어지면 상태 줄에 준비 중임을 알리는 타이머.</summary>
    private DispatcherTimer CreateWaitingDelay()
    {
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            PreviewEngine? engine = _engine;
            if (engine is null || !engine.IsWaiting || _waitingNote is not null) return;
            _statusBeforeWaiting = StatusText.Text;
            StatusText.Text = _waitingNote = engine.IsPlaying ? "미리보기 준비 중 · 풀리는 대로 이어서 재생합니다" : "미리보기 준비 중…";
        };
        return timer;
    }

    /// <summary>준비 중 알림을 거두고, 그사이 다른 글이 적히지 않았으면 원래 상태 글을 되돌립니다.</summary>
    private void ClearWaitingNote()
    {
        _waitingDelay?.Stop();
        if (_waitingNote is null) return;
        if (StatusText.Text == _waitingNote) StatusText.Text = _statusBeforeWaiting ?? "";
        _waitingNote = _statusBeforeWaiting = null;
    }
}
