/*
 * Builds the media panel's two bars from small flat tool buttons. One is a horizontal strip with
 * picture and video toggles and a new-folder button. The other is a docked foot with a dimmed text
 * on the left, and on the right the three view radio buttons, a size slider between minus and plus
 * buttons, and a more-options toggle. Both classes make their buttons through the shared Tool
 * helper. They only lay out and expose their controls and attach no handlers of their own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EVRARO;

/// <summary>The media panel head's tools: a new folder, and whether pictures and videos are shown.</summary>
public sealed class ExplorerHeadTools : StackPanel
{
    public Button NewFolder { get; } = ExplorerViewBar.Tool<Button>("+", "새 폴더");
    public ToggleButton Image { get; } = ExplorerViewBar.Tool<ToggleButton>("그림", "그림 보이기");
    public ToggleButton Video { get; } = ExplorerViewBar.Tool<ToggleButton>("영상", "영상 보이기");

    public ExplorerHeadTools()
    {
        Orientation = Orientation.Horizontal;
        Children.Add(Image);
        Children.Add(Video);
        Children.Add(NewFolder);
    }
}

/// <summary>The media panel's foot: the count on the left; the views, the size and more options on the right.</summary>
public sealed class ExplorerViewBar : DockPanel
{
    /// <summary>
    /// Long count texts end in an ellipsis instead of pushing into the right-hand tools.
    /// </summary>
    readonly TextBlock _left = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };

    public RadioButton Tiles { get; } = Tool<RadioButton>("▦", "타일");
    public RadioButton List { get; } = Tool<RadioButton>("☰", "목록");
    public RadioButton Columns { get; } = Tool<RadioButton>("▥", "자세히");
    public Button Down { get; } = Tool<Button>("−", "작게");
    public Slider Size { get; } = new() { Width = 72, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
    public Button Up { get; } = Tool<Button>("+", "크게");
    public ToggleButton More { get; } = Tool<ToggleButton>("⋯", "보기 설정");

    public string LeftText { get => _left.Text; set => _left.Text = value; }

    public ExplorerViewBar()
    {
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        // The array order is the left-to-right order of the tools on the bar.
        foreach (UIElement part in new UIElement[] { Tiles, List, Columns, Down, Size, Up, More }) right.Children.Add(part);
        // The right-docked group is added before _left, so _left, as the DockPanel's last child,
        // fills whatever width is left.
        SetDock(right, Dock.Right);
        Children.Add(right);
        // A resource reference, so the text picks up a later change to DimBrush.
        _left.SetResourceReference(TextBlock.ForegroundProperty, "DimBrush");
        Children.Add(_left);
    }

    /// <summary>
    /// Tool gives each button its text and tip, small margins and the Flat style, and makes it
    /// unfocusable so a click leaves keyboard focus where it was. ExplorerHeadTools uses it too.
    /// </summary>
    internal static T Tool<T>(string text, string tip) where T : ButtonBase, new()
    {
        var tool = new T { Content = text, ToolTip = tip, Focusable = false, Margin = new Thickness(1, 0, 1, 0), Padding = new Thickness(6, 1, 6, 1) };
        tool.SetResourceReference(StyleProperty, "Flat");
        return tool;
    }
}
