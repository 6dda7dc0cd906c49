using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AX.Editing;

/// <summary>A project read from a file: sources found where they were, moved ones found again, the rest offline.</summary>
public sealed record ProjectLoad(Project Project, ImmutableArray<string> Notices);

/// <summary>A project file that cannot be read; <see cref="PreviousPath"/> is the version a save kept, when there is one.</summary>
public sealed class ProjectFileException(string message, string? previousPath, Exception? inner = null) : IOException(message, inner)
{
    public string? PreviousPath { get; } = previousPath;
}

/// <summary>The .axe format: the project as JSON, source paths relative to the file where they can be.</summary>
public static class ProjectFile
{
    public const int Version = 1;

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    sealed record Document(int Version, Project Project);

    public static string Serialize(Project project) => JsonSerializer.Serialize(new Document(Version, project), Options);

    public static Project Deserialize(string text) =>
        JsonSerializer.Deserialize<Document>(text, Options)?.Project ?? throw new JsonException("프로젝트가 비어 있습니다");

    /// <summary>The project as a file at <paramref name="path"/> stores it: source paths relative to its folder where they are on the same drive.</summary>
    public static Project ToStored(Project project, string path)
    {
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
        return project with
        {
            Sources = [.. project.Sources.Select(s => s with { Path = Stored(s.ResolvedPath ?? s.Path, folder) })],
        };
    }

    static string Stored(string path, string folder)
    {
        if (!System.IO.Path.IsPathFullyQualified(path)) return path;
        var relative = System.IO.Path.GetRelativePath(folder, path);
        return System.IO.Path.IsPathFullyQualified(relative) ? path : relative;
    }

    /// <summary>Reads a project file's text: each source where it was, else beside the project, else in the output folder
    /// (sub-folders too); the rest stay offline.</summary>
    public static ProjectLoad Read(string text, string path, string outputFolder)
    {
        Project project;
        try { project = Deserialize(text); }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            var previous = PreviousOf(path);
            throw new ProjectFileException("프로젝트 파일을 읽을 수 없습니다 · " + e.Message, File.Exists(previous) ? previous : null, e);
        }
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
        var notices = ImmutableArray.CreateBuilder<string>();
        var sources = project.Sources.Select(source =>
        {
            var expected = SourcePaths.Expected(source, folder);
            if (expected is not null && File.Exists(expected)) return source with { ResolvedPath = expected };
            var found = Find(source.Name, folder, outputFolder);
            if (found is null) return source with { ResolvedPath = null };
            notices.Add("옮겨진 원본을 찾았습니다 · " + found);
            return source with { Path = found, ResolvedPath = found };
        });
        return new ProjectLoad(project with { Sources = [.. sources] }, notices.ToImmutable());
    }

    static string? Find(string name, string folder, string outputFolder)
    {
        if (name.Length == 0) return null;
        var beside = System.IO.Path.Combine(folder, name);
        if (File.Exists(beside)) return beside;
        if (!Directory.Exists(outputFolder)) return null;
        try
        {
            return Directory.EnumerateFiles(outputFolder, name, new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 6 })
                .FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Where a save keeps the version it replaces.</summary>
    public static string PreviousOf(string path) => path + ".previous";

    /// <summary>Writes the project to the file: through a temporary file, the old file kept as the previous version.</summary>
    public static void Write(Project project, string path)
    {
        var text = Serialize(ToStored(project, path));
        var temp = path + ".tmp";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
        if (File.Exists(path)) File.Copy(path, PreviousOf(path), true);
        File.Move(temp, path, true);
    }
}

public static class SourcePaths
{
    /// <summary>Where a source should be: its stored path, read against the project's folder when relative.</summary>
    public static string? Expected(MediaSource source, string? folder)
    {
        if (string.IsNullOrEmpty(source.Path)) return null;
        if (System.IO.Path.IsPathFullyQualified(source.Path)) return source.Path;
        return folder is null ? null : System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, source.Path));
    }
}
