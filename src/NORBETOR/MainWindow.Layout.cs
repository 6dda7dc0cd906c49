/*
 * Builds the main window's whole visual tree in code, with no XAML. Local helper functions set up
 * the named controls and return them, so placement, styling and nesting can be written as nested
 * calls. The method dresses the window and merges dark control styles into it. It then fills the
 * title bar, the body (media panel, viewer with toolbar and timeline, inspector), the status bar
 * and the export panel, and finally stacks them as the three rows of RootRows before making that
 * grid the window's Content. Because it only creates, styles and places elements, later wiring can
 * rely on every named part already being in its container.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Path = System.Windows.Shapes.Path;

namespace EVRARO;

public sealed partial class MainWindow {
	/// <summary>The first commit's dark plates (heads 202022, lanes 1B1B1B, …) and the export panel's notes.</summary>
	private static class Plates {
		/// <summary>
		/// Static readonly fields, so each brush is made once and the same instance is shared by
		/// every control that uses it; WarnBack is the only one here with a partly transparent
		/// alpha byte.
		/// </summary>
		public static readonly Brush Window = Paint.Solid(0xFF161618u), Head = Paint.Solid(0xFF202022u), Lane = Paint.Solid(0xFF1B1B1Bu),
			Line = Paint.Solid(0xFF2C2C2Eu), Rail = Paint.Solid(0xFF1E1E20u), Viewer = Paint.Solid(0xFF101012u), Box = Paint.Solid(0xFF232326u),
			Good = Paint.Solid(0xFF6FCF97u), Amber = Paint.Solid(0xFFE0A030u), Warn = Paint.Solid(0xFF8A5A1Eu), WarnBack = Paint.Solid(0x26E0A030u);
	}

	/// <summary>Puts the named parts into the window: title bar, media | viewer and timeline | inspector, status bar, and the
	/// export panel parked in a collapsed host. Runs in the constructor before ConnectLayout.</summary>
	private void ComposeLayout() {
		// FindResource throws when a key is missing, so a misspelled style, brush or geometry key
		// fails here while the window is being built, not later when the control draws.
		Style StyleOf(string key) => (Style)FindResource(key);
		Brush BrushOf(string key) => (Brush)FindResource(key);
		Geometry GeometryOf(string key) => (Geometry)FindResource(key);
		// The four theme brushes are looked up once and captured by the helpers below, which hand
		// them out as defaults.
		Brush text = BrushOf("TextBrush"), bright = BrushOf("BrightBrush"), dim = BrushOf("DimBrush"), accent = BrushOf("AccentBrush");
		const VerticalAlignment Mid = VerticalAlignment.Center;
		const Visibility Gone = Visibility.Collapsed;

		// Sets the row span but never a column span, so every element takes exactly one column;
		// rowSpan only matters for TrackCorner, which spans the ruler and playhead rows.
		T Cell<T>(T element, int row, int column, int rowSpan = 1) where T : UIElement {
			Grid.SetRow(element, row); Grid.SetColumn(element, column); Grid.SetRowSpan(element, rowSpan);
			return element;
		}
		T Docked<T>(T element, Dock dock) where T : UIElement { DockPanel.SetDock(element, dock); return element; }
		// Adds the children in argument order. In a DockPanel the last child takes the space left
		// over, so the filling element must come last in each call.
		T Fill<T>(T panel, params UIElement[] children) where T : Panel { foreach (var child in children) panel.Children.Add(child); return panel; }
		// Rows are vertically centred, which keeps glyphs and text of different heights on one
		// line in the toolbars.
		StackPanel Row(params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = Mid }, children);
		// Column widths and row heights as XAML writes them: "Auto * 150".
		T Lines<T>(T grid, string columns, string rows = "") where T : Grid {
			var read = new GridLengthConverter();
			// Each space-separated token goes through GridLengthConverter, so "Auto * 150" gives
			// an auto column, a star column and a 150-pixel column. An empty rows string adds no
			// row definitions, and the grid then keeps its single implicit row.
			foreach (var w in columns.Split(' ', StringSplitOptions.RemoveEmptyEntries)) grid.ColumnDefinitions.Add(new() { Width = (GridLength)read.ConvertFromInvariantString(w)! });
			foreach (var h in rows.Split(' ', StringSplitOptions.RemoveEmptyEntries)) grid.RowDefinitions.Add(new() { Height = (GridLength)read.ConvertFromInvariantString(h)! });
			return grid;
		}
		// The border brush is always Plates.Line; callers that want another edge colour set
		// BorderBrush on the returned border, as the export warning and export panel do.
		Border Plate(Border border, Brush back, Thickness edges, UIElement? child = null) {
			(border.Background, border.BorderBrush, border.BorderThickness) = (back, Plates.Line, edges);
			if (child is not null) border.Child = child;
			return border;
		}
		TextBlock Words(TextBlock block, string words, string? style = null) {
			(block.Text, block.VerticalAlignment) = (words, Mid);
			// A null style leaves the block's current Style untouched.
			if (style is not null) block.Style = StyleOf(style);
			return block;
		}
		TextBlock Say(string words, string? style = null) => Words(new TextBlock(), words, style);
		// Words runs first, so it also sets the text and centring; the 11-point size and the dim
		// default brush come after it.
		TextBlock Small(TextBlock block, string words, Brush? brush = null) { Words(block, words).FontSize = 11; block.Foreground = brush ?? dim; return block; }
		TextBlock Glyph(string code, double size = 13) => new() { Text = code, Style = StyleOf("MenuGlyph"), FontSize = size };
		// Width and height are both set to size, so every icon is square whatever the bounds of
		// its geometry.
		Path Drawn(Path path, Geometry data, double size) { (path.Data, path.Style, path.Width, path.Height) = (data, StyleOf("Icon"), size, size); return path; }
		Path Shape(string data, double size) => Drawn(new Path(), Geometry.Parse(data), size);
		// A null tip keeps any tooltip set earlier, and ??= keeps a Style already assigned, so
		// ExportConfirm or ExportSegment styles are not replaced.
		T Btn<T>(T button, object content, string? tip = null) where T : ButtonBase {
			(button.Content, button.ToolTip) = (content, tip ?? button.ToolTip);
			button.Style ??= StyleOf("TransportButton");
			return button;
		}
		// Title bar and timeline buttons take no focus: Space and the arrows stay the editor's keys.
		T Tool<T>(T button, object content, string tip) where T : ButtonBase {
			// The fixed 26 height and the right margin of 2 are defaults that several callers
			// overwrite on the returned button, for example the window buttons get NaN height and
			// zero margin.
			Btn(button, content, tip);
			(button.Focusable, button.MinWidth, button.Height, button.Padding, button.Margin) = (false, 28, 26, new(6, 0, 6, 0), new(0, 0, 2, 0));
			return button;
		}
		// Works on any Control, so it clears the chrome of the window buttons, the export close
		// button and the clip folder button alike.
		T Bare<T>(T button) where T : Control { (button.Background, button.BorderThickness) = (Brushes.Transparent, new(0)); return button; }
		StackPanel Choices(params ButtonBase[] buttons) {
			// Style is only filled when empty; since Btn already sets TransportButton, this mostly
			// changes padding and margin so the buttons pack tightly as a segmented group.
			foreach (var button in buttons) { button.Style ??= StyleOf("TransportButton"); (button.Padding, button.Margin) = (new(7, 2, 7, 2), new(0, 0, 3, 0)); }
			return Row(buttons);
		}
		Slider Range(Slider slider, double min, double max, double value, double step) {
			(slider.Minimum, slider.Maximum, slider.Value, slider.SmallChange, slider.LargeChange) = (min, max, value, step, step * 10);
			(slider.IsMoveToPointEnabled, slider.VerticalAlignment) = (true, Mid);
			return slider;
		}
		TextBlock Readout(TextBlock block, string words, double width = 44) {
			(Words(block, words).Width, block.TextAlignment) = (width, TextAlignment.Right);
			return block;
		}
		// A row: its label at the left, a readout at the right when given, the value filling the rest.
		DockPanel Labelled(string label, UIElement value, FrameworkElement? after = null, DockPanel? into = null) {
			// Passing into lets a named DockPanel, such as TcCustomRow or ExportCaptionRow, become
			// the row so other code can show or hide it as a whole; its margin is overwritten
			// either way.
			var row = into ?? new DockPanel();
			row.Margin = new(0, 3, 0, 3);
			// The 64-pixel label width lines up all rows' values in one column; ExportRangeText is
			// indented by the same 64 to sit under them.
			row.Children.Add(Docked(new TextBlock { Text = label, Width = 64, Foreground = dim, VerticalAlignment = Mid }, Dock.Left));
			if (after is not null) { after.Margin = new(6, 0, 0, 0); row.Children.Add(Docked(after, Dock.Right)); }
			// Added last so the DockPanel gives the value all the width between the label and the
			// readout.
			row.Children.Add(value);
			return row;
		}
		Border Rule() => new() { Style = StyleOf("SectionRule") };
		// An inspector section: a rule, its title with a button at the right, its rows; folded until its toggle opens it.
		void Section(StackPanel section, string title, UIElement? head, params UIElement[] rows) {
			var header = new DockPanel { Margin = new(0, 0, 0, 4) };
			// The head button is docked right before the title is added, so the title takes the
			// remaining width.
			if (head is not null) header.Children.Add(Docked(head, Dock.Right));
			header.Children.Add(Say(title, "Section"));
			// Every section starts collapsed; nothing else in this method makes one visible.
			section.Visibility = Gone;
			// The collection expression puts the header first and then spreads the rows after it,
			// all inside an indented stack under the rule.
			Fill(section, Rule(), Fill(new StackPanel { Margin = new(16, 0, 16, 6) }, [header, .. rows]));
		}
		// A splitter grip: a see-through strip with a resize cursor.
		Thumb Grip(Thumb thumb, Cursor cursor) {
			// The template is a single Border with a Transparent background, not a null one: a
			// null background is not hit-testable, and the grip would then miss the mouse over its
			// empty area.
			var strip = new FrameworkElementFactory(typeof(Border));
			strip.SetValue(Border.BackgroundProperty, Brushes.Transparent);
			(thumb.Template, thumb.Cursor) = (new ControlTemplate(typeof(Thumb)) { VisualTree = strip }, cursor);
			return thumb;
		}
		GridSplitter Splitter(GridSplitter splitter) {
			(splitter.HorizontalAlignment, splitter.ResizeDirection, splitter.ResizeBehavior) = (HorizontalAlignment.Stretch, GridResizeDirection.Columns, GridResizeBehavior.PreviousAndNext);
			(splitter.Background, splitter.Focusable) = (Plates.Window, false);
			return splitter;
		}

		// The window: no system frame; the chrome gives the resize borders, the title bar drags (OnWindowPreviewMouseLeftButtonDown).
		(Title, Width, Height, MinWidth, MinHeight) = ("AXE", Math.Min(1440, SystemParameters.WorkArea.Width), Math.Min(900, SystemParameters.WorkArea.Height), TopBarFloor, 480);
		(WindowStartupLocation, WindowStyle, Background, Foreground, UseLayoutRounding) = (WindowStartupLocation.CenterScreen, WindowStyle.None, Plates.Window, text, true);
		// CaptionHeight 0 gives the chrome no caption area of its own, and ResizeBorderThickness 6
		// keeps edge resizing even though WindowStyle is None.
		WindowChrome.SetWindowChrome(this, new WindowChrome {
			CaptionHeight = 0, ResizeBorderThickness = new(6), GlassFrameThickness = new(0), CornerRadius = new(0), UseAeroCaptionButtons = false,
		});
		// Plain controls dark, here and in the export window the panel moves to.
		var looks = new ResourceDictionary {
			[typeof(Button)] = new Style(typeof(Button), StyleOf("Flat")),
			[typeof(ToggleButton)] = new Style(typeof(ToggleButton), StyleOf("Flat")),
			[typeof(CheckBox)] = new Style(typeof(CheckBox)) { Setters = { new Setter(ForegroundProperty, text), new Setter(MarginProperty, new Thickness(0, 3, 0, 3)) } },
			[typeof(RadioButton)] = new Style(typeof(RadioButton)) { Setters = { new Setter(ForegroundProperty, text) } },
			[typeof(TreeViewItem)] = new Style(typeof(TreeViewItem)) { Setters = { new Setter(ForegroundProperty, text) } },
			[typeof(TextBox)] = new Style(typeof(TextBox)) {
				Setters = {
					new Setter(ForegroundProperty, bright), new Setter(BackgroundProperty, Plates.Box), new Setter(BorderBrushProperty, BrushOf("EdgeBrush")),
					new Setter(TextBoxBase.CaretBrushProperty, bright), new Setter(TextBoxBase.SelectionBrushProperty, accent),
					new Setter(PaddingProperty, new Thickness(3, 2, 3, 2)), new Setter(VerticalContentAlignmentProperty, Mid),
				},
			},
		};
		// The same dictionary is merged into the export panel as well, so the panel keeps these
		// looks after it leaves this window's tree.
		Resources.MergedDictionaries.Add(looks);
		ExportPanel.Resources.MergedDictionaries.Add(looks);

		// ── Title bar: mark and shaded pill | divider and menus | tools, the window buttons over the tools' last strip.
		var pillName = new TextBlock { Foreground = bright, VerticalAlignment = Mid };
		// Bound to ProjectNameRun's Text, so the pill always shows the same project name as the
		// inspector title, which is set later in this method.
		pillName.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = ProjectNameRun });
		(ShadePill.Visibility, ShadePill.Background, ShadePill.CornerRadius, ShadePill.Child) = (Gone, BrushOf("PlateBrush"), new(10), pillName);
		(ShadePill.Padding, ShadePill.Margin, ShadePill.VerticalAlignment) = (new(10, 2, 10, 2), new(0, 0, 8, 0), Mid);
		// The mark text has no Cell call, so it sits in column 0, and the pill goes into column 1.
		Fill(Lines(ShadeGroup, "Auto Auto"), new TextBlock { Text = "AXE", FontWeight = FontWeights.Bold, Foreground = bright, Margin = new(6, 0, 8, 0), VerticalAlignment = Mid },
			Cell(ShadePill, 0, 1));
		(MenuDivider.Width, MenuDivider.Height, MenuDivider.Background, MenuDivider.Margin) = (1, 18, Plates.Line, new(2, 0, 6, 0));
		(MenuBar.VerticalAlignment, MenuBurger.VerticalAlignment, MenuBurger.Visibility) = (Mid, Mid, Gone);   // ToolMenuBar shows the burger when menus fold
		TitleRest.Orientation = Orientation.Horizontal;
		Fill(TitleRest, MenuDivider, MenuBar, MenuBurger);

		Tool(TimecodeButton, "타임코드", "타임코드 겹치기");
		Tool(CaptionSectionButton, "자막", "자막 패널");
		Tool(CropSectionButton, "크롭", "크롭 패널");
		(ExportButtonText.Text, ExportButtonText.Margin, ExportButtonText.TextAlignment) = ("Export", new(6, 0, 0, 0), TextAlignment.Center);
		// The ring and the icon share one Grid cell and sit on top of each other, followed by the
		// label in the same row.
		Tool(ExportButton, Row(new Grid { Children = { ExportRing, Drawn(ExportButtonIcon, GeometryOf("Icon.Export"), 13) } }, ExportButtonText), "내보내기");
		(ExportButton.Background, ExportButton.Foreground, ExportButton.Padding, ExportButton.Margin) = (accent, bright, new(10, 0, 10, 0), new(6, 0, 8, 0));
		const double WindowButton = 46;
		(TopBarTools.Orientation, TopBarTools.VerticalAlignment) = (Orientation.Horizontal, Mid);
		// The last strip is the window buttons' room, so FitMenuBar's TopBarTools width counts them too.
		Fill(TopBarTools, TimecodeButton, CaptionSectionButton, CropSectionButton, ExportButton, Sessions, new Border { Width = 3 * WindowButton + 4 });
		Tool(MinimizeButton, Glyph("\uE921", 10), "최소화");
		Tool(MaximizeButton, Drawn(MaximizeGlyph, GeometryOf("Icon.Maximize"), 10), "최대화 · 이전 크기");
		Tool(CloseButton, Glyph("\uE8BB", 10), "닫기");
		foreach (var button in new[] { MinimizeButton, MaximizeButton, CloseButton })
			(Bare(button).Width, button.Height, button.Margin) = (WindowButton, double.NaN, new(0));
		var windowButtons = Row(MinimizeButton, MaximizeButton, CloseButton);
		(windowButtons.HorizontalAlignment, windowButtons.VerticalAlignment) = (HorizontalAlignment.Right, VerticalAlignment.Stretch);   // they stay while shaded
		(TopBarPad.Margin, TopBarPad.MinHeight) = (TitleBarSize.Inset, 30);
		// windowButtons share column 2 with TopBarTools and are right-aligned, so they land over
		// the spacer at its end; TitleRest gets the star column between the mark and the tools.
		Fill(Lines(TopBarPad, "Auto * Auto"), ShadeGroup, Cell(TitleRest, 0, 1), Cell(TopBarTools, 0, 2), Cell(windowButtons, 0, 2));
		Plate(TopBar, Plates.Head, new(0, 0, 0, 1), TopBarPad);

		// ── Body: media | splitter | viewer and timeline | splitter | inspector; the side columns fold to 40 and clamp to these bounds.
		(MediaColumn.Width, MediaColumn.MinWidth, MediaColumn.MaxWidth) = (new GridLength(300), 220, 640);
		// Both splitter columns are 6 wide, the strip each GridSplitter fills.
		MediaSplitColumn.Width = InspectorSplitColumn.Width = new(6);
		(ViewerColumn.Width, ViewerColumn.MinWidth) = (new GridLength(1, GridUnitType.Star), 360);
		(InspectorColumn.Width, InspectorColumn.MinWidth, InspectorColumn.MaxWidth) = (new GridLength(320), 260, 560);
		// The named column definitions are added in order, so indexes 0 to 4 match the Cell
		// columns used on the next line.
		foreach (var column in new[] { MediaColumn, MediaSplitColumn, ViewerColumn, InspectorSplitColumn, InspectorColumn }) Body.ColumnDefinitions.Add(column);
		// MediaRail gets no Cell call and so stays in row 0, column 0.
		Fill(Body, MediaRail, Cell(Splitter(MediaSplitter), 0, 1), Cell(EditorPane, 0, 2), Cell(Splitter(InspectorSplitter), 0, 3), Cell(InspectorRail, 0, 4));

		// ── Media panel: header, body (tree | grip | crumbs, column header, list), footer; a settings button while folded.
		Tool(MediaPanelToggle, Shape("F0 M0,0 H14 V12 H0 Z M1,1 V11 H5 V1 Z M6,1 V11 H13 V1 Z", 14), "패널 접기").Margin = new(0, 0, 4, 0);
		(TreeToggleText.Text, TreeToggleText.Margin) = ("폴더", new(5, 0, 0, 0));
		Tool(TreeToggleButton, Row(Drawn(TreeToggleGlyph, Geometry.Parse("M0,0 H5 V3 H0 Z M6,6 H11 V9 H6 Z M2,3 H3 V7 H6 V8 H2 Z"), 11), TreeToggleText),
			"폴더 트리 보이기 · 숨기기").Margin = new(0, 0, 6, 0);
		MediaHeader.Margin = new(6, 10, 8, 6);
		Fill(MediaHeader, Docked(MediaPanelToggle, Dock.Left), Docked(TreeToggleButton, Dock.Left), MediaHeadTools);

		(ViewThumbsOnly.Content, ViewThumbsOnly.ToolTip, ViewScrub.Content, ViewScrub.ToolTip) = ("썸네일만", "이름 없이 썸네일만", "훑어보기", "썸네일 위에서 마우스로 영상 훑어보기");
		ViewThumbsOnly.Margin = ViewScrub.Margin = new(0, 3, 12, 3);
		ViewMoreBox.Visibility = Gone;   // the view bar's "more" opens it
		Fill(ViewMoreBox, ViewThumbsOnly, ViewScrub);
		SavePathBox.ToolTip = "저장 폴더 · Enter 로 바꾸고 Esc 로 되돌립니다";
		Btn(SavePathBrowseButton, "…", "저장 폴더 고르기").Margin = new(4, 0, 0, 0);
		Fill(Lines(SavePathRow, "* Auto"), SavePathBox, Cell(SavePathBrowseButton, 0, 1));
		(MediaCorner.HorizontalAlignment, MediaCorner.Margin) = (HorizontalAlignment.Left, new(0, 8, 0, 0));
		MediaFooter.Margin = new(8, 4, 8, 10);
		Fill(MediaFooter, MediaViewBar, ViewMoreBox, Small(new TextBlock { Margin = new(0, 6, 0, 2) }, "저장 폴더"), SavePathRow, MediaCorner);
		// Folded to its rail, the panel keeps the corner's way to the settings.
		var foldedCorner = Tool(new Button(), Glyph("\uE713"), "설정 · 업데이트");
		// Raising ClickEvent on MediaCorner runs whatever Click handlers are attached to it, so
		// both buttons lead to the same action.
		foldedCorner.Click += (_, _) => MediaCorner.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
		(MediaFoldUpdate.Visibility, MediaFoldUpdate.Margin, MediaFoldUpdate.Child) = (Gone, new(6, 0, 6, 10), foldedCorner);

		(BinTree.Background, BinTree.BorderThickness, BinTree.Foreground) = (Brushes.Transparent, new(0), text);
		(BinTreeHost.Width, BinTreeHost.Background, BinTreeHost.Child) = (140, Plates.Lane, BinTree);
		// Five pixels wide, so the grip is easy to grab while taking little room from the list.
		Grip(BinTreeSplitter, Cursors.SizeWE).Width = 5;
		// The grip's Visibility follows BinTreeHost's, so hiding the folder tree also removes its
		// grip.
		BinTreeSplitter.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = BinTreeHost });
		// ItemsPanelTemplate needs a factory, not a panel instance, because a new panel is made
		// from it each time the template is applied.
		var crumbs = new FrameworkElementFactory(typeof(StackPanel));
		crumbs.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
		BinCrumbs.ItemsPanel = new ItemsPanelTemplate(crumbs);
		Small(PickCountText, "").Margin = new(6, 0, 0, 0);
		(ColumnDate.Content, ColumnSize.Content, ColumnLength.Content, ColumnResolution.Content, ColumnFormat.Content) = ("날짜", "크기", "길이", "해상도", "형식");
		foreach (var box in new[] { ColumnDate, ColumnSize, ColumnLength, ColumnResolution, ColumnFormat }) box.Foreground = text;   // the popup is outside the window's looks
		(ColumnFilterPopup.PlacementTarget, ColumnFilterPopup.Placement, ColumnFilterPopup.StaysOpen, ColumnFilterPopup.AllowsTransparency) =
			(ColumnFilterButton, PlacementMode.Bottom, false, true);
		ColumnFilterPopup.Child = new Border {
			Style = StyleOf("MenuPlate"), Padding = new(10, 6, 10, 6), Child = Fill(new StackPanel(), ColumnDate, ColumnSize, ColumnLength, ColumnResolution, ColumnFormat),
		};
		Btn(ColumnFilterButton, "열 ▾", "보일 열 고르기").Padding = new(6, 0, 6, 0);
		Plate(MediaColumnsHeader, Plates.Head, new(0, 0, 0, 1));   // the media browser puts its column titles and the filter button in it
		(MediaColumnsHeader.Visibility, MediaColumnsHeader.Padding) = (Gone, new(6, 2, 4, 2));   // the columns view shows it
		(RecentFiles.Background, RecentFiles.BorderThickness, RecentFiles.Foreground) = (Brushes.Transparent, new(0), text);
		ScrollViewer.SetHorizontalScrollBarVisibility(RecentFiles, ScrollBarVisibility.Disabled);   // tiles wrap at the panel's width
		// The top row docks the pick count right so the crumbs take the rest; the column header
		// sits under it, and RecentFiles, added last, fills the remaining space.
		var files = Fill(new DockPanel(), Docked(Fill(new DockPanel { Margin = new(6, 0, 6, 4) }, Docked(PickCountText, Dock.Right), BinCrumbs), Dock.Top),
			Docked(MediaColumnsHeader, Dock.Top), RecentFiles);
		// BinTreeColumn is added first, and Lines then appends "Auto *", so the grid has three
		// columns: the tree at 0, the grip at 1 and the file list at 2.
		BinTreeColumn.Width = GridLength.Auto;
		MediaBody.ColumnDefinitions.Add(BinTreeColumn);
		Fill(Lines(MediaBody, "Auto *"), BinTreeHost, Cell(BinTreeSplitter, 0, 1), Cell(files, 0, 2));
		// The bodies fill last in a panel: EditorPanels.Mount swaps each for its slot in the same panel.
		MediaRail.Background = Plates.Rail;
		// Two bottom docks stack upward, so MediaFoldUpdate sits just above the footer; MediaBody
		// is added last and fills the space between.
		MediaRail.Child = Fill(new DockPanel(), Docked(MediaHeader, Dock.Top), Docked(MediaFooter, Dock.Bottom), Docked(MediaFoldUpdate, Dock.Bottom), MediaBody);

		// ── Viewer: the picture over the toolbar over the timeline (SetTimelineHeight sizes its row).
		EditorPane.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
		EditorPane.RowDefinitions.Add(new() { Height = GridLength.Auto });
		// TimelineRow is a named definition so its height can be changed later; it starts at
		// AutoTimelineTracks.
		TimelineRow.Height = new(AutoTimelineTracks);
		EditorPane.RowDefinitions.Add(TimelineRow);
		(EditorPane.AllowDrop, EditorPane.Background, CacheView.Stretch) = (true, Plates.Window, Stretch.Fill);
		// The canvas may not have the sequence's shape: the picture is drawn at the sequence's size, fitted as the layers above fit it.
		Fill(ViewerStage, new Viewbox { Stretch = Stretch.Uniform, Child = CacheView }, CropArea, TransformArea, CaptionArea, TimecodeArea);
		CropArea.IsHitTestVisible = false;   // it takes the mouse only while the crop section is open (OnSectionToggled)
		(ViewerFrame.Background, ViewerFrame.Margin, ViewerFrame.ClipToBounds, ViewerFrame.Child) = (Plates.Viewer, new(0, 6, 0, 0), true, ViewerStage);

		// ── Timeline toolbar: tools | transport | playback, scale and caption files; its top edge drags the timeline's height.
		Tool(SelectToolButton, Shape("M0,0 V13 L3.5,9.8 L6,15 L8.2,14 L5.8,8.9 L10.5,8.9 Z", 13), "선택").IsChecked = true;
		Tool(BladeToolButton, Drawn(BladeToolIcon, GeometryOf("Icon.Blade"), 14), "자르기");
		Tool(BladeMoreButton, Say("▾"), "자르기 방식 고르기");
		(BladeMoreButton.MinWidth, BladeMoreButton.Padding, BladeMoreButton.Margin) = (14, new(2, 0, 2, 0), new(0, 0, 8, 0));
		Tool(SnapToolButton, Shape("F0 M1,0 H5 V7 A3,3 0 0 0 11,7 V0 H15 V7 A7,7 0 0 1 1,7 Z", 13), "스냅").IsChecked = true;
		Tool(LinkToolButton, Glyph("\uE71B"), "링크").IsChecked = true;
		Tool(MarkInButton, "In", "In 표시 · 재생 헤드 자리");
		Tool(StepBackButton, Shape("M0,0 H2 V12 H0 Z M11,0 V12 L3,6 Z", 11), "한 프레임 뒤로");
		// The pause glyph starts collapsed; the play and pause glyphs share one Grid cell, so only
		// the play glyph shows at first.
		Drawn(PauseGlyph, Geometry.Parse("M0,0 H4 V12 H0 Z M7,0 H11 V12 H7 Z"), 12).Visibility = Gone;
		// MinWidth 42 is wider than Tool's 28, keeping the play button steady whichever glyph is
		// showing.
		Tool(PlayButton, new Grid { Children = { Drawn(PlayGlyph, Geometry.Parse("M0,0 L10,6 L0,12 Z"), 12), PauseGlyph } }, "재생 · 멈춤").MinWidth = 42;
		Tool(StepForwardButton, Shape("M9,0 H11 V12 H9 Z M0,0 V12 L8,6 Z", 11), "한 프레임 앞으로");
		Tool(MarkOutButton, "Out", "Out 표시 · 재생 헤드 자리");
		Tool(LoopButton, Glyph("\uE8EE"), "반복 재생");
		Tool(SelectionLoopButton, Glyph("\uE8ED"), "선택 구간 반복");
		Tool(RamPlayButton, Small(new TextBlock(), "RAM", text), "RAM 프리뷰");
		ViewerScaleText.Text = "맞춤";
		Tool(ViewerScaleButton, Row(ViewerScaleText, Say(" ▾")), "미리보기 배율 · 해상도").Margin = new(8, 0, 8, 0);
		Tool(LoadCaptionsButton, "자막 열기", "자막 불러오기 (.captions.json)");
		Tool(SaveCaptionsButton, "자막 저장", "자막 저장 (.captions.json)");
		// The transport row is added to the toolbar last, so it takes the middle space between the
		// two docked groups and is centred there.
		var transport = Row(MarkInButton, StepBackButton, PlayButton, StepForwardButton, MarkOutButton);
		transport.HorizontalAlignment = HorizontalAlignment.Center;
		var toolbar = Fill(new DockPanel(), Docked(Row(SelectToolButton, BladeToolButton, BladeMoreButton, SnapToolButton, LinkToolButton), Dock.Left),
			Docked(Row(LoopButton, SelectionLoopButton, RamPlayButton, ViewerScaleButton, LoadCaptionsButton, SaveCaptionsButton), Dock.Right), transport);
		Grip(TimelineSplitter, Cursors.SizeNS);
		(TimelineSplitter.Height, TimelineSplitter.VerticalAlignment, TimelineSplitter.Margin) = (7, VerticalAlignment.Top, new(0, -5, 0, 0));
		Plate(TimelineToolbar, Plates.Head, new(0, 1, 0, 1), new Grid { Children = { toolbar, TimelineSplitter } }).Padding = new(6, 4, 6, 4);

		// ── Timeline: the position corner over the heads | the ruler and the playhead over the lanes | the bars.
		(PositionText.FontFamily, PositionText.FontSize, PositionText.Foreground, PositionText.Text) = (new FontFamily("Consolas"), 16, bright, "0:00:00:00");
		Small(PositionSubText, "").FontSize = 10;
		(PositionPanel.VerticalAlignment, PositionPanel.Margin, PositionPanel.Background, PositionPanel.Cursor) = (Mid, new(10, 0, 6, 0), Brushes.Transparent, Cursors.Hand);
		PositionPanel.ToolTip = "재생 위치 · 누르면 프레임 번호를 크게";
		Plate(TrackCorner, Plates.Head, new(0, 0, 1, 1), Fill(PositionPanel, PositionText, PositionSubText));
		(Ruler.Height, Ruler.HorizontalAlignment, Ruler.RenderTransform) = (RulerHeight, HorizontalAlignment.Left, RulerShift);
		// The playhead slides with the ruler; its thumb (11 wide) runs over the ruler's plot: 8 in, 24 short (TimeRuler's inset).
		Range(Playhead, 0, 1, 0, 1d / 30);
		(Playhead.Focusable, Playhead.HorizontalAlignment, Playhead.Margin, Playhead.RenderTransform, Playhead.ToolTip) =
			(false, HorizontalAlignment.Left, new(2.5, 1, 0, 1), RulerShift, "재생 헤드");
		// LayoutUpdated fires after every layout pass, so the width is only rewritten when it
		// moves by more than half a pixel. Otherwise setting Width would queue another pass, which
		// would fire the handler again.
		Ruler.LayoutUpdated += (_, _) => {
			// Subtracts 8 + 24 = 32 and adds back the 11-pixel thumb. For an AxisWidth of 600 this
			// gives 579; if AxisWidth is NaN, the ruler's ActualWidth is used, and the result
			// never drops below zero.
			var width = Math.Max(0, (double.IsNaN(Ruler.AxisWidth) ? Ruler.ActualWidth : Ruler.AxisWidth) - 32 + 11);
			// Written as a negated comparison so that a NaN Playhead.Width, which makes the
			// difference NaN and the comparison false, still gets a real width.
			if (!(Math.Abs(Playhead.Width - width) <= 0.5)) Playhead.Width = width;
		};
		(TrackHeads.VerticalAlignment, TrackHeads.RenderTransform, TrackHeadArea.ClipToBounds, TrackHeadArea.Background) = (VerticalAlignment.Top, HeadShift, true, Plates.Head);
		// The heads scroll by the HeadShift transform inside a clipped area, not by a scroll
		// viewer of their own.
		TrackHeadArea.Children.Add(TrackHeads);
		(TrackStack.HorizontalAlignment, TrackStack.VerticalAlignment) = (HorizontalAlignment.Left, VerticalAlignment.Top);
		(TrackScroller.HorizontalScrollBarVisibility, TrackScroller.VerticalScrollBarVisibility) = (ScrollBarVisibility.Hidden, ScrollBarVisibility.Hidden);
		(TrackScroller.Background, TrackScroller.Focusable, TrackScroller.Content) = (Plates.Lane, false, TrackStack);
		(TrackVBar.Orientation, TrackHBar.Orientation) = (Orientation.Vertical, Orientation.Horizontal);
		// Columns are heads at 150, lanes as star and a vertical bar at Auto; rows are the ruler
		// at RulerHeight, the playhead at Auto, the lanes as star and the horizontal bar at Auto.
		// TrackCorner spans the ruler and playhead rows.
		TimelineFrame.Child = Fill(Lines(new Grid { Background = Plates.Lane }, "150 * Auto", $"{RulerHeight} Auto * Auto"), Cell(TrackCorner, 0, 0, 2),
			Cell(new Grid { ClipToBounds = true, Background = Plates.Window, Children = { Ruler } }, 0, 1),
			Cell(new Grid { ClipToBounds = true, Background = Plates.Window, Children = { Playhead } }, 1, 1),
			Cell(TrackHeadArea, 2, 0), Cell(TrackScroller, 2, 1), Cell(TrackVBar, 2, 2), Cell(TrackHBar, 3, 1));
		// ViewerFrame has no Cell call, so it takes row 0, the star-sized picture row.
		Fill(EditorPane, ViewerFrame, Cell(TimelineToolbar, 1, 0), Cell(TimelineFrame, 2, 0));

		// ── Inspector: title and fold button over the clip, caption, crop and timecode sections.
		Words(InspectorTitle, "인스펙터", "Section");
		// The toggle's margin is cleared to zero so it sits flush with the header's right edge.
		Tool(InspectorToggle, Shape("F0 M0,0 H14 V12 H0 Z M1,1 V11 H8 V1 Z M9,1 V11 H13 V1 Z", 14), InspectorLook.Tip(true, null)).Margin = new(0);
		InspectorHeader.Margin = new(14, 10, 6, 6);
		// The title takes the star column and the toggle the Auto column beside it.
		Fill(Lines(InspectorHeader, "* Auto"), InspectorTitle, Cell(InspectorToggle, 0, 1));

		(ProjectNameRun.Text, ProjectDirtyRun.Foreground) = ("새 프로젝트", Plates.Amber);
		ProjectTitleText.Inlines.Add(ProjectNameRun);
		ProjectTitleText.Inlines.Add(ProjectDirtyRun);
		(ProjectTitleText.Style, ProjectTitleText.FontSize, ProjectTitleText.TextTrimming, ProjectTitleText.Margin) = (StyleOf("Section"), 14, TextTrimming.CharacterEllipsis, new(16, 2, 16, 8));
		Words(ClipEmptyText, "클립을 고르면 원본 파일의 정보가 여기에 나옵니다", "Note").Margin = new(16, 0, 16, 6);
		var info = Lines(new Grid(), "Auto *");
		(string, FrameworkElement)[] facts = [("파일", ClipFileText), ("해상도", ClipSizeText), ("프레임", ClipFpsText), ("길이", ClipLengthText),
			("용량", ClipBytesText), ("코덱", ClipCodecText), ("폴더", ClipPathButton)];
		// Each pass adds one Auto row, puts the label in column 0 and the value in column 1 of
		// that row, so row i matches facts[i].
		for (var i = 0; i < facts.Length; i++) {
			var (label, value) = facts[i];
			info.RowDefinitions.Add(new() { Height = GridLength.Auto });
			Fill(info, Cell(new TextBlock { Text = label, Style = StyleOf("MenuInfoLabel"), Margin = new(0, 2, 10, 2), VerticalAlignment = Mid }, i, 0), Cell(value, i, 1));
			// Only TextBlock values are restyled here; ClipPathButton is a button and gets its
			// look on the lines below.
			if (value is TextBlock fact) (fact.Foreground, fact.TextTrimming, fact.VerticalAlignment) = (bright, TextTrimming.CharacterEllipsis, Mid);
		}
		Bare(Btn(ClipPathButton, "—")).IsEnabled = false;   // ShowClipInfo enables it with a folder
		(ClipPathButton.HorizontalContentAlignment, ClipPathButton.Padding) = (HorizontalAlignment.Left, new(0, 1, 0, 1));
		(ClipInfoBox.Style, ClipInfoBox.Margin, ClipInfoBox.Visibility, ClipInfoBox.Child) = (StyleOf("MenuInfoCard"), new(16, 0, 16, 6), Gone, info);
		Fill(ClipPanel, ProjectTitleText, ClipEmptyText, ClipInfoBox, Effects);

		// Captions: the shared font and scale, then the picked caption's text, look, place and time.
		Btn(AddCaptionButton, Row(Drawn(new Path(), GeometryOf("Icon.Plus"), 10), Say(" 자막 넣기")), "재생 헤드 자리에 자막 넣기").FontSize = 11;
		Btn(CapFontButton, "글꼴", "자막 글꼴 고르기").HorizontalContentAlignment = HorizontalAlignment.Left;
		Words(CaptionHintText, "타임라인이나 화면에서 자막을 고르면 여기서 고칩니다", "Note").Margin = new(0, 4, 0, 2);
		(CapText.AcceptsReturn, CapText.TextWrapping, CapText.MinHeight, CapText.MaxHeight, CapText.Margin) = (true, TextWrapping.Wrap, 56, 140, new(0, 4, 0, 4));
		(CapText.VerticalContentAlignment, CapText.VerticalScrollBarVisibility) = (VerticalAlignment.Top, ScrollBarVisibility.Auto);
		(CapBold.FontWeight, CapItalic.FontStyle) = (FontWeights.Bold, FontStyles.Italic);
		// The tuples are deconstructed in the loop header, so each of the six frame buttons gets
		// its words, tip, margin and padding from one line of the table.
		foreach (var (button, words, tip) in new[] {
			(CapFrameLeft, "왼쪽", "화면 왼쪽에 맞춤"), (CapFrameCenterX, "가운데", "화면 가로 가운데"), (CapFrameRight, "오른쪽", "화면 오른쪽에 맞춤"),
			(CapFrameTop, "위", "화면 위에 맞춤"), (CapFrameMiddle, "가운데", "화면 세로 가운데"), (CapFrameBottom, "아래", "화면 아래에 맞춤") })
			(Btn(button, words, tip).Margin, button.Padding) = (new(0, 0, 3, 3), new(4, 2, 4, 2));
		foreach (var (box, tip) in new[] { (CapX, "가로 자리 (px, 상자 가운데)"), (CapY, "세로 자리 (px, 상자 가운데)"), (CapStart, "시작 (초)"), (CapEnd, "끝 (초)") })
			(box.Width, box.ToolTip) = (64, tip);
		Btn(CapDeleteButton, Row(Drawn(new Path(), GeometryOf("Icon.Trash"), 11), Say(" 자막 지우기")), "고른 자막 지우기");
		(CapDeleteButton.Foreground, CapDeleteButton.HorizontalAlignment, CapDeleteButton.Margin) = (BrushOf("DangerBrush"), HorizontalAlignment.Left, new(0, 8, 0, 0));
		(CapColorField.ToolTip, CapOutlineField.ToolTip, CaptionPanel.Visibility) = ("글자 색", "외곽선 색", Gone);   // the panel shows while a caption is picked
		// CaptionPanel holds the per-caption controls and is itself one row of the caption
		// section, after the hint text.
		Fill(CaptionPanel, CapText,
			Labelled("크기", Range(CapSize, 8, 400, 48, 1), Readout(CapSizeText, "48px")),
			Labelled("색", Row(CapColorField, Small(new TextBlock { Margin = new(12, 0, 6, 0) }, "외곽선"), CapOutlineField)),
			Labelled("선 굵기", Range(CapOutlineWidth, 0, 0.2, 0, 0.005), Readout(CapOutlineText, "없음")),
			Labelled("불투명도", CapOpacity),
			Labelled("효과", Choices(Btn(CapBold, "B", "굵게"), Btn(CapItalic, "I", "기울임"), Btn(CapShadow, "그림자", "그림자"))),
			Labelled("줄 맞춤", Choices(Btn(CapAlignLeft, Glyph("\uE8E4", 12), "왼쪽 정렬"), Btn(CapAlignCenter, Glyph("\uE8E3", 12), "가운데 정렬"),
				Btn(CapAlignRight, Glyph("\uE8E2", 12), "오른쪽 정렬"))),
			Labelled("화면 맞춤", Fill(new UniformGrid { Columns = 3 }, CapFrameLeft, CapFrameCenterX, CapFrameRight, CapFrameTop, CapFrameMiddle, CapFrameBottom)),
			Labelled("자리", Row(Say("X "), CapX, Say("   Y "), CapY)),
			Labelled("시간", Row(CapStart, Say(" → "), CapEnd)),
			CapDeleteButton);
		// AddCaptionButton becomes the section's head button; the font and scale rows before
		// CaptionPanel stay visible whether or not a caption is picked.
		Section(CaptionSection, "자막", AddCaptionButton, Labelled("글꼴", CapFontButton),
			Labelled("글자 배율", Range(CapScale, 0.4, 3, 1, 0.05), Readout(CapScaleText, "100%")), CaptionHintText, CaptionPanel);

		Words(CropInfoText, "화면에서 끌어 남길 영역을 고르세요 · 오른쪽 클릭으로 메뉴", "Note").Margin = new(0, 0, 0, 6);
		Btn(CropApplyButton, "잘라 내보내기", "고른 영역만 잘라 내보냅니다");
		(CropApplyButton.Background, CropApplyButton.Foreground, CropApplyButton.Margin) = (accent, bright, new(0, 8, 0, 0));
		// With a null head, the crop section's title has nothing docked to its right.
		Section(CropSection, "크롭", null, CropInfoText, Choices(Btn(CropEditButton, "숫자로…", "영역을 숫자로 적기"), Btn(CropSquareButton, "1:1", "가운데 정사각형 영역"),
			Btn(CropClearButton, "해제", "크롭 영역 지우기")), CropApplyButton);

		Btn(TimecodeResetButton, "기본값", "타임코드 설정을 기본값으로").FontSize = 11;
		// Chained assignment left-aligns all three, so none of them stretches across the
		// inspector's width.
		TimecodeSample.HorizontalAlignment = TcColorField.HorizontalAlignment = TcCustomFps.HorizontalAlignment = HorizontalAlignment.Left;
		Words(TimecodeInfoText, "영상 위에 프레임 번호와 시간을 겹쳐 보이고, 내보낼 때 구워 넣습니다", "Note").Margin = new(0, 0, 0, 4);
		(TcCustomFps.Width, TcCustomFps.ToolTip, TcCustomRow.Visibility) = (64, "셀 프레임 수 (1–480) · Enter", Gone);   // the row shows with the custom rate
		Section(TimecodeSection, "타임코드", TimecodeResetButton,
			new Border { Background = Brushes.Black, CornerRadius = new(3), Padding = new(8, 6, 8, 6), Margin = new(0, 2, 0, 6), Child = TimecodeSample },
			TimecodeInfoText,
			Labelled("표시", Choices(Btn(TcShowFrame, "프레임 번호", "프레임 번호 보이기"), Btn(TcShowTime, "시간", "시간 보이기"))),
			Labelled("기준", Choices(Btn(TcRateClip, "클립", "클립의 프레임 레이트로 세기"), Btn(TcRate24, "24", "24 fps 로 세기"), Btn(TcRate30, "30", "30 fps 로 세기"),
				Btn(TcRate60, "60", "60 fps 로 세기"), Btn(TcRateCustom, "직접", "프레임 레이트 직접 적기"))),
			Labelled("fps", TcCustomFps, into: TcCustomRow),
			Labelled("글꼴", Choices(Btn(TcFontAnalog, "디지털", "일곱 칸 숫자"), Btn(TcFontDefault, "기본", "Segoe UI 글꼴"), Btn(TcFontSystem, "시스템", "고른 글꼴"))),
			Labelled("자리", Choices(Btn(TcPlaceTop, "위", "화면 위쪽"), Btn(TcPlaceBottom, "아래", "화면 아래쪽"))),
			Labelled("크기", Range(TcSize, 8, 200, 34, 1), Readout(TcSizeText, "34")),
			Labelled("색", TcColorField), Labelled("불투명도", TcOpacity));

		(InspectorBody.VerticalScrollBarVisibility, InspectorBody.HorizontalScrollBarVisibility, InspectorBody.Focusable) = (ScrollBarVisibility.Auto, ScrollBarVisibility.Disabled, false);
		// The four inspector parts stack in one scrolling column; the sections add their height
		// only once expanded.
		InspectorBody.Content = Fill(new StackPanel { Margin = new(0, 0, 0, 16) }, ClipPanel, CaptionSection, CropSection, TimecodeSection);
		InspectorRail.Background = Plates.Rail;
		// The body is added last and fills below the docked header, scrolling on its own when the
		// sections grow tall.
		InspectorRail.Child = Fill(new DockPanel(), Docked(InspectorHeader, Dock.Top), InspectorBody);

		// ── Status bar: the stop button while exporting, then the last message.
		Tool(StatusStop, Row(Shape("M0,0 H8 V8 H0 Z", 8), Say(" 멈추기")), "내보내기 멈추기");
		(StatusStop.Visibility, StatusStop.Height, StatusStop.Margin, StatusStop.FontSize) = (Gone, 18, new(4, 2, 0, 2), 11);
		(StatusText.Margin, StatusText.VerticalAlignment, StatusText.TextTrimming, StatusText.Foreground) = (new(8, 0, 8, 0), Mid, TextTrimming.CharacterEllipsis, dim);
		// The stop button is docked left, and the status text fills the rest and trims with an
		// ellipsis when it is too long.
		Plate(StatusBar, Plates.Head, new(0, 1, 0, 0), Fill(new DockPanel(), Docked(StatusStop, Dock.Left), StatusText));

		// ── Export panel, parked until ExportWindow takes it; ShowExportWindow places that window by its Width and Margin.
		Tool(Bare(ExportCloseButton), Glyph("\uE8BB", 10), "닫기 · Esc");
		var exportTitle = Say("내보내기", "Section");
		exportTitle.FontSize = 14;
		(ExportTitleBar.Background, ExportTitleBar.Margin) = (Brushes.Transparent, new(0, 0, 0, 2));   // the panel drags by it
		Fill(ExportTitleBar, Docked(ExportCloseButton, Dock.Right), exportTitle);
		Small(ExportCodecText, "").Margin = new(0, 0, 0, 8);
		ExportResolutionValue.Text = ExportSizeValue.Text = "—";
		(ExportSizeUnit.FontSize, ExportSizeUnit.Foreground) = (12, dim);
		var resolution = new TextBlock { Style = StyleOf("MenuInfoValue") };
		resolution.Inlines.Add(ExportResolutionValue);
		var size = new TextBlock { Style = StyleOf("MenuInfoValue") };
		// The size value and its unit are two runs in one TextBlock, so they wrap and align as a
		// single line of text.
		size.Inlines.AddRange(new[] { ExportSizeValue, ExportSizeUnit });
		// The two figures sit side by side in equal star columns.
		var figures = Fill(Lines(new Grid(), "* *"), Fill(new StackPanel(), Say("해상도", "MenuInfoLabel"), resolution),
			Cell(Fill(new StackPanel(), Say("예상 크기", "MenuInfoLabel"), size), 0, 1));
		(ExportRatioFill.Width, ExportRatioRest.Width) = (new GridLength(0, GridUnitType.Star), new GridLength(1, GridUnitType.Star));
		var ratio = new Grid { Height = 4, Margin = new(0, 6, 0, 4), Background = BrushOf("EdgeBrush"), Children = { new Border { Background = accent } } };
		ratio.ColumnDefinitions.Add(ExportRatioFill);
		ratio.ColumnDefinitions.Add(ExportRatioRest);
		Small(ExportRatioText, "", text);
		Small(ExportEstimate, "영상을 먼저 불러오세요");
		Small(ExportRangeText, "").Margin = new(64, 0, 0, 4);
		foreach (var (choice, words, tip) in new[] {
			(ExportRangeOnly, "In – Out", "In 부터 Out 까지만"), (ExportWhole, "전체", "타임라인 전체"), (ExportCaptionNone, "빼기", "자막 없이"),
			(ExportCaptionTrack, "자막 트랙", "켜고 끄는 자막 트랙으로 (다시 굽지 않음)"), (ExportCaptionBurn, "굽기", "자막을 화면에 구워 넣기") })
			(choice.Content, choice.ToolTip, choice.Style) = (words, tip, StyleOf("ExportSegment"));
		// The defaults are In–Out range, burned captions and timecode on; the audio box is checked
		// just below.
		ExportRangeOnly.IsChecked = ExportCaptionBurn.IsChecked = ExportTimecode.IsChecked = true;
		(ExportAudio.Content, ExportTimecode.Content, ExportCrop.Content) = ("소리 넣기", "타임코드 넣기", "크롭 영역만");
		ExportAudio.IsChecked = true;
		// Starts collapsed in Plates.Good colour.
		Small(ExportFastText, "", Plates.Good).Visibility = Gone;
		(ExportFastText.TextWrapping, ExportFastText.Margin) = (TextWrapping.Wrap, new(0, 6, 0, 0));
		(ExportWarnTitle.Foreground, ExportWarnTitle.FontWeight, ExportWarnTitle.TextWrapping) = (bright, FontWeights.SemiBold, TextWrapping.Wrap);
		(ExportWarnWhy.Style, ExportWarnWhy.FontSize, ExportWarnWhy.Margin) = (StyleOf("Note"), 11, new(0, 2, 0, 0));
		Small(ExportFixLabel, "더 빨리 저장하려면").Margin = new(0, 8, 0, 0);
		// Plate sets the Line brush first, and this replaces it with amber to match the warning's
		// tint.
		Plate(ExportWarn, Plates.WarnBack, new(1), Fill(new StackPanel(), ExportWarnTitle, ExportWarnWhy, ExportFixLabel, ExportFixes)).BorderBrush = Plates.Amber;
		(ExportWarn.Visibility, ExportWarn.CornerRadius, ExportWarn.Padding, ExportWarn.Margin) = (Gone, new(4), new(10, 8, 10, 8), new(0, 8, 0, 0));
		ExportContainerChoices.Orientation = Orientation.Horizontal;   // BuildContainerChoices fills it
		(ExportContainerTrack.Background, ExportContainerTrack.CornerRadius, ExportContainerTrack.Padding, ExportContainerTrack.HorizontalAlignment, ExportContainerTrack.Child) =
			(Plates.Window, new(4), new(2), HorizontalAlignment.Left, ExportContainerChoices);
		Range(ExportQuality, 1, 100, 100, 1);
		// Disabled at 50% to start.
		Range(ExportScale, 10, 100, 50, 1).IsEnabled = false;   // until "shrink" is checked
		// TickFrequency is left at its default of 1, so snapping to ticks keeps both sliders on
		// whole percentages.
		ExportQuality.IsSnapToTickEnabled = ExportScale.IsSnapToTickEnabled = true;
		(ExportShrink.Content, ExportShrink.Margin, ExportNameInput.ToolTip) = ("크기 줄이기", new(0, 0, 8, 0), "비워 두면 알아서 이름을 짓습니다");
		Btn(ChooseFolderButton, "저장 폴더…", "저장 폴더 지정").Margin = new(0, 0, 3, 0);
		Btn(OpenFolderButton, "폴더 열기", "저장 폴더를 탐색기에서 열기").Margin = new(3, 0, 0, 0);
		(OutputPreview.Style, OutputPreview.FontSize, OutputPreview.Margin) = (StyleOf("Note"), 11, new(0, 6, 0, 0));
		(ExportConfirmText.Text, ExportConfirmText.FontWeight, ExportConfirmText.Foreground) = ("내보내기", FontWeights.SemiBold, bright);
		Small(ExportConfirmSize, "", Paint.Solid(0xCCFFFFFFu));
		// Blue to go, amber when the save re-encodes (Tag "warn").
		var confirm = new Style(typeof(Button), StyleOf("Flat")) { Setters = { new Setter(BackgroundProperty, accent) } };
		// When Tag equals "warn" the button turns Plates.Warn, and any other Tag value falls back
		// to the accent background from the base setters.
		confirm.Triggers.Add(new Trigger { Property = TagProperty, Value = "warn", Setters = { new Setter(BackgroundProperty, Plates.Warn) } });
		(ExportConfirm.Style, ExportConfirm.HorizontalContentAlignment, ExportConfirm.Padding, ExportConfirm.Margin) =
			(confirm, HorizontalAlignment.Stretch, new(12, 8, 12, 8), new(0, 10, 0, 0));
		// The size text is docked right, and the label fills the rest.
		ExportConfirm.Content = Fill(new DockPanel(), Docked(ExportConfirmSize, Dock.Right), ExportConfirmText);
		(ExportPanel.Width, ExportPanel.Margin, ExportPanel.Padding, ExportPanel.CornerRadius) = (340, new(12), new(16, 10, 16, 16), new(8));
		// The panel body is one stack, with rules splitting the info, the export choices, the
		// format and quality settings, and the file settings.
		Plate(ExportPanel, Plates.Rail, new(1), Fill(new StackPanel(), ExportTitleBar, ExportCodecText, figures, ratio, ExportRatioText, ExportEstimate, Rule(),
			Labelled("구간", Row(ExportRangeOnly, ExportWhole)), ExportRangeText, ExportAudio, ExportTimecode, ExportCrop,
			Labelled("자막", Row(ExportCaptionNone, ExportCaptionTrack, ExportCaptionBurn), into: ExportCaptionRow),
			ExportFastText, ExportWarn, Rule(),
			Labelled("형식", ExportContainerTrack),
			Labelled("화질", ExportQuality, Readout(ExportQualityText, "100%", 40)),
			Fill(new DockPanel { Margin = new(0, 3, 0, 3) }, Docked(ExportShrink, Dock.Left), Docked(Readout(ExportScaleText, "50%", 40), Dock.Right), ExportScale),
			Rule(), Labelled("파일 이름", ExportNameInput),
			Fill(new UniformGrid { Columns = 2, Margin = new(0, 4, 0, 0) }, ChooseFolderButton, OpenFolderButton),
			OutputPreview, ExportConfirm)).BorderBrush = BrushOf("EdgeBrush");
		(ExportHost.Visibility, ExportHost.Content) = (Gone, ExportPanel);

		// ── The window's rows: title bar, body, status bar (SetContentVisible rewrites these three heights).
		RootRows.RowDefinitions.Add(new() { Height = TitleBarSize.Row });
		RootRows.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
		RootRows.RowDefinitions.Add(new() { Height = new GridLength(22) });
		// ExportHost shares row 1 with Body and is added after it, so once made visible it draws
		// on top of the body.
		Fill(RootRows, TopBar, Cell(Body, 1, 0), Cell(StatusBar, 2, 0), Cell(ExportHost, 1, 0));
		Content = RootRows;
	}
}
