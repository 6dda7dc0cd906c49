using System.Collections.Concurrent;
using System.Collections.Immutable;
using AX.Base;
using AX.Media;

namespace AX.Editing;

/// <summary>An export of timeline frames [From, To) to <see cref="Output"/>: without sound when muted, cropped to <see cref="Area"/>,
/// captions burnt when <see cref="Captions"/>, the timecode when enabled, in <see cref="Format"/>, encoded like <see cref="Profile"/>
/// (null: as the project was recorded).</summary>
public sealed record ProjectExportRequest(Project Project, long From, long To, string Output, bool Mute, PixelRect? Area, bool Captions,
    TimecodeOptions Timecode, ExportFormat Format, RecordingOptions? Profile)
{
    /// <summary>The captions as a subtitle track instead of burnt.</summary>
    public bool CaptionTrack { get; init; }
    /// <summary>Only the caption spans re-encoded, the rest copied.</summary>
    public bool PartialBurn { get; init; }
    /// <summary>Cuts moved to the nearest key frame so they can be copied.</summary>
    public bool SnapCuts { get; init; }
}

/// <summary>How an export is made: copied whole, copied with the caption spans re-encoded, re-encoded as recorded, or re-encoded
/// smaller with another encoder.</summary>
public enum SaveRoute { Copy, Partial, Bake, Encode }

/// <summary>A change of the export's options that lets it copy.</summary>
public enum SaveFix { CaptionTrack, CaptionTrackNoTimecode, Mp4, NoTimecode, PartialBurn, SnapCuts }

public sealed record SaveFixOption(SaveFix Fix, string Label, long Bytes, double Seconds);

/// <summary>The route and why it must re-encode, the fixes that would let it copy, the output's size in bytes against its sources',
/// the time this route takes and a full re-encode takes, the encoder and its video bitrate in kbps.</summary>
public sealed record SavePlan(SaveRoute Route, ImmutableArray<string> Reasons, ImmutableArray<SaveFixOption> Fixes, long Bytes, long SourceBytes,
    double Seconds, double BakeSeconds, string Codec, int Bitrate);

public static class SavePlanner
{
    /// <summary>AV1 encodes on the graphics card here: a smaller export uses it.</summary>
    public static bool Av1Hardware { get; set; }

    static readonly string[] Mp4Codecs = ["h264", "hevc", "av1", "vp9", "mpeg4", "mjpeg"];
    static readonly string[] MovCodecs = ["h264", "hevc", "mpeg4", "mjpeg", "prores"];

    /// <summary>The plan for a request; <paramref name="estimate"/> also weighs the fixes.</summary>
    public static SavePlan Plan(ProjectExportRequest request, bool estimate)
    {
        var plan = Estimated(request);
        if (!estimate || plan.Route is SaveRoute.Copy or SaveRoute.Encode) return plan;
        var fixes = ImmutableArray.CreateBuilder<SaveFixOption>();
        bool Offer(SaveFix fix, string label, ProjectExportRequest changed)
        {
            var better = Estimated(changed);
            if (better.Route >= plan.Route) return false;
            fixes.Add(new(fix, label, better.Bytes, better.Seconds));
            return true;
        }
        var timecode = request.Timecode with { Enabled = false };
        var burning = request.Captions && !request.CaptionTrack;
        var track = burning && Offer(SaveFix.CaptionTrack, "자막을 자막 트랙으로", request with { CaptionTrack = true });
        var plain = request.Timecode.Enabled && Offer(SaveFix.NoTimecode, "타임코드 빼기", request with { Timecode = timecode });
        if (burning && request.Timecode.Enabled && !track && !plain)
            Offer(SaveFix.CaptionTrackNoTimecode, "자막 트랙으로 · 타임코드 빼기", request with { CaptionTrack = true, Timecode = timecode });
        if (!request.PartialBurn) Offer(SaveFix.PartialBurn, "자막 구간만 굽기", request with { PartialBurn = true });
        if (!request.SnapCuts) Offer(SaveFix.SnapCuts, "키프레임에 맞춰 자르기", request with { SnapCuts = true });
        if (request.Format.Container != "mp4") Offer(SaveFix.Mp4, "MP4로 담기", request with { Format = request.Format with { Container = "mp4" } });
        return plan with { Fixes = fixes.ToImmutable() };
    }

    /// <summary>How the project encodes the span: as recorded, the bitrate taken from the sources there when the recording had none.</summary>
    public static RecordingOptions ProfileFor(Project project, long from, long to)
    {
        var profile = EncodeArguments.ProfileOf(project);
        if (profile.Bitrate > 0) return profile;
        var sources = project.ClipsIn(from, to, true).Where(h => h.Clip is VideoClip)
            .Select(h => (Source: project.SourceOf(h.Clip), Frames: RenderCompiler.Visible(h.Clip, from, to)?.Length ?? 0))
            .Where(s => s.Source is { IsStill: false, Duration: > 0, Size: > 0 }).ToList();
        var frames = sources.Sum(s => s.Frames);
        var sequence = project.Sequence;
        var kbps = frames > 0
            ? sources.Sum(s => (s.Source!.Size * 8 / s.Source.Duration / 1000 - (s.Source.HasAudio ? 160 : 0)) * s.Frames) / frames
            : sequence.Width * sequence.Height * sequence.FrameRate.Value * 0.08 / 1000;
        return profile with { Bitrate = (int)Math.Max(200, kbps) };
    }

    /// <summary>A duration as the panel reads it: "12초", "1분 5초", "1시간 2분".</summary>
    public static string TimeText(double seconds)
    {
        var s = (long)Math.Max(1, Math.Ceiling(double.IsFinite(seconds) ? seconds : 1));
        return s < 60 ? $"{s}초"
            : s < 3600 ? $"{s / 60}분" + (s % 60 > 0 ? $" {s % 60}초" : "")
            : $"{s / 3600}시간" + (s / 60 % 60 > 0 ? $" {s / 60 % 60}분" : "");
    }

    /// <summary>The route with its size and time.</summary>
    static SavePlan Estimated(ProjectExportRequest request)
    {
        var (route, reasons, burnFrames) = Survey(request);
        var project = request.Project;
        var sequence = project.Sequence;
        var profile = request.Profile ?? ProfileFor(project, request.From, request.To);
        var kbps = profile.Bitrate > 0 ? profile.Bitrate : ProfileFor(project, request.From, request.To).Bitrate;
        var shrink = Math.Clamp(request.Format.Quality, 1, 100) / 100.0;
        var scale = Math.Clamp(request.Format.Scale, 1, 100) / 100.0;
        var (codec, bitrate) = route == SaveRoute.Encode
            ? (Av1Hardware ? "av1_nvenc" : "libx264", (int)Math.Max(100, kbps * (0.1 + 0.9 * shrink * shrink) * scale * scale))
            : (Usable(profile.Encoder) ? profile.Encoder : "libx264", profile.Bitrate);
        var frames = request.To - request.From;
        var seconds = sequence.FrameRate.ToSeconds(frames);
        var sourceBytes = SourceBytes(request);
        var (width, height) = ClipExporter.Plan(profile, (sequence.Width, sequence.Height), request.Area, request.Format);
        var from = ExportFlow.SourceCodecOf(request);
        var bake = 1 + (double)width * height * frames / SaveSpeed.Of(codec, from);
        var copy = 0.5 + sourceBytes / 150e6 + 0.3 * FastExport.PieceCuts(request).Count;
        var encoded = (long)(((bitrate > 0 ? bitrate : kbps) + (request.Mute ? 0 : profile.AudioBitrate > 0 ? profile.AudioBitrate : 192)) * 125 * seconds);
        var (bytes, time) = route switch
        {
            SaveRoute.Copy => (sourceBytes, copy),
            SaveRoute.Partial => (sourceBytes, copy + 1 + (double)width * height * burnFrames / SaveSpeed.Of("libx264", from)),
            _ => (encoded, bake),
        };
        return new SavePlan(route, reasons, [], bytes, sourceBytes, time, bake, codec, bitrate);
    }

    /// <summary>What stands in the way of copying the span: the route it leaves, the reasons, and the frames a partial burn re-encodes.</summary>
    static (SaveRoute Route, ImmutableArray<string> Reasons, long BurnFrames) Survey(ProjectExportRequest request)
    {
        var project = request.Project;
        var sequence = project.Sequence;
        var (from, to) = (request.From, request.To);
        var hits = project.ClipsIn(from, to, true);
        var sound = !request.Mute;
        var media = hits.Select(h => h.Clip).OfType<MediaClip>().Where(c => c is VideoClip || sound).ToList();
        var videos = hits.Where(h => h.Clip is VideoClip).OrderBy(h => h.Clip.Start).ToList();
        var sources = videos.Select(h => project.SourceOf(h.Clip)).OfType<MediaSource>().ToList();
        var moving = sources.Where(s => !s.IsStill).ToList();
        List<string> others = [];
        void Why(bool when, string reason) { if (when) others.Add(reason); }

        Why(media.Any(c => EffectTable.For(c).Any(e => e.EntryOf(c) is { } entry
            && e.Rows.Any(r => ParameterEffect.ValueOf(entry, r) is var v && (v.IsAnimated || v.Value != r.Default)))), "효과를 넣음");
        Why(media.OfType<VideoClip>().Any(c => c.Transform.IsAnimated || c.Transform.PositionX.Value != 0 || c.Transform.PositionY.Value != 0
            || c.Transform.Zoom.Value != 1 || c.Transform.Rotation.Value % 360 != 0 || c.Transform.Opacity.Value != 1), "위치·크기·회전·투명도를 바꿈");
        Why(media.Any(c => ProjectRules.Fades(c) is var (fadeIn, fadeOut)
            && (fadeIn is { } i && c.Start + i.Length > from || fadeOut is { } o && c.End - o.Length < to)), "페이드를 넣음");
        Why(media.OfType<AudioClip>().Any(c => c.VolumeDb != 0), "볼륨을 바꿈");
        Why(request.Timecode is { Enabled: true, ShowsAny: true }, "타임코드를 넣음");
        Why(request.Area is not null, "영역을 자름");
        Why(videos.Count == 0, "영상이 없음");
        Why(videos.Select(h => h.Track.Id).Distinct().Count() > 1, "영상 트랙을 겹침");
        var (covered, gap) = (from, false);
        foreach (var (_, clip) in videos) (gap, covered) = (gap || clip.Start > covered, Math.Max(covered, clip.End));
        Why(videos.Count > 0 && (gap || covered < to), "빈 구간이 있음");
        Why(sources.Any(s => s.IsStill), "그림을 넣음");
        Why(moving.Any(s => s.Width != sequence.Width || s.Height != sequence.Height), "크기가 다른 원본");
        Why(moving.Any(s => Math.Abs(s.FrameRate.Value - sequence.FrameRate.Value) > 0.001), "프레임레이트가 다른 원본");
        Why(moving.Select(s => s.Codec).Distinct().Count() > 1, "코덱이 다른 원본을 이음");
        if (sound)
        {
            // The program sound must be each piece's own sound as it is: its linked clip in step, or its source's sound when unlinked.
            var pairs = videos.Select(h => (Picture: (VideoClip)h.Clip, Sound: Partner(project, (VideoClip)h.Clip))).ToList();
            var heard = pairs.Select(p => Heard(project, hits, p.Picture)).Distinct().Count();
            var inStep = hits.Select(h => h.Clip).OfType<AudioClip>().All(a => pairs.Any(p => p.Sound?.Id == a.Id && Same(a, p.Picture)));
            Why(heard > 1 || !inStep, "소리를 따로 편집함");
        }
        var offKey = !request.SnapCuts && FastExport.PieceCuts(request).Any(c => !FastExport.OnKey(c, sequence.FrameRate));
        var container = request.Format.Container switch { "mp4" => Mp4Codecs, "mov" => MovCodecs, _ => null };
        var boxed = container is not null && moving.Any(s => !container.Contains(s.Codec));
        var spans = request.Captions && !request.CaptionTrack ? CaptionBurn.Spans(project, from, to).ToList() : [];
        var shrink = request.Format.Quality < 100 || request.Format.Scale < 100;
        var reasons = others.ToImmutableArray();
        if (offKey) reasons = reasons.Add("키프레임이 아닌 곳에서 자름");
        if (boxed) reasons = reasons.Add($"{request.Format.Container.ToUpperInvariant()}에 담을 수 없는 코덱");
        if (spans.Count > 0) reasons = reasons.Add("자막을 구움");
        if (shrink) reasons = reasons.Add("화질·크기를 줄임");
        var partial = request.PartialBurn && sources.All(s => s.Codec is "h264" or "hevc");
        var route = shrink ? SaveRoute.Encode
            : others.Count > 0 || offKey || boxed ? SaveRoute.Bake
            : spans.Count > 0 ? partial ? SaveRoute.Partial : SaveRoute.Bake
            : SaveRoute.Copy;
        return (route, reasons, spans.Sum(s => sequence.FrameRate.RoundFrames(s.End - s.Start)));
    }

    /// <summary>The audio clip linked to a video clip, on any track.</summary>
    internal static AudioClip? Partner(Project project, VideoClip clip) => clip.LinkId is { } link
        ? project.AllClips().Select(h => h.Clip).OfType<AudioClip>().FirstOrDefault(a => a.LinkId == link) : null;

    /// <summary>Whether a picture's sound plays: its linked clip on an enabled track, or its source's sound when it has no linked clip.</summary>
    internal static bool Heard(Project project, ImmutableArray<(Track Track, Clip Clip)> hits, VideoClip clip) =>
        Partner(project, clip) is { } sound ? hits.Any(h => h.Clip.Id == sound.Id) : project.SourceOf(clip) is { HasAudio: true, IsStill: false };

    static bool Same(AudioClip sound, VideoClip picture) =>
        (sound.SourceId, sound.Start, sound.Length, sound.In) == (picture.SourceId, picture.Start, picture.Length, picture.In);

    /// <summary>The bytes of the sources the span's pictures come from (or its sounds, without pictures).</summary>
    static long SourceBytes(ProjectExportRequest request)
    {
        var project = request.Project;
        var hits = project.ClipsIn(request.From, request.To, true).Where(h => h.Clip is MediaClip).ToList();
        if (hits.Any(h => h.Clip is VideoClip)) hits.RemoveAll(h => h.Clip is AudioClip);
        return (long)hits.Sum(h => project.SourceOf(h.Clip) is { IsStill: false, Duration: > 0 } s
            ? s.Size * project.Sequence.FrameRate.ToSeconds(RenderCompiler.Visible(h.Clip, request.From, request.To)?.Length ?? 0) / s.Duration
            : project.SourceOf(h.Clip)?.Size ?? 0);
    }

    /// <summary>Whether the encoder works here: the software ones always, a graphics card's once its test encode went through.</summary>
    internal static bool Usable(string encoder) => encoder is "libx264" or "libx265" or "libsvtav1"
        || encoder.EndsWith("_nvenc") && NvencSupport.CheckAsync(encoder, 320, 180) is { IsCompletedSuccessfully: true, Result: null };
}

/// <summary>How fast each encoder went from each source codec, in pixels per second, as measured on this computer.</summary>
public static class SaveSpeed
{
    static readonly ConcurrentDictionary<string, double> Speeds = new();

    /// <summary>The speeds the settings kept; others forgotten.</summary>
    public static void Load(IEnumerable<KeyValuePair<string, double>>? speeds)
    {
        Speeds.Clear();
        foreach (var (key, value) in speeds ?? [])
            if (double.IsFinite(value) && value > 0) Speeds[key] = value;
    }

    /// <summary>A measured speed, averaged with the one known.</summary>
    public static void Remember(string codec, string sourceCodec, double pixelsPerSecond)
    {
        if (!double.IsFinite(pixelsPerSecond) || pixelsPerSecond <= 0) return;
        Speeds.AddOrUpdate($"{codec}|{sourceCodec}", pixelsPerSecond, (_, old) => (old + pixelsPerSecond) / 2);
    }

    public static IReadOnlyDictionary<string, double> Snapshot() => new Dictionary<string, double>(Speeds);

    /// <summary>The measured speed, or a plain one for the encoder.</summary>
    internal static double Of(string codec, string sourceCodec) => Speeds.TryGetValue($"{codec}|{sourceCodec}", out var speed) ? speed
        : codec.EndsWith("_nvenc") ? 200e6 : codec == "libx264" ? 40e6 : 12e6;
}
