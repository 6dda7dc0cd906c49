using System.Collections.Immutable;

namespace AX.Editing;

/// <summary>Lookups over a project, callable as <c>project.TracksOf(kind)</c> or <c>ProjectQueries.TracksOf(project, kind)</c>.</summary>
public static class ProjectQueries
{
    public static Clip? FindClip(this Project project, string? id) => id is null ? null
        : project.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == id);

    public static Track? FindTrack(this Project project, string? id) => id is null ? null : project.Tracks.FirstOrDefault(t => t.Id == id);

    public static MediaSource? FindSource(this Project project, string? id) => id is null ? null : project.Sources.FirstOrDefault(s => s.Id == id);

    public static MediaSource? SourceOf(this Project project, Clip clip) => clip is MediaClip media ? FindSource(project, media.SourceId) : null;

    /// <summary>The track that holds the clip.</summary>
    public static Track? TrackOf(this Project project, string? clipId) => clipId is null ? null
        : project.Tracks.FirstOrDefault(t => t.Clips.Any(c => c.Id == clipId));

    /// <summary>The tracks of a kind, V1 (or A1, C1) first.</summary>
    public static ImmutableArray<Track> TracksOf(this Project project, TrackKind kind) => [.. project.Tracks.Where(t => t.Kind == kind)];

    public static Track? TrackAt(this Project project, TrackKind kind, int index)
    {
        var tracks = TracksOf(project, kind);
        return index >= 0 && index < tracks.Length ? tracks[index] : null;
    }

    public static Track? FirstTrack(this Project project, TrackKind kind) => TrackAt(project, kind, 0);

    public static TrackKind KindOf(Clip clip) => clip switch
    {
        VideoClip => TrackKind.Video,
        AudioClip => TrackKind.Audio,
        _ => TrackKind.Caption,
    };

    public static IEnumerable<(Track Track, Clip Clip)> AllClips(this Project project) =>
        project.Tracks.SelectMany(t => t.Clips.Select(c => (t, c)));

    /// <summary>The clips under a frame, tracks in order; <paramref name="enabledOnly"/> leaves out switched-off tracks.</summary>
    public static ImmutableArray<(Track Track, Clip Clip)> ClipsAt(this Project project, long frame, bool enabledOnly) =>
        ClipsIn(project, frame, frame + 1, enabledOnly);

    /// <summary>The clips that overlap [from, to).</summary>
    public static ImmutableArray<(Track Track, Clip Clip)> ClipsIn(this Project project, long from, long to, bool enabledOnly) =>
        [.. AllClips(project).Where(h => (!enabledOnly || h.Track.Enabled) && h.Clip.Start < to && h.Clip.End > from)];

    /// <summary>Where the last clip ends.</summary>
    public static long SequenceLength(this Project project) => AllClips(project).Select(h => h.Clip.End).DefaultIfEmpty(0).Max();

    /// <summary>A source's length in timeline frames; null for a still, which stretches to any length.</summary>
    public static long? SourceFrames(this Project project, MediaSource source) =>
        source.IsStill ? null : Math.Max(1, project.Sequence.FrameRate.RoundFrames(source.Duration));

    /// <summary>What plays and exports: from the in mark (or the start) to the out mark (or the end).</summary>
    public static (long Start, long End) MarkedRange(this Project project)
    {
        var length = SequenceLength(project);
        var start = Math.Clamp(project.Marks.In ?? 0, 0, length);
        return (start, Math.Clamp(project.Marks.Out ?? length, start, length));
    }

    /// <summary>The selection range, when both of its ends are set.</summary>
    public static (long Start, long End)? LoopRange(this Project project) =>
        project.Marks is { LoopIn: { } from, LoopOut: { } to } && to > from ? (from, to) : null;

    /// <summary>The whole sequence, or the marked range.</summary>
    public static (long Start, long End) ExportRange(this Project project, bool whole) =>
        whole ? (0, SequenceLength(project)) : MarkedRange(project);

    /// <summary>Frames a drag can snap to: every clip edge but those of <paramref name="except"/>, and the in/out marks.</summary>
    public static IEnumerable<long> EditPoints(this Project project, string? except, bool marks)
    {
        var points = AllClips(project).Where(h => h.Clip.Id != except).SelectMany(h => new[] { h.Clip.Start, h.Clip.End });
        if (marks) points = points.Concat(new[] { project.Marks.In, project.Marks.Out }.OfType<long>());
        return points.Distinct().Order();
    }

    /// <summary>The sources used in [from, to) that cannot be read now; <paramref name="enabledOnly"/> leaves out switched-off tracks.</summary>
    public static ImmutableArray<MediaSource> OfflineSources(this Project project, long from, long to, bool enabledOnly) =>
        [.. ClipsIn(project, from, to, enabledOnly).Select(h => SourceOf(project, h.Clip)).OfType<MediaSource>().Where(s => s.IsOffline).Distinct()];

    /// <summary>The clips named and, when <paramref name="linked"/>, every clip linked to one of them.</summary>
    public static HashSet<string> WithLinks(this Project project, IEnumerable<string> ids, bool linked)
    {
        var set = ids.ToHashSet();
        if (!linked) return set;
        var media = AllClips(project).Select(h => h.Clip).OfType<MediaClip>().ToList();
        var links = media.Where(c => c.LinkId is not null && set.Contains(c.Id)).Select(c => c.LinkId).ToHashSet();
        set.UnionWith(media.Where(c => c.LinkId is not null && links.Contains(c.LinkId)).Select(c => c.Id));
        return set;
    }

    /// <summary>The ids of clips this project has and <paramref name="before"/> had not.</summary>
    public static IEnumerable<string> AddedClipIds(this Project project, Project before)
    {
        var old = AllClips(before).Select(h => h.Clip.Id).ToHashSet();
        return AllClips(project).Select(h => h.Clip.Id).Where(id => !old.Contains(id));
    }
}

/// <summary>Rules every clip keeps whatever was stored.</summary>
public static class ProjectRules
{
    /// <summary>A clip's fades as they play: inside the clip, the out fade shortened where the two would cross; none of length 0.</summary>
    public static (Fade? In, Fade? Out) Fades(MediaClip clip)
    {
        var fadeIn = Math.Clamp(clip.FadeIn?.Length ?? 0, 0, clip.Length);
        var fadeOut = Math.Clamp(clip.FadeOut?.Length ?? 0, 0, clip.Length - fadeIn);
        return (fadeIn > 0 ? new Fade(fadeIn) : null, fadeOut > 0 ? new Fade(fadeOut) : null);
    }
}
