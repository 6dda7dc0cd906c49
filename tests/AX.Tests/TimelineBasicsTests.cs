/*
 * Pins down timeline arithmetic with small examples that can be traced by hand. It covers snapping
 * dragged edges to nearby marks, choosing the divisor that scales down the preview, and converting
 * frames to seconds and back at an NTSC rate. It also covers finding stale export leftovers and
 * old edit files in a folder.
 */
using EVRARO;

namespace AX.Tests;

public class TimelineBasicsTests
{
    [Fact]
    public void Snap_takes_the_nearest_edge_within_reach()
    {
        // Edges 100 and 200 dragged by 10: 210 is 2 frames from 212, 110 is 5 from 115.
        var result = Snapping.Snap(10, [100, 200], [115, 212], pixelsPerFrame: 2);
        Assert.Equal(new SnapResult(12, 212), result);
        // The dragged edge 110 lies 30 frames from 140, out of reach, so the offset stays 10 and
        // no mark is reported; an empty mark set gives the same result.
        Assert.Equal(new SnapResult(10, null), Snapping.Snap(10, [100], [140], pixelsPerFrame: 2));
        Assert.Equal(new SnapResult(10, null), Snapping.Snap(10, [100], SnapMarks.Empty, pixelsPerFrame: 2));
        // At one pixel per frame, 138 is 2 frames from 140 and far from 100, so it snaps to 140
        // and reports that mark through out.
        Assert.Equal(140, Snapping.SnapValue(138, [140, 100], 1, out var at));
        Assert.Equal(140, at);
    }

    [Fact]
    public void Preview_divisor_covers_the_shown_width_or_takes_the_fixed_choice()
    {
        // Of a 1920 width, a divisor of 3 leaves 640, which still covers 600, while 4 would leave
        // only 480; for 1500, even 2 leaves only 960, so full size is kept.
        Assert.Equal(3, PreviewResolutions.DivisorFor(PreviewResolutions.Auto, 1920, 600));
        Assert.Equal(1, PreviewResolutions.DivisorFor(PreviewResolutions.Auto, 1920, 1500));
        Assert.Equal(3, PreviewResolutions.DivisorFor(PreviewResolutions.Auto, 3840, 0));
        // A named choice ignores the shown width.
        Assert.Equal(4, PreviewResolutions.DivisorFor("quarter", 1920, 1920));
        Assert.Equal((480, 480), PreviewResolutions.CanvasFor(1920, 200, 4));
    }

    [Fact]
    public void Frame_rate_round_trips_frames_at_ntsc()
    {
        // 30000/1001 is about 29.97 fps, so whole frames map to seconds that floating point cannot
        // hold exactly.
        var rate = new FrameRate(30000, 1001);
        for (long frame = 0; frame < 200_000; frame += 997)
        {
            // Stepping by 997 samples frames up to 200,000, checking that rounding error never
            // moves a frame either way.
            Assert.Equal(frame, rate.FloorFrames(rate.ToSeconds(frame)));
            Assert.Equal(frame, rate.RoundFrames(rate.ToSeconds(frame)));
        }
        // One second holds about 29.97 frames, so flooring gives 29 and rounding gives 30.
        Assert.Equal(29, rate.FloorFrames(1.0));
        Assert.Equal(30, rate.RoundFrames(1.0));
    }

    [Fact]
    public void Cleanup_finds_old_leftovers_and_legacy_files()
    {
        using var temp = new TempFolder();
        var old = DateTime.UtcNow - TimeSpan.FromHours(1);
        File.SetLastWriteTimeUtc(temp.File("a.partial.mp4"), old);
        temp.File("fresh.partial.m4a");
        var parts = Directory.CreateDirectory(Path.Combine(temp.Path, "sub", ".b.partial.mp4.parts"));
        File.SetLastWriteTimeUtc(temp.File("sub/.b.partial.mp4.parts/a.partial.m4a"), old);
        // The folder's time is set after the file inside is written, because creating that file
        // updates the folder's write time and would make it look fresh.
        Directory.SetLastWriteTimeUtc(parts.FullName, old);
        temp.File("clip.mp4");
        temp.File("clip.mp4.clips.json");
        temp.File("x_join02.mp4");
        temp.File("x_join02.mp4.captions.json");
        temp.File("notes.clips.json");

        var found = LeftoverExports.Find(temp.Path, DateTime.UtcNow).Select(f => f.Name).Order().ToArray();
        // Only old items count, so fresh.partial.m4a is skipped, and the .parts folder is found as
        // one item without its inner file.
        Assert.Equal([".b.partial.mp4.parts", "a.partial.mp4"], found);
        var legacy = LegacyEditFiles.Find(temp.Path).Select(f => f.Name).Order().ToArray();
        // The expected set holds clip.mp4.clips.json but not clip.mp4, both x_join02 files and
        // a.partial.mp4, and it leaves out notes.clips.json.
        Assert.Equal(["a.partial.mp4", "clip.mp4.clips.json", "x_join02.mp4", "x_join02.mp4.captions.json"], legacy);
    }
}
