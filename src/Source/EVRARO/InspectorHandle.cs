using System.Collections.Immutable;
using Editing = AX.Editing;

namespace EVRARO;

public sealed class TransformResetEventArgs(IReadOnlyList<Editing.TransformProperty> properties)
    : EventArgs
{
    public IReadOnlyList<Editing.TransformProperty> Properties { get; } = properties;
}

// A keyframe-dot press: add one at the playhead, or remove the key under it
public sealed class KeyframeToggleEventArgs
    (Editing.TransformProperty property, KeyframeToggle action, long at, double value) : EventArgs
{
    public Editing.TransformProperty Property { get; } = property;
    public KeyframeToggle Action { get; } = action;
    public long At { get; } = at;
    public double Value { get; } = value;
}

public sealed class KeyJumpEventArgs(Editing.TransformProperty property, long at) : EventArgs
{
    public Editing.TransformProperty Property { get; } = property;
    public long At { get; } = at;
}

// A fade was edited: which fade, its new length, and the phase of the edit.
public sealed class FadeEditEventArgs(InspectorFade fade, long length, EffectPhase phase) : EventArgs
{
    public InspectorFade Fade { get; } = fade;
    public long Length { get; } = length;
    public EffectPhase Phase { get; } = phase;

    public bool IsAudio => Fade is InspectorFade.AudioIn or InspectorFade.AudioOut;
    public bool IsOut => Fade is InspectorFade.VideoOut or InspectorFade.AudioOut;
}

// A Video slider committed a new value.
public sealed class TransformEditEventArgs(Editing.TransformProperty property, double value, EffectPhase phase) : EventArgs
{
    public Editing.TransformProperty Property { get; } = property;
    public double Value { get; } = value;
    public EffectPhase Phase { get; } = phase;
}
