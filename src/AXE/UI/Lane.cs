/*
 * Records that carry clip move, trim, fade, volume and key changes, most tagged with a
 * GesturePhase, plus lane point and nudge arguments.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using AX.Editing;

namespace EVRARO;

public sealed record ClipMoveEventArgs(GesturePhase Phase, string ClipId, IReadOnlyList<string> ClipIds, long Delta,
    int TrackShift, string TargetTrackId, bool IgnoreLinks, long? SnappedTo);

public sealed record ClipTrimEventArgs(GesturePhase Phase, string ClipId, LaneEdge Edge, long NewEdge, long Delta,
    bool IgnoreLinks, long? SnappedTo);

public sealed record ClipFadeEventArgs(GesturePhase Phase, string ClipId, LaneFade Side, long Length);
public sealed record ClipVolumeEventArgs(GesturePhase Phase, string ClipId, double Db);
public sealed record ClipKeyEventArgs(GesturePhase Phase, string ClipId, long From, long To)
{
    /// <summary>
    /// True only when the key frame changed: From 100 and To 120 gives true, while equal values
    /// give false.
    /// </summary>
    public bool Moved => From != To;
}

public sealed record LanePointEventArgs(string ClipId, long Frame, Point Position);
public sealed class LaneNudgeEventArgs(int step, bool endOnly) : EventArgs
{
    public int Step { get; } = step;
    public bool EndOnly { get; } = endOnly;
    /// <summary>
    /// The only settable member, so a handler can mark the nudge as handled.
    /// </summary>
    public bool Handled { get; set; }
}
