using System.Collections.Immutable;
using AX.Media;

namespace AX.Editing;

/// <summary>A video picked for a new project, probed, with the captions found beside it and how it was recorded.</summary>
public sealed record VideoPick(string Path, SourceProbe Probe, CaptionSet? Captions, RecordingOptions? Options);

/// <summary>A video left out of a new project, and why.</summary>
public sealed record SkippedVideo(string Reason);

/// <summary>A new project from several videos: the session (null when none could be used) and what was left out.</summary>
public sealed record VideosOpened(EditSession? Session, ImmutableArray<SkippedVideo> Skipped);

/// <summary>The project being edited: its undo history, the gesture in progress, and the file it is saved to.</summary>
public sealed class EditSession
{
    sealed record Step(string Name, Project Before, Project After);

    readonly List<Step> _undo = [];
    readonly List<Step> _redo = [];
    Project _saved;
    Project? _gestureStart;
    EditCommand? _pending;
    string? _lastMerge;

    EditSession(Project project, string? filePath, string? firstVideo, ImmutableArray<string> notices = default)
    {
        Project = _saved = project;
        FilePath = filePath;
        FirstVideo = firstVideo;
        Notices = notices.IsDefault ? [] : notices;
    }

    public Project Project { get; private set; }

    /// <summary>The .axe file the project was opened from or last saved to; null until saved.</summary>
    public string? FilePath { get; private set; }

    /// <summary>Where Save writes: the project's file, null until there is one.</summary>
    public string? SavePath => FilePath;

    /// <summary>The video the project was made from, shown in the media panel.</summary>
    public string? FirstVideo { get; }

    /// <summary>What opening found worth telling: sources found elsewhere, files read from a previous version.</summary>
    public ImmutableArray<string> Notices { get; }

    public bool IsDirty => !ReferenceEquals(Project, _saved);
    public bool InGesture => _gestureStart is not null;
    public string? UndoName => _undo.Count > 0 ? _undo[^1].Name : null;
    public string? RedoName => _redo.Count > 0 ? _redo[^1].Name : null;

    public event EventHandler<ProjectChange>? Changed;

    public static EditSession FromProject(Project project, string? filePath = null, string? firstVideo = null) =>
        new(project, filePath, firstVideo);

    /// <summary>A new project of one video: its sequence, its picture on V1 and sound on A1 linked, the captions found beside it.</summary>
    public static EditSession FromVideo(string path, SourceProbe probe, CaptionSet? captions, EditorTrackSet tracks, RecordingOptions? options, string font) =>
        FromVideos([new VideoPick(path, probe, captions, options)], tracks, font).Session
            ?? throw new IOException("영상도 소리도 없는 파일입니다.");

    /// <summary>A new project of several videos one after another on V1/A1, in the first usable video's sequence.</summary>
    public static VideosOpened FromVideos(IReadOnlyList<VideoPick> picks, EditorTrackSet tracks, string font)
    {
        var skipped = ImmutableArray.CreateBuilder<SkippedVideo>();
        var usable = new List<VideoPick>();
        foreach (var pick in picks)
        {
            if (!pick.Probe.HasVideo && !pick.Probe.HasAudio) skipped.Add(new(System.IO.Path.GetFileName(pick.Path) + " · 영상도 소리도 없음"));
            else if (!double.IsFinite(pick.Probe.Duration) || pick.Probe.Duration <= 0) skipped.Add(new(System.IO.Path.GetFileName(pick.Path) + " · 길이 없음"));
            else usable.Add(pick);
        }
        if (usable.Count == 0) return new(null, skipped.ToImmutable());
        var first = usable.FirstOrDefault(p => p.Probe.HasVideo) ?? usable[0];
        var rate = first.Probe.FrameRate.Num > 0 ? first.Probe.FrameRate : FrameRate.Default;
        var sequence = first.Probe.HasVideo ? new SequenceSettings(first.Probe.Width, first.Probe.Height, rate) : new SequenceSettings(1920, 1080, rate);
        var project = ProjectFactory.Blank(sequence, tracks, font) with { Profile = first.Options };
        foreach (var pick in usable)
        {
            var before = project;
            project = InsertMedia.Append(project, pick.Path, pick.Probe);
            if (pick.Captions is { } set && project.FirstTrack(TrackKind.Caption) is { } captionTrack)
            {
                var offset = before.SequenceLength();
                var clips = ProjectFactory.CaptionClipsFrom(set, rate, pick.Probe.Duration, sequence.Width, sequence.Height)
                    .Select(c => c with { Start = c.Start + offset });
                project = project with { Tracks = project.Tracks.Replace(captionTrack, captionTrack with { Clips = [.. captionTrack.Clips.Concat(clips).OrderBy(c => c.Start)] }) };
            }
        }
        return new(new EditSession(project, null, usable.FirstOrDefault(p => p.Probe.HasVideo)?.Path ?? usable[0].Path), skipped.ToImmutable());
    }

    /// <summary>Opens a .axe file; its sources are looked for where they were, beside the file and in the output folder.</summary>
    public static EditSession Open(string path, string outputFolder, IProgress<string>? progress) => OpenFile(path, path, outputFolder, progress);

    /// <summary>Opens the version a save kept beside the file, as the file itself.</summary>
    public static EditSession OpenPrevious(string path, string outputFolder, IProgress<string>? progress) =>
        OpenFile(ProjectFile.PreviousOf(path), path, outputFolder, progress, "직전 판을 열었습니다 · 저장하면 이 판이 됩니다");

    static EditSession OpenFile(string read, string path, string outputFolder, IProgress<string>? progress, string? note = null)
    {
        progress?.Report(System.IO.Path.GetFileName(path));
        string text;
        try { text = File.ReadAllText(read, System.Text.Encoding.UTF8); }
        catch (FileNotFoundException) when (read == path) { throw new ProjectFileException("파일이 없습니다", null); }
        var load = ProjectFile.Read(text, path, outputFolder);
        var notices = note is null ? load.Notices : load.Notices.Insert(0, note);
        var first = load.Project.TracksOf(TrackKind.Video).SelectMany(t => t.Clips)
            .Select(c => load.Project.SourceOf(c)?.ResolvedPath).FirstOrDefault(p => p is not null);
        var session = new EditSession(load.Project, path, first, notices);
        if (note is not null) session._saved = load.Project with { };
        return session;
    }

    /// <summary>Runs an edit as one undo step (or folded into the step before when both carry the same merge key).</summary>
    public EditResult Do(EditCommand command)
    {
        if (InGesture) FinishGesture(true);
        var before = Project;
        var result = command.Apply(before);
        if (result.Refused || ReferenceEquals(result.Project, before)) return result;
        if (command.MergeKey is { } key && key == _lastMerge && _undo.Count > 0)
            _undo[^1] = _undo[^1] with { After = result.Project };
        else
            _undo.Add(new Step(command.Name, before, result.Project));
        _lastMerge = command.MergeKey;
        _redo.Clear();
        SetProject(result.Project);
        return result;
    }

    public bool Undo() => Move(_undo, _redo, true);

    public bool Redo() => Move(_redo, _undo, false);

    bool Move(List<Step> from, List<Step> to, bool back)
    {
        if (InGesture) FinishGesture(false);
        if (from.Count == 0) return false;
        var step = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(step);
        _lastMerge = null;
        SetProject(back ? step.Before : step.After);
        return true;
    }

    /// <summary>Starts a drag: each preview applies its command to the project as it was at the start.</summary>
    public void BeginGesture()
    {
        if (InGesture) FinishGesture(true);
        _gestureStart = Project;
    }

    public EditResult PreviewGesture(EditCommand command)
    {
        if (_gestureStart is not { } start) return Do(command);
        var result = command.Apply(start);
        if (!result.Refused) SetProject(result.Project);
        _pending = result.Refused ? _pending : command;
        return result;
    }

    /// <summary>Ends the drag: as one undo step, or back to where it began.</summary>
    public void FinishGesture(bool commit)
    {
        if (_gestureStart is not { } start) return;
        _gestureStart = null;
        var pending = _pending;
        _pending = null;
        if (!commit || pending is null || ReferenceEquals(Project, start))
        {
            SetProject(start);
            return;
        }
        _undo.Add(new Step(pending.Name, start, Project));
        _lastMerge = null;
        _redo.Clear();
    }

    /// <summary>Points a source at a file found elsewhere (not an undo step: the file moved, not the edit).</summary>
    public void RelocateSource(string sourceId, string path)
    {
        var source = Project.FindSource(sourceId);
        if (source is null) return;
        var moved = source with { Path = path, ResolvedPath = File.Exists(path) ? path : null };
        Project Relocated(Project p) => p.FindSource(sourceId) is { } s ? p with { Sources = p.Sources.Replace(s, moved) } : p;
        for (var i = 0; i < _undo.Count; i++) _undo[i] = _undo[i] with { Before = Relocated(_undo[i].Before), After = Relocated(_undo[i].After) };
        for (var i = 0; i < _redo.Count; i++) _redo[i] = _redo[i] with { Before = Relocated(_redo[i].Before), After = Relocated(_redo[i].After) };
        if (_gestureStart is { } start) _gestureStart = Relocated(start);
        var dirty = IsDirty;
        var before = Project;
        Project = Relocated(Project);
        if (!dirty) _saved = Project;
        Changed?.Invoke(this, new ProjectChange(before, Project));
    }

    /// <summary>Saves to the project's file; InvalidOperationException when it has none yet.</summary>
    public string Save() => FilePath is { } path ? SaveAs(path) : throw new InvalidOperationException("저장할 파일이 정해지지 않았습니다");

    /// <summary>Saves to a file (the version it replaces kept beside it) and makes it the project's file.</summary>
    public string SaveAs(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        ProjectFile.Write(Project, full);
        FilePath = full;
        _saved = Project;
        Changed?.Invoke(this, new ProjectChange(Project, Project));
        return full;
    }

    void SetProject(Project project)
    {
        var before = Project;
        Project = project;
        if (!ReferenceEquals(before, project)) Changed?.Invoke(this, new ProjectChange(before, project));
    }
}
