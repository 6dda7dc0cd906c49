using System.Collections.Immutable;

namespace AX.Editing;

/// <summary>One row of a parameter effect: the key its value is stored under, the label and unit the inspector shows, the model
/// value's range and step, the factor the field shows it by, its default, and whether it takes keys.</summary>
public sealed record EffectRowDef(string Key, string Label, string Unit, double Min, double Max, double Step, double Scale, double Default, bool Animatable);

/// <summary>An effect of numbers that the render graph applies as one ffmpeg filter.</summary>
public sealed record ParameterEffect(string Id, string Name, ImmutableArray<EffectRowDef> Rows)
{
    /// <summary>The clip's entry of this effect, or null while it is not applied.</summary>
    public EffectEntry? EntryOf(MediaClip clip) => clip.Effects.IsDefaultOrEmpty ? null : clip.Effects.FirstOrDefault(e => e.Id == Id);

    public static AnimatedValue ValueOf(EffectEntry entry, EffectRowDef row) => entry.Values.TryGetValue(row.Key, out var value) ? value : new(row.Default);
}

/// <summary>The parameter effects a clip can take: colour (ffmpeg eq, evaluated per frame, so it takes keys) and blur (gblur) for
/// a picture, bass and treble for a sound.</summary>
public static class EffectTable
{
    static readonly ImmutableArray<ParameterEffect> Video =
    [
        new("color", "색 보정",
        [
            new("brightness", "밝기", "%", -1, 1, 0.01, 100, 0, true),
            new("contrast", "대비", "%", 0, 2, 0.01, 100, 1, true),
            new("saturation", "채도", "%", 0, 3, 0.01, 100, 1, true),
        ]),
        new("blur", "흐림", [new("sigma", "세기", "px", 0, 50, 0.5, 1, 0, false)]),
    ];

    static readonly ImmutableArray<ParameterEffect> Audio =
    [
        new("tone", "음색",
        [
            new("bass", "저음", "dB", -20, 20, 0.5, 1, 0, false),
            new("treble", "고음", "dB", -20, 20, 0.5, 1, 0, false),
        ]),
    ];

    public static ImmutableArray<ParameterEffect> For(MediaClip clip) => clip is VideoClip ? Video : Audio;
}

/// <summary>A transform value at a clip-local frame: the still value, or a key there while the value has keys; null sets the still value.</summary>
public sealed record SetTransformValue(string ClipId, TransformProperty Property, double Value, long? At) : EditCommand("변형 바꿈")
{
    public override EditResult Apply(Project project) => !double.IsFinite(Value) ? new(project, "값이 숫자가 아닙니다")
        : Edits.Change<VideoClip>(project, ClipId, "영상 클립을 찾을 수 없습니다",
            v => v with { Transform = v.Transform.With(Property, v.Transform.Get(Property).Set(Value, At)) });
}

/// <summary>Keys on for a transform value (its value becomes a key at <see cref="At"/>) or off (the value at <see cref="At"/> stays).</summary>
public sealed record SetKeyframing(string ClipId, TransformProperty Property, bool On, long At) : EditCommand(On ? "키프레임 켬" : "키프레임 끔")
{
    public override EditResult Apply(Project project) => Edits.Change<VideoClip>(project, ClipId, "영상 클립을 찾을 수 없습니다",
        v => v with { Transform = v.Transform.With(Property, Edits.Keyed(v.Transform.Get(Property), On, At)) });
}

public sealed record DeleteKeyframe(string ClipId, TransformProperty Property, long At) : EditCommand("키 뺌")
{
    public override EditResult Apply(Project project) => Edits.Change<VideoClip>(project, ClipId, "영상 클립을 찾을 수 없습니다",
        v => v with { Transform = v.Transform.With(Property, Edits.Unkeyed(v.Transform.Get(Property), At)) });
}

/// <summary>Moves a transform key to another clip-local frame, replacing a key there.</summary>
public sealed record MoveKeyframe(string ClipId, TransformProperty Property, long From, long To) : EditCommand("키프레임 옮김")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindClip(ClipId) is not VideoClip clip) return new(project, "영상 클립을 찾을 수 없습니다");
        var value = clip.Transform.Get(Property);
        if (value.Keys.IsDefaultOrEmpty || value.Keys.FirstOrDefault(k => k.At == From) is not { } key) return new(project, "옮길 키가 없습니다");
        if (To < 0) return new(project, "키는 클립 앞으로 나갈 수 없습니다");
        var moved = value with { Keys = [.. value.Keys.Where(k => k.At != From && k.At != To).Append(key with { At = To }).OrderBy(k => k.At)] };
        return Edits.Change<VideoClip>(project, ClipId, "", v => v with { Transform = v.Transform.With(Property, moved) });
    }
}

/// <summary>A fade's length in frames, held inside the clip and short of the other fade; 0 takes it away.</summary>
public sealed record SetFade(string ClipId, FadeEdge Edge, long Length) : EditCommand("페이드 바꿈")
{
    public override EditResult Apply(Project project) => Edits.Change<MediaClip>(project, ClipId, "클립을 찾을 수 없습니다", m =>
    {
        var other = (Edge == FadeEdge.In ? m.FadeOut : m.FadeIn)?.Length ?? 0;
        var length = Math.Clamp(Length, 0, Math.Max(0, m.Length - other));
        var fade = length > 0 ? new Fade(length) : null;
        return Edge == FadeEdge.In ? m with { FadeIn = fade } : m with { FadeOut = fade };
    });
}

/// <summary>A sound clip's gain in dB, −96 to +24.</summary>
public sealed record SetVolume(string ClipId, double Db) : EditCommand("볼륨 바꿈")
{
    public override EditResult Apply(Project project) => !double.IsFinite(Db) ? new(project, "볼륨이 숫자가 아닙니다")
        : Edits.Change<AudioClip>(project, ClipId, "소리 클립을 찾을 수 없습니다", a => a with { VolumeDb = Math.Clamp(Db, -96, 24) });
}

/// <summary>Applies a parameter effect the clip can take, its rows at their defaults, after the ones it has.</summary>
public sealed record AddEffect(string ClipId, string EffectId) : EditCommand("효과 켬")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindClip(ClipId) is not MediaClip clip) return new(project, "클립을 찾을 수 없습니다");
        if (EffectTable.For(clip).FirstOrDefault(e => e.Id == EffectId) is not { } effect) return new(project, "이 클립에는 쓸 수 없는 효과입니다");
        if (effect.EntryOf(clip) is not null) return Edits.Done(project);
        var entry = new EffectEntry(effect.Id, effect.Rows.ToImmutableDictionary(r => r.Key, r => new AnimatedValue(r.Default)));
        return Edits.Change<MediaClip>(project, ClipId, "", m => m with { Effects = m.Effects.IsDefault ? [entry] : m.Effects.Add(entry) });
    }
}

public sealed record RemoveEffect(string ClipId, string EffectId) : EditCommand("효과 끔")
{
    public override EditResult Apply(Project project) => Edits.Change<MediaClip>(project, ClipId, "클립을 찾을 수 없습니다",
        m => m.Effects.IsDefaultOrEmpty || !m.Effects.Any(e => e.Id == EffectId) ? m : m with { Effects = m.Effects.RemoveAll(e => e.Id == EffectId) });
}

/// <summary>An effect row's value at a clip-local frame, held to the row's range: the still value, or a key there while it has keys.</summary>
public sealed record SetEffectValue(string ClipId, string EffectId, string Key, double Value, long At) : EditCommand("효과 값 바꿈")
{
    public override EditResult Apply(Project project) => !double.IsFinite(Value) ? new(project, "값이 숫자가 아닙니다")
        : EffectRows.Change(project, ClipId, EffectId, Key, (row, value) => value.Set(Math.Clamp(Value, row.Min, row.Max), At));
}

/// <summary>Keys on or off for an effect row that takes them.</summary>
public sealed record SetEffectKeyframing(string ClipId, string EffectId, string Key, bool On, long At) : EditCommand(On ? "키프레임 켬" : "키프레임 끔")
{
    public override EditResult Apply(Project project) =>
        EffectRows.Change(project, ClipId, EffectId, Key, (row, value) => row.Animatable || !On ? Edits.Keyed(value, On, At) : null);
}

public sealed record DeleteEffectKeyframe(string ClipId, string EffectId, string Key, long At) : EditCommand("키 뺌")
{
    public override EditResult Apply(Project project) => EffectRows.Change(project, ClipId, EffectId, Key, (_, value) => Edits.Unkeyed(value, At));
}

static class EffectRows
{
    /// <summary>One row of an applied effect changed; a change that gives null is refused as one the row cannot take.</summary>
    public static EditResult Change(Project project, string clipId, string effectId, string key, Func<EffectRowDef, AnimatedValue, AnimatedValue?> change)
    {
        if (project.FindClip(clipId) is not MediaClip clip) return new(project, "클립을 찾을 수 없습니다");
        if (EffectTable.For(clip).FirstOrDefault(e => e.Id == effectId) is not { } effect) return new(project, "이 클립에는 쓸 수 없는 효과입니다");
        if (effect.EntryOf(clip) is not { } entry) return new(project, "효과가 꺼져 있습니다");
        if (effect.Rows.FirstOrDefault(r => r.Key == key) is not { } row) return new(project, "효과에 그런 값이 없습니다");
        var old = ParameterEffect.ValueOf(entry, row);
        if (change(row, old) is not { } value) return new(project, "이 값은 키프레임을 쓸 수 없습니다");
        if (value == old) return Edits.Done(project);
        var changed = entry with { Values = entry.Values.SetItem(key, value) };
        return Edits.Change<MediaClip>(project, clipId, "", m => m with { Effects = m.Effects.Replace(entry, changed) });
    }
}
