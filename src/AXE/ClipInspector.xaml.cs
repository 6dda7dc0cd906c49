/*
 * Shows a selected clip's transform, fades, volume and added effects, and reports each edit as an
 * event instead of writing to a model. The constructor wires the fixed rows once: the transform
 * rows, the four fade rows and the volume row. Setting State replaces _state and calls Show, which
 * fills the fixed rows from the video and audio parts and then calls ShowExtras. ShowExtras
 * rebuilds the effect panels only when their shape changes. Handlers read _state when they fire,
 * so keyframe and jump events use the playhead and values current at click time. Shown values are
 * scaled from model units, such as opacity times 100 or an effect's Scale, and scaled back before
 * an event is raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AX.Editing;
using static AX.Editing.TransformProperty;

namespace EVRARO;

/// <summary>
/// 변형 · 페이드 · 볼륨과 추가한 효과를 보이는 인스펙터입니다. 바인딩 없이 칸을 채우고, 손질한 값은 모델 값과 단계로 이벤트에 실어 내보냅니다.
/// </summary>
public partial class ClipInspector : UserControl
{
    /// <summary>
    /// Never null: the State setter substitutes Empty for null.
    /// </summary>
    ClipInspectorState _state = ClipInspectorState.Empty;

    public ClipInspector()
    {
        InitializeComponent();
        // Handlers are attached once per row here and never detached, so later Show calls only
        // change values.
        foreach (var property in All) SetupTransform(RowOf(property), property);
        SetupFade(VideoFadeInRow, InspectorFade.VideoIn);
        SetupFade(VideoFadeOutRow, InspectorFade.VideoOut);
        SetupFade(AudioFadeInRow, InspectorFade.AudioIn);
        SetupFade(AudioFadeOutRow, InspectorFade.AudioOut);
        SetupVolume();
        TransformResetButton.Click += (_, _) => TransformResetRequested?.Invoke(this, new TransformResetEventArgs(All));

        // 추가한 효과의 판은 고정된 칸들 아래에 붙는다
        ((StackPanel)Content).Children.Add(ExtrasPanel);

        // 처음 상태를 보인다
        Show();
    }

    /// <summary>추가한 효과의 판 — 효과마다 켬 / 끔 줄과 그 아래 칸이 한 벌씩 선다</summary>
    public StackPanel ExtrasPanel { get; } = new();

    /// <summary>추가한 효과의 모양 — 바뀌면 판을 다시 쌓는다</summary>
    string _extrasShape = "";

    /// <summary>
    /// 추가한 효과로 판을 맞춥니다 — 모양이 바뀌었으면 다시 쌓고, 칸마다 지금 값을 넣는다(스크럽 중인 칸은 건드리지 않는다).
    /// </summary>
    void ShowExtras(ClipInspectorState state)
    {
        // A default ImmutableArray throws when enumerated, so it is treated as empty.
        var extras = state.Extras.IsDefault ? ImmutableArray<EffectSectionView>.Empty : state.Extras;
        // Only clip id, effect id and on/off make up the shape, e.g. "c1/blur/True|c1/glow/False".
        // Switching an effect on or off rebuilds the panel, while a value change only refreshes
        // the fields.
        var shape = string.Join("|", extras.Select(x => $"{x.ClipId}/{x.EffectId}/{x.On}"));
        if (shape != _extrasShape) BuildExtras(extras, shape);

        // Index i matches ExtrasPanel.Children because BuildExtras adds exactly one panel per
        // section, in the same order.
        for (var i = 0; i < extras.Length; i++)
        {
            var section = extras[i];
            if (!section.On) continue;   // 끔이면 칸이 없다
            if (ExtrasPanel.Children[i] is not StackPanel panel) continue;
            // Zip pairs rows in order and stops at the shorter sequence, so a row count mismatch
            // drops the extra rows silently.
            foreach (var (row, shown) in panel.Children.OfType<EffectRow>().Zip(section.Rows))
            {
                // A field being scrubbed keeps its live value, so the state sent back during the
                // drag does not fight the pointer.
                if (!row.Field.IsScrubbing)
                    row.Field.Value = shown.View.Value * shown.Def.Scale;   // 보이는 값 = 모델 값 × 칸 비율
                if (shown.Def.Animatable) row.ShowKey(shown.View, state.CanKey);
                // Reset is offered when the value is animated or differs exactly from the unscaled
                // default.
                row.CanReset = shown.View.Animated || shown.View.Value != shown.Def.Default;
            }
        }
    }

    /// <summary>추가한 효과의 판을 쌓습니다 — 효과마다 판 하나(켬 / 끔 줄 + 그 아래 칸)</summary>
    void BuildExtras(ImmutableArray<EffectSectionView> extras, string shape)
    {
        // The shape is stored before rebuilding, so the next ShowExtras with the same sections
        // skips the rebuild.
        _extrasShape = shape;
        ExtrasPanel.Children.Clear();
        foreach (var section in extras)
        {
            var panel = new StackPanel();
            panel.Children.Add(new Border { Style = (Style)FindResource("SectionRule") });
            var title = new DockPanel();
            var toggle = new CheckBox
            {
                Content = section.On ? "켬" : "끔",
                IsChecked = section.On,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = section.On ? $"{section.Name} 빼기" : $"{section.Name} 걸기",
            };
            // These are copied into locals so the lambdas below capture this section's ids, not
            // the loop variable.
            var clipId = section.ClipId;
            var effectId = section.EffectId;
            // The event carries the new checked state. The panel itself changes only when a later
            // State arrives with a different On value.
            toggle.Click += (_, _) => EffectToggled?.Invoke(this, new EffectToggleEventArgs(clipId, effectId, toggle.IsChecked == true));
            DockPanel.SetDock(toggle, Dock.Right);
            title.Children.Add(toggle);
            title.Children.Add(new TextBlock { Text = section.Name, Style = (Style)FindResource("Section") });
            panel.Children.Add(title);

            if (section.On)
            {
                // 칸마다 줄 하나 — 첫 줄이 아니면 여백을 두고, 정의(범위 · 단계 · 비율)로 칸을 짜고, 고치기 · 키를 잇는다
                var first = true;
                foreach (var property in section.Rows)
                {
                    var definition = property.Def;
                    var row = new EffectRow { Label = definition.Label, Unit = definition.Unit, Keyed = definition.Animatable };
                    if (!first) row.Margin = (Thickness)FindResource("Row");
                    first = false;
                    var field = row.Field;
                    field.Minimum = definition.Min * definition.Scale;
                    field.Maximum = definition.Max * definition.Scale;
                    field.Step = definition.Step * definition.Scale;
                    // Decimals follow the scaled step. For example, step 0.005 × scale 100 = 0.5
                    // gives 1 decimal, and step 0.001 × scale 1 gives 2.
                    field.Decimals = definition.Step * definition.Scale >= 1 ? 0 : definition.Step * definition.Scale >= 0.1 ? 1 : 2;
                    // The tip shows the default in screen units, with up to two decimals and
                    // invariant culture.
                    row.ResetTip = "기본값으로 · " + (definition.Default * definition.Scale).ToString("0.##", CultureInfo.InvariantCulture);
                    var key = definition.Key;
                    // The screen value is divided by Scale, so the event carries a model value,
                    // e.g. 25 with scale 100 becomes 0.25.
                    field.Edited += (_, e) => EffectValueEdited?.Invoke(this, new EffectValueEventArgs(clipId, effectId, key, e.Value / definition.Scale, e.Phase));
                    // Reset sends the unscaled default as a single Commit, with no scrub phases.
                    row.ResetClicked += (_, _) => EffectValueEdited?.Invoke(this, new EffectValueEventArgs(clipId, effectId, key, definition.Default, EffectPhase.Commit));
                    row.DiamondClicked += (_, _) =>
                    {
                        var current = Current(effectId, key);
                        // If the value is not animated, keys are enabled. If it is animated with a
                        // key at the playhead, that key is removed (DisableAtHead). Otherwise all
                        // keys are turned off.
                        var action = !current.Animated ? KeyframeToggle.Enable : current.KeyHere ? KeyframeToggle.DisableAtHead : KeyframeToggle.Disable;
                        EffectKeyToggled?.Invoke(this, new EffectKeyEventArgs(clipId, effectId, key, action, _state.At, current.Value));
                    };
                    // Turning keys off always sends Disable, along with the current value at the
                    // playhead.
                    row.KeysOffRequested += (_, _) => EffectKeyToggled?.Invoke(this, new EffectKeyEventArgs(clipId, effectId, key, KeyframeToggle.Disable, _state.At, Current(effectId, key).Value));
                    panel.Children.Add(row);
                }
            }
            ExtrasPanel.Children.Add(panel);
        }
    }

    /// <summary>지금 상태에서 효과 칸 하나(없으면 고정값 0)</summary>
    AnimatedValueView Current(string effectId, string key)
        => (!_state.Extras.IsDefault ? _state.Extras.FirstOrDefault(x => x.EffectId == effectId)?.Rows.FirstOrDefault(r => r.Def.Key == key)?.View : null)
        ?? AnimatedValueView.Fixed(0);

    /// <summary>보이는 값과 스크럽 설정 — 바꾸면 바로 보입니다</summary>
    public ClipInspectorState State { get => _state; set { _state = value ?? ClipInspectorState.Empty; Show(); } }

    /// <summary>변형 칸의 조작 · 스크럽 한 번(모델 값 · 단계)</summary>
    public event EventHandler<TransformEditEventArgs>? TransformEdited;
    public event EventHandler<KeyframeToggleEventArgs>? KeyframeToggled;
    public event EventHandler<KeyJumpEventArgs>? KeyJumpRequested;
    public event EventHandler<TransformResetEventArgs>? TransformResetRequested;
    /// <summary>페이드: 프레임 길이 · 단계</summary>
    public event EventHandler<FadeEditEventArgs>? FadeEdited;
    public event EventHandler<VolumeEditEventArgs>? VolumeEdited;

    // 추가한 효과의 칸: 모델 값(칸 비율로 되돌림) · 단계
    public event EventHandler<EffectToggleEventArgs>? EffectToggled;
    public event EventHandler<EffectValueEventArgs>? EffectValueEdited;
    public event EventHandler<EffectKeyEventArgs>? EffectKeyToggled;

    /// <summary>
    /// Ordered by the enum's underlying values. This list drives setup, display and the reset-all
    /// button.
    /// </summary>
    static readonly IReadOnlyList<TransformProperty> All = Enum.GetValues<TransformProperty>();

    /// <summary>
    /// Any value not listed falls to the opacity row.
    /// </summary>
    EffectRow RowOf(TransformProperty property) => property switch
    {
        PositionX => PositionXRow,
        PositionY => PositionYRow,
        Zoom => ZoomRow,
        Rotation => RotationRow,
        _ => OpacityRow,
    };

    /// <summary>모델 값 → 화면 값(불투명도는 퍼센트라 100을 곱한다)</summary>
    static double ToScreen(TransformProperty property, double model) => property == TransformProperty.Opacity ? model * 100 : model;
    /// <summary>화면 값 → 모델 값</summary>
    static double ToModel(TransformProperty property, double shown) => TransformGeometry.Clean(property, property == TransformProperty.Opacity ? shown / 100 : shown);

    /// <summary>
    /// Without a video part, each property reads as a fixed default, so keyframe handlers still get
    /// a value.
    /// </summary>
    AnimatedValueView View(TransformProperty property) => _state.Video?.Get(property) ?? AnimatedValueView.Fixed(Transform.DefaultOf(property));

    void SetupTransform(EffectRow row, TransformProperty property)
    {
        var field = row.Field;
        (int decimals, double stepSize, double low, double high, string tip, string resetTip) = property switch
        {
            PositionX => (1, 1d, -100000d, 100000d, "가로 · 시퀀스 화소, 가운데가 0 · 오른쪽이 +", "기본값으로 · 0"),
            PositionY => (1, 1d, -100000d, 100000d, "세로 · 시퀀스 화소, 가운데가 0 · 위가 +", "기본값으로 · 0"),
            Zoom => (3, 0.005, 0.01, 100d, "크기 · 1 이 시퀀스에 맞춘 크기(비율 유지)", "기본값으로 · 1"),
            Rotation => (1, 0.5, -3600d, 3600d, "회전 · 도, 양수가 시계 방향", "기본값으로 · 0"),
            _ => (1, 0.5, 0d, 100d, "불투명도 · 0 이 투명, 100 이 그대로", "기본값으로 · 100"),
        };
        field.Decimals = decimals;
        field.Step = stepSize;
        field.Minimum = low;
        field.Maximum = high;
        field.BoxTip = tip;
        row.ResetTip = resetTip;

        // The screen value is converted back and cleaned, e.g. an opacity of 50 is sent as 0.5.
        field.Edited += (_, e) => TransformEdited?.Invoke(this, new TransformEditEventArgs(property, ToModel(property, e.Value), e.Phase));
        // The per-row reset sends only this property. The header button sends every property.
        row.ResetClicked += (_, _) => TransformResetRequested?.Invoke(this, new TransformResetEventArgs(new[] { property }));

        row.DiamondClicked += (_, _) =>
        {
            var current = View(property);
            var action = !current.Animated ? KeyframeToggle.Enable :
                current.KeyHere ? KeyframeToggle.DisableAtHead : KeyframeToggle.Disable;
            KeyframeToggled?.Invoke(this, new KeyframeToggleEventArgs(property, action, _state.At, current.Value));
        };
        row.KeysOffRequested += (_, _) => KeyframeToggled?.Invoke(this, new KeyframeToggleEventArgs(property, KeyframeToggle.Disable, _state.At, View(property).Value));
        // Jumps happen only when the current view reports a key in that direction; otherwise the
        // click does nothing.
        row.PreviousClicked += (_, _) => { if (View(property).PreviousKey is { } key) KeyJumpRequested?.Invoke(this, new KeyJumpEventArgs(property, key)); };
        row.NextClicked += (_, _) => { if (View(property).NextKey is { } key) KeyJumpRequested?.Invoke(this, new KeyJumpEventArgs(property, key)); };
    }

    void SetupFade(EffectRow row, InspectorFade fade)
    {
        var field = row.Field;
        field.Minimum = 0;
        field.Step = 0.25;
        // The field holds frames but displays seconds at the state's rate, read when the value is
        // formatted.
        field.Format = frames => _state.Rate.ToSeconds((long)Math.Round(frames)).ToString("0.00", CultureInfo.InvariantCulture);
        field.Parse = ReadFade;
        field.Snap = Math.Round;     // 페이드는 프레임에 붙습니다
        row.ResetTip = "기본값으로 · 페이드 없음";

        field.Edited += (_, e) =>
        {
            // Fractional frames from a scrub are rounded. The note is updated right away, because
            // ShowFade skips it while scrubbing.
            var frames = (long)Math.Round(e.Value);
            row.Note = FramesNote(frames);
            FadeEdited?.Invoke(this, new FadeEditEventArgs(fade, frames, e.Phase));
        };
        // Reset removes the fade by sending length 0 as a Commit.
        row.ResetClicked += (_, _) => FadeEdited?.Invoke(this, new FadeEditEventArgs(fade, 0, EffectPhase.Commit));
    }

    /// <summary>"15f"(프레임)와 "0.25"(초) — 초는 시퀀스의 프레임에 붙입니다</summary>
    double? ReadFade(string text)
    {
        // Unreadable text returns null. An f, F or 프레임 suffix means frames, so "15f" gives 15. Any
        // other suffix is read as seconds and rounded to frames at the sequence rate.
        if (!ScrubField.TryReadNumber(text, out var number, out var suffix)) return null;
        return suffix.StartsWith('f') || suffix.StartsWith('F') || suffix.StartsWith("프레임", StringComparison.Ordinal)
            ? Math.Round(number) : _state.Rate.RoundFrames(number);
    }

    /// <summary>
    /// For example, 15 becomes "15f".
    /// </summary>
    static string FramesNote(long frames) => frames.ToString(CultureInfo.InvariantCulture) + "f";

    void SetupVolume()
    {
        var field = VolumeRow.Field;
        field.Decimals = 1;
        field.Step = 0.1;
        // The volume range is −96 dB to +24 dB, and the value is passed through unchanged in dB.
        field.Minimum = -96;
        field.Maximum = 24;
        field.BoxTip = "볼륨 · dB, 0 이 원래 크기 · −6 이면 소리 크기가 반쯤";
        VolumeRow.ResetTip = "기본값으로 · 0 dB";

        field.Edited += (_, e) => VolumeEdited?.Invoke(this, new VolumeEditEventArgs(e.Value, e.Phase));
        VolumeRow.ResetClicked += (_, _) => VolumeEdited?.Invoke(this, new VolumeEditEventArgs(0, EffectPhase.Commit));
    }

    void Show()
    {
        var state = _state;
        var video = state.Video;
        var audio = state.Audio;
        // The note appears only when there is no video or audio part and the count is not 1. A
        // count of 0 shows the hint, and more than 1 shows the multi-select message.
        NoteSection.Visibility = video == null && audio == null && state.Count != 1 ? Visibility.Visible : Visibility.Collapsed;
        NoteText.Text = state.Count > 1
            ? $"클립 {state.Count}개를 골랐습니다. 하나만 고르면 효과를 고칠 수 있습니다."
            : "타임라인에서 클립을 고르면 변형 · 페이드 · 볼륨이 여기에 펼쳐집니다.";

        // Fades are shown with the transform section, so they appear only when there is a video
        // part.
        TransformSection.Visibility = FadeSection.Visibility = video == null ? Visibility.Collapsed : Visibility.Visible;
        AudioSection.Visibility = audio == null ? Visibility.Collapsed : Visibility.Visible;

        if (video != null)
        {
            foreach (var property in All)
            {
                var row = RowOf(property);
                var view = View(property);
                // Unlike effect fields, transform fields are written even while scrubbing.
                row.Field.Value = ToScreen(property, view.Value);
                row.ShowKey(view, state.CanKey);
                // The value is cleaned before comparing, so rounding noise near the default does
                // not enable reset.
                row.CanReset = view.Animated || TransformGeometry.Clean(property, view.Value) != Transform.DefaultOf(property);
            }
            // The shared reset button is enabled if at least one transform row is resettable.
            TransformResetButton.IsEnabled = All.Any(p => RowOf(p).CanReset);
            // Each fade's maximum depends on the opposite fade, so both are refreshed together.
            ShowFade(VideoFadeInRow, video.FadeIn, video.FadeOut);
            ShowFade(VideoFadeOutRow, video.FadeOut, video.FadeIn);
        }

        if (audio != null)
        {
            VolumeRow.Field.Value = audio.VolumeDb;
            VolumeRow.Note = "";
            // Anything under 0.05 dB counts as zero, since it displays as 0.0 at one decimal.
            VolumeRow.CanReset = Math.Abs(audio.VolumeDb) >= 0.05;
            ShowFade(AudioFadeInRow, audio.FadeIn, audio.FadeOut);
            ShowFade(AudioFadeOutRow, audio.FadeOut, audio.FadeIn);
        }

        // Extras are refreshed even without video or audio, so they are cleared when nothing is
        // selected.
        ShowExtras(state);
    }

    void ShowFade(EffectRow row, long length, long other)
    {
        // 페이드 인 + 페이드 아웃이 길이보다 길어질 수 없다 — 상대 길이만큼 줄인 것이 상한이다
        row.Field.Maximum = _state.Length > 0 ? Math.Max(0, _state.Length - other) : 1_000_000;
        row.Field.Value = length;
        // 스크럽 중이면 칸의 글을 덮지 않는다
        if (!row.Field.IsScrubbing) row.Note = FramesNote(length);
        // Reset is offered only for a fade that exists, i.e. one longer than zero frames.
        row.CanReset = length > 0;
    }
}
