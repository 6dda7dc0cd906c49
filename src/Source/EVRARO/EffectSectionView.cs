using System.Collections.Immutable;
using AX.Editing;

namespace EVRARO;

// One effect on the selected clip, viewed for the inspector: which clip and effect it belongs to,
// whether it's on, and the rows, each already reduced to the value at the playhead.
public sealed record EffectSectionView(string ClipId, string EffectId, string Name,
    bool On, ImmutableArray<EffectRowView> Rows)
{
    // A section for every parameter effect the clip can take: one with nothing applied still gets
    // its rows at their defaults, with On false.
    public static ImmutableArray<EffectSectionView> For(MediaClip clip, long at) =>
        clip is null
            ? ImmutableArray<EffectSectionView>.Empty
            : EffectTable.For(clip).OfType<ParameterEffect>().Select(effect =>
            {
                var entry = effect.EntryOf(clip);
                return new EffectSectionView(clip.Id, effect.Id, effect.Name, entry != null,
                    effect.Rows.Select(row => new EffectRowView(row, entry == null
                            ? AnimatedValueView.Fixed(row.Default)
                            : AnimatedValueView.From(ParameterEffect.ValueOf(entry, row), at, clip.Length)))
                    .ToImmutableArray());
            }).ToImmutableArray();
}

// One row of an effect section: the declared row and its folded view.
public sealed record EffectRowView(EffectRowDef Def, AnimatedValueView View);

// A row's slider committed: which clip, effect and row, the new value, and the phase of the edit.
public sealed class EffectValueEventArgs(string clipId, string effectId, string key,
    double value, EffectPhase phase) : EventArgs
{
    public string ClipId { get; } = clipId;
    public string EffectId { get; } = effectId;
    public string Key { get; } = key;
    public double Value { get; } = value;
    public EffectPhase Phase { get; } = phase;
}

// A row's ◇ was pressed: put a key at the playhead, or take away the key the value rides on.
public sealed class EffectKeyEventArgs(string clipId, string effectId, string key,
    KeyframeToggle action, long at, double value) : EventArgs
{
    public string ClipId { get; } = clipId;
    public string EffectId { get; } = effectId;
    public string Key { get; } = key;
    public KeyframeToggle Action { get; } = action;
    public long At { get; } = at;
    public double Value { get; } = value;
}

// An effect's ✕ was pressed: apply it to the clip if it isn't there yet, take it off if it is.
public sealed class EffectToggleEventArgs(string clipId, string effectId, bool on) : EventArgs
{
    public string ClipId { get; } = clipId;
    public string EffectId { get; } = effectId;
    public bool On { get; } = on;
}
