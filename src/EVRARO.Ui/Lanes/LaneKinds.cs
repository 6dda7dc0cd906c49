namespace EVRARO;

using System.Windows.Media;

using AX.Editing;

/// Which end of a clip a trim holds.
public enum LaneEdge { Start, End }

/// Which fade a handle drags.
public enum LaneFade { In, Out }

/// What a lane draws inside its clips besides the name.
public enum LaneContent { None, Text, Waveform }

/// Where a clip's name sits in its box.
public enum LaneLabel { Top, Center, Bottom }

/// How a click changes the picks: the clicked alone, added to them (Shift), or flipped in them (Ctrl).
public enum LaneSelect { Replace, Add, Toggle }

/// What a press on a lane does: pick and drag, or cut where it lands.
public enum LaneTool { Select, Blade }

/// One track kind's look and words, as TrackViews keeps them.
public interface ITrackView
{
	double Height { get; }
	Brush Background { get; }
	Brush Body { get; }
	Brush Chosen { get; }
	Pen Edge { get; }
	Brush Name { get; }
	LaneContent Content { get; }
	LaneLabel Label { get; }
	bool Media { get; }
	bool StackDown { get; }
	string FirstTip { get; }
	string MoreTip { get; }
	string GestureTip { get; }
}
