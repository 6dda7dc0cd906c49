namespace EVRARO;

/// <summary>What the media panel asks of the window it sits in: what is open, opening and appending, and holding, letting go
/// of and following the files it moves, copies and deletes.</summary>
public interface IMediaHost
{
    bool HasProject { get; }
    /// <summary>The project file and the video on show; either may be null.</summary>
    IEnumerable<string> OpenPaths { get; }
    bool IsShowing(string path);
    void Status(string text);
    /// <summary>A listing of the output folder has landed.</summary>
    void MediaListed();
    /// <summary>The output folder has a new path (the panel renamed it).</summary>
    void OutputFolderMoved();
    void RootFolderRenamed(string from, string to);
    Task OpenAsync(string path);
    Task AppendAsync(string path);
    Task NewProjectAsync(IReadOnlyList<string> paths);
    /// <summary>Asks for files to bring in from elsewhere.</summary>
    void Import();
    /// <summary>Runs the task, reporting its failure under <paramref name="failure"/>.</summary>
    void Run(Task task, string failure);
    FileMoveHold BeforeFileMove(string from, bool isFolder);
    void AfterFileMove(FileMoveHold hold, string from, string to, bool isFolder, bool moved);
    void FileMoved(string from, string to, bool isFolder);
    void FileCopied(string from, string to);
    FileUse UseOf(string path, bool isFolder);
    /// <summary>Lets go of the file (preview, waveform) before it goes.</summary>
    void LetGo(string path);
    void AfterDelete(FileUse use, bool gone);
    /// <summary>Closes the item if it is the one open, asking first when it has unsaved changes; false when the answer was no.</summary>
    bool CloseIfOpen(string path);
    void ShowDragGhost(ClipItem clip);
    void FollowDragGhost();
    void HideDragGhost();
}

/// <summary>What a drag over a folder would do there.</summary>
public enum BinDrop { None, Move, Copy }

/// <summary>The files a drop brings that the editor can take.</summary>
public readonly record struct MediaDrop(IReadOnlyList<string> Paths);
