using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EVRARO;

/// <summary>Finds the Export task's crash leftovers: partial files (`name.partial.mp4`, `name.partial.m4a`, `name.partial.graph.txt`) anywhere under the root,
/// and `.name.partial.mp4.parts` folders. The predicates take a name so IO stays in `Find`.</summary>
public static class LeftoverExports
{
    /// <summary>How long a leftover must have gone unwritten before it counts, so an export that is still running is never taken for one.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);

    public static bool IsLeftover(string name) => name.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".partial.m4a", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".partial.graph.txt", StringComparison.OrdinalIgnoreCase);

    public static bool IsPartsFolder(string name) => name.StartsWith('.') && name.EndsWith(".partial.mp4.parts", StringComparison.OrdinalIgnoreCase);

    public static List<FileSystemInfo> Find(string root, DateTime now)
    {
        if (!Directory.Exists(root))
        {
            return [];
        }
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
        var found = new List<FileSystemInfo>();
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", options))
        {
            if ((entry is DirectoryInfo ? IsPartsFolder(entry.Name) : IsLeftover(entry.Name)) && now - entry.LastWriteTimeUtc >= Fresh && !found.Any(f => f is DirectoryInfo && MediaFolders.IsInside(f.FullName, entry.FullName)))
            {
                found.Add(entry);
            }
        }
        found.RemoveAll(f => f is FileInfo && found.Any(d => d is DirectoryInfo && MediaFolders.IsInside(d.FullName, f.FullName)));
        return found;
    }

    public static long SizeOf(FileSystemInfo item)
    {
        try
        {
            return item switch
            {
                FileInfo f => f.Length,
                DirectoryInfo d => d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length),
                _ => 0,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
