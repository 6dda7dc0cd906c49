using System.Collections.Immutable;

namespace AX.Editing;

/// <summary>Cuts the clips under a frame in two; <see cref="Linked"/> cuts their linked clips too. The right halves are
/// new clips, linked among themselves as the left ones were.</summary>
public sealed record SplitClips : EditCommand
{
    public SplitClips(IReadOnlyList<string> clipIds, long frame, bool linked) : base("클립 자름") => (ClipIds, Frame, Linked) = (clipIds, frame, linked);

    public IReadOnlyList<string> ClipIds { get; }
    public long Frame { get; }
    public bool Linked { get; }

    public override EditResult Apply(Project project)
    {
        var ids = project.WithLinks(ClipIds, Linked);
        var cut = ids.Select(project.FindClip).OfType<Clip>().Where(c => c.Start < Frame && Frame < c.End).Select(c => c.Id).ToHashSet();
        if (cut.Count == 0) return new(project, "자를 자리에 클립이 없습니다");
        var links = new Dictionary<string, string>();
        IEnumerable<Clip> Halves(Clip clip)
        {
            var left = clip with { Length = Frame - clip.Start };
            var right = Edits.StartAt(project, clip, Frame) with { Id = ProjectFactory.NewId() };
            if (left is MediaClip l && right is MediaClip r)
            {
                left = l with { FadeOut = null };
                right = r with { FadeIn = null, LinkId = r.LinkId is not { } link ? null : links.TryGetValue(link, out var made) ? made : links[link] = ProjectFactory.NewId() };
            }
            return [left, right];
        }
        return Edits.Done(Edits.Tracks(project, track => track.Clips.Any(c => cut.Contains(c.Id))
            ? track.Clips.SelectMany(c => cut.Contains(c.Id) ? Halves(c) : [c]).ToList()
            : null));
    }
}

/// <summary>Moves clips by <see cref="Delta"/> frames; the clips of <see cref="ClipId"/>'s kind also by <see cref="TrackShift"/>
/// tracks of that kind. <see cref="Linked"/> takes the linked clips along (in time). Refused where a clip would overlap.</summary>
public sealed record MoveClips(string ClipId, IReadOnlyList<string> ClipIds, long Delta, int TrackShift, bool Linked) : EditCommand("클립 옮김")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindClip(ClipId) is not { } lead) return new(project, "클립을 찾을 수 없습니다");
        if (Delta == 0 && TrackShift == 0) return Edits.Done(project);
        var ids = project.WithLinks(ClipIds.Append(ClipId), Linked);
        var kind = ProjectQueries.KindOf(lead);
        var ofKind = project.TracksOf(kind);
        var moved = new List<(string TrackId, Clip Clip)>();
        foreach (var (track, clip) in project.AllClips().Where(h => ids.Contains(h.Clip.Id)))
        {
            var target = track;
            if (TrackShift != 0 && track.Kind == kind)
            {
                var index = ofKind.IndexOf(track) + TrackShift;
                if (index < 0 || index >= ofKind.Length) return new(project, "옮겨 갈 트랙이 없습니다");
                target = ofKind[index];
            }
            moved.Add((target.Id, clip with { Start = clip.Start + Delta }));
        }
        var after = Edits.Tracks(project, track => track.Clips.Any(c => ids.Contains(c.Id)) || moved.Any(m => m.TrackId == track.Id)
            ? track.Clips.Where(c => !ids.Contains(c.Id)).Concat(moved.Where(m => m.TrackId == track.Id).Select(m => m.Clip)).ToList()
            : null);
        return Edits.Checked(project, after);
    }
}

/// <summary>Moves one edge of a clip to <see cref="NewEdge"/> (the start when <see cref="AtStart"/>); a start trim keeps the
/// picture under each frame. <see cref="Linked"/> trims the linked clips' same edge by as much. Refused past the source or a neighbour.</summary>
public sealed record TrimClip(string ClipId, bool AtStart, long NewEdge, bool Linked) : EditCommand("클립 길이 바꿈")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindClip(ClipId) is not { } clip) return new(project, "클립을 찾을 수 없습니다");
        var delta = NewEdge - (AtStart ? clip.Start : clip.End);
        if (delta == 0) return Edits.Done(project);
        var ids = project.WithLinks([ClipId], Linked);
        return Edits.Checked(project, Edits.Map(project, c => !ids.Contains(c.Id) ? c
            : AtStart ? Edits.StartAt(project, c, c.Start + delta)
            : c with { Length = c.Length + delta }));
    }
}

/// <summary>Takes clips out; <see cref="Linked"/> takes their linked clips too.</summary>
public sealed record DeleteClips(IReadOnlyList<string> ClipIds, bool Linked) : EditCommand("클립 지움")
{
    public override EditResult Apply(Project project)
    {
        var ids = project.WithLinks(ClipIds, Linked);
        return Edits.Done(Edits.Map(project, c => ids.Contains(c.Id) ? null : c));
    }
}

/// <summary>Takes clips out and pulls everything after them back over the gap, on every track. Refused when a clip left on
/// any track lies across the gap.</summary>
public sealed record RippleDelete(IReadOnlyList<string> ClipIds, bool Linked) : EditCommand("클립 지우고 당김")
{
    public override EditResult Apply(Project project)
    {
        var ids = project.WithLinks(ClipIds, Linked);
        var gaps = new List<(long Start, long End)>();
        foreach (var clip in project.AllClips().Select(h => h.Clip).Where(c => ids.Contains(c.Id)).OrderBy(c => c.Start))
            if (gaps.Count > 0 && clip.Start <= gaps[^1].End) gaps[^1] = (gaps[^1].Start, Math.Max(gaps[^1].End, clip.End));
            else gaps.Add((clip.Start, clip.End));
        if (gaps.Count == 0) return Edits.Done(project);
        foreach (var (track, clip) in project.AllClips().Where(h => !ids.Contains(h.Clip.Id)))
            if (gaps.Any(g => clip.Start < g.End && g.Start < clip.End))
                return new(project, $"{track.Name} 트랙의 클립이 빈자리에 걸쳐 있어 당길 수 없습니다");
        return Edits.Done(Edits.Map(project, c => ids.Contains(c.Id) ? null
            : gaps.Where(g => g.End <= c.Start).Sum(g => g.End - g.Start) is var by && by > 0 ? c with { Start = c.Start - by } : c));
    }
}

/// <summary>Links the picked video with the picked sounds, or unlinks the picked clips and whatever they are linked to.</summary>
public sealed record SetLink(IReadOnlyList<string> ClipIds, bool Linked) : EditCommand(Linked ? "클립 묶음" : "클립 묶음 풂")
{
    public override EditResult Apply(Project project)
    {
        var clips = ClipIds.Select(project.FindClip).OfType<MediaClip>().ToList();
        if (!Linked)
        {
            var ids = project.WithLinks(clips.Select(c => c.Id), true);
            return Edits.Done(Edits.Map(project, c => c is MediaClip { LinkId: not null } m && ids.Contains(c.Id) ? m with { LinkId = null } : c));
        }
        if (clips.OfType<VideoClip>().Count() != 1 || !clips.OfType<AudioClip>().Any()) return new(project, "영상 하나와 소리를 함께 골라야 묶을 수 있습니다");
        var link = ProjectFactory.NewId();
        var picked = clips.Select(c => c.Id).ToHashSet();
        return Edits.Done(Edits.Map(project, c => c is MediaClip m && picked.Contains(c.Id) ? m with { LinkId = link } : c));
    }
}

/// <summary>A clip on the window's clipboard: the clip as copied, the track it sat on (kind and index among that kind) and its
/// start after the first copied clip's.</summary>
public sealed record CopiedClip(Clip Clip, TrackKind Kind, int TrackIndex, long Offset)
{
    /// <summary>The named clips as copies.</summary>
    public static ImmutableArray<CopiedClip> Of(Project project, IEnumerable<string> ids)
    {
        var picked = ids.ToHashSet();
        var hits = project.AllClips().Where(h => picked.Contains(h.Clip.Id)).ToList();
        if (hits.Count == 0) return [];
        var first = hits.Min(h => h.Clip.Start);
        return [.. hits.Select(h => new CopiedClip(h.Clip, h.Track.Kind, project.TracksOf(h.Track.Kind).IndexOf(h.Track), h.Clip.Start - first))];
    }
}

/// <summary>Puts copies of the clipboard's clips at <see cref="At"/> on the tracks they came from, as new clips; pairs copied
/// together stay linked. Refused where one would overlap.</summary>
public sealed record PasteClips(ImmutableArray<CopiedClip> Clips, long At) : EditCommand("클립 붙임")
{
    public override EditResult Apply(Project project)
    {
        if (Clips.IsDefaultOrEmpty) return new(project, "붙일 클립이 없습니다");
        var links = new Dictionary<string, string>();
        var pasted = new List<(string TrackId, Clip Clip)>();
        foreach (var copy in Clips)
        {
            if (project.TrackAt(copy.Kind, copy.TrackIndex) is not { } track) return new(project, "붙일 트랙이 없습니다");
            if (copy.Clip is MediaClip { SourceId: var source } && project.FindSource(source) is null) return new(project, "원본이 프로젝트에 없어 붙일 수 없습니다");
            var clip = copy.Clip with { Id = ProjectFactory.NewId(), Start = At + copy.Offset };
            if (clip is MediaClip { LinkId: { } link } media)
                clip = media with
                {
                    LinkId = Clips.Count(c => c.Clip is MediaClip m && m.LinkId == link) < 2 ? null
                        : links.TryGetValue(link, out var made) ? made : links[link] = ProjectFactory.NewId(),
                };
            pasted.Add((track.Id, clip));
        }
        return Edits.Checked(project, Edits.Tracks(project, track => pasted.Any(p => p.TrackId == track.Id)
            ? track.Clips.Concat(pasted.Where(p => p.TrackId == track.Id).Select(p => p.Clip)).ToList()
            : null));
    }
}

/// <summary>Puts a media file on V1/A1, or the lane it is dropped on, at a frame (<see cref="InsertMedia.At"/>); refused when the place is taken.</summary>
public sealed record InsertClip(string Path, SourceProbe Probe, long At, string? TrackId = null) : EditCommand("미디어 넣음")
{
    public override EditResult Apply(Project project)
    {
        if (!Probe.HasVideo && !Probe.HasAudio) return new(project, "영상도 소리도 없는 파일입니다");
        var after = InsertMedia.At(project, Path, Probe, At, TrackId);
        if (after.AllClips().Count() == project.AllClips().Count()) return new(project, "넣을 트랙이 없습니다");
        return Edits.Checked(project, after);
    }
}

/// <summary>The in/out marks and the selection range; each range's end after its start.</summary>
public sealed record SetMarks(ProjectMarks Marks) : EditCommand("구간 표시")
{
    public override EditResult Apply(Project project)
    {
        if (new[] { Marks.In, Marks.Out, Marks.LoopIn, Marks.LoopOut }.Any(m => m < 0)) return new(project, "0 앞에는 표시할 수 없습니다");
        if (Marks is { In: { } from, Out: { } to } && to <= from) return new(project, "끝 표시는 시작 표시보다 뒤여야 합니다");
        if (Marks is { LoopIn: { } start, LoopOut: { } end } && end <= start) return new(project, "선택 구간의 끝은 시작보다 뒤여야 합니다");
        return Edits.Done(Marks == project.Marks ? project : project with { Marks = Marks });
    }
}

/// <summary>The crop region an export keeps, held inside the picture; null keeps all of it.</summary>
public sealed record SetOutputRegion(PixelRect? Region) : EditCommand("크롭 영역")
{
    public override EditResult Apply(Project project)
    {
        var region = Region;
        if (region is { } r)
        {
            var (width, height) = (project.Sequence.Width, project.Sequence.Height);
            int x = Math.Clamp(r.X, 0, width), y = Math.Clamp(r.Y, 0, height);
            int right = Math.Clamp(r.X + r.Width, x, width), bottom = Math.Clamp(r.Y + r.Height, y, height);
            if (right - x < 2 || bottom - y < 2) return new(project, "크롭 영역이 너무 작거나 화면 밖입니다");
            region = new PixelRect(x, y, right - x, bottom - y);
        }
        return Edits.Done(region == project.Output.Region ? project : project with { Output = project.Output with { Region = region } });
    }
}
