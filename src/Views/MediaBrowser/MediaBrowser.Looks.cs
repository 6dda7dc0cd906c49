/*
 * Builds the media panel's item templates at run time from XAML strings, along with the list and
 * tree row styles and the columns header. The shared string pieces (name cell, thumbnail cell,
 * editing, folder-glyph and drop triggers) are spliced into several templates, so each template
 * that includes a trigger must also contain the element names it targets: Plate, Glyph, Label or
 * RenameBox. Look writes each value into both the list's and the header's resources. ApplyLook
 * also picks the thumbnail pixel size from the view and the screen scale.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

namespace EVRARO;

// The panel's item templates, written as XAML and read at start; sizes and shown columns are dynamic resources the
// browser sets (see ApplyLook), so a slider or a tickbox changes them without building the templates again.
public sealed partial class MediaBrowser
{
    /// <summary>The columns view's detail columns, in the order of the column tickboxes: key, bound property, width, title.</summary>
    static readonly (string Key, string Property, double Width, string Title)[] Details =
        [("date", "Date", 100, "날짜"), ("size", "Size", 64, "크기"), ("length", "Length", 56, "길이"),
         ("resolution", "Resolution", 84, "해상도"), ("format", "Format", 52, "형식")];

    const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:local=\"clr-namespace:EVRARO;assembly=AXE\"";
    /// <summary>
    /// Path geometries for the glyphs: FolderData marks folders in the list views and the tree, and
    /// Play, Picture and Document are the tree's file glyphs.
    /// </summary>
    const string FolderData = "M0,1 L5,1 6.5,3 14,3 14,12 0,12 Z", Play = "M0,0 L9,5.5 0,11 Z",
        Picture = "M0,0 H12 V10 H0 Z M1.5,8.5 L4.5,4.5 7,7 8.5,5.5 10.5,8.5 Z", Document = "M0,0 H7 L10,3 V13 H0 Z";

    /// <summary>The name, and the rename box that takes its place while the row is being renamed.</summary>
    const string NameCell =
        "<TextBlock x:Name='Label' Text='{Binding Name}' TextTrimming='CharacterEllipsis' Foreground='{DynamicResource TextBrush}'/>" +
        "<TextBox x:Name='RenameBox' Visibility='Collapsed' Padding='0' Margin='-2,-1' MinWidth='60'/>";

    /// <summary>
    /// Targets Label and RenameBox, so it only works in templates that include NameCell; while
    /// IsEditing is true the text is hidden and the box shown in its place.
    /// </summary>
    const string Editing =
        "<DataTrigger Binding='{Binding IsEditing}' Value='True'><Setter TargetName='Label' Property='Visibility' Value='Collapsed'/>" +
        "<Setter TargetName='RenameBox' Property='Visibility' Value='Visible'/></DataTrigger>";

    /// <summary>
    /// Only the tree templates use this; list rows show their pick through the ListBoxItem
    /// selection that ItemStyle binds to IsPicked.
    /// </summary>
    const string Picked =
        "<DataTrigger Binding='{Binding IsPicked}' Value='True'><Setter TargetName='Plate' Property='Background' Value='{DynamicResource EdgeBrush}'/></DataTrigger>";

    /// <summary>
    /// Glyph starts collapsed in every template that has it, so only folder items show the folder
    /// shape over the thumbnail image.
    /// </summary>
    const string FolderGlyph =
        "<DataTrigger Binding='{Binding IsFolder}' Value='True'><Setter TargetName='Glyph' Property='Visibility' Value='Visible'/></DataTrigger>";

    /// <summary>The thumbnail cell of a list or columns row.</summary>
    const string ThumbCell =
        "<Border x:Name='Plate' Background='#FF17171A' CornerRadius='2' ClipToBounds='True'><Grid x:Name='Frame' Background='Transparent'>" +
        "<Image Source='{Binding Thumbnail}' Stretch='Uniform'/>" +
        "<Path x:Name='Glyph' Visibility='Collapsed' Margin='5' Stretch='Uniform' Fill='{DynamicResource DimBrush}' Data='" + FolderData + "'/></Grid></Border>";

    /// <summary>A folder lights while something is dragged over it: blue to move, green to copy.</summary>
    static string Dropping(string path) =>
        $"<DataTrigger Binding='{{Binding {path}}}' Value='{{x:Static local:BinDrop.Move}}'><Setter TargetName='Plate' Property='Background' Value='{{DynamicResource AccentBrush}}'/></DataTrigger>" +
        $"<DataTrigger Binding='{{Binding {path}}}' Value='{{x:Static local:BinDrop.Copy}}'><Setter TargetName='Plate' Property='Background' Value='#FF3B7A52'/></DataTrigger>";

    /// <summary>
    /// Parses at the moment a template method is called, and MediaBrowser calls them in field
    /// initializers and the constructor, so a markup error shows up as a XamlParseException while
    /// the browser is being built.
    /// </summary>
    static T Xaml<T>(string text) => (T)XamlReader.Parse(text.Replace("@NS", Ns));

    /// <summary>
    /// The tile's width and image height come from the Media.TileWidth and Media.TileHeight
    /// resources, and the caption row follows Media.Captions; the length badge is collapsed only
    /// when Length is the empty string.
    /// </summary>
    static DataTemplate Tile() => Xaml<DataTemplate>(
        "<DataTemplate @NS><StackPanel Width='{DynamicResource Media.TileWidth}' Margin='2' Background='Transparent'>" +
        "<Border x:Name='Plate' Height='{DynamicResource Media.TileHeight}' Background='#FF17171A' CornerRadius='3' ClipToBounds='True'>" +
        "<Grid x:Name='Frame' Background='Transparent'><Image Source='{Binding Thumbnail}' Stretch='Uniform'/>" +
        "<Path x:Name='Glyph' Visibility='Collapsed' Width='34' Height='28' Stretch='Uniform' Fill='{DynamicResource DimBrush}' Data='" + FolderData + "'/>" +
        "<TextBlock x:Name='Badge' Text='{Binding Length}' HorizontalAlignment='Right' VerticalAlignment='Bottom' Margin='3' Padding='3,0' " +
        "Background='#B0000000' Foreground='White' FontSize='10'/></Grid></Border>" +
        "<Grid Visibility='{DynamicResource Media.Captions}' Margin='1,2,1,0'>" + NameCell + "</Grid></StackPanel>" +
        "<DataTemplate.Triggers>" + Editing + FolderGlyph +
        "<DataTrigger Binding='{Binding Length}' Value=''><Setter TargetName='Badge' Property='Visibility' Value='Collapsed'/></DataTrigger>" +
        Dropping("Twin.Drop") + "</DataTemplate.Triggers></DataTemplate>");

    /// <summary>
    /// Three columns: the thumbnail, sized by Media.RowThumb; the name with SubText under it,
    /// taking the rest; and Length, sized to its text.
    /// </summary>
    static DataTemplate Row() => Xaml<DataTemplate>(
        "<DataTemplate @NS><Grid Height='{DynamicResource Media.RowHeight}' Margin='0,1' Background='Transparent'><Grid.ColumnDefinitions>" +
        "<ColumnDefinition Width='{DynamicResource Media.RowThumb}'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
        ThumbCell + "<StackPanel Grid.Column='1' VerticalAlignment='Center' Margin='6,0'><Grid>" + NameCell + "</Grid>" +
        "<TextBlock Text='{Binding SubText}' Foreground='{DynamicResource DimBrush}' FontSize='11' TextTrimming='CharacterEllipsis'/></StackPanel>" +
        "<TextBlock Grid.Column='2' Text='{Binding Length}' VerticalAlignment='Center' Margin='0,0,4,0' Foreground='{DynamicResource DimBrush}' FontSize='11'/>" +
        "</Grid><DataTemplate.Triggers>" + Editing + FolderGlyph + Dropping("Twin.Drop") + "</DataTemplate.Triggers></DataTemplate>");

    /// <summary>
    /// Column i of Details goes to grid column i + 2, after the thumbnail and the name. Header
    /// builds its columns in the same order with the same resource keys, so the titles stay over
    /// their values, and a hidden column gets width 0 in both.
    /// </summary>
    static DataTemplate ColumnsRow() => Xaml<DataTemplate>(
        "<DataTemplate @NS><Grid Height='{DynamicResource Media.RowHeight}' Margin='0,1' Background='Transparent'><Grid.ColumnDefinitions>" +
        "<ColumnDefinition Width='{DynamicResource Media.RowThumb}'/><ColumnDefinition Width='*' MinWidth='60'/>" +
        string.Concat(Details.Select(d => $"<ColumnDefinition Width='{{DynamicResource Media.Col.{d.Key}}}'/>")) + "</Grid.ColumnDefinitions>" +
        ThumbCell + "<Grid Grid.Column='1' Margin='6,0' VerticalAlignment='Center'>" + NameCell + "</Grid>" +
        string.Concat(Details.Select((d, i) => $"<TextBlock Grid.Column='{i + 2}' Text='{{Binding {d.Property}}}' VerticalAlignment='Center' " +
            "Margin='4,0' FontSize='11' TextTrimming='CharacterEllipsis' Foreground='{DynamicResource DimBrush}'/>")) +
        "</Grid><DataTemplate.Triggers>" + Editing + FolderGlyph + Dropping("Twin.Drop") + "</DataTemplate.Triggers></DataTemplate>");

    /// <summary>
    /// Children come from Items, and the Plate highlight binds Drop on the node itself, where list
    /// rows reach it through Twin.Drop.
    /// </summary>
    static HierarchicalDataTemplate TreeFolder() => Xaml<HierarchicalDataTemplate>(
        "<HierarchicalDataTemplate @NS ItemsSource='{Binding Items}'><Border x:Name='Plate' Padding='3,1' CornerRadius='2' Background='Transparent'>" +
        "<StackPanel Orientation='Horizontal'><Path Width='14' Height='11' Margin='0,0,5,0' VerticalAlignment='Center' Stretch='Uniform' " +
        "Fill='{DynamicResource DimBrush}' Data='" + FolderData + "'/><Grid>" + NameCell + "</Grid></StackPanel></Border>" +
        "<HierarchicalDataTemplate.Triggers>" + Editing + Picked + Dropping("Drop") + "</HierarchicalDataTemplate.Triggers></HierarchicalDataTemplate>");

    /// <summary>
    /// The play shape is the default. When both IsImage and IsProject are true, the later trigger
    /// wins and the Document shape is shown.
    /// </summary>
    static DataTemplate TreeFile() => Xaml<DataTemplate>(
        "<DataTemplate @NS><Border x:Name='Plate' Padding='3,1' CornerRadius='2' Background='Transparent'><StackPanel Orientation='Horizontal'>" +
        "<Path x:Name='Glyph' Width='10' Height='10' Margin='2,0,7,0' VerticalAlignment='Center' Stretch='Uniform' Fill='{DynamicResource DimBrush}' Data='" + Play + "'/>" +
        "<Grid>" + NameCell + "</Grid></StackPanel></Border><DataTemplate.Triggers>" +
        "<DataTrigger Binding='{Binding IsImage}' Value='True'><Setter TargetName='Glyph' Property='Data' Value='" + Picture + "'/></DataTrigger>" +
        "<DataTrigger Binding='{Binding IsProject}' Value='True'><Setter TargetName='Glyph' Property='Data' Value='" + Document + "'/></DataTrigger>" +
        Editing + Picked + "</DataTemplate.Triggers></DataTemplate>");

    /// <summary>
    /// Each crumb is a KeyValuePair: Key is the shown name and Value the folder path, which the Tag
    /// carries to the click handler. PreviousData is null only for the first item, so the first
    /// crumb has no separator before it.
    /// </summary>
    static DataTemplate Crumb() => Xaml<DataTemplate>(
        "<DataTemplate @NS><StackPanel Orientation='Horizontal'><TextBlock x:Name='Gap' Text='›' Margin='2,0' VerticalAlignment='Center' " +
        "Foreground='{DynamicResource DimBrush}'/><Button Content='{Binding Key}' Tag='{Binding Value}' Padding='3,0' Background='Transparent' " +
        "BorderThickness='0' Cursor='Hand' Foreground='{DynamicResource TextBrush}'/></StackPanel><DataTemplate.Triggers>" +
        "<DataTrigger Binding='{Binding RelativeSource={RelativeSource PreviousData}}' Value='{x:Null}'><Setter TargetName='Gap' Property='Visibility' Value='Collapsed'/></DataTrigger>" +
        "</DataTemplate.Triggers></DataTemplate>");

    /// <summary>A list row picks with its clip; a double-click opens it.</summary>
    Style ItemStyle() => new(typeof(ListBoxItem))
    {
        Setters =
        {
            new Setter(ListBoxItem.IsSelectedProperty, new Binding(nameof(ClipItem.IsPicked)) { Mode = BindingMode.TwoWay }),
            new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(Control.PaddingProperty, new Thickness(2)),
            new EventSetter(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(OnRowDoubleClick)),
        },
    };

    /// <summary>Every rename box the rows build is handed to the window's look once, which hooks its handlers.</summary>
    Style RenameStyle() => new(typeof(TextBox))
    {
        Setters = { new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            // Loaded can fire again when a recycled row is shown, so a box whose Tag is already
            // set was handed over before and is skipped.
            if (sender is not TextBox { Tag: null } box) return;
            // Marking the Tag first makes sure _look runs once per box.
            box.Tag = this;
            _look(box);
        })) },
    };

    /// <summary>Folder rows follow their node's fold and selection; file rows open on a double-click.</summary>
    sealed class RowStyles(Style folder, Style file) : StyleSelector
    {
        /// <summary>
        /// Any item that is not a BinNode, which in this tree means a ClipItem, gets the file
        /// style.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container) => item is BinNode ? folder : file;
    }

    /// <summary>
    /// The folder style binds IsExpanded and IsSelected two-way to the node, so folding and picking
    /// can be set from the model; the file style only handles double-clicks.
    /// </summary>
    StyleSelector TreeStyles() => new RowStyles(
        new Style(typeof(TreeViewItem))
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(BinNode.IsExpanded)) { Mode = BindingMode.TwoWay }),
                new Setter(TreeViewItem.IsSelectedProperty, new Binding(nameof(BinNode.IsSelected)) { Mode = BindingMode.TwoWay }),
            },
        },
        new Style(typeof(TreeViewItem)) { Setters = { new EventSetter(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(OnRowDoubleClick)) } });

    /// <summary>Sets a look value where the rows and the columns header find it.</summary>
    void Look(string key, object value)
    {
        // The list's resources reach every row's DynamicResource lookups.
        _parts.List.Resources[key] = value;
        // The header sits outside the list and would not find the list's resources, so each value
        // is written there as well to keep the header's column widths in step.
        _parts.ColumnsHeader.Resources[key] = value;
    }

    /// <summary>The sizes, captions and shown columns from the slider and tickboxes; the thumbnail pixels they need.</summary>
    void ApplyLook()
    {
        // The slider's list range 0 to 100 gives a row height from 22 to 80; for example, 50 gives
        // round(22 + 29) = 51.
        var row = Math.Round(22 + _listSize * 0.58);
        // The row thumbnail is 16:9 at the row height: 51 gives round(90.67) = 91.
        var thumb = Math.Round(row * 16 / 9);
        Look("Media.TileWidth", _tile);
        // The tile image is 16:9 at the tile width: 160 gives 90.
        Look("Media.TileHeight", Math.Round(_tile * 9 / 16));
        Look("Media.RowHeight", row);
        Look("Media.RowThumb", new GridLength(thumb));
        // Captions are hidden only in the tiles view with the pictures-only tickbox on. The
        // tickbox is disabled in the other views, but its state is kept.
        Look("Media.Captions", _parts.ThumbsOnly.IsChecked == true && _view == "tiles" ? Visibility.Collapsed : Visibility.Visible);
        var hidden = _settings.MediaHiddenColumns;
        // A hidden column gets zero width instead of being removed, so grid column indexes in the
        // rows and header never shift.
        foreach (var (key, _, width, _) in Details) Look("Media.Col." + key, new GridLength(hidden.Contains(key) ? 0 : width));
        // Device pixels the image must cover: the tile width in the tiles view, otherwise the row
        // thumbnail width, times the horizontal DPI scale.
        var pixels = (_view == "tiles" ? _tile : thumb) * System.Windows.Media.VisualTreeHelper.GetDpi(_parts.List).DpiScaleX;
        // Rounds up to a multiple of 64, kept between 64 and 512; for example, a 160 tile at scale
        // 1.5 gives 240 and so 256, and anything above 448 gives 512.
        var want = Math.Clamp((int)Math.Ceiling(pixels / 64) * 64, 64, 512);
        // ThumbPixels is static, so a size that has not changed leaves every clip alone; a new one
        // is stored and Restage is called on each listed clip.
        if (want == ClipItem.ThumbPixels) return;
        ClipItem.ThumbPixels = want;
        foreach (var clip in _items) clip.Restage();
    }

    /// <summary>The columns header: the titles over the detail columns and the column filter at the end.</summary>
    Grid Header()
    {
        // The left margin lines the titles up over the row content.
        var header = new Grid { Margin = new Thickness(4, 0, 0, 0) };
        void Column(string? key, string title)
        {
            var column = new ColumnDefinition();
            // A column with no key keeps the default star width, like the rows' name column; the
            // others follow the same resources as the rows.
            if (key is not null) column.SetResourceReference(ColumnDefinition.WidthProperty, key);
            header.ColumnDefinitions.Add(column);
            var text = new TextBlock { Text = title, FontSize = 11, Margin = new Thickness(4, 2, 4, 2), TextTrimming = TextTrimming.CharacterEllipsis };
            text.SetResourceReference(TextBlock.ForegroundProperty, "DimBrush");
            // Each title goes in the column just added.
            Grid.SetColumn(text, header.ColumnDefinitions.Count - 1);
            header.Children.Add(text);
        }
        // An empty title over the thumbnail column.
        Column("Media.RowThumb", "");
        Column(null, "이름");
        foreach (var (key, _, _, title) in Details) Column("Media.Col." + key, title);
        // The last, auto-sized column holds the column filter button.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // An element can have only one parent, so the filter is added only if nothing holds it
        // yet, and calling Header again adds it nowhere.
        if (_parts.ColumnFilter.Parent is null)
        {
            Grid.SetColumn(_parts.ColumnFilter, header.ColumnDefinitions.Count - 1);
            header.Children.Add(_parts.ColumnFilter);
        }
        return header;
    }
}
