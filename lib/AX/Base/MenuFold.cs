namespace AX.Base;

/// <summary>How many menus of a menu bar stay on it when the width runs out; the rest fold into the burger menu.</summary>
public static class MenuFold
{
    /// <summary>The count of leading menus kept: all when their <paramref name="widths"/> fit in <paramref name="available"/>,
    /// else as many as fit beside the burger.</summary>
    public static int Kept(IReadOnlyList<double> widths, double burger, double available)
    {
        if (widths.Sum() <= available) return widths.Count;
        var (kept, used) = (0, burger);
        while (kept < widths.Count && used + widths[kept] <= available) used += widths[kept++];
        return kept;
    }
}
