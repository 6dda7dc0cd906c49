/*
 * Finds ffmpeg and ffprobe and runs them as child processes with each argument passed separately.
 * A caller's reader takes stdout while stderr is drained for its last line. A missing program, a
 * failed start, a timeout or a non-zero exit becomes an IOException. ProbeSourceAsync builds on
 * the text runner and parses ffprobe's JSON into a SourceProbe through helpers that read any
 * missing field as null or 0.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using AX.Editing;

namespace AX.Media;

/// <summary>Runs ffmpeg and ffprobe: the copy beside the program first, then the one on PATH. Every failure is an
/// <see cref="IOException"/> that carries the tool's last error line.</summary>
public static class MediaTools
{
    /// <summary>
    /// Maps a tool name to its full path; only Find fills it, and only for tools it located.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> Found = new();

    /// <summary>The tool's stdout once it has ended well.</summary>
    public static Task<string> RunAsync(string tool, TimeSpan timeout, params string[] args) =>
        Run(tool, timeout, CancellationToken.None, false, args, ReadText);

    /// <summary>Like <see cref="RunAsync(string, TimeSpan, string[])"/> at a lower priority; a cancel kills the process
    /// and throws <see cref="OperationCanceledException"/>.</summary>
    public static Task<string> RunInBackgroundAsync(string tool, TimeSpan timeout, CancellationToken token, params string[] args) =>
        Run(tool, timeout, token, true, args, ReadText);

    /// <summary>What a media file holds, with the recorder's options when its comment tag carries them.</summary>
    public static async Task<SourceProbe> ProbeSourceAsync(string path)
    {
        var json = await RunAsync("ffprobe", TimeSpan.FromMinutes(1), "-v", "error", "-of", "json", "-show_format", "-show_streams", path);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing format becomes a default element, which Text and Number read as null and 0
        // because they check for an object first.
        var format = root.TryGetProperty("format", out var f) ? f : default;
        var streams = root.TryGetProperty("streams", out var s) ? s.EnumerateArray().ToList() : [];
        JsonElement? Stream(string type)
        {
            foreach (var e in streams)
                if (Text(e, "codec_type") == type && !(e.TryGetProperty("disposition", out var d) && Number(d, "attached_pic") == 1)) return e;
            return null;
        }
        var video = Stream("video");
        var audio = Stream("audio");
        if (video is null && audio is null) throw Failure("ffprobe", "영상도 소리도 없는 파일입니다");
        var duration = Number(format, "duration");
        // When the container gives no positive length, the longest stream duration is used; with
        // none readable the result stays 0.
        if (!(duration > 0)) duration = streams.Select(e => Number(e, "duration")).DefaultIfEmpty(0).Max();
        var info = new FileInfo(path);
        var formatName = Text(format, "format_name") ?? "";
        // With no video stream this is a default element, so width and height come out 0.
        var v = video.GetValueOrDefault();
        return new SourceProbe(duration, (int)Number(v, "width"), (int)Number(v, "height"), video is null ? default : RateOf(v), video is not null, audio is not null)
        {
            Codec = Text((video ?? audio).GetValueOrDefault(), "codec_name") ?? "",
            IsStill = video is not null && (formatName.EndsWith("_pipe") || formatName == "image2"),
            Size = info.Length,
            Modified = info.LastWriteTimeUtc,
            Profile = format.ValueKind == JsonValueKind.Object && format.TryGetProperty("tags", out var tags)
                ? tags.EnumerateObject().Where(t => t.Name.Equals("comment", StringComparison.OrdinalIgnoreCase))
                    .Select(t => RecordingOptions.FromTag(t.Value.GetString())).FirstOrDefault(o => o is not null)
                : null,
        };
    }

    /// <summary>A media file's length in seconds.</summary>
    public static async Task<double> DurationAsync(string path) => (await ProbeSourceAsync(path)).Duration;

    /// <summary>r_frame_rate, or avg_frame_rate where that one is missing or past any real rate.</summary>
    static FrameRate RateOf(JsonElement stream)
    {
        static FrameRate? Parse(string? text) => text?.Split('/') is [var n, var d] && int.TryParse(n, out var num) && int.TryParse(d, out var den)
            && num > 0 && den > 0 ? new FrameRate(num, den) : null;
        // A real rate above 240 fps, for example 1000/1, is set aside for avg_frame_rate; if both
        // are unparsable or have a zero part, the default rate is used.
        return Parse(Text(stream, "r_frame_rate")) is { Value: <= 240 } real ? real : Parse(Text(stream, "avg_frame_rate")) ?? default;
    }

    static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value.ToString() : null;

    /// <summary>
    /// Invariant culture makes a value like 29.97 parse the same under any locale; missing or bad
    /// text gives 0.
    /// </summary>
    static double Number(JsonElement element, string name) =>
        double.TryParse(Text(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    static async Task<string> ReadText(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    internal static IOException Failure(string tool, string why) => new($"{tool} 실패 · {why}");

    /// <summary>Starts the tool and hands its stdout to <paramref name="read"/>; waits for the end within the timeout.</summary>
    internal static async Task<T> Run<T>(string tool, TimeSpan timeout, CancellationToken token, bool background, string[] args,
        Func<Stream, Task<T>> read)
    {
        token.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(Find(tool) ?? throw Failure(tool, "프로그램을 찾지 못했습니다"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = new Process { StartInfo = info };
        try { process.Start(); }
        catch (Win32Exception e) { throw Failure(tool, e.Message); }
        if (background)
        {
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException) { }
        }
        // Closing stdin at once means a tool that reads input sees its end instead of waiting.
        process.StandardInput.Close();
        // Stderr and stdout are both read while the process runs, so neither pipe fills up and
        // stalls the tool before it exits.
        var error = LastLine(process.StandardError);
        var output = read(process.StandardOutput.BaseStream);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One token covers both the caller's cancel and the timeout; an infinite timeout leaves
        // only the caller's.
        limit.CancelAfter(timeout);
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            // On either cancel the whole process tree is killed, then both readers are allowed to
            // finish so their tasks do not fault unobserved; the caller's token decides whether
            // this surfaces as a cancel or as a timeout failure.
            try { process.Kill(entireProcessTree: true); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None);
            try { await Task.WhenAll(output, error); } catch (Exception) { /* 끊긴 출력 */ }
            token.ThrowIfCancellationRequested();
            throw Failure(tool, $"{timeout.TotalSeconds:0}초 안에 끝나지 않았습니다");
        }
        var last = await error;
        // A non-zero exit reports the last stderr line, or the exit code when stderr said nothing.
        if (process.ExitCode != 0) throw Failure(tool, last ?? $"끝남 코드 {process.ExitCode}");
        return await output;
    }

    /// <summary>The last non-empty line the stream gives (progress lines end in \r and count as lines).</summary>
    static async Task<string?> LastLine(StreamReader reader)
    {
        string? last = null;
        while (await reader.ReadLineAsync() is { } line)
            if (line.Trim() is { Length: > 0 } text) last = text;
        return last;
    }

    /// <summary>The tool beside the program, else on PATH; null when neither has it.</summary>
    static string? Find(string tool)
    {
        if (Found.TryGetValue(tool, out var known)) return known;
        var name = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // The program's own folder is tried before each PATH entry in order; quotes around an
        // entry are trimmed, and entries that make Path.Combine throw are skipped.
        var path = folders.Prepend(AppContext.BaseDirectory).Select(folder =>
        {
            try { return Path.Combine(folder.Trim('"'), name); }
            catch (ArgumentException) { return null; }
        }).FirstOrDefault(File.Exists);
        // Only a found path is cached, so a missing tool is searched for again on the next call.
        return path is null ? null : Found[tool] = path;
    }
}
