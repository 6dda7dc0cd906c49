/*
 * Round-trips projects through EditSession save and open. A saved project stores source paths
 * relative to the project file. Reopening searches a given folder for a moved source and leaves
 * one it cannot find offline. An unreadable file is refused with a ProjectFileException pointing
 * to the previous version, which opens instead.
 */
namespace AX.Tests;

public class ProjectFileTests
{
    /// <summary>
    /// A 320×240, 30 fps probe whose audio flag the caller chooses.
    /// </summary>
    static SourceProbe Probe(bool audio = true) => new(2, 320, 240, new FrameRate(30, 1), true, audio);

    [Fact]
    public void Save_reopen_finds_a_moved_source_and_leaves_a_missing_one_offline()
    {
        using var temp = new TempFolder();
        var moved = temp.File("media/a.mp4");
        var missing = temp.File("media/b.mp4");
        var project = ProjectFactory.Blank(new SequenceSettings(320, 240, new FrameRate(30, 1)), EditorTrackSet.Default, "Malgun Gothic");
        // b.mp4 is probed without audio.
        project = InsertMedia.Append(InsertMedia.Append(project, moved, Probe()), missing, Probe(false));
        project = InsertMedia.Append(project, temp.File("media/tone.m4a"), new(2, 0, 0, default, false, true));   // a sound alone has no frame rate
        var session = EditSession.FromProject(project);
        var file = session.SaveAs(Path.Combine(Directory.CreateDirectory(Path.Combine(temp.Path, "projects")).FullName, "edit.axe"));
        Assert.False(session.IsDirty);
        // From the projects folder the source is written one level up, into media.
        Assert.Contains("../media/a.mp4".Replace('/', Path.DirectorySeparatorChar), File.ReadAllText(file));

        var output = Directory.CreateDirectory(Path.Combine(temp.Path, "out", "day")).FullName;
        File.Move(moved, Path.Combine(output, "a.mp4"));
        File.Delete(missing);
        // a.mp4 now sits in out/day and b.mp4 is gone; Open is told to search out, so the moved
        // file is found in its subfolder.
        var reopened = EditSession.Open(file, Path.Combine(temp.Path, "out"), null);

        var sources = reopened.Project.Sources;
        Assert.Equal(Path.Combine(output, "a.mp4"), sources.Single(s => s.Name == "a.mp4").ResolvedPath);
        Assert.True(sources.Single(s => s.Name == "b.mp4").IsOffline);
        Assert.False(sources.Single(s => s.Name == "tone.m4a").IsOffline);
        Assert.Single(reopened.Notices);
        // Clip counts per track survive the round trip.
        Assert.Equal(project.Tracks.Select(t => t.Clips.Length), reopened.Project.Tracks.Select(t => t.Clips.Length));
        var link = reopened.Project.AllClips().Select(h => h.Clip).OfType<MediaClip>().First().LinkId;
        // Exactly two clips share the first media clip's LinkId after reopening.
        Assert.Equal(2, reopened.Project.AllClips().Count(h => h.Clip is MediaClip m && m.LinkId == link));
        // Across the whole timeline, b.mp4 is the only offline source.
        Assert.Single(reopened.Project.OfflineSources(0, long.MaxValue, false));
    }

    [Fact]
    public void An_unreadable_file_is_refused_with_its_previous_version_which_opens()
    {
        using var temp = new TempFolder();
        // 30000/1001 checks that a fractional rate comes back as the same numerator and
        // denominator.
        var project = ProjectFactory.Blank(new SequenceSettings(640, 360, new FrameRate(30000, 1001)), EditorTrackSet.Default, "Malgun Gothic");
        var session = EditSession.FromProject(project);
        var file = session.SaveAs(Path.Combine(temp.Path, "edit.axe"));
        // A file that does not exist is refused with the same exception type.
        Assert.Throws<ProjectFileException>(() => EditSession.Open(Path.Combine(temp.Path, "none.axe"), temp.Path, null));
        // A second save over the same path leaves a previous version for PreviousOf to name.
        session.SaveAs(file);
        File.WriteAllText(file, "{ not json");

        var refused = Assert.Throws<ProjectFileException>(() => EditSession.Open(file, temp.Path, null));
        Assert.Equal(ProjectFile.PreviousOf(file), refused.PreviousPath);
        // The previous version opens under the broken file's own path and is marked dirty.
        var previous = EditSession.OpenPrevious(file, temp.Path, null);
        Assert.Equal(file, previous.FilePath);
        Assert.True(previous.IsDirty);
        Assert.Equal(new FrameRate(30000, 1001), previous.Project.Sequence.FrameRate);
        Assert.Equal(project.Tracks.Select(t => (t.Kind, t.Name)), previous.Project.Tracks.Select(t => (t.Kind, t.Name)));
    }
}
