/*
 * MainWindow's side of the inspector. It gives the presenter its named controls as one
 * InspectorControls and answers IInspectorHost by forwarding to its own session, playhead,
 * settings and dialogs. A timecode change replaces TimecodeArea.Options, refills the controls
 * while _timecodeFilling is set so their handlers stay idle, and restarts _timecodeSave to delay
 * the write to settings. The crop and export helpers set their buttons from the project's stored
 * region. The preview canvas is passed to the engine only when it differs from the one last
 * applied.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EVRARO;

/// <summary>What the inspector presenter sees of the editor.</summary>
public interface IInspectorHost
{
    EditSession? Session { get; }
    IReadOnlyCollection<string> PickedClips { get; }
    string? PickedCaptionId { get; }
    double PlayheadSeconds { get; }
    double TimelineSeconds { get; }
    bool Playing { get; }
    bool CropSectionOpen { get; }
    (int Width, int Height) VideoSize { get; }
    string CaptionFont { get; }
    double CaptionScale { get; }
    ProjectIndex IndexOf(Project project);
    bool RunEdit(EditCommand command);
    /// <summary>
    /// A drag runs BeginGesture, any number of PreviewGesture calls, then FinishGesture(commit).
    /// The window forwards all three to the session and does nothing when no session is open.
    /// </summary>
    void BeginGesture();
    void PreviewGesture(EditCommand command);
    void FinishGesture(bool commit);
    void Seek(double seconds);
    void Status(string text);
    /// <summary>
    /// Null means no family was picked; the timecode font button treats it as a cancel.
    /// </summary>
    string? PickFont(string family, string sample);
    void ApplyCaptionSettings(CaptionSettings settings);
    void DeleteCaption(string id);
}

/// <summary>The clips the effects section acts on: a video, its sound, and how many are picked.</summary>
public readonly record struct EffectTarget(string? VideoId, string? AudioId, int Count);

/// <summary>The inspector's parts, handed to the presenter.</summary>
public sealed class InspectorControls
{
    public required ClipInspector Effects { get; init; }
    public required TransformHandles Handles { get; init; }
    public required Panel CaptionPanel { get; init; }
    public required FrameworkElement CaptionHint { get; init; }
    public required TextBox Text { get; init; }
    public required Button FontButton { get; init; }
    public required Slider Scale { get; init; }
    public required TextBlock ScaleText { get; init; }
    public required Slider Size { get; init; }
    public required TextBlock SizeText { get; init; }
    public required ToggleButton Bold { get; init; }
    public required ToggleButton Italic { get; init; }
    public required ToggleButton Shadow { get; init; }
    public required ColorField Color { get; init; }
    public required ColorField Outline { get; init; }
    public required Slider OutlineWidth { get; init; }
    public required TextBlock OutlineText { get; init; }
    public required OpacityField Opacity { get; init; }
    public required ToggleButton AlignLeft { get; init; }
    public required ToggleButton AlignCenter { get; init; }
    public required ToggleButton AlignRight { get; init; }
    public required Button FrameLeft { get; init; }
    public required Button FrameCenterX { get; init; }
    public required Button FrameRight { get; init; }
    public required Button FrameTop { get; init; }
    public required Button FrameMiddle { get; init; }
    public required TextBox X { get; init; }
    public required TextBox Y { get; init; }
    public required TextBox Start { get; init; }
    public required TextBox End { get; init; }
    public required FrameworkElement InfoBox { get; init; }
    public required FrameworkElement InfoEmpty { get; init; }
    public required TextBlock InfoFile { get; init; }
    public required TextBlock InfoSize { get; init; }
    public required TextBlock InfoFps { get; init; }
    public required TextBlock InfoLength { get; init; }
    public required TextBlock InfoBytes { get; init; }
    public required TextBlock InfoCodec { get; init; }
    public required Button InfoPath { get; init; }
}

/// <summary>인스펙터와 그 곁 — 효과 칸, 자막 · 크롭 · 타임코드 칸, 미리보기 캔버스, 내보낼 구간.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Builds a new InspectorControls on each call. It pairs the presenter's role names with the
    /// window's elements: the Cap-named controls for the caption fields and the Clip-named ones for
    /// the info box.
    /// </summary>
    private InspectorControls InspectorControls() => new()
    {
        Effects = Effects, Handles = TransformArea, CaptionPanel = CaptionPanel, CaptionHint = CaptionHintText, Text = CapText,
        FontButton = CapFontButton, Scale = CapScale, ScaleText = CapScaleText, Size = CapSize, SizeText = CapSizeText,
        Bold = CapBold, Italic = CapItalic, Shadow = CapShadow, Color = CapColorField, Outline = CapOutlineField,
        OutlineWidth = CapOutlineWidth, OutlineText = CapOutlineText, Opacity = CapOpacity,
        AlignLeft = CapAlignLeft, AlignCenter = CapAlignCenter, AlignRight = CapAlignRight,
        FrameLeft = CapFrameLeft, FrameCenterX = CapFrameCenterX, FrameRight = CapFrameRight, FrameTop = CapFrameTop, FrameMiddle = CapFrameMiddle,
        X = CapX, Y = CapY, Start = CapStart, End = CapEnd,
        InfoBox = ClipInfoBox, InfoEmpty = ClipEmptyText, InfoFile = ClipFileText, InfoSize = ClipSizeText, InfoFps = ClipFpsText,
        InfoLength = ClipLengthText, InfoBytes = ClipBytesText, InfoCodec = ClipCodecText, InfoPath = ClipPathButton,
    };

    EditSession? IInspectorHost.Session => _edit;
    IReadOnlyCollection<string> IInspectorHost.PickedClips => _picked;
    string? IInspectorHost.PickedCaptionId => PickedCaptionId;
    /// <summary>
    /// The playhead slider holds the time: its Value is the current position and its Maximum, used
    /// just below, is the timeline's length.
    /// </summary>
    double IInspectorHost.PlayheadSeconds => Playhead.Value;
    double IInspectorHost.TimelineSeconds => Playhead.Maximum;
    bool IInspectorHost.Playing => _playing;
    /// <summary>
    /// IsChecked is a nullable bool, so an unset state counts as closed.
    /// </summary>
    bool IInspectorHost.CropSectionOpen => CropSectionButton.IsChecked == true;
    (int Width, int Height) IInspectorHost.VideoSize => CropArea.VideoSize;
    string IInspectorHost.CaptionFont => CaptionFontNow;
    double IInspectorHost.CaptionScale => _settings.CaptionScale;
    ProjectIndex IInspectorHost.IndexOf(Project project) => IndexOf(project);
    bool IInspectorHost.RunEdit(EditCommand command) => RunEdit(command);
    void IInspectorHost.BeginGesture() => _edit?.BeginGesture();
    void IInspectorHost.PreviewGesture(EditCommand command)
    {
        // A refused preview puts its reason in the status bar; an accepted one changes nothing
        // there.
        if (_edit?.PreviewGesture(command).Refusal is { } why) StatusText.Text = why;
    }
    void IInspectorHost.FinishGesture(bool commit) => _edit?.FinishGesture(commit);
    void IInspectorHost.Seek(double seconds) => SeekTo(seconds);
    void IInspectorHost.Status(string text) => StatusText.Text = text;
    string? IInspectorHost.PickFont(string family, string sample) => FontPickerDialog.Pick(this, family, TimecodeArea.Options, sample);
    void IInspectorHost.ApplyCaptionSettings(CaptionSettings settings) => ApplyCaptionSettings(settings);
    void IInspectorHost.DeleteCaption(string id) => DeleteCaption(id);

    private void ShowEffects() => _inspector?.ShowEffects();

    /// <summary>자막 · 크롭 칸을 펴고 접는다 — 크롭 칸이 열려 있는 동안만 보기 창에서 영역을 그린다.</summary>
    private void OnSectionToggled(object sender, RoutedEventArgs e)
    {
        var crop = CropSectionButton.IsChecked == true;
        CaptionSection.Visibility = CaptionSectionButton.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CropSection.Visibility = crop ? Visibility.Visible : Visibility.Collapsed;
        // Only one overlay takes hits. With the crop section open, clicks reach the crop area and
        // pass over the caption area; with it closed, the reverse.
        CropArea.IsHitTestVisible = crop;
        CaptionArea.IsHitTestVisible = !crop;
        if (crop) ShowCropRegion();
        UpdateCropButton();
        // The presenter reads CropSectionOpen through the host, so the effects view is refreshed
        // after every toggle.
        ShowEffects();
    }

    // ----- 타임코드 -----

    private bool _timecodeFilling;

    /// <summary>저장해 둔 타임코드 설정을 보기 창과 칸에 올린다.</summary>
    private void LoadTimecode()
    {
        // Places the stored options on the viewer first, because ShowTimecodeOptions reads
        // TimecodeArea.Options and not the settings.
        TimecodeArea.Options = _settings.Timecode;
        ShowTimecodeOptions();
    }

    /// <summary>타임코드 칸의 단추들을 설정대로 맞춘다(그동안 단추의 일은 쉰다).</summary>
    private void ShowTimecodeOptions()
    {
        var o = TimecodeArea.Options;
        // Setting the checks, sliders and text below raises their handlers. The flag makes
        // ChangeTimecode return at once, so a refill neither writes options back nor restarts the
        // save. The finally clears the flag even if a setter throws.
        _timecodeFilling = true;
        try
        {
            TimecodeButton.IsChecked = o.Enabled;
            TimecodeSection.Visibility = o.Enabled ? Visibility.Visible : Visibility.Collapsed;
            TimecodeSample.Options = o;
            TcShowFrame.IsChecked = o.ShowFrame;
            TcShowTime.IsChecked = o.ShowTime;
            // Custom means a fixed rate other than the three presets. For example, a fixed 25
            // checks only the custom button and shows its row. When the rate is not fixed, only
            // the clip button is checked, whatever Fps holds.
            var custom = o.FixedFps && o.Fps is not (24 or 30 or 60);
            TcRateClip.IsChecked = !o.FixedFps;
            TcRate24.IsChecked = o.FixedFps && o.Fps == 24;
            TcRate30.IsChecked = o.FixedFps && o.Fps == 30;
            TcRate60.IsChecked = o.FixedFps && o.Fps == 60;
            TcRateCustom.IsChecked = custom;
            TcCustomRow.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            // The box is left alone while it has focus, so a refill cannot overwrite typing. The
            // "0.###" format writes 29.97 as "29.97" and 30 as "30".
            if (!TcCustomFps.IsKeyboardFocusWithin) TcCustomFps.Text = o.Fps.ToString("0.###", CultureInfo.InvariantCulture);
            TcFontAnalog.IsChecked = o.Font == TimecodeFont.Analog;
            TcFontDefault.IsChecked = o.Font == TimecodeFont.Mono;
            TcFontSystem.IsChecked = o.Font == TimecodeFont.Family;
            TcFontSystem.Content = o.FontFamily;
            TcPlaceTop.IsChecked = o.Place == TimecodePlace.TopLeft;
            TcPlaceBottom.IsChecked = o.Place == TimecodePlace.BottomLeft;
            TcSize.Value = o.Size;
            TcSizeText.Text = $"{o.Size:0}px";
            TcColorField.Color = o.Color;
            TcOpacity.Value = o.Opacity;
            TimecodeInfoText.Text = o.FixedFps ? $"{o.Fps:0.###} fps 로 셉니다" : "클립의 프레임 수대로 셉니다";
        }
        finally { _timecodeFilling = false; }
    }

    /// <summary>타임코드 설정을 바꾼다 — 보기 창에 곧바로, 파일에는 잠시 뒤 한 번.</summary>
    private void ChangeTimecode(Func<TimecodeOptions, TimecodeOptions> change)
    {
        // Handler events raised during a refill stop here.
        if (_timecodeFilling) return;
        TimecodeArea.Options = change(TimecodeArea.Options);
        ShowTimecodeOptions();
        // Stopping and starting again restarts the delay, so a burst of changes such as a slider
        // drag leads to one later write instead of one per step.
        _timecodeSave.Stop();
        _timecodeSave.Start();
        // The export estimate is recomputed on each accepted change.
        UpdateExportEstimate();
    }

    private void SaveTimecode()
    {
        // Stopping the timer first prevents a pending tick from saving a second time. A failed
        // write is reported in the status bar, and the options stay in effect in memory.
        _timecodeSave.Stop();
        try { _settings.SetTimecode(TimecodeArea.Options); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusText.Text = "타임코드 설정을 저장하지 못했습니다 · " + ex.Message; }
    }

    private void OnTimecodeChanged(object sender, RoutedEventArgs e) => ChangeTimecode(o => o with { Enabled = TimecodeButton.IsChecked == true });

    private void OnTimecodeShowClick(object sender, RoutedEventArgs e) =>
        ChangeTimecode(o => o with { ShowFrame = TcShowFrame.IsChecked == true, ShowTime = TcShowTime.IsChecked == true });

    /// <summary>
    /// The sender picks the branch. Any other sender, such as the custom button, takes the last
    /// branch: it reads the box and keeps the old Fps when the text is invalid. For example, bad
    /// text over a fixed 30 leaves Fps at 30, and the refill then checks the 30 preset instead of
    /// custom.
    /// </summary>
    private void OnTimecodeRateClick(object sender, RoutedEventArgs e) => ChangeTimecode(o =>
        sender == TcRateClip ? o with { FixedFps = false }
        : sender == TcRate24 ? o with { FixedFps = true, Fps = 24 }
        : sender == TcRate30 ? o with { FixedFps = true, Fps = 30 }
        : sender == TcRate60 ? o with { FixedFps = true, Fps = 60 }
        : o with { FixedFps = true, Fps = ReadFps() ?? o.Fps });

    /// <summary>
    /// Parses with the invariant culture and accepts only 1 to 480 inclusive. "25,5" fails to parse
    /// and "0.5" is out of range, so both give null.
    /// </summary>
    private double? ReadFps() =>
        double.TryParse(TcCustomFps.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var fps) && fps is >= 1 and <= 480 ? fps : null;

    private void OnTimecodeCustomFpsCommit(object sender, RoutedEventArgs e)
    {
        // Bad text only refills the controls. Because of the focus check, the box shows the
        // current rate again only once it has lost focus; after Enter the typed text stays.
        if (ReadFps() is { } fps) ChangeTimecode(o => o with { FixedFps = true, Fps = fps });
        else ShowTimecodeOptions();
    }

    private void OnTimecodeCustomFpsKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking the key handled keeps Enter from going on to other handlers after the commit.
        e.Handled = true;
        OnTimecodeCustomFpsCommit(sender, e);
    }

    private void OnTimecodeFontClick(object sender, RoutedEventArgs e)
    {
        // The third branch covers the system-font button: it opens the picker on the current
        // family with a sample timecode. A cancel refills the controls so the radio checks match
        // the unchanged options again.
        if (sender == TcFontAnalog) ChangeTimecode(o => o with { Font = TimecodeFont.Analog });
        else if (sender == TcFontDefault) ChangeTimecode(o => o with { Font = TimecodeFont.Mono });
        else if (FontPickerDialog.Pick(this, TimecodeArea.Options.FontFamily, TimecodeArea.Options, "00:00:32:13") is { } family)
            ChangeTimecode(o => o with { Font = TimecodeFont.Family, FontFamily = family });
        else ShowTimecodeOptions();
    }

    /// <summary>
    /// Any sender other than the bottom button places the timecode top left.
    /// </summary>
    private void OnTimecodePlaceClick(object sender, RoutedEventArgs e) =>
        ChangeTimecode(o => o with { Place = sender == TcPlaceBottom ? TimecodePlace.BottomLeft : TimecodePlace.TopLeft });

    /// <summary>
    /// The slider's value is rounded, so 33.6 is stored as 34.
    /// </summary>
    private void OnTimecodeSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ChangeTimecode(o => o with { Size = Math.Round(e.NewValue) });

    private void OnTimecodeColorPicked(object? sender, string color) => ChangeTimecode(o => o with { Color = color });

    private void OnTimecodeOpacityChanged(object? sender, double value) => ChangeTimecode(o => o with { Opacity = value });

    /// <summary>
    /// Only Enabled is kept from the current options; every other field takes the fixed values in
    /// this call.
    /// </summary>
    private void OnTimecodeResetClick(object sender, RoutedEventArgs e) =>
        ChangeTimecode(o => new TimecodeOptions(o.Enabled, default, "Consolas", 34, default, default, 30, "#FFFFFF", 100, true, true));

    // ----- 크롭 -----

    /// <summary>크롭 영역을 숫자로 적는다.</summary>
    private void ShowCropInput()
    {
        var (width, height) = CropArea.VideoSize;
        // A video side under 16 pixels counts as no video loaded. Editing starts from the current
        // selection, or from the whole frame when there is none.
        if (_edit is null || width < 16 || height < 16) { StatusText.Text = "먼저 영상을 불러오세요"; return; }
        var current = CropArea.Selection ?? new Int32Rect(0, 0, width, height);
        var dialog = new CropInputDialog(this, current, width, height);
        // Only a confirmed dialog applies its rectangle.
        if (dialog.ShowDialog() == true) PickCrop(dialog.Result);
    }

    /// <summary>크롭 칸의 글과 단추 — 영역이 있어야 자르고 지운다.</summary>
    private void UpdateCropButton()
    {
        ShowCropRegion();   // the viewer shows this project's region, not the one of the project before
        var region = _edit?.Project.Output.Region;
        // ExportCropArea can be null while a region exists; the text then adds the too-small note.
        // A 1280×720 region at 0, 0 reads "1280 × 720 · 위치 0, 0".
        var crop = ExportCropArea();
        CropInfoText.Text = region is { } r ? $"{r.Width} × {r.Height} · 위치 {r.X}, {r.Y}" + (crop is null ? " · 너무 작습니다" : "")
            : _edit is null ? "영상을 먼저 불러오세요" : "보기 창에서 끌어 자를 영역을 그리세요";
        // Applying needs a usable crop and no running job; clearing needs only a stored region.
        CropApplyButton.IsEnabled = crop is not null && !_busy;
        CropClearButton.IsEnabled = region is not null;
        // The square button is offered only when the region is not already square.
        CropSquareButton.IsEnabled = region is { } s && s.Width != s.Height;
        CropEditButton.IsEnabled = _edit is not null;
        ExportCrop.IsEnabled = crop is not null;
        // Without a usable crop, the export-crop box is disabled and also unticked, so it cannot
        // stay on unseen.
        if (crop is null) ExportCrop.IsChecked = false;
        CropSectionButton.ToolTip = region is null ? "크롭 영역" : "크롭 영역 · " + CropInfoText.Text;
    }

    // ----- 내보낼 구간과 미리보기 캔버스 -----

    /// <summary>내보낼 구간(프레임) — 전체 또는 표시한 구간.</summary>
    private (long From, long To) ExportFrames(Project project) => ProjectQueries.ExportRange(project, ExportWhole.IsChecked == true);

    /// <summary>
    /// Shorthand for callers that hold no engine; it does nothing until one exists.
    /// </summary>
    private void SyncPreviewCanvas() { if (_engine is { } engine) SyncPreviewCanvas(engine); }

    /// <summary>보기 창이 보이는 만큼의 캔버스를 엔진에 준다 — 바뀔 때만.</summary>
    private void SyncPreviewCanvas(PreviewEngine engine)
    {
        if (_edit is not { } edit) return;
        var sequence = edit.Project.Sequence;
        // The canvas follows the sequence size and the preview divisor. The cache view is always
        // sized to the full sequence, and the scale text is refreshed on every call.
        var canvas = PreviewResolutions.CanvasFor(sequence.Width, sequence.Height, PreviewDivisor(sequence));
        (CacheView.Width, CacheView.Height) = (sequence.Width, sequence.Height);
        UpdateViewerScaleText();
        // Compared with the canvas last sent, so the engine gets SetCanvas only when the size
        // actually changes.
        if (_appliedCanvas == canvas) return;
        _appliedCanvas = canvas;
        engine.SetCanvas(canvas.Width, canvas.Height);
    }
}
