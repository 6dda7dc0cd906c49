/*
 * Exports the edited sequence's range to a file, names the output, saves one source frame as a
 * PNG, and handles editing shortcuts and the playhead readout. ExportRangeAsync checks its
 * preconditions and resolves the output path before changing any state. BeginExport then sets
 * _exporting and a cancellation source that StopExport cancels, and the finally block undoes each
 * step through EndExport. The planner picks a direct or partial-burn save, and falls back to a
 * full re-encode after a confirmation when that path refuses. _exportNameTyped and
 * _fillingExportName keep code-filled names apart from names the user typed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AX.Editing;

namespace EVRARO;

public sealed partial class MainWindow
{
    // ── 구간 내보내기 ──
    private bool CanExport => _edit is { } edit && ProjectQueries.SequenceLength(edit.Project) > 0;

    /// <summary>
    /// mute drops the audio, crop limits the picture to the stored output region, and whole is
    /// passed to ProjectQueries.ExportRange in place of the selected range. The method returns
    /// without doing anything while busy, while closing, or when no session is open.
    /// </summary>
    private async Task ExportRangeAsync(bool mute, bool crop = false, bool whole = false, bool burnCaptions = true, ExportFormat? format = null, bool captionTrack = false)
    {
        format ??= new ExportFormat("mp4", 100, 100);
        // These early returns come before BeginExport, so a refused call leaves the button, the
        // preview and the busy mark untouched.
        if (_busy || _closeRequested || _edit is not { } edit) return;
        if (IsRecording && !AxMessage.Confirm(this, "녹화 중에 내보낼까요?", "내보내기가 녹화 속도에 영향을 줄 수 있습니다.", "내보내기", "취소")) return;
        // This runs before edit.Project is read, so the range and the request are built from the
        // project as it stands after the call.
        FlushCaptions();
        var project = edit.Project;
        var (rangeStart, rangeEnd) = ProjectQueries.ExportRange(project, whole);
        // An empty or reversed range only sets the status text; no export state has been entered
        // yet.
        if (rangeEnd <= rangeStart) { StatusText.Text = "내보낼 구간이 너무 짧습니다"; return; }

        PixelRect? region = null;
        if (crop)
        {
            // ExportCropArea yields null when no region is stored, or when EvenCrop rejects it as
            // under 16 pixels or outside the frame.
            if (ExportCropArea() is not { } crop_) { StatusText.Text = "영역 저장 실패 · 자를 영역을 다시 지정하세요."; return; }
            region = crop_;
        }

        // 정한 이름 — 적힌 그대로 + 충돌 번호(.partial 도 보는 sibling). 급행·다시 굽기 두 길 공통.
        string output;
        try
        {
            // The path is resolved before export mode begins, so an invalid typed name
            // (ArgumentException) or 999 taken names (IOException) ends the call with only a
            // status message.
            output = TypedExportPath(format.Extension) ?? AutoExportPath(edit, mute, crop, format.Extension);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText.Text = "구간 저장 실패 · " + ex.Message;
            return;
        }
        // From here on, each state change (export mode, the busy mark, the suspended preview) is
        // undone in the finally block, whichever way the method leaves.
        var cancel = BeginExport();
        var savingMark = AppBusy.Enter("Saving");
        SuspendPreview(true);
        // Each run takes a new number, so a progress report from an earlier run that arrives late
        // fails the run check and cannot overwrite the status.
        var run = ++_exportRun;
        var doing = crop ? "선택 영역 자르는 중…" : mute ? "선택 구간 사운드 없이 저장 중…" : "선택 구간 저장 중…";
        StatusText.Text = doing;
        var progress = new Progress<double>(done =>
        {
            // Progress<T> posts reports to the context it was created on, here the UI thread, so
            // the status and button can be updated directly.
            if (!_exporting || run != _exportRun) return;
            StatusText.Text = $"{doing} {done * TreeMin:0}%";
            ShowExportProgress(done);
        });
        try
        {
            // 저장이 CPU·디스크에 자리 잡는 동안 표본 시험은 덜 맡는다.
            _speedSample?.Cancel();
            var request = SaveRequest(project, rangeStart, rangeEnd, output, mute, region, burnCaptions, captionTrack, format);
            // 길 고르기.
            var plan = SavePlanner.Plan(request, true);
            // For the Bake route the planner's reasons become the text shown when the user is
            // asked to confirm the slow re-encode.
            string? fastWhy = plan.Route == SaveRoute.Bake ? string.Join(" · ", plan.Reasons) : null;

            // The Partial route re-encodes only part of the range, and it needs its own
            // confirmation; declining ends the export before any file is written.
            if (plan.Route == SaveRoute.Partial
                && !SlowSave.ConfirmPartial(this, string.Join(" · ", plan.Reasons), plan.Seconds))
            {
                StatusText.Text = "저장하지 않았습니다 · 자막 굽기를 취소했습니다";
                return;
            }

            // The Partial route and any other route except Bake try FastExport first, and
            // PartialBurn is set only for Partial. Success returns early, so the re-encode code
            // below is skipped.
            if (plan.Route != SaveRoute.Bake)
            {
                request = request with { PartialBurn = plan.Route == SaveRoute.Partial };
                try
                {
                    doing = plan.Route == SaveRoute.Partial ? "자막 구간 굽는 중…" : "그대로 저장 중…";
                    StatusText.Text = doing;
                    var result = await FastExport.RunAsync(request, progress, cancel.Token);
                    RefreshRecent();
                    SelectClip(output);
                    // A positive EncodedSeconds means part of the range was re-encoded. Otherwise
                    // the status reports that nothing was re-encoded.
                    StatusText.Text = (result.EncodedSeconds > 0
                        ? $"저장 완료 · {result.EncodedSeconds:0.#}초만 다시 구움 · " : "저장 완료 · 다시 굽지 않음 · ")
                        + output;
                    return;
                }
                catch (FastExportRefusedException ex)
                {
                    // A refusal is not an error. Its message becomes the reason for the re-encode
                    // prompt and is added to the progress text, and control falls through to the
                    // slow path.
                    fastWhy = ex.Message;
                    doing = (crop ? "선택 영역 자르는 중…" : "선택 구간 저장 중…") + " (" + ex.Message + ")";
                    StatusText.Text = doing;
                }
            }

            // 느린 길(다시 굽기) — 왜인지·얼마나 걸릴지 적어 묻는다.
            var why = fastWhy ?? "그대로 저장할 수 없습니다";
            // Both a Bake plan and a refused fast save reach this prompt; declining leaves no
            // file, so EndExport restores the button at once.
            if (!SlowSave.Confirm(this, why, plan.BakeSeconds, plan.Codec))
            {
                StatusText.Text = "저장하지 않았습니다 · 다시 굽기를 취소했습니다(" + why + ")";
                return;
            }

            StatusText.Text = doing;
            // The elapsed time is handed to RememberBakeSpeed together with the request and plan,
            // which are already known here.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var exact = await ClipExporter.RunAsync(request, progress, cancel.Token);
            RememberBakeSpeed(request, plan, clock.Elapsed.TotalSeconds);
            // Only the re-encode path records the value ClipExporter returns under the output
            // path.
            _fileOptions[output] = exact;
            RefreshRecent();
            SelectClip(output);
            StatusText.Text = (crop ? "영역 저장 완료 · " : "구간 저장 완료 · ") + output + (fastWhy is null ? "" : " · 다시 구운 까닭: " + fastWhy);
        }
        catch (OfflineSourcesException ex)
        {
            // 원본을 찾지 못함 — 내보내지 않는다.
            var names = ex.Sources.Select(s => string.IsNullOrEmpty(s.Name) ? s.Id : s.Name).ToList();
            // Each missing source is listed by Name, or by Id when Name is null or empty.
            StatusText.Text = $"원본 {names.Count}개를 찾지 못해 내보내지 않았습니다 · " + string.Join(", ", names);
            AxMessage.Tell(this, $"원본 {names.Count}개를 찾지 못해 내보내지 않았습니다",
                "원본을 원래 자리(또는 프로젝트 · 저장 폴더)에 두고 프로젝트를 다시 열면 이어집니다.",
                AxMessageIcon.Warning, string.Join("\n", names));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // 멈췄으면 완성 파일도 부품도 없다.
            StatusText.Text = "내보내기를 멈췄습니다 · 파일은 만들지 않았습니다";
        }
        catch (Exception ex) { Report(crop ? "영역 저장 실패" : "구간 저장 실패", ex); }
        finally
        {
            // Cancellation is caught only when this run's own token asked for it; any other
            // OperationCanceledException goes to Report. Success is judged by whether the output
            // file exists, so a failed or stopped run that left no file restores the Export button
            // without the saved hold.
            SuspendPreview(false);
            EndExport(cancel, saved: File.Exists(output));
            savingMark.Dispose();
            // After a real save the typed flag is cleared, so the next export and the preview go
            // back to an automatic name.
            if (File.Exists(output)) { _exportNameTyped = false; RefreshExportName(); }
        }
    }

    /// <summary>
    /// _exporting is set before ShowStopButtons so the stop controls appear. The source is kept in
    /// _exportCancel so that StopExport and AskStopExport can reach it.
    /// </summary>
    private CancellationTokenSource BeginExport()
    {
        _exporting = true;
        var cancel = _exportCancel = new CancellationTokenSource();
        StartExportButton();
        ShowStopButtons();
        UpdateCropButton();
        return cancel;
    }

    private void EndExport(CancellationTokenSource cancel, bool saved = false)
    {
        _exporting = false;
        FinishExportButton(saved);
        // The field is cleared only if it still holds this run's source, so a newer run's source
        // stays reachable; this run's source is disposed either way.
        if (ReferenceEquals(_exportCancel, cancel)) _exportCancel = null;
        cancel.Dispose();
        ShowStopButtons();
        UpdateExportEstimate();
        UpdateCropButton();
    }

    /// <summary>내보내기를 멈춘다(진행 중이 아니면 무시).</summary>
    private void StopExport()
    {
        var cancel = _exportCancel;
        // Repeated stop requests, or a request with no export running, do nothing and leave the
        // status text as it is.
        if (cancel is null || cancel.IsCancellationRequested) return;
        StatusText.Text = "내보내기를 멈추는 중…";
        cancel.Cancel();
    }

    /// <summary>멈춤 칸은 저장 중에만 보인다.</summary>
    private void ShowStopButtons()
    {
        StatusStop.Visibility = _exporting ? Visibility.Visible : Visibility.Collapsed;
        if (!_exporting) return;
        // 굽는 동안엔 확인 칸이 멈추기 칸이 된다.
        ExportConfirm.IsEnabled = true;
        ExportConfirmText.Text = "멈추기";
        ExportConfirmSize.Text = "";
    }

    private void OnStatusStopClick(object sender, RoutedEventArgs e) => StopExport();

    /// <summary>저장 중이면 멈출지 묻는다 — 말릴 저장이 없으면 묻지 않는다.</summary>
    private bool AskStopExport(string what)
    {
        // The check is on _busy rather than _exporting. If the user agrees, the call only requests
        // cancellation and returns true without waiting for the export to end.
        if (!_busy) return true;
        if (!AxMessage.Confirm(this, $"내보내기를 멈추고 {what}?", "만들던 파일은 지워집니다. 계속 저장하려면 [계속 저장] 을 누르세요.", "멈추기", "계속 저장"))
            return false;
        StopExport();
        return true;
    }

    // ── 결과 이름 ──
    private static string ExportNameOf(EditSession edit) => edit.FirstVideo ?? edit.FilePath ?? "AX";

    /// <summary>정하지 않은 이름 — 컷은 다음 구간 이름, 영역은 다음 크롭 이름.</summary>
    private string AutoExportPath(EditSession edit, bool mute, bool crop, string extension) =>
        crop ? NextCropPath(ExportNameOf(edit), extension) : NextTrimPath(ExportNameOf(edit), mute, extension);

    /// <summary>직접 적은 이름 — 적지 않았으면 null.</summary>
    private string? TypedExportPath(string extension) =>
        _exportNameTyped ? TypedPath(ExportNameInput.Text, OutputDirectory, extension) : null;

    /// <summary>적은 이름을 폴더에 두되, 겹치면 _02·_03 … 을 붙인다(.partial 도 본다).</summary>
    internal static string? TypedPath(string? typed, string folder, string extension)
    {
        // An empty cleaned name returns null, so TypedExportPath falls back to the automatic path.
        // With "clip" and ".mp4" the tries are clip.mp4, then clip_02.mp4 through clip_999.mp4,
        // each also skipped while a sibling such as clip.partial.mp4 exists.
        var name = CleanExportName(typed, extension);
        if (name.Length == 0) return null;
        for (var n = 1; n <= 999; n++)
        {
            var path = Path.Combine(folder, n == 1 ? name + extension : $"{name}_{n:00}{extension}");
            if (!File.Exists(path) && !File.Exists(Path.ChangeExtension(path, "partial.mp4"))) return path;
        }
        throw new IOException("같은 이름이 999개를 넘었습니다. 다른 이름을 적으세요.");
    }

    /// <summary>앞뒤 공백·확장자·끝 점을 떼고, 파일 이름에 못 쓰는 글자가 있으면 거절한다.</summary>
    internal static string CleanExportName(string? text, string extension)
    {
        // For "  demo.MP4 " with ".mp4" the result is "demo" (the extension check ignores case and
        // strips the extension once), and "take 1. " becomes "take 1". Invalid file-name
        // characters throw instead of being removed.
        var name = (text ?? "").Trim();
        if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - extension.Length).Trim();
        name = name.TrimEnd('.', ' ');
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("파일 이름에 쓸 수 없는 글자가 있습니다 · \\ / : * ? \" < > |");
        return name;
    }

    /// <summary>자동 이름을 다시 채운다 — 직접 적은 이름은 그대로 둔다.</summary>
    private void RefreshExportName()
    {
        // The handler can run before the named controls exist, so a null box means nothing to
        // refresh.
        if (ExportNameInput is null) return;
        // 적은 이름을 든 채의 갈아엎기는 보여 둘 대상이 바뀌었을 뿐 — 적은 이름은 건드리지 않는다.
        if (!_exportNameTyped)
        {
            var name = "";
            if (_edit is { } edit)
            {
                // When the automatic path cannot be built, the box is left empty instead of
                // showing an error.
                try { name = Path.GetFileNameWithoutExtension(AutoExportPath(edit, !(ExportAudio.IsChecked ?? false), ExportCrop.IsChecked ?? false, CurrentExportFormat().Extension)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            }
            if (ExportNameInput.Text != name)
            {
                // The flag keeps OnExportNameChanged from treating this programmatic fill as a
                // typed name; the finally block clears it even if setting Text throws.
                _fillingExportName = true;
                try { ExportNameInput.Text = name; }
                finally { _fillingExportName = false; }
            }
        }
        UpdateOutputPreview();
    }

    private void OnExportNameChanged(object sender, TextChangedEventArgs e)
    {
        // A name counts as typed only if it has non-blank text, so clearing the box returns to
        // automatic naming.
        if (!_fillingExportName) _exportNameTyped = ExportNameInput.Text.Trim().Length > 0;
        UpdateOutputPreview();
    }

    /// <summary>칸에서 나간 자리 — 손대지 않았던 이름은 다시 보여 준다.</summary>
    private void OnExportNameLeft(object sender, RoutedEventArgs e)
    {
        if (!_exportNameTyped) RefreshExportName();
    }

    /// <summary>저장 폴더 + 결과 이름 미리보기 — 정하지 않았으면 갈 자리, 정했으면 적힌 그대로의 경로.</summary>
    private void UpdateOutputPreview()
    {
        // Until a session opens, only the output folder can be shown; errors from name checks
        // appear in the preview text itself.
        if (OutputPreview is null || ExportNameInput is null) return;   // InitializeComponent 안쪽 호출(름찾기 전) 가드.
        if (_edit is not { } edit) { OutputPreview.Text = "저장 폴더 · " + OutputDirectory; return; }
        try
        {
            var extension = CurrentExportFormat().Extension;
            OutputPreview.Text = "저장 · " + (TypedExportPath(extension) ?? AutoExportPath(edit, !(ExportAudio.IsChecked ?? false), ExportCrop.IsChecked ?? false, extension));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { OutputPreview.Text = ex.Message; }
    }

    /// <summary>구간 저장 출력 — 저장 폴더에 갈 다음 이름.</summary>
    private string NextTrimPath(string source, bool mute, string extension = ".mp4")
        => AX.Editing.ExportFlow.NextTrimPath(source, OutputDirectory, mute, extension);

    private string NextCropPath(string source, string extension = ".mp4")
        => AX.Editing.ExportFlow.NextCropPath(source, OutputDirectory, extension);

    /// <summary>시퀀스 영역을 인코더가 받는 짝수 치수로 좁힌다(16 미만이거나 벗어나면 null).</summary>
    private static PixelRect? EvenCrop(PixelRect area, int videoWidth, int videoHeight)
    {
        // Odd values are rounded down to even. Example: area (101, 51, 301, 201) on 1920×1080
        // gives x=100, y=50, width=min(301, 1820)=301→300 and height=200. Anything under 16 or
        // past the frame edge returns null.
        var x = (area.X / 2) * 2;
        var y = (area.Y / 2) * 2;
        var width = (Math.Min(area.Width, videoWidth - x) / 2) * 2;
        var height = (Math.Min(area.Height, videoHeight - y) / 2) * 2;
        if (width < 16 || height < 16 || x + width > videoWidth || y + height > videoHeight) return null;
        return new PixelRect(x, y, width, height);
    }

    private PixelRect? ExportCropArea()
    {
        var seq = _edit?.Project;
        return seq?.Output is { Region: { } region }
            ? EvenCrop(region, seq.Sequence.Width, seq.Sequence.Height)
            : null;
    }

    private void OnCropPicked(object? sender, Int32Rect? region) => PickCrop(region);

    private void PickCrop(Int32Rect? region)
    {
        // The status text changes only when RunEdit reports the region edit as applied, but the
        // on-screen crop outline is refreshed in every case.
        if (_edit is not null
            && RunEdit(new SetOutputRegion(region is { } r ? new PixelRect(r.X, r.Y, r.Width, r.Height) : null)))
            StatusText.Text = (_edit.Project.Output.Region is { } p
                ? $"크롭 영역 {p.Width} × {p.Height} · 위치 {p.X}, {p.Y}"
                : "크롭 영역 해제") + " · " + ShortcutFor("edit.undo") + " 로 되돌리기";
        ShowCropRegion();
    }

    private void ShowCropRegion()
        => CropArea.Show(_edit?.Project.Output.Region is { } r
            ? new Int32Rect(r.X, r.Y, r.Width, r.Height)
            : null);

    /// <summary>Export 칸에 지금 적힌 글자.</summary>
    public string ExportButtonLabel => ExportButtonText.Text;

    /// <summary>타이틀바 Export 칸을 진행 칸으로 바꾼다.</summary>
    private void StartExportButton()
    {
        // A pending saved-state timer from the last export is stopped first; otherwise its wipe
        // could reset the ring during this run.
        _exportSavedHold?.Stop();
        _exportEta.Reset();
        _exportClock.Restart();
        ExportRing.Reset();
        ExportRing.Visibility = Visibility.Visible;
        // The original background is stored only if none is held yet, so a second start before
        // RestoreExportButton cannot record the busy brush as the original.
        if (_exportButtonBackground is null)
        {
            _exportButtonBackground = ExportButton.ReadLocalValue(Control.BackgroundProperty);
            ExportButton.Background = ExportBusyBrush;
        }
        ExportButtonIcon.Visibility = Visibility.Collapsed;
        // 잡는 동안만 칸을 넓혀 글을 가운데에 앉힌다 — 되돌림은 RestoreExportButton.
        ExportButtonText.MinWidth = 118;
        ExportButtonText.Text = _exportEta.Label;
        RefitTitleBar();
    }

    private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // A frozen brush is immutable, so WPF can share it without tracking changes.
        brush.Freeze();
        return brush;
    }

    private void ShowExportProgress(double done)
    {
        if (!_exporting) return;     // 저장됨 칸이 잡아 둔 동안 찾아온 진행 보고 — 안 지운 꼬리 채움을 되붙이지 않는다.
        _exportEta.Report(done, _exportClock.Elapsed.TotalSeconds);
        ExportButtonText.Text = _exportEta.Label;
        // A null fraction draws the ring as empty.
        ExportRing.GlideTo(_exportEta.Fraction ?? 0);
    }

    /// <summary>저장됐으면 꽉 찬 칸을 잠시 비추고, 아니면 곧장 되돌린다.</summary>
    private void FinishExportButton(bool saved)
    {
        _exportClock.Stop();
        if (!saved) { RestoreExportButton(); return; }
        // Removing the running animation is needed because an active animation would override the
        // plain Progress value of 1.
        ExportRing.BeginAnimation(ExportRing.ProgressProperty, null);
        ExportRing.Progress = 1;
        ExportButtonText.Text = "저장됨";
        // A single timer is created once and reused; Stop then Start restarts its full interval
        // for each save.
        _exportSavedHold ??= NewSavedHold();
        _exportSavedHold.Stop();
        _exportSavedHold.Start();
    }

    private DispatcherTimer NewSavedHold()
    {
        var timer = new DispatcherTimer { Interval = SavedHold };
        timer.Tick += (_, _) =>
        {
            // The timer fires once. If a new export has begun in the meantime, the wipe is skipped
            // and the button stays in progress mode.
            timer.Stop();
            if (_exporting) return;
            var wipe = new DoubleAnimation(0, 1, TailWipe) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            wipe.Completed += (_, _) => { if (!_exporting) RestoreExportButton(); };
            ExportRing.BeginAnimation(ExportRing.TailProperty, wipe);
        };
        return timer;
    }

    private void RestoreExportButton()
    {
        _exportSavedHold?.Stop();
        ExportRing.Reset();
        ExportRing.Visibility = Visibility.Collapsed;
        if (_exportButtonBackground is { } background)
        {
            // ReadLocalValue returns UnsetValue when no local background was set, and in that case
            // the local value is cleared instead of being set to the sentinel.
            if (ReferenceEquals(background, DependencyProperty.UnsetValue)) ExportButton.ClearValue(Control.BackgroundProperty);
            else ExportButton.SetValue(Control.BackgroundProperty, background);
        }
        _exportButtonBackground = null;
        ExportButtonIcon.Visibility = Visibility.Visible;
        ExportButtonText.MinWidth = 0;   // Export 라벨로 되돌리며 넓혀 둔 칸을 늘 놓는다.
        ExportButtonText.Text = "Export";
        RefitTitleBar();
    }

    // ── 그림으로 저장 ──
    // 재생헤드 자리의 원본 장면 한 장을 ffmpeg 로 뽑아 PNG 로 쓴다.
    /// <summary>원본에서 그 시각의 첫 영상 트랙 한 장만 뽑는 ffmpeg 인자.</summary>
    internal static string[] FrameArguments(string source, TimeSpan at, string output)
        => ["-hide_banner", "-v", "error",
            "-ss", Math.Max(0, at.TotalSeconds).ToString("0.000", CultureInfo.InvariantCulture),
            "-i", source,
            "-map", "0:v:0",
            "-frames:v", "1",
            "-an", "-sn", "-dn",
            "-y", output];

    /// <summary>그림 이름의 밑그림 — 원본 이름에 그 장면의 시각을 붙인다. 시각은 밀리초까지 적어, 잰 걸음으로 고른 연달은 장면도 저마다 제 이름을 얻는다.</summary>
    internal static string FrameStem(string source, TimeSpan at)
        => Path.GetFileNameWithoutExtension(source) + " " + at.ToString(@"hh\-mm\-ss\.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// The button is enabled only when no frame save is running and the playhead's source file
    /// exists on disk.
    /// </summary>
    private bool CanSaveFrame() => !_sendingFrame && SourceAtPlayhead() is ({ } source, _) && File.Exists(source);

    private void SaveFrame()
    {
        if (SourceAtPlayhead() is not ({ } source, var at) || !File.Exists(source))
        {
            StatusText.Text = "재생헤드 자리에 원본 장면이 없습니다";
            return;
        }
        // The task is not awaited; SaveFrameAsync catches its expected failures itself and reports
        // them through the status text.
        _ = SaveFrameAsync(source, at);
    }

    private async Task SaveFrameAsync(string source, TimeSpan at)
    {
        // The flag is checked and set on the UI thread, so rapid key presses start at most one
        // extraction at a time.
        if (_sendingFrame) return;   // 잰 걸음을 연달아 눌러도 한 장씩만.
        _sendingFrame = true;
        try
        {
            var common = _settings.Common;
            common.Reload();
            // The day folder is built from the current local time, not from the frame's time.
            var folder = Path.Combine(common.ShotCaptureDirectory, Shot.ShotTaker.DayFolder(DateTime.Now));
            // 다른 프로그램이 보는 폴더에 만들다 만 파일이 보이지 않게, 숨은 이름으로 온전히 만든 뒤 옮긴다.
            var temp = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".png");
            string? saved = null;
            try
            {
                // 그 한 장을 뽑는다.
                await Task.Run(() => Directory.CreateDirectory(folder));
                // The ffmpeg run is limited to 30 seconds, and its output goes to the hidden
                // temporary name.
                await MediaTools.RunAsync("ffmpeg", TimeSpan.FromSeconds(30), FrameArguments(source, at, temp));
                // 겹치지 않는 이름을 찾아 옮긴다.
                saved = await Task.Run<string?>(() =>
                {
                    // 뽑지 못했으면 옮길 파일이 없다.
                    if (!File.Exists(temp)) return null;
                    // For talk.mp4 at 1:02:03.456 the stem is "talk 01-02-03.456"; if that name is
                    // taken, the tries go on with "talk 01-02-03.456 (2).png", "(3)" and so on.
                    var stem = FrameStem(source, at);
                    var path = Path.Combine(folder, stem + ".png");
                    for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}).png");
                    File.Move(temp, path);
                    return path;
                });
            }
            finally
            {
                // If the move did not happen, the temporary file is removed here; a failed delete
                // is ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { /* 남아 있어도 다음에 뽑는 그림과 이름이 겹치지 않음 — 부품 이름이다. */ }
            }
            // A null result means ffmpeg produced no file, and that case is reported without an
            // exception.
            if (saved is null) { StatusText.Text = "지금 장면을 그림으로 쓰지 못했습니다"; return; }
            StatusText.Text = "장면을 그림으로 저장했습니다 · " + saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            // Only these exception types are logged and shown; any other exception escapes the
            // fire-and-forget task.
            CrashGuard.Log("frame-save", ex);
            StatusText.Text = "지금 장면을 저장하지 못했습니다 · " + ex.Message;
        }
        finally { _sendingFrame = false; }
    }

    // ── 단축키(설정 · 단축키 탭의 이름과 같은 행) ──
    /// <summary>그 행에 적힌 단축키 글자.</summary>
    public string ShortcutFor(string id) => _settings.ShortcutFor(id);

    /// <summary>
    /// A shortcut text that fails to parse matches no key.
    /// </summary>
    public bool IsShortcut(string id, System.Windows.Input.KeyEventArgs e)
        => ShortcutKey.TryParse(_settings.ShortcutFor(id), out var key) && key.Matches(e);

    /// <summary>단축키가 바뀌었음을 알린다.</summary>
    public event EventHandler? ShortcutsChanged;

    private void OnStepBackClick(object sender, RoutedEventArgs e) => Step(-1);

    private void OnStepForwardClick(object sender, RoutedEventArgs e) => Step(1);

    /// <summary>재생 버튼 모양 — 재생 중엔 멈춤 글리프, 멈춰 있으면 재생 글리프.</summary>
    private void UpdatePlayGlyph()
    {
        if (PlayGlyph is null) return;
        PlayGlyph.Visibility = _playing ? Visibility.Collapsed : Visibility.Visible;
        PauseGlyph.Visibility = _playing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>재생 위치 칸 — 프레임 번호와 타임코드를 적고, 고른 쪽을 크게 보인다.</summary>
    private void UpdatePositionText(TimeSpan position)
    {
        if (PositionText is null) return;   // InitializeComponent 안쪽 호출(름찾기 전) 가드.
        _positionAt = position;
        var fps = TimelineFps;
        // The small added amounts keep float error from dropping a frame. Example: 30 fps at 2.5 s
        // gives frame 75.
        var frame = (long)Math.Floor((position.TotalSeconds + 1e-7) * fps + 1e-6);
        var memo = (frame, Playhead.Maximum, fps, _positionFrameFirst);
        // The memo also holds the playhead length, the rate and the display order, so a change to
        // any of them redraws the text even when the frame is the same.
        if (memo == _positionShown) return;   // 보이는 글자가 그대로면 건드리지 않는다.
        _positionShown = memo;
        // Example: a 120-second timeline at 30 fps has 3600 frames, so digits = max(5, 4) = 5 and
        // frame 75 shows as "00075".
        var digits = Math.Max(5, ((long)Math.Floor(Playhead.Maximum * fps + 1e-6)).ToString(CultureInfo.InvariantCulture).Length);
        var roman = frame.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        // A fractional rate such as 29.97 is rounded to 30 for the timecode fields, so frame 75
        // reads 0:00:02:15.
        var fpsBase = Math.Max(1L, (long)Math.Round(fps));
        var f = frame / fpsBase;   // 초로 내림(넘친 프레임은 마지막 칸에)
        var relative = string.Create(CultureInfo.InvariantCulture, $"{f / 3600}:{f / 60 % 60:00}:{f % 60:00}:{frame % fpsBase:00}");
        var rate = fps.ToString("0.###", CultureInfo.InvariantCulture);
        PositionText.Text = _positionFrameFirst ? roman : relative;
        PositionSubText.Text = (_positionFrameFirst ? relative : roman) + " (" + rate + " fps)";
    }

    /// <summary>재생 위치 칸을 누르면 프레임 번호와 시간 코드가 자리를 바꾼다.</summary>
    private void OnPositionTextClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The tooltip always describes what the next click will show.
        _positionFrameFirst = !_positionFrameFirst;
        if (sender is FrameworkElement box)
            box.ToolTip = _positionFrameFirst ? "재생 위치 · 누르면 타임코드를 크게" : "재생 위치 · 누르면 프레임 번호를 크게";
        UpdatePositionText(_positionAt);
    }

    /// <summary>편집 단축키 — 설정의 단축키 행대로 재생·되돌리기·다시 실행·저장·In/Out·구간·프레임 이동·내보내기·그림 저장.</summary>
    private void OnEditKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys typed into text boxes are left to the box.
        if (e.OriginalSource is System.Windows.Controls.TextBox)
            return;
        // Panel keys are handled even with no session open.
        if (PanelKey(e)) { e.Handled = true; return; }   // 패널 단축키
        if (_edit is null) return;
        if (e.Key == System.Windows.Input.Key.Escape)   // 끌던 것을 거둔다
        {
            if (CancelDrags()) { e.Handled = true; StatusText.Text = "끌던 것을 거뒀습니다"; }
            return;
        }
        if (ViewerHandDown(e)) { e.Handled = true; return; }   // 보기 창 손 도구

        // The first matching shortcut wins, so if two rows share a key, the earlier row in this
        // chain takes it.
        if (IsShortcut("edit.play", e)) OnPlayClick(this, new RoutedEventArgs());
        else if (IsShortcut("edit.undo", e)) Undo();
        else if (IsShortcut("edit.redo", e)) Redo();
        else if (IsShortcut("edit.save", e)) SaveProject();
        else if (IsShortcut("edit.saveAs", e)) SaveProjectAs();
        else if (IsShortcut("edit.in", e)) SetMarkAtPlayhead(true);
        else if (IsShortcut("edit.out", e)) SetMarkAtPlayhead(false);
        else if (IsShortcut("edit.selectionStart", e)) SetSelectionStart();
        else if (IsShortcut("edit.selectionEnd", e)) SetSelectionEnd();
        else if (IsShortcut("edit.prev", e)) Step(-1);
        else if (IsShortcut("edit.next", e)) Step(1);
        else if (IsShortcut("edit.export", e)) OnExportConfirmClick(this, new RoutedEventArgs());
        else if (IsShortcut("edit.frameImage", e)) SaveFrame();
        else if (!TimelineKey(e)) return;
        // The key is marked handled only when some action matched; otherwise it keeps moving
        // through the event route.
        e.Handled = true;
    }
}
