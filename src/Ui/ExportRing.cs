/*
 * Draws a thin progress ring and defines a settings shortcut button. The ring paints a faint
 * full-circle track, then an arc from Tail to Progress, redrawing whenever either property
 * changes. GlideTo animates Progress toward a target, and Reset removes any running animations and
 * zeroes both values. UpdateCorner only raises SettingsRequested when clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AX.Ui;

/// <summary>The export button's progress ring: <see cref="Progress"/> fills it clockwise from the top, <see cref="Tail"/> wipes it
/// away from where it began (both 0-1, animatable).</summary>
public sealed class ExportRing : FrameworkElement
{
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ExportRing),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TailProperty = DependencyProperty.Register(nameof(Tail), typeof(double), typeof(ExportRing),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Frozen pens are shared across every ring instance and can be used without per-render
    /// allocation.
    /// </summary>
    static readonly Pen Track = Frozen(new Pen(Paint.Solid(0x40FFFFFF), 2));
    static readonly Pen Arc = Frozen(new Pen(Paint.Solid(0xFFE8EEF4), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    static readonly TimeSpan Glide = TimeSpan.FromMilliseconds(450);

    public ExportRing()
    {
        Width = Height = 14;
        // Hit testing is off so clicks pass through to the element under the ring.
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
    }

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    public double Tail { get => (double)GetValue(TailProperty); set => SetValue(TailProperty, value); }

    /// <summary>Empty, with no animation running.</summary>
    public void Reset()
    {
        // Clearing the animations first matters, because a held animation value would otherwise
        // override the zero set below.
        BeginAnimation(ProgressProperty, null);
        BeginAnimation(TailProperty, null);
        Progress = Tail = 0;
    }

    /// <summary>Moves the fill smoothly from where it is to <paramref name="fraction"/>.</summary>
    public void GlideTo(double fraction)
    {
        var to = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        // The animation starts from the current, possibly mid-animation, Progress, so retargeting
        // continues smoothly without a jump.
        BeginAnimation(ProgressProperty, new DoubleAnimation(Progress, to, Glide) { EasingFunction = new QuadraticEase() });
    }

    protected override void OnRender(DrawingContext dc)
    {
        // One pixel is kept back for the 2-pixel pen; at 14×14 the radius is 6.
        var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 1;
        if (radius <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.DrawEllipse(null, Track, center, radius, radius);
        double from = Math.Clamp(Tail, 0, 1), to = Math.Clamp(Progress, 0, 1);
        // A gap of 0.002 or less draws nothing beyond the track.
        if (to - from <= 0.002) return;
        // A near-full span is drawn as a closed ellipse, because an arc whose start and end points
        // meet would draw nothing.
        if (to - from >= 0.999) { dc.DrawEllipse(null, Arc, center, radius, radius); return; }
        // Turn 0 is the top and turns run clockwise; turn 0.25 gives (center.X + radius,
        // center.Y), the right edge.
        Point At(double turn) => new(center.X + radius * Math.Sin(turn * 2 * Math.PI), center.Y - radius * Math.Cos(turn * 2 * Math.PI));
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(At(from), false, false);
            // The large-arc flag is set for spans over half a turn, so WPF picks the longer of the
            // two possible arcs.
            g.ArcTo(At(to), new Size(radius, radius), 0, to - from > 0.5, SweepDirection.Clockwise, true, false);
        }
        arc.Freeze();
        dc.DrawGeometry(null, Arc, arc);
    }

    static Pen Frozen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }
}

/// <summary>The media panel's corner: the way to the settings (where the update is found).</summary>
public sealed class UpdateCorner : Button
{
    public UpdateCorner()
    {
        Content = "⚙ 설정";
        ToolTip = "설정 · 업데이트";
        SetResourceReference(StyleProperty, "TransportButton");
        Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? SettingsRequested;
}
