using System.Collections.Concurrent;
using System.Globalization;
using AX.Editing;

namespace AX.Media;

/// <summary>The key-frame times of a source's picture, read once per file content (path, size and write time).</summary>
public static class SourceKeys
{
    static readonly ConcurrentDictionary<(string, long, DateTime), double[]> Read = new();

    static (string, long, DateTime) KeyOf(MediaSource source) => (source.ResolvedPath ?? source.Path, source.Size, source.Modified);

    /// <summary>The times already read, or null.</summary>
    public static double[]? Known(MediaSource source) => Read.GetValueOrDefault(KeyOf(source));

    /// <summary>The key-frame times in seconds, ascending; none for a source without picture.</summary>
    public static async Task<double[]> GetAsync(MediaSource source, CancellationToken token)
    {
        var key = KeyOf(source);
        if (Read.TryGetValue(key, out var known)) return known;
        var text = await MediaTools.RunInBackgroundAsync("ffprobe", TimeSpan.FromMinutes(5), token, "-v", "error", "-select_streams", "v:0",
            "-show_entries", "packet=pts_time,flags", "-of", "csv=p=0", key.Item1);
        double[] times = [.. text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(','))
            .Where(parts => parts is [_, var flags, ..] && flags.StartsWith('K'))
            .Select(parts => double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : double.NaN)
            .Where(double.IsFinite).Order()];
        return Read[key] = times;
    }
}
