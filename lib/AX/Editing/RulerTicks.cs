using System.Globalization;

namespace AX.Editing;

/// <summary>The timeline ruler's ticks: a labelled step at least 70 points apart, its minor step, and the labels.</summary>
public static class RulerTicks
{
    const double Gap = 70;

    /// <summary>The labelled step in seconds at a pitch in points per second: whole frames while they are far enough apart,
    /// then round seconds, an hour at most.</summary>
    public static double Major(double pixelsPerSecond, double fps)
    {
        var frames = Math.Max(1, Math.Round(fps));
        foreach (var n in new[] { 1, 2, 5, 10 })
            if (n < frames && n / frames * pixelsPerSecond >= Gap) return n / frames;
        foreach (var seconds in new[] { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800 })
            if (seconds * pixelsPerSecond >= Gap) return seconds;
        return 3600;
    }

    /// <summary>The unlabelled step: a frame under frame steps, a fifth of the step above them.</summary>
    public static double Minor(double major, double fps) => major < 1 ? 1 / Math.Max(1, Math.Round(fps)) : major / 5;

    /// <summary>A tick's label: m:ss (h:mm:ss from an hour), and the frame after it when the steps are frames.</summary>
    public static string Label(double seconds, double major, double fps)
    {
        var whole = (long)Math.Floor(seconds + 1e-6);
        var text = whole >= 3600
            ? string.Create(CultureInfo.InvariantCulture, $"{whole / 3600}:{whole / 60 % 60:00}:{whole % 60:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{whole / 60}:{whole % 60:00}");
        if (major >= 1) return text;
        var frames = (long)Math.Max(1, Math.Round(fps));
        return text + string.Create(CultureInfo.InvariantCulture, $":{(long)Math.Round((seconds - whole) * frames) % frames:00}");
    }
}
