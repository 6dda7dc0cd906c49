using System;
using System.Linq;

namespace EVRARO;

/// <summary>Preview render resolutions, stated as divisors of the sequence size. "auto" picks the coarsest divisor whose width still covers the shown
/// size; the others are fixed divisors.</summary>
public static class PreviewResolutions
{
    public const string Auto = "auto";

    /// <summary>choice id, display label, divisor of the sequence size; auto's divisor is dynamic.</summary>
    public static readonly (string Id, string Label, int Divisor)[] All =
    [
        (Auto, "Auto", 0),
        ("full", "Full", 1),
        ("half", "Half", 2),
        ("third", "Third", 3),
        ("quarter", "Quarter", 4),
    ];

    public static bool IsKnown(string id) => All.Any(r => r.Id == id);

    public static string LabelOf(string id) => All.FirstOrDefault(r => r.Id == id).Label ?? "Auto";

    public static string LabelOfDivisor(int divisor) => All.FirstOrDefault(r => r.Divisor == divisor && r.Id != Auto).Label ?? "Full";

    /// <summary>The divisor to use: the named one, or for auto the coarsest one whose width still covers the shown preview width (up to 1280 when nothing is shown).</summary>
    public static int DivisorFor(string id, int sequenceWidth, double shownPixels)
    {
        var fixedDivisor = All.FirstOrDefault(r => r.Id == id).Divisor;
        if (id != Auto && fixedDivisor > 0)
        {
            return fixedDivisor;
        }
        var target = shownPixels > 0 ? shownPixels : Math.Min(sequenceWidth, 1280);
        foreach (var divisor in new[] { 4, 3, 2 })
        {
            if (sequenceWidth / divisor >= target - 0.5)
            {
                return divisor;
            }
        }
        return 1;
    }

    /// <summary>The render canvas: sequence divided by the divisor, each side at least 2, and the height at least the width.</summary>
    public static (int Width, int Height) CanvasFor(int sequenceWidth, int sequenceHeight, int divisor)
    {
        var w = Math.Max(2, sequenceWidth / Math.Max(1, divisor));
        var h = Math.Max(2, sequenceHeight / Math.Max(1, divisor));
        return (w, Math.Max(w, h));
    }
}
