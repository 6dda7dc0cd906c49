namespace EVRARO;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using AX.Editing;

/// One track's lane on the timeline. It paints the clip snapshots TimelinePresenter feeds it, and turns presses and
/// drags on them into events: picks, moves, trims, fades, volume, keys, blade cuts, menus and caption nudges. The
/// edits themselves are the window's; the lane only measures.
public sealed class ClipLane : FrameworkElement
{
	private const double Slop = 3;

	private static readonly Brush Offline = Paint.Solid(0xFF7A2626u), OfflineChosen = Paint.Solid(0xFF963030u);
	private static readonly Brush FadeShade = Paint.Solid(0x59000000u), Handle = Paint.Solid(0xFFF2F2F2u);
	private static readonly Brush KeyFill = Paint.Solid(0xFFE8C547u), Band = Paint.Solid(0x334C8DF0u);
	private static readonly Pen ChosenEdge = Frozen(0xFFE8EEF4u, 1), FadePen = Frozen(0xCCFFFFFFu, 1), KeyEdge = Frozen(0xFF1B1B1Bu, 1);
	private static readonly Pen VolumePen = Frozen(0xFFF0D060u, 1), WavePen = Frozen(0xB0B8E8C8u, 1.5), BladePen = Frozen(0xFFFF5A5Au, 1);
	private static readonly Pen BandEdge = Frozen(0xAA4C8DF0u, 1);
	private static readonly Typeface Face = new("Segoe UI");

	private LaneClip[] _clips = [];
	private FrameRate _rate = FrameRate.Default;
	private bool _trackEnabled = true;
	private LaneTool _tool;
	private double _axisWidth = double.NaN, _groupEdge, _duration = 1;
	private Dictionary<WaveformKey, WaveformKey?> _waves = new();
	private ScrollViewer? _scroller;
	private Drag? _drag;
	private Point? _hover;

	private static Pen Frozen(uint argb, double thickness)
	{
		var pen = new Pen(Paint.Solid(argb), thickness);
		pen.Freeze();
		return pen;
	}

	public ClipLane(TrackKind kind, int index, string? trackId)
	{
		(Kind, TrackIndex, TrackId) = (kind, index, trackId);
		Focusable = true;
		FocusVisualStyle = null;
		ClipToBounds = true;
		SnapsToDevicePixels = true;
		Loaded += (_, _) =>
		{
			WaveformStore.Shared.Changed += OnWave;
			for (DependencyObject? at = VisualTreeHelper.GetParent(this); at is not null; at = VisualTreeHelper.GetParent(at))
				if (at is ScrollViewer scroller) { _scroller = scroller; scroller.ScrollChanged += OnScrolled; break; }
		};
		Unloaded += (_, _) =>
		{
			WaveformStore.Shared.Changed -= OnWave;
			if (_scroller is not null) _scroller.ScrollChanged -= OnScrolled;
			_scroller = null;
		};
		LostMouseCapture += (_, _) => Cancel();
	}

	public TrackKind Kind { get; }

	public int TrackIndex { get; }

	/// The project track this lane shows; null for a blank row before any project.
	public string? TrackId { get; }

	/// A kind's lane height before the user resizes it.
	public static double HeightOf(TrackKind kind) => TrackViews.Of(kind).Height;

	/// The clips as the presenter last fed them.
	public LaneClip[] Clips
	{
		get => _clips;
		set
		{
			_clips = value ?? [];
			// Each audio file's own key as it is on disk now; a gone file has none and draws no wave.
			var waves = new Dictionary<WaveformKey, WaveformKey?>();
			foreach (var clip in _clips)
				if (clip.Wave is { } wave && !waves.ContainsKey(wave))
					waves[wave] = _waves.TryGetValue(wave, out var known) ? known : WaveformKey.FromFile(wave.Path);
			_waves = waves;
			InvalidateVisual();
		}
	}

	public FrameRate Rate { get => _rate; set { if (_rate == value) return; _rate = value; InvalidateVisual(); } }

	/// Snap targets in frames: clip edges (owned by their clip) and the marks.
	public LaneSnap[] SnapPoints { get; set; } = [];

	public bool SnapEnabled { get; set; } = true;

	/// Off: a pick, move, trim or cut takes the clip alone, as Alt does.
	public bool LinksEnabled { get; set; } = true;

	public LaneTool Tool { get => _tool; set { _tool = value; _hover = null; InvalidateVisual(); } }

	/// An off track's clips draw dimmed.
	public bool TrackEnabled { get => _trackEnabled; set { if (_trackEnabled == value) return; _trackEnabled = value; InvalidateVisual(); } }

	/// The axis's width when the timeline is zoomed out below the view; NaN uses the lane's width.
	public double AxisWidth { get => _axisWidth; set { _axisWidth = value; InvalidateVisual(); } }

	/// The timeline's length in seconds, as the ruler has it.
	public double Duration { get => _duration; set { if (_duration == value) return; _duration = value; InvalidateVisual(); } }

	/// Points of the group divider at the bottom; 0 draws the one-point track line.
	public double GroupEdge { get => _groupEdge; set { _groupEdge = value; InvalidateVisual(); } }

	public event EventHandler<LaneSelectEventArgs>? Picked;
	public event EventHandler<ClipMoveEventArgs>? MoveDragged;
	public event EventHandler<ClipTrimEventArgs>? TrimDragged;
	public event EventHandler<ClipFadeEventArgs>? FadeDragged;
	public event EventHandler<ClipVolumeEventArgs>? VolumeDragged;
	public event EventHandler<ClipKeyEventArgs>? KeyDragged;
	public event EventHandler<LaneBladeEventArgs>? BladeClicked;
	/// A right click on a clip.
	public event EventHandler<LanePointEventArgs>? MenuRequested;
	/// Shift+←/→ (or ←/→ where the window lets them through): a caption's end, or all of it, by a frame.
	public event EventHandler<LaneNudgeEventArgs>? NudgeRequested;

	/// Ends a drag, telling its cancel. False when none was under way.
	public bool Cancel()
	{
		if (_drag is not { } drag) return false;
		_drag = null;
		if (IsMouseCaptured) ReleaseMouseCapture();
		if (drag.Begun && drag.Clip is not null) Tell(drag, GesturePhase.Cancel, drag.From, null);
		InvalidateVisual();
		return drag.Begun;
	}

	/// A press in progress: what it holds, where it began, and what a drag of it takes along.
	private sealed class Drag(LanePart part, LaneClip? clip, Point from, long key, IReadOnlyList<string> ids, bool ignoreLinks)
	{
		public LanePart Part { get; } = part;
		public LaneClip? Clip { get; } = clip;
		public Point From { get; } = from;
		public long Key { get; } = key;
		public IReadOnlyList<string> Ids { get; } = ids;
		public bool IgnoreLinks { get; } = ignoreLinks;
		public Point At { get; set; } = from;
		public bool Begun { get; set; }
		/// A plain press on a picked clip picks it alone only when it ends without a drag.
		public bool PickOnRelease { get; set; }
		public SnapMarks Marks { get; set; } = SnapMarks.Empty;
		public ClipLane? Target { get; set; }
		/// The lane's clips as they were at the press: a drag measures from them while the window previews it.
		public LaneClip[] Before { get; init; } = [];
	}

	private double PlotHeight => Math.Max(0, ActualHeight - GroupEdge);

	private LaneAxis Axis => LaneAxis.Of(ActualWidth, AxisWidth, Duration, Rate);

	private static bool Alt => (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

	private static LaneSelect ModeNow => (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? LaneSelect.Toggle
		: (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? LaneSelect.Add : LaneSelect.Replace;

	private LaneClip? Find(string? id) => id is null ? null : Array.Find(_clips, c => c.Id == id);

	private void OnWave(object? sender, WaveformKey key)
	{
		if (_waves.ContainsValue(key)) InvalidateVisual();
	}

	private void OnScrolled(object? sender, ScrollChangedEventArgs e)
	{
		if (e.HorizontalChange != 0 || e.ViewportWidthChange != 0) InvalidateVisual();
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		e.Handled = true;
		Focus();
		Cancel();
		var p = e.GetPosition(this);
		var axis = Axis;
		var hit = LaneMath.HitTest(_clips, axis, PlotHeight, p);
		var ignore = Alt || !LinksEnabled;
		var clip = Find(hit.ClipId);
		if (Tool == LaneTool.Blade)
		{
			if (clip is not null && BladeFrame(clip, p.X) is { } frame) BladeClicked?.Invoke(this, new(clip.Id, frame, ignore));
			return;
		}
		var mode = ModeNow;
		if (clip is null)
		{
			// Empty space: a click drops the picks, a drag picks what its band spans.
			_drag = new Drag(LanePart.None, null, p, 0, [], ignore);
			CaptureMouse();
			return;
		}
		var wasPicked = clip.Selected;
		if (!wasPicked || mode != LaneSelect.Replace)
			Picked?.Invoke(this, new(clip.Id, mode, [clip.Id], ignore));   // linked partners are the window's
		if (wasPicked && mode == LaneSelect.Toggle) return;   // toggled off: nothing to drag
		var group = wasPicked || mode != LaneSelect.Replace ? _clips.Where(c => c.Selected || c.Id == clip.Id) : [clip];
		var part = hit.Part is LanePart.None ? LanePart.Body : hit.Part;
		_drag = new Drag(part, clip, p, hit.Key, part == LanePart.Body ? [.. group.Select(c => c.Id)] : [clip.Id], ignore)
		{
			PickOnRelease = wasPicked && mode == LaneSelect.Replace,
			Before = _clips,
		};
		CaptureMouse();
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var p = e.GetPosition(this);
		if (_drag is not { } drag)
		{
			var hit = LaneMath.HitTest(_clips, Axis, PlotHeight, p);
			Cursor = Tool == LaneTool.Blade ? (hit.ClipId is null ? null : Cursors.Cross) : hit.Part switch
			{
				LanePart.StartEdge or LanePart.EndEdge => Cursors.SizeWE,
				LanePart.FadeIn or LanePart.FadeOut or LanePart.Key => Cursors.Hand,
				LanePart.Volume => Cursors.SizeNS,
				_ => null,
			};
			if (Tool == LaneTool.Blade) { _hover = hit.ClipId is null ? null : p; InvalidateVisual(); }
			return;
		}
		if (e.LeftButton != MouseButtonState.Pressed) { Release(p); return; }
		drag.At = p;
		if (!drag.Begun)
		{
			if (Math.Abs(p.X - drag.From.X) < Slop && Math.Abs(p.Y - drag.From.Y) < Slop) return;
			drag.Begun = true;
			if (drag.Clip is not null)
			{
				// The dragged clips' own edges are no targets.
				var own = drag.Part == LanePart.Body ? drag.Ids.ToHashSet() : [drag.Clip.Id];
				drag.Marks = SnapEnabled ? new SnapMarks(SnapPoints.Where(s => s.Owner is null || !own.Contains(s.Owner)).Select(s => s.Frame)) : SnapMarks.Empty;
				drag.Target = this;
				Tell(drag, GesturePhase.Begin, drag.From, e);
			}
		}
		if (drag.Clip is null) InvalidateVisual();
		else Tell(drag, GesturePhase.Update, p, e);
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		if (_drag is null) return;
		e.Handled = true;
		Release(e.GetPosition(this));
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		if (_hover is null) return;
		_hover = null;
		InvalidateVisual();
	}

	protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseRightButtonUp(e);
		var p = e.GetPosition(this);
		var axis = Axis;
		if (LaneMath.HitTest(_clips, axis, PlotHeight, p).ClipId is not { } id) return;   // the track's own menu
		e.Handled = true;
		MenuRequested?.Invoke(this, new(id, axis.FrameAt(p.X), p));
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Key is not (Key.Left or Key.Right) || (Keyboard.Modifiers & ~ModifierKeys.Shift) != 0) return;
		var nudge = new LaneNudgeEventArgs(e.Key == Key.Left ? -1 : 1, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
		NudgeRequested?.Invoke(this, nudge);
		e.Handled = nudge.Handled;
	}

	/// A press let go: the drag's end, the band's picks, or the deferred pick of a plain click.
	private void Release(Point p)
	{
		if (_drag is not { } drag) return;
		_drag = null;
		if (IsMouseCaptured) ReleaseMouseCapture();
		if (drag.Clip is null)
		{
			var axis = Axis;
			var (a, b) = (axis.FrameAt(Math.Min(drag.From.X, p.X)), axis.FrameAt(Math.Max(drag.From.X, p.X)) + 1);
			IReadOnlyList<string> ids = drag.Begun ? LaneMath.RangeIds(_clips, a, b) : [];
			Picked?.Invoke(this, new(null!, ModeNow, ids, drag.IgnoreLinks));
			InvalidateVisual();
		}
		else if (drag.Begun) Tell(drag, GesturePhase.End, p, null);
		else if (drag.PickOnRelease) Picked?.Invoke(this, new(drag.Clip.Id, LaneSelect.Replace, [drag.Clip.Id], drag.IgnoreLinks));
	}

	/// One phase of a clip drag, measured from the press to p.
	private void Tell(Drag drag, GesturePhase phase, Point p, MouseEventArgs? e)
	{
		var clip = drag.Clip!;
		var axis = Axis;
		var frames = axis.FramesOf(p.X - drag.From.X);
		var ppf = axis.PixelsPerFrame;
		switch (drag.Part)
		{
			case LanePart.StartEdge or LanePart.EndEdge:
			{
				var edge = drag.Part == LanePart.StartEdge ? LaneEdge.Start : LaneEdge.End;
				var from = edge == LaneEdge.Start ? clip.Start : clip.End;
				long? at = null;
				var wanted = phase is GesturePhase.Begin or GesturePhase.Cancel ? from : Snapping.SnapValue(from + frames, drag.Marks, ppf, out at);
				long? previousEnd = null, nextStart = null;
				foreach (var other in drag.Before)
				{
					if (other.Id == clip.Id) continue;
					if (other.End <= clip.Start && other.End > (previousEnd ?? long.MinValue)) previousEnd = other.End;
					if (other.Start >= clip.End && other.Start < (nextStart ?? long.MaxValue)) nextStart = other.Start;
				}
				var (min, max) = LaneMath.TrimRange(clip, edge, previousEnd, nextStart);
				var trimmed = LaneMath.Trimmed(clip, edge, Math.Clamp(wanted, min, max));
				var newEdge = edge == LaneEdge.Start ? trimmed.Start : trimmed.End;
				TrimDragged?.Invoke(this, new(phase, clip.Id, edge, newEdge, newEdge - from, drag.IgnoreLinks, newEdge == at ? at : null));
				break;
			}
			case LanePart.FadeIn or LanePart.FadeOut:
			{
				var side = drag.Part == LanePart.FadeIn ? LaneFade.In : LaneFade.Out;
				var length = phase == GesturePhase.Cancel ? (side == LaneFade.In ? clip.FadeIn : clip.FadeOut) : LaneMath.FadeLength(clip, side, frames);
				FadeDragged?.Invoke(this, new(phase, clip.Id, side, length));
				break;
			}
			case LanePart.Volume:
			{
				var box = LaneMath.BoxOf(clip, axis, PlotHeight);
				var db = clip.VolumeDb ?? 0;
				// Measured from where the line was, so the grab's few points off it don't jump.
				if (phase is GesturePhase.Update or GesturePhase.End) db = LaneMath.VolumeAt(LaneMath.VolumeY(db, box) + p.Y - drag.From.Y, box);
				VolumeDragged?.Invoke(this, new(phase, clip.Id, db));
				break;
			}
			case LanePart.Key:
				KeyDragged?.Invoke(this, new(phase, clip.Id, drag.Key, phase == GesturePhase.Cancel ? drag.Key : LaneMath.KeyTarget(clip, drag.Key, frames)));
				break;
			default:
			{
				var moved = drag.Before.Where(c => drag.Ids.Contains(c.Id)).ToList();
				if (moved.Count == 0) moved.Add(clip);
				var snap = phase is GesturePhase.Begin or GesturePhase.Cancel ? new SnapResult(0, null)
					: Snapping.Snap(frames, moved.SelectMany(c => new[] { c.Start, c.End }), drag.Marks, ppf);
				var delta = LaneMath.ClampMove(snap.Delta, moved.Min(c => c.Start));
				if (e is not null && LaneUnder(e) is { } under) drag.Target = under;
				var target = drag.Target ?? this;
				MoveDragged?.Invoke(this, new(phase, clip.Id, drag.Ids, delta, target.TrackIndex - TrackIndex, target.TrackId!,
					drag.IgnoreLinks, delta == snap.Delta ? snap.At : null));
				break;
			}
		}
	}

	/// The lane of this kind under the pointer among the lane's siblings; null between or beyond them.
	private ClipLane? LaneUnder(MouseEventArgs e)
	{
		if (Parent is not Panel panel) return this;
		foreach (var child in panel.Children)
			if (child is ClipLane lane && lane.Kind == Kind && e.GetPosition(lane).Y is var y && y >= 0 && y < lane.ActualHeight)
				return lane;
		return null;
	}

	/// Where a blade press at x cuts the clip: the nearest frame edge, snapped; null on the clip's own ends.
	private long? BladeFrame(LaneClip clip, double x)
	{
		var axis = Axis;
		var frame = Math.Max(0, Rate.RoundFrames(axis.Seconds(x)));
		if (SnapEnabled)
			frame = Snapping.SnapValue(frame, SnapPoints.Where(s => s.Owner != clip.Id).Select(s => s.Frame), axis.PixelsPerFrame, out _);
		return frame > clip.Start && frame < clip.End ? frame : null;
	}

	protected override void OnRender(DrawingContext dc)
	{
		var view = TrackViews.Of(Kind);
		var (w, h) = (ActualWidth, ActualHeight);
		dc.DrawRectangle(view.Background, null, new Rect(0, 0, w, h));
		if (GroupEdge > 0) dc.DrawRectangle(TrackViews.GroupLine, null, new Rect(0, h - GroupEdge, w, GroupEdge));
		else dc.DrawRectangle(TrackViews.TrackLine, null, new Rect(0, h - 1, w, 1));
		var axis = Axis;
		var plot = PlotHeight;
		var (from, to) = TimeRuler.Seen(this);
		var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		if (!TrackEnabled) dc.PushOpacity(0.45);
		foreach (var clip in _clips)
		{
			var box = LaneMath.BoxOf(clip, axis, plot);
			if (box.Right < from || box.Left > to) continue;
			var body = clip.Offline ? (clip.Selected ? OfflineChosen : Offline) : clip.Selected ? view.Chosen : view.Body;
			dc.DrawRectangle(body, clip.Selected ? ChosenEdge : view.Edge, box);
			dc.PushClip(new RectangleGeometry(box));
			var label = view.Label == LaneLabel.Bottom && box.Height >= 30 ? 14 : 0;
			if (view.Content == LaneContent.Waveform) Wave(dc, clip, axis, new Rect(box.Left, box.Top + 2, box.Width, Math.Max(1, box.Height - 4 - label)), from, to);
			if (view.Media) Fades(dc, clip, axis, box);
			if (clip.VolumeDb is { } db)
			{
				var y = LaneMath.VolumeY(db, box);
				dc.DrawLine(VolumePen, new Point(Math.Max(box.Left, from), y), new Point(Math.Min(box.Right, to), y));
				if (db != 0 && box.Width > 60) Text(dc, string.Create(CultureInfo.InvariantCulture, $"{db:+0.0;-0.0} dB"), 9, view.Name, box, box.Right - 52, y - 12, dpi);
			}
			foreach (var key in clip.Keys)
			{
				if (key < 0 || key >= clip.Length) continue;
				var (x, y) = (Math.Round(axis.X(clip.Start + key)) + 0.5, box.Bottom - LaneMath.KeyZone / 2);
				var diamond = new StreamGeometry();
				using (var g = diamond.Open())
				{
					g.BeginFigure(new Point(x, y - 4), true, true);
					g.PolyLineTo([new Point(x + 4, y), new Point(x, y + 4), new Point(x - 4, y)], true, false);
				}
				diamond.Freeze();
				dc.DrawGeometry(KeyFill, KeyEdge, diamond);
			}
			var name = view.Content == LaneContent.Text ? clip.Text ?? clip.Name : clip.Name;
			if (clip.Offline) name = "원본 없음 · " + name;
			var left = Math.Max(box.Left, from) + 4;
			Text(dc, name, 11, view.Name, box, left, view.Label switch
			{
				LaneLabel.Top => box.Top + 2,
				LaneLabel.Bottom => box.Bottom - 15,
				_ => box.Top + (box.Height - 15) / 2,
			}, dpi);
			dc.Pop();
		}
		if (!TrackEnabled) dc.Pop();
		if (_drag is { Clip: null, Begun: true } band)
		{
			var x1 = Math.Min(band.From.X, band.At.X);
			dc.DrawRectangle(Band, BandEdge, new Rect(x1, 1, Math.Abs(band.At.X - band.From.X), Math.Max(0, plot - 2)));
		}
		if (Tool == LaneTool.Blade && _hover is { } hover
		    && Find(LaneMath.HitTest(_clips, axis, plot, hover).ClipId) is { } under && BladeFrame(under, hover.X) is { } cut)
		{
			var x = Math.Round(axis.X(cut)) + 0.5;
			dc.DrawLine(BladePen, new Point(x, 0), new Point(x, plot));
		}
	}

	/// One line of text inside a box, cut short with an ellipsis at the box's right.
	private static void Text(DrawingContext dc, string text, double size, Brush brush, Rect box, double x, double y, double dpi)
	{
		var room = box.Right - x - 3;
		if (room < 8 || string.IsNullOrEmpty(text)) return;
		var formatted = new FormattedText(text.Replace('\n', ' '), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, dpi)
		{
			MaxTextWidth = room,
			MaxLineCount = 1,
			Trimming = TextTrimming.CharacterEllipsis,
		};
		dc.DrawText(formatted, new Point(x, y));
	}

	/// The fade ramps: a shade over what fades, a line down its slope, and the handles on a picked clip's top edge.
	private static void Fades(DrawingContext dc, LaneClip clip, LaneAxis axis, Rect box)
	{
		foreach (var side in new[] { LaneFade.In, LaneFade.Out })
		{
			var length = Math.Clamp(side == LaneFade.In ? clip.FadeIn : clip.FadeOut, 0, clip.Length);
			var edge = side == LaneFade.In ? box.Left : box.Right;
			if (length > 0)
			{
				var x = axis.X(side == LaneFade.In ? clip.Start + length : clip.End - length);
				var ramp = new StreamGeometry();
				using (var g = ramp.Open())
				{
					g.BeginFigure(new Point(edge, box.Top), true, true);
					g.PolyLineTo([new Point(x, box.Top), new Point(edge, box.Bottom)], false, false);
				}
				ramp.Freeze();
				dc.DrawGeometry(FadeShade, null, ramp);
				dc.DrawLine(FadePen, new Point(edge, box.Bottom), new Point(x, box.Top));
			}
			if (clip.Selected && box.Width > 4 * LaneMath.HandleInset)
			{
				var hx = LaneMath.FadeHandleX(clip, axis, side, box);
				dc.DrawRectangle(Handle, null, new Rect(hx - 3, box.Top, 6, 4));
			}
		}
	}

	/// The audio's shape over the clip's source range, mirrored about the middle and scaled by the clip's volume.
	private void Wave(DrawingContext dc, LaneClip clip, LaneAxis axis, Rect area, double from, double to)
	{
		if (clip.Wave is not { } wave || _waves.GetValueOrDefault(wave) is not { } key) return;
		var start = Rate.ToSeconds(clip.Start);
		if (WaveformStore.Shared.Slice(key, Rate.ToSeconds(clip.In), Rate.ToSeconds(clip.Length)) is not { } slice) return;
		var gain = Math.Pow(10, (clip.VolumeDb ?? 0) / 20);
		var (mid, half) = (area.Top + area.Height / 2, area.Height / 2);
		var shape = new StreamGeometry();
		using (var g = shape.Open())
		{
			for (var x = Math.Floor(Math.Max(area.Left, from)); x < Math.Min(area.Right, to); x += 2)
			{
				var a = Math.Min(1, slice.Peak(axis.Seconds(x) - start, axis.Seconds(x + 2) - start) * gain) * half;
				if (a < 0.5) continue;
				g.BeginFigure(new Point(x + 1, mid - a), false, false);
				g.LineTo(new Point(x + 1, mid + a), true, false);
			}
		}
		shape.Freeze();
		dc.DrawGeometry(null, WavePen, shape);
	}
}
