namespace AX.Editing;

/// <summary>A blank track after the last of its kind, named as a new track of that kind is; at most eight of a kind.</summary>
public sealed record AddTrack(TrackKind Kind) : EditCommand("트랙 더함")
{
    public override EditResult Apply(Project project)
    {
        var same = project.TracksOf(Kind);
        if (same.Length >= EditorTrackSet.Most) return new(project, $"트랙은 종류마다 {EditorTrackSet.Most}개까지입니다");
        var track = new Track(ProjectFactory.NewId(), Kind, EditorTrackSet.DefaultName(Kind, same.Length), true, []);
        var at = same.Length == 0 ? project.Tracks.Length : project.Tracks.IndexOf(same[^1]) + 1;
        return Edits.Done(project with { Tracks = project.Tracks.Insert(at, track) });
    }
}

/// <summary>Takes a track out with its clips; the first of each kind stays.</summary>
public sealed record RemoveTrack(string TrackId) : EditCommand("트랙 지움")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindTrack(TrackId) is not { } track) return new(project, "트랙을 찾을 수 없습니다");
        if (project.FirstTrack(track.Kind) == track) return new(project, "첫 트랙은 지울 수 없습니다");
        return Edits.Done(project with { Tracks = project.Tracks.Remove(track) });
    }
}

/// <summary>Renames a track; a blank name gives back the default one.</summary>
public sealed record RenameTrack(string TrackId, string NewName) : EditCommand("트랙 이름 바꿈")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindTrack(TrackId) is not { } track) return new(project, "트랙을 찾을 수 없습니다");
        var name = EditorTrackSet.CleanName(NewName, track.Kind, project.TracksOf(track.Kind).IndexOf(track));
        return Edits.Done(name == track.Name ? project : project with { Tracks = project.Tracks.Replace(track, track with { Name = name }) });
    }
}

/// <summary>Switches a track on or off: an off track neither plays nor exports.</summary>
public sealed record SetTrackEnabled(string TrackId, bool Enabled) : EditCommand(Enabled ? "트랙 켬" : "트랙 끔")
{
    public override EditResult Apply(Project project)
    {
        if (project.FindTrack(TrackId) is not { } track) return new(project, "트랙을 찾을 수 없습니다");
        return Edits.Done(track.Enabled == Enabled ? project : project with { Tracks = project.Tracks.Replace(track, track with { Enabled = Enabled }) });
    }
}
