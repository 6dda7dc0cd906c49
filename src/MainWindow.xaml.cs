/*
 * Loads, shows, saves and closes the editing session in the main window, and handles caption files
 * and settings. Opening a path goes through LoadVideoAsync, which sends project and image files to
 * their own openers. Each opener raises _loadVersion and drops its result if the version has moved
 * on by the time its awaits finish. Every successful open ends in AttachSession, which hooks the
 * session's Changed event and resets the timeline and preview through ShowWholeProject. File moves
 * run as BeforeFileMove, then the move, then AfterFileMove, with the returned FileMoveHold
 * carrying what was closed or released between the two calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using AX.Editing;
using AX.Media;

namespace EVRARO
{
    public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
    {
        /// <summary>고른 자막이 있으면 그 트랙, 없으면 첫 자막 트랙.</summary>
        private Track? CaptionTrackInHand(Project project)
        {
            var id = PickedCaptionId;
            // A picked id whose track no longer exists falls back to the first caption track; the
            // result is null only when the project has no caption track at all.
            return (id != null ? ProjectQueries.TrackOf(project, id) : null) ?? ProjectQueries.FirstTrack(project, TrackKind.Caption);
        }
        private void ShowCaptionMenu(string id, FrameworkElement anchor = null)
        {
            // With no anchor the menu opens at CaptionSection, and the last argument tells the
            // menu whether an explicit anchor was given. The font picker previews the chosen
            // caption's own text through Sample.
            CaptionMenu.Show(anchor ?? CaptionSection, id, FindCaption,
                new CaptionSettings(CaptionFontNow, _settings.CaptionScale), ApplyCaptionSettings, RestyleCaption, DeleteCaption,
                family => FontPickerDialog.Pick(this, family, TimecodeArea.Options, Sample(FindCaption(id)?.Text)), anchor != null);
        }
        private static string Sample(string? text)
        {
            // Null or empty text gives a fixed placeholder; otherwise line breaks are flattened so
            // the preview fits one line, e.g. "Hi\nthere" becomes "Hi there".
            if (text is not { Length: > 0 }) return "자막 미리보기";
            return text.Replace('\n', ' ');
        }
        private void ApplyCaptionSettings(CaptionSettings settings)
        {
            var edit = _edit;
            // The font edit runs only when the new font differs ordinally from the project's font,
            // so applying the same font again runs no edit.
            if (edit != null && !string.Equals(settings.Font, edit.Project.CaptionFont, StringComparison.Ordinal))
                RunEdit(new SetCaptionFont(settings.Font));
            // The caption area re-reads CaptionFontNow after the edit rather than taking
            // settings.Font directly.
            CaptionArea.Font = CaptionFontNow;
            try
            {
                // A failed save of the settings is only reported in the status bar; the font
                // already applied to the project and caption area stays.
                _settings.SetCaptions(settings.Font, settings.Scale);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText.Text = "자막 설정을 저장하지 못했습니다 · " + ex.Message;
            }
        }
        private CaptionSet CurrentCaptions()
        {
            // Uses the crop area's video size and the playhead maximum as the caption set's frame
            // size and duration.
            var (width, height) = CropArea.VideoSize;
            var set = new CaptionSet { Width = width, Height = height, Duration = Playhead.Maximum, Font = CaptionFontNow };
            var track = _edit?.Project is { } project ? CaptionTrackInHand(project) : null;
            // No caption track yields an empty list rather than null, so the writer always gets a
            // list.
            set.Captions = track == null ? new List<Caption>() : ProjectFactory.ToCaptions(track.Clips, Rate);
            return set;
        }
        private void OnSaveCaptionsClick(object sender, RoutedEventArgs e)
        {
            // Pending caption edits are flushed first so both the emptiness check and the written
            // file include them.
            FlushCaptions();
            var edit = _edit;
            // Saving needs a caption track with at least one clip; a track with zero clips counts
            // as nothing to save.
            if (edit == null || CaptionTrackInHand(edit.Project) is not { Clips.Length: > 0 })
            {
                StatusText.Text = "저장할 자막이 없습니다";
                return;
            }
            var dialog = new SaveFileDialog
            {
                Title = "자막 저장",
                Filter = "AX 자막|*.captions.json;*.json",
                InitialDirectory = OutputDirectory,
                FileName = ProjectNameOf(edit) + ".captions.json",
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Any failure while writing is reported in the status bar instead of escaping the
                // click handler.
                CaptionFile.Write(dialog.FileName, CurrentCaptions());
                StatusText.Text = "자막 저장 완료 · " + dialog.FileName;
            }
            catch (Exception ex)
            {
                StatusText.Text = "자막 저장 실패 · " + ex.Message;
            }
        }
        private void OnLoadCaptionsClick(object sender, RoutedEventArgs e)
        {
            var (width, height) = CropArea.VideoSize;
            // A width below 1 means no video size is known yet, so captions would have nothing to
            // be placed against.
            if (_edit == null || width < 1)
            {
                StatusText.Text = "먼저 영상을 불러오세요";
                return;
            }
            var dialog = new OpenFileDialog
            {
                Title = "자막 불러오기",
                Filter = "AX 자막|*.captions.json;*.json",
                InitialDirectory = OutputDirectory,
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // The session and caption track are read again after the modal dialog returns
                // instead of reusing the check made before it.
                if (_edit is not { } edit || CaptionTrackInHand(edit.Project) is not { } track)
                {
                    StatusText.Text = "자막 트랙이 없습니다";
                    return;
                }
                var set = CaptionFile.Read(dialog.FileName);
                // Clips are built against the current frame rate, video length and size; a file
                // whose captions all fall outside the video yields zero clips and the track is
                // left untouched.
                var clips = ProjectFactory.CaptionClipsFrom(set, Rate, Playhead.Maximum, width, height);
                if (clips.Length == 0)
                {
                    StatusText.Text = "이 영상 길이 안에 들어오는 자막이 없습니다 · " + dialog.FileName;
                    return;
                }
                // When the replace edit reports failure, the method returns without touching the
                // status text.
                if (!RunEdit(new ReplaceCaptions(track.Id, clips))) return;
                // The note is added only when the file recorded a width and its size differs, e.g.
                // a 1920×1080 file loaded into a 1280×720 video; a file with width 0 gets no note.
                var fitted = set.Width > 0 && (set.Width != width || set.Height != height) ? " · 이 영상 크기에 맞춰 배치" : "";
                StatusText.Text = $"자막 {clips.Length}개 불러옴{fitted} · {dialog.FileName}";
            }
            catch (Exception ex)
            {
                StatusText.Text = "자막 불러오기 실패 · " + ex.Message;
            }
        }
        public async Task QuitAsync()
        {
            // Re-entry is blocked both while the discard prompt is open and after a quit has been
            // committed.
            if (_closeRequested || _quitAsking) return;
            _quitAsking = true;
            FlushCaptions();
            // The emergency save and caption flush run before the user is asked to discard
            // changes.
            EmergencySave("quit");
            // The finally clears _quitAsking even when the user declines, so a later quit can ask
            // again.
            try { if (!ConfirmDiscard()) return; }
            finally { _quitAsking = false; }
            DropRecover(_edit);
            // From here the quit is committed: recovery data is dropped and _closeRequested makes
            // further QuitAsync calls return at once.
            _closeRequested = true;
            App.ReleaseHost();
            AskStopExport("끝낼까요");
            StatusText.Text = _exportCancel is { IsCancellationRequested: true } ? "내보내기를 멈추고 종료 중…" : "저장 후 종료 중…";
            while (_busy) await Task.Delay(100);
            // _quitting must be set before Close, or OnClosing would cancel the close and start
            // QuitAsync again.
            _quitting = true;
            SavePanelSizes();
            ReleasePreview(true);
            Close();
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // Any close not started by QuitAsync, such as the title-bar button, is cancelled and
            // rerouted through QuitAsync on the dispatcher so it gets the same save and confirm
            // steps.
            if (!_quitting)
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() => Fire(QuitAsync(), "끝내지 못했습니다")));
            }
            base.OnClosing(e);
        }
        protected override void OnClosed(EventArgs e)
        {
            _media.Dispose();
            UnhookRecovery();
            _frameSave.Stop();
            ReleasePreview(true);
            // A timecode save still pending on its timer is written out once more before the
            // window goes away.
            if (_timecodeSave.IsEnabled) SaveTimecode();
            base.OnClosed(e);
        }
        private FrameRate Rate => _edit?.Project.Sequence.FrameRate ?? FrameRate.Default;
        /// <summary>
        /// Frame rates below 1 fps fall back to 60 for the timeline's step size and ruler.
        /// </summary>
        private double TimelineFps => Rate.Value >= 1d ? Rate.Value : 60d;
        /// <summary>
        /// Negative times floor to a negative frame, so the result is clamped to frame 0.
        /// </summary>
        private long PlayheadFrame => Math.Max(0L, Rate.FloorFrames(CurrentSeconds));
        private static double SequenceSeconds(Project project)
        {
            var length = ProjectQueries.SequenceLength(project);
            // An empty sequence is treated as 1 second so the playhead's maximum stays positive.
            if (length <= 0L) return 1d;
            return project.Sequence.FrameRate.ToSeconds(length);
        }
        private (double Start, double End) MarkedSeconds()
        {
            var edit = _edit;
            // With no session the whole playhead range counts as marked.
            if (edit == null) return (0d, Playhead.Maximum);
            var (start, end) = ProjectQueries.MarkedRange(edit.Project);
            return (Rate.ToSeconds(start), Rate.ToSeconds(end));
        }
        /// <summary>
        /// An in mark is kept only strictly after start: with start 0, frame 0 gives null and frame
        /// 12 gives 12.
        /// </summary>
        internal static long? InMark(long frame, long start) => frame > start ? frame : null;
        /// <summary>
        /// An out mark is kept only strictly before the length: with length 100, frame 99 stays and
        /// frame 100 gives null.
        /// </summary>
        internal static long? OutMark(long frame, long length) => frame < length ? frame : null;
        internal static long SnapMark(long frame, IEnumerable<long> points, double pixelsPerFrame, bool snapOn)
        {
            // With snapping off the frame passes through unchanged; otherwise Snapping.SnapValue
            // pulls it toward the given points using the pixel scale.
            if (!snapOn) return frame;
            return Snapping.SnapValue(frame, points, pixelsPerFrame, out _, 7d);
        }
        private static IEnumerable<long> MarkSnapFrames(Project project) =>
            [.. ProjectQueries.EditPoints(project, null, true), .. new long?[] { project.Marks.LoopIn, project.Marks.LoopOut }.OfType<long>()];
        /// <summary>
        /// The rate is floored at 1 so a zero rate cannot divide by zero; 120 px/s at 30 fps gives
        /// 4 px per frame.
        /// </summary>
        private double RulerPixelsPerFrame => Ruler.PixelsPerSecond / Math.Max(1d, Rate.Value);
        private static bool SamePath(string? a, string? b) => PathCompare.Same(a, b);
        /// <summary>
        /// Negative seconds clamp to zero; 75.5 seconds formats as "01:15.50".
        /// </summary>
        private static string Clock(double seconds) => TimeSpan.FromSeconds(Math.Max(0d, seconds)).ToString(@"mm\:ss\.ff");
        private async Task LoadVideoAsync(string path)
        {
            // Project and image files leave here for their own openers, which handle _loadVersion
            // themselves.
            if (MediaFolders.IsProject(path))
            {
                await OpenProjectAsync(path);
                return;
            }
            if (MediaFolders.IsImage(path))
            {
                await OpenPictureAsync(path);
                return;
            }
            // The version is captured before the probe; any later load or CloseProject raises
            // _loadVersion, and the checks below then drop this stale result.
            var version = ++_loadVersion;
            try
            {
                var source = await MediaTools.ProbeSourceAsync(path);
                // The probe is remembered even when the load has since gone stale.
                RememberProbe(path, source);
                if (version != _loadVersion) return;
                if (!double.IsFinite(source.Duration) || source.Duration <= 0d) throw new IOException("유효한 영상 길이가 없습니다.");
                // Per-file options are filled only once per path: the probed profile wins,
                // otherwise a video source gets default options whose frame rate is the source
                // rate rounded and at least 1, e.g. 29.97 becomes 30.
                if (!_fileOptions.ContainsKey(path))
                {
                    if (source.Profile is { } profile) _fileOptions[path] = profile;
                    else if (source.HasVideo) _fileOptions[path] = new RecordingOptions(Math.Max(1, (int)Math.Round(source.FrameRate.Value)), "h264_nvenc", true, false, 1d, 1d, "60h", 60, 0, false, "", "", 48000, 2, 192);
                }
                // The discard prompt is modal, so the version is checked again after it returns.
                if (!ConfirmDiscard() || version != _loadVersion) return;
                var session = EditSession.FromVideo(path, source, ProjectFactory.CaptionsBeside(path), _settings.EditorTracks, _fileOptions.GetValueOrDefault(path), _settings.CaptionFont);
                AttachSession(session);
                ShowOpened(path);
                StatusText.Text = path;
            }
            catch (Exception ex)
            {
                Report("파일 열기 실패", ex);
            }
        }
        private async Task OpenPictureAsync(string path)
        {
            // With a session already open, a picture is appended to it instead of replacing it.
            if (_edit != null)
            {
                await AppendMediaAsync(path);
                return;
            }
            var version = ++_loadVersion;
            try
            {
                var source = await ProbeAsync(path);
                if (version != _loadVersion) return;
                AttachSession(EditSession.FromProject(InsertMedia.ProjectFrom(path, source, _settings.EditorTracks, _settings.CaptionFont), null, path));
                ShowOpened(path);
                StatusText.Text = path;
            }
            catch (Exception ex)
            {
                Report("파일 열기 실패", ex);
            }
        }
        private async Task OpenProjectAsync(string path)
        {
            // The user confirms before the slow open, and answered remembers which project they
            // agreed to discard.
            if (!ConfirmDiscard()) return;
            var answered = _edit?.Project;
            var version = ++_loadVersion;
            var full = System.IO.Path.GetFullPath(path);
            var folder = OutputDirectory;
            StatusText.Text = "프로젝트 여는 중… " + System.IO.Path.GetFileName(full);
            EditSession session;
            try
            {
                // The project file is read on a worker thread so the window stays responsive.
                session = await Task.Run(() => EditSession.Open(full, folder, null));
            }
            catch (ProjectFileException ex)
            {
                if (version != _loadVersion) return;
                StatusText.Text = "프로젝트를 열 수 없습니다 · " + ex.Message;
                // A fallback to the previous copy is offered only when the exception names one.
                if (ex.PreviousPath == null) return;
                if (!AxMessage.Confirm(this, "프로젝트를 열 수 없습니다", "저장할 때 남겨 둔 직전 판을 열까요?", "직전 판 열기", "취소", AxMessageIcon.Warning, false, full + "\n" + ex.Message)) return;
                try { session = await Task.Run(() => EditSession.OpenPrevious(full, folder, null)); }
                catch (Exception retry) when (retry is not (OutOfMemoryException or StackOverflowException))
                { StatusText.Text = "직전 판도 열 수 없습니다 · " + retry.Message; return; }
            }
            catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
            {
                if (version == _loadVersion) StatusText.Text = "프로젝트를 열 수 없습니다 · " + ex.Message;
                return;
            }
            if (version != _loadVersion) return;
            FlushCaptions();
            // If a different project became open and dirty during the await, the user is asked
            // again; the same project they already answered for is not asked twice.
            if (_edit is { IsDirty: true } current && !ReferenceEquals(current.Project, answered) && !ConfirmDiscard()) return;
            if (version != _loadVersion) return;
            try
            {
                // OfferRecovered may return a different session in place of the one just opened.
                session = OfferRecovered(session, full);
                if (version != _loadVersion) return;
                AttachSession(session);
                ShowOpened(full);
            }
            catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
            {
                StatusText.Text = "프로젝트를 열 수 없습니다 · " + ex.Message;
                return;
            }
            // Counts sources that cannot be found anywhere in the project's range for the status
            // message.
            var offline = ProjectQueries.OfflineSources(session.Project, 0L, long.MaxValue, false).Length;
            var notices = session.Notices;
            // Session notices replace the default "opened" message when there are any; the
            // missing-source count is put in front of either.
            StatusText.Text = (offline > 0 ? $"원본 {offline}개를 찾지 못했습니다(빨간 클립) · " : "") + (notices.Length > 0 ? string.Join(" · ", notices) : "프로젝트를 열었습니다 · " + full);
        }
        private static string? FirstVideoFile(Project project)
        {
            // Order of preference: a playable video source used by a video-track clip, then any
            // source with video, then any playable source, else null.
            foreach (var track in ProjectQueries.TracksOf(project, TrackKind.Video))
            {
                foreach (var clip in track.Clips)
                {
                    var source = ProjectQueries.SourceOf(project, clip);
                    if (source != null && source.HasVideo && ServingFrom(source)) return source.ResolvedPath;
                }
            }
            var first = project.Sources.FirstOrDefault(s => s.HasVideo && ServingFrom(s))?.ResolvedPath;
            if (first == null)
            {
                var any = project.Sources.FirstOrDefault(s => ServingFrom(s));
                if (any == null) return null;
                first = any.ResolvedPath;
            }
            return first;
        }
        private void AttachSession(EditSession session)
        {
            CancelDrags();
            CaptionArea.CancelEdit();
            // The old session's handler is removed before the new one is added so no session ends
            // up with two handlers.
            if (_edit != null) _edit.Changed -= OnProjectChanged;
            // Recovery data and the clipboard are dropped only when a different session arrives;
            // reattaching the same session keeps them.
            if (!ReferenceEquals(_edit, session))
            {
                DropRecover(_edit);
                _clipboard = ImmutableArray<CopiedClip>.Empty;
            }
            _edit = session;
            session.Changed += OnProjectChanged;
            _picked.Clear();
            PicksChanged();
            AnnounceEditorChanged();
            ReleasePreview(true);
            ShowWholeProject();
            RestorePreview();
        }
        private void ShowWholeProject()
        {
            var project = _edit?.Project;
            var sequence = project?.Sequence;
            var seconds = project is null ? 1d : SequenceSeconds(project);
            var fps = TimelineFps;
            // _updating is raised only around the programmatic Maximum and Value assignments.
            _updating = true;
            Playhead.Maximum = seconds;
            Playhead.Value = 0d;
            _updating = false;
            Playhead.SmallChange = 1d / fps;
            // The ruler and timecode area share one fps so their ticks line up.
            Ruler.Fps = TimecodeArea.Fps = fps;
            TimecodeArea.Time = TimeSpan.Zero;
            if (sequence is null)
            {
                CropArea.Clear();
            }
            else
            {
                CropArea.SetVideo(sequence.Width, sequence.Height);
                TimecodeArea.SetVideo(sequence.Width, sequence.Height);
                CaptionArea.SetVideo(sequence.Width, sequence.Height);
            }
            CaptionArea.Font = CaptionFontNow;
            SetFirstVideo(project is null ? null : FirstVideoFile(project));
            // Zoom is reset before BuildTracks so the rebuilt tracks start at full view.
            _zoom = 1d;
            BuildTracks();
            TrackScroller.ScrollToHorizontalOffset(0d);
            ShowCaptions(false);
            ShowMarks(true);
            UpdateCropButton();
            UpdateInspector();
            UpdatePlayGlyph();
            DescribeProject();
            UpdateProjectTitle();
            ShowPosition(TimeSpan.Zero);
            UpdateExportEstimate();
        }
        private void SetFirstVideo(string? path)
        {
            _previewPath = path;
            // The stamp goes back to default first and stays default when there is no path or its
            // write time cannot be read.
            _editingStamp = default;
            if (path == null) return;
            try
            {
                _editingStamp = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
        }
        private void EnsureFirstVideo()
        {
            var edit = _edit;
            // The current preview is kept while its file still exists; only a missing file
            // triggers a new choice.
            if (edit == null || _previewPath is { } path && File.Exists(path)) return;
            var first = FirstVideoFile(edit.Project);
            // The project is described again only when the chosen file actually changed.
            if (first == _previewPath) return;
            SetFirstVideo(first);
            DescribeProject();
        }
        private void ShowOpened(string path)
        {
            _media.ShowFile(path);
        }
        private void CloseProject()
        {
            CancelDrags();
            if (_edit != null) _edit.Changed -= OnProjectChanged;
            DropRecover(_edit);
            _edit = null;
            _clipboard = ImmutableArray<CopiedClip>.Empty;
            _picked.Clear();
            AnnounceEditorChanged();
            PicksChanged();
            // Raising _loadVersion makes any load still awaiting drop its result instead of
            // attaching after the close.
            _loadVersion++;
            ReleasePreview(true);
            WaveformStore.Shared.CancelAll();
            ShowWholeProject();
        }
        /// <summary>
        /// A plain video is an unsaved, unchanged session with at most one source.
        /// </summary>
        private bool IsPlainVideo => _edit is { FilePath: null, IsDirty: false } edit && edit.Project.Sources.Length <= 1;
        private bool IsOpenItem(string path)
        {
            var edit = _edit;
            if (edit == null) return false;
            // A saved project matches by its file; an unsaved session matches by preview path only
            // when it is a plain video, while IsShowing matches the preview path in any unsaved
            // session.
            return edit.FilePath is { } file ? SamePath(file, path) : IsPlainVideo && SamePath(_previewPath, path);
        }
        private bool IsShowing(string path)
        {
            var edit = _edit;
            if (edit == null) return false;
            return edit.FilePath is { } file ? SamePath(file, path) : SamePath(_previewPath, path);
        }
        private bool UsesFile(string path)
        {
            var edit = _edit;
            return edit != null && edit.Project.Sources.Any(s => SamePath(s.ResolvedPath, path));
        }
        private bool UsesFolder(string folder)
        {
            var edit = _edit;
            return edit != null && edit.Project.Sources.Any(s => s.ResolvedPath is { } path && MediaFolders.IsInside(folder, path));
        }
        private FileMoveHold BeforeFileMove(string from, bool isFolder)
        {
            bool Touches(string? path) => path != null && (isFolder ? MediaFolders.IsInside(from, path) : SamePath(path, from));
            CancelDrags();
            FlushCaptions();
            var edit = _edit;
            if (edit != null && (edit.FilePath is { } file ? Touches(file) : IsPlainVideo && Touches(_previewPath)))
            {
                // Declining to discard a saved project cancels the whole move; a plain video is
                // closed without asking.
                if (edit.FilePath != null && !ConfirmDiscard()) return new FileMoveHold(true, null, false, null);
                var reopen = edit.FilePath ?? _previewPath;
                // The session is closed so its files are free, and the hold keeps both the path to
                // reopen and the closed session.
                CloseProject();
                return new FileMoveHold(false, reopen, false, edit);
            }
            var current = _edit;
            // Nothing held when the move touches none of the session's sources.
            if (current == null || !current.Project.Sources.Any(s => Touches(s.ResolvedPath))) return new FileMoveHold(false, null, false, null);
            // The preview is released and waveform work for the old path stopped so files in use
            // are let go before the move; Released tells AfterFileMove to restore them.
            ReleasePreview(true);
            WaveformStore.Shared.Cancel(from);
            return new FileMoveHold(false, null, true, null);
        }
        private void RedrawLanes()
        {
            foreach (var lane in _lanes) lane.InvalidateVisual();
        }
        private void AfterFileMove(FileMoveHold hold, string from, string to, bool isFolder, bool moved, Func<string, string>? follow = null)
        {
            bool Inside(string path) => isFolder ? MediaFolders.IsInside(from, path) : SamePath(path, from);
            // A follow function overrides the mapping; a folder move keeps each file's relative
            // path, so C:\a\x\y.mp4 moved from C:\a to D:\b becomes D:\b\x\y.mp4.
            string Map(string path) => follow != null ? follow(path) : isFolder ? System.IO.Path.Join(to, System.IO.Path.GetRelativePath(from, path)) : to;
            if (hold.Cancelled) return;
            if (hold.Reopen is { } reopen)
            {
                // When the move failed and nothing else was opened meanwhile, the closed session
                // is reattached as it was, with no reload.
                if (!moved && hold.Closed is { } closed && _edit == null)
                {
                    AttachSession(closed);
                    return;
                }
                // A successful move reopens the item from its new place; a failed move with a
                // newer session open does nothing.
                if (moved) Fire(LoadVideoAsync(Map(reopen)), "옮긴 자리에서 다시 열지 못했습니다");
                return;
            }
            if (moved && _edit is { } edit)
            {
                if (_previewPath is { } preview && Inside(preview)) SetFirstVideo(Map(preview));
                // Sources inside the move are repointed without closing the session.
                RelocateInside(edit, Inside, Map);
            }
            if (hold.Released)
            {
                RestoreAfterFiles();
                RedrawLanes();
            }
        }
        internal static void RelocateInside(EditSession edit, Func<string, bool> inside, Func<string, string> map)
        {
            // Iterates a copy of the source list taken before any relocation changes it.
            foreach (var source in edit.Project.Sources.ToList())
            {
                var path = source.ResolvedPath;
                if (path != null && inside(path)) edit.RelocateSource(source.Id, map(path));
            }
        }
        internal void FollowOutputMove(FileMoveHold hold, string from, string to, StorageMoveResult move)
        {
            // The media view follows the folder only when the move succeeded.
            if (move.Moved) _media.FollowFolderMove(from, to);
            AfterFileMove(hold, from, to, true, move.Moved, path => StorageMove.Follow(path, from, to, move.Outcome));
        }
        private void FollowRootRename(string from, string to)
        {
            bool Inside(string? path) => path != null && MediaFolders.IsInside(from, path);
            string Map(string path) => System.IO.Path.Join(to, System.IO.Path.GetRelativePath(from, path));
            // The rename is remembered even without a session, so a later save can follow it
            // through FollowedSavePath.
            _rootRenamed = (from, to);
            var edit = _edit;
            if (edit == null) return;
            FlushCaptions();
            // A saved project is reopened only if it lies inside the renamed root and has no
            // unsaved changes; an unsaved plain video inside the root is reopened too.
            var reopen = edit.FilePath is { } file
                ? (Inside(file) && !edit.IsDirty ? file : null)
                : (IsPlainVideo && Inside(_previewPath) ? _previewPath : null);
            if (reopen != null)
            {
                CloseProject();
                Fire(LoadVideoAsync(Map(reopen)), "이름이 바뀐 저장 폴더에서 다시 열지 못했습니다");
                return;
            }
            if (!edit.Project.Sources.Any(s => Inside(s.ResolvedPath)) && !Inside(_previewPath)) return;
            ReleasePreview(true);
            WaveformStore.Shared.Cancel(from);
            // The released hold and moved set to true let AfterFileMove relocate sources and
            // restore the preview under the new root.
            AfterFileMove(new FileMoveHold(false, null, true, null), from, to, true, true);
        }
        internal static string? FollowedSavePath((string From, string To)? renamed, string? file)
        {
            // A path is given only when a rename is recorded, the file lay under the old root and
            // the old file no longer exists.
            if (renamed is not { } rename || file == null || !MediaFolders.IsInside(rename.From, file) || File.Exists(file)) return null;
            // The old root is swapped case-insensitively, e.g. C:\Out\p.axe after renaming C:\Out
            // to C:\New becomes C:\New\p.axe.
            return file.Replace(rename.From, rename.To, StringComparison.OrdinalIgnoreCase);
        }
        private bool SaveProject()
        {
            var edit = _edit;
            if (edit == null)
            {
                StatusText.Text = "저장할 프로젝트가 없습니다 · 먼저 영상을 여세요";
                return false;
            }
            CancelDrags();
            FlushCaptions();
            var isNew = edit.FilePath == null;
            try
            {
                var renamed = FollowedSavePath(_rootRenamed, edit.FilePath);
                // Saves to the followed path when the root was renamed, otherwise to the session's
                // own path.
                AfterSave(renamed == null ? edit.Save() : edit.SaveAs(renamed));
                return true;
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from saving falls through to Save As so the user
                // picks a path.
                return SaveProjectAs();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                StatusText.Text = "프로젝트를 저장하지 못했습니다 · " + ex.Message;
                // An I/O failure offers Save As only for a project that had never been saved; a
                // saved project just reports the error.
                return isNew && SaveProjectAs();
            }
        }
        private bool SaveProjectAs()
        {
            var edit = _edit;
            if (edit == null)
            {
                StatusText.Text = "저장할 프로젝트가 없습니다 · 먼저 영상을 여세요";
                return false;
            }
            CancelDrags();
            FlushCaptions();
            var current = edit.SavePath;
            // The dialog starts in the current save folder when it still exists, otherwise in the
            // output folder.
            var folder = System.IO.Path.GetDirectoryName(current ?? "");
            var dialog = new SaveFileDialog
            {
                Title = "프로젝트 다른 이름으로 저장",
                Filter = "AXE 프로젝트 (*.axe)|*.axe",
                DefaultExt = ".axe",
                AddExtension = true,
                InitialDirectory = folder is { Length: > 0 } && Directory.Exists(folder) ? folder : OutputDirectory,
                FileName = current == null ? ProjectNameOf(edit) + ".axe" : System.IO.Path.GetFileName(current),
            };
            if (dialog.ShowDialog(this) != true) return false;
            try
            {
                // The new path is chosen by the user here, so any failure, including
                // InvalidOperationException, is reported instead of retried.
                AfterSave(edit.SaveAs(dialog.FileName));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
            {
                StatusText.Text = "프로젝트를 저장하지 못했습니다 · " + ex.Message;
                return false;
            }
        }
    }
}
