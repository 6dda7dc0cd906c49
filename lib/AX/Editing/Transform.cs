using System.Collections.Immutable;

namespace AX.Editing;

public enum TransformProperty { PositionX, PositionY, Zoom, Rotation, Opacity }

/// <summary>A key: a value at a clip-local frame.</summary>
public sealed record Keyframe(long At, double Value);

/// <summary>A value that holds still, or follows its keys (sorted by frame), straight between them and held past the ends.</summary>
public sealed record AnimatedValue(double Value)
{
    public ImmutableArray<Keyframe> Keys { get; init; } = [];

    public bool IsAnimated => !Keys.IsDefaultOrEmpty;

    public double Evaluate(double at)
    {
        if (!IsAnimated) return Value;
        if (at <= Keys[0].At) return Keys[0].Value;
        for (var i = 1; i < Keys.Length; i++)
            if (at < Keys[i].At)
            {
                var (a, b) = (Keys[i - 1], Keys[i]);
                return a.Value + (b.Value - a.Value) * (at - a.At) / (b.At - a.At);
            }
        return Keys[^1].Value;
    }

    /// <summary>The value set at a frame: the still value, or a key put there (replacing one at the same frame).</summary>
    public AnimatedValue Set(double value, long? at) => !IsAnimated || at is not { } frame
        ? this with { Value = value }
        : this with { Keys = [.. Keys.Where(k => k.At != frame).Append(new Keyframe(frame, value)).OrderBy(k => k.At)] };
}

/// <summary>A video clip's place in the picture: offset from the centre in sequence pixels (right and up are +), zoom (1 fits the sequence), rotation
/// in degrees clockwise, opacity 0–1.</summary>
public sealed record Transform(AnimatedValue PositionX, AnimatedValue PositionY, AnimatedValue Zoom, AnimatedValue Rotation, AnimatedValue Opacity)
{
    public static Transform Identity { get; } = new(new(0), new(0), new(1), new(0), new(1));

    public static double DefaultOf(TransformProperty property) => property is TransformProperty.Zoom or TransformProperty.Opacity ? 1 : 0;

    public AnimatedValue Get(TransformProperty property) => property switch
    {
        TransformProperty.PositionX => PositionX,
        TransformProperty.PositionY => PositionY,
        TransformProperty.Zoom => Zoom,
        TransformProperty.Rotation => Rotation,
        _ => Opacity,
    };

    public Transform With(TransformProperty property, AnimatedValue value) => property switch
    {
        TransformProperty.PositionX => this with { PositionX = value },
        TransformProperty.PositionY => this with { PositionY = value },
        TransformProperty.Zoom => this with { Zoom = value },
        TransformProperty.Rotation => this with { Rotation = value },
        _ => this with { Opacity = value },
    };

    public bool IsAnimated => Enum.GetValues<TransformProperty>().Any(p => Get(p).IsAnimated);
}
