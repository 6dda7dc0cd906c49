namespace EVRARO;

using System.Runtime.CompilerServices;
using AX.Editing;

/// Id lookups over a project, built on first use. The source lookup is carried
/// over from the previous index while the project's sources have not changed.
public sealed class ProjectIndex(Project project, ProjectIndex? previous = null)
{
    public Project Project { get; } = project;
    private Dictionary<string, Clip>? _clips;

    /// The clip with this id, building the index on first use. Null for a null
    /// or unknown id.
    public Clip? Clip(string? id)
    {
        if (id is null) return null;
        if (_clips is null)
        {
            _clips = new(StringComparer.Ordinal);
            foreach (var track in Project.Tracks)
                foreach (var clip in track.Clips)
                    _clips.TryAdd(clip.Id, clip);
        }
        return _clips.GetValueOrDefault(id);
    }

    private Dictionary<string, MediaSource>? _sources =
        previous is not null && previous.Project.Sources == project.Sources ? previous._sources : null;

    /// The media source with this id. Null for a null or unknown id.
    public MediaSource? Source(string? id)
    {
        if (id is null) return null;
        if (_sources is null)
        {
            _sources = new(StringComparer.Ordinal);
            foreach (var source in Project.Sources)
                _sources.TryAdd(source.Id, source);
        }
        return _sources.GetValueOrDefault(id);
    }
}

/// Turns project values into lane snapshots: resolving the names and values
/// a lane needs once, rather than chasing them into the project on every
/// repaint. All of this is resolution and bucketing, no drawing.
public sealed class TimelinePresenter
{
    public static readonly TransformProperty[] TransformProperties = Enum.GetValues<TransformProperty>();

    private ProjectIndex? _index;

    /// Bumped when the picked clips change, so the next `Refresh` feeds every
    /// lane again.
    public int PickVersion { get; private set; }

    public void PicksChanged() => PickVersion++;

    /// Drops the per lane feed records, so the next `Refresh` feeds every lane
    /// afresh.
    public void Forget() => _feeds.Clear();

    /// What `Refresh` last fed a lane, so the next frame feeds only what moved.
    private sealed class LaneFeed
    {
        public bool Fed;
        public Track? Track;
        public System.Collections.Immutable.ImmutableArray<MediaSource> Sources;
        public FrameRate Rate;
        public int Picks = -1;
        public Dictionary<Clip, LaneClip> Made =
            new(ReferenceEqualityComparer.Instance);
    }

    private readonly Dictionary<ClipLane, LaneFeed> _feeds = new();

    public ProjectIndex IndexOf(Project project)
    {
        var index = _index;
        return index is null || !ReferenceEquals(index.Project, project)
            ? _index = new(project, index) : index;
    }

    private LaneSnap[] _snaps = Array.Empty<LaneSnap>();
    private Project? _snapsFor;

    public void Refresh(
        IEnumerable<ClipLane> lanes, Project? project, FrameRate rate, IReadOnlySet<string> picked, bool previewing = false)
    {
        if (project is null)
        {
            _snaps = Array.Empty<LaneSnap>();
            _snapsFor = null;
        }
        else if (!previewing && !ReferenceEquals(_snapsFor, project))
        {
            _snaps = SnapPointsOf(project);
            _snapsFor = project;
        }
        var index = project is null ? null : IndexOf(project);
        foreach (var lane in lanes)
        {
            var track = project is null ? null : ProjectQueries.FindTrack(project, lane.TrackId);
            lane.Rate = rate;
            lane.TrackEnabled = track?.Enabled ?? true;
            lane.SnapPoints = _snaps;
            if (!_feeds.TryGetValue(lane, out var last)) _feeds[lane] = last = new();
            if (last.Fed && ReferenceEquals(last.Track, track)
                && last.Sources == (project?.Sources ?? default) && last.Rate == rate && last.Picks == PickVersion) continue;
            var reuse = last.Fed && last.Sources == (project?.Sources ?? default) && last.Rate == rate;
            var made = new Dictionary<Clip, LaneClip>(ReferenceEqualityComparer.Instance);
            LaneClip[] snapshot = Array.Empty<LaneClip>();
            if (track is not null && index is not null)
            {
                var clips = track.Clips;
                snapshot = new LaneClip[clips.Length];
                for (var i = 0; i < snapshot.Length; i++)
                {
                    var clip = track.Clips[i];
                    var is_picked = picked.Contains(clip.Id);
                    // The clip, its source and the project rate have not moved
                    // since this snapshot was made: only the pick state can have
                    // changed, and `with` copies every other field as-is.
                    var next = reuse && last.Made.TryGetValue(clip, out var kept)
                        ? (kept.Selected == is_picked ? kept : kept with { Selected = is_picked })
                        : ToLaneClip(index, clip, is_picked);
                    made[clip] = next;
                    snapshot[i] = next;
                }
            }
            (last.Fed, last.Track, last.Sources, last.Rate, last.Picks, last.Made)
                = (true, track, project?.Sources ?? default, rate, PickVersion, made);
            lane.Clips = snapshot;
        }
    }

    /// A clip as the lane shows it, with its source resolved: offline state,
    /// fades, key times, volume, the waveform key and the media's length.
    public static LaneClip ToLaneClip(ProjectIndex index, Clip clip, bool selected)
    {
        var project = index.Project;
        var basic = new LaneClip(clip.Id, clip.Start, clip.Length, clip.Name, ProjectQueries.KindOf(clip)) { Selected = selected };
        if (clip is CaptionClip caption) return basic with { Text = caption.Text };
        if (clip is not MediaClip m) return basic;
        var source = index.Source(m.SourceId);
        var (fadeIn, fadeOut) = ProjectRules.Fades(m);
        var lane = basic with
        {
            Offline = source is null || source.IsOffline,
            LinkId = m.LinkId,
            FadeIn = fadeIn?.Length ?? 0,
            FadeOut = fadeOut?.Length ?? 0,
            In = m.In,
            SourceLength = source is null ? null : ProjectQueries.SourceFrames(project, source),
        };
        if (clip is VideoClip video) lane = lane with { Keys = KeyTimes(video.Transform) };
        if (clip is AudioClip audio0) lane = lane with { VolumeDb = audio0.VolumeDb };
        if (clip is AudioClip && source is not null && source.ResolvedPath is { } path && !source.IsOffline)
            lane = lane with { Wave = new(path, source.Size, source.Modified) };
        return lane;
    }

    /// The distinct key times across the transform's properties, ascending, in
    /// timeline frames.
    public static long[] KeyTimes(Transform transform)
    {
        List<long>? all = null;
        foreach (var property in TransformProperties)
        {
            var animated = transform.Get(property);
            if (animated is null || animated.Keys.IsDefaultOrEmpty) continue;
            all ??= new();
            foreach (var key in animated.Keys) all.Add(key.At);
        }
        if (all is null) return Array.Empty<long>();
        all.Sort();
        var distinct = new List<long>(all.Count);
        foreach (var at in all)
        {
            if (distinct.Count == 0 || distinct[^1] != at) distinct.Add(at);
        }
        return distinct.ToArray();
    }

    public static LaneSnap[] SnapPointsOf(Project project)
    {
        var points = new List<LaneSnap>();
        var marks = project.Marks;
        foreach (var mark in new long?[] { marks.In, marks.Out, marks.LoopIn, marks.LoopOut })
            if (mark is { } t) points.Add(new(t, null));
        foreach (var (_, clip) in ProjectQueries.AllClips(project))
        {
            points.Add(new(clip.Start, clip.Id));
            points.Add(new(clip.End, clip.Id));
        }
        return points.ToArray();
    }
}
