/*
 * Checks how new captions find a free slot and copy the look of the caption before them, how
 * caption commands move, retime, restyle and retext captions, and how a caption file written for
 * 1920×1080 reads back at 1280×720. Each test builds a fresh session with Session and reads the
 * caption track again through Clips after every step. An ImmutableArray taken earlier never shows
 * later edits.
 */
using System.Collections.Immutable;

namespace AX.Tests;

public class CaptionsTests
{
    static readonly FrameRate Rate = new(30, 1);

    /// <summary>
    /// The blank 1920×1080 sequence gets a 10-second source at frame 0, 300 frames at 30 fps. The
    /// caption track's id is returned because AddCaption needs it.
    /// </summary>
    static (EditSession Session, string Track) Session()
    {
        var project = ProjectFactory.Blank(new SequenceSettings(1920, 1080, Rate), EditorTrackSet.Default, "Malgun Gothic");
        project = InsertMedia.At(project, "/m/a.mp4", new SourceProbe(10, 1920, 1080, Rate, true, true), 0);
        return (EditSession.FromProject(project), project.FirstTrack(TrackKind.Caption)!.Id);
    }

    /// <summary>
    /// The null-forgiving operator relies on the blank project always having a caption track.
    /// </summary>
    static ImmutableArray<Clip> Clips(EditSession s) => s.Project.FirstTrack(TrackKind.Caption)!.Clips;

    [Fact]
    public void A_new_caption_takes_the_free_slot_and_the_look_before_it()
    {
        var (s, track) = Session();
        // On an empty track, asking at frame 30 gives start 30 and the full 90 frames. The look's
        // X of 960 is half the 1920 width.
        var (start, length) = CaptionPlacing.Slot(Clips(s), 30, 300, 90, 3);
        var look = CaptionPlacing.NewLook(Clips(s), start, 1920, 1080, 1);
        Assert.Equal((30L, 90L, 960.0, 48.0), (start, length, look.X, look.Size));
        s.Do(new AddCaption(track, start, length, "새 자막", look with { Bold = true }));
        // The string given to AddCaption is not stored as the caption's text, because the new
        // caption's Text starts empty.
        Assert.Equal("", ((CaptionClip)Clips(s)[0]).Text);
        // This second caption at 150–180 leaves a 30-frame gap after the first, which ends at 120.
        s.Do(new AddCaption(track, 150, 30, "새 자막", look));

        (start, length) = CaptionPlacing.Slot(Clips(s), 60, 300, 90, 3);
        // Frame 60 lies inside the first caption (30–120), so the slot moves to 120 and shrinks to
        // 30 frames to end where the caption at 150 starts.
        Assert.Equal((120L, 30L), (start, length));
        // The caption before frame 140 was added bold, so the new look is bold too.
        Assert.True(CaptionPlacing.NewLook(Clips(s), 140, 1920, 1080, 1).Bold);
        // A caption at 100–130 would overlap the first one (30–120).
        Assert.NotNull(s.Do(new AddCaption(track, 100, 30, "새 자막", look)).Refusal);
    }

    [Fact]
    public void Captions_nudge_between_neighbours_and_take_text_look_and_timing()
    {
        var (s, track) = Session();
        s.Do(new AddCaption(track, 0, 30, "자막", new CaptionLook()));
        s.Do(new AddCaption(track, 40, 30, "자막", new CaptionLook()));
        var first = (CaptionClip)Clips(s)[0];
        var second = (CaptionClip)Clips(s)[1];
        // Nudging the second caption by -20 from 40 stops at 30, where the first one ends. Nudging
        // the first one earlier at 0 gives null. With the flag set, only the length changes: 30 +
        // 15 = 40, and -50 floors at 3.
        Assert.Equal((30L, 30L), CaptionPlacing.Nudge(Clips(s), second, -20, false, 300, 3));
        Assert.Null(CaptionPlacing.Nudge(Clips(s), first, -5, false, 300, 3));
        Assert.Equal((0L, 40L), CaptionPlacing.Nudge(Clips(s), first, 15, true, 300, 3));
        Assert.Equal((0L, 3L), CaptionPlacing.Nudge(Clips(s), first, -50, true, 300, 3));
        // A nudge of 500 clamps so the caption ends at 300, the sequence end.
        Assert.Equal((270L, 30L), CaptionPlacing.Nudge(Clips(s), second, 500, false, 300, 3));

        s.Do(new SetCaptionText(first.Id, "첫 줄\r\n둘째 줄"));
        // CRLF line breaks are stored as LF.
        Assert.Equal("첫 줄\n둘째 줄", ((CaptionClip)Clips(s)[0]).Text);
        // A start of 20 with length 30 would run into the second caption at 40.
        Assert.NotNull(s.Do(new SetCaptionTiming(first.Id, 20, 30, "자막 옮김")).Refusal);
        s.Do(new SetCaptionTiming(first.Id, 5, 35, "자막 옮김"));
        Assert.Equal((5L, 35L), (Clips(s)[0].Start, Clips(s)[0].Length));
        s.Do(new SetCaptionLook(second.Id, second.Look with { Italic = true }, "자막 효과 바꿈"));
        Assert.True(((CaptionClip)Clips(s)[1]).Look.Italic);
    }

    [Fact]
    public void A_captions_file_reads_back_into_another_frame_size()
    {
        var (s, track) = Session();
        s.Do(new AddCaption(track, 30, 60, "자막", new CaptionLook { X = 960, Y = 1000, Size = 60 }));
        s.Do(new SetCaptionText(Clips(s)[0].Id, "안녕"));
        s.Do(new AddCaption(track, 270, 60, "자막", new CaptionLook()));
        s.Do(new SetCaptionFont("Noto Sans KR"));
        using var temp = new TempFolder();
        var path = CaptionFile.PathFor(Path.Combine(temp.Path, "a.mp4"));
        // The file is written with the source's 1920×1080 frame size and the project's caption
        // font, beside a.mp4 where CaptionsBeside looks for it.
        CaptionFile.Write(path, new CaptionSet { Width = 1920, Height = 1080, Duration = 10, Font = s.Project.CaptionFont, Captions = ProjectFactory.ToCaptions(Clips(s), Rate) });

        var set = ProjectFactory.CaptionsBeside(Path.Combine(temp.Path, "a.mp4"))!;
        Assert.Equal("Noto Sans KR", set.Font);
        // The 8 limits the set to the first 8 seconds, so the caption at 9 s is dropped. Positions
        // scale by 1280/1920 = 2/3: X 960→640, Y 1000→666.7, size 60→40.
        var clips = ProjectFactory.CaptionClipsFrom(set, Rate, 8, 1280, 720);
        var clip = Assert.Single(clips);
        Assert.Equal((30L, 60L, "안녕"), (clip.Start, clip.Length, clip.Text));
        Assert.Equal((640.0, 666.7, 40.0), (clip.Look.X, Math.Round(clip.Look.Y, 1), clip.Look.Size));
        s.Do(new ReplaceCaptions(track, clips));
        Assert.Equal(clip, Assert.Single(Clips(s)));
    }
}
