namespace EVRARO;

using System;
using System.Collections.Generic;

using AX.Editing;

/// How a hit lands on a clip. A body drag moves, a left drag trims, a mid drag fades.
public enum LanePart
{
	Body,
	In,
	Out,
	Link,
	Fade,
	None,
	StartEdge,
	EndEdge,
	Key,
	FadeIn,
	FadeOut,
	Volume,
}

/// A lane clip as the widget renders and hit-tests it. 
public sealed record LaneClip(
	string Id,
	long Start,
	long Length,
	string Name,
	TrackKind Kind)
{
	private readonly string _linkId;

	public long End => Start + Length;

	public bool Offline { get; init; }

	public bool Selected { get; init; }

	/// An empty link id reads as no link.
	public string LinkId
	{
		get => _linkId;
		init => _linkId = string.IsNullOrEmpty(value) ? null : value;
	}

	// Both fade lengths, source frames.
	public long FadeIn { get; init; }

	public long FadeOut { get; init; }

	public IReadOnlyList<long> Keys { get; init; } = Array.Empty<long>();

	public string Text { get; init; }

	public WaveformKey? Wave { get; init; }

	public long In { get; init; }

	public long? SourceLength { get; init; }

	public double? VolumeDb { get; init; }
}

/// A snapped frame and, where there is one, the owner of the point it snapped to.
public readonly record struct LaneSnap(long Frame, string Owner = null);

/// The clicks the lanes answer. Part names the grab taken; Key the key under it.
public readonly record struct LaneHit(string ClipId, LanePart Part, long Key = 0);

/// A razor click, routed the way a clip click is: ClipId names the clip under the cursor, Frame
/// the frame of the cut. IgnoreLinks asks for the unlinked cut.
public sealed record LaneBladeEventArgs(string ClipId, long Frame, bool IgnoreLinks);

/// A click in a strip's own picture. Ids is what it picked — the clip and the clips its link
/// reaches, or nothing where the strip sits empty.
public sealed record LaneSelectEventArgs(
	string ClipId,
	LaneSelect Mode,
	IReadOnlyList<string> Ids,
	bool IgnoreLinks);
