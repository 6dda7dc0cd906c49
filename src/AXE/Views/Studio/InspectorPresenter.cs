using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AX.Editing;

namespace EVRARO;

/// <summary>
/// The inspector pane's behavior — captions, clip effects, the point-edit handles, clip information, codec names, timecodes.
/// </summary>
public sealed class InspectorPresenter
{
    private readonly IInspectorHost _host;
    private readonly InspectorControls _ui;
    private EffectTarget _target;
    private bool _syncing;

    // The caption font we already warned about — warning again about the same missing font on every refresh floods the status bar.
    private string _warnedFont;

    public InspectorPresenter(IInspectorHost host, InspectorControls controls)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _ui = controls ?? throw new ArgumentNullException(nameof(controls));

        var clip = _ui.Effects;
        clip.TransformEdited += OnTransformEdited;
        clip.KeyframeToggled += OnKeyframeToggled;
        clip.KeyJumpRequested += OnKeyJump;
        clip.TransformResetRequested += (_, e) => ResetTransform(e.Properties);
        clip.FadeEdited += OnFadeEdited;
        clip.VolumeEdited += OnVolumeEdited;
        clip.EffectToggled += OnEffectToggled;
        clip.EffectValueEdited += OnEffectValueEdited;
        clip.EffectKeyToggled += OnEffectKeyToggled;
        _ui.Handles.Edited += OnHandlesEdited;
        _ui.Handles.ResetRequested += (_, e) => ResetTransform(e.Properties);

        _effectsLater.Tick += (_, _) => ShowEffects();

        _ui.CaptionPanel.PreviewMouseDown += (_, _) => NewCaptionRun();
        _ui.Text.GotKeyboardFocus += (_, _) => NewCaptionRun();
    }

    // Whether an effects drag is in progress, the clip frame it started at, and the timer that re-shows the effects section during playback.
    private bool _effectDrag;
    private long _effectAt;
    private readonly System.Windows.Threading.DispatcherTimer _effectsLater = new()
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };

    /// <summary>
    /// What the effects section acts on — one clip, a whole linked video+audio pair, or only the count of any other picks.
    /// </summary>
    public EffectTarget Target => _target;

    /// <summary>The current run of caption edits; mergeable edits in one run fold into one undo step.</summary>
    public int CaptionRun { get; private set; }

    /// <summary>Start a new run of caption edits.</summary>
    public void NewCaptionRun() => CaptionRun++;

    private Project Project => _host.Session?.Project;
    private FrameRate Rate => Project?.Sequence.FrameRate ?? FrameRate.Default;

    /// <summary>
    /// Repaint both sections — the effects section and the caption panel — from the current project.
    /// </summary>
    public void Refresh()
    {
        ShowEffects();
        ShowCaption();
    }

    /// <summary>
    /// Called after every project change: re-shows the caption panel when the captions or the caption font changed, drops an
    /// effects drag whose gesture ended elsewhere, and re-shows the effects section when its clips or the pick changed.
    /// </summary>
    public void ProjectChanged(ProjectChange change)
    {
        if (SubtitlesDiffer(change.Before, change.After) || change.Before.CaptionFont != change.After.CaptionFont)
            ShowCaption();

        // An effects drag whose gesture was ended elsewhere gets no end phase of its own.
        if (_effectDrag && _host.Session is { InGesture: false })
        {
            DropEffectDrag();
            return;
        }

        if (EffectsDiffer(change.Before, change.After) || PickedTarget() != _target)
            ShowEffects();
    }

    /// <summary>
    /// True when the caption tracks differ between two states of the project.
    /// </summary>
    public static bool SubtitlesDiffer(Project before, Project after)
    {
        if (before.Tracks == after.Tracks) return false;
        var t0 = ProjectQueries.TracksOf(before, TrackKind.Caption);
        var t1 = ProjectQueries.TracksOf(after, TrackKind.Caption);
        if (t0.Length != t1.Length) return true;
        for (var i = 0; i < t0.Length; i++)
            if (!ReferenceEquals(t0[i], t1[i]) &&
                !(t0[i].Clips == t1[i].Clips && t0[i].Enabled == t1[i].Enabled && t0[i].Id == t1[i].Id))
                return true;
        return false;
    }

    /// <summary>
    /// Whether a change can alter what the effects section shows: the sequence or the sources changed, or a targeted clip was replaced.
    /// </summary>
    private bool EffectsDiffer(Project before, Project after)
    {
        if (before.Sequence != after.Sequence ||
            before.Sources != after.Sources)
            return true;
        if (Target.Count == 0) return false;

        var a = _host.IndexOf(before);
        var b = _host.IndexOf(after);
        return !ReferenceEquals(a.Clip(Target.VideoId), b.Clip(Target.VideoId)) ||
               !ReferenceEquals(a.Clip(Target.AudioId), b.Clip(Target.AudioId));
    }

    /// <summary>
    /// Swap the effects section to the current pick.
    /// </summary>
    /// <param name="force">Re-apply the state even when it looks unchanged.</param>
    public void ShowEffects(bool force = false)
    {
        var panel = _ui.Effects;
        _effectsLater.Stop();

        var target = PickedTarget();
        // Clearing focus can commit a pending edit, so the pick is read again.
        if (target != Target && panel.IsKeyboardFocusWithin)
        {
            Keyboard.ClearFocus();
            target = PickedTarget();
        }

        _target = target;

        var project = Project;
        panel.Visibility = project is null ? Visibility.Collapsed : Visibility.Visible;

        long playhead = project is null ? 0
            : project.Sequence.FrameRate.FloorFrames(_host.PlayheadSeconds);

        var state = StateFor(project is null ? null : _host.IndexOf(project), target, playhead);
        if (force || state != panel.State) panel.State = state;

        ShowHandles(project, target, playhead);
    }

    /// <summary>
    /// Follow the playhead: while paused the effects section is re-shown at once; while playing only the handles move and the
    /// section is re-shown at most every 120 ms.
    /// </summary>
    public void PlayheadMoved(double seconds)
    {
        if (Target.Count == 0) return;

        if (!_host.Playing)
        {
            ShowEffects();
            return;
        }

        var project = Project;
        if (project is not null)
            ShowHandles(project, Target, project.Sequence.FrameRate.FloorFrames(seconds));

        if (!_effectsLater.IsEnabled) _effectsLater.Start();
    }

    /// <summary>Which clips the inspector acts on right now. Empty hides the effects section.</summary>
    private EffectTarget PickedTarget()
    {
        var project = Project;
        var picks = _host.PickedClips;
        if (project is null || picks.Count == 0) return default;

        VideoClip video = null;
        AudioClip audio = null;
        int videos = 0, audios = 0, total = 0;

        var index = _host.IndexOf(project);
        foreach (string id in picks)
        {
            if (index.Clip(id) is not { } clip) continue; // a pick no longer in the project
            if (clip is VideoClip v) { video = v; videos++; }
            else if (clip is AudioClip a) { audio = a; audios++; }
            total++;
        }

        // One clip on its own, so a lone linked half still works.
        if (total == 1 && (video is not null || audio is not null))
            return new EffectTarget(video?.Id, audio?.Id, 1);

        // Two picks together only when they are one whole linked pair.
        if (total == 2 && videos == 1 && audios == 1 &&
            video.LinkId is { } link && audio.LinkId == link)
            return new EffectTarget(video.Id, audio.Id, 2);

        // Anything else reports only its count.
        return new EffectTarget(null, null, total);
    }

    /// <summary>
    /// What the inspector shows for this target at this playhead.
    /// </summary>
    public static ClipInspectorState StateFor(
            ProjectIndex index, EffectTarget target, long playhead)
    {
        if (index is null || target.Count == 0) return ClipInspectorState.Empty;
        var rate = index.Project.Sequence.FrameRate;

        var video = index.Clip(target.VideoId) as VideoClip;
        var audio = index.Clip(target.AudioId) as AudioClip;
        var extras = EffectSectionView.For(video, playhead - (video?.Start ?? 0));
        extras = extras.AddRange(EffectSectionView.For(audio, playhead - (audio?.Start ?? 0)));

        if (video is not null)
        {
            var state = ClipInspectorState.ForVideo(
                    video.Transform, video.FadeIn, video.FadeOut,
                    playhead - video.Start, video.Length, rate) with { Extras = extras };
            return audio is null ? state
                : state with
                {
                    Audio = AudioEffectsView.From(audio.VolumeDb, audio.FadeIn, audio.FadeOut),
                    Count = 2, // a whole linked pair is Effect, not Many
                };
        }

        if (audio is not null)
            return ClipInspectorState.ForAudio(
                    audio.VolumeDb, audio.FadeIn, audio.FadeOut, playhead - audio.Start, audio.Length, rate) with
                    {
                        Extras = extras,
                    };

        return target.Count == 1 ? ClipInspectorState.Empty with { Count = 1 }
            : ClipInspectorState.Many(target.Count);
    }

    /// <summary>The point-edit handles: shown while the playhead is within the targeted video clip and the crop section is closed.</summary>
    private void ShowHandles(Project project, EffectTarget target, long playhead)
    {
        var handles = _ui.Handles;
        var clip = project is null ? null
            : _host.IndexOf(project).Clip(target.VideoId) as VideoClip;

        long local = clip is null ? -1 : playhead - clip.Start;
        if (project is null || clip is null || local < 0 || local >= clip.Length || _host.CropSectionOpen)
        {
            handles.SetSource(0, 0);
            handles.Visibility = Visibility.Collapsed;
            return;
        }

        var source = _host.IndexOf(project).Source(clip.SourceId);
        handles.SetSequence(project.Sequence.Width, project.Sequence.Height);
        handles.SetSource(source?.Width ?? 0, source?.Height ?? 0);
        handles.Values = TransformValues.At(clip.Transform, local);
        handles.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Apply one phase of an inspector gesture: begin opens a gesture, updates preview it, end commits it, cancel abandons it,
    /// and a commit runs the edit at once.
    /// </summary>
    private void EffectStep(EffectPhase phase, System.Func<EditCommand> command)
    {
        var session = _host.Session;
        if (session is null) return;

        switch (phase)
        {
            case EffectPhase.Begin:
                _host.BeginGesture();
                _effectDrag = true;
                return;

            case EffectPhase.Update:
                if (!_effectDrag) return;
                // Something dropped mid-drag released the gesture instead (capture lost, Escape's cancel) —
                // no end frame follows, so this stops the next stray move from opening a gesture no one closes.
                if (!session.InGesture) { DropEffectDrag(); return; }
                {
                    var c = command();
                    if (c is not null) _host.PreviewGesture(c);
                }
                return;

            case EffectPhase.End:
                bool dragged = _effectDrag && session.InGesture;
                _effectDrag = false;
                if (dragged)
                {
                    var c = command();
                    if (c is not null) _host.PreviewGesture(c);
                    _host.FinishGesture(commit: true);
                }
                break;

            case EffectPhase.Cancel:
                bool aborted = _effectDrag && session.InGesture;
                _effectDrag = false;
                if (aborted) _host.FinishGesture(commit: false);
                break;

            default: // Commit — one whole edit step.
                {
                    var c = command();
                    if (c is not null) _host.RunEdit(c);
                }
                break;
        }

        ShowEffects(force: true);
    }

    /// <summary>Give up an effects drag whose gesture ended elsewhere.</summary>
    private void DropEffectDrag()
    {
        _effectDrag = false;
        if (_ui.Handles.DraggingPart != TransformHandlePart.None)
            _ui.Handles.SetSource(0, 0); // snapshot belongs to the drag that's dead
        if (_ui.Effects.IsMouseCaptureWithin)
            Mouse.Capture(null);
        ShowEffects(force: true);
    }

    /// <summary>The playhead's frame within the clip — its own property timeline's clock.</summary>
    private long ClipFrame(string clipId) => Project is { } project && ProjectQueries.FindClip(project, clipId) is { } c
        ? project.Sequence.FrameRate.FloorFrames(_host.PlayheadSeconds) - c.Start
        : 0;

    private void OnTransformEdited(object sender, TransformEditEventArgs e)
    {
        string id = _target.VideoId;
        if (id is null) return;

        if (e.Phase == EffectPhase.Begin) _effectAt = ClipFrame(id);
        long at = e.Phase == EffectPhase.Commit ? ClipFrame(id) : _effectAt; // re-read on commit
        EffectStep(e.Phase, () => new BatchCommand(PropertyName(e.Property) + " 바꿈",
            [new SetTransformValue(id, e.Property, e.Value, at)]));
    }

    private void OnKeyframeToggled(object sender, KeyframeToggleEventArgs e)
    {
        string id = _target.VideoId;
        if (id is null) return;

        string name = PropertyName(e.Property);
        var command = e.Action switch
        {
            KeyframeToggle.Enable => new BatchCommand(
                name + " 키프레임 켬",
                [new SetKeyframing(id, e.Property, true, e.At),
                 new SetTransformValue(id, e.Property, e.Value, e.At)]),
            KeyframeToggle.Add => new BatchCommand(
                name + " 키 넣음",
                [new SetTransformValue(id, e.Property, e.Value, e.At)]),
            KeyframeToggle.Remove => new BatchCommand(
                name + " 키 뺌",
                [new DeleteKeyframe(id, e.Property, e.At)]),
            _ => new BatchCommand(
                name + " 키프레임 끔",
                [new SetKeyframing(id, e.Property, false, e.At)]),
        };

        EffectStep(EffectPhase.Commit, () => command);
    }

    private void OnKeyJump(object sender, KeyJumpEventArgs e)
    {
        var project = Project;
        if (project is null || ProjectQueries.FindClip(project, _target.VideoId) is not { } clip) return;
        _host.Seek(project.Sequence.FrameRate.ToSeconds(clip.Start + e.At));
    }

    /// <summary>Reset the listed properties to their defaults and turn off their keyframing, as one edit.</summary>
    private void ResetTransform(IReadOnlyList<TransformProperty> properties)
    {
        string id = _target.VideoId;
        if (id is null || properties.Count == 0) return;

        var label = properties.Count == 1 ? PropertyName(properties[0]) + " 기본값으로"
            : properties.Count == 2 && properties.Contains(TransformProperty.PositionX) &&
            properties.Contains(TransformProperty.PositionY) ? "위치 기본값으로"
            : "변형 기본값으로";
        EffectStep(EffectPhase.Commit, () => TransformResetCommand(id, properties, label));
    }

    /// <summary>Per distinct property: keyframing off, then the property's default value.</summary>
    public static BatchCommand TransformResetCommand(
            string clipId, IReadOnlyList<TransformProperty> properties, string label)
    {
        var steps = new List<EditCommand>();
        foreach (var p in properties.Distinct())
        {
            steps.Add(new SetKeyframing(clipId, p, false, 0));
            steps.Add(new SetTransformValue(clipId, p, Transform.DefaultOf(p), null));
        }
        return new BatchCommand(label, steps);
    }

    private void OnHandlesEdited(object sender, TransformHandleEventArgs e)
    {
        string id = _target.VideoId;
        if (id is null) return;

        if (e.Phase == EffectPhase.Begin) _effectAt = ClipFrame(id); // snapshot stays at press even though play moves on
        long at = _effectAt;
        string label = e.Part switch
        {
            TransformHandlePart.Move => "위치 옮김",
            TransformHandlePart.Scale => "크기 바꿈",
            _ => "회전 바꿈",
        };

        EffectStep(e.Phase, () => new BatchCommand(label,
            [.. e.Properties.Select(p => new SetTransformValue(id, p, e.Get(p), at))]));
    }

    private void OnFadeEdited(object sender, FadeEditEventArgs e)
    {
        string id = e.IsAudio ? _target.AudioId : _target.VideoId;
        if (id is null) return;
        FadeEdge edge = e.IsOut ? FadeEdge.Out : FadeEdge.In;
        EffectStep(e.Phase, () => new SetFade(id, edge, e.Length));
    }

    private void OnVolumeEdited(object sender, VolumeEditEventArgs e)
    {
        string id = _target.AudioId;
        if (id is null) return;
        EffectStep(e.Phase, () => new SetVolume(id, e.Db));
    }

    private void OnEffectToggled(object sender, EffectToggleEventArgs e)
        => EffectStep(EffectPhase.Commit, () => e.On
            ? new AddEffect(e.ClipId, e.EffectId)
            : new RemoveEffect(e.ClipId, e.EffectId));

    private void OnEffectValueEdited(object sender, EffectValueEventArgs e)
    {
        if (e.Phase == EffectPhase.Begin) _effectAt = ClipFrame(e.ClipId);
        long at = e.Phase == EffectPhase.Commit ? ClipFrame(e.ClipId) : _effectAt; // re-read on commit
        EffectStep(e.Phase, () => new SetEffectValue(e.ClipId, e.EffectId, e.Key, e.Value, at));
    }

    private void OnEffectKeyToggled(object sender, EffectKeyEventArgs e)
    {
        var command = e.Action switch
        {
            KeyframeToggle.Enable => new BatchCommand(
                "키프레임 켬",
                [new SetEffectKeyframing(e.ClipId, e.EffectId, e.Key, true, e.At),
                 new SetEffectValue(e.ClipId, e.EffectId, e.Key, e.Value, e.At)]),
            KeyframeToggle.Add => (EditCommand)new SetEffectValue(e.ClipId, e.EffectId, e.Key, e.Value, e.At),
            KeyframeToggle.Remove => new DeleteEffectKeyframe(e.ClipId, e.EffectId, e.Key, e.At),
            _ => new SetEffectKeyframing(e.ClipId, e.EffectId, e.Key, false, e.At),
        };
        EffectStep(EffectPhase.Commit, () => command);
    }

    public static string PropertyName(TransformProperty property) => property switch
    {
        TransformProperty.PositionX => "위치 X",
        TransformProperty.PositionY => "위치 Y",
        TransformProperty.Zoom => "크기",
        TransformProperty.Rotation => "회전",
        _ => "불투명도",
    };

    /// <summary>The picked caption clip, or null when no caption is picked.</summary>
    public CaptionClip PickedCaption
    {
        get
        {
            string id = _host.PickedCaptionId;
            var project = Project;
            return id is not null && project is not null ? _host.IndexOf(project).Clip(id) as CaptionClip : null;
        }
    }

    /// <summary>
    /// Redraw the caption panel from the picked caption and the shared caption settings, with the controls filled without firing
    /// their own edits.
    /// </summary>
    public void ShowCaption()
    {
        var ui = _ui;
        var caption = PickedCaption;
        ui.CaptionPanel.Visibility = caption is null ? Visibility.Collapsed : Visibility.Visible;
        ui.CaptionHint.Visibility = caption is null ? Visibility.Visible : Visibility.Collapsed;

        bool installed = FontPickerDialog.IsInstalled(_host.CaptionFont);
        ui.FontButton.Content = installed ? _host.CaptionFont : _host.CaptionFont + " (이 PC 에 없음)";
        if (!installed && caption is not null && _warnedFont != _host.CaptionFont)
        {
            _warnedFont = _host.CaptionFont;
            _host.Status($"자막 글꼴 '{_host.CaptionFont}' 이(가) 이 PC 에 없습니다 · 미리보기와 저장한 영상이 다른 글꼴로 그려질 수 있습니다");
        }

        _syncing = true;
        try
        {
            ui.Scale.Value = _host.CaptionScale;
            ui.ScaleText.Text = $"{_host.CaptionScale * 100:0}%";
        }
        finally { _syncing = false; }

        if (caption is null) return;

        var look = caption.Look;
        var rate = Rate;
        _syncing = true;
        try
        {
            if (ui.Text.Text != caption.Text) ui.Text.Text = caption.Text;
            ui.Size.Value = look.Size;
            ui.SizeText.Text = $"{look.Size:0}px";
            ui.Bold.IsChecked = look.Bold;
            ui.Italic.IsChecked = look.Italic;
            ui.Shadow.IsChecked = look.Shadow;
            ui.Color.Color = CaptionStyle.CleanColor(look.Color, "#FFFFFF");
            ui.Outline.Color = CaptionStyle.CleanColor(look.Outline, "#000000");
            ui.Opacity.Value = look.Opacity;
            ui.AlignLeft.IsChecked = look.Align == CaptionAlign.Left;
            ui.AlignCenter.IsChecked = look.Align == CaptionAlign.Center;
            ui.AlignRight.IsChecked = look.Align == CaptionAlign.Right;
            ui.OutlineWidth.Value = look.OutlineWidth;
            ui.OutlineText.Text = OutlineLabel(look.OutlineWidth);
            // The caption's box center and timing.
            (ui.X.Text, ui.Y.Text, ui.Start.Text, ui.End.Text) = CaptionBoxTexts(caption, rate);
        }
        finally { _syncing = false; }
    }

    /// <summary>The caption's box center and timing as the X/Y/start/end fields show them.</summary>
    private static (string X, string Y, string Start, string End) CaptionBoxTexts(CaptionClip caption, FrameRate rate) =>
        (
            caption.Look.X.ToString("0"),
            caption.Look.Y.ToString("0"),
            rate.ToSeconds(caption.Start).ToString("0.000", CultureInfo.InvariantCulture),
            rate.ToSeconds(caption.End).ToString("0.000", CultureInfo.InvariantCulture));

    /// <summary>An edit that changes the pick's look or text, skipped while the panel fills itself, and not while there is no pick.</summary>
    private void EditPicked(Func<CaptionClip, EditCommand> command, string merge = null)
    {
        if (_syncing || PickedCaption is not { } caption) return;

        var edit = command(caption);
        _host.RunEdit(merge is null ? edit : edit with { MergeKey = $"caption.{merge}:{caption.Id}:{CaptionRun}" });
    }

    private void Restyle(Func<CaptionLook, CaptionLook> change, string label, string merge = null)
    {
        EditPicked(c => new SetCaptionLook(c.Id, change(c.Look), label), merge);
    }

    /// <summary>Every text change is an edit; changes within one run merge into one undo step.</summary>
    public void TextChanged()
    {
        EditPicked(c => new SetCaptionText(c.Id, _ui.Text.Text), "text");

        if (!_syncing && PickedCaption is not null && CaptionBurn.IsBlank(_ui.Text.Text))
            _host.Status("빈 자막은 저장되지 않습니다 · 글을 넣거나 지우세요");
    }

    public void SizeChanged(double value)
    {
        _ui.SizeText.Text = $"{value:0}px";
        double rounded = Math.Clamp(Math.Round(value), 8, 400);
        Restyle(l => l with { Size = rounded }, "자막 크기 바꿈", "size");
    }

    public void StyleClicked()
    {
        bool bold = _ui.Bold.IsChecked == true, italic = _ui.Italic.IsChecked == true, shadow = _ui.Shadow.IsChecked == true;
        Restyle(l => l with { Bold = bold, Italic = italic, Shadow = shadow }, "자막 효과 바꿈");
        ShowCaption();
    }

    public void OutlineWidthChanged(double value)
    {
        _ui.OutlineText.Text = OutlineLabel(value);
        double width = Math.Clamp(value, 0.0, 0.2);
        Restyle(l => l with { OutlineWidth = width }, "자막 선 굵기 바꿈", "outline");
    }

    /// <summary>Outline thickness shown as the pixel width at the picked caption's size.</summary>
    private string OutlineLabel(double ratio)
    {
        if (ratio <= 0.0005) return "없음";
        double size = PickedCaption?.Look.Size ?? 48;
        return $"{ratio * size:0.#}px";
    }

    /// <summary>
    /// Move the caption box to the left/center/right or top/middle/bottom of the frame, inside a 5% margin, so with a centered
    /// anchor the box edge lands on the margin line. A box larger than the frame is centered on that axis.
    /// </summary>
    public void FrameAlignClicked(object sender)
    {
        if (PickedCaption is not { } caption) return;

        var (w, h) = _host.VideoSize;
        if (w < 1 || h < 1) { _host.Status("영상을 먼저 불러오세요"); return; }

        var box = CaptionStyle.Block(caption, _host.CaptionFont);
        double marginX = w * 0.05, marginY = h * 0.05;
        double x = caption.Look.X, y = caption.Look.Y;

        if (sender == _ui.FrameLeft) x = marginX + box.Width / 2;
        else if (sender == _ui.FrameCenterX) x = w / 2.0;
        else if (sender == _ui.FrameRight) x = w - marginX - box.Width / 2;
        else if (sender == _ui.FrameTop) y = marginY + box.Height / 2;
        else if (sender == _ui.FrameMiddle) y = h / 2.0;
        else y = h - marginY - box.Height / 2;

        x = box.Width >= w ? w / 2.0 : Math.Clamp(x, 0, w);
        y = box.Height >= h ? h / 2.0 : Math.Clamp(y, 0, h);

        Restyle(l => l with { X = x, Y = y }, "자막 화면 맞춤");
    }

    public void AlignClicked(object sender)
    {
        CaptionAlign align = sender == _ui.AlignLeft ? CaptionAlign.Left
            : sender == _ui.AlignRight ? CaptionAlign.Right : CaptionAlign.Center;
        Restyle(l => l with { Align = align }, "자막 줄 맞춤");
        ShowCaption();
    }

    public void OpacityChanged(double value)
    {
        Restyle(l => l with { Opacity = OpacityField.Clean(value) }, "자막 불투명도 바꿈", "opacity");
    }

    /// <summary>Set the text or the outline color; an outline color on a caption without an outline also gives it the default width.</summary>
    public void ColorPicked(string color, bool outline)
    {
        string chosen = CaptionStyle.CleanColor(color, outline ? "#000000" : "#FFFFFF");

        if (!outline)
        {
            Restyle(l => l with { Color = chosen }, "자막 글자 색 바꿈", "color");
            return;
        }

        Restyle(l => l with
        {
            Outline = chosen,
            OutlineWidth = l.OutlineWidth <= 0.0005 ? 0.06 : l.OutlineWidth,
        }, "자막 외곽선 색 바꿈", "outline-color");
    }

    /// <summary>Pick the caption font in a dialog that previews the picked caption's text.</summary>
    public void FontClicked()
    {
        string sample = PickedCaption?.Text is { Length: > 0 } t ? t.Replace('\n', ' ') : "자막 미리보기";
        string family = _host.PickFont(_host.CaptionFont, sample);
        if (family is null) return;

        _host.ApplyCaptionSettings(new CaptionSettings(family, _host.CaptionScale));
        ShowCaption();
    }

    public void DeleteClicked()
    {
        if (_host.PickedCaptionId is { } id) _host.DeleteCaption(id);
    }

    public void BoxesCommitted()
    {
        // Only finite numbers count.
        static double? Read(System.Windows.Controls.TextBox box) =>
            double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
                ? v : null;

        if (_syncing || PickedCaption is not { } caption) return;

        var (width, height) = _host.VideoSize;
        var look = caption.Look;
        var rate = Rate;
        (string X, string Y, string Start, string End) texts = CaptionBoxTexts(caption, rate);

        // Only fields whose text changed are applied; X and Y are clamped to the video frame.
        if (_ui.X.Text != texts.X &&
            Read(_ui.X) is { } x && width > 0)
            look = look with { X = Math.Clamp(x, 0, width) };
        if (_ui.Y.Text != texts.Y &&
            Read(_ui.Y) is { } y && height > 0)
            look = look with { Y = Math.Clamp(y, 0, height) };

        // Timing keeps a minimum length of 0.1 s and stays within the timeline.
        long minLength = Math.Max(1, rate.RoundFrames(0.1));
        long ceiling = Math.Max(rate.RoundFrames(_host.TimelineSeconds), caption.End);
        long start = _ui.Start.Text != texts.Start
            ? Math.Clamp(Read(_ui.Start) is { } sv ? rate.RoundFrames(sv) : caption.Start, 0, Math.Max(0, ceiling - minLength))
            : caption.Start;
        long end = _ui.End.Text != texts.End || start != caption.Start
            ? Math.Clamp(Read(_ui.End) is { } ev ? rate.RoundFrames(ev) : caption.End, start + minLength, Math.Max(start + minLength, ceiling))
            : caption.End;

        if (look == caption.Look && start == caption.Start && end == caption.End)
        {
            ShowCaption();
            return;
        }

        _host.RunEdit(new BatchCommand(
                "자막 자리 · 시간 고침",
                [
                    new SetCaptionLook(caption.Id, look, "자막 모양 바꿈"),
                    new SetCaptionTiming(caption.Id, start, end - start, "자막 시각 바꿈"),
                ]));
        ShowCaption();
    }

    public void ScaleChanged(double value)
    {
        if (_syncing) return; // set while the panel fills itself, not by the user

        _ui.ScaleText.Text = $"{value * 100:0}%";
        _host.ApplyCaptionSettings(new CaptionSettings(_host.CaptionFont, value));
    }

    // The picked clip's file facts — name, size on disk, resolution, frame rate, length, codec and folder; with more than one
    // source the name also counts the others.
    public void ShowClipInfo(string path, double duration, int width, int height, double fps,
            string codec = "", int sources = 1)
    {
        static string Size(string f)
        {
            try { return $"{new FileInfo(f).Length / 1048576.0:0.#} MB"; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "—"; }
        }

        var ui = _ui;
        ui.InfoEmpty.Visibility = Visibility.Collapsed;
        ui.InfoBox.Visibility = Visibility.Visible;

        string name = path is null ? "원본을 찾지 못했습니다" : System.IO.Path.GetFileName(path);
        ui.InfoFile.Text = sources > 1 ? $"{name} 외 {sources - 1}개" : name;
        ui.InfoFile.ToolTip = path;
        ui.InfoSize.Text = $"{width} × {height}";
        ui.InfoFps.Text = $"{fps:0.##} fps";
        ui.InfoLength.Text = Timecode(duration, fps);
        ui.InfoLength.ToolTip = $"{TimeSpan.FromSeconds(duration):hh\\:mm\\:ss\\.fff} · {duration:0.###}초";
        ui.InfoBytes.Text = path is null ? "—" : Size(path);
        ui.InfoCodec.Text = codec.Length == 0 ? "—" : CodecName(codec);
        string folder = path is null ? null : System.IO.Path.GetDirectoryName(path);
        ui.InfoPath.Content = string.IsNullOrEmpty(folder) ? path ?? "—" : folder;
        ui.InfoPath.ToolTip = path is null ? null : path + Environment.NewLine + "누르면 탐색기에서 이 파일이 있는 폴더를 엽니다";
        ui.InfoPath.IsEnabled = path is not null;
    }

    public void ClearClipInfo()
    {
        _ui.InfoBox.Visibility = Visibility.Collapsed;
        _ui.InfoEmpty.Visibility = Visibility.Visible;
        _ui.InfoPath.Content = "—";
        _ui.InfoPath.ToolTip = null;
        _ui.InfoPath.IsEnabled = false;
    }

    // 00:00:00:00 — whole seconds, then the remaining frames at the source's own frame rate (60 when it is unknown).
    public static string Timecode(double seconds, double fps)
    {
        double rate = fps >= 1 ? fps : 60;
        double whole = Math.Floor(seconds);
        long frames = (long)Math.Floor((seconds - whole) * rate + 1e-6);
        return TimeSpan.FromSeconds(whole).ToString("hh\\:mm\\:ss") + ":" + frames.ToString("00");
    }

    public static string CodecName(string codec) => codec switch
    {
        "h264" => "H.264 / AVC",
        "hevc" or "h265" => "H.265 / HEVC",
        "av1" => "AV1",
        "vp9" => "VP9",
        "vp8" => "VP8",
        "mpeg4" => "MPEG-4",
        "prores" => "ProRes",
        _ => codec.ToUpperInvariant(),
    };
}
