namespace EVRARO;

using System.Windows;
using System.Windows.Media;

/// Draws a timecode readout as a chip on the preview.
///
/// A translucent dark plate holds the readout. The readout is either text in
/// the chosen font or seven segment digits. The options' colour colours the
/// readout itself and their alpha fades the whole chip.
///
/// A helper rather than a control: it draws straight into a `DrawingContext`,
/// at an anchor point the caller gives.
public static class TimecodePainter
{
    private static readonly SolidColorBrush Plate;
    private static readonly Dictionary<string, (Brush On, Brush Off)> Lamps = new();

    static TimecodePainter()
    {
        Plate = new(Color.FromArgb(0xC2, 0, 0, 0));
        Plate.Freeze();
    }

    /// The lit and unlit brushes for the display colour. The unlit segment is the
    /// same colour at low alpha. Cached per colour.
    private static (Brush On, Brush Off) Lamp(string? value)
    {
        var clean = CaptionStyle.CleanColor(value, "#FFFFFF");
        if (Lamps.TryGetValue(clean, out var lamp)) return lamp;
        var colour = CaptionStyle.ToColor(clean, "#FFFFFF");
        Brush on = new SolidColorBrush(colour);
        Brush off = new SolidColorBrush(Color.FromArgb(0x24, colour.R, colour.G, colour.B));
        on.Freeze();
        off.Freeze();
        return Lamps[clean] = (on, off);
    }

    /// The instant as a frame count, clamping a negative time to zero and
    /// falling back to 60 fps when the rate is below one.
    public static long FrameAt(TimeSpan time, double fps) =>
        Math.Max(0L, (long)Math.Round(time.TotalSeconds * (fps >= 1 ? fps : 60)));

    /// Zero padded HH:MM:SS:FF for a frame, at the rate rounded to whole frames.
    public static string Code(long frame, double fps)
    {
        var frames = Math.Max(1, (int)Math.Round(fps >= 1 ? fps : 60));
        var whole = frame / frames;
        return $"{whole / 3600:00}:{whole / 60 % 60:00}:{whole % 60:00}:{frame % frames:00}";
    }

    /// The chip's height for a text size.
    public static double ChipHeight(double size) => size * 1.32;

    /// The chip's width for `text`, matching `Paint` so a caller can right align
    /// the chip against an edge.
    public static double ChipWidth(string text, TimecodeOptions options, double size, double dpi)
    {
        var formatted = Measure(text, options, size, dpi);
        return Width(text, size, formatted);
    }

    /// The text layout behind both the measured width and the painted readout, or
    /// null when the readout is drawn analog. Shared so the chip is sized from the
    /// same layout it is drawn from.
    private static FormattedText? Measure(string text, TimecodeOptions options, double size, double dpi)
    {
        if (options.Font != TimecodeFont.Analog) return Text(text, options, size, dpi);
        return null;
    }

    private static double Width(string text, double size, FormattedText? formatted) =>
        (formatted?.WidthIncludingTrailingWhitespace ?? AnalogWidth(text, size)) + size * 0.48;

    private static FormattedText Text(string text, TimecodeOptions options, double size, double dpi)
    {
        var family = options.Font == TimecodeFont.Mono ? new FontFamily("Segoe UI") : new FontFamily(options.FontFamily);
        return new(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new(family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            size,
            Lamp(options.Color).On,
            dpi);
    }

    /// Draws the timecode anchored at `anchor`: its top right corner when
    /// `alignRight`, otherwise its top left corner.
    public static void Paint(DrawingContext dc, string text, TimecodeOptions options, double size, double dpi, Point anchor, bool rightAligned = false)
    {
        var alpha = options.Alpha;
        if (alpha < 0.999) dc.PushOpacity(alpha);
        try
        {
            PaintChip(dc, text, options, size, dpi, anchor, rightAligned);
        }
        finally
        {
            if (alpha < 0.999) dc.Pop();
        }
    }

    private static void PaintChip(DrawingContext dc, string text, TimecodeOptions options, double size, double dpi, Point anchor, bool alignRight)
    {
        var formatted = Measure(text, options, size, dpi);
        var width = Width(text, size, formatted);
        var height = ChipHeight(size);
        var left = alignRight ? anchor.X - width : anchor.X;
        dc.DrawRoundedRectangle(Plate, null, new(left, anchor.Y, width, height), size * 0.14, size * 0.14);
        var origin = new Point(left + size * 0.24, anchor.Y + (height - size) / 2);
        if (formatted is null)
        {
            DrawAnalog(dc, text, origin, size, Lamp(options.Color));
            return;
        }
        dc.DrawText(formatted, new(origin.X, anchor.Y + (height - formatted.Height) / 2));
    }

    // The width of one digit cell for a text size.
    private static double CellWidth(double size) => size * 0.58;

    private static double AnalogWidth(string text, double size)
    {
        var width = 0d;
        var gap = size * 0.1;
        foreach (var ch in text)
        {
            width += (ch == ':' ? size * 0.3 : CellWidth(size)) + gap;
        }
        return Math.Max(0, width - gap);
    }

    // Segment outlines, cached for the last size. A lit segment and a dark one
    // share the same outline, only the brush differs.
    private static double _segmentsFor = double.NaN;
    private static Geometry[] _segments = Array.Empty<Geometry>();

    private static Geometry[] Segments(double size)
    {
        if (size == _segmentsFor) return _segments;
        _segmentsFor = size;
        return _segments = "ABCDEFG".Select(id => Segment(id, 0, 0, CellWidth(size), size, size * 0.15)).ToArray();
    }

    /// Draws `text` at `origin` as seven segment digits, left to right, with two
    /// dots for each colon. Other characters show all segments dark.
    private static void DrawAnalog(DrawingContext dc, string text, Point origin, double size, (Brush On, Brush Off) lamp)
    {
        var x = origin.X;
        var gap = size * 0.1;
        var cell = CellWidth(size);
        var dot = size * 0.15;
        var (on, off) = lamp;
        var segments = Segments(size);
        foreach (var ch in text)
        {
            if (ch == ':')
            {
                var r = dot * 0.92;
                dc.DrawRoundedRectangle(on, null, new(x + (size * 0.3 - r) / 2, origin.Y + size * 0.3 - r / 2, r, r), r * 0.28, r * 0.28);
                dc.DrawRoundedRectangle(on, null, new(x + (size * 0.3 - r) / 2, origin.Y + size * 0.7 - r / 2, r, r), r * 0.28, r * 0.28);
                x += size * 0.3 + gap;
                continue;
            }
            var lit = char.IsDigit(ch) ? Digits[ch - '0'] : "";
            dc.PushTransform(new TranslateTransform(x, origin.Y));
            for (var i = 0; i < segments.Length; i++)
            {
                dc.DrawGeometry(lit.Contains("ABCDEFG"[i]) ? on : off, null, segments[i]);
            }
            dc.Pop();
            x += cell + gap;
        }
    }

    // The lit segments per digit. A to G: top, top right, bottom right, bottom,
    // bottom left, top left, middle.
    private static readonly string[] Digits = { "ABCDEF", "BC", "ABGED", "ABGCD", "FGBC", "AFGCD", "AFGEDC", "ABC", "ABCDEFG", "ABCDFG" };

    /// One segment's outline in a cell of `width` by `height`. A, G and D run
    /// across the cell; the others stand upright in its upper or lower half.
    private static Geometry Segment(char id, double x, double y, double width, double height, double thick)
    {
        var h = thick / 2;
        var hx = width - thick;
        var vy = height / 2 - thick;
        return id switch
        {
            'A' => Bar(x + width / 2, y + h, hx, h, true),
            'G' => Bar(x + width / 2, y + height / 2, hx, h, true),
            'D' => Bar(x + width / 2, y + height - h, hx, h, true),
            'F' => Bar(x + h, y + height / 4 + h / 2, vy, h, false),
            'B' => Bar(x + width - h, y + height / 4 + h / 2, vy, h, false),
            'E' => Bar(x + h, y + height * 3 / 4 - h / 2, vy, h, false),
            _ => Bar(x + width - h, y + height * 3 / 4 - h / 2, vy, h, false),
        };
    }

    private static Geometry Bar(double cx, double cy, double length, double half, bool horizontal)
    {
        // A six point bar with pointed ends, centred on (cx, cy).
        var l = Math.Max(half, length / 2);
        var pts = horizontal
            ? new[]
            {
                new Point(cx - l, cy),
                new Point(cx - l + half, cy - half),
                new Point(cx + l - half, cy - half),
                new Point(cx + l, cy),
                new Point(cx + l - half, cy + half),
                new Point(cx - l + half, cy + half),
            }
            : new[]
            {
                new Point(cx, cy - l),
                new Point(cx + half, cy - l + half),
                new Point(cx + half, cy + l - half),
                new Point(cx, cy + l),
                new Point(cx - half, cy + l - half),
                new Point(cx - half, cy - l + half),
            };
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(pts[0], true, true);
            ctx.PolyLineTo(pts[1..], true, false);
        }
        geo.Freeze();
        return geo;
    }
}
