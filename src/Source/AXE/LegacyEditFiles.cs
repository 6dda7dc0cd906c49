using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EVRARO;

/// <summary>Finds files older builds wrote beside a video: its clip and layer lists, join outputs and their captions, and partial exports.</summary>
public static class LegacyEditFiles
{
    /// <summary>A join output: `<name>_join<NN>.mp4`, numbered 01 to 999.</summary>
    private static readonly Regex Join = new(@"^.+_join(?:0[1-9]|[1-9][0-9]{1,2})\.mp4$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    const string Captions = ".captions.json";

    /// <summary>Whether a file name is one an older build wrote: a join output, a video's clip or layer list, a partial export, or a join output's captions.</summary>
    public static bool IsLegacy(string name) => Join.IsMatch(name) || Beside(name, ".clips.json") || Beside(name, ".layers.json")
        || name.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase) || name.EndsWith(Captions, StringComparison.OrdinalIgnoreCase) && Join.IsMatch(name[..^Captions.Length]);

    /// <summary>Whether a name ends with the suffix and the rest is a video's name.</summary>
    private static bool Beside(string name, string suffix) => name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && MediaFolders.IsVideo(name[..^suffix.Length]);

    /// <summary>All such files under the folder, subfolders included.</summary>
    public static List<FileInfo> Find(string root)
    {
        if (!Directory.Exists(root))
        {
            return [];
        }
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
        return new DirectoryInfo(root).EnumerateFiles("*", options).Where(f => IsLegacy(f.Name)).ToList();
    }
}
