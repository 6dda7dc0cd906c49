namespace EVRARO;

/// <summary>What a drag that has been asked to land somewhere became: how far
/// it really moves, and the mark it landed on — null where nothing was
/// close enough.</summary>
public readonly record struct SnapResult(long Delta, long? At);

/// <summary>Where a drag's edges can land, found against a list of marks.
/// No widget in it, so the arithmetic can be decided without a window on
/// screen. The reach is given in pixels and turned into frames by the
/// ruler's pitch; each edge is moved by the drag and tested against the
/// marks either side of it, and the nearest one within reach wins.</summary>
public static class Snapping
{
    public const double Reach = 7; // px of pointer drift either way

    /// <summary>A single value moved to the nearest mark within reach.
    /// <paramref name="at"/> says which mark, null where none was close.</summary>
    public static long SnapValue(long value, IEnumerable<long> targets, double pixelsPerFrame, out long? at,
        double reach = Reach)
    {
        var result = Snap(0, new[] { value }, targets, pixelsPerFrame, reach);
        at = result.At;
        return value + result.Delta;
    }

    /// <inheritdoc cref="Snap(long, IEnumerable{long}, SnapMarks, double, double)"/>
    public static SnapResult Snap(long rawDelta, IEnumerable<long> edges, IEnumerable<long> targets,
        double pixelsPerFrame, double reach = Reach) =>
        Snap(rawDelta, edges, targets as SnapMarks ?? new SnapMarks(targets), pixelsPerFrame, reach);

    /// <summary>The shift that lands the edge nearest to a mark on it, if any
    /// edge moved by <paramref name="rawDelta"/> comes within
    /// <paramref name="reach"/> pixels of one. Without a pitch, a reach or
    /// any marks, the drag moves as it was asked to.</summary>
    public static SnapResult Snap(long rawDelta, IEnumerable<long> edges,
        SnapMarks marks, double pixelsPerFrame, double reach = Reach)
    {
        if (!(pixelsPerFrame > 0) || !(reach > 0) || marks.Count == 0)
            return new SnapResult(rawDelta, null);
        var room = reach / pixelsPerFrame;
        var best = double.PositiveInfinity;
        var delta = rawDelta;
        long? at = null;
        foreach (var edge in edges)
        {
            var moved = edge + rawDelta;
            // One mark's test against this edge.
            void Consider(long? mark)
            {
                if (mark is not { } target) return;
                var miss = Math.Abs(target - moved);
                if (miss > room || miss >= best) return;
                best = miss;
                delta = target - edge;
                at = target;
            }
            var (before, after) = marks.Around(moved);
            Consider(before);
            Consider(after);
        }
        return new SnapResult(delta, at);
    }
}

/// <summary>The marks a <see cref="Snapping"/> drag is tested against,
/// sorted and folded to one of each once, so every lookup is a binary
/// search.</summary>
public sealed class SnapMarks : IEnumerable<long>
{
    public static SnapMarks Empty { get; } = new(Array.Empty<long>());

    readonly long[] _marks;

    public SnapMarks(IEnumerable<long> marks)
    {
        var sorted = marks.ToArray();
        Array.Sort(sorted);
        var unique = 0;
        for (var i = 0; i < sorted.Length; i++)
            if (unique == 0 || sorted[unique - 1] != sorted[i])
                sorted[unique++] = sorted[i];
        _marks = unique == sorted.Length ? sorted : sorted[..unique];
    }

    public int Count => _marks.Length;

    /// <summary>The nearest marks below and above <paramref name="frame"/> —
    /// none where there is none on that side, the mark alone where the
    /// frame is one.</summary>
    public (long? Before, long? After) Around(long frame)
    {
        var i = Array.BinarySearch(_marks, frame);
        if (i >= 0) return (_marks[i], null);
        i = ~i;
        var before = i > 0 ? _marks[i - 1] : (long?)null;
        var after = i < _marks.Length ? _marks[i] : (long?)null;
        return (before, after);
    }

    public IEnumerator<long> GetEnumerator() => ((IEnumerable<long>)_marks).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _marks.GetEnumerator();
}
