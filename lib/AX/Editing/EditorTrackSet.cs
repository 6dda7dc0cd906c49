using System.Collections.Immutable;

namespace AX.Editing;

/// <summary>A kind of track as menus name it.</summary>
public sealed record TrackKindInfo(TrackKind Kind, string BaseName, string Letter);

public static class TrackKinds
{
    static readonly TrackKindInfo[] Table = [new(TrackKind.Video, "Video", "V"), new(TrackKind.Audio, "Audio", "A"), new(TrackKind.Caption, "Caption", "C")];

    public static IReadOnlyList<TrackKind> All { get; } = [.. Table.Select(t => t.Kind)];

    public static TrackKindInfo Get(TrackKind kind) => Table.First(t => t.Kind == kind);
}

/// <summary>The blank tracks a new project starts with, by kind, under the names the user gave them; stored in the settings.</summary>
public sealed record EditorTrackSet(ImmutableArray<string> Video, ImmutableArray<string> Audio, ImmutableArray<string> Caption)
{
    public const int Most = 8;

    /// <summary>The kinds as the timeline stacks them, top to bottom.</summary>
    public static IReadOnlyList<TrackKind> Kinds { get; } = [TrackKind.Caption, TrackKind.Video, TrackKind.Audio];

    public static EditorTrackSet Default { get; } = new([DefaultName(TrackKind.Video, 0)], [DefaultName(TrackKind.Audio, 0)], [DefaultName(TrackKind.Caption, 0)]);

    /// <summary>"V1", "A2", "C1": the kind's letter and the track's number.</summary>
    public static string Label(TrackKind kind, int index) => TrackKinds.Get(kind).Letter + (index + 1);

    public static string DefaultName(TrackKind kind, int index) => TrackKinds.Get(kind).BaseName + " " + (index + 1);

    public ImmutableArray<string> Names(TrackKind kind) => kind switch
    {
        TrackKind.Video => Video,
        TrackKind.Audio => Audio,
        _ => Caption,
    };

    EditorTrackSet With(TrackKind kind, ImmutableArray<string> names) => kind switch
    {
        TrackKind.Video => this with { Video = names },
        TrackKind.Audio => this with { Audio = names },
        _ => this with { Caption = names },
    };

    public EditorTrackSet Add(TrackKind kind) =>
        Names(kind).Length >= Most ? this : With(kind, Names(kind).Add(DefaultName(kind, Names(kind).Length)));

    /// <summary>Takes a track out; the first of each kind stays.</summary>
    public EditorTrackSet Remove(TrackKind kind, int index) =>
        index <= 0 || index >= Names(kind).Length ? this : With(kind, Names(kind).RemoveAt(index));

    public EditorTrackSet Rename(TrackKind kind, int index, string name) =>
        index < 0 || index >= Names(kind).Length ? this : With(kind, Names(kind).SetItem(index, CleanName(name, kind, index)));

    public static string CleanName(string? name, TrackKind kind, int index) =>
        name?.Trim() is { Length: > 0 } trimmed ? trimmed[..Math.Min(trimmed.Length, 40)] : DefaultName(kind, index);

    /// <summary>One to eight names of each kind, none blank.</summary>
    public EditorTrackSet Clean()
    {
        ImmutableArray<string> Of(TrackKind kind)
        {
            var names = Names(kind).IsDefaultOrEmpty ? [DefaultName(kind, 0)] : Names(kind);
            return [.. names.Take(Most).Select((n, i) => CleanName(n, kind, i))];
        }
        return new(Of(TrackKind.Video), Of(TrackKind.Audio), Of(TrackKind.Caption));
    }
}
