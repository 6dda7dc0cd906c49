using System.Collections.Immutable;
using Editing = AX.Editing;

namespace EVRARO;

// A volume slider moved (dB).
public sealed class VolumeEditEventArgs(double db, EffectPhase phase) : EventArgs
{
    public double Db { get; } = db;
    public EffectPhase Phase { get; } = phase;
}

// A drag on a transform handle: which part, the transform's values, and the phase of the drag.
public sealed class TransformHandleEventArgs(TransformHandlePart part, TransformValues values,
    EffectPhase phase) : EventArgs
{
    public TransformHandlePart Part { get; } = part;
    public TransformValues Values { get; } = values;
    public EffectPhase Phase { get; } = phase;
    // The properties a drag of this part changes.
    public IReadOnlyList<Editing.TransformProperty> Properties => PropertiesOf(Part);

    // One property's value, NaN for one the handle doesn't carry.
    public double Get(Editing.TransformProperty property) => property switch
    {
        Editing.TransformProperty.PositionX => Values.PositionX,
        Editing.TransformProperty.PositionY => Values.PositionY,
        Editing.TransformProperty.Zoom => Values.Zoom,
        Editing.TransformProperty.Rotation => Values.Rotation,
        _ => double.NaN
    };

    static readonly IReadOnlyList<Editing.TransformProperty> MoveProperties
        = ImmutableArray.Create(Editing.TransformProperty.PositionX, Editing.TransformProperty.PositionY);
    static readonly IReadOnlyList<Editing.TransformProperty> ScaleProperties =
        ImmutableArray.Create(Editing.TransformProperty.Zoom);
    static readonly IReadOnlyList<Editing.TransformProperty> RotateProperties
        = ImmutableArray.Create(Editing.TransformProperty.Rotation);

    public static IReadOnlyList<Editing.TransformProperty> PropertiesOf(TransformHandlePart part)
        => part switch
        {
            TransformHandlePart.Move => MoveProperties,
            TransformHandlePart.Scale => ScaleProperties,
            TransformHandlePart.Rotate => RotateProperties,
            _ => []
        };
}
