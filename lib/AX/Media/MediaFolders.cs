namespace AX.Media;

/// <summary>Which files the editor treats as videos, pictures and projects, and how folders nest.</summary>
public static class MediaFolders
{
    static readonly string[] Videos = [".mp4", ".mkv", ".mov"];
    static readonly string[] Images = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    static bool Has(string path, string[] extensions) => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static bool IsVideo(string path) => Has(path, Videos);
    public static bool IsImage(string path) => Has(path, Images);
    public static bool IsProject(string path) => string.Equals(Path.GetExtension(path), ".axe", StringComparison.OrdinalIgnoreCase);
    public static bool IsEditable(string path) => IsVideo(path) || IsImage(path) || IsProject(path);

    /// <summary>Whether the path is the folder or anything under it (names compared as Windows does).</summary>
    public static bool IsInside(string folder, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && (full.Length == root.Length || Path.EndsInDirectorySeparator(root) || full[root.Length] is '\\' or '/');
    }

    /// <summary>The folders a browser shows under a folder, by name: no hidden or app folders; none when unreadable.</summary>
    public static IEnumerable<DirectoryInfo> Subfolders(string folder)
    {
        try
        {
            return new DirectoryInfo(folder).EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System })
                .Where(d => !d.Name.StartsWith('.')).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }
}

/// <summary>Files the tools write while they work, never shown as media.</summary>
public static class WorkFiles
{
    public static bool IsWorkFile(string name) => name.StartsWith('.') || name.Contains(".partial.", StringComparison.OrdinalIgnoreCase);
}
