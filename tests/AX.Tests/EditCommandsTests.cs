/*
 * Runs each edit command through an EditSession built on two linked picture-and-sound pairs, and
 * checks the resulting timeline and the refusals. Every command goes through Do. The Refused
 * helper asserts that a refused command returns a Refusal and leaves the very same project
 * instance, so a test can continue from the unchanged state. The Track, Video and Audio helpers
 * read by kind and index from the current project on each call, so a value taken before a step
 * describes the old state. The last test needs an ffmpeg on the path to draw test pictures.
 */
using System.Diagnostics;

namespace AX.Tests;

public class EditCommandsTests
{
    // 30 fps: a.mp4 (300 frames) at 0, b.mp4 (150) at 300, each linked on V1/A1.
    static EditSession Session()
    {
        var project = ProjectFactory.Blank(new SequenceSettings(1920, 1080, new FrameRate(30, 1)), EditorTrackSet.Default, "Malgun Gothic");
        project = InsertMedia.At(project, "/m/a.mp4", new SourceProbe(10, 1920, 1080, new FrameRate(30, 1), true, true), 0);
        project = InsertMedia.At(project, "/m/b.mp4", new SourceProbe(5, 1920, 1080, new FrameRate(30, 1), true, true), 300);
        return EditSession.FromProject(project);
    }

    /// <summary>
    /// The index counts only tracks of the given kind, so 1 means the second video track once one
    /// has been added.
    /// </summary>
    static Track Track(EditSession s, TrackKind kind, int index = 0) => s.Project.TrackAt(kind, index)!;
    static VideoClip Video(EditSession s, int i) => (VideoClip)Track(s, TrackKind.Video).Clips[i];
    static AudioClip Audio(EditSession s, int i) => (AudioClip)Track(s, TrackKind.Audio).Clips[i];

    /// <summary>
    /// Assert.Same checks the project reference itself, so a refused command must not produce even
    /// an equal copy.
    /// </summary>
    static void Refused(EditSession s, EditCommand command)
    {
        var before = s.Project;
        Assert.NotNull(s.Do(command).Refusal);
        Assert.Same(before, s.Project);
    }

    [Fact]
    public void Split_cuts_the_linked_pair_and_keeps_keys_on_their_picture()
    {
        var s = Session();
        var a = Video(s, 0).Id;
        // Keyframing turns on with a key at frame 0, then a zoom of 2 is keyed at frame 200. This
        // gives a ramp that the split must divide.
        s.Do(new BatchCommand("키", [new SetKeyframing(a, TransformProperty.Zoom, true, 0), new SetTransformValue(a, TransformProperty.Zoom, 2, 200)]));
        s.Do(new SplitClips(new[] { a }, 150, linked: true));
        var (left, right) = (Video(s, 0), Video(s, 1));
        Assert.Equal((0L, 150L, 150L, 150L, 150L), (left.Start, left.Length, right.Start, right.Length, right.In));
        // 1.6 at frame 120 is 120/200 of the way from 1 to 2, so the left piece keeps the original
        // ramp and timing.
        Assert.Equal(1.6, left.Transform.Zoom.Evaluate(120), 6);
        // The right piece starts 150 frames later, so its frame 25 matches the left piece's frame
        // 175.
        Assert.Equal(left.Transform.Zoom.Evaluate(175), right.Transform.Zoom.Evaluate(25), 6);
        // The split gives the right halves a new link shared by picture and sound.
        Assert.Equal(right.LinkId, Audio(s, 1).LinkId);
        Assert.NotEqual(left.LinkId, right.LinkId);

        s.Do(new SplitClips(new[] { Audio(s, 0).Id }, 60, linked: false));
        // After the linked split, the audio track holds three clips. Splitting the first one alone
        // at 60 makes four, while the video stays at three.
        Assert.Equal((4, 3), (Track(s, TrackKind.Audio).Clips.Length, Track(s, TrackKind.Video).Clips.Length));
        s.Undo();
        s.Undo();
        // Each split is one undo step, so two undos return to the two original clips.
        Assert.Equal(2, Track(s, TrackKind.Video).Clips.Length);
    }

    [Fact]
    public void Move_takes_links_along_and_refuses_an_overlap_or_a_missing_track()
    {
        var s = Session();
        var b = Video(s, 1).Id;
        // b starts at 300, so -100 would put it over a, which runs 0–300.
        Refused(s, new MoveClips(b, [b], -100, 0, true));
        // An empty selection is refused even with a valid anchor clip.
        Refused(s, new MoveClips(Video(s, 0).Id, [], -10, 0, true));
        // A track offset of 1 is refused while there is only one video track.
        Refused(s, new MoveClips(b, [b], 0, 1, true));
        // With linking on, b's sound moves with its picture from 300 to 350.
        s.Do(new MoveClips(b, [b], 50, 0, true));
        Assert.Equal((350L, 350L), (Video(s, 1).Start, Audio(s, 1).Start));

        s.Do(new AddTrack(TrackKind.Video));
        // Unlinked, only the picture moves to V2 at 250, and the sound stays at 350. Overlapping a
        // in time is allowed because a is on another track.
        s.Do(new MoveClips(b, [b], -100, 1, false));
        Assert.Equal(b, Assert.Single(Track(s, TrackKind.Video, 1).Clips).Id);
        Assert.Equal((250L, 350L), (Track(s, TrackKind.Video, 1).Clips[0].Start, Audio(s, 1).Start));
    }

    [Fact]
    public void Trim_holds_to_the_source_and_neighbours_and_slides_in_with_the_start()
    {
        var s = Session();
        var b = Video(s, 1).Id;
        // b's start at 250 would need source frames before its In of 0 and would overlap a.
        Refused(s, new TrimClip(b, true, 250, true));
        // b has 150 source frames from 300, so its end can go no further than 450.
        Refused(s, new TrimClip(b, false, 460, true));
        // a's end at 310 would pass both its 300 source frames and b's start.
        Refused(s, new TrimClip(Video(s, 0).Id, false, 310, false));
        s.Do(new TrimClip(b, true, 330, true));
        // Moving the start from 300 to 330 shortens b from 150 to 120 and slides In to 30. The
        // linked sound follows.
        Assert.Equal((330L, 120L, 30L), (Video(s, 1).Start, Video(s, 1).Length, Video(s, 1).In));
        Assert.Equal((330L, 30L), (Audio(s, 1).Start, Audio(s, 1).In));
        s.Do(new TrimClip(b, false, 400, false));
        // Unlinked, the picture ends at 400 with length 70, and the sound keeps 120.
        Assert.Equal((70L, 120L), (Video(s, 1).Length, Audio(s, 1).Length));
    }

    [Fact]
    public void Ripple_delete_pulls_every_track_back_unless_a_clip_lies_across_the_gap()
    {
        var s = Session();
        var a = Video(s, 0).Id;
        var caption = Track(s, TrackKind.Caption).Id;
        s.Do(new AddCaption(caption, 280, 40, "자막", new CaptionLook()));
        // Deleting a would pull everything back 300 frames, and a caption at 280–320 lies across
        // that gap.
        Refused(s, new RippleDelete([a], true));
        // The refusal added no step, so this Undo removes the crossing caption.
        s.Undo();
        s.Do(new AddCaption(caption, 320, 40, "자막", new CaptionLook()));
        s.Do(new RippleDelete([a], true));
        // b's pair moves from 300 to 0, and the caption at 320 moves to 20.
        Assert.Equal((0L, 0L, 20L), (Video(s, 0).Start, Audio(s, 0).Start, Track(s, TrackKind.Caption).Clips[0].Start));
    }

    [Fact]
    public void Paste_and_insert_go_where_the_place_is_free()
    {
        var s = Session();
        var copies = CopiedClip.Of(s.Project, [Video(s, 1).Id, Audio(s, 1).Id]);
        // At 400 the copies would overlap b, which runs 300–450.
        Refused(s, new PasteClips(copies, 400));
        s.Do(new PasteClips(copies, 450));
        Assert.Equal((450L, 450L), (Video(s, 2).Start, Audio(s, 2).Start));
        // The pasted pair gets a fresh link that both of them share, different from b's.
        Assert.True(Video(s, 2).LinkId is { } link && link == Audio(s, 2).LinkId && link != Video(s, 1).LinkId);

        var sound = new SourceProbe(2, 0, 0, new FrameRate(44100, 1), false, true);
        // The 2-second sound lasts 60 frames at the 30 fps sequence rate. At 500 it would overlap
        // the pasted sound at 450–600.
        Refused(s, new InsertClip("/m/c.wav", sound, 500));
        s.Do(new InsertClip("/m/c.wav", sound, 600));
        Assert.Equal((600L, 60L), (Audio(s, 3).Start, Audio(s, 3).Length));

        // Dropped on V2 at 0: the picture there, its sound on the first audio track free there.
        s.Do(new AddTrack(TrackKind.Video));
        s.Do(new AddTrack(TrackKind.Audio));
        s.Do(new InsertClip("/m/d.mp4", new SourceProbe(1, 1920, 1080, new FrameRate(30, 1), true, true), 0, Track(s, TrackKind.Video, 1).Id));
        Assert.Equal((0L, 0L), (Track(s, TrackKind.Video, 1).Clips.Single().Start, Track(s, TrackKind.Audio, 1).Clips.Single().Start));
    }

    [Fact]
    public void Tracks_add_up_to_eight_keep_the_first_and_take_names()
    {
        var s = Session();
        // The default audio track plus seven more makes eight, so the next AddTrack is refused.
        for (var i = 0; i < 7; i++) s.Do(new AddTrack(TrackKind.Audio));
        Refused(s, new AddTrack(TrackKind.Audio));
        // The caption track stays last after the audio tracks are added.
        Assert.Equal(TrackKind.Caption, s.Project.Tracks[^1].Kind);
        var second = Track(s, TrackKind.Audio, 1).Id;
        // Names are trimmed, and a blank name falls back to the numbered default.
        s.Do(new RenameTrack(second, "  나레이션 "));
        Assert.Equal("나레이션", s.Project.FindTrack(second)!.Name);
        s.Do(new RenameTrack(second, " "));
        Assert.Equal("Audio 2", s.Project.FindTrack(second)!.Name);
        // The first audio track cannot be removed, but a later one can.
        Refused(s, new RemoveTrack(Track(s, TrackKind.Audio).Id));
        s.Do(new RemoveTrack(second));
        Assert.Null(s.Project.FindTrack(second));
    }

    [Fact]
    public void Transform_keys_move_go_and_leave_the_value_they_held()
    {
        var s = Session();
        var a = Video(s, 0).Id;
        // 0.5 is set before keyframing. Turning keyframing on at 0 keys that value, and the next
        // call keys 1 at frame 100.
        s.Do(new SetTransformValue(a, TransformProperty.Opacity, 0.5, 10));
        s.Do(new SetKeyframing(a, TransformProperty.Opacity, true, 0));
        s.Do(new SetTransformValue(a, TransformProperty.Opacity, 1, 100));
        s.Do(new MoveKeyframe(a, TransformProperty.Opacity, 100, 50));
        Assert.Equal([0L, 50L], Video(s, 0).Transform.Opacity.Keys.Select(k => k.At));
        // The key at 100 has already moved to 50, so nothing is left to move from 100.
        Refused(s, new MoveKeyframe(a, TransformProperty.Opacity, 100, 60));
        s.Do(new SetKeyframing(a, TransformProperty.Opacity, false, 25));
        Assert.False(Video(s, 0).Transform.Opacity.IsAnimated);
        // Turning keys off at 25 keeps the value there: halfway from 0.5 at 0 to 1 at 50, which is
        // 0.75.
        Assert.Equal(0.75, Video(s, 0).Transform.Opacity.Value, 6);
        s.Do(new SetKeyframing(a, TransformProperty.Rotation, true, 5));
        s.Do(new DeleteKeyframe(a, TransformProperty.Rotation, 5));
        // A rotation track with its only key deleted no longer counts as animated.
        Assert.False(Video(s, 0).Transform.IsAnimated);
    }

    [Fact]
    public void Effects_follow_the_table_and_their_rows()
    {
        var s = Session();
        var (v, a) = (Video(s, 0).Id, Audio(s, 0).Id);
        // tone is an effect for sound, so a picture refuses it. A value for an effect not yet
        // added is refused too.
        Refused(s, new AddEffect(v, "tone"));
        Refused(s, new SetEffectValue(v, "color", "contrast", 1.5, 0));
        s.Do(new AddEffect(v, "color"));
        s.Do(new AddEffect(v, "blur"));
        s.Do(new SetEffectValue(v, "color", "contrast", 9, 0));
        var color = EffectTable.For(Video(s, 0))[0];
        var contrast = color.Rows.Single(r => r.Key == "contrast");
        // A contrast of 9 is clamped to the row's maximum of 2.
        Assert.Equal(2, ParameterEffect.ValueOf(color.EntryOf(Video(s, 0))!, contrast).Value);
        s.Do(new SetEffectKeyframing(v, "color", "brightness", true, 0));
        s.Do(new SetEffectValue(v, "color", "brightness", 0.5, 100));
        s.Do(new TrimClip(v, true, 50, false));
        // The brightness ramp runs to 0.5 at frame 100. Trimming the start to 50 slides the keys,
        // so the first row reads 0.25 at the new frame 0.
        Assert.Equal(0.25, ParameterEffect.ValueOf(color.EntryOf(Video(s, 0))!, color.Rows[0]).Evaluate(0), 6);
        // blur's sigma row refuses keyframing.
        Refused(s, new SetEffectKeyframing(v, "blur", "sigma", true, 0));
        s.Do(new RemoveEffect(v, "color"));
        Assert.Equal("blur", Assert.Single(Video(s, 0).Effects).Id);
        s.Do(new AddEffect(a, "tone"));
        s.Do(new SetEffectValue(a, "tone", "bass", -30, 0));
        // A bass of -30 is clamped to -20.
        Assert.Equal(-20, Audio(s, 0).Effects[0].Values["bass"].Value);
    }

    [Fact]
    public void Fades_never_cross_and_volume_stays_in_range()
    {
        var s = Session();
        var (v, a) = (Video(s, 0).Id, Audio(s, 0).Id);
        s.Do(new SetFade(v, FadeEdge.Out, 250));
        s.Do(new SetFade(v, FadeEdge.In, 100));
        // A 250-frame fade out on the 300-frame clip leaves only 50 frames, so the fade in is cut
        // to 50 to keep the fades from crossing.
        Assert.Equal(50, Video(s, 0).FadeIn!.Length);
        // A fade length of 0 removes the fade.
        s.Do(new SetFade(v, FadeEdge.Out, 0));
        Assert.Null(Video(s, 0).FadeOut);
        s.Do(new SetVolume(a, 30));
        // A volume of 30 dB is clamped to 24, and a picture clip refuses a volume.
        Assert.Equal(24, Audio(s, 0).VolumeDb);
        Refused(s, new SetVolume(v, 3));
    }

    [Fact]
    public void A_picture_opens_as_a_project_of_its_size()
    {
        using var temp = new TempFolder();
        foreach (var ext in new[] { "png", "jpg", "bmp", "gif", "webp" })
        {
            var path = Path.Combine(temp.Path, "p." + ext);
            // For each format, ffmpeg draws one 321×181 frame of its test source.
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=321x181", "-frames:v", "1", path]))!)
                ffmpeg.WaitForExit();
            Assert.True(InsertMedia.CanInsert(path) && InsertMedia.IsStill(path));
            var probe = InsertMedia.StillProbe(path);
            Assert.Equal((321, 181, true), (probe!.Width, probe.Height, probe.IsStill));
            var project = InsertMedia.ProjectFrom(path, probe, EditorTrackSet.Default, "Malgun Gothic");
            // The odd picture size is rounded up to an even sequence size: 322×182.
            Assert.Equal((322, 182), (project.Sequence.Width, project.Sequence.Height));
            // The still is placed as a 300-frame clip.
            Assert.Equal(300, Assert.Single(project.FirstTrack(TrackKind.Video)!.Clips).Length);
        }
        // A file that only has a picture's extension gives no probe.
        Assert.Null(InsertMedia.StillProbe(temp.File("bad.png", "not a picture")));
    }
}
