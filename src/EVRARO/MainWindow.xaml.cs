/*
 * Part of the editor window. It maps the playhead to a source file and time and back again. It
 * writes emergency copies of a dirty project and offers to restore them once the window first
 * shows: an unsaved project's copy first, otherwise a saved project's copy found on a background
 * scan. It fills the export pane's save plan, with buttons for the offered SaveFix choices and a
 * timed trial encode that feeds the speed estimates. It takes in clips sent from another program.
 * The methods share window state: _edit, _busy, _closeRequested, _restoreOnOpen, the
 * _exportPartial and _exportSnap flags, and the pending speed sample.
 */
using System.Collections;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Velopack;
using AX.Editing;

namespace EVRARO;

public sealed partial class MainWindow
{
    // The source file and its time under the playhead: the topmost video clip
    // first, then the audio clips. Without a session there is none.
    private (string Path, TimeSpan At)? SourceAtPlayhead()
    {
        // The session is read once into a local, so the whole lookup works on one session.
        EditSession? edit = _edit;
        if (edit is null) return null;
        Project project = edit.Project;
        long length = ProjectQueries.SequenceLength(project);
        if (length <= 0L) return null;
        // A playhead at or past the end is clamped to the last frame: length 300 and playhead 500
        // give frame 299. The check above rules out a length of zero, which would give -1.
        long frame = Math.Min(PlayheadFrame, length - 1L);
        ImmutableArray<(Track Track, Clip Clip)> hits = ProjectQueries.ClipsAt(project, frame, true);
        // Reversing the video hits gives the order the method's comment describes, and the audio
        // hits come after every video hit.
        foreach ((Track _, Clip clip) in hits.Where(h => h.Track.Kind == TrackKind.Video).Reverse()
                     .Concat(hits.Where(h => h.Track.Kind == TrackKind.Audio)))
        {
            if (clip is not MediaClip media) continue;
            MediaSource? source = ProjectQueries.FindSource(project, media.SourceId);
            // Offline sources and paths missing on disk are passed over, so the next clip in order
            // is tried. The source time is the clip's In plus the offset into the clip: In 100,
            // Start 50, frame 70 give source frame 120.
            string? path = source is { IsOffline: false } ? source.ResolvedPath : null;
            if (path is not null && File.Exists(path))
                return (path, FrameTime(media.In + frame - media.Start, Rate));
        }
        // Null when no clip under the playhead resolves to a file that exists.
        return null;
    }

    /// <summary>Move the shared playhead to <paramref name="at"/> in the clip seen; true when
    /// the clip seen is a timeline clip.</summary>
    private bool SeekToSource(string path, TimeSpan at)
    {
        EditSession? edit = _edit;
        if (edit is null) return false;
        Project project = edit.Project;
        // The time is rounded to frames at the window's rate, and a negative time becomes frame 0.
        long frame = Math.Max(0L, Rate.RoundFrames(at.TotalSeconds));
        // Video tracks are searched before audio, and the first clip whose used span [In,
        // In+Length) holds the frame for that path wins.
        foreach (TrackKind kind in new[] { TrackKind.Video, TrackKind.Audio })
            foreach (Track track in ProjectQueries.TracksOf(project, kind))
                foreach (MediaClip media in track.Clips.OfType<MediaClip>())
                    if (frame >= media.In && frame < media.In + media.Length
                        && SamePath(ProjectQueries.FindSource(project, media.SourceId)?.ResolvedPath, path))
                    {
                        // The source frame is mapped back to the timeline as Start + frame − In.
                        // With In 100, Start 50 and source frame 120, this gives timeline frame
                        // 70.
                        SeekTo(Rate.ToSeconds(media.Start + frame - media.In));
                        return true;
                    }
        // When no clip uses that part of the file, the playhead is left where it was.
        return false;
    }

    // ----- Emergency save -------------------------------------------------

    /// <summary>
    /// Hooks the emergency save, the crash notice, and the recovery offer at
    /// the first showing.
    /// </summary>
    private void HookRecovery()
    {
        // The registration is kept in _emergency so that UnhookRecovery can dispose it.
        _emergency = CrashGuard.OnEmergency("project", EmergencySave);
        CrashGuard.Notice += OnCrashNotice;
        // This handler stays subscribed. QueueRecoveryOffer's _recoverAsked flag makes it act only
        // once.
        IsVisibleChanged += delegate { QueueRecoveryOffer(); };
    }

    /// <summary>Releases what <see cref="HookRecovery"/> registered.</summary>
    private void UnhookRecovery()
    {
        // Nulling the field after disposing makes a second unhook a no-op.
        _emergency?.Dispose();
        _emergency = null;
        CrashGuard.Notice -= OnCrashNotice;
    }

    private void OnCrashNotice(string note)
    {
        // The notice is dropped when the status text control does not exist.
        if (StatusText is not null) StatusText.Text = note;
    }

    /// <summary>
    /// Awaits a task nobody else awaits: every failure but running out of memory
    /// or stack is reported.
    /// </summary>
    private async void Fire(Task task, string what)
    {
        // This is async void, so no caller sees the task. Any failure other than out-of-memory or
        // stack overflow is caught and reported here, and those two escape.
        try { await task; }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        { Report(what, ex); }
    }

    /// <summary>Logs a swallowed failure and tells the user the edit did not happen.</summary>
    private void Report(string what, Exception ex)
    {
        CrashGuard.Log($"edit:{what}", ex);
        try { StatusText.Text = what + " · " + ex.Message; }
        catch (InvalidOperationException) { /* dispatcher shutting down */ }
    }

    /// <summary>The folder for the emergency copies of projects not saved yet.</summary>
    private string RecoverFolder => Path.Combine(OutputDirectory, RecoverFolderName);

    /// <summary>
    /// The emergency copy that belongs to this session — beside the project file,
    /// or in the recovery folder for a project not saved yet.
    /// </summary>
    private string RecoverPathOf(EditSession edit)
    {
        // A saved project gets its file path plus RecoverSuffix. An unsaved one gets the recovery
        // folder, its cleaned name and ".axe.recover".
        string? acp = edit.FilePath;
        return acp is null
            ? Path.Combine(RecoverFolder, SafeName(ProjectNameOf(edit)) + ".axe.recover")
            : acp + RecoverSuffix;
    }

    /// <summary>A project name reduced to file-name characters.</summary>
    private static string SafeName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '_', so "a/b" turns into "a_b".
        string safe = new(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        // A name that is empty or all blanks after trimming falls back to a fixed default name.
        return safe.Trim() is { Length: > 0 } trimmed ? trimmed : "새 프로젝트";
    }

    /// <summary>
    /// Writes the emergency copy of a dirty session; a failure is logged, never thrown.
    /// </summary>
    private void EmergencySave(string reason)
    {
        try
        {
            EditSession? edit = _edit;
            // With no session or a clean session nothing is written, and any earlier copy stays as
            // it was.
            if (edit is null || !edit.IsDirty) return;
            WriteRecover(edit.Project, RecoverPathOf(edit));
        }
        catch (Exception ex) { CrashGuard.Log($"emergency-save:{reason}", ex); }
    }

    /// <summary>
    /// Creates the missing folder, hiding it only when it is named RecoverFolderName. The
    /// serialized project goes to a ".tmp" file first and is then moved over the target, so a
    /// failure while writing leaves the earlier copy whole.
    /// </summary>
    internal static void WriteRecover(Project project, string path)
    {
        // A recovery folder made here is hidden.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!Directory.Exists(directory))
        {
            DirectoryInfo folder = Directory.CreateDirectory(directory!);
            if (folder.Name == RecoverFolderName) folder.Attributes |= FileAttributes.Hidden;
        }
        string text = ProjectFile.Serialize(ProjectFile.ToStored(project, path));
        string tmp = path + ".tmp";
        // UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
        // Overwrite is true, so an older copy at the same path is replaced.
        File.Move(tmp, path, true);
    }

    /// <summary>Removes the session's own emergency copies — never a stranger's file.</summary>
    private void DropRecover(EditSession? edit)
    {
        if (edit is null) return;
        // Both places are cleared: beside the project file, and the recovery folder entry under
        // the project's name. A project saved after an untitled emergency copy therefore drops
        // that copy too. The first entry is null while the project is unsaved.
        string?[] paths = [edit.FilePath is { } acp ? acp + RecoverSuffix : null, Path.Combine(RecoverFolder, SafeName(ProjectNameOf(edit)) + ".axe.recover")];
        foreach (string? path in paths)
        {
            if (path is null) continue;
            // Delete failures of the listed kinds are ignored, and the copy stays where it is.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }

    /// <summary>Whether an emergency copy should be offered over the saved file: it must
    /// exist and be newer than that file, or the file must be missing.</summary>
    internal static bool RecoverIsNewer(string recover, string? acp)
    {
        try
        {
            if (!File.Exists(recover)) return false;
            // An unsaved project (null) or a missing project file counts as older. Otherwise the
            // UTC write times are compared, and equal times give false. Any listed I/O error also
            // gives false, so no offer is made.
            return acp is null || !File.Exists(acp) ||
                   File.GetLastWriteTimeUtc(recover) > File.GetLastWriteTimeUtc(acp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return false; }
    }

    /// <summary>At an explicit open: offer the project's emergency copy, read only
    /// from its own path.</summary>
    private EditSession OfferRecovered(EditSession session, string acp)
    {
        // Only the copy beside the opened file is considered.
        string recover = acp + RecoverSuffix;
        if (!RecoverIsNewer(recover, acp)) return session;
        DateTime at = File.GetLastWriteTime(recover);
        // A project the user already chose to restore opens without asking again.
        bool known = PathCompare.Same(_restoreOnOpen, acp);
        _restoreOnOpen = null;
        // Declining sends the copy to the recycle bin and leaves the session as it was loaded.
        if (!known && !AxMessage.Confirm(this, "저장하지 않은 고친 내용을 되살릴까요?",
                $"앱이 비정상으로 끝나기 전에 비상 저장해 두었습니다({at:yyyy-MM-dd HH:mm}) · 안 하면 휴지통으로 보냅니다.",
                "되살리기", "휴지통으로", subject: acp))
        { RecycleRecover(recover); return session; }
        try
        {
            string text = File.ReadAllText(recover, System.Text.Encoding.UTF8);
            ProjectLoad loaded = ProjectFile.Read(text, acp, OutputDirectory);
            // The backup becomes the edit itself: dirty, so one save persists it.
            string? refusal = session.Do(new RestoreRecovered(loaded.Project)).Refusal;
            // On a refusal the session is returned unchanged, and the reason is shown in the
            // status text.
            if (refusal is not null) { StatusText.Text = "비상 저장본을 되살리지 못했습니다 · " + refusal; return session; }
            StatusText.Text = "비상 저장본을 되살렸습니다 · 저장하려면 " + ShortcutFor("edit.save");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        { StatusText.Text = "비상 저장본을 읽지 못했습니다 · " + ex.Message; }
        // The same session object is returned in every case. A restore is applied to it in place.
        return session;
    }

    /// <summary>At the first showing: offer the emergency copy of a project never saved,
    /// or else that of a saved project.</summary>
    private void QueueRecoveryOffer()
    {
        // IsVisibleChanged fires on both hiding and showing. Only the first time the window is
        // visible goes on.
        if (_recoverAsked || !IsVisible) return;
        _recoverAsked = true;
        // ApplicationIdle runs the offer after the dispatcher's higher-priority work. The
        // saved-project scan starts only when OfferUntitledRecovery returns false.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (!OfferUntitledRecovery()) Fire(OfferSavedRecoveryAsync(), "비상 저장본을 확인하지 못했습니다");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            { Report("비상 저장본을 확인하지 못했습니다", ex); }
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Offers the newest saved project with a newer emergency copy and opens it when
    /// asked; an edit, an export or a close started meanwhile wins.</summary>
    private async Task OfferSavedRecoveryAsync()
    {
        // A session that is already open means nothing is offered.
        if (_edit is not null) return;
        string folder = OutputDirectory;
        List<string> recent = _media.RecentProjects(8);
        // The folder and recent list are read on the UI thread, and the file scan runs on the
        // thread pool.
        string? acp = await Task.Run(() => FindSavedRecover(folder, recent));
        // These conditions are checked again after the await, because an export, a close or a new
        // session may have started during the scan.
        if (acp is null || _busy || _closeRequested || _edit is not null) return;
        DateTime at = File.GetLastWriteTime(acp + RecoverSuffix);
        if (!AxMessage.Confirm(this, "저장하지 않은 고친 내용이 있습니다",
                $"\"{Path.GetFileNameWithoutExtension(acp)}\" 를 고치던 중 저장하지 않고 꺼졌습니다({at:yyyy-MM-dd HH:mm} 비상 저장) · 열면 고친 상태로 엽니다.",
                "열기", "나중에", subject: acp)) return;
        // Marks the project so that OfferRecovered restores it without asking a second time.
        _restoreOnOpen = acp;
        await OpenProjectAsync(acp);
    }

    /// <summary>The existing project whose emergency copy is the newest one newer than it — from
    /// the recent projects and the output folder, the recovery folder aside.</summary>
    internal static string? FindSavedRecover(string folder, IEnumerable<string> recent)
    {
        // Each recent project becomes a candidate copy path whether or not that copy exists. The
        // filter below drops the missing ones.
        var candidates = new List<string>(recent.Select(p => p + RecoverSuffix));
        try
        {
            // Searches down to depth 4 and skips unreadable folders. Files whose parent folder is
            // named RecoverFolderName are left out, since those belong to unsaved projects.
            if (Directory.Exists(folder))
                candidates.AddRange(Directory.EnumerateFiles(folder, "*.axe.recover", new EnumerationOptions
                    { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true })
                    .Where(p => !string.Equals(Path.GetFileName(Path.GetDirectoryName(p)), RecoverFolderName, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { /* the media folder is unreadable; only recent projects can still offer */ }
        // Duplicates are removed ignoring case, and stripping RecoverSuffix gives the project
        // path. Only existing projects with a newer copy remain, and the one with the newest copy
        // is returned, or null.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(recover => (Recover: recover, Acp: recover[..^RecoverSuffix.Length]))
            .Where(c => File.Exists(c.Acp) && RecoverIsNewer(c.Recover, c.Acp))
            .OrderByDescending(c => File.GetLastWriteTimeUtc(c.Recover))
            .Select(c => c.Acp).FirstOrDefault();
    }

    /// <summary>Offers the newest emergency copy of a project never saved; true when one
    /// was found.</summary>
    private bool OfferUntitledRecovery()
    {
        // Returning false lets the saved-project scan run next.
        if (_busy || _closeRequested || !Directory.Exists(RecoverFolder)) return false;
        // Only the newest copy in the folder is offered, and older ones stay in place.
        FileInfo? recover = new DirectoryInfo(RecoverFolder).EnumerateFiles("*.axe.recover")
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (recover is null) return false;
        // The name shown is the file name without the ".axe" part and the suffix at its end.
        string owner = recover.Name[..^(".axe".Length + RecoverSuffix.Length)];
        if (!AxMessage.Confirm(this, $"저장하지 않은 프로젝트 \"{owner}\" 을(를) 되살릴까요?",
                $"앱이 비정상으로 끝나기 전에 비상 저장해 두었습니다({recover.LastWriteTime:yyyy-MM-dd HH:mm}) · 안 하면 휴지통으로 보냅니다.",
                "되살리기", "휴지통으로"))
        { RecycleRecover(recover.FullName); return true; }
        // If the user keeps the current work, nothing is restored, and true still ends the offer.
        if (!ConfirmDiscard()) return true;
        try
        {
            string text = File.ReadAllText(recover.FullName, System.Text.Encoding.UTF8);
            ProjectLoad loaded = ProjectFile.Read(text, recover.FullName, OutputDirectory);
            // A fresh session is built from the copy, and then RestoreRecovered is applied with a
            // record copy. This leaves the session dirty, so one save keeps it.
            EditSession restored = EditSession.FromProject(loaded.Project);
            string? refusal = restored.Do(new RestoreRecovered(loaded.Project with { })).Refusal;
            if (refusal is not null) { StatusText.Text = "비상 저장본을 되살리지 못했습니다 · " + refusal; return true; }
            // The session is attached only after the restore succeeded.
            AttachSession(restored);
            // The copy is deleted once it has been taken in. A failed delete is ignored and the
            // file remains.
            try { recover.Delete(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            StatusText.Text = "비상 저장본을 되살렸습니다 · " + ShortcutFor("edit.save") + " 로 저장하세요";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        { StatusText.Text = "비상 저장본을 읽지 못했습니다 · " + ex.Message; }
        return true;
    }

    private void RecycleRecover(string path)
    {
        // I/O and cancellation failures only go to the status text, and other exceptions
        // propagate.
        try { RecycleBin.Send(path, this); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        { StatusText.Text = "비상 저장본을 휴지통으로 보내지 못했습니다 · " + ex.Message; }
    }

    // ----- Save plan ------------------------------------------------------

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush cannot change and can be shared across threads.
        brush.Freeze();
        return brush;
    }

    private ProjectExportRequest SaveRequest(Project project, long from, long to, string output, bool mute,
        PixelRect? area, bool burnCaptions, bool captionTrack, ExportFormat format)
    {
        // With the timecode box unchecked, a fixed options value replaces the timecode area's
        // settings.
        TimecodeOptions timecode = ExportTimecode.IsChecked == true
            ? TimecodeArea.Options
            : new TimecodeOptions(false, default, "Consolas", RulerHeight, default, default, 30d, "#FFFFFF", TreeMin, true, true);
        // PartialBurn and SnapCuts come from the flags that ApplySaveFix sets and PrepareSavePlan
        // clears.
        return new ProjectExportRequest(project, from, to, output, mute, area, burnCaptions, timecode, format, null)
        {
            CaptionTrack = captionTrack,
            PartialBurn = _exportPartial,
            SnapCuts = _exportSnap,
        };
    }

    private void ShowSavePlan(SavePlan plan, ExportFormat format)
    {
        // The size is measured against the source bytes. When those are unknown (0), the plan's
        // own bytes are used, so the ratio is 1. For example, 500 MB of 2000 MB gives 0.25.
        long source = plan.SourceBytes > 0L ? plan.SourceBytes : plan.Bytes;
        double ratio = source > 0L ? (double)plan.Bytes / source : 1d;
        string time = "약 " + SavePlanner.TimeText(plan.Seconds);
        (string size, string unit) = SizeParts(plan.Bytes);
        ExportSizeValue.Text = size;
        ExportSizeUnit.Text = " " + unit;
        // Only the bar is clamped to 0–1. The percentage text below uses the unclamped ratio.
        SetExportRatio(Math.Clamp(ratio, 0d, 1d));
        bool copy = plan.Route == SaveRoute.Copy;
        ExportRatioText.Text = copy
            ? "원본 그대로 · " + time
            : plan.Route == SaveRoute.Partial
                ? "일부만 다시 구움 · " + time
                : $"원본의 {ratio * TreeMin:0}% · {time}";
        ExportRatioText.Foreground = copy ? SaveGood : SaveBad;
        string codec = EncodingProfile.Codecs.FirstOrDefault(c => c.Id == plan.Codec)?.Label ?? plan.Codec;
        string container = format.Container.ToUpperInvariant();
        // Only the Encode route names the output codec, and the other routes keep the source
        // codec.
        ExportCodecText.Text = plan.Route == SaveRoute.Encode ? container + " · " + codec : container + " · 원본 코덱";
        ExportConfirmSize.Text = copy ? size + " " + unit : $"{size} {unit} · {time}";
        ExportConfirm.Tag = copy ? null : "warn";
        ExportFastText.Visibility = copy ? Visibility.Visible : Visibility.Collapsed;
        ExportFastText.Text = "원본 그대로 저장합니다 · 영상을 다시 굽지 않습니다";
        ExportWarn.Visibility = copy ? Visibility.Collapsed : Visibility.Visible;
        // The Copy route hides the warning, and everything below only fills that warning.
        if (copy) return;
        ExportWarnTitle.Text = (plan.Route == SaveRoute.Partial ? "자막 구간만 다시 굽습니다 · 예상 " : "다시 굽습니다 · 예상 ") + time;
        ExportWarnWhy.Text = "까닭: " + string.Join(" · ", (IEnumerable<string>)plan.Reasons);
        // The buttons are rebuilt on each call, so choices from an earlier plan do not pile up.
        ExportFixes.Children.Clear();
        foreach (SaveFixOption option in plan.Fixes)
        {
            (string fixSize, string fixUnit) = SizeParts(option.Bytes);
            var button = new Button
            {
                Style = (Style)FindResource("ExportFixButton"),
                Content = $"{option.Label} — 약 {SavePlanner.TimeText(option.Seconds)} · {fixSize} {fixUnit}",
            };
            AutomationProperties.SetName(button, option.Label);
            SaveFix chosen = option.Fix;
            // Each button applies its own SaveFix, and that runs the estimate again.
            button.Click += (_, _) => ApplySaveFix(chosen);
            ExportFixes.Children.Add(button);
        }
        ExportFixLabel.Visibility = plan.Fixes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplySaveFix(SaveFix fix)
    {
        // Most choices only change export controls or flags. Mp4 checks the container radio button
        // tagged "mp4", and a value not listed only re-runs the estimate.
        switch (fix)
        {
            case SaveFix.CaptionTrack:
                ExportCaptionTrack.IsChecked = true;
                break;
            case SaveFix.NoTimecode:
                ExportTimecode.IsChecked = false;
                break;
            case SaveFix.CaptionTrackNoTimecode:
                ExportCaptionTrack.IsChecked = true;
                ExportTimecode.IsChecked = false;
                break;
            case SaveFix.PartialBurn:
                _exportPartial = true;
                break;
            case SaveFix.SnapCuts:
                _exportSnap = true;
                break;
            case SaveFix.Mp4:
                foreach (RadioButton choice in ExportContainerChoices.Children.OfType<RadioButton>())
                    if (choice.Tag as string == "mp4") choice.IsChecked = true;
                break;
        }
        UpdateExportEstimate();
    }

    private void OnExportCaptionChanged(object sender, RoutedEventArgs e)
    {
        // Changing the caption choice cancels a partial burn chosen earlier.
        _exportPartial = false;
        UpdateExportEstimate();
    }

    private void PrepareSavePlan()
    {
        // Each time the pane is prepared, both flags are cleared and timecode is turned back on.
        // Speeds load from the common settings when they are present, otherwise from the window's
        // own.
        _exportPartial = _exportSnap = false;
        ExportTimecode.IsChecked = true;
        SaveSpeed.Load((IEnumerable<KeyValuePair<string, double>>?)_settings.Common.SaveSpeeds ?? _settings.SaveSpeeds);
        // The AV1 hardware check runs once per window.
        if (_av1Asked) return;
        _av1Asked = true;
        Quietly(AskAv1Async(), "save-av1");
    }

    private async Task AskAv1Async()
    {
        // A non-null result from the check means AV1 hardware is not marked as available. Only a
        // null result turns it on and re-runs the estimate.
        if (await NvencSupport.CheckAsync("av1_nvenc", 320, 180) is not null) return;
        SavePlanner.Av1Hardware = true;
        UpdateExportEstimate();
    }

    /// <summary>
    /// Expected failures are logged by QuietlyAsync, and anything else reaches Fire's report.
    /// </summary>
    private void Quietly(Task task, string what) => Fire(QuietlyAsync(task, what), what);

    /// <summary>Cancellation passes silently; expected I/O failures are only logged.</summary>
    private static async Task QuietlyAsync(Task task, string what)
    {
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
        { CrashGuard.Log(what, ex); }
    }

    private void SampleSaveSpeed(ProjectExportRequest request, SavePlan plan)
    {
        // A Copy plan needs no speed sample, and any sample still pending is cancelled.
        if (plan.Route == SaveRoute.Copy)
        {
            _speedSample?.Cancel();
            return;
        }
        List<MediaSource> sources = FastExport.PieceCuts(request).Select(cut => cut.Source).DistinctBy(s => s.Id).ToList();
        // When captions are on and a source's keys are unknown, they are read in the background
        // and the estimate is refreshed.
        if (request.Captions && sources.Any(s => SourceKeys.Known(s) is null))
            Quietly(ReadKeysAsync(sources), "save-keys");
        if (plan.Route != SaveRoute.Encode) return;
        // The key joins codec, bitrate, captions, timecode and range. When it matches the last
        // finished sample, nothing is sampled again.
        string key = $"{plan.Codec}|{plan.Bitrate}|{request.Captions}|{request.Timecode.Enabled}|{request.From}|{request.To}";
        if (key == _speedSampled) return;
        // A new sample cancels the one before it.
        _speedSample?.Cancel();
        CancellationTokenSource sample = _speedSample = new CancellationTokenSource();
        Quietly(SampleAsync(request, plan, key, sample.Token), "save-sample");
    }

    private async Task ReadKeysAsync(List<MediaSource> sources)
    {
        foreach (MediaSource source in sources)
            await SourceKeys.GetAsync(source, CancellationToken.None);
        UpdateExportEstimate();
    }

    /// <summary>Encodes up to four seconds from the middle of the range to a temporary file
    /// and remembers how fast that went.</summary>
    private async Task SampleAsync(ProjectExportRequest request, SavePlan plan, string key, CancellationToken token)
    {
        string temp = Path.Combine(Path.GetTempPath(), "ax-save-sample-" + Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            // The 700 ms wait lets quick changes cancel the sample before any encoding starts.
            await Task.Delay(700, token);
            // The sample is abandoned if an export is running or the export window is not visible.
            if (_busy || _exporting || _exportWindow?.IsVisible != true) return;
            SequenceSettings sequence = request.Project.Sequence;
            // The sample is at most four seconds of frames. At 30 fps that is 120 frames, and a
            // 1000-frame range starts the sample 440 frames in, so it sits in the middle.
            long frames = Math.Min(request.To - request.From, (long)Math.Round(4d * sequence.FrameRate.Value));
            // A range shorter than one second of frames is not sampled.
            if (frames < sequence.FrameRate.Value) return;
            long from = request.From + (request.To - request.From - frames) / 2L;
            ProjectExportRequest sample = request with { From = from, To = from + frames, Output = temp, Mute = true, CaptionTrack = false };
            var clock = Stopwatch.StartNew();
            await ClipExporter.RunAsync(sample, null, token);
            // 0.6 s is taken off the elapsed time, with a floor of 0.2 s, so 2.0 s counts as 1.4
            // s. The result is stored as output pixels per second for this codec and source codec.
            double seconds = Math.Max(0.2, clock.Elapsed.TotalSeconds - 0.6);
            SaveSpeed.Remember(plan.Codec, ExportFlow.SourceCodecOf(request), ExportFlow.OutputPixels(sample) / seconds);
            // The key is recorded only after a finished sample, so a cancelled or failed one is
            // tried again.
            _speedSampled = key;
            _settings.Common.SetSaveSpeeds(SaveSpeed.Snapshot());
            UpdateExportEstimate();
        }
        finally
        {
            // The temporary file is removed whether the sample finished, was cancelled or failed.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void RememberBakeSpeed(ProjectExportRequest request, SavePlan plan, double seconds)
    {
        // The settings are written only when RememberBake reports that it kept the timing.
        if (ExportFlow.RememberBake(request, plan, seconds))
            _settings.Common.SetSaveSpeeds(SaveSpeed.Snapshot());
    }

    // ----- Send (another program's flow) ------------------------------------

    private void SetUpSend()
    {
        // The panes returned by Watch are shared with the media view, which also gets the send
        // menu.
        _send = new SendPanes(Sessions).Watch(this);
        _media.AddSendPanes(_send);
        _media.SendMenu = paths => Sessions.SendMenu(paths);
        Sessions.Notice += (_, text) => Notify(text);
    }

    /// <summary>Takes in clips sent from another program: shows the editor and brings it to
    /// the front, then loads them now, or once a running export has finished.</summary>
    public async Task ReceiveSentAsync(IReadOnlyList<string> paths, string frame)
    {
        Given(frame);
        if (_closeRequested) return;
        if (!IsVisible) OpenEditor();
        // A minimized window comes back in the maximized or normal state remembered in the
        // settings.
        if (WindowState == WindowState.Minimized)
            WindowState = _settings.EditorMaximized ? WindowState.Maximized : WindowState.Normal;
        WindowHelpers.BringToFront(this);
        // While busy, the paths are held in _pendingSend, replacing any held earlier, and loading
        // waits for idle.
        if (_busy)
        {
            _pendingSend = paths;
            Notify("내보내기가 끝나면 싣습니다 · " + (paths.Count == 1 ? Path.GetFileName(paths[0]) : paths.Count + "개"));
            WaitForIdle();
            return;
        }
        // When not busy, the clips load now.
        await LoadSentAsync(paths);
    }
}
