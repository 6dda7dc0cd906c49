namespace AX.Editing;

/// <summary>One edit, named for the undo menu. Apply returns the new project, or the project untouched and a refusal in
/// Korean for the status line. Steps that carry the same <see cref="MergeKey"/> one after another fold into one undo step.</summary>
public abstract record EditCommand(string Name)
{
    public string? MergeKey { get; init; }

    public abstract EditResult Apply(Project project);
}

public sealed record EditResult(Project Project, string? Refusal)
{
    public bool Refused => Refusal is not null;
}

/// <summary>Several edits as one step: all of them, or none when one refuses.</summary>
public sealed record BatchCommand(string Name, IReadOnlyList<EditCommand> Steps) : EditCommand(Name)
{
    public override EditResult Apply(Project project)
    {
        var working = project;
        foreach (var step in Steps)
        {
            var result = step.Apply(working);
            if (result.Refused) return new(project, result.Refusal);
            working = result.Project;
        }
        return new(working, null);
    }
}

/// <summary>A change of the session's project: before and after.</summary>
public sealed record ProjectChange(Project Before, Project After);
