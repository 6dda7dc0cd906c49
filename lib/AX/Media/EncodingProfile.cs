using System.Collections.Concurrent;

namespace AX.Media;

/// <summary>The encoders an export can use: the ffmpeg encoder name and what the user reads.</summary>
public static class EncodingProfile
{
    public sealed record Codec(string Id, string Label);

    public static IReadOnlyList<Codec> Codecs { get; } =
    [
        new("libx264", "H.264"), new("h264_nvenc", "H.264 (NVENC)"), new("hevc_nvenc", "H.265 (NVENC)"),
        new("av1_nvenc", "AV1 (NVENC)"), new("libsvtav1", "AV1"),
    ];
}

/// <summary>Whether an encoder works on this computer, found by a tiny test encode once per encoder.</summary>
public static class NvencSupport
{
    static readonly ConcurrentDictionary<string, Task<string?>> Answers = new();

    /// <summary>Null when a few frames at that size encode; else why not.</summary>
    public static Task<string?> CheckAsync(string encoder, int width, int height) => Answers.GetOrAdd(encoder, _ => TryAsync(encoder, width, height));

    static async Task<string?> TryAsync(string encoder, int width, int height)
    {
        try
        {
            await MediaTools.RunAsync("ffmpeg", TimeSpan.FromSeconds(20), "-hide_banner", "-v", "error", "-f", "lavfi",
                "-i", $"color=c=black:s={width}x{height}:r=30", "-frames:v", "3", "-pix_fmt", "yuv420p", "-c:v", encoder, "-f", "null", "-");
            return null;
        }
        catch (IOException e)
        {
            return $"이 컴퓨터에서 {encoder} 인코더를 쓸 수 없습니다 · {e.Message}";
        }
    }
}
