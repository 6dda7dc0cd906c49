namespace AX.Ui;

/// <summary>Where an inspector edit is: a drag's begin, updates, end or cancel, or a one-shot commit.</summary>
public enum EffectPhase { Begin, Update, End, Cancel, Commit }

/// <summary>Where a timeline drag is.</summary>
public enum GesturePhase { Begin, Update, End, Cancel }

/// <summary>Which part of the viewer's transform box a drag holds.</summary>
public enum TransformHandlePart { None, Move, Scale, Rotate }

/// <summary>What a keyframe button asks: keys on or off (off at the playhead keeps its value), a key added or taken out.</summary>
public enum KeyframeToggle { Enable, Disable, DisableAtHead, Add, Remove }

/// <summary>Which fade an inspector slider edits.</summary>
public enum InspectorFade { VideoIn, VideoOut, AudioIn, AudioOut }

/// <summary>What a caption drag in the viewer holds: the box, or its corner (the size).</summary>
public enum CaptionLayerGrip { Move, Corner }

/// <summary>Where an editor panel docks.</summary>
public enum EditorSlot { Left, Center, Right, Bottom }

/// <summary>A scrub field's value at a phase of its edit.</summary>
public sealed record ScrubEventArgs(EffectPhase Phase, double Value);
