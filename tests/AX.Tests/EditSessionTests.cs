/*
 * Checks EditSession's own rules: a project built from media, Do/Undo/Redo with the dirty flag and
 * Changed events, previewed gestures, merged steps, several media laid end to end with their
 * captions, and marks saved and reopened. Each test starts from a fresh session.
 */
namespace AX.Tests;

public class EditSessionTests
{
    /// <summary>
    /// 4 seconds at 30000/1001 fps is 119.88 frames, which the clip holds as 120.
    /// </summary>
    static readonly SourceProbe Probe = new(4, 1280, 720, new FrameRate(30000, 1001), true, true);

    static EditSession Session() => EditSession.FromVideo(Path.Combine(Path.GetTempPath(), "clip.mp4"), Probe, null, EditorTrackSet.Default, null, "Malgun Gothic");

    [Fact]
    public void A_video_becomes_a_linked_project_that_edits_undo_and_redo()
    {
        var session = Session();
        var project = session.Project;
        Assert.Equal(new SequenceSettings(1280, 720, new FrameRate(30000, 1001)), project.Sequence);
        var video = Assert.IsType<VideoClip>(Assert.Single(project.FirstTrack(TrackKind.Video)!.Clips));
        var audio = Assert.IsType<AudioClip>(Assert.Single(project.FirstTrack(TrackKind.Audio)!.Clips));
        Assert.Equal((120L, video.LinkId), (video.Length, audio.LinkId));
        Assert.NotNull(project.FirstTrack(TrackKind.Caption));
        // A session freshly made from media is not dirty.
        Assert.False(session.IsDirty);

        var changes = new List<ProjectChange>();
        // Changed is counted across Do, Undo and Redo. The failed Redo and the refused command add
        // no events, so the count stays at 3.
        session.Changed += (_, change) => changes.Add(change);
        Assert.False(session.Do(new SetVolume(audio.Id, 6)).Refused);
        Assert.True(session.IsDirty);
        Assert.True(project.Sources == session.Project.Sources);
        Assert.True(session.Undo());
        // Undo gives back the exact earlier project instance and clears the dirty flag.
        Assert.Same(project, session.Project);
        Assert.False(session.IsDirty);
        Assert.True(session.Redo());
        Assert.Equal(6, ((AudioClip)session.Project.FindClip(audio.Id)!).VolumeDb);
        Assert.False(session.Redo());
        Assert.Equal(3, changes.Count);

        Assert.NotNull(session.Do(new SetVolume(video.Id, 6)).Refusal);
        Assert.Equal(3, changes.Count);
    }

    [Fact]
    public void Gestures_preview_from_their_start_and_end_as_one_step_or_none()
    {
        var session = Session();
        var audio = session.Project.FirstTrack(TrackKind.Audio)!.Clips[0].Id;
        var start = session.Project;
        // Each preview applies to the project from the gesture's start, so the second volume
        // replaces the first instead of stacking. Cancelling restores that project and leaves no
        // undo step.
        session.BeginGesture();
        session.PreviewGesture(new SetVolume(audio, 3));
        session.PreviewGesture(new SetVolume(audio, 9));
        Assert.True(session.InGesture);
        session.FinishGesture(commit: false);
        Assert.Same(start, session.Project);
        Assert.False(session.Undo());

        session.BeginGesture();
        session.PreviewGesture(new SetVolume(audio, 3));
        session.PreviewGesture(new SetVolume(audio, 9));
        session.FinishGesture(commit: true);
        // A committed gesture becomes one step, named after its command.
        Assert.Equal("볼륨 바꿈", session.UndoName);
        Assert.True(session.Undo());
        Assert.Same(start, session.Project);
    }

    [Fact]
    public void Steps_with_one_merge_key_fold_into_one_undo()
    {
        var session = Session();
        var audio = session.Project.FirstTrack(TrackKind.Audio)!.Clips[0].Id;
        var start = session.Project;
        // The two steps with key "v" fold into one. The unkeyed step between ends the run, so the
        // later "v" step stands alone. Three undos then reach the start: 4, then 3, then the
        // merged 1 and 2.
        session.Do(new SetVolume(audio, 1) { MergeKey = "v" });
        session.Do(new SetVolume(audio, 2) { MergeKey = "v" });
        var merged = session.Project;
        session.Do(new SetVolume(audio, 3));
        session.Do(new SetVolume(audio, 4) { MergeKey = "v" });
        Assert.True(session.Undo());
        Assert.True(session.Undo());
        Assert.Same(merged, session.Project);
        Assert.True(session.Undo());
        Assert.Same(start, session.Project);
    }

    [Fact]
    public async Task Several_media_follow_one_another_with_their_captions_and_a_file_of_nothing_is_skipped()
    {
        using var folder = new TempFolder();
        var a = await TestMedia.VideoAsync(folder, "a.mp4");
        var b = await TestMedia.VideoAsync(folder, "b.mp4");
        CaptionFile.Write(CaptionFile.PathFor(b), new CaptionSet { Width = 320, Height = 240, Duration = 2, Captions = [new Caption { Start = 0.5, End = 1, Text = "안녕" }] });
        // Pick attaches any captions file found beside the media.
        VideoPick Pick(string path, SourceProbe probe) => new(path, probe, ProjectFactory.CaptionsBeside(path), probe.Profile);

        // The zero probe has neither video nor sound, so that pick is skipped with a reason and
        // the others still make a session.
        var made = EditSession.FromVideos([Pick(a, await MediaTools.ProbeSourceAsync(a)), Pick("empty.mp4", new SourceProbe(0, 0, 0, default, false, false)),
            Pick(b, await MediaTools.ProbeSourceAsync(b))], EditorTrackSet.Default, "Malgun Gothic");
        Assert.Equal("empty.mp4 · 영상도 소리도 없음", made.Skipped.Single().Reason);
        var project = made.Session!.Project;
        // b follows a at frame 60. Its caption 0.5 s in lands at 60 + 15 = 75 and lasts 15 frames.
        Assert.Equal([0L, 60L], project.FirstTrack(TrackKind.Video)!.Clips.Select(c => c.Start));
        var caption = Assert.IsType<CaptionClip>(Assert.Single(project.FirstTrack(TrackKind.Caption)!.Clips));
        Assert.Equal((75L, 15L, "안녕"), (caption.Start, caption.Length, caption.Text));
    }

    [Fact]
    public void Marks_end_after_they_start_and_survive_save_and_reopen()
    {
        using var temp = new TempFolder();
        var session = Session();
        // An In after its Out is refused, and so is a loop whose in and out are equal.
        Assert.NotNull(session.Do(new SetMarks(new ProjectMarks(In: 30, Out: 10))).Refusal);
        Assert.NotNull(session.Do(new SetMarks(new ProjectMarks(LoopIn: 50, LoopOut: 50))).Refusal);
        var marks = new ProjectMarks(10, 90, 20, 40);
        session.Do(new SetMarks(marks));
        var file = session.SaveAs(Path.Combine(temp.Path, "marks.axe"));
        // Marks are written by SaveAs and compared after Open reads the file back.
        Assert.Equal(marks, EditSession.Open(file, temp.Path, null).Project.Marks);
    }
}
