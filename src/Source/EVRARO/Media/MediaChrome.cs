/*
 * Bundles references to the WPF controls of a media browsing page into one object, so code that
 * wires up the view receives every piece together. Every member except Head is marked required, so
 * an object initializer that leaves one out does not compile, and the init-only setters keep each
 * reference fixed after construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;

namespace EVRARO;

/// <summary>What the two view actions know about the page they are stamped into.</summary>
public sealed class MediaParts
{
    public required FrameworkElement Rail { get; init; }
    public required ListBox List { get; init; }
    public required TreeView Tree { get; init; }
    public required FrameworkElement TreeHost { get; init; }
    public required ItemsControl Crumbs { get; init; }
    public required ButtonBase TreeToggle { get; init; }
    public required TextBlock TreeToggleText { get; init; }
    public required System.Windows.Shapes.Path TreeToggleGlyph { get; init; }
    public required ButtonBase NewFolder { get; init; }
    public required ColumnDefinition Column { get; init; }
    public required FrameworkElement ColumnsHeader { get; init; }
    public required ButtonBase ColumnFilter { get; init; }
    public required Popup ColumnFilterPopup { get; init; }
    public required IReadOnlyList<CheckBox> ColumnBoxes { get; init; }
    public required ToggleButton ViewOptions { get; init; }
    public required FrameworkElement MoreBox { get; init; }
    public required ButtonBase SizeDown { get; init; }
    public required ButtonBase SizeUp { get; init; }
    public required CheckBox ThumbsOnly { get; init; }
    public required IReadOnlyList<ToggleButton> KindButtons { get; init; }
    /// <summary>
    /// The only optional member; it stays null unless the page supplies header tools, so code using
    /// it must check for null first.
    /// </summary>
    public ExplorerHeadTools? Head { get; init; }
    /// <summary>
    /// A callback rather than a control, so the page decides how to show the count text it is
    /// given.
    /// </summary>
    public required Action<string> CountText { get; init; }
    public required IReadOnlyList<RadioButton> ViewButtons { get; init; }
    public required RangeBase ThumbScale { get; init; }
    public required TextBlock PickCount { get; init; }
    public required CheckBox ScrubChoice { get; init; }
}
