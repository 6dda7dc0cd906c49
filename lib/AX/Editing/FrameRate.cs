using System.Text.Json.Serialization;

namespace AX.Editing;

/// <summary>A sequence's frame rate as a fraction (30000/1001 stays exact); frames are the timeline's unit.</summary>
public readonly record struct FrameRate(int Num, int Den)
{
    public static FrameRate Default { get; } = new(60, 1);

    [JsonIgnore] public double Value => (double)Num / Den;

    public double ToSeconds(long frames) => frames * (double)Den / Num;

    /// <summary>The frame a time falls in; a frame's own start time lands on that frame despite rounding.</summary>
    public long FloorFrames(double seconds) => (long)Math.Floor(seconds * Num / Den + 1e-6);

    public long RoundFrames(double seconds) => (long)Math.Round(seconds * Num / Den, MidpointRounding.AwayFromZero);
}
