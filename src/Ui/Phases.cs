namespace AX.Ui;

/// <summary>Where an inspector edit is: a drag's begin, updates, end or cancel, or a one-shot commit.</summary>
public enum EffectPhase { Begin, Update, End, Cancel, Commit }

/// <summary>Where a timeline drag is.</summary>
public enum GesturePhase { Begin, Update, End, Cancel }

/// <summary>Which part of the viewer's transform box a drag holds.</summary>
public enum TransformHandlePart { None, Move, Scale, Rotate }
