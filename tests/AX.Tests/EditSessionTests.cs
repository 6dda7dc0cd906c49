namespace AX.Tests;

public class EditSessionTests
{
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
        Assert.False(session.IsDirty);

        var changes = new List<ProjectChange>();
        session.Changed += (_, change) => changes.Add(change);
        Assert.False(session.Do(new SetVolume(audio.Id, 6)).Refused);
        Assert.True(session.IsDirty);
        Assert.True(project.Sources == session.Project.Sources);
        Assert.True(session.Undo());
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
}
