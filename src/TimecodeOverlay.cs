using System.Windows;
using System.Windows.Media;

namespace EVRARO;

/// <summary>The timecode on the player's video — from the shot's own
/// clock — drawn over the footage and not into it, so the pixels stay what
/// they are.</summary>
public sealed class TimecodeOverlay : FrameworkElement
{
    int _videoWidth, _videoHeight;
    TimeSpan _time, _origin;
    double _fps = 60;
    TimecodeOptions _options = new(false, default, "Consolas", 34, TimecodePlace.TopLeft, default, 30, "#FFFFFF", 100, true, true);

    public TimecodeOverlay()
    {
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
    }

    /// <summary>The footage's own size, which is the rectangle the overlay
    /// sits inside — and what its size runs proportionally to. Zero, either
    /// way, is nothing to draw on.</summary>
    public void SetVideo(int width, int height)
    {
        _videoWidth = width > 0 ? width : 0;
        _videoHeight = height > 0 ? height : 0;
        InvalidateVisual();
    }

    /// <summary>The clock's frame rate, read from the source. Anything outside
    /// 1–480 is taken as 60. A change only redraws.</summary>
    public double Fps
    {
        get => _fps;
        set
        {
            var fps = value is >= 1 and <= 480 ? value : 60;
            if (Math.Abs(fps - _fps) <= 0.0001) return;
            _fps = fps;
            InvalidateVisual();
        }
    }

    double Rate => _options.FpsFor(_fps);

    public TimeSpan Time
    {
        set
        {
            if (value == _time) return;
            var frames = TimecodePainter.FrameAt(_time - _origin, Rate);
            _time = value;
            if (_options.Enabled && TimecodePainter.FrameAt(_time - _origin, Rate) != frames) InvalidateVisual();
        }
    }

    public TimeSpan Origin
    {
        set
        {
            if (value == _origin) return;
            _origin = value;
            InvalidateVisual();
        }
    }

    public TimecodeOptions Options
    {
        get => _options;
        set
        {
            _options = value.Clean();
            Visibility = _options.Enabled ? Visibility.Visible : Visibility.Collapsed;
            InvalidateVisual();
        }
    }

    /// <summary>Where the footage actually sits in this element, fitted
    /// uniformly. Null where there is not enough of either to
    /// place anything in, which is where drawing is skipped.</summary>
    Rect? VideoRect
    {
        get
        {
            if (_videoWidth < 1 || _videoHeight < 1 || ActualWidth < 4 || ActualHeight < 4) return null;
            var scale = Math.Min(ActualWidth / _videoWidth, ActualHeight / _videoHeight);
            var drawnWidth = _videoWidth * scale;
            var drawnHeight = _videoHeight * scale;
            return new Rect((ActualWidth - drawnWidth) / 2, (ActualHeight - drawnHeight) / 2, drawnWidth, drawnHeight);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!_options.Enabled || !_options.ShowsAny || VideoRect is not { } video) return;
        var size = Math.Max(6, _options.Size * (video.Width / 1920)); // the size is for 1920-wide footage
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var rate = Rate;
        var frame = TimecodePainter.FrameAt(_time - _origin, rate);
        var margin = size * 0.3; // gap from the footage's edge
        var chipHeight = TimecodePainter.ChipHeight(size);
        var rowTop = _options.Place == TimecodePlace.TopLeft ? video.Top + margin : video.Bottom - margin - chipHeight;
        if (_options.ShowFrame)
            TimecodePainter.Paint(dc, frame.ToString("000000"), _options, size, dpi, new Point(video.Left + margin, rowTop));
        if (_options.ShowTime)
            TimecodePainter.Paint(dc, TimecodePainter.Code(frame, rate), _options, size, dpi, new Point(video.Right - margin, rowTop), rightAligned: true);
    }
}

/// <summary>The same draw as the player's overlay, sized to the settings
/// tab's one-line sample rather than to any footage, and shrunk to fit the
/// width it is given.</summary>
public sealed class TimecodePreview : FrameworkElement
{
    string Sample => _options is { ShowFrame: true, ShowTime: false } ? "001933" : "00:00:32:13";
    double _drawn = 16;
    TimecodeOptions _options = new(false, default, "Consolas", 34, TimecodePlace.TopLeft, default, 30, "#FFFFFF", 100, true, true);

    public TimecodeOptions Options
    {
        get => _options;
        set { _options = value.Clean(); InvalidateMeasure(); InvalidateVisual(); }
    }

    protected override Size MeasureOverride(Size available)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var size = Math.Clamp(_options.Size, 16, 40);
        var width = TimecodePainter.ChipWidth(Sample, _options, size, dpi);
        if (width > available.Width && available.Width > 0 && !double.IsInfinity(available.Width)) // wider than the panel
        {
            size *= available.Width / width; // shrunk to what fits
            width = TimecodePainter.ChipWidth(Sample, _options, size, dpi);
        }
        _drawn = size;
        return new Size(width, TimecodePainter.ChipHeight(size));
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!_options.ShowsAny) return;
        TimecodePainter.Paint(dc, Sample, _options, _drawn, VisualTreeHelper.GetDpi(this).PixelsPerDip, new Point(0, 0));
    }
}
