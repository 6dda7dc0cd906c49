using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AX.Editing;

namespace EVRARO;

/// <summary>Draws captions over the video and lets the mouse place and edit them.
/// A gesture raises <see cref="LookRequested"/> with the caption's new look;
/// committing edited words raises <see cref="TextCommitted"/>.
///
/// Dragging the box moves the caption's center. The bottom-right handle
/// scales the glyphs.</summary>
public sealed class CaptionLayer : Canvas
{
    private static readonly Brush Fill = Brushes.White;
    private static readonly Pen Frame = new(new SolidColorBrush(Color.FromRgb(0x2A, 0x7F, 0xC9)), 1.4) { DashStyle = new DashStyle([4, 3], 0) };
    private static readonly Brush Handle = new SolidColorBrush(Color.FromRgb(0x2A, 0x7F, 0xC9));
    private static readonly Brush Shade = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));
    private const double HandleSize = 12;
    private const double BlankOpacity = 0.35;
    private readonly TextBox _editor;
    private IReadOnlyList<CaptionClip> _captions = [];
    private FrameRate _rate = FrameRate.Default;
    private string? _selectedId;
    private string? _editingId;
    private int _videoWidth, _videoHeight;
    private double _time;
    private string _font = "Malgun Gothic";
    private CaptionLayerGrip? _grab;
    private bool _started;
    private Point _anchor;
    private CaptionLook _fromLook = new();   // look when the grab began
    private CaptionLook _lastLook = new();
    private string _dragId = "";

    static CaptionLayer()
    {
        Frame.Freeze();
        Handle.Freeze();
        Shade.Freeze();
    }

    public CaptionLayer()
    {
        _editor = new TextBox { Visibility = Visibility.Collapsed, AcceptsReturn = true, TextAlignment = TextAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(200, 0x1B, 0x1B, 0x1B)), Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x7F, 0xC9)), BorderThickness = new Thickness(1.4),
            Padding = new Thickness(6, 2, 6, 2), MinWidth = 120 };
        ClipToBounds = true;
        Children.Add(_editor);
        _editor.LostKeyboardFocus += (_, _) => CommitEdit();
        _editor.PreviewKeyDown += OnEditorKey;
        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        MouseRightButtonUp += OnRightUp;
        LostMouseCapture += (_, _) => CancelDrag();
        SizeChanged += (_, _) => { PlaceEditor(); InvalidateVisual(); };
    }

    /// <summary>A caption gesture produced a look. Begin is raised only on real
    /// movement, Update on each move, End on release and Cancel when the drag
    /// is abandoned.</summary>
    public event EventHandler<CaptionLookEventArgs>? LookRequested;

    /// <summary>The inline edit changed a caption's text; an unchanged value
    /// raises nothing.</summary>
    public event EventHandler<CaptionTextEventArgs>? TextCommitted;

    /// <summary>A caption was picked by clicking on it. Setting
    /// <see cref="SelectedId"/> programmatically does not raise it.</summary>
    public event EventHandler<string>? Picked;

    /// <summary>A caption was right-clicked; the id of the caption under the
    /// pointer rides along so the context menu acts on it.</summary>
    public event EventHandler<string>? MenuRequested;

    /// <summary>True while the inline text editor holds a caption.</summary>
    public bool IsEditing => _editor.Visibility == Visibility.Visible;

    /// <summary>Redraw without a gesture.</summary>
    public void Refresh() => InvalidateVisual();

    public void SetVideo(int width, int height)
    {
        _videoWidth = width > 0 ? width : 0;
        _videoHeight = height > 0 ? height : 0;
        CancelEdit();          // a new source replaces the preview under the editor
        InvalidateVisual();
    }

    /// <summary>The font the words are drawn in.</summary>
    public string Font
    {
        get => _font;
        set { _font = string.IsNullOrWhiteSpace(value) ? "Malgun Gothic" : value; InvalidateVisual(); }
    }

    public static bool Covers(CaptionClip clip, double seconds, FrameRate rate)
    {
        var frame = rate.FloorFrames(seconds + 1e-7);
        return frame >= clip.Start && frame < clip.End;
    }

    /// <summary>Repaint only when the visible set changes.</summary>
    public double Time
    {
        set
        {
            if (Math.Abs(value - _time) <= 1e-3) return;
            var was = _time;
            _time = value;
            foreach (var clip in _captions)
                if (Covers(clip, was, _rate) != Covers(clip, value, _rate)) { InvalidateVisual(); break; }
        }
    }

    public IReadOnlyList<CaptionClip> Captions
    {
        get => _captions;
        set
        {
            _captions = value ?? [];
            if (_editingId != null && Find(_editingId) is null) CancelEdit();
            else PlaceEditor();   // the committed text resizes the box the editor sits over
            InvalidateVisual();
        }
    }

    public FrameRate Rate { set { if (_rate == value) return; _rate = value; InvalidateVisual(); } }

    public string? SelectedId { get => _selectedId; set
    {
        if (string.Equals(_selectedId, value, StringComparison.Ordinal)) return;
        CommitEdit();
        _selectedId = value;
        InvalidateVisual();
    } }

    private CaptionClip? Selected => Find(_selectedId);

    private CaptionClip? Find(string? id)
    {
        if (id is null) return null;
        foreach (var clip in _captions)
            if (string.Equals(clip.Id, id, StringComparison.Ordinal)) return clip;
        return null;
    }

    // ---------- inline text editing ----------

    /// <summary>Start editing the selected caption's words in place. The editor
    /// takes the caption's own box and style.</summary>
    public void BeginEdit()
    {
        if (Selected is not { } clip || Placement(clip) is not { } box) return;
        _editingId = clip.Id;
        var look = clip.Look;
        _editor.FontFamily = new FontFamily(_font);
        _editor.TextAlignment = Align(look.Align);
        _editor.FontSize = Math.Max(10, look.Size * Scale);
        _editor.FontWeight = look.Bold ? FontWeights.Bold : FontWeights.Normal;
        _editor.FontStyle = look.Italic ? FontStyles.Italic : FontStyles.Normal;
        _editor.Text = clip.Text;
        _editor.Visibility = Visibility.Visible;
        PlaceEditor(box);
        InvalidateVisual();
        _editor.Focus();
        _editor.SelectAll();
    }

    private double Scale => VideoRect is { } v && _videoWidth > 0 ? v.Width / _videoWidth : 1;

    private Rect? VideoRect
    {
        get
        {
            if (_videoWidth < 1 || _videoHeight < 1 || ActualWidth < 4 || ActualHeight < 4) return null;
            var scale = Math.Min(ActualWidth / _videoWidth, ActualHeight / _videoHeight);
            var width = _videoWidth * scale;
            var height = _videoHeight * scale;
            return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
        }
    }

    /// <summary>The caption's text laid out at the preview's scale, fitted to
    /// its own words and aligned by the caption's alignment.</summary>
    private FormattedText? Layout(CaptionClip caption)
    {
        if (VideoRect is not { }) return null;
        var look = caption.Look;
        var formatted = new FormattedText(string.IsNullOrEmpty(caption.Text) ? "새 자막" : caption.Text,
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(_font), look.Italic ? FontStyles.Italic : FontStyles.Normal,
                look.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(4, look.Size * Scale), Fill, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        formatted.MaxTextWidth = Math.Ceiling(formatted.Width) + 1;
        formatted.TextAlignment = Align(look.Align);   // line alignment inside the box
        return formatted;
    }

    internal static TextAlignment Align(CaptionAlign align) => align switch
    {
        CaptionAlign.Left => TextAlignment.Left,
        CaptionAlign.Right => TextAlignment.Right,
        _ => TextAlignment.Center,
    };

    /// <summary>The caption's box on screen: the laid-out text centered on the
    /// caption's own center, at least 8 pixels on each side.</summary>
    private Rect? Placement(CaptionClip caption)
    {
        if (VideoRect is not { } v || Layout(caption) is not { } formatted) return null;
        var center = new Point(v.X + caption.Look.X * Scale, v.Y + caption.Look.Y * Scale);
        return new Rect(center.X - formatted.Width / 2, center.Y - formatted.Height / 2,
            Math.Max(8, formatted.Width), Math.Max(8, formatted.Height));
    }

    /// <summary>The resize handle centered on the box's bottom-right corner.</summary>
    private static Rect HandleBox(Rect box) => new(box.Right - HandleSize / 2, box.Bottom - HandleSize / 2,
        HandleSize, HandleSize);

    private bool Visible(CaptionClip caption) => Covers(caption, _time, _rate)
        || (IsEditing && string.Equals(caption.Id, _editingId, StringComparison.Ordinal));

    /// <summary>A caption with no words paints nothing here — no box, no
    /// handle, no click target — unless it is the selected or editing caption.</summary>
    private bool Shown(CaptionClip caption) => !CaptionBurn.IsBlank(caption.Text) || IsSelected(caption)
        || (IsEditing && string.Equals(caption.Id, _editingId, StringComparison.Ordinal));

    private bool IsSelected(CaptionClip caption) => string.Equals(caption.Id, _selectedId, StringComparison.Ordinal);

    private CaptionClip? Under(Point point)
    {
        for (var i = _captions.Count - 1; i >= 0; i--)   // topmost first — later captions draw over earlier ones
        {
            var caption = _captions[i];
            if (!Visible(caption) || !Shown(caption) || Placement(caption) is not { } box) continue;
            if (!box.Contains(point) && !(IsSelected(caption) && HandleBox(box).Contains(point))) continue;
            return caption;
        }
        return null;
    }

    /// <summary>Only the painted boxes (and the selected caption's handle)
    /// take the mouse; everything else falls through to what lies beneath.</summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) =>
        Under(hitTestParameters.HitPoint) is null ? null : new PointHitTestResult(this, hitTestParameters.HitPoint);

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (Press(e.GetPosition(this), e.ClickCount)) e.Handled = true;
    }

    /// <summary>Selects the caption under the point, starts inline editing on a
    /// double press over its box, and otherwise grabs it for a move or, on the
    /// handle, a resize. True when the press landed on a caption.</summary>
    private bool Press(Point point, int clicks)
    {
        if (Under(point) is not { } clip) return false;
        if (!IsSelected(clip)) Picked?.Invoke(this, clip.Id);
        if (Selected is not { } selected || Placement(selected) is not { } box) return false;
        if (clicks == 2 && box.Contains(point)) { BeginEdit(); return true; }
        CommitEdit();
        if (Selected is not { } grabbed || Placement(grabbed) is not { } grabbedBox) return false;
        _grab = HandleBox(grabbedBox).Contains(point) ? CaptionLayerGrip.Corner : CaptionLayerGrip.Move;
        _started = false;
        _anchor = point;
        _dragId = grabbed.Id;
        _fromLook = _lastLook = grabbed.Look;
        CaptureMouse();
        return true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        if (_grab is not { } grab)
        {
            Cursor = Selected is { } clip && Placement(clip) is { } box && HandleBox(box).Contains(point)
                ? Cursors.SizeNWSE : Under(point) is { } ? Cursors.SizeAll : Cursors.Arrow;
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }
        DragTo(point, grab);
    }

    private void DragTo(Point point, CaptionLayerGrip grab)
    {
        var s = Scale <= 0 ? 1 : Scale;
        var look = grab switch
        {
            CaptionLayerGrip.Move => _fromLook with
            {
                X = Math.Clamp(_fromLook.X + (point.X - _anchor.X) / s, 0, _videoWidth),
                Y = Math.Clamp(_fromLook.Y + (point.Y - _anchor.Y) / s, 0, _videoHeight),
            },
            _ => _fromLook with
            {
                Size = Math.Clamp(_fromLook.Size + (point.X - _anchor.X + point.Y - _anchor.Y) / s, 8, 400),
            },
        };
        if (look == _lastLook) return;
        if (!_started)
        {
            _started = true;
            LookRequested?.Invoke(this, new CaptionLookEventArgs(EffectPhase.Begin, _dragId, _fromLook, grab));
            if (_grab is not { }) return;   // someone cancels inside Begin
        }
        _lastLook = look;
        LookRequested?.Invoke(this, new CaptionLookEventArgs(EffectPhase.Update, _dragId, look, grab));
    }

    private void OnUp(object sender, MouseButtonEventArgs e) => EndDrag();

    /// <summary>Right release over a caption selects it and raises
    /// <see cref="MenuRequested"/>.</summary>
    private void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        if (Under(e.GetPosition(this)) is not { } clip) return;
        if (!IsSelected(clip)) Picked?.Invoke(this, clip.Id);
        e.Handled = true;
        MenuRequested?.Invoke(this, clip.Id);
    }

    private void EndDrag()
    {
        if (_grab is not { } grab) return;
        _grab = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (_started) LookRequested?.Invoke(this, new CaptionLookEventArgs(EffectPhase.End, _dragId, _lastLook, grab));
        _started = false;
    }

    /// <summary>Abandon a drag begun but not committed: release the mouse and
    /// send a Cancel carrying the look from before the drag.
    /// False when nothing had been dragged yet.</summary>
    public bool CancelDrag()
    {
        if (_grab is not { } grab) return false;
        _grab = null;
        var began = _started;
        _started = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (began) LookRequested?.Invoke(this, new CaptionLookEventArgs(EffectPhase.Cancel, _dragId, _fromLook, grab));
        InvalidateVisual();
        return began;
    }

    // ---------- text editing lifecycle ----------

    private void OnEditorKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        { e.Handled = true; CommitEdit(); return; }
        if (e.Key == Key.Escape) { e.Handled = true; CancelEdit(); }
    }

    public void CommitEdit()
    {
        if (!IsEditing) return;
        var text = _editor.Text;
        var id = _editingId;
        _editingId = null;
        _editor.Visibility = Visibility.Collapsed;
        InvalidateVisual();
        if (id is not null && Find(id) is { } clip && clip.Text != text)
            TextCommitted?.Invoke(this, new CaptionTextEventArgs(id, text));
    }

    public void CancelEdit()
    {
        if (!IsEditing) return;
        _editingId = null;
        _editor.Visibility = Visibility.Collapsed;
        InvalidateVisual();
    }

    private void PlaceEditor(Rect? known = null)
    {
        if (!IsEditing || Find(_editingId) is not { } clip || (known ?? Placement(clip)) is not { } box) return;
        _editor.FontSize = Math.Max(10, clip.Look.Size * Scale);
        _editor.MinWidth = Math.Max(120, box.Width + 24);
        Canvas.SetLeft(_editor, Math.Max(0, box.X - HandleSize));
        Canvas.SetTop(_editor, Math.Max(0, box.Y - 6));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (VideoRect is not { }) return;   // no frame rectangle, nothing placed against it
        foreach (var caption in _captions)
        {
            if (!Visible(caption) || !Shown(caption)) continue;
            Paint(dc, caption, IsSelected(caption));
        }
    }

    private void Paint(DrawingContext dc, CaptionClip caption, bool chosen)
    {
        if (Layout(caption) is not { } formatted || Placement(caption) is not { } box) return;
        var placed = formatted.BuildGeometry(new Point(box.X + box.Width / 2 - formatted.Width / 2, box.Y));
        var look = caption.Look;
        if (chosen)
        {
            // The dashed frame padded around the box, with the resize handle on its corner.
            dc.DrawRectangle(null, Frame, Rect.Inflate(box, 6, 4));
            dc.DrawRoundedRectangle(Handle, null, HandleBox(box), 3, 3);
        }
        if (IsEditing && string.Equals(caption.Id, _editingId, StringComparison.Ordinal)) return;   // the editor shows the words
        var shown = OpacityField.Clean(look.Opacity) / 100 * (CaptionBurn.IsBlank(caption.Text) ? BlankOpacity : 1);   // a blank caption's content still shows at about a third
        if (shown < 0.999) dc.PushOpacity(shown);
        if (look.Shadow)
        {
            var offset = Math.Max(1, look.Size * 0.07 * Scale);
            dc.PushTransform(new TranslateTransform(offset, offset));
            dc.DrawGeometry(Shade, null, placed);
            dc.Pop();
        }
        // The outline strokes the words' own geometry.
        var outline = look.OutlineWidth * look.Size * Scale * 2;
        if (outline >= 0.5)
        {
            var rim = new Pen(CaptionStyle.Brush(look.Outline, "#000000"), outline) { LineJoin = PenLineJoin.Round };
            dc.DrawGeometry(null, rim, placed);
        }
        dc.DrawGeometry(CaptionStyle.Brush(look.Color, "#FFFFFF"), null, placed);
        if (shown < 0.999) dc.Pop();
    }
}

public sealed record CaptionSettings(string Font, double Scale);
