namespace EVRARO;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

/// Which mark on the ruler a drag holds: the in/out marks (what plays and exports) or the selection's ends (what loops).
public enum RulerMark { In, Out, SelectionStart, SelectionEnd }

/// The timeline's ruler: times along the lanes' axis, the preview's cached spans as a strip, the in/out marks (blue)
/// and the selection's ends (amber). Dragging a mark raises MarkDragged; a press elsewhere seeks.
public sealed class TimeRuler : FrameworkElement
{
	/// The plot starts 8 points in (LaneAxis) and leaves 24 free at the right.
	private const double Inset = 32, Grab = 5;

	private static readonly Brush Back = Paint.Solid(0xFF161618u), Tick = Paint.Solid(0xFF5A5A60u), Label = Paint.Solid(0xFF9A9AA2u);
	private static readonly Brush Cached = Paint.Solid(0xFF3FA35Au), MarkLine = Paint.Solid(0xFF4C8DF0u), MarkBand = Paint.Solid(0x224C8DF0u);
	private static readonly Brush LoopLine = Paint.Solid(0xFFE0A030u), LoopBand = Paint.Solid(0x33E0A030u), Rule = Paint.Solid(0xFF2C2C2Eu);
	private static readonly Typeface Face = new("Segoe UI");

	/// Pixels per second over the plot for a width (or the narrower axis when not NaN) and a duration in seconds.
	public static double ScaleOf(double width, double axisWidth, double duration)
	{
		var across = double.IsNaN(axisWidth) ? width : axisWidth;
		return Math.Max(1, double.IsFinite(across) ? across - Inset : 0) / (duration > 0 ? duration : 1);
	}

	/// What part of an element the window can show, in its own x: wide elements paint only this.
	internal static (double From, double To) Seen(FrameworkElement element)
	{
		if (Window.GetWindow(element) is not { } window || !window.IsAncestorOf(element)) return (0, element.ActualWidth);
		var x = element.TransformToAncestor(window).Transform(default).X;
		return (-x - 1, window.ActualWidth - x + 1);
	}

	private double _axisWidth = double.NaN, _fps = 60, _duration = 1;
	private (double Start, double End)[] _cached = [];
	private double? _in, _out, _loopIn, _loopOut;
	private RulerMark? _drag;
	private bool _seeking;
	private double _grabOffset;
	private (double?, double?, double?, double?) _before;
	private readonly List<Transform> _watched = new();

	public TimeRuler()
	{
		SnapsToDevicePixels = true;
		ClipToBounds = true;
		// The ruler slides under a shift rather than scrolling: a moved shift shows another stretch of it.
		Loaded += (_, _) =>
		{
			for (DependencyObject? at = this; at is not null and not Window; at = VisualTreeHelper.GetParent(at))
				if (at is UIElement { RenderTransform: { IsFrozen: false } shift })
				{
					shift.Changed += OnShifted;
					_watched.Add(shift);
				}
		};
		Unloaded += (_, _) =>
		{
			foreach (var shift in _watched) shift.Changed -= OnShifted;
			_watched.Clear();
		};
		LostMouseCapture += (_, _) => Cancel();
	}

	/// The axis's width when the timeline is zoomed out below the view, NaN to use the ruler's width.
	public double AxisWidth { get => _axisWidth; set { _axisWidth = value; InvalidateVisual(); } }

	/// The frame rate the labels and the marks' least gap follow.
	public double Fps { get => _fps; set { _fps = value > 0 ? value : 60; InvalidateVisual(); } }

	/// The timeline's length in seconds.
	public double Duration { get => _duration; set { _duration = value > 0 ? value : 1; InvalidateVisual(); } }

	/// The preview's cached spans in seconds.
	public (double Start, double End)[] CachedSpans { get => _cached; set { _cached = value ?? []; InvalidateVisual(); } }

	public double PixelsPerSecond => ScaleOf(double.IsFinite(Width) ? Width : ActualWidth, AxisWidth, Duration);

	/// A mark drag's begin, steps and end (or cancel), with the dragged pair's two values in seconds.
	public event EventHandler<MarkDragEventArgs>? MarkDragged;

	/// A press or drag on the ruler away from the marks: the seconds under the pointer.
	public event EventHandler<double>? SeekRequested;

	/// The marks to show, in seconds; an unset in or out shows at the start or end, an unset selection end not at all.
	public void SetMarks(double? inMark, double? outMark, double? selectionStart, double? selectionEnd)
	{
		(_in, _out, _loopIn, _loopOut) = (inMark, outMark, selectionStart, selectionEnd);
		InvalidateVisual();
	}

	/// Ends a mark drag, putting the marks back. False when none was under way.
	public bool Cancel()
	{
		_seeking = false;
		if (_drag is not { } mark) return false;
		_drag = null;
		(_in, _out, _loopIn, _loopOut) = _before;
		if (IsMouseCaptured) ReleaseMouseCapture();
		var (a, b) = Pair(mark);
		MarkDragged?.Invoke(this, new(GesturePhase.Cancel, mark, a, b));
		InvalidateVisual();
		return true;
	}

	private void OnShifted(object? sender, EventArgs e) => InvalidateVisual();

	private double X(double seconds) => 8 + seconds * PixelsPerSecond;

	private double SecondsAt(double x) => (x - 8) / PixelsPerSecond;

	private double Frame => 1 / Fps;

	/// The dragged mark's pair: in and out, or the selection's start and end.
	private (double, double) Pair(RulerMark mark) => mark is RulerMark.In or RulerMark.Out
		? (_in ?? 0, _out ?? Duration)
		: (_loopIn ?? 0, _loopOut ?? Duration);

	private double? ValueOf(RulerMark mark) => mark switch
	{
		RulerMark.In => _in ?? 0,
		RulerMark.Out => _out ?? Duration,
		RulerMark.SelectionStart => _loopIn,
		_ => _loopOut,
	};

	/// The mark whose handle holds a point: in/out along the top half, the selection along the bottom, else the other row.
	private RulerMark? MarkAt(Point p)
	{
		RulerMark[] marks = [RulerMark.In, RulerMark.Out], loop = [RulerMark.SelectionStart, RulerMark.SelectionEnd];
		return p.Y < ActualHeight / 2 ? Nearest(marks) ?? Nearest(loop) : Nearest(loop) ?? Nearest(marks);

		RulerMark? Nearest(RulerMark[] pair)
		{
			RulerMark? best = null;
			var bestMiss = Grab;
			foreach (var mark in pair)
			{
				if (ValueOf(mark) is not { } at) continue;
				var miss = Math.Abs(X(at) - p.X);
				// Both on one spot: the end right of it, the start left.
				if (miss < bestMiss || best is not null && miss == bestMiss && p.X > X(at)) (best, bestMiss) = (mark, miss);
			}
			return best;
		}
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		e.Handled = true;
		var p = e.GetPosition(this);
		CaptureMouse();
		if (MarkAt(p) is not { } mark)
		{
			_seeking = true;
			SeekRequested?.Invoke(this, Math.Clamp(SecondsAt(p.X), 0, Duration));
			return;
		}
		_before = (_in, _out, _loopIn, _loopOut);
		_drag = mark;
		_grabOffset = SecondsAt(p.X) - (ValueOf(mark) ?? 0);
		var (a, b) = Pair(mark);
		MarkDragged?.Invoke(this, new(GesturePhase.Begin, mark, a, b));
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var p = e.GetPosition(this);
		if (_drag is null && !_seeking)
		{
			Cursor = MarkAt(p) is null ? null : Cursors.SizeWE;
			return;
		}
		if (e.LeftButton != MouseButtonState.Pressed) { Finish(p); return; }
		Step(p, GesturePhase.Update);
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		Finish(e.GetPosition(this));
	}

	private void Finish(Point p)
	{
		if (_drag is not null) Step(p, GesturePhase.End);
		_drag = null;
		_seeking = false;
		if (IsMouseCaptured) ReleaseMouseCapture();
	}

	/// Moves the dragged mark to the pointer, a frame short of its partner, and tells the phase.
	private void Step(Point p, GesturePhase phase)
	{
		var t = SecondsAt(p.X);
		if (_drag is not { } mark)
		{
			SeekRequested?.Invoke(this, Math.Clamp(t, 0, Duration));
			return;
		}
		t -= _grabOffset;
		var (a, b) = Pair(mark);
		switch (mark)
		{
			case RulerMark.In: _in = a = Math.Clamp(t, 0, Math.Max(0, b - Frame)); break;
			case RulerMark.Out: _out = b = Math.Clamp(t, Math.Min(Duration, a + Frame), Duration); break;
			case RulerMark.SelectionStart: _loopIn = a = Math.Clamp(t, 0, _loopOut is { } end ? Math.Max(0, end - Frame) : Duration); break;
			default: _loopOut = b = Math.Clamp(t, _loopIn is { } start ? Math.Min(Duration, start + Frame) : 0, Duration); break;
		}
		InvalidateVisual();
		MarkDragged?.Invoke(this, new(phase, mark, a, b));
	}

	protected override void OnRender(DrawingContext dc)
	{
		var (w, h) = (ActualWidth, ActualHeight);
		dc.DrawRectangle(Back, null, new Rect(0, 0, w, h));
		dc.DrawRectangle(Rule, null, new Rect(0, h - 1, w, 1));
		var scale = PixelsPerSecond;
		var (from, to) = Seen(this);
		from = Math.Max(from, 0);
		to = Math.Min(to, w);

		foreach (var (start, end) in _cached)
		{
			var (x1, x2) = (Math.Max(X(start), from), Math.Min(X(end), to));
			if (x2 > x1) dc.DrawRectangle(Cached, null, new Rect(x1, h - 3, x2 - x1, 2));
		}

		var step = RulerTicks.Major(scale, Fps);
		var minor = RulerTicks.Minor(step, Fps);
		var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		if (minor * scale >= 6)
			for (var i = (long)Math.Floor(SecondsAt(from) / minor); i <= (long)Math.Ceiling(SecondsAt(to) / minor); i++)
				if (i >= 0) dc.DrawRectangle(Tick, null, new Rect(Math.Round(X(i * minor)), h - 5, 1, 4));
		for (var i = Math.Max(0, (long)Math.Floor(SecondsAt(from) / step)); i <= (long)Math.Ceiling(SecondsAt(to) / step); i++)
		{
			var t = i * step;
			var x = Math.Round(X(t));
			dc.DrawRectangle(Tick, null, new Rect(x, h - 11, 1, 10));
			var text = new FormattedText(RulerTicks.Label(t, step, Fps), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 10, Label, dpi);
			dc.DrawText(text, new Point(x + 3, h - 11 - text.Height + 3));
		}

		Range(_in ?? 0, _out ?? Duration, MarkLine, MarkBand, true);
		if (_loopIn is not null || _loopOut is not null) Range(_loopIn, _loopOut, LoopLine, LoopBand, false);

		// A range's band and its two flags: hanging from the top for in/out, standing on the bottom for the selection.
		void Range(double? start, double? end, Brush line, Brush band, bool top)
		{
			if (start is { } a && end is { } b && b > a)
				dc.DrawRectangle(band, null, new Rect(X(a), top ? 0 : h - 9, Math.Max(0, X(b) - X(a)), top ? 5 : 6));
			foreach (var (at, sign) in new[] { (start, 1), (end, -1) })
			{
				if (at is not { } t) continue;
				var x = Math.Round(X(t)) + 0.5;
				var flag = new StreamGeometry();
				using (var g = flag.Open())
				{
					var y = top ? 0 : h;
					g.BeginFigure(new Point(x, y), true, true);
					g.LineTo(new Point(x + sign * 7, y), false, false);
					g.LineTo(new Point(x, top ? 9 : h - 9), false, false);
				}
				flag.Freeze();
				dc.DrawGeometry(line, null, flag);
				dc.DrawRectangle(line, null, new Rect(x - 0.5, top ? 0 : h * 0.5, 1, h * 0.5));
			}
		}
	}
}
