using AX.Media;

namespace AX.Base;

/// <summary>How a folder move went: whether anything moved, where each moved top-level entry went (old name → name in the new folder), and a line for the user.</summary>
public sealed record StorageMoveResult(bool Moved, IReadOnlyDictionary<string, string>? Outcome, string? Note);

/// <summary>Moves a storage folder's contents into a new folder; a name already taken there gets a " (2)" suffix.</summary>
public static class StorageMover
{
    public static StorageMoveResult Move(string from, string to)
    {
        from = Path.GetFullPath(from);
        to = Path.GetFullPath(to);
        if (PathCompare.Same(from, to) || !Directory.Exists(from)) return new(false, null, null);
        Directory.CreateDirectory(to);
        var moved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var left = 0;
        foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos().ToList())
        {
            if (MediaFolders.IsInside(entry.FullName, to)) continue;   // the new folder itself lies in the old one
            var name = FreeName(to, entry.Name, entry is DirectoryInfo);
            try
            {
                if (entry is DirectoryInfo folder) MoveFolder(folder.FullName, Path.Combine(to, name));
                else File.Move(entry.FullName, Path.Combine(to, name));
                moved[entry.Name] = name;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left++; }
        }
        if (moved.Count == 0 && left == 0) return new(false, null, null);
        var renamed = moved.Count(p => p.Key != p.Value);
        var note = $"{moved.Count}개 항목을 새 폴더로 옮겼습니다"
            + (renamed > 0 ? $" · 이름이 겹친 {renamed}개는 새 이름으로" : "")
            + (left > 0 ? $" · {left}개는 옮기지 못해 그 자리에 남았습니다" : "");
        return new(moved.Count > 0, moved, note);
    }

    /// <summary>Where <paramref name="path"/> is after a move from <paramref name="from"/> to <paramref name="to"/>; unchanged when it was not moved.</summary>
    public static string Follow(string path, string from, string to, IReadOnlyDictionary<string, string>? outcome)
    {
        if (outcome is null || !MediaFolders.IsInside(from, path) || PathCompare.Same(from, path)) return path;
        var relative = Path.GetRelativePath(Path.GetFullPath(from), Path.GetFullPath(path));
        var cut = relative.IndexOfAny(['\\', '/']);
        var top = cut < 0 ? relative : relative[..cut];
        return outcome.TryGetValue(top, out var name)
            ? Path.Join(Path.GetFullPath(to), name, cut < 0 ? "" : relative[(cut + 1)..]).TrimEnd('\\', '/')
            : path;
    }

    /// <summary>The name itself when free in <paramref name="folder"/>, else "name (2).ext", "name (3).ext", ….</summary>
    static string FreeName(string folder, string name, bool isFolder)
    {
        bool Taken(string n) => Path.Exists(Path.Combine(folder, n));
        if (!Taken(name)) return name;
        var stem = isFolder ? name : Path.GetFileNameWithoutExtension(name);
        var extension = isFolder ? "" : Path.GetExtension(name);
        var n = 2;
        while (Taken($"{stem} ({n}){extension}")) n++;
        return $"{stem} ({n}){extension}";
    }

    /// <summary>Moves a folder; across drives, entry by entry.</summary>
    static void MoveFolder(string from, string to)
    {
        try { Directory.Move(from, to); return; }
        catch (IOException) when (!Path.Exists(to)) { }
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Move(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var sub in Directory.GetDirectories(from)) MoveFolder(sub, Path.Combine(to, Path.GetFileName(sub)));
        Directory.Delete(from);
    }
}
