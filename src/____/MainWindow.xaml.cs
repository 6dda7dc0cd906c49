using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using AX.Editing;

namespace EVRARO;

public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
{
    private string? _shownCaptionId;
    private FrameRate _viewerRate;
    private EditSession? _edit;
    private string? _previewPath;
    private (string Key, string Text)? _rootRenamed;
    private bool _titleDirty;
    private Project? _gestureStart;
    private const long DragSeenMilliseconds = 500;
    private (Project Project, string Path, string Target, long AtFrame, DropPlace Place) _dropMemo;
    private (string Path, long At, SourceProbe Report) _probeSeen;
    private InspectorPresenter? _inspector;
    private int _exportRun;
    private CancellationTokenSource? _exportCancel;
    private bool _exportNameTyped;
    private bool _fillingExportName;
    private System.Windows.Threading.DispatcherTimer? _exportSavedHold;
    private object? _exportButtonBackground;
    private bool _sendingFrame;
    private bool _inspecting;
    private bool _positionFrameFirst;
    private TimeSpan _positionAt;
    private Window? _exportWindow;
    private bool _exportPlaced;
    private bool _legacyChecked;
    private bool _leftoverChecked;
    private readonly MediaBrowser _media;
    private string? _shownOutput;
    private ToolMenuBar _menu;
    private bool _editKeysParked;
    private bool _snapOff;
    private const int RecentProjectCount = 8;
    private const double FoldedRail = 40;
    private GridLength _mediaWidth;
    private GridLength _inspectorWidth;
    private double _mediaMin;
    private double _inspectorMin;
    public const double AutoTimelineTracks = 232;
    private const double TimelineMin = 90;
    private double? _timelineWanted;
    private const double TreeMin = 100;
    private const double TreeMax = 520;
    private double? _treeWanted;
    public const double TopBarFloor = 640;
    private DateTime _editingStamp;
    private PreviewEngine _engine;
    private System.Windows.Media.Imaging.WriteableBitmap? _previewBitmap;
    private bool _renderHooked;
    private bool _settingRam;
    private bool _peeking;
    private bool _previewSuspended;
    private bool _previewMinimized;
    private System.Windows.Threading.DispatcherTimer? _waitingDelay;
    private string? _waitingNote;
    private string? _statusBeforeWaiting;
    private const string RecoverFolderName = ".axe-recover";
    private const string RecoverSuffix = ".recover";
    private IDisposable? _emergency;
    private bool _recoverAsked;
    private string? _restoreOnOpen;
    private bool _exportPartial;
    private bool _exportSnap;
    private CancellationTokenSource? _speedSample;
    private string? _speedSampled;
    private bool _av1Asked;
    private SendPanes _send;
    private IReadOnlyList<string>? _pendingSend;
    private PendingOpen _pendingOpen;
    private System.Windows.Threading.DispatcherTimer? _pendingTimer;
    private bool _shaded;
    private double _shadeHeight;
    private double _shadeMinHeight;
    private double _shadeWidth;
    private double _shadeMinWidth;
    private ResizeMode _shadeResize;
    private DateTime _lastTitleClick;
    private Point _lastTitlePoint;
    private const int WM_GETMINMAXINFO = 0x0024;
    private const double MinZoom = 0.001;
    public const double RulerHeight = 34;
    public const double FramePixels = 16;
    private const double LaneHeightStep = 8;
    private const double LaneMinHeight = 40;
    private const double LaneMaxHeight = 240;
    private Point? _timelinePanFrom;
    private double _timelinePanX;
    private double _timelinePanY;
    private LaneTool _tool;
    private bool _linksOff;
    private bool _bladeAtPlayhead;
    private DragGhost _dragGhost;
    internal const double MinViewZoom = 0.1;
    internal const double MaxViewZoom = 16;
    internal const double ViewKeep = 48;
    private double _viewX;
    private double _viewY;
    private Point? _panFrom;
    private (double X, double Y) _panStart;
    private bool _handArmed;
    private bool _handUsed;
    private (int Width, int Height)? _appliedCanvas;
    private System.Windows.Threading.DispatcherTimer? _canvasTimer;
    private bool _exporting;
    private Rect? _givenFrame;
    private bool _playing;
    private bool _updating;
    private bool _quitting;
    private bool _quitAsking;
    private bool _closeRequested;
    private nint _handle;
    private int _loadVersion;
    private SettingsWindow? _settingsWindow;
    private bool _applyingFrame;

    [DllImport("user32.dll")] private static extern int GetDoubleClickTime();
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    /// <summary>Where the pointer is right now, in screen pixels.</summary>
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out CursorPoint point);

    /// <summary>The inspector's current caption run, or 0 without an inspector.</summary>
    private int CaptionRun => _inspector?.CaptionRun ?? 0;

    private void NewCaptionRun() => _inspector?.NewCaptionRun();

    /// <summary>
    /// Wires the caption layer's events; a mouse press on the crop area drops the caption picks.
    /// </summary>
    private void HookCaptions()
    {
        CaptionArea.Font = _settings.CaptionFont;
        CaptionArea.LookRequested += OnCaptionLook;
        CaptionArea.TextCommitted += (_, e) => CommitCaptionText(e.ClipId, e.Text);
        CaptionArea.Picked += (_, id) => PickCaption(id);
        CaptionArea.MenuRequested += (_, id) => ShowCaptionMenu(id, CaptionArea);
        CropArea.PreviewMouseLeftButtonDown += (_, _) => DropCaptionPicks();
    }

    /// <summary>
    /// The one caption among the picks, or null when none or several are picked.
    /// </summary>
    private string? PickedCaptionId
    {
        get
        {
            if (_picked.Count == 0 || _edit?.Project is not { } project) return null;
            var index = IndexOf(project);
            string? found = null;
            foreach (var id in _picked)
            {
                if (index.Clip(id) is not CaptionClip) continue;
                if (found is not null) return null;
                found = id;
            }
            return found;
        }
    }

    /// <summary>
    /// Keeps the layer's box, its undo scopes, the Effects panel's caption card and its slider settle in step with the picks.
    /// </summary>
    private void SyncPickedCaption()
    {
        if (CaptionArea is null) return;
        var id = PickedCaptionId;
        if (string.Equals(id, _shownCaptionId, StringComparison.Ordinal)) return;
        _shownCaptionId = id;
        // A new pick is a new field and slider session, so letters typed or dragged after it cannot fold into one taken before it.
        NewCaptionRun();
        CaptionArea.SelectedId = id;
        if (id is not null) CaptionSectionButton.IsChecked = true;
        UpdateInspector();
    }

    /// <summary>Picks one caption row or its box alone, and updates everything that reads the pick.</summary>
    private void PickCaption(string id)
    {
        if (FindCaption(id) is null) return;
        _picked.Clear();
        _picked.Add(id);
        PicksChanged();
        RefreshLanes();
        ShowEffects();
    }

    /// <summary>
    /// Drops captions from the picks, leaving the other picks as they are.
    /// </summary>
    private void DropCaptionPicks()
    {
        if (_edit?.Project is not { } project || _picked.Count == 0) return;
        var index = IndexOf(project);
        if (_picked.RemoveWhere(id => index.Clip(id) is CaptionClip) == 0) return;
        PicksChanged();
        RefreshLanes();
        ShowEffects();
    }

    /// <summary>
    /// Shows the captions in the viewer; without keepSelection the open text box is cancelled first.
    /// </summary>
    private void ShowCaptions(bool keepSelection = true)
    {
        if (!keepSelection) CaptionArea.CancelEdit();
        ShowViewerCaptions(force: true);
    }

    /// <summary>
    /// Whether any caption differs between two project states.
    /// </summary>
    private static bool CaptionsDiffer(Project before, Project after) => InspectorPresenter.SubtitlesDiffer(before, after);

    /// <summary>
    /// Gives the viewer's layer the project's captions, but only when forced or when the caption tracks or the rate changed.
    /// </summary>
    private void ShowViewerCaptions(bool force = false)
    {
        if (CaptionArea is null) return;
        var project = _edit?.Project;
        var tracks = project is null ? ImmutableArray<Track>.Empty : project.TracksOf(TrackKind.Caption);
        var rate = project?.Sequence.FrameRate ?? FrameRate.Default;
        if (!force && rate == _viewerRate && tracks.Length == _viewerTracks.Length
            && tracks.Zip(_viewerTracks).All(pair => ReferenceEquals(pair.First, pair.Second))) return;
        _viewerTracks = tracks;
        _viewerRate = rate;
        CaptionArea.Rate = rate;
        CaptionArea.Captions = [.. tracks
            .Where(t => t.Enabled)
            .SelectMany(t => t.Clips.OfType<CaptionClip>())];
    }

    /// <summary>The face the project draws its letters in, for the project font control to show while nothing is picked.</summary>
    private string CaptionFontNow => _edit?.Project.CaptionFont ?? _settings.CaptionFont;

    /// <summary>The caption a clip id names, or null.</summary>
    private CaptionClip? FindCaption(string? id)
        => id is null || _edit?.Project is not { } project ? null : IndexOf(project).Clip(id) as CaptionClip;

    /// <summary>
    /// Writes any text typed but not yet pressed through.
    /// </summary>
    private void FlushCaptions() => CaptionArea?.CommitEdit();

    /// <summary>
    /// Nudges the one picked caption by a step, or moves only its end. Nudges of one caption in one caption run merge into one undo step.
    /// </summary>
    private void OnLaneNudge(object? sender, LaneNudgeEventArgs e)
    {
        if (_edit is null || _picked.Count != 1 || PickedCaptionId is not { } id || FindCaption(id) is not { } caption) return;
        if (_edit.Project is not { } project || project.TrackOf(id) is not { } track) return;
        e.Handled = true;
        var rate = Rate;
        var floorFrames = rate.RoundFrames(0.1);
        if (CaptionPlacing.Nudge(track.Clips, caption, e.Step, e.EndOnly, rate.RoundFrames(Playhead.Maximum), floorFrames) is not { } placed) return;
        var (start, length) = placed;
        var key = e.EndOnly ? "End" : "Body";
        if (RunEdit(new SetCaptionTiming(id, start, length, e.EndOnly ? "자막 길이 바꿈" : "자막 옮김")
                { MergeKey = $"caption.nudge.{key}:{id}:{CaptionRun}" })
            && e.EndOnly) SeekTo(rate.ToSeconds(start + length));
    }

    private void OnCaptionLook(object? sender, CaptionLookEventArgs e)
        => CaptionStep(e.Phase, () => new SetCaptionLook(e.ClipId, e.Look, e.Grip == CaptionLayerGrip.Move ? "자막 자리 옮김" : "자막 크기 바꿈"));

    private void CaptionStep(EffectPhase phase, Func<EditCommand> command)
    {
        switch (phase)
        {
            case EffectPhase.Begin: Gesture(GesturePhase.Begin, command); break;
            case EffectPhase.Update: Gesture(GesturePhase.Update, command); break;
            case EffectPhase.End: Gesture(GesturePhase.End, command); break;
            case EffectPhase.Cancel: Gesture(GesturePhase.Cancel, command); break;
            default: RunEdit(command()); break;
        }
    }

    /// <summary>
    /// Writes the text the user typed for one caption. A refused edit shows its reason in the status line.
    /// </summary>
    private void CommitCaptionText(string id, string text)
    {
        if (_edit is not { } edit) return;
        var before = edit.Project;
        // A refused edit shows its reason and leaves the letters where they were.
        if (edit.Do(new SetCaptionText(id, text)).Refusal is { } reason) { StatusText.Text = reason; return; }
        // Only a real change gets the undo hint.
        if (!ReferenceEquals(before, edit.Project)) StatusText.Text = "자막 글 고침 · " + ShortcutFor("edit.undo") + " 로 되돌리기";
    }

    private void DeleteCaption(string id)
    {
        if (FindCaption(id) is not null) RunEdit(new DeleteCaption(id));
    }

    /// <summary>Restyles one caption by id, as one named undo step.</summary>
    private void RestyleCaption(string? id, Func<CaptionLook, CaptionLook> change, string name)
    {
        if (FindCaption(id) is { } caption) RunEdit(new SetCaptionLook(id!, change(caption.Look), name));
    }

    /// <summary>
    /// Adds a caption in a free slot at the playhead on the caption track in hand, picks it, seeks to its start and opens its text box.
    /// </summary>
    private void OnAddCaptionClick(object? sender, RoutedEventArgs e)
    {
        var (width, height) = CropArea.VideoSize;
        if (_edit is not { } edit || width < 1 || height < 1) { StatusText.Text = "먼저 영상을 불러오세요"; return; }
        if (CaptionTrackInHand(edit.Project) is not { } track) { StatusText.Text = "자막 트랙이 없습니다"; return; }
        var rate = Rate;
        var estimate = rate.RoundFrames(3);
        var (start, length) = CaptionPlacing.Slot(track.Clips, PlayheadFrame, Math.Max(1L, rate.RoundFrames(Playhead.Maximum)), estimate, rate.RoundFrames(0.1));
        var look = CaptionPlacing.NewLook(track.Clips, start, width, height, _settings.CaptionScale);
        var before = edit.Project;
        if (!RunEdit(new AddCaption(track.Id, start, length, "새 자막", look))) return;
        var id = edit.Project.AddedClipIds(before).FirstOrDefault();
        if (FindCaption(id) is not { } caption) return;
        PickCaption(id!);
        SeekTo(rate.ToSeconds(caption.Start));
        CaptionArea.BeginEdit();
        StatusText.Text = "자막 입력 후 Enter · 영상 위에서 클릭해 선택, 끌어 옮기고 모서리로 크기 조절 · 오른쪽 클릭으로 굵게·기울임·그림자 · 트랙에서 끌어 옮기고 양 끝으로 시작·끝 조절";
    }

    /// <summary>Caret re-entry for an existing caption from a right-click menu: pick, seek when outside the clip, then open the box.</summary>
    private void EditCaptionText(string id)
    {
        if (FindCaption(id) is not { } caption) return;
        PickCaption(id);
        if (PlayheadFrame < caption.Start || PlayheadFrame >= caption.End) SeekTo(Rate.ToSeconds(caption.Start));
        CaptionArea.BeginEdit();
    }
}
