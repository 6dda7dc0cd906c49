using System.Text.RegularExpressions;
using AX.Media;

namespace AX.Editing;

/// <summary>Sources an export needs that cannot be read now.</summary>
public sealed class OfflineSourcesException(IReadOnlyList<MediaSource> sources) : Exception($"원본 {sources.Count}개를 찾지 못했습니다")
{
    public IReadOnlyList<MediaSource> Sources { get; } = sources;
}

/// <summary>The project cannot be saved by copying; the message says why.</summary>
public sealed class FastExportRefusedException(string reason) : Exception(reason);

/// <summary>A piece of a source the export copies: its seconds [In, Out) and the timeline frame it plays at.</summary>
public sealed record PieceCut(MediaSource Source, double In, double Out, long Start);

/// <summary>A copied export: how many seconds of it were re-encoded (the burnt caption spans).</summary>
public sealed record FastExportResult(double EncodedSeconds);

/// <summary>Saves without re-encoding: each source piece cut with -c copy and joined with the concat demuxer; captions as a subtitle
/// track, or only their spans re-encoded for a partial burn.</summary>
public static class FastExport
{
    /// <summary>The source pieces of the span's pictures in order; moved to their nearest key frame when the request snaps cuts.</summary>
    public static IReadOnlyList<PieceCut> PieceCuts(ProjectExportRequest request)
    {
        var project = request.Project;
        var rate = project.Sequence.FrameRate;
        var cuts = new List<PieceCut>();
        foreach (var (_, clip) in project.ClipsIn(request.From, request.To, true).Where(h => h.Clip is VideoClip).OrderBy(h => h.Clip.Start))
        {
            if (project.SourceOf(clip) is not { } source || RenderCompiler.Visible(clip, request.From, request.To) is not var (start, length)) continue;
            var from = rate.ToSeconds(((MediaClip)clip).In + start - clip.Start);
            var shift = request.SnapCuts && SourceKeys.Known(source) is { Length: > 0 } keys ? keys.MinBy(k => Math.Abs(k - from)) - from : 0;
            cuts.Add(new(source, from + shift, from + shift + rate.ToSeconds(length), start));
        }
        return cuts;
    }

    /// <summary>Whether a piece starts on a key frame (within half a frame); true while its key frames are not read yet.</summary>
    internal static bool OnKey(PieceCut cut, FrameRate rate) =>
        SourceKeys.Known(cut.Source) is not { } keys || keys.Any(k => Math.Abs(k - cut.In) <= rate.ToSeconds(1) / 2);

    public static async Task<FastExportResult> RunAsync(ProjectExportRequest request, IProgress<double>? progress, CancellationToken token)
    {
        var project = request.Project;
        var rate = project.Sequence.FrameRate;
        if (RenderCompiler.OfflineSources(project, request.From, request.To) is { Count: > 0 } offline) throw new OfflineSourcesException(offline);
        foreach (var source in PieceCuts(request).Select(c => c.Source).DistinctBy(s => s.Id)) await SourceKeys.GetAsync(source, token);
        var plan = SavePlanner.Plan(request, false);
        if (plan.Route is SaveRoute.Bake or SaveRoute.Encode) throw new FastExportRefusedException(string.Join(" · ", plan.Reasons));
        var cuts = PieceCuts(request);
        // The pieces all sound alike (else the plan bakes): copied with their sound when the first is heard.
        var hits = project.ClipsIn(request.From, request.To, true);
        var sound = !request.Mute && hits.FirstOrDefault(h => h.Clip is VideoClip).Clip is VideoClip first && SavePlanner.Heard(project, hits, first);
        var partial = plan.Route == SaveRoute.Partial;
        var temp = ExportFlow.PartialPath(request.Output);
        var parts = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(temp))!, "." + Path.GetFileName(temp) + ".parts");
        // Pictures and sound are cut apart: a burnt span's copied sound would otherwise start at the key frame before it.
        var (pictures, sounds, runs) = (new List<(string File, double Seconds)>(), new List<(string File, double Seconds)>(), new List<List<string>>());
        void Part(List<(string, double)> list, double seconds, List<string> args)
        {
            list.Add(($"{runs.Count}.part", seconds));
            runs.Add([.. args, Path.Combine(parts, $"{runs.Count}.part")]);
        }
        var encoded = 0.0;
        var stream = cuts.All(c => c.Source.Codec is "h264" or "hevc") ? "mpegts" : "matroska";
        List<string> Piece(PieceCut cut, double from, double to, string map) =>
            ["-hide_banner", "-nostdin", "-v", "error", "-y", "-ss", RenderCompiler.N(from), "-t", RenderCompiler.N(to - from), "-i", cut.Source.ResolvedPath!,
                "-map", map, "-c", "copy"];
        Directory.CreateDirectory(parts);
        if (OperatingSystem.IsWindows()) File.SetAttributes(parts, File.GetAttributes(parts) | FileAttributes.Hidden);
        try
        {
            foreach (var cut in cuts)
            {
                if (sound) Part(sounds, cut.Out - cut.In, [.. Piece(cut, cut.In, cut.Out, "0:a:0"), "-f", "matroska"]);
                var at = cut.In;
                foreach (var (from, to) in partial ? Burns(request, cut) : [])
                {
                    if (from > at + 1e-3) Part(pictures, from - at, [.. Piece(cut, at, from, "0:v:0"), "-f", stream]);
                    // The burnt span: the source's picture with the captions of those seconds.
                    var ass = Path.Combine(parts, $"{runs.Count}.ass");
                    var offset = rate.ToSeconds(cut.Start - request.From) + from - cut.In;
                    CaptionBurn.WriteAss(ass, project, CaptionBurn.Spans(project, request.From, request.To)
                        .Select(s => (Math.Max(0, s.Start - offset), Math.Min(to - from, s.End - offset), s.Clip)).Where(s => s.Item2 > s.Item1));
                    Part(pictures, to - from, [.. Piece(cut, from, to, "0:v:0"), "-vf", RenderCompiler.F("ass", "filename=" + RenderCompiler.Opt(ass)),
                        "-c:v", cut.Source.Codec == "hevc" ? "libx265" : "libx264", "-preset", "fast", "-crf", "18", "-bf", "0", "-pix_fmt", "yuv420p", "-f", stream]);
                    encoded += to - from;
                    at = to;
                }
                if (cut.Out > at + 1e-3) Part(pictures, cut.Out - at, [.. Piece(cut, at, cut.Out, "0:v:0"), "-f", stream]);
            }
            for (var i = 0; i < runs.Count; i++)
            {
                await MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromHours(2), token, [.. runs[i]]);
                progress?.Report((i + 1.0) / (runs.Count + 1));
            }
            string List(string name, List<(string File, double Seconds)> files)
            {
                var path = Path.Combine(parts, name);
                File.WriteAllText(path, "ffconcat version 1.0\n" + string.Concat(files.Select(f => $"file '{f.File}'\nduration {RenderCompiler.N(f.Seconds)}\n")));
                return path;
            }
            List<string> join = ["-hide_banner", "-nostdin", "-v", "error", "-y", "-f", "concat", "-safe", "0", "-i", List("pictures.ffconcat", pictures)];
            if (sound) join.AddRange(["-f", "concat", "-safe", "0", "-i", List("sounds.ffconcat", sounds)]);
            var subtitles = Path.Combine(parts, "captions.srt");
            var track = request.CaptionTrack && CaptionBurn.WriteSrt(subtitles, project, request.From, request.To);
            var container = request.Format.Container;
            if (track) join.AddRange(["-i", subtitles]);
            join.AddRange(["-map", "0:v", .. sound ? new[] { "-map", "1:a" } : [], "-c", "copy"]);
            // The stream format's access unit delimiters go again, so copied pictures stay byte for byte the source's.
            if (stream == "mpegts") join.AddRange(["-bsf:v", $"filter_units=remove_types={(cuts[0].Source.Codec == "hevc" ? 35 : 9)}"]);
            if (track) join.AddRange(["-map", $"{(sound ? 2 : 1)}:s", "-c:s", EncodeArguments.SubtitleCodec(container)]);
            if (project.Profile is { } profile) join.AddRange(["-metadata", "comment=" + profile.Tag]);
            if (container is "mp4" or "mov") join.AddRange(["-movflags", "+faststart"]);
            join.AddRange(["-f", EncodeArguments.Muxer(container), temp]);
            await MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromHours(2), token, [.. join]);
            File.Move(temp, request.Output);
            progress?.Report(1);
            return new FastExportResult(encoded);
        }
        catch
        {
            ExportFlow.Delete(temp);
            throw;
        }
        finally
        {
            try { Directory.Delete(parts, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The seconds of a piece to re-encode for its captions: each caption span on to the next key frame (where copying can
    /// resume) or the piece's end, spans that meet joined.</summary>
    static List<(double From, double To)> Burns(ProjectExportRequest request, PieceCut cut)
    {
        var rate = request.Project.Sequence.FrameRate;
        var keys = SourceKeys.Known(cut.Source) ?? [];
        var start = rate.ToSeconds(cut.Start - request.From);
        var spans = new List<(double From, double To)>();
        foreach (var (from, to, _) in CaptionBurn.Spans(request.Project, request.From, request.To))
        {
            var (a, b) = (Math.Max(cut.In, cut.In + from - start), Math.Min(cut.Out, cut.In + to - start));
            if (b <= a) continue;
            b = keys.Where(k => k >= b - 1e-3 && k < cut.Out).DefaultIfEmpty(cut.Out).Min();
            if (spans.Count > 0 && a <= spans[^1].To + 1e-3) spans[^1] = (spans[^1].From, Math.Max(b, spans[^1].To));
            else spans.Add((a, b));
        }
        return spans;
    }
}

/// <summary>The full export: the render graph encoded as the project was recorded (or smaller), with progress from ffmpeg.</summary>
public static class ClipExporter
{
    /// <summary>Encodes the request; the options the output was encoded with, also written in its comment tag.</summary>
    public static async Task<RecordingOptions> RunAsync(ProjectExportRequest request, IProgress<double>? progress, CancellationToken token)
    {
        var project = request.Project;
        var sequence = project.Sequence;
        if (RenderCompiler.OfflineSources(project, request.From, request.To) is { Count: > 0 } offline) throw new OfflineSourcesException(offline);
        var plan = SavePlanner.Plan(request, false);
        var encoder = plan.Codec.EndsWith("_nvenc") && await NvencSupport.CheckAsync(plan.Codec, 320, 180) is not null ? "libx264" : plan.Codec;
        var profile = (request.Profile ?? SavePlanner.ProfileFor(project, request.From, request.To)) with { Encoder = encoder, Bitrate = plan.Bitrate };
        var (width, height) = Plan(profile, (sequence.Width, sequence.Height), request.Area, request.Format);
        var job = RenderCompiler.Instance.Compile(new RenderRequest(project, request.From, request.To, RenderPurpose.Export, sequence.Width, sequence.Height,
            FinalOnly: true, IncludeProgram: !request.Mute) { Captions = request.Captions && !request.CaptionTrack, Timecode = request.Timecode, Area = request.Area });
        var temp = ExportFlow.PartialPath(request.Output);
        var script = job.FilterGraph.Length > 8000 ? Path.ChangeExtension(request.Output, "partial.graph.txt") : null;
        try
        {
            var args = EncodeArguments.Encode(job, project, width, height, new ExportEncoding(profile, request.Format.Container, true, request.CaptionTrack),
                temp, script, keepTimestamps: false);
            var seconds = sequence.FrameRate.ToSeconds(job.Frames);
            await MediaTools.Run("ffmpeg", Timeout.InfiniteTimeSpan, token, true, ["-progress", "pipe:1", "-nostats", .. args], async output =>
            {
                using var reader = new StreamReader(output);
                while (await reader.ReadLineAsync() is { } line)
                    if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var done) && progress is not null)
                        progress.Report(Math.Clamp(done / 1e6 / seconds, 0, 0.99));
                return true;
            });
            File.Move(temp, request.Output);
            progress?.Report(1);
            return profile;
        }
        catch
        {
            ExportFlow.Delete(temp);
            throw;
        }
        finally
        {
            foreach (var file in job.TempFiles) ExportFlow.Delete(file);
            if (script is not null) ExportFlow.Delete(script);
        }
    }

    /// <summary>The output's size: the crop or the sequence, scaled by the format, even, within the encoder's largest side.</summary>
    public static (int Width, int Height) Plan(RecordingOptions profile, (int Width, int Height) size, PixelRect? crop, ExportFormat format)
    {
        var (width, height) = crop is { } c ? (c.Width, c.Height) : size;
        var limit = profile.Encoder == "h264_nvenc" ? 4096 : profile.Encoder.EndsWith("_nvenc") ? 8192 : int.MaxValue;
        var scale = Math.Min(Math.Clamp(format.Scale, 1, 100) / 100.0, (double)limit / Math.Max(1, Math.Max(width, height)));
        return (Math.Max(2, (int)(width * scale) / 2 * 2), Math.Max(2, (int)(height * scale) / 2 * 2));
    }
}

/// <summary>Names and bookkeeping around an export.</summary>
public static partial class ExportFlow
{
    /// <summary>The next free cut name in the folder: <c>{stem}_trimNN[_nosound]{ext}</c>.</summary>
    public static string NextTrimPath(string source, string folder, bool mute, string extension) =>
        Next(source, folder, n => $"_trim{n:00}{(mute ? "_nosound" : "")}{extension}");

    /// <summary>The next free crop name in the folder: <c>{stem}_cropNN{ext}</c>.</summary>
    public static string NextCropPath(string source, string folder, string extension) => Next(source, folder, n => $"_crop{n:00}{extension}");

    /// <summary>A name neither taken nor being written (a .partial sibling), an earlier cut's suffix taken off the stem.</summary>
    static string Next(string source, string folder, Func<int, string> suffix)
    {
        var stem = Path.GetFileNameWithoutExtension(source);
        if (Suffix().Match(stem) is { Success: true } cut) stem = cut.Groups[1].Value;
        for (var n = 1; n <= 999; n++)
        {
            var candidate = Path.Combine(folder, stem + suffix(n));
            if (!File.Exists(candidate) && !File.Exists(PartialPath(candidate))) return candidate;
        }
        throw new IOException("구간 저장 이름이 999개를 넘었습니다. 기존 파일을 정리하세요.");
    }

    [GeneratedRegex(@"^(.+)_(trim|crop)\d+(_nosound|_sound)?$")]
    private static partial Regex Suffix();

    /// <summary>Where an export writes until it is done: <c>name.partial.mp4</c> whatever the container (ffmpeg is told it with -f), as the cleanup knows it.</summary>
    internal static string PartialPath(string output) => Path.ChangeExtension(output, "partial.mp4");

    /// <summary>The codec of the span's first picture.</summary>
    public static string SourceCodecOf(ProjectExportRequest request) => request.Project.ClipsIn(request.From, request.To, true)
        .Where(h => h.Clip is VideoClip).OrderBy(h => h.Clip.Start).Select(h => request.Project.SourceOf(h.Clip)?.Codec).FirstOrDefault() ?? "";

    /// <summary>The pixels a full encode of the request writes.</summary>
    public static double OutputPixels(ProjectExportRequest request)
    {
        var project = request.Project;
        var profile = request.Profile ?? SavePlanner.ProfileFor(project, request.From, request.To);
        var (width, height) = ClipExporter.Plan(profile, (project.Sequence.Width, project.Sequence.Height), request.Area, request.Format);
        return (double)width * height * Math.Max(0, request.To - request.From);
    }

    /// <summary>Learns the encoder's speed from a full encode that took <paramref name="seconds"/>; false when too short to tell.</summary>
    public static bool RememberBake(ProjectExportRequest request, SavePlan plan, double seconds)
    {
        var pixels = OutputPixels(request);
        if (seconds < 2 || pixels <= 0) return false;
        SaveSpeed.Remember(plan.Codec, SourceCodecOf(request), pixels / seconds);
        return true;
    }

    internal static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
