using System.IO.Compression;

namespace AX.Base;

/// <summary>Whether a package (a folder, or a .nupkg/.zip) or an installed copy holds a whole AXE: the program and the ffmpeg it runs.</summary>
public static class PackageCheck
{
    /// <summary>The exit code for <c>--check-package</c>: 0 whole; 1 nothing at <paramref name="path"/>; 2 not a readable package;
    /// 3 AXE.exe or AXE.dll missing; 4 ffmpeg.exe or ffprobe.exe missing beside them; 5 (installed) no Update.exe or current copy.</summary>
    public static Task<int> RunAsync(string path, bool installed) => Task.Run(() => Check(path, installed));

    static int Check(string path, bool installed)
    {
        try
        {
            if (installed)
            {
                // An installed copy: Update.exe in the install folder, the program in its "current" folder.
                if (!Directory.Exists(path)) return 1;
                if (!File.Exists(Path.Combine(path, "Update.exe")) || !Directory.Exists(path = Path.Combine(path, "current"))) return 5;
            }
            var files = Directory.Exists(path) ? FolderFiles(path) : File.Exists(path) ? PackedFiles(path) : null;
            if (files is null) return 1;
            // The program's folder is where AXE.exe lies (a Velopack package keeps it under lib/app/).
            if (files.Where(f => Name(f) == "axe.exe").OrderBy(f => f.Length).FirstOrDefault() is not { } exe) return 3;
            var root = exe[..^"axe.exe".Length];
            if (!files.Contains(root + "axe.dll")) return 3;
            return files.Contains(root + "ffmpeg.exe") && files.Contains(root + "ffprobe.exe") ? 0 : 4;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { return 2; }
    }

    static string Name(string file) => file[(file.LastIndexOf('/') + 1)..];

    /// <summary>The non-empty files under the folder, as lower-case relative paths with '/'.</summary>
    static HashSet<string> FolderFiles(string folder) =>
        [.. new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Where(f => f.Length > 0)
            .Select(f => Path.GetRelativePath(folder, f.FullName).Replace('\\', '/').ToLowerInvariant())];

    static HashSet<string> PackedFiles(string file)
    {
        using var zip = ZipFile.OpenRead(file);
        return [.. zip.Entries.Where(e => e.Length > 0).Select(e => e.FullName.Replace('\\', '/').ToLowerInvariant())];
    }
}
