using System.Collections.Immutable;

namespace AX.Editing;

/// <summary>A blank caption on a caption track, its text typed afterwards; refused where another caption is.</summary>
public sealed record AddCaption(string TrackId, long Start, long Length, string ClipName, CaptionLook Look) : EditCommand("자막 넣음")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindTrack(TrackId) is not { Kind: TrackKind.Caption } track) return new(project, "자막 트랙이 없습니다");
        var clip = new CaptionClip(ProjectFactory.NewId(), ClipName, Start, Length, "", Look);
        return Edits.Checked(project, project with { Tracks = project.Tracks.Replace(track, track with { Clips = [.. track.Clips.Append(clip).OrderBy(c => c.Start)] }) });
    }
}

public sealed record DeleteCaption(string ClipId) : EditCommand("자막 지움")
{
    public override EditResult Apply(Project project) => project.FindClip(ClipId) is CaptionClip
        ? Edits.Done(Edits.Map(project, c => c.Id == ClipId ? null : c))
        : new(project, "자막을 찾을 수 없습니다");
}

public sealed record SetCaptionText(string ClipId, string Text) : EditCommand("자막 글 고침")
{
    public override EditResult Apply(Project project) => Edits.Change<CaptionClip>(project, ClipId, "자막을 찾을 수 없습니다",
        c => c with { Text = (Text ?? "").ReplaceLineEndings("\n") });
}

public sealed record SetCaptionLook(string ClipId, CaptionLook Look, string Name) : EditCommand(Name)
{
    public override EditResult Apply(Project project) => Edits.Change<CaptionClip>(project, ClipId, "자막을 찾을 수 없습니다", c => c with { Look = Look });
}

/// <summary>A caption's start and length; refused where it would overlap another caption.</summary>
public sealed record SetCaptionTiming(string ClipId, long Start, long Length, string Name) : EditCommand(Name)
{
    public override EditResult Apply(Project project)
    {
        var result = Edits.Change<CaptionClip>(project, ClipId, "자막을 찾을 수 없습니다", c => c with { Start = Start, Length = Length });
        return result.Refused ? result : Edits.Checked(project, result.Project);
    }
}

/// <summary>A caption track's captions all replaced, as when a captions file is loaded.</summary>
public sealed record ReplaceCaptions(string TrackId, ImmutableArray<CaptionClip> Clips) : EditCommand("자막 불러옴")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindTrack(TrackId) is not { Kind: TrackKind.Caption } track) return new(project, "자막 트랙이 없습니다");
        return Edits.Checked(project, project with { Tracks = project.Tracks.Replace(track, track with { Clips = [.. Clips.OrderBy(c => c.Start)] }) });
    }
}

/// <summary>The face every caption of the project is drawn in.</summary>
public sealed record SetCaptionFont(string Font) : EditCommand("자막 글꼴 바꿈")
{
    public override EditResult Apply(Project project) => string.IsNullOrWhiteSpace(Font) ? new(project, "글꼴 이름이 비었습니다")
        : Edits.Done(Font == project.CaptionFont ? project : project with { CaptionFont = Font });
}

/// <summary>Where a new caption goes and how it looks, and where a nudge moves one: always between the captions beside it.</summary>
public static class CaptionPlacing
{
    /// <summary>A slot from the playhead (or the end of the caption under it) up to <paramref name="estimate"/> frames long,
    /// short of the next caption and the timeline's end, but never under <paramref name="minLength"/>.</summary>
    public static (long Start, long Length) Slot(IEnumerable<Clip> clips, long playhead, long timelineEnd, long estimate, long minLength)
    {
        var sorted = clips.OrderBy(c => c.Start).ToList();
        var start = Math.Max(0, playhead);
        foreach (var clip in sorted)
            if (clip.Start <= start && start < clip.End) start = clip.End;
        var next = sorted.Where(c => c.Start >= start).Select(c => c.Start).DefaultIfEmpty(long.MaxValue).Min();
        return (start, Math.Max(minLength, Math.Min(estimate, Math.Min(next, timelineEnd) - start)));
    }

    /// <summary>The look of the caption before <paramref name="start"/>, or a new one centred near the bottom, its letters sized
    /// by the frame's height and the user's caption scale.</summary>
    public static CaptionLook NewLook(IEnumerable<Clip> clips, long start, int width, int height, double scale) =>
        clips.OfType<CaptionClip>().Where(c => c.Start < start).MaxBy(c => c.Start)?.Look
        ?? new CaptionLook { X = width / 2.0, Y = Math.Round(height * 0.88), Size = Math.Clamp(Math.Round(height / 22.5 * scale), 8, 400) };

    /// <summary>The caption moved by <paramref name="step"/> frames, or only its end, held between its neighbours, 0 and the
    /// timeline's end, at least <paramref name="minLength"/> long; null when it cannot move that way.</summary>
    public static (long Start, long Length)? Nudge(IEnumerable<Clip> clips, CaptionClip caption, int step, bool endOnly, long timelineEnd, long minLength)
    {
        var others = clips.Where(c => c.Id != caption.Id).ToList();
        var floor = Math.Min(caption.Start, others.Where(c => c.End <= caption.Start).Select(c => c.End).DefaultIfEmpty(0).Max());
        var ceiling = Math.Max(caption.End, Math.Min(timelineEnd, others.Where(c => c.Start >= caption.End).Select(c => c.Start).DefaultIfEmpty(long.MaxValue).Min()));
        if (endOnly)
        {
            var end = Math.Clamp(caption.End + step, Math.Min(caption.End, caption.Start + minLength), ceiling);
            return end == caption.End ? null : (caption.Start, end - caption.Start);
        }
        var start = Math.Clamp(caption.Start + step, floor, ceiling - caption.Length);
        return start == caption.Start ? null : (start, caption.Length);
    }
}

/// <summary>Captions as an export burns them in.</summary>
public static partial class CaptionBurn
{
    /// <summary>A caption with nothing to show: empty or only spaces and line breaks; it is neither shown nor saved.</summary>
    public static bool IsBlank(string? text) => string.IsNullOrWhiteSpace(text);
}
