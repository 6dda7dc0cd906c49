using AX.Media;

namespace AX.Editing;

/// <summary>How an export encodes: the recorder's options (encoder, bitrate, key interval, sound), the container, whether it has a
/// picture (false: sound only) and whether the captions go along as a subtitle track.</summary>
public sealed record ExportEncoding(RecordingOptions Profile, string Container, bool Video, bool CaptionTrack);

/// <summary>The export panel's choice: container id, quality 1–100 and scale in percent.</summary>
public sealed record ExportFormat(string Container, int Quality, int Scale)
{
    public string Extension => "." + Container;
}

/// <summary>A container the export panel offers.</summary>
public sealed record ExportContainer(string Id, string Label, string? Note);

public static class ExportContainers
{
    public static IReadOnlyList<ExportContainer> All { get; } =
    [
        new("mp4", "MP4", "MP4 · 어디서나 열립니다"),
        new("mkv", "MKV", "MKV · 저장이 끊겨도 앞부분은 남고, 무엇이든 담습니다"),
        new("mov", "MOV", "MOV · 맥과 편집 프로그램에서 잘 열립니다"),
    ];

    public static ExportContainer Default => All[0];
}

/// <summary>The ffmpeg arguments that encode a render job.</summary>
public static class EncodeArguments
{
    /// <summary>How the project's first video was recorded, or a plain H.264 at the sequence's rate.</summary>
    public static RecordingOptions ProfileOf(Project project) => project.Profile ?? new RecordingOptions(
        Math.Max(1, (int)Math.Round(project.Sequence.FrameRate.Value)), "libx264", true, false, 1, 1, "", 0, 0, false, "", "", 48000, 2, 192);

    /// <summary>The arguments: inputs, graph (in <paramref name="script"/> when given), maps, the profile's encoder and quality, AAC sound,
    /// the options in the comment tag. Width and height 0 keep the job's size. <paramref name="keepTimestamps"/> leaves the timestamps as
    /// the graph makes them; otherwise the picture is written at a constant rate.</summary>
    public static List<string> Encode(RenderJob job, Project project, int width, int height, ExportEncoding encoding, string output, string? script, bool keepTimestamps)
    {
        var profile = encoding.Profile;
        List<string> args = ["-hide_banner", "-nostdin", "-v", "error", "-y"];
        foreach (var input in job.Inputs) args.AddRange(input);
        var graph = encoding.Video ? job.FilterGraph : job.AudioGraph;
        var video = job.VideoLabel;
        if (encoding.Video && width > 0 && height > 0 && (width, height) != (job.Width, job.Height))
        {
            graph += $";{video}scale={width}:{height}:flags=bicubic,setsar=1[scaled]";
            video = "[scaled]";
        }
        var subtitles = encoding.Video && encoding.CaptionTrack
            ? Path.Combine(Path.GetTempPath(), $"ax-captions-{Guid.NewGuid():N}.srt") : null;
        if (subtitles is not null && CaptionBurn.WriteSrt(subtitles, project, job.From, job.From + job.Frames))
        {
            job.TempFiles.Add(subtitles);
            args.AddRange(["-i", subtitles]);
        }
        else subtitles = null;
        if (script is not null)
        {
            File.WriteAllText(script, graph);
            args.AddRange(["-filter_complex_script", script]);
        }
        else args.AddRange(["-filter_complex", graph]);
        if (encoding.Video)
        {
            args.AddRange(["-map", video]);
            args.AddRange(VideoCodec(profile));
            if (!keepTimestamps) args.AddRange(["-fps_mode", "cfr"]);
        }
        if (job.AudioLabel is { } audio)
            args.AddRange(["-map", audio, "-c:a", "aac", "-b:a", $"{(profile.AudioBitrate > 0 ? profile.AudioBitrate : 192)}k",
                "-ar", $"{(profile.SampleRate > 0 ? profile.SampleRate : 48000)}", "-ac", $"{(profile.Channels is 1 or 2 ? profile.Channels : 2)}"]);
        if (subtitles is not null) args.AddRange(["-map", $"{job.Inputs.Count}:s", "-c:s", SubtitleCodec(encoding.Container)]);
        args.AddRange(["-metadata", "comment=" + profile.Tag]);
        if (encoding.Container is "mp4" or "mov") args.AddRange(["-movflags", "+faststart"]);
        args.AddRange(["-f", Muxer(encoding.Container), output]);
        return args;
    }

    /// <summary>The encoder and its rate control: the profile's bitrate in kbps, or a constant quality when it has none.</summary>
    static List<string> VideoCodec(RecordingOptions profile)
    {
        var encoder = profile.Encoder;
        var rate = profile.Bitrate;
        List<string> args = ["-c:v", encoder];
        if (encoder.EndsWith("_nvenc")) args.AddRange(["-preset", "p5", "-rc", "vbr"]);
        else if (encoder is "libx264" or "libx265") args.AddRange(["-preset", "fast"]);
        else if (encoder == "libsvtav1") args.AddRange(["-preset", "8"]);
        if (rate > 0) args.AddRange(["-b:v", $"{rate}k", "-maxrate", $"{rate * 3 / 2}k", "-bufsize", $"{rate * 2}k"]);
        else if (encoder.EndsWith("_nvenc")) args.AddRange(["-cq", "23", "-b:v", "0"]);
        else args.AddRange(["-crf", encoder == "libsvtav1" ? "32" : "20"]);
        if (profile.KeyInterval > 0) args.AddRange(["-g", $"{profile.KeyInterval}"]);
        args.AddRange(["-pix_fmt", "yuv420p"]);
        return args;
    }

    internal static string Muxer(string container) => container switch { "mkv" => "matroska", "mov" => "mov", _ => "mp4" };

    internal static string SubtitleCodec(string container) => container == "mkv" ? "srt" : "mov_text";
}
