using System.Globalization;

namespace AX.Tests;

/// <summary>Media made with ffmpeg's test sources in a test's folder.</summary>
public static class TestMedia
{
    /// <summary>ffmpeg writes <paramref name="name"/> in the folder from these inputs and options; its path.</summary>
    public static async Task<string> MakeAsync(TempFolder folder, string name, params string[] args)
    {
        var path = Path.Combine(folder.Path, name);
        await MediaTools.RunAsync("ffmpeg", TimeSpan.FromMinutes(1), ["-hide_banner", "-v", "error", "-y", .. args, path]);
        return path;
    }

    /// <summary>320×240 at 30 fps with a 440 Hz tone, a key frame every <paramref name="keys"/> frames.</summary>
    public static Task<string> VideoAsync(TempFolder folder, string name = "clip.mp4", double seconds = 2, int keys = 30, params string[] more) =>
        MakeAsync(folder, name, ["-f", "lavfi", "-i", "testsrc=size=320x240:rate=30", "-f", "lavfi", "-i", "sine=frequency=440",
            "-t", N(seconds), "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-g", $"{keys}", "-sc_threshold", "0",
            "-c:a", "aac", .. more]);

    /// <summary>A sound alone: <paramref name="silence"/> seconds of nothing, then a 440 Hz tone to the end.</summary>
    public static Task<string> SoundAsync(TempFolder folder, string name = "tone.m4a", double seconds = 2, double silence = 0) =>
        MakeAsync(folder, name, "-f", "lavfi", "-i", $"sine=frequency=440,adelay={N(silence * 1000)}:all=1", "-t", N(seconds), "-c:a", "aac");

    static string N(double value) => value.ToString(CultureInfo.InvariantCulture);

    public static Task<string> PictureAsync(TempFolder folder, string name = "still.png") =>
        MakeAsync(folder, name, "-f", "lavfi", "-i", "testsrc=size=320x240", "-frames:v", "1");
}
