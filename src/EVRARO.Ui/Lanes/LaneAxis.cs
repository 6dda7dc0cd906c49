namespace EVRARO;

using System;

using AX.Editing;

/// One timeline's reading of what the strip paints: a pitch across and a rate to round the frames
/// onto.
public readonly record struct LaneAxis(double Scale, FrameRate Rate)
{
	/// The pitch the ruler works at for the given widths and duration.
	public static LaneAxis Of(double width, double axisWidth, double duration, FrameRate rate)
		=> new (TimeRuler.ScaleOf(width, axisWidth, duration), rate);

	/// Points across per source frame, whatever the rate.
	public double PixelsPerFrame => Scale * Rate.Den / Rate.Num;

	/// X of a frame, past the ruler's left margin.
	public double X(long frame) => 8 + Rate.ToSeconds(frame) * Scale;

	/// X of a number of seconds, whatever rate its frame is in.
	public double XOfSeconds(double seconds) => 8 + seconds * Scale;

	/// Seconds at an X, without a clamp.
	public double Seconds(double x) => (x - 8) / Scale;

	/// The frame under an X, floored and clamped at zero.
	public long FrameAt(double x) => Math.Max(0, Rate.FloorFrames(Seconds(x)));

	/// The frames a size of dx points comes to, rounded to whole frames.
	public long FramesOf(double dx) => Rate.RoundFrames(dx / Scale);
}
