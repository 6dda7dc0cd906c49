/*
 * Overlays the preview with a selection box kept in video pixel coordinates. The video is fitted
 * inside the canvas with one scale factor and centred, and conversions go between screen and video
 * coordinates through that fitted area. A left-drag builds a temporary region, and releasing the
 * button reports it through RegionPicked without storing it. The owner commits a region only by
 * calling Show, which redraws the box and raises SelectionChanged. A right-click inside the
 * committed region opens a menu whose items raise the other events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EVRARO;

/// <summary>
/// 미리보기에 그려지는 선택 영역.
/// 드래그로 만들고, 영상 범위에서 벗어나지 않게 제한한다.
/// 우클릭하면 현재 상태를 알려 주는 메뉴가 열린다.
/// </summary>
public sealed class CropSelector : Canvas
{
    /// <summary>실제로 그려지는 선택 테두리.</summary>
    readonly Rectangle _box;
    /// <summary>
    /// Video size, with 0 meaning unknown; while either is 0 VideoRect is null, so dragging, the
    /// menu and the box are all disabled.
    /// </summary>
    int _videoWidth;
    int _videoHeight;
    /// <summary>
    /// The mouse-down point in canvas coordinates, clamped into the video area; each move builds
    /// the rectangle from it.
    /// </summary>
    Point _anchor;
    /// <summary>
    /// True from mouse-down until EndDrag; while set, Selection returns _drawn, which is null until
    /// the first move.
    /// </summary>
    bool _dragging;

    /// <summary>지금 정해진 영역. 드래그 중에는 현재 그리는 영역을 돌려준다.</summary>
    public Int32Rect? Selection => _dragging ? _drawn : _region;

    /// <summary>시퀀스 크기.</summary>
    public (int, int) VideoSize => (_videoWidth, _videoHeight);

    /// <summary>영역이 바뀌었을 때.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>사용자가 새 영역을 잡았거나 우클릭 메뉴로 바꾼 경우. 영상 좌표의 영역을 뜻한다.</summary>
    public event EventHandler<Int32Rect?>? RegionPicked;

    /// <summary>우클릭 메뉴에서 "자르기"를 고른 경우.</summary>
    public event EventHandler? CropRequested;

    /// <summary>숫자 입력 대화 상자를 열 때.</summary>
    public event EventHandler? ManualEntryRequested;

    public CropSelector()
    {
        _box = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        Background = Brushes.Transparent;
        ClipToBounds = true;
        Children.Add(_box);
        SizeChanged += (_, _) => Draw();
        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        MouseRightButtonUp += OnRightUp;
        // Runs EndDrag if capture is lost some other way; the call from ReleaseMouseCapture inside
        // EndDrag returns early because _dragging is already false.
        LostMouseCapture += (_, _) => EndDrag();
    }

    /// <summary>시퀀스 크기. 모르면 0.</summary>
    public void SetVideo(int width, int height)
    {
        // Negative sizes are stored as 0, and the cross cursor appears only once a size is known.
        _videoWidth = width > 0 ? width : 0;
        _videoHeight = height > 0 ? height : 0;
        Cursor = _videoWidth > 0 ? Cursors.Cross : Cursors.Arrow;
        Draw();
    }

    /// <summary>정해진 영역을 보여 준다. 사용자 조작을 알리지는 않는다.</summary>
    public void Show(Int32Rect? region)
    {
        if (_region == region) return;
        _region = region;
        // During a drag the new region is stored but not drawn, so the box the user is drawing
        // stays on screen; EndDrag redraws and raises SelectionChanged.
        if (_dragging) return;
        Draw();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>선택 영역 없음으로 되돌린다. 사용자 조작을 알리지는 않는다.</summary>
    public void Clear() => Show(null);

    /// <summary>
    /// 현재 영역을 그 가운데에서 가로세로가 같은 정사각형으로 바꾼다.
    /// 한 변은 짧은 쪽과 영상의 짧은 변을 넘지 않고 짝수로 맞춘다.
    /// 가운데를 유지하다가 가장자리를 넘으면 안으로 밀어 넣는다.
    /// </summary>
    public Int32Rect? SquareOf()
    {
        if (_region is not { } rect) return null;
        // The shorter side is rounded down to even, with a minimum of 16. Example: 300 × 201 at
        // (100, 50) gives side 200, x 100 + 50 = 150, y 50 + 0 = 50.
        var side = Math.Max(16, Math.Min(rect.Width, rect.Height) / 2 * 2);
        side = Math.Min(side, Math.Min(_videoWidth, _videoHeight));
        // The centred position is pushed back inside the video; Math.Max keeps the upper bound
        // from going negative.
        var x = Math.Clamp(rect.X + (rect.Width - side) / 2, 0, Math.Max(0, _videoWidth - side));
        var y = Math.Clamp(rect.Y + (rect.Height - side) / 2, 0, Math.Max(0, _videoHeight - side));
        // When the video size is unknown the side becomes 0, so the result is null.
        return side < 1 ? null : new Int32Rect(x, y, side, side);
    }

    /// <summary>영상이 화면 안에서 차지하는 영역.</summary>
    Rect? VideoRect
    {
        get
        {
            if (_videoWidth < 1 || _videoHeight < 1 || ActualWidth < 4 || ActualHeight < 4) return null;
            // Example: a 1000 × 600 canvas with 1920 × 1080 video gives scale min(0.521, 0.556) =
            // 0.521, an area of 1000 × 562.5, and a top offset of 18.75.
            var scale = Math.Min(ActualWidth / _videoWidth, ActualHeight / _videoHeight);
            var width = _videoWidth * scale;
            var height = _videoHeight * scale;
            return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
        }
    }

    void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (VideoRect is not { } area) return;
        _anchor = Clamp(e.GetPosition(this), area);
        _dragging = true;
        _drawn = null;
        CaptureMouse();
        Draw();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || VideoRect is not { } area) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // 누른 채로 창 밖에서 떼면 마우스를 받지 못해 여기까지 끌고 온다.
            EndDrag();
            return;
        }
        var point = Clamp(e.GetPosition(this), area);
        // Rect built from two points is normalised, so dragging up or left still gives a positive
        // width and height.
        _drawn = ToSource(new Rect(_anchor, point), area);
        Draw();
    }

    void OnUp(object sender, MouseButtonEventArgs e) => EndDrag();

    void EndDrag()
    {
        if (!_dragging) return;
        _dragging = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // A region smaller than 16 pixels on either side counts as no region, so a plain click
        // reports null.
        var drawn = _drawn is { Width: >= 16, Height: >= 16 } rect ? rect : (Int32Rect?)null;
        _drawn = null;
        // Only reports a change; _region stays as it was until the owner calls Show with the
        // picked value.
        if (drawn != _region) RegionPicked?.Invoke(this, drawn);
        Draw();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        if (OpenMenu(e.GetPosition(this))) e.Handled = true;
    }

    /// <summary>화면 위치 at에 선택 영역 메뉴를 연다. 영역이 없으면 열지 않는다.</summary>
    public bool OpenMenu(Point at)
    {
        // The menu opens only when the right-click lands inside the committed region's box;
        // returning true lets OnRightUp mark the click handled.
        if (_dragging || _region is not { } sel || VideoRect is not { } area) return false;
        if (!ToScreen(sel, area).Contains(at)) return false;

        var menu = new ContextMenu
        {
            PlacementTarget = this,
            MinWidth = 236,
        };
        menu.Items.Add(InfoCard(sel));
        menu.Items.Add(Item("\uE7A8", "선택 영역 자르기", () => CropRequested?.Invoke(this, EventArgs.Empty), true));
        menu.Items.Add(Item("\uE711", "선택 영역 해제", () => RegionPicked?.Invoke(this, null), true));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("\uE799", "1:1 비율로 변경", () =>
        {
            if (SquareOf() is { } square) RegionPicked?.Invoke(this, square);
        }, sel.Width != sel.Height));
        menu.Items.Add(Item("\uE70F", "선택 영역 직접 입력…", () => ManualEntryRequested?.Invoke(this, EventArgs.Empty), true));
        menu.IsOpen = true;
        return true;
    }

    /// <summary>현재 영역 크기와 시퀀스 크기를 보여 주는 카드.</summary>
    Border InfoCard(Int32Rect sel)
    {
        var stack = new StackPanel();
        stack.Children.Add(Text("선택 영역", "MenuInfoLabel"));
        stack.Children.Add(Text($"{sel.Width} × {sel.Height}", "MenuInfoValue"));
        stack.Children.Add(Text($"위치 {sel.X}, {sel.Y}  ·  시퀀스 {_videoWidth} × {_videoHeight}", "MenuInfoNote"));
        // TryFindResource returns null for a missing key, so the card then falls back to the
        // default Border style.
        return new Border { Style = TryFindResource("MenuInfoCard") as Style, Child = stack };
    }

    TextBlock Text(string text, string styleKey) => new()
    {
        Text = text,
        Style = TryFindResource(styleKey) as Style,
    };

    MenuItem Item(string glyph, string header, Action run, bool enabled)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
            Icon = Text(glyph, "MenuGlyph"),
        };
        item.Click += (_, _) => run();
        return item;
    }

    static Point Clamp(Point point, Rect area) => new(
        Math.Clamp(point.X, area.Left, area.Right),
        Math.Clamp(point.Y, area.Top, area.Bottom));

    Int32Rect ToSource(Rect screen, Rect area)
    {
        // One factor serves both axes because VideoRect keeps the video's aspect ratio.
        var scale = area.Width / _videoWidth;
        // Example with scale 0.5: a point 100.4 pixels right of the area gives 200.8, which rounds
        // to 201.
        var x = (int)Math.Round((screen.X - area.X) / scale);
        var y = (int)Math.Round((screen.Y - area.Y) / scale);
        var width = (int)Math.Round(screen.Width / scale);
        var height = (int)Math.Round(screen.Height / scale);
        // The position is clamped to the video first, and the size is then limited to the space
        // left, so the result never passes the right or bottom edge.
        x = Math.Clamp(x, 0, _videoWidth);
        y = Math.Clamp(y, 0, _videoHeight);
        return new Int32Rect(x, y, Math.Clamp(width, 0, _videoWidth - x), Math.Clamp(height, 0, _videoHeight - y));
    }

    Rect ToScreen(Int32Rect source, Rect area)
    {
        var scale = area.Width / _videoWidth;
        return new Rect(area.X + source.X * scale, area.Y + source.Y * scale, source.Width * scale, source.Height * scale);
    }

    void Draw()
    {
        if (_box is null) return;
        // The box is hidden when there is no selection, no fitted area, or an empty size.
        if (Selection is not { } selection || VideoRect is not { } area
            || selection.Width < 1 || selection.Height < 1)
        {
            _box.Visibility = Visibility.Collapsed;
            return;
        }
        var screen = ToScreen(selection, area);
        Canvas.SetLeft(_box, screen.X);
        Canvas.SetTop(_box, screen.Y);
        _box.Width = Math.Max(1, screen.Width);
        _box.Height = Math.Max(1, screen.Height);
        _box.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// _region is the committed region set only by Show, and _drawn is the in-progress drag region,
    /// both in video pixels.
    /// </summary>
    Int32Rect? _region;
    Int32Rect? _drawn;
}
