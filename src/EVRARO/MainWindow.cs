/*
 * Connects the main window's controls to the caption inspector, the export popover, the
 * output-folder cleanup prompts and the media browser. Caption edits are forwarded to an optional
 * inspector object and media-list work to `_media`. The export panel is moved into an owned,
 * borderless window that is created once and hidden rather than closed. Its estimate is recomputed
 * from the current control states. Confirm, the context-menu item and crop apply all start an
 * export through `Fire(ExportRangeAsync(...))` with a failure message. Leftover and legacy file
 * cleanups are queued at idle priority, and each re-checks window state after its background scan
 * before asking.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AX.Editing;
using AX.Media;
using AX.Ui;
using Velopack;

namespace EVRARO;

public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
{
    /// <summary>
    /// Viewer captions are hidden before the inspector refreshes; when no inspector exists, only
    /// the hiding happens.
    /// </summary>
    private void UpdateInspector()
    {
        ShowViewerCaptions(false);
        _inspector?.Refresh();
    }

    /// <summary>
    /// Each caption handler uses a null-conditional call, so events raised before the inspector
    /// exists are dropped rather than failing.
    /// </summary>
    private void OnCapTextChanged(object sender, TextChangedEventArgs e) => _inspector?.TextChanged();

    private void OnCapSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => _inspector?.SizeChanged(e.NewValue);

    private void OnCapStyleChanged(object sender, RoutedEventArgs e) => _inspector?.StyleClicked();

    private void OnCapOutlineWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => _inspector?.OutlineWidthChanged(e.NewValue);

    private void OnCapFrameAlignClick(object sender, RoutedEventArgs e) => _inspector?.FrameAlignClicked(sender);

    private void OnCapAlignClick(object sender, RoutedEventArgs e) => _inspector?.AlignClicked(sender);

    private void OnCapOpacityChanged(object sender, double value) => _inspector?.OpacityChanged(value);

    private void OnCapColorPicked(object sender, string color) => _inspector?.ColorPicked(color, outline: false);

    private void OnCapOutlinePicked(object sender, string color) => _inspector?.ColorPicked(color, outline: true);

    private void OnCapFontClick(object sender, RoutedEventArgs e) => _inspector?.FontClicked();

    private void OnCapDeleteClick(object sender, RoutedEventArgs e) => _inspector?.DeleteClicked();

    /// <summary>
    /// Only Enter commits the boxes; every other key passes through untouched so typing still
    /// reaches the box.
    /// </summary>
    private void OnCapBoxKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking Enter handled stops it from routing further once the commit has consumed it.
        e.Handled = true;
        _inspector?.BoxesCommitted();
    }

    /// <summary>
    /// Runs the same commit as the Enter path, so both routes apply values identically.
    /// </summary>
    private void OnCapBoxCommit(object sender, RoutedEventArgs e) => _inspector?.BoxesCommitted();

    private void OnCapScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => _inspector?.ScaleChanged(e.NewValue);

    private void OnCropApplyClick(object sender, RoutedEventArgs e)
    {
        // Crop apply ignores the export panel's checkboxes: it passes false for the first flag,
        // true for crop, false for whole, true for burn, a null format and false for the caption
        // track.
        Fire(ExportRangeAsync(false, true, false, true, null, false), "영역을 잘라 내보내지 못했습니다");
    }

    private void OnCropSquareClick(object sender, RoutedEventArgs e)
    {
        // When `SquareOf` yields no area, the click does nothing.
        if (CropArea.SquareOf() is { } area)
        {
            PickCrop(area);
        }
    }

    private void OnCropEditClick(object sender, RoutedEventArgs e) => ShowCropInput();

    /// <summary>
    /// Passing null to `PickCrop` is how the crop selection is cleared.
    /// </summary>
    private void OnCropClearClick(object sender, RoutedEventArgs e) => PickCrop(null);

    /// <summary>
    /// Builds the popover window lazily and caches it, so the event subscriptions below are
    /// attached only once for the window's lifetime.
    /// </summary>
    private Window ExportWindow()
    {
        if (_exportWindow is not null)
        {
            return _exportWindow;
        }

        // The panel is detached from its host first because a WPF element can have only one
        // logical parent before it becomes another window's content.
        ExportHost.Content = null;
        var window = new Window
        {
            Owner = this,
            Content = ExportPanel,
            Title = "내보내기",
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            Foreground = Foreground,
            FontFamily = FontFamily,
            UseLayoutRounding = true,
        };
        // Closing is turned into hiding unless the main window is shutting down, so the cached
        // window and panel remain reusable.
        window.Closing += (_, e) =>
        {
            if (!_closeRequested)
            {
                e.Cancel = true;
                window.Hide();
            }
        };
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                window.Hide();
                e.Handled = true;
            }
        };
        // Hides the popover whenever the main window stops being visible, so it never lingers on
        // its own.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                window.Hide();
            }
        };
        return _exportWindow = window;
    }

    /// <summary>
    /// The panel is refreshed only when the popover goes from hidden to shown. `Activate` runs in
    /// both cases to bring an already-open popover forward.
    /// </summary>
    private void ShowExportWindow()
    {
        var window = ExportWindow();
        if (!window.IsVisible)
        {
            RefreshExportPanel();
            // Placement happens on the first successful show only. If the button has no
            // presentation source yet, `_exportPlaced` stays false and the next show tries again.
            if (!_exportPlaced &&
                PresentationSource.FromVisual(ExportButton)?.CompositionTarget is { } target)
            {
                // The button's bottom-right corner is converted from device pixels into window
                // units before positioning.
                var corner = target.TransformFromDevice.Transform(
                    ExportButton.PointToScreen(new Point(ExportButton.ActualWidth, ExportButton.ActualHeight)));
                var right = ExportPanel.Width + ExportPanel.Margin.Left + ExportPanel.Margin.Right;
                // Aligns the panel's right edge with the button's right edge and its top 6 units
                // below it. Example: width 360, margins 12, corner (1000, 40) gives Left 628 and
                // Top 34, so the panel spans x 640 to 1000 starting at y 46.
                window.Left = corner.X - right + ExportPanel.Margin.Right;
                window.Top = corner.Y - ExportPanel.Margin.Top + 6;
                _exportPlaced = true;
            }
            window.Show();
        }
        window.Activate();
    }

    /// <summary>
    /// The export button toggles the popover: it hides it when visible and otherwise shows and
    /// places it.
    /// </summary>
    private void OnExportPopoverClick(object sender, RoutedEventArgs e)
    {
        if (_exportWindow?.IsVisible == true)
        {
            _exportWindow.Hide();
            return;
        }
        ShowExportWindow();
    }

    private void OnExportCloseClick(object sender, RoutedEventArgs e) => _exportWindow?.Hide();

    /// <summary>
    /// Presses that start inside any button are ignored so title-bar buttons still click.
    /// `DragMove` is called only while the button is actually down.
    /// </summary>
    private void OnExportTitleDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source && FindParent<ButtonBase>(source) is not null)
        {
            return;
        }
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            _exportWindow?.DragMove();
        }
    }

    /// <summary>
    /// Walks up the visual tree starting with the child itself and returns the first node of type
    /// `T`, or null at the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child)
        where T : DependencyObject
    {
        for (var node = child; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is T match)
            {
                return match;
            }
        }
        return null;
    }

    private void OnExportRangeChanged(object sender, RoutedEventArgs e) => UpdateExportEstimate();

    private void OnExportOptionChanged(object sender, RoutedEventArgs e) => UpdateExportEstimate();

    /// <summary>
    /// Rebuilds the container radio buttons from scratch, with each button's `Tag` carrying the
    /// container id that `ChosenContainer` reads back.
    /// </summary>
    private void BuildContainerChoices()
    {
        ExportContainerChoices.Children.Clear();
        var notes = new List<string>();
        foreach (var container in ExportContainers.All)
        {
            var button = new RadioButton
            {
                Content = container.Label,
                Tag = container.Id,
                MinWidth = 64,
                Style = (Style)FindResource("ExportSegment"),
                IsChecked = container == ExportContainers.Default,
            };
            button.Checked += OnExportOptionChanged;
            ExportContainerChoices.Children.Add(button);
            if (container.Note is { } note)
            {
                notes.Add(note);
            }
        }
        // All container notes are joined into one tooltip; with no notes, the tooltip is cleared
        // instead of showing an empty one.
        ExportContainerTrack.ToolTip = notes.Count > 0 ? string.Join(Environment.NewLine, notes) : null;
    }

    /// <summary>
    /// Falls back to the default container id when no button is checked or the checked button's
    /// `Tag` is not a string.
    /// </summary>
    private string ChosenContainer() =>
        ExportContainerChoices.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string
            ?? ExportContainers.Default.Id;

    /// <summary>
    /// Quality and scale sliders are rounded to whole percents, e.g. 72.6 becomes 73. Scale is
    /// forced to 100 when shrinking is off.
    /// </summary>
    private ExportFormat CurrentExportFormat() => new(
        ChosenContainer(),
        (int)Math.Round(ExportQuality.Value),
        ExportShrink.IsChecked == true ? (int)Math.Round(ExportScale.Value) : 100);

    private void UpdateExportEstimate()
    {
        // Returns early while `ExportConfirmSize` is still unassigned, since the handlers calling
        // this can fire before all named elements exist.
        if (ExportConfirmSize is null)
        {
            return;
        }
        ExportConfirm.IsEnabled = !_busy && CanExport;
        ExportConfirmText.Text = _edit is null ? "영상을 먼저 불러오세요"
            : CanExport ? "내보내기"
            : "내보낼 클립이 없습니다";
        if (_busy)
        {
            ShowStopButtons();
        }
        UpdateExportRange();
        RefreshExportName();
        var format = CurrentExportFormat();
        ExportQualityText.Text = $"{format.Quality}%";
        ExportScale.IsEnabled = ExportShrink.IsChecked == true;
        ExportScaleText.Text = $"{(int)Math.Round(ExportScale.Value)}%";
        var project = _edit?.Project;
        // Without a loaded project, every readout is reset to a dash or empty, and the ratio bar
        // is emptied before returning.
        if (project is null)
        {
            ExportSizeValue.Text = ExportResolutionValue.Text = "—";
            ExportSizeUnit.Text = "";
            ExportRatioText.Text = "";
            ExportEstimate.Text = "영상을 먼저 불러오세요";
            ExportCodecText.Text = format.Container.ToUpperInvariant();
            ExportConfirmSize.Text = "";
            ExportWarn.Visibility = Visibility.Collapsed;
            ExportConfirm.Tag = null;
            SetExportRatio(0);
            return;
        }
        var sequence = project.Sequence;
        // The frame pair is start and end, and the duration is their difference clamped at zero.
        // Example: start 300, end 750 at 30 fps gives 450 frames, which is 15.00 seconds.
        var (range, whole) = ExportFrames(project);
        var seconds = sequence.FrameRate.ToSeconds(Math.Max(0L, whole - range));
        // `audio` is true when the audio box is unchecked, and it is passed on as the mute flag.
        var audio = ExportAudio.IsChecked != true;
        var crop = ExportCrop.IsChecked == true ? ExportCropArea() : null;
        // The caption row is enabled only when at least one caption clip lies inside the export
        // range.
        var burn = ProjectQueries.ClipsIn(project, range, whole, true).Any(hit => hit.Item2 is CaptionClip);
        ExportCaptionRow.IsEnabled = burn;
        var timecode = TimecodeArea.Options;
        ExportTimecode.IsEnabled = timecode is { Enabled: true, ShowsAny: true };
        // The empty path makes this request usable only for planning and speed sampling, never for
        // writing.
        var request = SaveRequest(
            project,
            range,
            whole,
            "",
            mute: audio,
            area: crop,
            burnCaptions: ExportCaptionBurn.IsChecked == true,
            captionTrack: ExportCaptionTrack.IsChecked == true,
            format: format);
        var plan = SavePlanner.Plan(request, true);
        var profile = SavePlanner.ProfileFor(project, range, whole);
        // The output resolution comes from the sequence size, the clip profile, the optional crop
        // and the chosen format.
        var screen = ClipExporter.Plan(profile, (sequence.Width, sequence.Height), crop, format);
        ExportResolutionValue.Text = $"{screen.Width} × {screen.Height}";
        ExportEstimate.Text = $"{seconds:0.00} 초  ·  {sequence.FrameRate.Value:0.##} fps";
        ShowSavePlan(plan, format);
        SampleSaveSpeed(request, plan);
    }

    /// <summary>
    /// Splits the bar into star columns, e.g. 0.25 gives 0.25* filled and 0.75* rest. The ratio
    /// must stay within 0 to 1, because `GridLength` rejects negative values.
    /// </summary>
    private void SetExportRatio(double ratio)
    {
        ExportRatioFill.Width = new GridLength(ratio, GridUnitType.Star);
        ExportRatioRest.Width = new GridLength(1 - ratio, GridUnitType.Star);
    }

    /// <summary>
    /// Uses binary units with the switch at 1 GiB: 1,572,864 bytes shows as 1.50 MB, and
    /// 1,610,612,736 bytes shows as 1.50 GB.
    /// </summary>
    private static (string Size, string Unit) SizeParts(long bytes) => bytes < 1_073_741_824L
        ? ($"{bytes / 1024.0 / 1024.0:0.00}", "MB")
        : ($"{bytes / 1024.0 / 1024.0 / 1024.0:0.00}", "GB");

    private void UpdateExportRange()
    {
        if (ExportRangeText is null)
        {
            return;
        }
        if (_edit is null)
        {
            ExportRangeText.Text = "";
            return;
        }
        var (start, end) = ExportSeconds();
        // Shows minutes, seconds and hundredths, e.g. 75.5 seconds reads 01:15.50.
        ExportRangeText.Text = $@"{TimeSpan.FromSeconds(start):mm\:ss\.ff} → {TimeSpan.FromSeconds(end):mm\:ss\.ff}";
    }

    /// <summary>
    /// With no project, the range falls back to the whole playhead span, starting at zero.
    /// </summary>
    private (double Start, double End) ExportSeconds()
    {
        var project = _edit?.Project;
        if (project is null)
        {
            return (0, Playhead.Maximum);
        }
        var (range, whole) = ExportFrames(project);
        var fps = project.Sequence.FrameRate;
        return (fps.ToSeconds(range), fps.ToSeconds(whole));
    }

    private void RefreshExportPanel()
    {
        PrepareSavePlan();
        RefreshExportName();
        UpdateCropButton();
    }

    private void OnExportConfirmClick(object sender, RoutedEventArgs e)
    {
        // While an export is running, the same confirm button stops it instead of starting
        // another.
        if (_busy)
        {
            StopExport();
            return;
        }
        var audio = ExportAudio.IsChecked != true;
        var crop = ExportCrop.IsChecked == true;
        var whole = ExportWhole.IsChecked == true;
        var burn = ExportCaptionBurn.IsChecked == true;
        var captionTrack = ExportCaptionTrack.IsChecked == true;
        Fire(ExportRangeAsync(audio, crop, whole, burn, CurrentExportFormat(), captionTrack), "내보내지 못했습니다");
    }

    /// <summary>
    /// The label's range is captured when the menu is built, but the checkboxes are read only when
    /// the item is clicked, matching the confirm button.
    /// </summary>
    private MenuItem ExportMenuItem()
    {
        var (start, end) = ExportSeconds();
        var label = $@"Export   {TimeSpan.FromSeconds(start):mm\:ss\.ff} → {TimeSpan.FromSeconds(end):mm\:ss\.ff}";
        return IconMenuItem(label, "Icon.Export", ShortcutFor("edit.export"), !_busy && CanExport, () =>
        {
            var audio = ExportAudio.IsChecked != true;
            var crop = ExportCrop.IsChecked == true;
            var whole = ExportWhole.IsChecked == true;
            var burn = ExportCaptionBurn.IsChecked == true;
            var captionTrack = ExportCaptionTrack.IsChecked == true;
            Fire(ExportRangeAsync(audio, crop, whole, burn, CurrentExportFormat(), captionTrack), "내보내지 못했습니다");
        }, false);
    }

    private void DescribeClip(string path, double duration, int width, int height, double fps, string codec = "", int sources = 1)
    {
        _inspector?.ShowClipInfo(path, duration, width, height, fps, codec, sources);
    }

    private void ClearClipInfo()
    {
        _inspector?.ClearClipInfo();
    }

    /// <summary>
    /// Clicking the path reveals the file only when a preview path is set.
    /// </summary>
    private void OnClipPathClick(object sender, RoutedEventArgs e)
    {
        if (_previewPath is { } path)
        {
            RevealInExplorer(path);
        }
    }

    /// <summary>
    /// The leftover check is queued on every call. The legacy prompt is queued at most once per
    /// `_legacyChecked` cycle and never after the settings record that it was asked or while the
    /// window is hidden.
    /// </summary>
    private void QueueLegacyCleanup()
    {
        QueueLeftoverCleanup();

        if (_legacyChecked || _settings.LegacyEditAsked || !IsVisible)
        {
            return;
        }
        _legacyChecked = true;
        // `ApplicationIdle` priority delays the prompt until pending layout and input work has
        // finished.
        Dispatcher.BeginInvoke(() => Fire(OfferLegacyCleanupAsync(), "옛 편집 파일을 정리하지 못했습니다"),
            DispatcherPriority.ApplicationIdle);
    }

    private void QueueLeftoverCleanup()
    {
        if (_leftoverChecked || !IsVisible)
        {
            return;
        }
        // The flag is set before the scan, so the leftover prompt is offered at most once, even
        // when the scan later returns early.
        _leftoverChecked = true;
        Dispatcher.BeginInvoke(
            () => Fire(OfferLeftoverCleanupAsync(), "끝내지 못한 내보내기 파일을 정리하지 못했습니다"),
            DispatcherPriority.ApplicationIdle);
    }

    private async Task OfferLeftoverCleanupAsync()
    {
        // The folder is read on the UI thread before the scan moves to the thread pool.
        var root = OutputDirectory;
        if (AppBusy.Any)
        {
            return;
        }
        List<FileSystemInfo> candidates;
        try
        {
            candidates = await Task.Run(() => LeftoverExports.Find(root, DateTime.UtcNow));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
        {
            return;
        }
        // State is re-checked after the await, because an export, a shutdown or other app activity
        // may have started during the scan.
        if (candidates.Count == 0 || _busy || _closeRequested || !IsVisible || AppBusy.Any)
        {
            return;
        }
        var (size, unit) = SizeParts(candidates.Sum(LeftoverExports.SizeOf));
        // The detail lists at most 20 paths plus a remainder count. For example, 23 files shows 20
        // lines followed by the Korean "… and 3 more" note.
        if (!AxMessage.Confirm(this, $"끝내지 못한 내보내기 파일 {candidates.Count}개({size} {unit})를 휴지통으로 옮길까요?",
                "내보내는 중에 프로그램이 꺼져 남은 조각입니다.",
                "휴지통으로", "그대로 두기",
                detail: string.Join("\n", candidates.Take(20).Select(f => f.FullName))
                    + (candidates.Count > 20 ? $"\n… 외 {candidates.Count - 20}개" : "")))
        {
            return;
        }
        var done = 0;
        var failed = 0;
        var recycler = new Recycler(this);
        // Each file is recycled on its own, so one failure is counted without stopping the rest.
        foreach (var file in candidates)
        {
            try
            {
                recycler.Send(file.FullName);
                done++;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                failed++;
            }
        }
        RefreshRecent();
        StatusText.Text = failed == 0
            ? $"끝내지 못한 내보내기 파일 {done}개를 휴지통으로 옮겼습니다"
            : $"끝내지 못한 내보내기 파일 {done}개를 휴지통으로 옮겼습니다 · {failed}개는 옮기지 못했습니다";
    }

    private async Task OfferLegacyCleanupAsync()
    {
        var root = OutputDirectory;
        List<FileInfo> files;
        try
        {
            files = await Task.Run(() => LegacyEditFiles.Find(root));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
        {
            return;
        }
        // Files currently in use are removed from the offer. `kept` counts them, so the question
        // can be asked again later.
        var keep = OpenFiles();
        var kept = files.RemoveAll(f => keep.Contains(f.FullName));
        if (files.Count == 0)
        {
            // Only a scan that finds nothing at all, and skips nothing in use, records that the
            // question was settled.
            if (kept == 0)
            {
                MarkLegacyAsked();
            }
            return;
        }
        if (_busy || _closeRequested || !IsVisible)
        {
            // Resetting the flag lets a later `QueueLegacyCleanup` call retry the prompt once the
            // window is free.
            _legacyChecked = false;
            return;
        }
        var (size, unit) = SizeParts(files.Sum(f => f.Length));
        var message = $"옛 편집 파일 {files.Count}개({size} {unit})를 휴지통으로 옮길까요?";
        var help = "이제 쓰지 않는 파일입니다 · 그대로 두면 다시 묻지 않습니다.";
        var detail = "클립을 붙이거나 옮길 때마다 구워 만든 _joinNN.mp4 와 "
            + "그 곁 기록(.clips.json · .layers.json), 끝내지 못한 굽기의 .partial.mp4 입니다. "
            + "이제 편집은 .axe 프로젝트에 적고 내보낼 때 원본에서 한 번 굽으므로 쓰이지 않습니다. "
            + "휴지통에서 되살릴 수 있습니다.\n저장 폴더 · " + root;
        if (!AxMessage.Confirm(this, message, help, "휴지통으로", "그대로 두기", detail: detail))
        {
            // Declining is remembered, so the prompt does not return.
            MarkLegacyAsked();
            StatusText.Text = "옛 편집 파일을 그대로 둡니다 · 다시 묻지 않습니다";
            return;
        }
        // 묻는 동안 열린 파일은 옮기지 않고 남긴다
        keep = OpenFiles();
        // Files skipped here add to the earlier `kept` count. The status line then reports skipped
        // and failed files together as left behind.
        var done = 0;
        var failed = 0;
        var recycler = new Recycler(this);
        foreach (var file in files)
        {
            if (keep.Contains(file.FullName))
            {
                kept++;
                continue;
            }
            try
            {
                recycler.Send(file.FullName);
                done++;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                failed++;
            }
        }
        // The question is marked settled only when nothing was skipped as in use. Otherwise it
        // comes back on a later cleanup.
        if (kept == 0)
        {
            MarkLegacyAsked();
        }
        RefreshRecent();
        StatusText.Text = kept + failed == 0
            ? $"옛 편집 파일 {done}개를 휴지통으로 옮겼습니다"
            : $"옛 편집 파일 {done}개를 휴지통으로 옮겼습니다 · {kept + failed}개는 쓰는 중이라 남겼습니다";
    }

    private void MarkLegacyAsked()
    {
        try
        {
            _settings.SetLegacyEditAsked();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 설정을 저장하지 못해도 막지 않는다 · 다음에 다시 묻는다
        }
    }

    /// <summary>
    /// Collects every path that must survive cleanup, compared case-insensitively: the preview, the
    /// project file, each resolved source and the caption file for each of these.
    /// </summary>
    private HashSet<string> OpenFiles()
    {
        var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void keep(string? path)
        {
            if (path is not null)
            {
                open.Add(path);
            }
        }
        keep(_previewPath);
        if (_edit is { } session)
        {
            keep(session.FilePath);
            foreach (var source in session.Project.Sources)
            {
                keep(source.ResolvedPath);
            }
        }
        // Iterates over a snapshot because adding to a `HashSet` while enumerating it throws.
        foreach (var path in open.ToList())
        {
            keep(CaptionFile.PathFor(path));
        }
        return open;
    }

    private MediaBrowser CreateMediaBrowser()
    {
        var media = new MediaBrowser(this, _settings, MediaParts(), MediaLook);
        // Every shortcut change calls `ForgetMenus` on the browser.
        ShortcutsChanged += (_, _) => media.ForgetMenus();
        return media;
    }

    /// <summary>
    /// Hands the browser its named controls. `CountText` is a setter delegate, so the browser can
    /// write the view bar's left text without holding the bar itself.
    /// </summary>
    private MediaParts MediaParts() => new()
    {
        Rail = MediaRail,
        List = RecentFiles,
        Tree = BinTree,
        TreeHost = BinTreeHost,
        Crumbs = BinCrumbs,
        TreeToggle = TreeToggleButton,
        TreeToggleText = TreeToggleText,
        TreeToggleGlyph = TreeToggleGlyph,
        NewFolder = MediaHeadTools.NewFolder,
        Column = MediaColumn,
        ColumnsHeader = MediaColumnsHeader,
        ColumnFilter = ColumnFilterButton,
        ColumnFilterPopup = ColumnFilterPopup,
        ColumnBoxes = [ColumnDate, ColumnSize, ColumnLength, ColumnResolution, ColumnFormat],
        ViewOptions = MediaViewBar.More,
        MoreBox = ViewMoreBox,
        SizeDown = MediaViewBar.Down,
        SizeUp = MediaViewBar.Up,
        ThumbsOnly = ViewThumbsOnly,
        KindButtons = [MediaHeadTools.Image, MediaHeadTools.Video],
        Head = MediaHeadTools,
        CountText = text => MediaViewBar.LeftText = text,
        ViewButtons = [MediaViewBar.Tiles, MediaViewBar.List, MediaViewBar.Columns],
        ThumbScale = MediaViewBar.Size,
        PickCount = PickCountText,
        ScrubChoice = ViewScrub,
    };

    private void RefreshRecent() => _media.Refresh();

    private void SelectClip(string path) => _media.Select(path);

    private string? MediaFolder => _media.Folder;

    private string? DraggedItem(DragEventArgs e) => _media.DraggedItem(e);

    /// <summary>
    /// Only the first dropped path is used, and whether an edit session is open is passed along to
    /// the browser.
    /// </summary>
    private string? DroppedFile(DragEventArgs e) => _media.DroppedFiles(e, _edit is not null).Paths.FirstOrDefault();

    /// <summary>
    /// This public entry point tolerates a null `_media`, unlike the private forwarders around it.
    /// </summary>
    public void MediaMovedOut(string name, long size) => _media?.MovedOut(name, size);

    private void OnRenameBoxShown(object sender, DependencyPropertyChangedEventArgs e) => _media.OnRenameBoxShown(sender, e);

    private void OnRenameBoxKey(object sender, KeyEventArgs e) => _media.OnRenameBoxKey(sender, e);

    private void OnRenameBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e) => _media.OnRenameBoxLostFocus(sender, e);
}
