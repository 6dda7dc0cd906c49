/*
 * Routes files sent to the window into the editor, either opening a project, starting one from
 * videos or images, or appending media to the timeline. Requests that arrive while the window is
 * busy are held in pending fields and replayed by a background timer once it is idle. The title
 * bar is custom-drawn: it handles drag, double-click, maximize and a shaded mode that collapses
 * the window to its top bar. Exporting only the sound renders through ffmpeg to a temporary file
 * that is renamed when done. The timeline part keeps zoom, scroll bars, middle-button panning,
 * per-kind lane heights and the select, blade, snap and link tools in step across all lanes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using AX.Editing;
using AX.Media;
using AX.Ui;
using Microsoft.Win32;

namespace EVRARO
{
    public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
    {
        /// <summary>
        /// Picks one of four routes for the sent paths. A single existing project file is opened as
        /// is. Images alone, with no project open, open the first image and append the rest. With
        /// no project, videos start a new project. With a project open, every insertable file is
        /// appended.
        /// </summary>
        private async Task LoadSentAsync(IReadOnlyList<string> paths)
        {
            IMediaHost host = this;
            if (paths != null && paths.Count == 1)
            {
                var single = paths[0];
                if (MediaFolders.IsProject(single) && File.Exists(single))
                {
                    await host.OpenAsync(single);
                    return;
                }
            }
            // Only files that still exist on disk are kept, so a path deleted since it was sent is
            // silently dropped.
            var videos = paths.Where(p => MediaFolders.IsVideo(p) && File.Exists(p)).ToList();
            var pictures = paths.Where(p => MediaFolders.IsImage(p) && File.Exists(p)).ToList();
            // For example, with no project open and paths [a.png, b.jpg], a.png is opened and
            // b.jpg is appended to it. Any video in the list sends the call to the video route
            // instead, and the pictures are then ignored.
            if (!host.HasProject && videos.Count == 0 && pictures.Count > 0)
            {
                await host.OpenAsync(pictures[0]);
                pictures.RemoveAt(0);
                foreach (var picture in pictures)
                {
                    // Checked before each append, so a busy state or a close request stops the
                    // loop and the remaining pictures are dropped rather than queued.
                    if (_busy || _closeRequested) return;
                    await host.AppendAsync(picture);
                }
                return;
            }
            // Without a project only videos qualify, so sound or image files mixed with videos are
            // left out of a new project.
            var insertable = host.HasProject ? paths.Where(p => InsertMedia.CanInsert(p) && File.Exists(p)).ToList() : videos;
            if (insertable.Count == 0)
            {
                // The message depends on whether any path is insertable at all, without checking
                // that it exists. A sound file sent with no project open therefore gets the first
                // message rather than the generic one.
                Notify(paths.Any(InsertMedia.CanInsert) ? "소리는 영상 · 그림을 연 뒤 타임라인에 넣습니다" : "편집에 실을 영상이 없습니다(mp4 · mkv · mov · 프로젝트 하나)");
                return;
            }
            if (!host.HasProject)
            {
                // All videos go into the new project in one call instead of being appended one by
                // one.
                await host.NewProjectAsync(videos);
                return;
            }
            foreach (var path in insertable)
            {
                if (_busy || _closeRequested) return;
                await host.AppendAsync(path);
            }
            // Reached only when the loop ran to the end. It names the file when a single item was
            // appended and gives the count otherwise.
            Notify(insertable.Count == 1 ? "타임라인 맨 뒤에 붙였습니다 · " + System.IO.Path.GetFileName(insertable[0]) : $"타임라인 맨 뒤에 {insertable.Count}개를 붙였습니다");
        }

        /// <summary>
        /// Only one timer exists at a time. On each tick it does nothing while busy and tries again
        /// on the next tick. When idle, it takes and clears both pending fields before stopping
        /// itself, so a request that arrives during the replay starts a fresh timer. A close
        /// request discards whatever is pending.
        /// </summary>
        private void WaitForIdle()
        {
            if (_pendingTimer != null) return;
            _pendingTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(DragSeenMilliseconds), DispatcherPriority.Background, (_, _) =>
            {
                if (_closeRequested)
                {
                    _pendingSend = null;
                    _pendingOpen = null;
                    CancelPendingTimer();
                    return;
                }
                if (_busy) return;
                var paths = _pendingSend;
                var open = _pendingOpen;
                _pendingSend = null;
                _pendingOpen = null;
                CancelPendingTimer();
                if (paths != null || open != null) Fire(RunPendingAsync(paths, open), "맡아 둔 것을 열지 못했습니다");
            }, Dispatcher);
            _pendingTimer.Start();
        }

        /// <summary>
        /// Sent paths load before the pending tool open, and the open is skipped if loading left
        /// the window busy or closing.
        /// </summary>
        private async Task RunPendingAsync(IReadOnlyList<string> paths, PendingOpen open)
        {
            if (paths != null) await LoadSentAsync(paths);
            if (open != null && !_busy && !_closeRequested)
                await OpenFromToolAsync(open.File, open.At, null, open.Note);
        }

        public bool IsShaded => _shaded;

        private void ToggleShade()
        {
            if (_shaded) Unshade();
            else Shade();
        }

        /// <summary>
        /// Only works on a loaded window in the normal state. The size, minimum sizes and resize
        /// mode are saved first so that Unshade can put them back.
        /// </summary>
        private void Shade()
        {
            if (!IsLoaded || WindowState != WindowState.Normal) return;
            _shaded = true;
            _shadeHeight = ActualHeight;
            _shadeMinHeight = MinHeight;
            _shadeWidth = ActualWidth;
            _shadeMinWidth = MinWidth;
            _shadeResize = ResizeMode;
            SetContentVisible(false);
            ResizeMode = ResizeMode.NoResize;
            MinWidth = 0;
            MinHeight = 0;
            // Limits are lifted so that SizeToContent can shrink the window to the collapsed top
            // bar without being held at the old minimum.
            MaxWidth = MaxHeight = double.PositiveInfinity;
            // Lets the window size itself to the remaining top bar. UpdateLayout makes ActualWidth
            // and ActualHeight report that size before manual sizing returns.
            SizeToContent = SizeToContent.WidthAndHeight;
            UpdateLayout();
            var width = ActualWidth;
            var height = ActualHeight;
            SizeToContent = SizeToContent.Manual;
            // Setting minimum, maximum and size to the same value pins the shaded window so it
            // cannot be stretched.
            MinWidth = MaxWidth = Width = width;
            MinHeight = MaxHeight = Height = height;
        }

        /// <summary>
        /// The maximum sizes are reset before the saved minimums and sizes are applied, so the
        /// pinned shaded maximum cannot clamp the restored width and height.
        /// </summary>
        private void Unshade()
        {
            _shaded = false;
            MaxWidth = MaxHeight = double.PositiveInfinity;
            MinWidth = _shadeMinWidth;
            Width = _shadeWidth;
            MinHeight = _shadeMinHeight;
            Height = _shadeHeight;
            ResizeMode = _shadeResize;
            SetContentVisible(true);
        }

        /// <summary>
        /// Switches between the full layout and a top-bar-only layout. The three root rows are
        /// title, body and status bar. When hidden, the title row sizes to its content and the
        /// other two rows shrink to zero.
        /// </summary>
        private void SetContentVisible(bool visible)
        {
            Body.Visibility = StatusBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            TitleRest.Visibility = TopBarTools.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            ShadePill.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            TopBarPad.Margin = visible ? TitleBarSize.Inset : new Thickness(0);
            PinTopBarWidth();
            TopBar.BorderThickness = visible ? new Thickness(0, 0, 0, 1) : new Thickness(0);
            var rows = RootRows.RowDefinitions;
            rows[0].Height = visible ? TitleBarSize.Row : GridLength.Auto;
            rows[1].Height = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            rows[2].Height = visible ? new GridLength(22) : new GridLength(0);
        }

        /// <summary>
        /// Runs in the preview phase so the title bar sees presses before its children handle them.
        /// Presses on buttons, lists, sliders or text boxes inside the bar are left alone.
        /// </summary>
        private void OnWindowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!TopBar.IsMouseOver) return;
            if (e.OriginalSource is DependencyObject source && IsControl(source)) return;
            // A double-click first restores a maximized window. Only a normal window toggles
            // shading.
            if (IsTitleDoubleClick(e))
            {
                e.Handled = true;
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    return;
                }
                ToggleShade();
                return;
            }
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (WindowState == WindowState.Maximized) RestoreUnderCursor(e);
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down, and that case is ignored.
                DragMove();
                e.Handled = true;
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Keeps the cursor at the same relative spot on the title bar while a maximized window is
        /// restored for dragging. For example, a press at x=960 on a 1920-wide window gives a ratio
        /// of 0.5. After restoring to 1000 wide, Left is the cursor's screen X minus 500, so the
        /// cursor stays mid-bar. Screen coordinates are divided by the DPI scale to turn device
        /// pixels into window units.
        /// </summary>
        private void RestoreUnderCursor(MouseButtonEventArgs e)
        {
            var point = e.GetPosition(this);
            var ratio = ActualWidth > 0 ? point.X / ActualWidth : 0.5;
            var screen = PointToScreen(point);
            var dpi = VisualTreeHelper.GetDpi(this);
            WindowState = WindowState.Normal;
            UpdateLayout();
            Left = screen.X / dpi.DpiScaleX - ActualWidth * ratio;
            Top = screen.Y / dpi.DpiScaleY - point.Y;
        }

        private static bool IsControl(DependencyObject node)
        {
            // Walks up the visual tree from the clicked element. Any ancestor that is a button,
            // selector, slider or text box counts as a control.
            for (var current = node; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ButtonBase or Selector or Slider or TextBox) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts as a double-click when the press falls within the system double-click interval
        /// and under 8 units from the last press on both axes. After a double-click the last time
        /// is reset to MinValue, so a third quick press starts a new pair instead of counting as
        /// another double-click.
        /// </summary>
        private bool IsTitleDoubleClick(MouseButtonEventArgs e)
        {
            var point = e.GetPosition(this);
            var now = DateTime.UtcNow;
            var isDouble = (now - _lastTitleClick).TotalMilliseconds <= DoubleClickMs
                           && Math.Abs(point.X - _lastTitlePoint.X) < 8
                           && Math.Abs(point.Y - _lastTitlePoint.Y) < 8;
            _lastTitleClick = isDouble ? DateTime.MinValue : now;
            _lastTitlePoint = point;
            return isDouble;
        }

        /// <summary>
        /// Read on every use from the Win32 double-click time, so it follows changes to the system
        /// setting.
        /// </summary>
        private static int DoubleClickMs => GetDoubleClickTime();

        private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void OnWindowCloseClick(object sender, RoutedEventArgs e) => Fire(QuitAsync(), "끝내지 못했습니다");

        private void OnMaximizeClick(object sender, RoutedEventArgs e)
        {
            // Maximizing is ignored while shaded, because the pinned size would fight the
            // maximized state.
            if (_shaded) return;
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// The null check covers calls made before the template part exists. If the resource is
        /// missing, the current glyph stays.
        /// </summary>
        private void UpdateMaximizeGlyph()
        {
            if (MaximizeGlyph == null) return;
            var key = WindowState == WindowState.Maximized ? "Icon.Restore" : "Icon.Maximize";
            if (TryFindResource(key) is Geometry glyph) MaximizeGlyph.Data = glyph;
        }

        public void Notify(string text) => StatusText.Text = text;

        private async Task ExportSoundAsync()
        {
            // Needs an open edit and no running work.
            if (_busy || _closeRequested || _edit is not { } edit) return;
            FlushCaptions();
            var project = edit.Project;
            // When the checkbox is unchecked or indeterminate, the range comes from the project's
            // own export range instead of the whole project.
            var (exportStart, exportEnd) = ProjectQueries.ExportRange(project, ExportWhole.IsChecked ?? false);
            if (exportEnd <= exportStart)
            {
                StatusText.Text = "내보낼 구간이 너무 짧습니다";
                return;
            }
            // Refuses to export if any source used in the range is offline. Each missing source is
            // listed by name, or by id when it has no name.
            var missing = RenderCompiler.OfflineSources(project, exportStart, exportEnd);
            if (missing.Count > 0)
            {
                StatusText.Text = $"원본 {missing.Count}개를 찾지 못해 내보내지 않았습니다 · " + string.Join(", ",
                    missing.Select(s => string.IsNullOrEmpty(s.Name) ? s.Id : s.Name));
                return;
            }
            string output;
            // Naming failures, including running out of the 999 numbers, are shown in the status
            // bar before any work starts.
            try { output = NextSoundPath(ExportNameOf(edit)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            { StatusText.Text = "소리 저장 실패 · " + error.Message; return; }
            // Compiles the range at the sequence size with the program included. Only the audio
            // from this job is encoded below.
            var job = RenderCompiler.Instance.Compile(new RenderRequest(
                project, exportStart, exportEnd, RenderPurpose.Preview,
                project.Sequence.Width, project.Sequence.Height,
                FinalOnly: false, IncludeProgram: true));
            // No audio label or no inputs means there is nothing to encode. The compile's temp
            // files are deleted here because the finally block further down is never reached on
            // this path.
            if (job.AudioLabel == null || job.Inputs.Count == 0)
            {
                foreach (var cleanup in job.TempFiles) TryDeleteFile(cleanup);
                StatusText.Text = "이 구간에는 내보낼 소리가 없습니다";
                return;
            }
            // For example, clip_trim01_sound.m4a is first written as
            // clip_trim01_sound.partial.m4a. The final name appears only after the rename, so a
            // failed or cancelled run never leaves a file under it.
            var temp = System.IO.Path.ChangeExtension(output, "partial.m4a");
            // A filter graph longer than 8000 characters gets a script file path next to the
            // output. Otherwise the path is null.
            var script = job.FilterGraph.Length > 8000 ? System.IO.Path.ChangeExtension(output, "partial.graph.txt") : null;
            var cancel = BeginExport();
            // Released in the finally block, together with the export cancel handle.
            var savingMark = AppBusy.Enter("Saving");
            StatusText.Text = "소리만 저장 중…";
            try
            {
                var encoding = new ExportEncoding(EncodeArguments.ProfileOf(project), "mp4", false, false);
                var arguments = EncodeArguments.Encode(job, project, 0, 0, encoding, temp, script, keepTimestamps: true);
                await MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromHours(2), cancel.Token, arguments.ToArray());
                // Probes the finished temp file before the rename. If the probe throws, the
                // general catch deletes the temp file and no output appears.
                await MediaTools.DurationAsync(temp);
                File.Move(temp, output);
                RefreshRecent();
                SelectClip(output);
                StatusText.Text = "소리 저장 완료 · " + output;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            { TryDeleteFile(temp); StatusText.Text = "내보내기를 멈췄습니다 · 소리 파일은 만들지 않았습니다"; }
            catch (Exception error) { TryDeleteFile(temp); Report("소리 저장 실패", error); }
            finally
            {
                foreach (var cleanup in job.TempFiles) TryDeleteFile(cleanup);
                if (script != null) TryDeleteFile(script);
                // EndExport is told whether the output file now exists, which is true only after a
                // successful rename.
                EndExport(cancel, File.Exists(output));
                savingMark.Dispose();
            }
        }

        /// <summary>
        /// Strips an existing _trimNN suffix, with or without _nosound or _sound, so exports do not
        /// pile up suffixes. For example, interview_trim03_nosound.mp4 becomes the stem interview,
        /// and the first free name is interview_trim01_sound.m4a. The format 00 pads numbers below
        /// 10. A number is skipped when either its final file or its partial file exists.
        /// </summary>
        private string NextSoundPath(string source)
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(source);
            var interval = Regex.Match(stem, @"^(.+)_trim\d+(_nosound|_sound)?$");
            if (interval.Success) stem = interval.Groups[1].Value;
            for (var n = 1; n <= 999; n++)
            {
                var candidate = System.IO.Path.Combine(OutputDirectory, $"{stem}_trim{n:00}_sound.m4a");
                if (!File.Exists(candidate) && !File.Exists(System.IO.Path.ChangeExtension(candidate, "partial.m4a")))
                    return candidate;
            }
            throw new IOException("소리 저장 이름이 999개를 넘었습니다. 기존 파일을 정리하세요.");
        }

        private static void TryDeleteFile(string path)
        {
            // Delete failures from locks or permissions are swallowed, so cleanup never replaces
            // the real result or error.
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Never below 40. Since the content width is viewport × zoom, the upper limit allows 16
        /// units per frame plus a 32-unit inset. For example, 600 s at 30 fps in a 1000-wide
        /// viewport gives (288000 + 32) / 1000 ≈ 288. A 60 s clip gives about 28.8, so the limit
        /// stays at 40.
        /// </summary>
        public static double TimelineMaxZoom(double seconds, double fps, double viewport)
        {
            if (viewport <= 0 || seconds <= 0 || fps <= 0) return 40.0;
            return Math.Max(40.0, (16.0 * fps * seconds + 32) / viewport);
        }

        /// <summary>
        /// Keeps units per second constant when the duration changes. The plot width (viewport ×
        /// zoom − 32) is scaled by new over old seconds, the inset is added back, and the total is
        /// divided by the viewport. For example, viewport 1000, zoom 2, 100 s growing to 200 s
        /// gives (1968 × 2 + 32) / 1000 = 3.968.
        /// </summary>
        private void KeepTimelineScale(double oldSeconds, double newSeconds)
        {
            var viewport = TrackScroller.ViewportWidth;
            if (viewport <= 0 || oldSeconds <= 0 || newSeconds <= 0) return;
            const double plotInset = 32;
            var zoom = Math.Clamp(((Math.Max(1, viewport * _zoom - plotInset)) / oldSeconds * newSeconds + plotInset) / viewport,
                MinZoom, MaxZoom);
            if (Math.Abs(zoom - _zoom) < 1e-9) return;
            _zoom = zoom;
            LayOutTracks();
        }

        private void LayOutTracks()
        {
            var viewport = TrackScroller.ViewportWidth;
            if (viewport <= 0) return;
            // The content is never narrower than the viewport. Below zoom 1, the axis width
            // shrinks instead, so the timeline is drawn in part of the view. At zoom 1 and above
            // it is NaN.
            var width = Math.Max(viewport, viewport * _zoom);
            TrackStack.Width = width;
            Ruler.Width = width;
            var axis = _zoom < 1 ? viewport * _zoom : double.NaN;
            Ruler.AxisWidth = axis;
            foreach (var lane in _lanes) lane.AxisWidth = axis;
            SyncTrackBars();
        }

        private void FitTimeline()
        {
            _zoom = 1;
            LayOutTracks();
            TrackScroller.ScrollToHorizontalOffset(0);
        }

        /// <summary>
        /// The ruler and track heads follow the scroller through translate transforms. A change in
        /// viewport width needs a full relayout, because the content width depends on it.
        /// </summary>
        private void OnTracksScrolled(object sender, ScrollChangedEventArgs e)
        {
            RulerShift.X = -TrackScroller.HorizontalOffset;
            HeadShift.Y = -TrackScroller.VerticalOffset;
            if (e.ViewportWidthChange != 0) LayOutTracks();
            else SyncTrackBars();
        }

        /// <summary>
        /// Mirrors the scroller onto the separate scroll bars. A bar is disabled when less than
        /// half a unit can be scrolled.
        /// </summary>
        private void SyncTrackBars()
        {
            TrackHBar.Maximum = Math.Max(0, TrackScroller.ScrollableWidth);
            TrackHBar.ViewportSize = TrackScroller.ViewportWidth;
            TrackHBar.Value = TrackScroller.HorizontalOffset;
            TrackHBar.IsEnabled = TrackScroller.ScrollableWidth > 0.5;
            TrackVBar.Maximum = Math.Max(0, TrackScroller.ScrollableHeight);
            TrackVBar.ViewportSize = TrackScroller.ViewportHeight;
            TrackVBar.Value = TrackScroller.VerticalOffset;
            TrackVBar.IsEnabled = TrackScroller.ScrollableHeight > 0.5;
        }

        /// <summary>
        /// The playhead maximum is used as the length in seconds and the rate value as frames per
        /// second.
        /// </summary>
        private double MaxZoom => TimelineMaxZoom(Playhead.Maximum, Rate.Value, TrackScroller.ViewportWidth);

        /// <summary>
        /// Keeps the point under the anchor fixed while zooming. For example, offset 500, anchor
        /// 200 and width 2000 give focus 0.35. After zooming to width 2500, the scroll goes to 875
        /// − 200 = 675. UpdateLayout must run before scrolling, otherwise the offset would be
        /// clamped to the old extent.
        /// </summary>
        private void ZoomTimeline(double factor, double? anchor = null)
        {
            var viewport = TrackScroller.ViewportWidth;
            if (viewport <= 0) return;
            var zoom = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
            if (Math.Abs(zoom - _zoom) < 0.0001) return;
            var centre = anchor ?? viewport / 2;
            var focus = (TrackScroller.HorizontalOffset + centre) / Math.Max(1, TrackStack.Width);
            _zoom = zoom;
            LayOutTracks();
            TrackScroller.UpdateLayout();
            TrackScroller.ScrollToHorizontalOffset(focus * TrackStack.Width - centre);
            SyncTrackBars();
            // A zoom within MinZoom of 1 is reported as the full view.
            StatusText.Text = Math.Abs(_zoom - 1) < MinZoom ? "타임라인 · 전체 보기" :
                              _zoom < 1 ? $"타임라인 · {_zoom:0.##}배 축소" : $"타임라인 · {_zoom:0.#}배 확대";
        }

        private void OnTrackBarScroll(object sender, ScrollEventArgs e)
        {
            if (sender == TrackHBar) TrackScroller.ScrollToHorizontalOffset(TrackHBar.Value);
            else TrackScroller.ScrollToVerticalOffset(TrackVBar.Value);
        }

        private void OnTracksWheel(object sender, MouseWheelEventArgs e)
        {
            // Marks the wheel event handled first, so neither branch lets the outer panel scroll.
            e.Handled = true;   // 바깥의 패널 스크롤로 넘기지 않는다.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // 높이는 그 위에서 굴릴 때만 바뀐다.
                var under = LaneUnder(e);
                if (under is { Kind: TrackKind.Video or TrackKind.Audio })
                    ResizeLanes(under.Kind, e.Delta > 0 ? 8 : -8);
                return;
            }
            // The factors 1.25 and 0.8 multiply to 1, so one notch in and one notch out return to
            // the same zoom, unless clamping changed it.
            ZoomTimeline(e.Delta > 0 ? 1.25 : 0.8, e.GetPosition(TrackScroller).X);
        }

        /// <summary>
        /// A lane and its head share the same index. A lane matches when the pointer is within its
        /// height or its head is hovered.
        /// </summary>
        private ClipLane? LaneUnder(MouseEventArgs e)
        {
            for (var i = 0; i < _lanes.Count; i++)
            {
                var lane = _lanes[i];
                var y = e.GetPosition(lane).Y;
                if (y >= 0 && y < lane.ActualHeight) return lane;
                if (i < TrackHeads.Children.Count && TrackHeads.Children[i] is FrameworkElement head && head.IsMouseOver)
                    return lane;
            }
            return null;
        }

        private void ResizeLanes(TrackKind kind, double delta)
        {
            // Clamped between 40 and the larger of LaneMaxHeight and the kind's default height.
            // The height is stored per kind, so every lane of that kind and its head change
            // together.
            var height = Math.Clamp(LaneHeight(kind) + delta, 40, Math.Max(LaneMaxHeight, ClipLane.HeightOf(kind)));
            if (Math.Abs(height - LaneHeight(kind)) < 0.5) return;
            _laneHeights[kind] = height;
            for (var i = 0; i < _lanes.Count; i++)
            {
                if (_lanes[i].Kind != kind) continue;
                _lanes[i].Height = height;
                if (i < TrackHeads.Children.Count && TrackHeads.Children[i] is FrameworkElement head)
                    head.Height = height;
            }
            StatusText.Text = $"{(kind == TrackKind.Video ? "영상" : "소리")} 트랙 높이 · {height:0}";
        }

        /// <summary>
        /// Kinds never resized fall back to ClipLane's default height.
        /// </summary>
        private double LaneHeight(TrackKind kind) =>
            _laneHeights.TryGetValue(kind, out var height) ? height : ClipLane.HeightOf(kind);

        /// <summary>
        /// Middle-button drag pans both axes. Capturing the mouse keeps moves coming when the
        /// pointer leaves the frame. The start offsets are saved so that each move is measured from
        /// the press.
        /// </summary>
        private void OnTimelinePanDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle) return;
            e.Handled = true;
            _timelinePanFrom = e.GetPosition(TimelineFrame);
            _timelinePanX = TrackScroller.HorizontalOffset;
            _timelinePanY = TrackScroller.VerticalOffset;
            TimelineFrame.CaptureMouse();
            TimelineFrame.Cursor = Cursors.ScrollAll;
        }

        private void OnTimelinePanMove(object sender, MouseEventArgs e)
        {
            if (_timelinePanFrom is not { } from) return;
            // Ends the pan if the middle button was released without an up event reaching this
            // frame.
            if (e.MiddleButton != MouseButtonState.Pressed) { EndTimelinePan(); return; }
            e.Handled = true;
            // The offset is absolute from the press, not incremental, so dragging right by 100
            // scrolls left by 100 from the starting offset.
            var moved = e.GetPosition(TimelineFrame) - from;
            TrackScroller.ScrollToHorizontalOffset(_timelinePanX - moved.X);
            TrackScroller.ScrollToVerticalOffset(_timelinePanY - moved.Y);
        }

        private void OnTimelinePanUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle || _timelinePanFrom == null) return;
            e.Handled = true;
            EndTimelinePan();
        }

        /// <summary>
        /// Lost capture, for example from a focus change, also ends the pan so the cursor does not
        /// stay stuck.
        /// </summary>
        private void OnTimelinePanLost(object sender, MouseEventArgs e)
        {
            if (_timelinePanFrom != null) EndTimelinePan();
        }

        private void EndTimelinePan()
        {
            if (_timelinePanFrom == null) return;
            _timelinePanFrom = null;
            TimelineFrame.ReleaseMouseCapture();
            TimelineFrame.Cursor = null;
        }

        private void InitTools()
        {
            // Restores the saved tool preferences and pushes them to every existing lane. The
            // lanes must already exist for this to reach them.
            _snapOff = _settings.SnapOff;
            _linksOff = _settings.LinksOff;
            _bladeAtPlayhead = _settings.BladeAtPlayhead;
            foreach (var lane in _lanes) { lane.SnapEnabled = !_snapOff; lane.LinksEnabled = !_linksOff; lane.Tool = _tool; }
            SyncToolButtons();
        }

        private void SetTool(LaneTool tool)
        {
            _tool = tool;
            foreach (var lane in _lanes) lane.Tool = tool;
            StatusText.Text = tool == LaneTool.Blade ? "블레이드 · 타임라인에서 클립을 누르면 그 자리에서 자릅니다 · " + ShortcutFor("edit.toolSelect") + " 로 선택" : "선택";
            SyncToolButtons();
        }

        // 블레이드를 고르는 방식은 둘이다. 타임라인에서 찍어 잘라도 되고, 재생헤드 자리를 곧바로 잘라도 된다.
        private void ChooseBlade()
        {
            SetBladeKind(false);
            SetTool(LaneTool.Blade);
        }

        /// <summary>
        /// Records the playhead cut as the preferred blade kind and leaves blade mode before
        /// splitting at the playhead.
        /// </summary>
        private void CutAtPlayhead()
        {
            SetBladeKind(true);
            if (_tool == LaneTool.Blade) SetTool(LaneTool.Select);
            SplitAtPlayhead();
        }

        private void SetBladeKind(bool atPlayhead)
        {
            if (_bladeAtPlayhead == atPlayhead) return;
            _bladeAtPlayhead = atPlayhead;
            // A failure to save the setting is ignored, and the in-memory choice still takes
            // effect.
            try { _settings.SetBladeAtPlayhead(atPlayhead); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            SyncToolButtons();
        }

        private void ToggleLinks()
        {
            _linksOff = !_linksOff;
            foreach (var lane in _lanes) lane.LinksEnabled = !_linksOff;
            try { _settings.SetLinksOff(_linksOff); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            StatusText.Text = _linksOff ? "링크 끔 · 영상 · 소리를 따로 고르고 옮기고 지우고 자릅니다" : "링크 켬 · 영상 · 소리를 함께";
            SyncToolButtons();
        }

        private void SyncToolButtons()
        {
            // Also called before the toolbar buttons exist, in which case it does nothing.
            if (SelectToolButton == null) return;
            SelectToolButton.IsChecked = _tool == LaneTool.Select;
            BladeToolButton.IsChecked = _tool == LaneTool.Blade;
            SnapToolButton.IsChecked = !_snapOff;
            LinkToolButton.IsChecked = !_linksOff;
            // The blade button's icon and tooltip follow the remembered blade kind, so one button
            // stands for either way of cutting.
            BladeToolIcon.Data = (Geometry)FindResource(_bladeAtPlayhead ? "Icon.BladeHead" : "Icon.Blade");
            SelectToolButton.ToolTip = "선택 · " + ShortcutFor("edit.toolSelect");
            BladeToolButton.ToolTip = _bladeAtPlayhead
                ? "재생헤드에서 자르기 · " + ShortcutFor("edit.split") + " · 누르면 곧바로 자른다 · 오른쪽 아래 삼각형으로 블레이드"
                : "블레이드 · " + ShortcutFor("edit.toolBlade") + " · 타임라인에서 누른 자리를 자른다 · 오른쪽 아래 삼각형으로 재생헤드에서 자르기";
            SnapToolButton.ToolTip = "스냅 " + (_snapOff ? "꺼짐" : "켜짐") + " · " + ShortcutFor("edit.snap");
            LinkToolButton.ToolTip = _linksOff ? "링크 꺼짐 · 영상 · 소리를 따로 고른다" : "링크 켜짐 · 영상 · 소리를 함께 · 누르면 따로";
        }

        private void OnSelectToolClick(object sender, RoutedEventArgs e) => SetTool(LaneTool.Select);

        private void OnBladeToolClick(object sender, RoutedEventArgs e)
        {
            // Acts according to the remembered kind: it cuts immediately at the playhead, or
            // enters blade mode.
            if (_bladeAtPlayhead) CutAtPlayhead();
            else SetTool(LaneTool.Blade);
            SyncToolButtons();
        }

        private void OnSnapToolClick(object sender, RoutedEventArgs e) => ToggleSnapping();
        private void OnLinkToolClick(object sender, RoutedEventArgs e) => ToggleLinks();

        private void OnBladeMoreClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = BladeToolButton, Placement = PlacementMode.Bottom };
            menu.Items.Add(IconMenuItem("블레이드 · 타임라인에서 누른 자리를 자른다", "Icon.Blade", ShortcutFor("edit.toolBlade"), true, ChooseBlade));
            // The playhead cut is offered only while an edit is open. Either choice also becomes
            // the button's default kind.
            menu.Items.Add(IconMenuItem("재생헤드에서 자르기", "Icon.BladeHead", ShortcutFor("edit.split"), _edit != null, CutAtPlayhead));
            menu.IsOpen = true;
        }
    }
}
