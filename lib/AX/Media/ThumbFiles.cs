using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AX.Media;

/// <summary>Thumbnail pictures on disk: one frame of a video (or the picture itself) scaled to fit a square of so many
/// pixels, kept as JPEG in a cache folder under a name made of the file's path, length and write time, so a changed file
/// gets a new one.</summary>
public static class ThumbFiles
{
    /// <summary>The cached thumbnail of the file at this size, or null when there is none yet (or the file is gone).</summary>
    public static string? Cached(string cache, string path, int pixels) =>
        PathFor(cache, path, pixels) is { } file && File.Exists(file) ? file : null;

    /// <summary>Makes the thumbnail with ffmpeg (a second in, or the first frame of a short clip) and caches it; null when
    /// the file cannot be read.</summary>
    public static async Task<string?> MakeAsync(string cache, string path, int pixels, CancellationToken token)
    {
        if (PathFor(cache, path, pixels) is not { } file) return null;
        Directory.CreateDirectory(cache);
        var temp = file + "." + Guid.NewGuid().ToString("N")[..8] + ".jpg";
        var fit = $"scale={pixels}:{pixels}:force_original_aspect_ratio=decrease";
        try
        {
            foreach (var at in MediaFolders.IsImage(path) ? ["0"] : new[] { "1", "0" })
            {
                try
                {
                    await MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromSeconds(30), token,
                        "-hide_banner", "-v", "error", "-y", "-ss", at, "-i", path, "-frames:v", "1", "-vf", fit, "-q:v", "4", temp);
                }
                catch (IOException) { }   // unreadable, or past the end of a short clip
                if (new FileInfo(temp) is { Exists: true, Length: > 0 }) break;
            }
            if (new FileInfo(temp) is not { Exists: true, Length: > 0 }) return null;
            File.Move(temp, file, true);
            return file;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        finally
        {
            try { File.Delete(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    static string? PathFor(string cache, string path, int pixels)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            var key = $"{info.FullName.ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24];
            return Path.Combine(cache, $"{hash}-{pixels.ToString(CultureInfo.InvariantCulture)}.jpg");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }
}
