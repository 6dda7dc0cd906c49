/*
 * Timeline editing for the window. Single changes go through RunEdit. Drags go through Gesture:
 * Begin opens a gesture, Update previews it, and End commits one undo step or rolls back when the
 * edit is refused. OnProjectChanged reacts to every new project state from the current session. It
 * prunes picks and resizes the playhead range, rebuilds or refreshes lanes, and updates captions,
 * marks, crop, preview, title and export estimate. NewLane wires lane events into edit commands.
 * The other sections cover picking and the clipboard, In/Out and loop marks on the ruler, volume
 * changes with a clipping warning, and dropping files on the viewer or tracks. A drop onto the
 * tracks keeps a memo of its placement while the drag is over them, and probes media in the
 * background.
 */
using System.Collections.Immutable;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVRARO;

/// <summary>타임라인 — 고치기의 한 걸음과 끌기, 레인의 일, 고른 것, 구간 표시, 볼륨, 복사, 끌어다 놓기.</summary>
public sealed partial class MainWindow
{
    /// <summary>한 걸음 고친다 — 거절되면 그 까닭을 상태 줄에 보이고 거짓.</summary>
    private bool RunEdit(EditCommand command)
    {
        if (_edit is not { } edit) return false;
        // A refused command leaves the project as it was and shows the refusal text instead.
        if (edit.Do(command).Refusal is { } why) { StatusText.Text = why; return false; }
        return true;
    }

    /// <summary>끄는 동안의 고침 — 시작, 미리보기, 한 걸음으로 맺기, 거두기.</summary>
    private void Gesture(GesturePhase phase, Func<EditCommand> command)
    {
        if (_edit is not { } edit) return;
        switch (phase)
        {
            case GesturePhase.Begin:
                edit.BeginGesture();
                // The project before the drag is kept so End can tell whether anything changed,
                // and ruler drags measure marks against it.
                _gestureStart = edit.Project;
                break;
            // Update and End do nothing unless the session is in a gesture, so events still
            // arriving after CancelDrags has ended it are ignored.
            case GesturePhase.Update when edit.InGesture:
                if (edit.PreviewGesture(command()).Refusal is { } why) StatusText.Text = why;
                break;
            case GesturePhase.End when edit.InGesture:
                // The final command is previewed once more, so the committed state matches the
                // last pointer position. It is committed only if that preview is not refused.
                var end = edit.PreviewGesture(command());
                edit.FinishGesture(!end.Refused);
                if (end.Refusal is { } refused) StatusText.Text = refused;
                else if (!ReferenceEquals(_gestureStart, edit.Project)) StatusText.Text = edit.UndoName + " · " + ShortcutFor("edit.undo") + " 로 되돌리기";
                _gestureStart = null;
                break;
            case GesturePhase.Cancel:
                edit.FinishGesture(false);
                _gestureStart = null;
                break;
        }
    }

    private void Undo()
    {
        if (_edit is not { } edit) return;
        FlushCaptions();
        // The name is read before undoing, because afterwards UndoName describes the step before
        // it.
        var name = edit.UndoName;
        StatusText.Text = edit.Undo() ? "되돌림 · " + name : "되돌릴 것이 없습니다";
    }

    private void Redo()
    {
        if (_edit is not { } edit) return;
        var name = edit.RedoName;
        StatusText.Text = edit.Redo() ? "다시 실행 · " + name : "다시 할 것이 없습니다";
    }

    /// <summary>프로젝트가 바뀌었다 — 레인, 자막, 인스펙터, 구간, 미리보기, 제목을 그에 맞춘다.</summary>
    private void OnProjectChanged(object? sender, ProjectChange change)
    {
        // Events from a session that is no longer current are ignored.
        if (!ReferenceEquals(sender, _edit) || _edit is not { } edit) return;
        var (before, after) = (change.Before, change.After);
        // Picks whose clip no longer exists in the new project are removed, and PicksChanged runs
        // only if at least one was removed.
        if (_picked.RemoveWhere(id => IndexOf(after).Clip(id) is null) > 0) PicksChanged();
        var (oldSeconds, newSeconds) = (SequenceSeconds(before), SequenceSeconds(after));
        if (oldSeconds != newSeconds)
        {
            // _updating is set around the Maximum change and reset in finally, even if the change
            // throws.
            _updating = true;
            try { Playhead.Maximum = newSeconds; }
            finally { _updating = false; }
            KeepTimelineScale(oldSeconds, newSeconds);
        }
        // When the layout string differs, track headers and lanes are rebuilt; otherwise the
        // existing lanes are refreshed without scrolling.
        if (LayoutOf(after) != _layout) BuildTracks();
        else RefreshLanes(scroll: false);
        if (CaptionsDiffer(before, after) || before.Sequence != after.Sequence) ShowCaptions();
        if (before.CaptionFont != after.CaptionFont) CaptionArea.Font = CaptionFontNow;
        _inspector?.ProjectChanged(change);
        if (before.Marks != after.Marks || oldSeconds != newSeconds) ShowMarks(false);
        if (before.Output != after.Output) { ShowCropRegion(); UpdateCropButton(); }
        if (before.Sources != after.Sources) { EnsureFirstVideo(); DescribeProject(); }
        // The engine is told whether a gesture is in progress, and a paused engine presents the
        // new frame right away.
        _engine?.SetProject(after, edit.InGesture);
        if (_engine is { IsPlaying: false }) PresentFrame();
        UpdatePlayRange();
        UpdateProjectTitle();
        UpdateExportEstimate();
        AnnounceEditorChanged();
    }

    /// <summary>고른 것이 바뀌었다 — 레인 먹이를 새로 하고 자막 고름을 맞춘다.</summary>
    private void PicksChanged()
    {
        _timeline.PicksChanged();
        SyncPickedCaption();
    }

    private Clip? FindPicked(string id) => _edit is { } edit ? IndexOf(edit.Project).Clip(id) : null;

    private ProjectIndex IndexOf(Project project) => _timeline.IndexOf(project);

    /// <summary>끌던 것을 모두 거둔다 — 거둔 것이 있으면 참.</summary>
    private bool CancelDrags()
    {
        var any = false;
        // |= evaluates both sides, so every lane, the ruler and the caption area is cancelled even
        // after one reports true.
        foreach (var lane in _lanes) any |= lane.Cancel();
        any |= Ruler.Cancel();
        any |= CaptionArea.CancelDrag();
        // Ending the gesture with false rolls back its preview.
        if (_edit is { InGesture: true } edit) { edit.FinishGesture(false); any = true; }
        PeekPreview(null);
        return any;
    }

    /// <summary>트랙 머리의 모양 — 이것이 바뀌면 머리와 레인을 다시 짓는다.</summary>
    private string LayoutOf(Project? project) => project is null
        ? string.Join("|", EditorTrackSet.Kinds.Select(k => k + ":" + string.Join(",", (_tracks ?? _settings.EditorTracks).Names(k))))
        : string.Join("|", project.Tracks.Select(t => $"{t.Id}:{t.Kind}:{t.Name}:{t.Enabled}"));

    private ClipLane NewLane(TrackKind kind, int index, string? trackId)
    {
        // A new lane takes the current snap, link and tool settings and the duration. AxisWidth is
        // only set when zoomed below 1: viewport 800 at zoom 0.5 gives 400. Otherwise it is NaN.
        var lane = new ClipLane(kind, index, trackId)
        {
            SnapEnabled = !_snapOff, LinksEnabled = !_linksOff, Tool = _tool, Duration = Playhead.Maximum,
            AxisWidth = _zoom < 1 ? TrackScroller.ViewportWidth * _zoom : double.NaN,
        };
        lane.Picked += OnLanePicked;
        lane.MoveDragged += OnLaneMove;
        lane.TrimDragged += OnLaneTrim;
        // Fade and key drags pass command factories straight to Gesture; the factories run at
        // Update and End with the event's values.
        lane.FadeDragged += (_, e) => Gesture(e.Phase, () => new SetFade(e.ClipId, e.Side == LaneFade.In ? FadeEdge.In : FadeEdge.Out, e.Length));
        lane.VolumeDragged += OnLaneVolume;
        lane.KeyDragged += (_, e) => Gesture(e.Phase, () => new KeyShift(e.ClipId, e.From, e.To));
        lane.BladeClicked += OnLaneBlade;
        lane.MenuRequested += OnLaneMenu;
        lane.NudgeRequested += OnLaneNudge;
        return lane;
    }

    /// <summary>레인에 프로젝트를 먹인다 — scroll 이면 재생헤드가 보이게 옮긴다.</summary>
    private void RefreshLanes(bool scroll = true)
    {
        var project = _edit?.Project;
        _timeline.Refresh(_lanes, project, Rate, _picked, _edit?.InGesture == true);
        foreach (var lane in _lanes) lane.Duration = Playhead.Maximum;
        Ruler.Duration = Playhead.Maximum;
        CountTrackClips(project);
        // The pattern is not > 0 also rejects NaN, so scrolling is skipped until the stack has a
        // real width.
        if (!scroll || TrackStack.Width is not > 0) return;
        var x = LaneAxis.Of(TrackStack.Width, Ruler.AxisWidth, Playhead.Maximum, Rate).XOfSeconds(Playhead.Value);
        // The view scrolls only when the playhead is off-screen, and then centres it. Example:
        // viewport 800 and x 2000 give offset 1600; x 300 clamps to 0.
        if (x < TrackScroller.HorizontalOffset || x > TrackScroller.HorizontalOffset + TrackScroller.ViewportWidth)
            TrackScroller.ScrollToHorizontalOffset(Math.Max(0, x - TrackScroller.ViewportWidth / 2));
    }

    /// <summary>트랙 쌓임의 그 높이에 있는 레인.</summary>
    private ClipLane? TrackAt(double y)
    {
        foreach (var lane in _lanes)
        {
            var top = lane.TranslatePoint(new Point(0, 0), TrackStack).Y;
            // A lane's top edge counts as inside it and its bottom edge does not, so a point on
            // the border belongs to the lower lane.
            if (y >= top && y < top + lane.ActualHeight) return lane;
        }
        return null;
    }

    private void ToggleTrackAt(TrackKind kind, int index, Track track) =>
        RunEdit(new SetTrackEnabled(track.Id, !track.Enabled));

    /// <summary>고른 것 — 링크가 켜져 있으면 다른 트랙의 짝까지.</summary>
    private void OnLanePicked(object? sender, LaneSelectEventArgs e)
    {
        if (_edit is not { } edit) return;
        // Linked partners are added unless the event ignores links or links are switched off.
        var ids = edit.Project.WithLinks(e.Ids, !e.IgnoreLinks && !_linksOff);
        switch (e.Mode)
        {
            case LaneSelect.Replace: _picked.Clear(); _picked.UnionWith(ids); break;
            case LaneSelect.Add: _picked.UnionWith(ids); break;
            // Toggle mode removes the clicked clip and its links if it is already picked;
            // otherwise it adds them.
            default:
                if (e.ClipId is { } id && _picked.Contains(id)) _picked.ExceptWith(ids);
                else _picked.UnionWith(ids);
                break;
        }
        PicksChanged();
        RefreshLanes(scroll: false);
        ShowEffects();
    }

    private void OnLaneMove(object? sender, ClipMoveEventArgs e)
    {
        Gesture(e.Phase, () => new MoveClips(e.ClipId, e.ClipIds, e.Delta, e.TrackShift, !e.IgnoreLinks));
        if (e.Phase == GesturePhase.Update && _edit?.Project.FindClip(e.ClipId) is { } clip)
        {
            PeekPreview(Rate.ToSeconds(clip.Start));
            StatusText.Text = "옮기는 중 · " + Clock(Rate.ToSeconds(clip.Start)) + (e.SnappedTo is not null ? " · 스냅" : "") + " · Esc 로 거두기";
        }
        else if (e.Phase is GesturePhase.End or GesturePhase.Cancel) PeekPreview(null);
    }

    private void OnLaneTrim(object? sender, ClipTrimEventArgs e)
    {
        Gesture(e.Phase, () => new TrimClip(e.ClipId, e.Edge == LaneEdge.Start, e.NewEdge, !e.IgnoreLinks));
        if (e.Phase == GesturePhase.Update)
        {
            // When trimming the end edge, the preview shows the last frame still inside the clip:
            // edge 120 previews frame 119, clamped at 0.
            PeekPreview(Rate.ToSeconds(e.Edge == LaneEdge.Start ? e.NewEdge : Math.Max(0, e.NewEdge - 1)));
            StatusText.Text = (e.Edge == LaneEdge.Start ? "시작 다듬는 중 · " : "끝 다듬는 중 · ") + Clock(Rate.ToSeconds(e.NewEdge)) + (e.SnappedTo is not null ? " · 스냅" : "");
        }
        else if (e.Phase is GesturePhase.End or GesturePhase.Cancel) PeekPreview(null);
    }

    /// <summary>클립 위의 오른쪽 클릭 — 고른 것에 대한 메뉴.</summary>
    private void OnLaneMenu(object? sender, LanePointEventArgs e)
    {
        if (_edit is not { } edit || sender is not ClipLane lane) return;
        // Right-clicking an unpicked clip first replaces the picks with that clip and its links,
        // so the menu acts on it.
        if (!_picked.Contains(e.ClipId))
        {
            _picked.Clear();
            _picked.UnionWith(edit.Project.WithLinks([e.ClipId], !_linksOff));
            PicksChanged();
            RefreshLanes(scroll: false);
            ShowEffects();
        }
        var picked = _picked.ToList();
        var clip = edit.Project.FindClip(e.ClipId);
        var menu = new ContextMenu { PlacementTarget = lane, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        if (clip is CaptionClip) menu.Items.Add(IconMenuItem("자막 글 고치기", null, null, true, () => EditCaptionText(e.ClipId)));
        AddVolumeItems(menu, [.. picked.Where(id => FindPicked(id) is AudioClip)]);
        // Splitting is offered only strictly inside the clip, not on its first or end frame.
        menu.Items.Add(IconMenuItem("여기서 자르기", "Icon.Blade", null, clip is not null && e.Frame > clip.Start && e.Frame < clip.End,
            () => RunEdit(new SplitClips(new[] { e.ClipId }, e.Frame, linked: !_linksOff))));
        menu.Items.Add(IconMenuItem("복사", null, ShortcutFor("edit.copy"), true, CopyPicked));
        menu.Items.Add(IconMenuItem("재생헤드에 붙이기", null, ShortcutFor("edit.paste"), !_clipboard.IsEmpty, Paste));
        menu.Items.Add(IconMenuItem(LinkState() == true ? "링크 풀기" : "링크", null, null, LinkState() is not null, ToggleLink));
        menu.Items.Add(new Separator());
        menu.Items.Add(IconMenuItem("지우기", "Icon.Trash", ShortcutFor("edit.delete"), true, () => DeletePicked(false), danger: true));
        menu.Items.Add(IconMenuItem("당겨 지우기", "Icon.Trash", ShortcutFor("edit.rippleDelete"), true, () => DeletePicked(true), danger: true));
        menu.Items.Add(new Separator());
        menu.Items.Add(ExportMenuItem());
        menu.Items.Add(IconMenuItem("소리만 내보내기", null, null, !_busy && CanExport, () => Fire(ExportSoundAsync(), "소리 저장 실패")));
        if (edit.Project.LoopRange() is not null)
        {
            var clear = new MenuItem { Header = "선택 구간 지우기" };
            clear.Click += OnClearRange;
            menu.Items.Add(clear);
        }
        if (clip is not null && edit.Project.SourceOf(clip) is { ResolvedPath: { } source })
            menu.Items.Add(IconMenuItem("원본 위치 열기", null, null, true, () => RevealInExplorer(source)));
        menu.IsOpen = true;
    }

    private void DeletePicked(bool ripple)
    {
        if (_picked.Count == 0) { StatusText.Text = "지울 클립을 먼저 고르세요"; return; }
        var ids = _picked.ToList();
        // Picks are not cleared here; OnProjectChanged removes the ids whose clips are gone.
        if (RunEdit(ripple ? new RippleDelete(ids, !_linksOff) : new DeleteClips(ids, !_linksOff)))
            StatusText.Text = (ripple ? "당겨 지웠습니다" : "지웠습니다") + " · " + ShortcutFor("edit.undo") + " 로 되돌리기";
    }

    private void CopyPicked()
    {
        if (_edit is not { } edit || _picked.Count == 0) return;
        // The clipboard is a snapshot taken at copy time.
        _clipboard = CopiedClip.Of(edit.Project, _picked);
        StatusText.Text = $"클립 {_clipboard.Length}개를 복사했습니다 · {ShortcutFor("edit.paste")} 로 재생헤드에 붙이기";
    }

    private void Paste()
    {
        if (_clipboard.IsEmpty || _edit is not { } edit) return;
        var before = edit.Project;
        if (!RunEdit(new PasteClips(_clipboard, PlayheadFrame))) return;
        _picked.Clear();
        // The new picks are the clip ids present after the paste that were not in the project
        // before it.
        _picked.UnionWith(edit.Project.AddedClipIds(before));
        PicksChanged();
        RefreshLanes(scroll: false);
        ShowEffects();
    }

    /// <summary>재생헤드에서 자른다 — 고른 것 중 재생헤드를 지나는 것, 고른 것이 없으면 그 자리의 모든 클립.</summary>
    private void SplitAtPlayhead()
    {
        if (_edit is not { } edit) return;
        var frame = PlayheadFrame;
        // With picks, only picked clips that strictly span the playhead are split. Without picks,
        // every clip at that frame is split, except one that begins exactly at the playhead.
        var ids = _picked.Count > 0
            ? _picked.Select(FindPicked).OfType<Clip>().Where(c => c.Start < frame && frame < c.End).Select(c => c.Id).ToList()
            : [.. edit.Project.ClipsAt(frame, false).Select(h => h.Clip).Where(c => c.Start < frame).Select(c => c.Id)];
        if (ids.Count == 0) { StatusText.Text = "재생헤드 자리에 자를 클립이 없습니다"; return; }
        if (RunEdit(new SplitClips(ids, frame, linked: !_linksOff))) StatusText.Text = "재생헤드에서 잘랐습니다 · " + Clock(CurrentSeconds);
    }

    /// <summary>타임라인 단축키 — 지우기, 자르기, 도구, 스냅, 복사·붙이기.</summary>
    private bool TimelineKey(KeyEventArgs e)
    {
        // 미디어 패널이 키보드를 쥔 동안 지우기·복사·붙이기는 그쪽 몫.
        if (MediaBody.IsKeyboardFocusWithin && (IsShortcut("edit.delete", e) || IsShortcut("edit.copy", e) || IsShortcut("edit.paste", e))) return false;
        // The first matching shortcut wins; true tells the caller the key was handled.
        if (IsShortcut("edit.delete", e)) DeletePicked(false);
        else if (IsShortcut("edit.rippleDelete", e)) DeletePicked(true);
        else if (IsShortcut("edit.split", e)) CutAtPlayhead();
        else if (IsShortcut("edit.toolSelect", e)) SetTool(LaneTool.Select);
        else if (IsShortcut("edit.toolBlade", e)) ChooseBlade();
        else if (IsShortcut("edit.snap", e)) ToggleSnapping();
        else if (IsShortcut("edit.copy", e)) CopyPicked();
        else if (IsShortcut("edit.paste", e)) Paste();
        else return false;
        return true;
    }

    // ----- 구간 표시 -----

    private void SetMarks(ProjectMarks marks, string note)
    {
        // Nothing is run when the marks are unchanged, so repeating a mark adds no undo step.
        if (_edit is { } edit && edit.Project.Marks != marks && RunEdit(new SetMarks(marks))) StatusText.Text = note;
    }

    /// <summary>재생헤드에 In 또는 Out — 처음의 In, 끝의 Out 은 없는 것과 같다.</summary>
    private void SetMarkAtPlayhead(bool isIn)
    {
        if (_edit is not { } edit) return;
        var marks = edit.Project.Marks;
        var (frame, length) = (PlayheadFrame, ProjectQueries.SequenceLength(edit.Project));
        // Setting In drops an Out at or before the playhead, and setting Out drops an In at or
        // after it. Example: with Out at 100, In at 150 clears Out.
        marks = isIn ? marks with { In = InMark(frame, 0), Out = marks.Out <= frame ? null : marks.Out }
                     : marks with { Out = OutMark(frame, length), In = marks.In >= frame ? null : marks.In };
        SetMarks(marks, (isIn ? "In · " : "Out · ") + Clock(CurrentSeconds));
    }

    private void SetSelectionStart()
    {
        if (_edit is not { } edit) return;
        var marks = edit.Project.Marks;
        // Loop marks follow the same rule: a new start clears an end at or before it, and a new
        // end clears a start at or after it.
        SetMarks(marks with { LoopIn = PlayheadFrame, LoopOut = marks.LoopOut <= PlayheadFrame ? null : marks.LoopOut }, "선택 구간 시작 · " + Clock(CurrentSeconds));
    }

    private void SetSelectionEnd()
    {
        if (_edit is not { } edit) return;
        var marks = edit.Project.Marks;
        SetMarks(marks with { LoopOut = PlayheadFrame, LoopIn = marks.LoopIn >= PlayheadFrame ? null : marks.LoopIn }, "선택 구간 끝 · " + Clock(CurrentSeconds));
    }

    private void ClearSelectionRange()
    {
        if (_edit is not { } edit) return;
        SetMarks(edit.Project.Marks with { LoopIn = null, LoopOut = null }, "선택 구간을 지웠습니다");
    }

    private void OnMarkInClick(object sender, RoutedEventArgs e) => SetMarkAtPlayhead(true);

    private void OnMarkOutClick(object sender, RoutedEventArgs e) => SetMarkAtPlayhead(false);

    /// <summary>눈금자에 구간을 보인다.</summary>
    private void ShowMarks(bool redraw)
    {
        var project = _edit?.Project;
        var marks = project?.Marks ?? new ProjectMarks();
        double? Seconds(long? frame) => frame is { } f ? Rate.ToSeconds(f) : null;
        Ruler.Duration = Playhead.Maximum;
        Ruler.SetMarks(Seconds(marks.In), Seconds(marks.Out), Seconds(marks.LoopIn), Seconds(marks.LoopOut));
        if (redraw) RefreshLanes(scroll: false);
    }

    /// <summary>눈금자의 표시를 끈다 — 편집 점과 다른 표시에 붙고, 끄는 동안은 한 걸음.</summary>
    private void OnRulerMarkDragged(object? sender, MarkDragEventArgs e)
    {
        if (_edit is not { } edit) return;
        // During a drag, snap points and length come from the project at gesture start, so the
        // drag's own preview does not move them.
        var project = _gestureStart ?? edit.Project;
        var points = MarkSnapFrames(project).ToList();
        // Seconds are rounded to frames and clamped to 0. When snapping is on, the frame snaps to
        // a nearby edit point using the ruler's pixels per frame.
        long Frame(double seconds) => SnapMark(Math.Max(0, Rate.RoundFrames(seconds)), points, RulerPixelsPerFrame, !_snapOff);
        var (from, to) = (Frame(e.In), Frame(e.Out));
        var length = ProjectQueries.SequenceLength(project);
        var marks = project.Marks;
        // Min and max let one end cross the other. Example: dragging In to 300 with Out at 200
        // gives In 200 and Out 300.
        marks = e.Mark is RulerMark.In or RulerMark.Out
            ? marks with { In = InMark(Math.Min(from, to), 0), Out = OutMark(Math.Max(from, to), length) }
            : marks with { LoopIn = Math.Min(from, to), LoopOut = Math.Max(from, to) };
        Gesture(e.Phase, () => new SetMarks(marks));
        // While dragging, the preview follows the end being dragged.
        PeekPreview(e.Phase == GesturePhase.Update ? Rate.ToSeconds(e.Mark is RulerMark.In or RulerMark.SelectionStart ? from : to) : null);
    }

    // ----- 볼륨 -----

    private void SetVolumes(IReadOnlyList<string> ids, double db)
    {
        if (ids.Count == 0) return;
        // All volume changes go into one batch, so a single undo restores them all.
        if (!RunEdit(new BatchCommand("볼륨 바꿈", [.. ids.Select(id => new SetVolume(id, db))]))) return;
        // The format prints +3 as +3, -1.5 as -1.5, and 0 as 0.
        StatusText.Text = $"볼륨 {db:+0.#;-0.#;0} dB · {ShortcutFor("edit.undo")} 로 되돌리기";
        WarnClipping(ids);
    }

    /// <summary>몇 배로 키울지 묻는다(1 ~ 10배).</summary>
    private void AskVolume(IReadOnlyList<string> ids)
    {
        var box = new TextBox { Text = "2", MinWidth = 160, Margin = new Thickness(0, 8, 0, 0) };
        var ok = new Button { Content = "적용", IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "볼륨을 몇 배로 키울까요? (1 ~ 10배 · 예: 2.5)" });
        panel.Children.Add(box);
        panel.Children.Add(ok);
        var dialog = new Window
        {
            Title = "볼륨 직접 입력", Owner = this, Content = panel, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, Foreground = Foreground,
        };
        ok.Click += (_, _) =>
        {
            // Invalid text keeps the dialog open, with the text selected for retyping.
            if (ParseTimes(box.Text) is null) { box.Focus(); box.SelectAll(); return; }
            dialog.DialogResult = true;
        };
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // The text is parsed again after the dialog closes, and the factor is converted to dB for
        // every id.
        if (dialog.ShowDialog() == true && ParseTimes(box.Text) is { } times) SetVolumes(ids, DbOfTimes(times));
    }

    /// <summary>키운 소리가 가장 큰 자리에서 찢어지면 알린다 — 파형을 아는 클립만.</summary>
    private void WarnClipping(IEnumerable<string> ids)
    {
        if (_edit is not { } edit) return;
        foreach (var clip in ids.Select(edit.Project.FindClip).OfType<AudioClip>())
        {
            // Clips without a resolved source, a waveform key or a stored slice are skipped. Only
            // the first clip that would clip is reported.
            if (edit.Project.FindSource(clip.SourceId) is not { ResolvedPath: { } path } || WaveformKey.FromFile(path) is not { } key) continue;
            if (WaveformStore.Shared.Slice(key, Rate.ToSeconds(clip.In), Rate.ToSeconds(clip.Length)) is not { } slice) continue;
            if (!ClipsAt(slice.Peak(0, slice.Length), clip.VolumeDb)) continue;
            StatusText.Text = $"소리가 찢어질 수 있습니다 · {clip.Name} 의 가장 큰 자리가 넘칩니다 · 볼륨을 조금 낮추세요";
            return;
        }
    }

    // ----- 끌어다 놓기 -----

    /// <summary>보기 창에 끌어 온 파일 — 열거나 맨 뒤에 붙일 수 있는 것이면 받는다.</summary>
    private void OnMediaDragOver(object sender, DragEventArgs e)
    {
        var path = DroppedFile(e);
        // Without a project, editable media is accepted. With a project, insertable media or a
        // project file is accepted.
        e.Effects = path is not null && (_edit is null ? MediaFolders.IsEditable(path) : InsertMedia.CanInsert(path) || MediaFolders.IsProject(path))
            ? DragDropEffects.Copy : DragDropEffects.None;
        MoveDragGhost(e);
        e.Handled = true;
    }

    private void OnMediaDrop(object sender, DragEventArgs e)
    {
        HideDragGhost();
        e.Handled = true;
        var paths = _media.DroppedFiles(e, _edit is not null).Paths;
        if (paths.Count == 0) return;
        IMediaHost host = this;
        // With no project, a single file opens and several files become a new project. A single
        // project file always opens. Anything else is appended.
        if (_edit is null || paths.Count == 1 && MediaFolders.IsProject(paths[0]))
            Fire(paths.Count == 1 ? LoadVideoAsync(paths[0]) : host.NewProjectAsync([.. paths]), "파일 열기 실패");
        else
            Fire(AppendAllAsync(paths), "미디어를 넣지 못했습니다");
    }

    /// <summary>타임라인 위로 끌어 온 미디어 — 놓일 자리를 재고, 빈 자리가 아니면 까닭을 보인다.</summary>
    private void OnTrackDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        MoveDragGhost(e);
        if (_edit is not { } edit || DropPath(e) is not { } path || !InsertMedia.CanInsert(path))
        {
            // Copy is shown here only when no project is loaded and the file can be opened.
            e.Effects = _edit is null && DropPath(e) is { } open && MediaFolders.IsEditable(open) ? DragDropEffects.Copy : DragDropEffects.None;
            return;
        }
        // If the pointer is not over a lane, the first video lane is used; the target is empty
        // when there is none.
        var lane = TrackAt(e.GetPosition(TrackStack).Y) ?? _lanes.FirstOrDefault(l => l.Kind == TrackKind.Video);
        var target = lane?.TrackId ?? "";
        var x = e.GetPosition(lane ?? (IInputElement)TrackStack).X;
        var axis = LaneAxis.Of(lane?.ActualWidth ?? TrackStack.ActualWidth, lane?.AxisWidth ?? double.NaN, Playhead.Maximum, Rate);
        var at = SnapMark(axis.FrameAt(x), edit.Project.EditPoints(null, true), axis.PixelsPerFrame, !_snapOff);
        // DragOver fires repeatedly, so placement is recomputed only when the project, path,
        // target or frame changes.
        if (_dropMemo.Project != edit.Project || _dropMemo.Path != path || _dropMemo.Target != target || _dropMemo.AtFrame != at)
            _dropMemo = (edit.Project, path, target, at, DropPlaceOf(edit.Project, path, target, at));
        var place = _dropMemo.Place;
        e.Effects = place.Refusal is null ? DragDropEffects.Copy : DragDropEffects.None;
        StatusText.Text = place.Refusal ?? $"여기에 놓기 · {Clock(Rate.ToSeconds(place.Start))} · {Clock(Rate.ToSeconds(place.Length))} 길이";
        PeekPreview(Rate.ToSeconds(place.Start));
    }

    /// <summary>읽으러 보낸 파일 — 끄는 동안 한 번만 읽는다.</summary>
    private string? _probing;

    /// <summary>놓일 자리 — 읽어 둔 길이로 재고, 아직 모르면 읽으러 보낸다.</summary>
    private DropPlace DropPlaceOf(Project project, string path, string target, long at)
    {
        if (!SamePath(_probeSeen.Path, path))
        {
            // _probing ensures one probe per file during a drag. Until the report arrives, a
            // placeholder of length 1 with no refusal is returned.
            if (!SamePath(_probing, path)) { _probing = path; Fire(ProbeAsync(path), "미디어를 읽지 못했습니다"); }
            return new DropPlace(at, 1, null);
        }
        var probe = _probeSeen.Report;
        // The insert is applied to a copy of the project without committing, only to measure it.
        // The length is the longest added clip, or 1 if none was added.
        var result = new InsertClip(path, probe, at, target).Apply(project);
        var length = result.Project.AddedClipIds(project).Select(id => result.Project.FindClip(id)!.Length).DefaultIfEmpty(1).Max();
        return new DropPlace(at, length, result.Refusal);
    }

    /// <summary>끌어 온 것 — 미디어 패널에서 끈 그 줄, 아니면 떨군 첫 파일.</summary>
    private string? DropPath(DragEventArgs e) => DraggedItem(e) ?? DroppedFile(e);

    private void OnTrackDragLeave(object sender, DragEventArgs e)
    {
        _dropMemo = default;
        PeekPreview(null);
    }

    private void OnTrackDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        HideDragGhost();
        PeekPreview(null);
        var memo = _dropMemo;
        // The memo is taken and reset, so a later drag starts fresh.
        _dropMemo = default;
        if (DropPath(e) is not { } path) return;
        if (_edit is null) { Fire(LoadVideoAsync(path), "파일 열기 실패"); return; }
        // When the memo matches this file, its frame and target are used. Otherwise the clip goes
        // at the sequence end with no target.
        var (at, target) = memo.Path == path ? (memo.Place.Start, memo.Target) : (ProjectQueries.SequenceLength(_edit.Project), null);
        Fire(DropAsync(), "미디어를 넣지 못했습니다");

        async Task DropAsync()
        {
            // ProbeAsync returns the cached report when this unchanged file was already probed
            // during the drag.
            var probe = await ProbeAsync(path);
            if (RunEdit(new InsertClip(path, probe, at, target))) StatusText.Text = "타임라인에 넣었습니다 · " + Path.GetFileName(path);
        }
    }
}
