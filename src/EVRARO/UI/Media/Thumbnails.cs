using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;

namespace EVRARO;

/// <summary>Thumbnail images and media info for the bin: pictures made with ffmpeg into a disk cache (<see cref="ThumbFiles"/>)
/// and decoded frozen, so any thread may hand them on.</summary>
public static class Thumbnails
{
    /// <summary>The disk cache: beside the settings of a portable copy, else in the temp folder.</summary>
    static readonly string Cache = SettingsFolder.IsPortable
        ? Path.Combine(SettingsFolder.Default, "thumbs")
        : Path.Combine(Path.GetTempPath(), "AX", "thumbs");

    /// <summary>Probes run two at a time, so a screenful of clips does not start a screenful of ffprobes.</summary>
    static readonly SemaphoreSlim Probes = new(2);

    static readonly ConcurrentDictionary<string, (double, int, int)> Infos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The cached thumbnail, or null when it still has to be made.</summary>
    public static Task<BitmapSource?> CachedAsync(string path, int pixels, CancellationToken token) =>
        Task.Run(() => token.IsCancellationRequested ? null : Decode(ThumbFiles.Cached(Cache, path, pixels)), CancellationToken.None);

    /// <summary>Makes the thumbnail with ffmpeg and caches it; null when the file cannot be read or the ask is called off.</summary>
    public static async Task<BitmapSource?> ForAsync(string path, int pixels, CancellationToken token)
    {
        try { return Decode(await ThumbFiles.MakeAsync(Cache, path, pixels, token)); }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>A file's length in seconds and its picture size, or null when ffprobe cannot read it.</summary>
    public static async Task<(double Duration, int Width, int Height)?> InfoAsync(string path, CancellationToken token)
    {
        string key;
        try
        {
            var file = new FileInfo(path);
            key = $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
        if (Infos.TryGetValue(key, out var known)) return known;
        try { await Probes.WaitAsync(token); }
        catch (OperationCanceledException) { return null; }
        try
        {
            if (token.IsCancellationRequested) return null;
            var probe = await MediaTools.ProbeSourceAsync(path);
            return Infos[key] = (probe.Duration, probe.Width, probe.Height);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return null; }
        finally { Probes.Release(); }
    }

    static BitmapSource? Decode(string? file)
    {
        if (file is null) return null;
        try
        {
            using var stream = File.OpenRead(file);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException)
        {
            return null;
        }
    }
}

/// <summary>Thumbnails kept in memory up to a byte bound, counted by their pixels.</summary>
public sealed class ThumbMemory<T>(long bytes, IEqualityComparer<T> comparer)
    : ThumbMemory<T, BitmapSource>(bytes, comparer, image => (long)image.PixelHeight * ((image.PixelWidth * image.Format.BitsPerPixel + 7) / 8))
    where T : notnull;
