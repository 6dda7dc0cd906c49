using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EVRARO;

/// <summary>
/// Pure geometry for the lane view - no dependencies, trivially testable. Clip times map to pixels
/// through <see cref="LaneAxis"/>. Volume is a gain envelope per clip mapped onto a fixed dB range:
/// +20 dB at the top, -30 dB at the bottom.
/// </summary>
public static class LaneMath
{
    /// <summary>Width of the resize grip at each clip edge, in pixels.</summary>
    public const double Grip = 6;

    /// <summary>Fade handles grab anywhere within this many pixels of their handle.</summary>
    public const double HandleReach = 6;

    /// <summary>Keyframes grab within this many pixels of their diamond.</summary>
    public const double KeyReach = 5;

    /// <summary>Only this band at the top of a media clip is the invisible fade zone.</summary>
    public const double HandleZone = 10;

    /// <summary>Only this band at the bottom of a clip is its key band.</summary>
    public const double KeyZone = 10;

    /// <summary>Fade handles stay at least this far inside the clip edges.</summary>
    public const double HandleInset = 3;

    /// <summary>Where the box sits vertically, as a margin from the lane top and bottom (constant in screen space).</summary>
    public const double Top = 3, Bottom = 4;

    /// <summary>dB gain range the volume envelope maps onto the box height: top edge and bottom edge.</summary>
    public const double VolumeTopDb = 20, VolumeBottomDb = -30;

    /// <summary>Pixels of reach for grabbing the volume envelope off its line.</summary>
    public const double VolumeReach = 4;

    /// <summary>The envelope's own travel margin at the box's top and bottom edges: the same as a fade
    /// handle's inset.</summary>
    public const double VolumeMargin = HandleInset;

    /// <summary>Clamp for a dragged move: the clip may slide freely but never past time zero.</summary>
    public static long ClampMove(long delta, long earliestStart) => System.Math.Max(delta, -System.Math.Max(0L, earliestStart));

    /// <summary>Minimum clip width in pixels - collapsed clips stay clickable and render as a sliver.</summary>
    public const double MinWidth = 3;

    /// <summary>Y for a gain in dB: linear in dB between the range's top (+20) and bottom (−30) edges.</summary>
    public static double VolumeY(double db, Rect box)
    {
        double t = (VolumeTopDb - System.Math.Clamp(db, VolumeBottomDb, VolumeTopDb)) / (VolumeTopDb - VolumeBottomDb);
        // Travel is held inside the box by the VolumeMargin - the same inset the fade handles use - and
        // snapped to a whole pixel: 1-px strokes centre on +0.5.
        return System.Math.Round(box.Top + VolumeMargin + t * System.Math.Max(1, box.Height - 2 * VolumeMargin)) + 0.5;
    }

    /// <summary>Inverse of <see cref="VolumeY"/>: the dB at a pixel height, snapped to 0.1 dB, and shown
    /// as exactly 0 dB when within 0.6 dB of it.</summary>
    public static double VolumeAt(double y, Rect box)
    {
        double range = System.Math.Max(1, box.Height - 2 * VolumeMargin);
        double t = System.Math.Clamp(((y - 0.5) - box.Top - VolumeMargin) / range, 0, 1);
        // Kept in 0.1 dB steps.
        double db = System.Math.Round((VolumeTopDb - t * (VolumeTopDb - VolumeBottomDb)) * 10) / 10;
        return System.Math.Abs(db) < 0.6 ? 0 : db;
    }

    /// <summary>The clip's box in lane space: x spans its time range, with a small vertical margin.</summary>
    public static Rect BoxOf(LaneClip clip, LaneAxis axis, double height)
    {
        // The ends round independently: each edge always lands on the exact same pixel, so two
        // clips sharing an edge can't open a gap between them.
        double x1 = System.Math.Round(axis.X(clip.Start));
        double x2 = System.Math.Round(axis.X(clip.End));
        return new Rect(x1, Top, System.Math.Max(MinWidth, x2 - x1), System.Math.Max(4, height - Top - Bottom));
    }

    /// <summary>Which edge grip of a box spanning [left, right] holds x. Grips shrink to a third of a
    /// narrow box's width so its body stays grabbable.</summary>
    public static LanePart EdgeAt(double x, double left, double right, double grip = Grip)
    {
        var width = right - left;
        if (width <= 0 || x < left || x > right) return LanePart.None;
        var g = System.Math.Min(grip, width / 3);  // Grip, clamped to a third of the clip's own width
        if (x - left <= g) return LanePart.StartEdge;
        if (right - x <= g) return LanePart.EndEdge;
        return LanePart.Body;
    }

    /// <summary>A fade's invisible handle along the clip's top edge: at the fade's end, rounded and
    /// kept `HandleInset` inside the box.</summary>
    public static double FadeHandleX(LaneClip clip, LaneAxis axis, LaneFade side, Rect box)
    {
        var end = axis.X(side == LaneFade.In ? clip.Start + System.Math.Clamp(clip.FadeIn, 0, clip.Length)
                                             : clip.End - System.Math.Clamp(clip.FadeOut, 0, clip.Length));
        var start = box.Left + HandleInset;
        return System.Math.Clamp(System.Math.Round(end), start, System.Math.Max(start, box.Right - HandleInset));
    }

    /// <summary>What a pixel point in lane space hits, or none over empty space: the front-most clip under
    /// the point, whichever invisible part of it holds that point - its key band, a media clip's top fade
    /// zone, its edge grips, its volume envelope line, or else the body.</summary>
    public static LaneHit HitTest(IReadOnlyList<LaneClip> clips, LaneAxis axis, double height, Point p)
    {
        for (int i = clips.Count - 1; i >= 0; i--)
        {
            var clip = clips[i];
            var box = BoxOf(clip, axis, height);
            if (p.X < box.Left || p.X >= box.Right) continue;
            if (clip.Keys.Count > 0 && p.Y >= box.Bottom - KeyZone)
            {
                long? best = null;
                double bestD = KeyReach;
                foreach (var key in clip.Keys)
                {
                    if (key < 0 || key >= clip.Length) continue;
                    var dist = System.Math.Abs(axis.X(clip.Start + key) - p.X);
                    if (dist <= bestD) { bestD = dist; best = key; }
                }
                if (best is { } k) return new LaneHit(clip.Id, LanePart.Key, k);
            }
            if (TrackViews.Of(clip.Kind).Media && p.Y <= box.Top + HandleZone)
            {
                var dIn = System.Math.Abs(p.X - FadeHandleX(clip, axis, LaneFade.In, box));
                var dOut = System.Math.Abs(p.X - FadeHandleX(clip, axis, LaneFade.Out, box));
                if (System.Math.Min(dIn, dOut) <= HandleReach)
                    return new LaneHit(clip.Id, dIn < dOut || dIn == dOut && p.X < box.Left + box.Width / 2 ? LanePart.FadeIn : LanePart.FadeOut, 0);
            }
            // Edge grips win over the volume line; only the body hands over to it.
            var part = EdgeAt(p.X, box.Left, box.Right);
            if (part == LanePart.Body && clip.VolumeDb is { } db && System.Math.Abs(p.Y - VolumeY(db, box)) <= VolumeReach)
                return new LaneHit(clip.Id, LanePart.Volume, 0);
            return new LaneHit(clip.Id, part, 0);
        }
        return new LaneHit(null, LanePart.None, 0);
    }

    /// <summary>The legal time range for an edge resize. A media clip's start can't reach before its
    /// source's head, nor its end past its source's tail; a neighbour on that side stops the edge.</summary>
    public static (long Min, long Max) TrimRange(LaneClip clip, LaneEdge edge, long? previousEnd = null, long? nextStart = null)
    {
        bool media = TrackViews.Of(clip.Kind).Media;
        if (edge == LaneEdge.Start)
        {
            var hi = clip.End - 1;
            // A stack allows overlap between its items, so the previous clip ending later than this one's
            // start isn't a bound; the neighbour gap only applies to previous ends at or before this start.
            long lo = media ? System.Math.Max(0, clip.Start - System.Math.Max(0, clip.In)) : 0;
            if (previousEnd is { } prev && prev <= clip.Start) lo = System.Math.Max(lo, prev);
            return (System.Math.Min(lo, hi), hi);
        }
        var low = clip.Start + 1;
        var high = long.MaxValue;
        if (media && clip.SourceLength is { } srcLen) high = clip.Start + System.Math.Max(1, srcLen - System.Math.Max(0, clip.In));
        // A stack allows overlap: only a following clip that starts at or after this end bounds
        // where this end can go.
        if (nextStart is { } nxt && nxt >= clip.End) high = System.Math.Min(high, nxt);
        return (low, System.Math.Max(low, high));
    }

    /// <summary>A clip with one edge trimmed to <paramref name="newEdge"/> - the start trim keeps the source
    /// alignment of media clips, sliding In along with the edge.</summary>
    public static LaneClip Trimmed(LaneClip clip, LaneEdge edge, long newEdge)
    {
        if (edge == LaneEdge.End) return clip with { Length = System.Math.Max(1, newEdge - clip.Start) };
        var start = System.Math.Min(newEdge, clip.End - 1);
        bool media = TrackViews.Of(clip.Kind).Media;
        return clip with { Start = start, Length = clip.End - start, In = media ? clip.In + (start - clip.Start) : clip.In };
    }

    /// <summary>A fade's length after dragging its handle by <paramref name="frameDelta"/>, clamped to
    /// the clip and to keeping the two fades from crossing.</summary>
    public static long FadeLength(LaneClip clip, LaneFade side, long frameDelta)
    {
        var (length, other) = side == LaneFade.In ? (clip.FadeIn, clip.FadeOut) : (clip.FadeOut, clip.FadeIn);
        var next = side == LaneFade.In ? length + frameDelta : length - frameDelta;
        return System.Math.Clamp(next, 0, System.Math.Max(0, clip.Length - System.Math.Max(0, other)));
    }

    /// <summary>A keyframe's moved offset after dragging by <paramref name="frameDelta"/> frames from
    /// where its drag began, clamped to the clip.</summary>
    public static long KeyTarget(LaneClip clip, long from, long frameDelta) =>
        System.Math.Clamp(from + frameDelta, 0, System.Math.Max(0, clip.Length - 1));

    /// <summary>Clip ids whose timeline range overlaps [<paramref name="from"/>, <paramref name="to"/>).</summary>
    public static List<string> RangeIds(IEnumerable<LaneClip> clips, long from, long to) =>
        clips.Where(c => c.Start < to && c.End > from).Select(c => c.Id).ToList();
}
