using AX.Media;

namespace AX.Editing;

/// <summary>Media put on the timeline: a video's picture and sound linked on the first tracks, a picture as a still, a sound alone.</summary>
public static class InsertMedia
{
    /// <summary>A picture stands this long when put on the timeline.</summary>
    public const double StillSeconds = 5;

    /// <summary>The media appended after the last clip.</summary>
    public static Project Append(Project project, string path, SourceProbe probe) => At(project, path, probe, project.SequenceLength());

    /// <summary>The media placed at a frame on V1/A1, its source added (or reused when the file is already one).</summary>
    public static Project At(Project project, string path, SourceProbe probe, long frame)
    {
        var source = project.Sources.FirstOrDefault(s => string.Equals(s.ResolvedPath, path, StringComparison.OrdinalIgnoreCase))
            ?? MediaSource.From(ProjectFactory.NewId(), path, probe);
        var sources = project.Sources.Contains(source) ? project.Sources : project.Sources.Add(source);
        var rate = project.Sequence.FrameRate;
        var length = Math.Max(1, rate.RoundFrames(probe.IsStill ? StillSeconds : probe.Duration));
        var name = Path.GetFileName(path);
        var link = probe.HasVideo && probe.HasAudio ? ProjectFactory.NewId() : null;
        var tracks = project.Tracks;
        if (probe.HasVideo && project.FirstTrack(TrackKind.Video) is { } video)
            tracks = tracks.Replace(video, video with { Clips = Placed(video, new VideoClip(ProjectFactory.NewId(), name, frame, length, source.Id, 0) { LinkId = link }) });
        if (probe.HasAudio && !probe.IsStill && project.FirstTrack(TrackKind.Audio) is { } audio)
            tracks = tracks.Replace(audio, audio with { Clips = Placed(audio, new AudioClip(ProjectFactory.NewId(), name, frame, length, source.Id, 0) { LinkId = link }) });
        return project with { Tracks = tracks, Sources = sources };
    }

    static System.Collections.Immutable.ImmutableArray<Clip> Placed(Track track, Clip clip) => [.. track.Clips.Append(clip).OrderBy(c => c.Start)];
}
