using System.IO;

namespace EVRARO;

/// <summary>What the media browser looks like right now: a folder, how deep to look, the app
/// files to leave out and the files it already knows by path.</summary>
public sealed record ScanRequest(int Version, string Folder, bool Deep, string Root,
    HashSet<string> Hidden, List<string> Imported, bool Projects = true, IReadOnlyCollection<string>? Kinds = null);

/// <summary>What a scan found: the shown clips, the imported files that still exist and those that
/// are gone, the project files (null when not asked for) and how many clips were left out.</summary>
public sealed record RecentScan(List<ClipItem> Clips, List<(string, ClipItem)> Imported, HashSet<string> Missing,
    List<FileInfo>? Projects, int More = 0);

/// <summary>
/// Reads the browsed folder for clips. Takes a prepared copy of what the page knows and hands back
/// clips in newest-first order, at most <see cref="MediaScan.Shown"/> of them.
/// </summary>
public static class MediaScan
{
    /// <summary>How many clips a scan hands back at most; the rest are only counted.</summary>
    public const int Shown = 5000;

    public static IEnumerable<FileInfo> Clips(string folder, bool deep, bool projects, HashSet<string> hidden)
    {
        EnumerationOptions options = new() { RecurseSubdirectories = deep, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System };
        return new DirectoryInfo(folder).EnumerateFiles("*", options).Where(f =>
            (MediaFolders.IsVideo(f.Name) || MediaFolders.IsImage(f.Name) || (projects && MediaFolders.IsProject(f.Name)))
            && !WorkFiles.IsWorkFile(f.Name)
            && !hidden.Contains(f.FullName)
            && !LeftoverExports.IsPartsFolder(f.Directory?.Name ?? ""));
    }

    /// <summary>Whether a file passes the kind filter. Null shows everything.</summary>
    public static bool KindShown(string name, IReadOnlyCollection<string>? kinds)
        => kinds == null || kinds.Contains(MediaFolders.IsImage(name) ? "image" : "video");

    public static RecentScan Read(ScanRequest request)
    {
        bool Readable(Exception x) => x is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException;
        string folder = request.Folder, root = request.Root;
        List<FileInfo> all;
        try { all = Clips(folder, request.Deep, true, request.Hidden).ToList(); }
        catch (Exception ex) when (Readable(ex)) { all = []; }

        // The kind filter decides what is shown and how many are in the list, so it is
        // applied before taking the shown slice and before counting what was left out.
        List<FileInfo> files = all.Where(f => KindShown(f.Name, request.Kinds)).ToList();
        List<ClipItem> clips = files.OrderByDescending(f => f.LastWriteTimeUtc).Take(Shown)
            .Select(f => new ClipItem(f)).ToList();

        // Projects where the folder is. The root folder's own project files are
        // already in the listing; only subfolder scopes pay for a second pass.
        List<FileInfo>? projects;
        if (request.Deep && string.Equals(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            projects = all.Where(f => MediaFolders.IsProject(f.Name)).ToList();
        else if (!request.Projects)
            projects = null;
        else
            try { projects = Clips(root, true, true, request.Hidden).Where(f => MediaFolders.IsProject(f.Name)).ToList(); }
            catch (Exception ex) when (Readable(ex)) { projects = []; }

        List<(string Path, ClipItem Item)> imported = [];
        HashSet<string> missing = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in request.Imported)
        {
            try
            {
                FileInfo f = new(path);
                if (f.Exists) imported.Add((path, new ClipItem(f)));
                else missing.Add(path);
            }
            catch (Exception ex) when (Readable(ex)) { missing.Add(path); }
        }

        return new RecentScan(clips, imported, missing, projects, files.Count - clips.Count);
    }
}
