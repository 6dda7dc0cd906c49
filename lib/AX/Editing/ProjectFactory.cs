using System.Collections.Immutable;

namespace AX.Editing;

/// <summary>New projects and the captions that go in and out of them.</summary>
public static class ProjectFactory
{
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>An empty project: the blank tracks the user keeps, by kind.</summary>
    public static Project Blank(SequenceSettings sequence, EditorTrackSet tracks, string font)
    {
        var clean = tracks.Clean();
        var all = TrackKinds.All.SelectMany(kind => clean.Names(kind).Select(name => new Track(NewId(), kind, name, true, [])));
        return new Project(sequence, [.. all], []) { CaptionFont = font };
    }

    /// <summary>The captions file beside a video, when there is one that reads.</summary>
    public static CaptionSet? CaptionsBeside(string video)
    {
        try { return File.Exists(CaptionFile.PathFor(video)) ? CaptionFile.Read(CaptionFile.PathFor(video)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>A caption track's clips as the file keeps them, in seconds.</summary>
    public static List<Caption> ToCaptions(IEnumerable<Clip> clips, FrameRate rate) =>
        [.. clips.OfType<CaptionClip>().Select(c => new Caption { Start = rate.ToSeconds(c.Start), End = rate.ToSeconds(c.End), Text = c.Text, Look = c.Look })];

    /// <summary>A file's captions as clips within <paramref name="duration"/> seconds; a set placed for another frame size is
    /// moved and sized to this one.</summary>
    public static ImmutableArray<CaptionClip> CaptionClipsFrom(CaptionSet set, FrameRate rate, double duration, int width, int height)
    {
        var scale = set.Width > 0 && set.Height > 0 ? Math.Min((double)width / set.Width, (double)height / set.Height) : 1;
        var (dx, dy) = set.Width > 0 && set.Height > 0 ? ((width - set.Width * scale) / 2, (height - set.Height * scale) / 2) : (0, 0);
        var end = rate.RoundFrames(duration);
        var clips = ImmutableArray.CreateBuilder<CaptionClip>();
        foreach (var caption in set.Captions.OrderBy(c => c.Start))
        {
            var start = Math.Max(0, rate.RoundFrames(caption.Start));
            var stop = Math.Min(end, rate.RoundFrames(caption.End));
            if (stop <= start || (clips.Count > 0 && start < clips[^1].End)) continue;
            var look = (caption.Look ?? new CaptionLook()) with { };
            if (scale != 1 || dx != 0 || dy != 0)
                look = look with { X = look.X * scale + dx, Y = look.Y * scale + dy, Size = Math.Clamp(look.Size * scale, 8, 400) };
            clips.Add(new CaptionClip(NewId(), "자막", start, stop - start, caption.Text ?? "", look));
        }
        return clips.ToImmutable();
    }
}
