/*
 * Immutable description of what the clip inspector shows. The factories build three cases: nothing
 * or several clips picked, where only Count is set, or one clip, which also gets its frame rate,
 * length, playhead and one effects view. Video and Audio stay unset unless ForVideo or ForAudio
 * fills them.
 */
using System.Collections.Immutable;

namespace EVRARO;

// What the clip inspector shows: the selection size plus the effect sections of the one clip you're
// editing.
public sealed record ClipInspectorState
{
    /// <summary>
    /// Filled here so every instance, Empty included, gets a usable Rate and an initialized Extras
    /// array, since a default ImmutableArray throws when enumerated.
    /// </summary>
    public ClipInspectorState()
    {
        Rate = AX.Editing.FrameRate.Default;
        Extras = ImmutableArray<EffectSectionView>.Empty;
    }

    public static ClipInspectorState Empty { get; } = new();

    public int Count { get; init; }
    public AX.Editing.FrameRate Rate { get; init; }
    public long Length { get; init; }
    public long At { get; init; }
    public VideoEffectsView Video { get; init; }
    public AudioEffectsView Audio { get; init; }
    public ImmutableArray<EffectSectionView> Extras { get; init; }

    // Keyframing needs a clip with a playhead inside it.
    public bool CanKey => Length > 0 && At >= 0 && At < Length;

    /// <summary>
    /// Clamps the count, so Many(-3) gives Count 0; no effect sections are filled.
    /// </summary>
    public static ClipInspectorState Many(int count) => new() { Count = Math.Max(0, count) };

    /// <summary>
    /// Only the playhead and length passed here reach VideoEffectsView, alongside transform and
    /// fades; Audio stays unset.
    /// </summary>
    public static ClipInspectorState ForVideo(AX.Editing.Transform transform, AX.Editing.Fade fadeIn,
        AX.Editing.Fade fadeOut, long at, long length, AX.Editing.FrameRate rate) => new()
    {
        Count = 1,
        Rate = rate,
        Length = length,
        At = at,
        Video = VideoEffectsView.From(transform, fadeIn, fadeOut, at, length)
    };

    /// <summary>
    /// Playhead and length are kept for CanKey but AudioEffectsView only gets the volume and fades;
    /// Video stays unset.
    /// </summary>
    public static ClipInspectorState ForAudio(double volumeDb, AX.Editing.Fade fadeIn,
        AX.Editing.Fade fadeOut, long at, long length, AX.Editing.FrameRate rate) => new()
    {
        Count = 1,
        Rate = rate,
        Length = length,
        At = at,
        Audio = AudioEffectsView.From(volumeDb, fadeIn, fadeOut)
    };
}
