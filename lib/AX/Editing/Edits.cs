using System.Collections.Immutable;

namespace AX.Editing;

/// <summary>What the commands share: clips changed across tracks, links followed, keys kept on their picture, and the rules
/// every changed clip is held to.</summary>
static class Edits
{
    public static EditResult Done(Project project) => new(project, null);

    /// <summary>Tracks whose clips <paramref name="clips"/> gives anew (null leaves the track as it is), sorted by start.</summary>
    public static Project Tracks(Project project, Func<Track, IEnumerable<Clip>?> clips)
    {
        ImmutableArray<Track>.Builder? tracks = null;
        for (var i = 0; i < project.Tracks.Length; i++)
        {
            if (clips(project.Tracks[i]) is not { } made) continue;
            tracks ??= project.Tracks.ToBuilder();
            tracks[i] = project.Tracks[i] with { Clips = [.. made.OrderBy(c => c.Start)] };
        }
        return tracks is null ? project : project with { Tracks = tracks.ToImmutable() };
    }

    /// <summary>Each clip through <paramref name="change"/> (null takes it out); tracks where all came back as they were keep their reference.</summary>
    public static Project Map(Project project, Func<Clip, Clip?> change) => Tracks(project, track =>
    {
        var clips = track.Clips.Select(change).ToList();
        return clips.Zip(track.Clips).All(p => ReferenceEquals(p.First, p.Second)) ? null : clips.OfType<Clip>();
    });

    /// <summary>One clip of type <typeparamref name="T"/> changed; a change to an equal clip leaves the project as it was.</summary>
    public static EditResult Change<T>(Project project, string id, string missing, Func<T, Clip> change) where T : Clip
    {
        if (project.FindClip(id) is not T clip) return new(project, missing);
        var changed = change(clip);
        return Done(changed.Equals(clip) ? project : Map(project, c => c.Id == id ? changed : c));
    }

    /// <summary>The clip with its start at <paramref name="start"/> and its end kept: a media clip's In slides along (a still's
    /// stays) and its keys shift back, so every frame keeps its picture.</summary>
    public static Clip StartAt(Project project, Clip clip, long start)
    {
        var by = start - clip.Start;
        var moved = clip with { Start = start, Length = clip.End - start };
        if (moved is MediaClip media && project.FindSource(media.SourceId) is not { IsStill: true }) moved = media with { In = media.In + by };
        return ShiftKeys(moved, -by);
    }

    static AnimatedValue Shift(AnimatedValue value, long by) =>
        value.IsAnimated ? value with { Keys = [.. value.Keys.Select(k => k with { At = k.At + by })] } : value;

    static Clip ShiftKeys(Clip clip, long by)
    {
        if (by == 0 || clip is not MediaClip media) return clip;
        if (!media.Effects.IsDefaultOrEmpty)
            media = media with { Effects = [.. media.Effects.Select(e => e with { Values = e.Values.ToImmutableDictionary(p => p.Key, p => Shift(p.Value, by)) })] };
        return media is VideoClip video
            ? video with { Transform = Enum.GetValues<TransformProperty>().Aggregate(video.Transform, (t, p) => t.With(p, Shift(t.Get(p), by))) }
            : media;
    }

    /// <summary>Keys on (the still value becomes a key at <paramref name="at"/>) or off (the value at <paramref name="at"/> stays).</summary>
    public static AnimatedValue Keyed(AnimatedValue value, bool on, long at) => on
        ? value.IsAnimated ? value : value with { Keys = [new Keyframe(at, value.Value)] }
        : value.IsAnimated ? new AnimatedValue(value.Evaluate(at)) : value;

    /// <summary>The key at <paramref name="at"/> taken out; without keys left the value holds where it was.</summary>
    public static AnimatedValue Unkeyed(AnimatedValue value, long at) =>
        !value.IsAnimated || !value.Keys.Any(k => k.At == at) ? value
        : value.Keys.Length == 1 ? new AnimatedValue(value.Keys[0].Value)
        : value with { Keys = value.Keys.RemoveAll(k => k.At == at) };

    /// <summary>The edit, or the project untouched and why, when a clip it changed or added starts before 0, has no length,
    /// overlaps another of its track or reaches past its source (a still reaches anywhere).</summary>
    public static EditResult Checked(Project before, Project after)
    {
        if (ReferenceEquals(before, after)) return Done(before);
        var old = before.AllClips().Select(h => h.Clip).ToHashSet(ReferenceEqualityComparer.Instance);
        foreach (var track in after.Tracks)
        {
            if (ReferenceEquals(before.FindTrack(track.Id), track)) continue;
            foreach (var clip in track.Clips.Where(c => !old.Contains(c)))
            {
                if (clip.Start < 0) return new(before, "0 앞으로는 놓을 수 없습니다");
                if (clip.Length < 1) return new(before, "클립은 한 프레임보다 짧을 수 없습니다");
                if (track.Clips.Any(o => !ReferenceEquals(o, clip) && o.Start < clip.End && clip.Start < o.End))
                    return new(before, track.Kind == TrackKind.Caption ? "다른 자막과 겹칩니다" : $"{track.Name} 트랙의 다른 클립과 겹칩니다");
                if (clip is MediaClip media && after.FindSource(media.SourceId) is { } source && after.SourceFrames(source) is { } frames
                    && (media.In < 0 || media.In + media.Length > frames))
                    return new(before, "원본 길이를 넘을 수 없습니다");
            }
        }
        return Done(after);
    }
}
