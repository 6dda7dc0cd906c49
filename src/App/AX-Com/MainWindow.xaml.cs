/*
 * Builds the timeline's track rows and their headers, and applies track changes either as edits on
 * the open project or, with no project, by saving the editor track set in the settings. Header
 * renames, the track context menus and add or remove all end in one of those two paths; a project
 * track's name is also copied into the saved set, growing it to that index if needed. The rest
 * drives the monitor: wheel zoom about the cursor, middle-button or Space-held panning with
 * offsets clamped to the frame, a debounced sync of the preview canvas, and the scale and volume
 * menus. A drag ghost adorner follows the cursor while a clip is dragged.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using AX.Editing;
using System.IO;
using Track = AX.Editing.Track;
using Velopack;
using Velopack.Sources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Threading;

namespace EVRARO;

public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost {
    /// <summary>
    /// Splits the one clip under the blade at the given frame; linked clips are split too unless
    /// the event asks to ignore links. Nothing happens with no project open.
    /// </summary>
    void OnLaneBlade(object? sender, LaneBladeEventArgs e) {
        if (_edit is null) return;
        RunEdit(new SplitClips(new[] { e.ClipId }, e.Frame, linked: !e.IgnoreLinks));
    }

    /// <summary>
    /// Rebuilds every lane and header from scratch. Rows come from the project's tracks, or from
    /// the saved names when no project is open. A kind that does not stack down is added in
    /// reverse: with 3 tracks, rows 0, 1 and 2 show indices 2, 1 and 0, so the highest track sits
    /// on top.
    /// </summary>
    void BuildTracks() {
        _tracks = _settings.EditorTracks;
        var project = _edit?.Project;
        _layout = LayoutOf(project);
        _timeline.Forget();
        TrackStack.Children.Clear();
        TrackHeads.Children.Clear();
        _lanes.Clear();
        foreach (var kind in EditorTrackSet.Kinds) {
            var stackDown = TrackViews.Of(kind).StackDown;
            var tracks = project is null
                ? ImmutableArray<Track>.Empty
                : project.TracksOf(kind);
            var count = project is null ? _tracks.Names(kind).Length : tracks.Length;
            for (var row = 0; row < count; row++) {
                var index = stackDown ? row : count - 1 - row;
                AddTrackRow(kind, index, project is null ? null : tracks[index]);
            }
        }
        // Dividers are set only after all lanes exist, because each row's divider depends on the
        // row after it.
        MarkTrackGroups();
        RefreshLanes(scroll: false);
        LayOutTracks();
        ShowViewerCaptions(false);
    }

    /// <summary>
    /// Lane and header are appended together, so row N of _lanes and row N of TrackHeads.Children
    /// always describe the same track; MarkTrackGroups and CountTrackClips rely on that pairing.
    /// _tracks is set by BuildTracks before any row is added.
    /// </summary>
    void AddTrackRow(TrackKind kind, int index, Track? track) {
        var lane = NewLane(kind, index, track?.Id);
        lane.Height = LaneHeight(kind);
        _lanes.Add(lane);
        TrackStack.Children.Add(lane);
        var trackName = track?.Name ?? _tracks!.Names(kind)[index];
        TrackHeads.Children.Add(TrackHead(kind, index, lane.Height, trackName, track));
    }

    /// <summary>
    /// A row gets a divider (GroupEdge 3) only when the next row is of another kind; the last row
    /// never gets one.
    /// </summary>
    void MarkTrackGroups() {
        for (var row = 0; row < _lanes.Count; row++) {
            var divider = row + 1 < _lanes.Count && _lanes[row + 1].Kind != _lanes[row].Kind;
            _lanes[row].GroupEdge = divider ? 3 : 0;
            if (row < TrackHeads.Children.Count
                && TrackHeads.Children[row] is TrackHeadView head)
                head.SetDivider(divider);
        }
    }

    /// <summary>
    /// Refreshes each header's clip count from the project; a lane with no track id, or whose track
    /// is no longer found, shows 0. The loop stops at the shorter of the two row lists.
    /// </summary>
    void CountTrackClips(Project? project) {
        for (var row = 0; row < _lanes.Count && row < TrackHeads.Children.Count; row++) {
            if (TrackHeads.Children[row] is not TrackHeadView head) continue;
            var track = project is null || _lanes[row].TrackId is not { } id
                ? null
                : project.FindTrack(id);
            head.ClipCount = track is null ? 0 : track.Clips.Length;
        }
    }

    /// <summary>
    /// Builds one header with an inline rename box. The local handlers share the editing flag: a
    /// double click opens the box, Enter or losing focus commits, and Escape closes without
    /// renaming. Only a header for a project track gets a toggle, and its tooltip notes when the
    /// track is off.
    /// </summary>
    TrackHeadView TrackHead(TrackKind kind, int index, double height,
                            string trackName, Track? track) {
        void Rename(TextBlock shown, string text)
            => RenameTrackAt(kind, index, track, text, shown);
        TrackHeadView head = null!;
        head = new TrackHeadView(kind, EditorTrackSet.Label(kind, index), trackName,
            track?.Clips.Length ?? 0, on: track?.Enabled != false,
            toggle: track is null ? null : () => ToggleTrackAt(kind, index, track)) {
            Height = height,
            ToolTip = (index == 0 ? TrackViews.Of(kind).FirstTip
                                  : TrackViews.Of(kind).MoreTip) + " · "
                    + TrackViews.Of(kind).GestureTip
                    + (track is { Enabled: false } ? "\n꺼진 트랙 · 오른쪽 클릭으로 켭니다" : "")
                    + "\n이름을 두 번 눌러 바꾸기 · 오른쪽 클릭으로 트랙 더하기 · 빼기 · 끄기",
        };
        var name = head.NameText;
        var editor = head.Editor;
        var editing = false;
        head.MouseLeftButtonDown += NameClick;
        editor.KeyDown += EditKey;
        // Losing focus commits, so clicking elsewhere keeps the typed name rather than dropping
        // it.
        editor.LostKeyboardFocus += (_, _) => CommitName();
        head.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowTrackMenu(kind, index, head); };
        return head;

        // A double click on the name opens the box in its place.
        void NameClick(object sender, MouseButtonEventArgs e) {
            // Needs a real double click on the name text itself, not elsewhere on the header, and
            // is ignored while the box is already open.
            if (e.ClickCount < 2 || editing || !name.IsMouseOver) return;
            e.Handled = true;
            editing = true;
            editor.Text = name.Text;
            name.Visibility = Visibility.Hidden;
            editor.Visibility = Visibility.Visible;
            editor.Focus();
            editor.SelectAll();
        }

        // Enter keeps the name, Escape leaves it.
        void EditKey(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) CommitName();
            else if (e.Key == Key.Escape) Close();
            else return;
            // Only Enter and Escape are marked handled; every other key goes on into the text box.
            e.Handled = true;
        }

        void CommitName() {
            // Close clears the flag before Rename runs, so when the collapsing box then loses
            // focus this second call returns at once and the name is not applied twice.
            if (!editing) return;
            var text = editor.Text.Trim();
            Close();
            // A name that is blank after trimming, or unchanged, is dropped without any rename.
            if (text.Length > 0 && text != name.Text) Rename(name, text);
        }

        void Close() {
            editing = false;
            editor.Visibility = Visibility.Collapsed;
            name.Visibility = Visibility.Visible;
        }
    }

    // From the menus. A failed save leaves the rows and says so.
    bool SaveTracks(EditorTrackSet tracks) {
        // Only IO and access errors are caught; any other exception goes on to the caller. On
        // failure _tracks is left as it was.
        try {
            _settings.SetEditorTracks(tracks);
        } catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException) {
            StatusText.Text = "트랙 설정을 저장하지 못했습니다 · " + ex.Message;
            return false;
        }
        // Read back from the settings, so _tracks holds what the settings now hold rather than the
        // argument.
        _tracks = _settings.EditorTracks;
        return true;
    }

    void ChangeTracks(EditorTrackSet tracks, string note) {
        // Nothing is rebuilt when the save fails, so the rows keep matching the saved set.
        if (!SaveTracks(tracks)) return;
        BuildTracks();
        StatusText.Text = note;
    }

    // Renaming a header writes the name in the blank track's slot
    void RememberTrack(TrackKind kind, int index, string name) {
        // Grows the saved set one name at a time until the index fits, stopping at 8 names. With 2
        // saved names and index 4, three names are added to reach 5; with index 9 the loop stops
        // at 8 and the method returns. It also returns when the name already matches and tracks is
        // still the same object as _tracks. A failed save here only shows its status message.
        var tracks = _tracks!;
        while (tracks.Names(kind).Length <= index && tracks.Names(kind).Length < 8)
            tracks = tracks.Add(kind);
        if (index >= tracks.Names(kind).Length
            || (tracks.Names(kind)[index] == name && ReferenceEquals(tracks, _tracks)))
            return;
        SaveTracks(tracks.Rename(kind, index, name));
    }

    void AddTrackOf(TrackKind kind) {
        if (_edit is not { } edit) {
            // The label argument is read before ChangeTracks stores the new set, so it uses the
            // old count, which is the new track's index: with 2 names it labels index 2.
            ChangeTracks(_tracks!.Add(kind),
                "트랙을 더했습니다 · " + EditorTrackSet.Label(kind, _tracks!.Names(kind).Length));
            return;
        }
        // With a project, the track added by the edit is the last of its kind, and its name is
        // copied into the saved slot at that index.
        if (!RunEdit(new AddTrack(kind))) return;
        var tracks = edit.Project.TracksOf(kind);
        var made = tracks[tracks.Length - 1];
        RememberTrack(kind, tracks.Length - 1, made.Name);
    }

    void RemoveTrackAt(TrackKind kind, int index) {
        var label = EditorTrackSet.Label(kind, index);
        if (_edit is not { } edit) {
            ChangeTracks(_tracks!.Remove(kind, index), "트랙을 지웠습니다 · " + label);
            return;
        }
        var track = edit.Project.TrackAt(kind, index);
        if (track is null) return;
        // Confirmation is asked only when the track still holds clips; an empty track is removed
        // at once.
        if (track.Clips.Length > 0 && !AxMessage.Confirm(this,
                label + " · " + track.Name + " 트랙을 클립째 지울까요?",
                $"클립이 {track.Clips.Length}개 있습니다 · "
                    + $"{ShortcutFor("edit.undo")} 로 되돌릴 수 있습니다.", "지우기"))
            return;
        RunEdit(new RemoveTrack(track.Id));
    }

    void RenameTrackAt(TrackKind kind, int index, Track? track,
                       string text, TextBlock shown) {
        // For a project track the rename goes through an edit, and the name the project then
        // holds, not the typed text, is copied to the saved set.
        if (_edit is { } edit && track is not null) {
            if (RunEdit(new RenameTrack(track.Id, text))) {
                var renamed = edit.Project.FindTrack(track.Id);
                if (renamed is not null) RememberTrack(kind, index, renamed.Name);
            }
            return;
        }
        // With no project the header shows the name read back from the saved set, only after the
        // save succeeds.
        if (SaveTracks(_tracks!.Rename(kind, index, text)))
            shown.Text = _tracks!.Names(kind)[index];
    }

    void ShowTrackMenu(TrackKind? kind, int index, FrameworkElement anchor) {
        var menu = new ContextMenu {
            PlacementTarget = anchor,
            Placement = PlacementMode.MousePoint,
        };
        AddTrackItems(menu, kind, index);
        menu.IsOpen = true;
    }

    // One set of actions for the row list and the blank space below it.
    void AddTrackItems(ItemsControl menu, TrackKind? kind, int index) {
        var project = _edit?.Project;
        foreach (var (what, label) in TrackKinds.All.Select(k =>
                         (k, "Add " + TrackKinds.Get(k).BaseName + " Track"))) {
            var limit = project is null ? _tracks!.Names(what).Length
                                        : project.TracksOf(what).Length;
            menu.Items.Add(IconMenuItem(label, "Icon.Plus", null, enabled: limit < 8,
                () => AddTrackOf(what)));
        }
        if (kind is not { } of) return;
        var track = project?.TrackAt(of, index);
        if (index <= 0 && track is null) return;
        menu.Items.Add(new Separator());
        var name = EditorTrackSet.Label(of, index);
        if (track is not null)
            menu.Items.Add(IconMenuItem(track.Enabled ? "트랙 끄기   " + name : "트랙 켜기   " + name,
                "Icon.Eye", null, true, () => ToggleTrackAt(of, index, track)));
        if (index > 0)
            menu.Items.Add(IconMenuItem("Delete Track   " + name, "Icon.Trash", null, true,
                () => RemoveTrackAt(of, index), danger: true));
    }

    // Send the menu to the nearest track, or the anchor for a top-level blank space.
    void OnTrackStackRightClick(object sender, MouseButtonEventArgs e) {
        e.Handled = true;
        // A hit that is not a lane, such as space between rows, gets only the add items, with the
        // stack as anchor.
        var hit = TrackAt(e.GetPosition(TrackStack).Y);
        if (hit is ClipLane lane)
            ShowTrackMenu(lane.Kind, lane.TrackIndex, lane);
        else
            ShowTrackMenu(null, 0, TrackStack);
    }

    // The blank space below the rows. Rows handle their own right-click.
    void OnTimelineBlankRightClick(object sender, MouseButtonEventArgs e) {
        // A right-click already handled by a row is left alone, so only the blank area opens this
        // menu.
        if (e.Handled) return;
        e.Handled = true;
        ShowTrackMenu(null, 0, (FrameworkElement)sender);
    }

    void ShowDragGhost(ClipItem clip) {
        // Any ghost from an earlier drag is removed first, so at most one ghost exists. With no
        // adorner layer above the window content no ghost is shown.
        HideDragGhost();
        if (Content is not UIElement root) return;
        var layer = AdornerLayer.GetAdornerLayer(root);
        if (layer is null) return;
        _dragGhost = new DragGhost(root, clip.Thumbnail, clip.Name);
        layer.Add(_dragGhost);
        // Placed at once at the cursor, so it does not first appear at the layer's origin.
        FollowCursor();
    }

    void HideDragGhost() {
        if (_dragGhost is null) return;
        (VisualTreeHelper.GetParent(_dragGhost) as AdornerLayer)?.Remove(_dragGhost);
        _dragGhost = null;
    }

    void FollowCursor() {
        // The cursor's screen position is turned into coordinates of the window content.
        if (_dragGhost is null || Content is not UIElement root
            || !GetCursorPos(out var cursor)) return;
        try {
            _dragGhost.MoveTo(root.PointFromScreen(new System.Windows.Point(cursor.X, cursor.Y)));
        } catch (InvalidOperationException) {
            // DPI를 넘나들 때 가끔 나는 경계 오류. 유령은 다음 신호에 다시 온다.
        }
    }

    void MoveDragGhost(DragEventArgs e) {
        // During drag events the position comes from the event itself, relative to the window
        // content.
        if (_dragGhost is not null && Content is UIElement root)
            _dragGhost.MoveTo(e.GetPosition(root));
    }

    void InitViewer() {
        ViewerFrame.PreviewMouseWheel += OnViewerWheel;
        ViewerFrame.PreviewMouseDown += OnViewerMouseDown;
        ViewerFrame.PreviewMouseMove += OnViewerMouseMove;
        ViewerFrame.PreviewMouseUp += OnViewerMouseUp;
        // A lost capture ends the pan, so the hand cannot stay stuck.
        ViewerFrame.LostMouseCapture += (_, _) => EndViewerPan();
        // Offsets are clamped against the frame's size, so a resize must clamp again before the
        // view is reapplied.
        ViewerFrame.SizeChanged += (_, _) => { ClampView(); ApplyView(); ScheduleCanvas(); };
        PreviewKeyUp += OnViewerKeyUp;
        // Leaving the window disarms the hand, since its Space release may never arrive here.
        Deactivated += (_, _) => DisarmHand();
        UpdateViewerScaleText();
    }

    // Wheel on the monitor: wheel up closer, one step per notch.
    // The wheel has to stop here, or it scrolls the timeline behind it too.
    void OnViewerWheel(object sender, MouseWheelEventArgs e) {
        // With no project the wheel is not handled and goes on to what lies behind.
        if (_edit is null) return;
        e.Handled = true;
        // One notch up of 120 multiplies the zoom by 1.2 and one notch down divides by 1.2; finer
        // wheels give fractional powers.
        ZoomViewerAt(e.GetPosition(ViewerFrame), _viewZoom * Math.Pow(1.2, e.Delta / 120.0));
    }

    // Zoom and slide without touching Fit or the player.
    void ZoomViewerAt(Point at, double zoom) {
        // Zoom is kept between MinViewZoom and 16.
        zoom = Math.Clamp(zoom, MinViewZoom, 16);
        if (Math.Abs(zoom - 1) < 1.0 / 50) zoom = 1;     // close to fit is fit, so it is exact
        // The pixel under the cursor stays under the cursor through the change.
        var keepX = (at.X - _viewX) / _viewZoom;
        var keepY = (at.Y - _viewY) / _viewZoom;
        _viewZoom = zoom;
        // keepX is the picture coordinate under the cursor. At X 100 with offset 0 and zoom 1 to
        // 1.2, keepX is 100 and the new offset is 100 − 120 = −20, so that point stays at 100.
        _viewX = at.X - keepX * zoom;
        _viewY = at.Y - keepY * zoom;
        ClampView();
        ApplyView();
        ScheduleCanvas();
    }

    void FitViewer() {
        _viewZoom = 1;
        _viewX = _viewY = 0;
        ApplyView();
        ScheduleCanvas();
    }

    /// <summary>
    /// Clamps the current offsets against the frame's present size.
    /// </summary>
    void ClampView() {
        (_viewX, _viewY) = ClampedOffset(_viewX, _viewY, _viewZoom,
            ViewerFrame.ActualWidth, ViewerFrame.ActualHeight);
    }

    // One axis. Zoomed in past the monitor the picture slides within its own edges;
    // zoomed out the background may show, but at least part of the picture stays.
    // An offset that is not finite falls back to the centre.
    internal static (double X, double Y) ClampedOffset(double x, double y, double zoom,
                                                       double width, double height) {
        // Zoomed in, the offset runs from size − pic to 0 so no background shows: width 1000 at
        // zoom 2 gives −1000 to 0. Zoomed out, at least min(pic, ViewKeep) of the picture stays
        // inside the frame, and a non-finite offset is centred: width 1000 at zoom 0.5 centres at
        // 250.
        double Fit(double at, double size) {
            var pic = size * zoom;
            if (pic > size) return Math.Clamp(at, size - pic, 0);    // zoomed in: always full
            var keep = Math.Min(pic, ViewKeep);
            return Math.Clamp(double.IsFinite(at) ? at : (size - pic) / 2, keep - pic, size - keep);
        }
        return (Fit(x, width), Fit(y, height));
    }

    void ApplyView() {
        // Exact fit with no offset uses the identity transform; otherwise the stage is scaled by
        // the zoom and shifted by the offsets.
        ViewerStage.RenderTransform = _viewZoom == 1 && _viewX == 0 && _viewY == 0
            ? System.Windows.Media.Transform.Identity
            : new MatrixTransform(_viewZoom, 0, 0, _viewZoom, _viewX, _viewY);
        UpdateViewerScaleText();
    }

    void OnViewerMouseDown(object sender, MouseButtonEventArgs e) {
        var isPan = e.ChangedButton == MouseButton.Middle;
        // 맞춤보기 is the middle button's double click.
        if (isPan && e.ClickCount >= 2) {
            e.Handled = true;
            FitViewer();
            return;
        }
        // A pan starts on the middle button, or on the left button while the Space hand is armed.
        if (!isPan && !(_handArmed && e.ChangedButton == MouseButton.Left)) return;
        e.Handled = true;
        // Marking the hand used keeps the Space release from starting playback.
        if (_handArmed) _handUsed = true;
        _panFrom = e.GetPosition(ViewerFrame);
        _panStart = (_viewX, _viewY);
        Mouse.OverrideCursor = Cursors.SizeAll;
        // Capture keeps move and up events coming while the pointer leaves the frame.
        ViewerFrame.CaptureMouse();
    }

    void OnViewerMouseMove(object sender, MouseEventArgs e) {
        if (_panFrom is not { } from) return;
        var to = e.GetPosition(ViewerFrame);
        // The offset is the start offset plus how far the pointer has moved since the press.
        _viewX = _panStart.X + to.X - from.X;
        _viewY = _panStart.Y + to.Y - from.Y;
        ClampView();
        ApplyView();
        e.Handled = true;
    }

    void OnViewerMouseUp(object sender, MouseButtonEventArgs e) {
        if (_panFrom is null) return;
        e.Handled = true;
        // Releasing capture raises LostMouseCapture, which calls EndViewerPan again; the null
        // check there makes that second call do nothing.
        ViewerFrame.ReleaseMouseCapture();
        EndViewerPan();
    }

    void EndViewerPan() {
        if (_panFrom is null) return;
        _panFrom = null;
        // While Space is still held the cursor goes back to the hand rather than the default.
        Mouse.OverrideCursor = _handArmed ? Cursors.Hand : null;
    }

    // Space held over the monitor is the pan-hand. Released without a drag,
    // it plays as Space does elsewhere.
    bool ViewerHandDown(KeyEventArgs e) {
        // Arms only when Space is the play shortcut and the pointer is over the monitor; returns
        // true when the key is taken as the hand. Key repeats while held leave the armed state and
        // the used flag as they are.
        if (e.Key != Key.Space || !IsShortcut("edit.play", e)
            || !ViewerFrame.IsMouseOver) return false;
        if (!_handArmed) {
            _handArmed = true;
            _handUsed = false;
            if (_panFrom is null) Mouse.OverrideCursor = Cursors.Hand;
        }
        return true;
    }

    void OnViewerKeyUp(object sender, KeyEventArgs e) {
        if (e.Key != Key.Space || !_handArmed) return;
        var used = _handUsed;
        DisarmHand();
        e.Handled = true;      // the toolbar button must not also play
        // A pan while held keeps Space a hand; a clean tap over the monitor is a playback.
        if (!used) OnPlayClick(this, new RoutedEventArgs());
    }

    void DisarmHand() {
        if (!_handArmed) return;
        _handArmed = false;
        // During a pan the cursor is left as it is; EndViewerPan clears it when the pan ends.
        if (_panFrom is null) Mouse.OverrideCursor = null;
    }

    // How many device pixels the picture now spans horizontally.
    double ShownPixels(SequenceSettings sequence) {
        // The picture fits by width or by height, whichever is smaller. A 800×600 frame with a
        // 1920×1080 sequence gives min(800, 1066.7) = 800, then ×1.5 at 150% DPI and × the zoom.
        var w = ViewerFrame.ActualWidth;
        var h = ViewerFrame.ActualHeight;
        if (w <= 0 || h <= 0 || sequence.Width <= 0 || sequence.Height <= 0) return 0;
        return Math.Min(w, h * sequence.Width / sequence.Height)
             * VisualTreeHelper.GetDpi(this).DpiScaleX * _viewZoom;
    }

    // The preview divisor for what the monitor now shows.
    int PreviewDivisor(SequenceSettings sequence)
        => PreviewResolutions.DivisorFor(_settings.PreviewResolution,
                                          sequence.Width, ShownPixels(sequence));

    /// <summary>
    /// Debounces the canvas sync: the timer is made once, and each call restarts it, so the sync
    /// runs 350 ms after the last change only.
    /// </summary>
    void ScheduleCanvas() {
        if (_canvasTimer is null) {
            _canvasTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _canvasTimer.Tick += (_, _) => { _canvasTimer.Stop(); SyncPreviewCanvas(); };
        }
        _canvasTimer.Stop();     // restart on any further change
        _canvasTimer.Start();
    }

    void SetPreviewResolution(string id) {
        try {
            _settings.SetPreviewResolution(id);
        } catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException) {
            // Not saved; the choice still applies for this run.
        }
        // The canvas syncs at once here, with no wait, even when the choice was not saved.
        SyncPreviewCanvas();
        StatusText.Text = "미리보기 해상도 · " + ViewerResolutionText();
    }

    // The resolution part of the scale text; Auto names the divisor it picked.
    string ViewerResolutionText() {
        var id = _settings.PreviewResolution;
        // Auto with a project names the divisor it would pick for the monitor as it is now.
        if (id == "auto" && _edit is { } edit)
            return "Auto · " + PreviewResolutions.LabelOfDivisor(
                PreviewDivisor(edit.Project.Sequence));
        return PreviewResolutions.LabelOf(id);
    }

    string ViewerZoomText() {
        // At exact fit, or with no usable sequence, the fit label is shown instead of a percent.
        if (_viewZoom == 1 || _edit is not { } edit || edit.Project.Sequence.Width <= 0)
            return "맞춤";
        // The percent compares device pixels shown with the sequence's width, scaled by TreeMin.
        var percent = ShownPixels(edit.Project.Sequence) / edit.Project.Sequence.Width
                    * TreeMin;
        return $"{percent:0}%";
    }

    void UpdateViewerScaleText() {
        if (ViewerScaleText is null) return;
        ViewerScaleText.Text = ViewerZoomText() + " · " + ViewerResolutionText();
    }

    // The monitor's scale menu: fit, the common steps about the centre,
    // and the preview resolutions.
    void OnViewerScaleClick(object sender, RoutedEventArgs e) {
        var menu = new ContextMenu { PlacementTarget = ViewerScaleButton,
                                     Placement = PlacementMode.Top };
        var center = new Point(ViewerFrame.ActualWidth / 2, ViewerFrame.ActualHeight / 2);
        Item("맞춤 · 두 번 누르기(가운데 단추)", FitViewer, _viewZoom == 1, true);
        if (_edit is { } view && view.Project.Sequence.Width > 0) {
            var sequence = view.Project.Sequence;
            // Device pixels the picture spans at fit.
            var shown = ShownPixels(sequence) / _viewZoom;
            foreach (var percent in new[] { 25, 50, 100, 200, 400 }) {
                // Each step's zoom is the multiple of the fit span that shows the sequence at that
                // percent; with no span it falls back to 1.
                var zoom = shown > 0 ? sequence.Width * percent / TreeMin / shown : 1.0;
                Item($"{percent}%{(percent == 100 ? " · 원본 화소" : "")}",
                    () => ZoomViewerAt(center, zoom), false,
                    zoom >= MinViewZoom && zoom <= 16 && Math.Abs(zoom - 1) >= 1.0 / 50);
            }
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "미리보기 해상도", IsEnabled = false });
        foreach (var (id, name, divisor) in PreviewResolutions.All) {
            var sequence = _edit?.Project.Sequence;
            // A fixed divisor lists the canvas width it gives; Auto, or no project, lists no size.
            var canvas = sequence is null || divisor <= 0 ? null
                       : (ValueTuple<int, int>?)PreviewResolutions
                           .CanvasFor(sequence.Width, sequence.Height, divisor);
            var note = id == "auto" ? "보이는 만큼만" : canvas is { } c ? $"{c.Item1} 폭" : "";
            Item(name + (note.Length > 0 ? " · " + note : ""),
                () => SetPreviewResolution(id), _settings.PreviewResolution == id, true);
        }
        menu.IsOpen = true;

        void Item(string name, Action run, bool current, bool enabled)
        {
            // The check mark marks the item matching the current state.
            var item = new MenuItem { Header = name, IsEnabled = enabled, IsChecked = current };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
    }

    // Times to decibels: ×2 is +6.02 dB.
    internal static double DbOfTimes(double times)
        => Math.Round(20 * Math.Log10(times), 2);

    // A typed amplification of 1 to 10 times: "2.5", "×2.5", "2.5x" or "2.5배".
    internal static double? ParseTimes(string text) {
        // Every marker is stripped wherever it appears, and the number is read with the invariant
        // culture, so "×2.5" and "2.5배" both give 2.5 and a comma decimal is not read as one.
        // Null, unparsable, non-finite or out-of-range text gives null; 1 and 10 are accepted.
        var t = (text ?? "").Trim()
            .Replace("배", "").Replace("×", "").Replace("x", "").Replace("X", "").Trim();
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            && double.IsFinite(v) && v >= 1 && v <= 10 ? v : null;
    }

    /// <summary>
    /// True when the peak, raised by the gain, passes full scale: a peak of 0.6 at +6.02 dB becomes
    /// about 1.2, so it clips.
    /// </summary>
    internal static bool ClipsAt(float peak, double db)
        => peak * Math.Pow(10, db / 20) > 1;

    void OnLaneVolume(object? sender, ClipVolumeEventArgs e) {
        // Each phase of the drag goes through Gesture with the current decibel value.
        Gesture(e.Phase, () => new SetVolume(e.ClipId, e.Db));
        // Raising the volume can push a clip past full scale; warn once,
        // on the release, not on every step of the drag.
        if (e.Phase == GesturePhase.End) WarnClipping(new[] { e.ClipId });
    }

    // The volume items of a context menu for the given audio clips.
    void AddVolumeItems(ItemsControl menu, IReadOnlyList<string> audioIds) {
        // An empty id list adds nothing, not even the closing separator.
        if (audioIds.Count == 0) return;
        menu.Items.Add(IconMenuItem("볼륨 2배 · +6 dB", null, null, true,
            () => SetVolumes(audioIds, DbOfTimes(2))));
        menu.Items.Add(IconMenuItem("볼륨 4배 · +12 dB", null, null, true,
            () => SetVolumes(audioIds, DbOfTimes(4))));
        menu.Items.Add(IconMenuItem("볼륨 직접 입력 · 1 ~ 10배…", null, null, true,
            () => AskVolume(audioIds)));
        menu.Items.Add(IconMenuItem("볼륨 원래대로 · 0 dB", null, null, true,
            () => SetVolumes(audioIds, 0)));
        menu.Items.Add(new Separator());
    }
}
