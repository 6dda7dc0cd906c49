/*
 * Lets the user type a crop region as four whole numbers and returns it in Result only after
 * validation succeeds. The constructor fills the boxes from the current region and lays out
 * labels, boxes and buttons. Apply runs the checks in a fixed order and writes the first failing
 * message into the error line. When every check passes, Apply stores the rectangle and sets
 * DialogResult to true. Cancel sets DialogResult to false and leaves Result unset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO;

/// <summary>숫자로 위치와 크기를 직접 입력해 선택 영역을 정하는 창.</summary>
public sealed class CropInputDialog : Window
{
    /// <summary>확인을 눌렀을 때 정해진 영역.</summary>
    public Int32Rect Result { get; private set; }

    /// <summary>
    /// Video dimensions from the constructor that bound every check in Apply; if either is 0, no
    /// position passes the range check.
    /// </summary>
    readonly int _videoWidth;
    readonly int _videoHeight;
    readonly TextBox _x = new();
    readonly TextBox _y = new();
    readonly TextBox _width = new();
    readonly TextBox _height = new();
    /// <summary>
    /// Holds the message from the most recent failed Apply; it is only overwritten, never cleared,
    /// because a successful Apply closes the dialog.
    /// </summary>
    readonly TextBlock _error = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x9A)),
        Margin = new Thickness(0, 10, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    public CropInputDialog(Window owner, Int32Rect current, int videoWidth, int videoHeight)
    {
        _videoWidth = videoWidth;
        _videoHeight = videoHeight;
        Owner = owner;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "선택 영역 직접 입력";
        TitleBarTheme.Apply(this);
        Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1B));
        Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xF7, 0xFA));

        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // Five columns: label, 96-pixel box, an 18-pixel gap, label, 96-pixel box; Place puts X
        // and Y in row 0 and width and height in row 1.
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(96) });
        grid.RowDefinitions.Add(new());
        grid.RowDefinitions.Add(new());

        Place(grid, "가로 위치 X", _x, current.X, 0, 0);
        Place(grid, "세로 위치 Y", _y, current.Y, 3, 0);
        Place(grid, "너비", _width, current.Width, 0, 1);
        Place(grid, "높이", _height, current.Height, 3, 1);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        // IsDefault makes Enter run Apply, and IsCancel on the other button makes Escape close the
        // dialog.
        var ok = new Button { Content = "적용", Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x7F, 0xC9)), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "취소", IsCancel = true };
        ok.Click += (_, _) => Apply();
        cancel.Click += (_, _) => DialogResult = false;
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children =
            {
                new TextBlock
                {
                    Text = $"시퀀스 크기 {videoWidth} × {videoHeight} 픽셀 · 왼쪽 위가 0, 0 입니다.",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xAA, 0xB8)),
                    Margin = new Thickness(0, 0, 0, 12),
                    TextWrapping = TextWrapping.Wrap,
                },
                grid,
                _error,
                buttons,
            },
        };
        // Focus is set after the first render, when the box can take keyboard focus; selecting its
        // text lets the first keystroke replace the value.
        ContentRendered += (_, _) =>
        {
            _x.Focus();
            Keyboard.Focus(_x);
            _x.SelectAll();
        };
    }

    /// <summary>
    /// Puts the caption in the given column and the box in the next column of the same row, and
    /// shows the starting value in the box.
    /// </summary>
    static void Place(Grid grid, string label, TextBox box, int value, int column, int row)
    {
        var caption = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 5, 10, 5),
            Foreground = Brushes.White,
        };
        Grid.SetColumn(caption, column);
        Grid.SetRow(caption, row);
        box.Text = value.ToString();
        box.Margin = new Thickness(0, 5, 0, 5);
        box.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(box, column + 1);
        Grid.SetRow(box, row);
        grid.Children.Add(caption);
        grid.Children.Add(box);
    }

    /// <summary>
    /// The checks run in this order, and the first failure stops the method.
    /// </summary>
    void Apply()
    {
        // The chain short-circuits, so the first box that does not parse skips reading the rest
        // and shows the digits-only message.
        if (!Read(_x, out var x) || !Read(_y, out var y) || !Read(_width, out var width) || !Read(_height, out var height))
        {
            _error.Text = "숫자만 입력하세요.";
            return;
        }
        if (width < 16 || height < 16)
        {
            _error.Text = "너비와 높이는 16픽셀 이상이어야 합니다.";
            return;
        }
        if (x < 0 || y < 0)
        {
            _error.Text = "위치는 0 이상이어야 합니다.";
            return;
        }
        // Checking each term against the video size first keeps both operands of the sums below
        // within that size, so those sums stay small.
        if (x >= _videoWidth || y >= _videoHeight || width > _videoWidth || height > _videoHeight)
        {
            _error.Text = $"영역이 화면을 벗어납니다. 최대 {_videoWidth} × {_videoHeight} 안에서 지정하세요.";
            return;
        }
        // Example with 1920 × 1080: x 1900 and width 100 pass the check above, but 1900 + 100 =
        // 2000 > 1920, so they are rejected here.
        if (x + width > _videoWidth || y + height > _videoHeight)
        {
            _error.Text = $"영역이 화면을 벗어납니다. 최대 {_videoWidth} × {_videoHeight} 안에서 지정하세요.";
            return;
        }
        Result = new Int32Rect(x, y, width, height);
        // Setting DialogResult closes a dialog shown with ShowDialog, and the caller can then read
        // Result.
        DialogResult = true;
    }

    /// <summary>
    /// Surrounding spaces are trimmed; any other text, including decimals such as "12.5", fails and
    /// leaves value at 0.
    /// </summary>
    static bool Read(TextBox box, out int value) => int.TryParse(box.Text.Trim(), out value);
}
