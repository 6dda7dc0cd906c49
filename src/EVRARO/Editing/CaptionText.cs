namespace EVRARO;

/// Raised when the user confirms a caption's text in place — the interaction commits the edit; it
/// does not write the document (3.2.437).
public sealed record CaptionTextEventArgs(string ClipId, string Text);

/// Raised when the caption style changes (3.2.438) — live, and confirmed as one. Look is sent in
/// full, not as a delta.
public sealed record CaptionLookEventArgs(
    EffectPhase Phase, string ClipId, AX.Editing.CaptionLook Look,
    CaptionLayerGrip Grip);
