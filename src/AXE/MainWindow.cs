/*
 * Connects the main editor window to the media panel, the editor panels and the menu bar. The
 * media panel works through IMediaHost callbacks, which forward to the window's own load, append,
 * close and refresh logic. The same callbacks keep the per-file quality map `_fileOptions` in step
 * with files that are moved, copied or probed. Multi-file project creation uses the shared
 * `_loadVersion` counter so that a newer load cancels an older one after each await. The menu bar
 * is built once on load, and it is refitted to the free title-bar width whenever the window or its
 * title bar changes size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AX.Editing;

namespace EVRARO;

public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
{
    /// <summary>탐색기에서 파일을 보인다 — 파일이 없으면 폴더를 연다.</summary>
    public void RevealInExplorer(string path)
    {
        // An empty path or a file that no longer exists falls back to opening the folder instead
        // of revealing a file.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            OpenFolder();
            return;
        }
        // Reveal returns an error message or null, and only a non-null message reaches the status
        // bar, with the path appended.
        if (ShellReveal.Reveal([path]) is { } error) StatusText.Text = $"{error} · {path}";
    }

    bool IMediaHost.HasProject => _edit is not null;
    /// <summary>
    /// Either entry can be null when no project or no preview is open, so consumers must skip
    /// nulls.
    /// </summary>
    IEnumerable<string> IMediaHost.OpenPaths =>
        [_edit?.FilePath, _previewPath];
    bool IMediaHost.IsShowing(string path) => IsShowing(path);
    void IMediaHost.Status(string text) => StatusText.Text = text;
    void IMediaHost.MediaListed() => UpdateOutputPreview();
    void IMediaHost.OutputFolderMoved() { UpdateFolderTooltip(); UpdateOutputPreview(); }
    void IMediaHost.RootFolderRenamed(string from, string to) => FollowRootRename(from, to);

    /// <summary>설정 창에서 저장했을 수 있다 — 바뀐 출력 폴더만 반영, 같으면 할 일이 없다.</summary>
    public void CommonSettingsChanged()
    {
        ShortcutsChanged?.Invoke(this, EventArgs.Empty);   // 다른 도구에서 바꾼 단축키도 여기서 바꾼 것처럼
        // The shortcut event above fires on every settings save, but the tooltip, preview and
        // recent list are refreshed only when the output folder differs from the one last shown.
        if (PathCompare.Same(_shownOutput, OutputDirectory)) return;
        UpdateFolderTooltip();
        UpdateOutputPreview();
        RefreshRecent();
    }

    Task IMediaHost.OpenAsync(string path) => LoadVideoAsync(path);
    Task IMediaHost.AppendAsync(string path) => AppendMediaAsync(path);
    void IMediaHost.Import() => OnOpenFileClick(this, new RoutedEventArgs());
    void IMediaHost.Run(Task task, string failure) => Fire(task, failure);

    /// <summary>
    /// 고른 파일들로 새 프로젝트를 만든다 — 한 파일이면 기존 흐름(<see cref="LoadVideoAsync"/>)에 넘긴다.
    /// </summary>
    async Task IMediaHost.NewProjectAsync(IReadOnlyList<string> paths)
    {
        // Requests that arrive while busy or closing, or with an empty list, are dropped without
        // any status message.
        if (_busy || _closeRequested || paths.Count == 0) return;
        // A single path goes through the one-file load instead of building a multi-clip project
        // here.
        if (paths.Count == 1)
        {
            await LoadVideoAsync(paths[0]);
            return;
        }
        // The discard question is asked once, before any probing, so the user is not asked again
        // for each clip.
        if (!ConfirmDiscard()) return;

        // Remembers which project the user agreed to discard, so the check after probing can ask
        // again only if a different project was attached during the awaits.
        var answered = _edit?.Project;
        // 늦게 끝난 다른 불러오기가 새 프로젝트를 제자리에서 바꾸지 않도록 세대로 자른다
        var version = ++_loadVersion;
        var picks = new List<VideoPick>();
        var unreadable = new List<string>();
        for (var i = 0; i < paths.Count; i++)
        {
            // 클립 준비 중임을 겉으로 보인다
            StatusText.Text = $"클립 읽는 중… {i + 1} / {paths.Count} · {Path.GetFileName(paths[i])}";
            // A probe that throws leaves probe null, and the file is then counted as unreadable
            // instead of ending the whole loop.
            SourceProbe? probe = null;
            try { probe = await ProbeAsync(paths[i]); }
            catch (Exception) { /* 한 편의 읽기 실패가 나머지를 막지 않게 한다 */ }
            if (version != _loadVersion) return;   // 다른 불러오기가 끼어들었다 — 이쪽 결과는 버린다
            // A missing probe or a zero, negative, NaN or infinite duration marks the clip
            // unreadable, and only its file name is kept for the status message.
            if (probe is null || !double.IsFinite(probe.Duration) || probe.Duration <= 0)
            {
                unreadable.Add(Path.GetFileName(paths[i]));
                continue;
            }
            // Options are set only the first time a path is seen. A probed profile wins; otherwise
            // a video file gets defaults built from its frame rate rounded and clamped to at least
            // 1 (29.97 becomes 30, 0.4 becomes 1). Audio-only files without a profile get no
            // entry.
            if (!_fileOptions.ContainsKey(paths[i]))
            {
                // 겉모양이 이미 있으면 다시 정하지 않는다 — 화질이 조용히 바뀐다
                if (probe.Profile is { } profile)
                    _fileOptions[paths[i]] = profile;
                else if (probe.HasVideo)
                    _fileOptions[paths[i]] = new RecordingOptions(
                        Math.Max(1, (int)Math.Round(probe.FrameRate.Value)), "h264_nvenc", true, false,
                        1, 1, "60h", 60, 0, false, "", "", 48000, 2, 192);
            }
            // Each pick carries the probe, the captions result for that path and the file's
            // options, or null when it has none.
            picks.Add(new VideoPick(paths[i], probe,
                ProjectFactory.CaptionsBeside(paths[i]),
                _fileOptions.GetValueOrDefault(paths[i])));
            probe = null;                            // 장면 목록을 다음 편 내내 쥐지 않는다 (OOM)
        }
        // The suffix stays empty when every file was read; otherwise it reads, for example, " · 읽지
        // 못해 건너뜀: a.mp4, b.mov".
        var unread = unreadable.Count == 0 ? "" : $" · 읽지 못해 건너뜀: {string.Join(", ", unreadable)}";
        // When no file could be read, nothing is created and the current project stays open.
        if (picks.Count == 0)
        {
            StatusText.Text = $"새 프로젝트를 만들지 못했습니다{unread}";
            return;
        }
        // 자막은 묻기 전에 적힌다.
        FlushCaptions();
        // Asks again only when the project now open is dirty and is not the one already agreed to;
        // after the earlier answer it would otherwise be dropped silently.
        if (_edit is { IsDirty: true } && !ReferenceEquals(_edit.Project, answered) && !ConfirmDiscard())
            return;
        // A load that started while the dialog was open takes precedence, so this result is
        // discarded.
        if (version != _loadVersion) return;
        VideosOpened made;
        // FromVideos may skip some picks and give a reason for each; out-of-memory and stack
        // overflow are deliberately left uncaught.
        try { made = EditSession.FromVideos(picks, _settings.EditorTracks, _settings.CaptionFont); }
        catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException)
        {
            StatusText.Text = $"새 프로젝트를 만들지 못했습니다 · {e.Message}{unread}";
            return;
        }
        var skipped = made.Skipped.IsEmpty ? "" : $" · 건너뜀: {string.Join(" / ", made.Skipped.Select(s => s.Reason))}";
        var session = made.Session;
        // A null session means no pick was usable, and the status lists both the unreadable files
        // and the skipped ones.
        if (session is null)
        {
            StatusText.Text = $"새 프로젝트를 만들지 못했습니다{unread}{skipped}";
            return;
        }
        try
        {
            // Attaching and showing the first video share one guard, so a failure in either leaves
            // only a status message.
            AttachSession(session);
            if (session.FirstVideo is { } first) ShowOpened(first);
        }
        catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException)
        {
            // 한 파일 불러오기와 같은 가드
            StatusText.Text = $"새 프로젝트를 만들지 못했습니다 · {e.Message}";
            return;
        }
        // The count excludes skipped clips; for example, 5 picks with 1 skipped reports "클립 4개".
        StatusText.Text = $"새 프로젝트 · 클립 {picks.Count - made.Skipped.Length}개를 V1 에 이었습니다{unread}{skipped}";
    }

    FileMoveHold IMediaHost.BeforeFileMove(string from, bool isFolder) => BeforeFileMove(from, isFolder);

    void IMediaHost.AfterFileMove(FileMoveHold hold, string from, string to, bool isFolder, bool moved) =>
        AfterFileMove(hold, from, to, isFolder, moved, null);

    /// <summary>옮겨진 파일·폴더를 따라 파일별 화질 설정도 옮긴다.</summary>
    void IMediaHost.FileMoved(string from, string to, bool isFolder)
    {
        if (!isFolder)
        {
            // For a single file, the entry is re-keyed to the new path; a file with no entry
            // changes nothing.
            if (_fileOptions.Remove(from, out var fileOptions)) _fileOptions[to] = fileOptions;
            return;
        }
        // The matching keys are copied into a list first because the dictionary is changed inside
        // the loop. Replace swaps the folder part case-insensitively, so with from C:\A and to
        // C:\B the key C:\A\b.mp4 becomes C:\B\b.mp4.
        foreach (var key in _fileOptions.Keys.Where(k => MediaFolders.IsInside(from, k)).ToList())
        {
            _fileOptions.Remove(key, out var fileOptions);
            _fileOptions[key.Replace(from, to, StringComparison.OrdinalIgnoreCase)] = fileOptions;
        }
    }

    /// <summary>복사한 파일에 원본에서 고른 화질을 건네준다.</summary>
    void IMediaHost.FileCopied(string from, string to)
    {
        // The copy receives the same options value as the source, and only when the source had
        // one.
        if (_fileOptions.TryGetValue(from, out var fileOptions)) _fileOptions[to] = fileOptions;
    }

    FileUse IMediaHost.UseOf(string path, bool isFolder)
    {
        // Drags are cancelled and captions flushed before the check, so pending edits are counted
        // before the file is touched.
        CancelDrags();
        FlushCaptions();
        // For a file, held is the path itself when it is open. For a folder, held is the open
        // project file inside it, or else the previewed plain video inside it. Otherwise held is
        // null.
        var held =
            !isFolder ? IsOpenItem(path) ? path : null :
            _edit?.FilePath is { } opened && MediaFolders.IsInside(path, opened) ? opened :
            IsPlainVideo && _previewPath is { } showing && MediaFolders.IsInside(path, showing) ? showing :
            null;
        // Whether the project uses the path is checked only when nothing is held.
        var touches = held is null && (isFolder ? UsesFolder(path) : UsesFile(path));
        // The dirty flag can be true only when something is held and the open session has unsaved
        // changes.
        return new(held, held is not null && _edit?.IsDirty == true, touches);
    }

    void IMediaHost.LetGo(string path)
    {
        // The preview is released first, then any waveform read still in progress for the path is
        // stopped.
        ReleasePreview(true);
        WaveformStore.Shared.Cancel(path);   // 잡혀 있던 파일의 파형 읽기를 멈춘다
    }

    void IMediaHost.AfterDelete(FileUse use, bool gone)
    {
        // When the held item was really deleted, the project is closed without asking.
        if (use.Held is not null && gone)
        {
            CloseProject();
            return;
        }
        // The predicate picks clips whose file no longer exists, and the identity mapping keeps
        // their path unchanged.
        if (use.Touches)
        {
            if (gone && _edit is { } edit) RelocateInside(edit, path => !File.Exists(path), path => path);   // 지운 원본은 빨간 클립으로
            RestoreAfterFiles();
            RedrawLanes();
        }
    }

    bool IMediaHost.CloseIfOpen(string path)
    {
        // An item that is not open needs nothing closed, so the caller may go on; a declined
        // discard returns false to stop it.
        if (!IsOpenItem(path)) return true;
        if (!ConfirmDiscard()) return false;
        CloseProject();
        return true;
    }

    void IMediaHost.ShowDragGhost(ClipItem clip) => ShowDragGhost(clip);
    void IMediaHost.FollowDragGhost() => FollowCursor();
    void IMediaHost.HideDragGhost() => HideDragGhost();

    private void OnMenuBarLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so the menu is built only the first time and later loads
        // only refit it.
        if (_menu is not null) { FitMenuBar(); return; }
        _menu = new ToolMenuBar(this, MenuBar, MenuBurger)
        {
            ShortcutText = ShortcutFor
        };
        // The menu's Parked event turns the window's edit-key handler off and on through
        // ParkEditKeys.
        _menu.Parked += ParkEditKeys;
        _menu.Build(BuildMenus);
        // 창 끌기 처리를 메뉴 위를 거르는 처리로 바꿔 단다.
        PreviewMouseLeftButtonDown -= OnWindowPreviewMouseLeftButtonDown;
        PreviewMouseLeftButtonDown += OnTitlePreviewMouseDown;
        FitMenuBar();
    }

    /// <summary>메뉴 위가 아니면 창을 끌게 한다.</summary>
    private void OnTitlePreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start inside the menu are left to the menu and never begin a window drag.
        if (e.OriginalSource is DependencyObject from)
            if (_menu?.Contains(from) == true) return;
        OnWindowPreviewMouseLeftButtonDown(sender, e);
    }

    // ======================================================================
    // 메뉴
    // ======================================================================

    /// <summary>
    /// 메뉴 막대의 항목들을 만든다 — 접근 키를 붙일지는 인자로 받는다.
    /// </summary>
    private IEnumerable<System.Windows.Controls.MenuItem> BuildMenus(bool accessKeys)
    {
        // MenusBuild supplies the label text and the actions, enabled predicates and checked
        // states that the entries below use.
        var m = new MenusBuild(accessKeys, this);
        var file = new System.Windows.Controls.MenuItem { Header = m.Text("File") };
        m.Command(file, "New Project", NewProject, m.editable, null, null, null);
        m.Command(file, "Open Project…", m.file, m.noProject, null, null, null);
        // The Open Recent submenu is filled by FillRecent.
        _menu!.Sub(file, "Open Recent", FillRecent);
        file.Items.Add(new System.Windows.Controls.Separator());
        m.Command(file, "Save", m.save, m.savable, "edit.save", null, null);
        m.Command(file, "Save As…", m.saveAs, m.savable, "edit.saveAs", null, null);
        file.Items.Add(new System.Windows.Controls.Separator());
        m.Command(file, "Import Media…", m.import, m.noProject, null, null, null);
        m.Command(file, "Export", m.export, m.exportable, "edit.export", null, null);
        file.Items.Add(new System.Windows.Controls.Separator());   // 내보내기와 끝내기 사이
        m.Command(file, "Exit", m.exit, m.exitable, null, null, null);

        var edit = new System.Windows.Controls.MenuItem { Header = m.Text("Edit") };
        m.Command(edit, "Undo", Undo, m.undo, "edit.undo", null, null);
        m.Command(edit, "Redo", Redo, m.redo, "edit.redo", null, null);
        edit.Items.Add(new System.Windows.Controls.Separator());
        m.Command(edit, "Delete", m.delete, m.deletable, "edit.delete", null, null);
        m.Command(edit, "Ripple Delete", m.rippleDelete, m.rippleDeletable, "edit.rippleDelete", null, null);
        m.Command(edit, "Split at Playhead", CutAtPlayhead, CanSplit, "edit.split", null, null);
        edit.Items.Add(new System.Windows.Controls.Separator());
        m.Command(edit, "Link Clips", ToggleLink, m.linkable, null, null, m.linkGesture);
        m.Command(edit, "Snapping", ToggleSnapping, () => true, null, m.snapChecked, null);

        var timeline = new System.Windows.Controls.MenuItem { Header = m.Text("Timeline") };
        // Each track kind gets its own Add entry, and each lambda captures that iteration's kind.
        foreach (var kind in TrackKinds.All)
            m.Command(timeline, $"Add {TrackKinds.Get(kind).BaseName} Track", () => AddTrackOf(kind), () => CanAddTrack(kind), null, null, null);
        timeline.Items.Add(new System.Windows.Controls.Separator());
        m.Command(timeline, "Mark In", m.markIn, m.savable, "edit.in", null, null);
        m.Command(timeline, "Mark Out", m.markOut, m.savable, "edit.out", null, null);
        m.Command(timeline, "Mark Selection In", SetSelectionStart, m.savable, "edit.selectionStart", null, null);
        m.Command(timeline, "Mark Selection Out", SetSelectionEnd, m.savable, "edit.selectionEnd", null, null);
        m.Command(timeline, "Clear Selection", ClearSelectionRange, m.hasRange, null, null, null);
        timeline.Items.Add(new System.Windows.Controls.Separator());
        m.Command(timeline, "Append Selected Media to End", m.appendToEnd, m.appendable, null, null, null);
        timeline.Items.Add(new System.Windows.Controls.Separator());
        m.Command(timeline, "Zoom In", m.zoomIn, m.zoomable, null, null, null);
        m.Command(timeline, "Zoom Out", m.zoomOut, m.zoomUsable, null, null, null);
        m.Command(timeline, "Zoom to Fit", FitTimeline, () => true, null, null, null);

        var playback = new System.Windows.Controls.MenuItem { Header = m.Text("Playback") };
        m.Command(playback, "Play / Pause", m.playPause, m.playable, "edit.play", null, null);
        playback.Items.Add(new System.Windows.Controls.Separator());
        m.Command(playback, "Previous Frame", m.prevFrame, m.savable, "edit.prev", null, null);
        m.Command(playback, "Next Frame", m.nextFrame, m.savable, "edit.next", null, null);
        m.Command(playback, "Go to Start", m.goStart, m.savable, null, null, null);
        m.Command(playback, "Go to End", m.goEnd, m.savable, null, null, null);
        playback.Items.Add(new System.Windows.Controls.Separator());
        m.Command(playback, "Save Frame as Image", SaveFrame, m.frameReady, "edit.frameImage", null, null);
        playback.Items.Add(new System.Windows.Controls.Separator());
        m.Command(playback, "Loop", m.loop, m.loopable, null, m.loopChecked, null);
        m.Command(playback, "Play Selection Only", m.selection, m.selectable, null, m.selectionChecked, null);
        m.Command(playback, "RAM Preview", m.ramPreview, m.previewReady, null, m.ramPreviewChecked, null);

        var workspace = new System.Windows.Controls.MenuItem { Header = m.Text("Workspace") };
        // 켜고 끌 수 있는데 흐리게 두면 손쓸 길이 없다 — 패널을 닫은 뒤 다시는 못 붙이던 막다른 길
        m.Command(workspace, "Media Panel", m.mediaPanel, () => true, null, m.mediaChecked, null);
        m.Command(workspace, "Inspector", m.inspector, () => true, null, m.inspectorChecked, null);
        m.Command(workspace, "Timecode Overlay", m.timecodeOverlay, m.timecodeEnabled, null, m.timecodeChecked, null);
        workspace.Items.Add(new System.Windows.Controls.Separator());
        m.Command(workspace, "Settings…", m.settings, m.opened, null, null, null);

        // The array order is the order of the menus on the bar.
        return new[] { file, edit, timeline, playback, workspace };
    }

    private System.Windows.Controls.MenuItem IconMenuItem(object header, string icon, string? gesture,
        bool enabled, Action run, bool danger = false)
    {
        // A null gesture becomes an empty string, and the "danger" tag is set only when asked for.
        var item = new System.Windows.Controls.MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled, Tag = danger ? "danger" : null };
        // 아이콘 열을 항목마다 두어 글자가 미는 일이 없도록 한다
        if (icon is not null && TryFindResource(icon) is System.Windows.Media.Geometry geo)
            item.Icon = new System.Windows.Shapes.Path { Data = geo, Style = TryFindResource("Icon") as System.Windows.Style, Width = 15, Height = 15, Stretch = System.Windows.Media.Stretch.Uniform };
        item.Click += (_, _) => run();
        return item;
    }

    private void ParkEditKeys(bool park)
    {
        // The guard keeps the handler from being added twice or removed when it is not attached.
        if (park == _editKeysParked) return;
        _editKeysParked = park;
        if (park) PreviewKeyDown -= OnEditKeyDown;
        else PreviewKeyDown += OnEditKeyDown;
    }

    // ======================================================================
    // 겸용 메뉴가 부를 일
    // ======================================================================

    /// <summary>새 프로젝트 — 열린 프로젝트를 닫고 새 영상을 기다린다.</summary>
    private void NewProject()
    {
        // Requires an open project that is not busy; a declined discard leaves it open.
        if (_busy || _edit is null || !ConfirmDiscard()) return;
        CloseProject();
        StatusText.Text = "프로젝트를 닫았습니다 · 영상을 열거나 끌어다 놓으면 새 프로젝트가 됩니다";
    }

    private async Task OpenProjectPickAsync()
    {
        if (_busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open Project",
            Filter = "AXE 프로젝트 (*.axe)|*.axe",
            InitialDirectory = MediaFolder
        };
        // Only an OK result loads anything, and a project file goes through the same load path as
        // a video.
        if (dialog.ShowDialog(this) == true)
            await LoadVideoAsync(dialog.FileName);
    }

    private void FillRecent(System.Windows.Controls.MenuItem recent)
    {
        // At most 8 recent projects are listed, and each entry is disabled when the window is busy
        // or closing as the submenu is filled.
        foreach (var path in _media.RecentProjects(8))
        {
            var chosen = path;   // 람다가 루프의 path 가 아니라 고른 것을 잡도록
            recent.Items.Add(_menu!.Plain(Path.GetFileName(path),
                () => Fire(LoadVideoAsync(chosen), "프로젝트를 열지 못했습니다"),
                !_busy && !_closeRequested, path));
        }
    }

    private bool CanSplit()
    {
        // With no project, or while closing, splitting is never offered.
        if (_edit is not { } edit || _closeRequested) return false;
        var frame = PlayheadFrame;
        // With nothing picked, any clip under the playhead allows a split. With clips picked, the
        // playhead must fall strictly inside one of them, so a clip starting exactly at frame 100
        // does not count at frame 100.
        if (_picked.Count == 0)
            return ProjectQueries.ClipsAt(edit.Project, frame, false).Length > 0;
        return _picked.Select(FindPicked).OfType<Clip>().Any(c => c.Start < frame && frame < c.End);
    }

    /// <summary>고른 것이 영상·음원이면 연결 상태를 답한다 — 메뉴의 체크 표시와 단축키가 함께 부른다. 아니면 null.</summary>
    private bool? LinkState()
    {
        if (_edit is null || _picked.Count == 0 || _closeRequested) return null;
        var clips = _picked.Select(FindPicked).OfType<Clip>().ToList();
        if (clips.OfType<MediaClip>().Any(c => c.LinkId is not null)) return true;   // 하나라도 묶였으면 겸용 컨트롤러와 같이 푼다
        // For unlinked clips, exactly one video with at least one audio clip answers false (can be
        // linked); two videos plus audio answer null.
        return clips.OfType<VideoClip>().Count() == 1 && clips.OfType<AudioClip>().Any() ? false : null;
    }

    /// <summary>고른 클립들의 연결을 켜고 끈다.</summary>
    private void ToggleLink()
    {
        // A null state means no valid selection, so nothing happens; otherwise the link is set to
        // the opposite of its current state.
        if (LinkState() is not { } linked) return;
        RunEdit(new SetLink([.. _picked], !linked));
    }

    /// <summary>스냅을 켜고 끈다 — 설정으로 남는다.</summary>
    private void ToggleSnapping()
    {
        // Every lane gets the new state; a save failure from IO or access errors is ignored, so
        // the toggle still holds for this session.
        _snapOff = !_snapOff;
        foreach (var lane in _lanes) lane.SnapEnabled = !_snapOff;
        ShowMarks(redraw: true);
        StatusText.Text = _snapOff ? "스냅 끔" : "스냅 켬";
        try { _settings.SetSnapOff(_snapOff); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        SyncToolButtons();
    }

    private bool CanAddTrack(TrackKind kind)
    {
        if (_closeRequested) return false;
        // Allows at most 8 tracks per kind, counted from the open project, or from the track names
        // when no project is open.
        return (_edit is { } e ? ProjectQueries.TracksOf(e.Project, kind).Length : _tracks.Names(kind).Length) < 8;
    }

    /// <summary>재료 탭에서 체크한 것 — 폴더 화면이 같은 질의를 그대로 쓴다.</summary>
    private List<ClipItem> PickedMedia() => _media.PickedMedia();

    private async Task AppendPickedMediaAsync()
    {
        // Media is appended one item at a time in order, and the loop stops if the project closes
        // partway through.
        foreach (var clip in PickedMedia())
        {
            if (_edit is null || _closeRequested) return;
            await AppendMediaAsync(clip.Path);
        }
    }

    // --- 상단 도구막대 ----------------------------------------------------

    private static void Flip(System.Windows.Controls.Primitives.ToggleButton button) =>
        button.IsChecked = !(button.IsChecked ?? false);

    // 창 폭이 바뀔 때만 — 높이가 바뀌어도 버튼이 춤추지 않게 한다.
    private void OnTopBarSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged) return;
        FitMenuBar();
        // 줄이기 버튼이 자리를 내주면(숨겨진 공간이 생긴다) 다시 맞춘다 — 한 단계째가 멎지 않도록
        Dispatcher.BeginInvoke(new Action(FitMenuBar), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Deferred to Loaded priority so the widths read during fitting are those after layout.
    /// </summary>
    private void RefitTitleBar() =>
        Dispatcher.BeginInvoke(new Action(() => { TitleBarFit.Fit(TopBarPad); FitMenuBar(); }),
            System.Windows.Threading.DispatcherPriority.Loaded);

    private void FitMenuBar()
    {
        // Nothing is fitted before the menu exists, while shaded, or when the tools are hidden.
        if (_menu is null || _shaded || TopBarTools.Visibility != Visibility.Visible) return;
        // A NaN Width means auto size, so the actual width is used; otherwise the smaller of the
        // set and actual widths is used.
        var pad = double.IsNaN(TopBarPad.Width) ? TopBarPad.ActualWidth : Math.Min(TopBarPad.ActualWidth, TopBarPad.Width);
        // For example, pad 900, shade group 120, divider 1 with margins 8 and 8, and tools 300
        // leave 900 − 120 − 17 − 300 − 16 = 447.
        var avail = pad - ShadeGroup.ActualWidth
            - MenuDivider.ActualWidth - MenuDivider.Margin.Left - MenuDivider.Margin.Right
            - TopBarTools.ActualWidth - 16;
        _menu.Fit(avail);
    }

    private void MountPanels()
    {
        // The returned slots are what SlotBody looks up later.
        PanelSlots = EditorPanels.Mount(this, new Dictionary<EditorSlot, FrameworkElement>
        {
            [EditorSlot.Left] = MediaBody,
            // 가운데는 한 프레임을 직접 쓴다
            [EditorSlot.Center] = ViewerFrame,
            [EditorSlot.Right] = InspectorBody,
            [EditorSlot.Bottom] = TimelineFrame
        });
    }

    /// <summary>
    /// A slot that was not mounted falls back to the body passed in.
    /// </summary>
    private System.Windows.UIElement SlotBody(EditorSlot slot, System.Windows.UIElement body) =>
        PanelSlots.TryGetValue(slot, out var plate) ? plate : body;

    // --- IEditorPanelHost ---
    EditSession? IEditorPanelHost.Session => _edit;
    double IEditorPanelHost.PlayheadSeconds => Playhead.Value;
    void IEditorPanelHost.Seek(double seconds) => SeekTo(seconds);

    /// <summary>프로젝트가 바뀌었다 — 패널이 다시 그리도록 알린다.</summary>
    public event EventHandler? EditorChanged;
    private void AnnounceEditorChanged() => EditorChanged?.Invoke(this, EventArgs.Empty);

    private void RestoreSidePanels()
    {
        // These handlers are attached here and react only to width changes, not to height changes.
        TrackScroller.SizeChanged += (_, e) => { if (e.WidthChanged) LayOutTracks(); };
        MediaRail.SizeChanged += (_, e) => { if (e.WidthChanged) FitMinWidth(); };
        RootRows.SizeChanged += (_, e) => { if (e.WidthChanged) PinTopBarWidth(); };
        InspectorRail.SizeChanged += (_, e) => { if (e.WidthChanged) FitMinWidth(); };
        // Saved sizes are restored before the panels are shown in their saved open state.
        RestorePanelSizes();
        ShowMediaPanel(_settings.MediaPanelOpen);
        ShowInspector(_settings.InspectorOpen);
        InspectorToggle.ToolTip = InspectorLook.Tip(_inspectorOpen, _settings.ShortcutFor("inspector.panel"));
    }
}
