using AX.Editing;

namespace EVRARO;

/// <summary>The outcome of holding a file while it is moved: whether the move was cancelled, what to
/// reopen afterwards, whether the hold was released and the session that was closed for it.</summary>
public sealed record FileMoveHold(bool Cancelled, string? Reopen, bool Released, EditSession? Closed = null);

/// <summary>How a file is in use: what holds it, whether that has unsaved changes and whether it is used.</summary>
public sealed record FileUse(string? Held, bool Unsaved, bool Used)
{
    public bool Touches => Held != null || Used;
}
