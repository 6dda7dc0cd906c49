/*
 * Builds read-only snapshots of effect values at one time point. AnimatedValueView.From reduces an
 * AnimatedValue to its value at a given time and whether it is animated. It also records whether a
 * key sits exactly there and which keys are nearest before and after, within the clip length.
 * VideoEffectsView.From applies that to each of the five transform properties and turns the
 * optional fades into lengths, with 0 for a missing fade. AudioEffectsView does the same for the
 * volume and its fades.
 */
using System;
using AX.Editing;

namespace EVRARO;

// MARK: - 영상 효과

/// <summary>AX.Editing.AnimatedValue의 한 시점 보기 — 값, 움직임 여부, 그 자리의 키, 앞·뒤 키.</summary>
public readonly record struct AnimatedValueView(
    double Value, bool Animated, bool KeyHere, long? PreviousKey, long? NextKey)
{
    public static AnimatedValueView Fixed(double value) => new(value, false, false, null, null);

    public static AnimatedValueView From(AnimatedValue value, long at, long length)
    {
        // A non-animated value reports Fixed, so KeyHere is false and both neighbours are null.
        if (!value.IsAnimated) return Fixed(value.Value);

        long? previous = null, next = null;
        bool here = false;
        foreach (Keyframe key in value.Keys)
        {
            // Keys before 0, or at or after length, are skipped; a length of 0 or less removes the
            // upper bound. For example, with length 100, keys at 0, 40 and 100, and at 40, the
            // result is here true, previous 0 and next null, because 100 is skipped.
            if (key.At < 0 || (length > 0 && key.At >= length)) continue;
            if (key.At == at) here = true;
            else if (key.At < at) previous = previous == null ? key.At : Math.Max(previous.Value, key.At);
            else next = next == null ? key.At : Math.Min(next.Value, key.At);
        }
        // The value comes from Evaluate at the requested time. The key scan only supplies the
        // flags and neighbours.
        return new AnimatedValueView(value.Evaluate(at), true, here, previous, next);
    }
}

public sealed record VideoEffectsView
{
    public AnimatedValueView PositionX { get; init; } = AnimatedValueView.Fixed(0);

    public AnimatedValueView PositionY { get; init; } = AnimatedValueView.Fixed(0);

    /// <summary>크기 조절 — 1이 본래 크기입니다.</summary>
    public AnimatedValueView Zoom { get; init; } = AnimatedValueView.Fixed(1);

    /// <summary>회전.</summary>
    public AnimatedValueView Rotation { get; init; } = AnimatedValueView.Fixed(0);

    /// <summary>불투명도 — 1이 기본입니다.</summary>
    public AnimatedValueView Opacity { get; init; } = AnimatedValueView.Fixed(1);

    /// <summary>페이드 인 길이 — 없으면 0입니다.</summary>
    public long FadeIn { get; init; }

    public long FadeOut { get; init; }

    /// <summary>
    /// Any property other than the four named cases falls through to Opacity.
    /// </summary>
    public AnimatedValueView Get(TransformProperty property) => property switch
    {
        TransformProperty.PositionX => PositionX,
        TransformProperty.PositionY => PositionY,
        TransformProperty.Zoom => Zoom,
        TransformProperty.Rotation => Rotation,
        _ => Opacity,
    };

    /// <summary>변환과 페이드를 at 시점의 값으로 옮깁니다.</summary>
    public static VideoEffectsView From(Transform transform, Fade? fadeIn, Fade? fadeOut,
        long at, long length) => new()
        {
            PositionX = AnimatedValueView.From(transform.PositionX, at, length),
            PositionY = AnimatedValueView.From(transform.PositionY, at, length),
            Zoom = AnimatedValueView.From(transform.Zoom, at, length),
            Rotation = AnimatedValueView.From(transform.Rotation, at, length),
            Opacity = AnimatedValueView.From(transform.Opacity, at, length),
            FadeIn = fadeIn?.Length ?? 0,
            FadeOut = fadeOut?.Length ?? 0,
        };
}

// MARK: - 소리 효과

/// <summary>
/// 소리의 효과들 — 볼륨과 페이드.
/// </summary>
public sealed record AudioEffectsView
{
    /// <summary>볼륨(dB) — 0이 본래 크기입니다.</summary>
    public double VolumeDb { get; init; }

    public long FadeIn { get; init; }

    public long FadeOut { get; init; }

    /// <summary>페이드가 없으면 길이는 0입니다.</summary>
    public static AudioEffectsView From(double volumeDb, Fade? fadeIn, Fade? fadeOut) => new()
    {
        VolumeDb = volumeDb,
        FadeIn = fadeIn?.Length ?? 0,
        FadeOut = fadeOut?.Length ?? 0,
    };
}
