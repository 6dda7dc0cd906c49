/*
 * Builds the main editor window in code. Every named part is an internal field created by its own
 * initializer, so each one exists before the constructor body runs. The constructor composes the
 * visual tree, subscribes handlers to the parts' events in ConnectLayout, creates the media
 * browser, then runs SetUp, always in that order. The fields are the state shared with the rest of
 * this partial class, where the handlers wired here live. Several handlers serve more than one
 * control, and most toggles report both of their state changes to one handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace EVRARO;

/// <summary>
/// The MainWindow class is a unified interface for the video editor and color grader.
/// </summary>
public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost {
	// Title bar.
	internal Grid RootRows = new();
	/// <summary>
	/// TopBar's SizeChanged handler runs after any layout pass that changes the bar's size,
	/// including the window's first layout, not only when the user resizes the window.
	/// </summary>
	internal Border TopBar = new();
	internal Grid TopBarPad = new();
	internal Grid ShadeGroup = new();
	internal Border ShadePill = new();
	internal StackPanel TitleRest = new();
	internal Border MenuDivider = new();
	internal Menu MenuBar = new();
	internal Menu MenuBurger = new();
	internal StackPanel TopBarTools = new();
	internal ToggleButton TimecodeButton = new();
	internal ToggleButton CaptionSectionButton = new();
	internal ToggleButton CropSectionButton = new();
	internal Button ExportButton = new();
	internal System.Windows.Shapes.Path ExportButtonIcon = new();
	internal TextBlock ExportButtonText = new();
	internal ExportRing ExportRing = new();
	/// <summary>
	/// Sessions raises ToolRequested, LaunchFailed and SettingsRequested. Its settings event shares
	/// OnSettingsRequested with MediaCorner, so both controls reach the same handler.
	/// </summary>
	internal AxToolbar Sessions = new();
	/// <summary>
	/// These three buttons do nothing on their own; they act only through the Click handlers wired
	/// in ConnectLayout.
	/// </summary>
	internal Button MinimizeButton = new();
	internal Button MaximizeButton = new();
	internal System.Windows.Shapes.Path MaximizeGlyph = new();
	internal Button CloseButton = new();

	// Body columns.
	internal Grid Body = new();
	internal ColumnDefinition MediaColumn = new();
	internal ColumnDefinition MediaSplitColumn = new();
	internal ColumnDefinition ViewerColumn = new();
	internal ColumnDefinition InspectorSplitColumn = new();
	internal ColumnDefinition InspectorColumn = new();

	// Media panel.
	internal Border MediaRail = new();
	internal DockPanel MediaHeader = new();
	internal Button MediaPanelToggle = new();
	internal ExplorerHeadTools MediaHeadTools = new();
	internal Button TreeToggleButton = new();
	internal System.Windows.Shapes.Path TreeToggleGlyph = new();
	internal TextBlock TreeToggleText = new();
	internal Grid MediaBody = new();
	internal ColumnDefinition BinTreeColumn = new();
	/// <summary>
	/// BinTreeSplitter is a bare Thumb. DragDelta fires on every mouse move during a drag and
	/// DragCompleted fires once at the end, so live resizing and end-of-drag work go to separate
	/// handlers.
	/// </summary>
	internal Thumb BinTreeSplitter = new();
	internal Border BinTreeHost = new();
	internal TreeView BinTree = new();
	internal TextBlock PickCountText = new();
	internal ItemsControl BinCrumbs = new();
	internal Border MediaColumnsHeader = new();
	internal Button ColumnFilterButton = new();
	internal Popup ColumnFilterPopup = new();
	internal CheckBox ColumnDate = new();
	internal CheckBox ColumnSize = new();
	internal CheckBox ColumnLength = new();
	internal CheckBox ColumnResolution = new();
	internal CheckBox ColumnFormat = new();
	internal ListBox RecentFiles = new();
	internal StackPanel MediaFooter = new();
	internal ExplorerViewBar MediaViewBar = new();
	internal WrapPanel ViewMoreBox = new();
	internal CheckBox ViewThumbsOnly = new();
	internal CheckBox ViewScrub = new();
	internal Grid SavePathRow = new();
	/// <summary>
	/// SavePathBox commits through both KeyDown and LostFocus, so one edit can reach its handlers
	/// twice: once on a key press and again when focus leaves.
	/// </summary>
	internal TextBox SavePathBox = new();
	internal Button SavePathBrowseButton = new();
	internal UpdateCorner MediaCorner = new();
	internal Border MediaFoldUpdate = new();
	/// <summary>
	/// MediaSplitter and InspectorSplitter both report only DragCompleted, to OnPanelSplitterDone.
	/// A GridSplitter resizes its columns by itself, so the handler runs once per drag, after the
	/// new widths are in place.
	/// </summary>
	internal GridSplitter MediaSplitter = new();

	// Viewer.
	internal Grid EditorPane = new();
	internal RowDefinition TimelineRow = new();
	internal Border ViewerFrame = new();
	internal Grid ViewerStage = new();
	internal Image CacheView = new();
	internal CropSelector CropArea = new();
	internal TransformHandles TransformArea = new();
	internal CaptionLayer CaptionArea = new();
	internal TimecodeOverlay TimecodeArea = new();

	// Timeline toolbar.
	internal Border TimelineToolbar = new();
	internal ToggleButton SelectToolButton = new();
	internal ToggleButton BladeToolButton = new();
	internal System.Windows.Shapes.Path BladeToolIcon = new();
	internal Button BladeMoreButton = new();
	internal ToggleButton SnapToolButton = new();
	internal ToggleButton LinkToolButton = new();
	internal Button MarkInButton = new();
	internal Button StepBackButton = new();
	internal Button PlayButton = new();
	internal System.Windows.Shapes.Path PlayGlyph = new();
	internal System.Windows.Shapes.Path PauseGlyph = new();
	internal Button StepForwardButton = new();
	internal Button MarkOutButton = new();
	internal ToggleButton LoopButton = new();
	internal ToggleButton SelectionLoopButton = new();
	internal ToggleButton RamPlayButton = new();
	internal Button ViewerScaleButton = new();
	internal TextBlock ViewerScaleText = new();
	internal Button LoadCaptionsButton = new();
	internal Button SaveCaptionsButton = new();

	// Timeline.
	internal Border TimelineFrame = new();
	internal Border TrackCorner = new();
	internal StackPanel PositionPanel = new();
	internal TextBlock PositionText = new();
	internal TextBlock PositionSubText = new();
	internal TimeRuler Ruler = new();
	/// <summary>
	/// RulerShift and HeadShift are translations, and WPF ignores translation when it lays out
	/// elements, so changing their offsets moves the ruler and track heads without a remeasure.
	/// </summary>
	internal TranslateTransform RulerShift = new();
	internal Grid TrackHeadArea = new();
	internal StackPanel TrackHeads = new();
	internal TranslateTransform HeadShift = new();
	internal ScrollViewer TrackScroller = new();
	internal StackPanel TrackStack = new();
	/// <summary>
	/// Both scroll bars report Scroll to OnTrackBarScroll. ScrollBar.Scroll comes from user
	/// interaction with the bar, not from setting Value in code, so the handler can update Value
	/// without re-entering itself.
	/// </summary>
	internal ScrollBar TrackVBar = new();
	internal ScrollBar TrackHBar = new();
	/// <summary>
	/// Playhead's ValueChanged fires for changes made in code as well as for user drags, so any
	/// code that moves the slider also reaches OnSeek.
	/// </summary>
	internal Slider Playhead = new();
	/// <summary>
	/// TimelineSplitter is a Thumb like BinTreeSplitter, with live moves on DragDelta and final
	/// work on DragCompleted.
	/// </summary>
	internal Thumb TimelineSplitter = new();

	// Inspector.
	internal GridSplitter InspectorSplitter = new();
	internal Border InspectorRail = new();
	internal Grid InspectorHeader = new();
	internal TextBlock InspectorTitle = new();
	internal Button InspectorToggle = new();
	internal ScrollViewer InspectorBody = new();
	internal StackPanel ClipPanel = new();
	internal TextBlock ProjectTitleText = new();
	/// <summary>
	/// Two separate Runs let the project name and its dirty marker change independently within one
	/// piece of flowing text.
	/// </summary>
	internal Run ProjectNameRun = new();
	internal Run ProjectDirtyRun = new();
	internal TextBlock ClipEmptyText = new();
	internal Border ClipInfoBox = new();
	internal TextBlock ClipFileText = new();
	internal TextBlock ClipSizeText = new();
	internal TextBlock ClipFpsText = new();
	internal TextBlock ClipLengthText = new();
	internal TextBlock ClipBytesText = new();
	internal TextBlock ClipCodecText = new();
	internal Button ClipPathButton = new();
	internal ClipInspector Effects = new();

	// Captions.
	internal StackPanel CaptionSection = new();
	internal Button AddCaptionButton = new();
	internal Button CapFontButton = new();
	internal TextBlock CapScaleText = new();
	internal Slider CapScale = new();
	internal TextBlock CaptionHintText = new();
	internal StackPanel CaptionPanel = new();
	internal TextBox CapText = new();
	internal TextBlock CapSizeText = new();
	internal Slider CapSize = new();
	internal ColorField CapColorField = new();
	internal ColorField CapOutlineField = new();
	internal TextBlock CapOutlineText = new();
	internal Slider CapOutlineWidth = new();
	internal OpacityField CapOpacity = new();
	/// <summary>
	/// The caption style toggles are wired through Click, not Checked. Click is raised only by user
	/// clicks, so setting IsChecked from code, for example when showing another caption, does not
	/// call OnCapStyleChanged.
	/// </summary>
	internal ToggleButton CapBold = new();
	internal ToggleButton CapItalic = new();
	internal ToggleButton CapShadow = new();
	/// <summary>
	/// All three alignment toggles share OnCapAlignClick, and the six frame buttons below share
	/// OnCapFrameAlignClick, so those handlers must tell the buttons apart by sender.
	/// </summary>
	internal ToggleButton CapAlignLeft = new();
	internal ToggleButton CapAlignCenter = new();
	internal ToggleButton CapAlignRight = new();
	internal Button CapFrameLeft = new();
	internal Button CapFrameCenterX = new();
	internal Button CapFrameRight = new();
	internal Button CapFrameTop = new();
	internal Button CapFrameMiddle = new();
	internal Button CapFrameBottom = new();
	/// <summary>
	/// CapX, CapY, CapStart and CapEnd commit on focus loss or on a key press, as wired by the loop
	/// in ConnectLayout.
	/// </summary>
	internal TextBox CapX = new();
	internal TextBox CapY = new();
	internal TextBox CapStart = new();
	internal TextBox CapEnd = new();
	internal Button CapDeleteButton = new();

	// Crop.
	internal StackPanel CropSection = new();
	internal TextBlock CropInfoText = new();
	internal Button CropApplyButton = new();
	internal Button CropEditButton = new();
	internal Button CropSquareButton = new();
	internal Button CropClearButton = new();

	// Timecode overlay.
	internal StackPanel TimecodeSection = new();
	internal TimecodePreview TimecodeSample = new();
	internal TextBlock TimecodeInfoText = new();
	/// <summary>
	/// The timecode toggles also use Click, so a state set from code, such as after a reset, does
	/// not re-enter their handlers. Buttons within each group (show, rate, font, place) share one
	/// handler.
	/// </summary>
	internal ToggleButton TcShowFrame = new();
	internal ToggleButton TcShowTime = new();
	internal ToggleButton TcRateClip = new();
	internal ToggleButton TcRate24 = new();
	internal ToggleButton TcRate30 = new();
	internal ToggleButton TcRate60 = new();
	internal ToggleButton TcRateCustom = new();
	internal DockPanel TcCustomRow = new();
	/// <summary>
	/// TcCustomFps uses the same commit pattern as the caption boxes: LostKeyboardFocus plus
	/// KeyDown.
	/// </summary>
	internal TextBox TcCustomFps = new();
	internal ToggleButton TcFontAnalog = new();
	internal ToggleButton TcFontDefault = new();
	internal ToggleButton TcFontSystem = new();
	internal ToggleButton TcPlaceTop = new();
	internal ToggleButton TcPlaceBottom = new();
	internal TextBlock TcSizeText = new();
	internal Slider TcSize = new();
	internal ColorField TcColorField = new();
	internal OpacityField TcOpacity = new();
	internal Button TimecodeResetButton = new();

	// Status bar.
	internal Border StatusBar = new();
	internal Button StatusStop = new();
	internal TextBlock StatusText = new();

	// Export panel.
	internal ContentControl ExportHost = new();
	internal Border ExportPanel = new();
	internal DockPanel ExportTitleBar = new();
	internal Button ExportCloseButton = new();
	internal TextBlock ExportCodecText = new();
	internal Run ExportResolutionValue = new();
	internal Run ExportSizeValue = new();
	internal Run ExportSizeUnit = new();
	internal ColumnDefinition ExportRatioFill = new();
	internal ColumnDefinition ExportRatioRest = new();
	internal TextBlock ExportRatioText = new();
	internal TextBlock ExportEstimate = new();
	internal TextBlock ExportRangeText = new();
	/// <summary>
	/// Only Checked is wired on the export radio buttons. When buttons share a group, picking one
	/// raises Checked on it, so every change of choice is still seen.
	/// </summary>
	internal RadioButton ExportRangeOnly = new();
	internal RadioButton ExportWhole = new();
	internal CheckBox ExportAudio = new();
	internal CheckBox ExportTimecode = new();
	internal CheckBox ExportCrop = new();
	internal DockPanel ExportCaptionRow = new();
	internal RadioButton ExportCaptionNone = new();
	internal RadioButton ExportCaptionTrack = new();
	internal RadioButton ExportCaptionBurn = new();
	internal TextBlock ExportFastText = new();
	internal Border ExportWarn = new();
	internal TextBlock ExportWarnTitle = new();
	internal TextBlock ExportWarnWhy = new();
	internal TextBlock ExportFixLabel = new();
	internal StackPanel ExportFixes = new();
	internal Border ExportContainerTrack = new();
	internal StackPanel ExportContainerChoices = new();
	internal TextBlock ExportQualityText = new();
	/// <summary>
	/// ExportQuality and ExportScale share OnExportOptionChanged with the option checkboxes. One
	/// method group can convert to both RoutedEventHandler and
	/// RoutedPropertyChangedEventHandler&lt;double&gt; only if its argument parameter is
	/// RoutedEventArgs or a base of it.
	/// </summary>
	internal Slider ExportQuality = new();
	internal CheckBox ExportShrink = new();
	internal TextBlock ExportScaleText = new();
	internal Slider ExportScale = new();
	internal TextBox ExportNameInput = new();
	internal Button ChooseFolderButton = new();
	internal Button OpenFolderButton = new();
	internal TextBlock OutputPreview = new();
	internal Button ExportConfirm = new();
	internal TextBlock ExportConfirmText = new();
	internal TextBlock ExportConfirmSize = new();

	/// <summary>
	/// Initializes a new instance of the MainWindow class.
	/// </summary>
	public MainWindow() {
		// ComposeLayout runs before ConnectLayout, so the tree is assembled before any handler is
		// attached; no handler wired below can fire while the tree is being built.
		ComposeLayout();
		ConnectLayout();
		// _media is assigned after the handlers are wired and before SetUp, so it is already set
		// when SetUp runs.
		_media = CreateMediaBrowser();
		SetUp();
	}

	/// <summary>Hooks the window's named parts to their handlers.</summary>
	private void ConnectLayout() {
		// PreviewMouseLeftButtonDown tunnels down from the window, so this handler sees every left
		// press in the window before the control under the pointer does.
		PreviewMouseLeftButtonDown += OnWindowPreviewMouseLeftButtonDown;

		// Title bar.
		TopBar.SizeChanged += OnTopBarSizeChanged;
		// Loaded can fire more than once if MenuBar leaves the tree and is added again, so its
		// handler may run repeatedly.
		MenuBar.Loaded += OnMenuBarLoaded;
		// TimecodeButton sends both Checked and Unchecked to one handler, so OnTimecodeChanged
		// runs on each flip in either direction, whether from a click or from code.
		TimecodeButton.Checked += OnTimecodeChanged;
		TimecodeButton.Unchecked += OnTimecodeChanged;
		// The caption and crop section buttons share OnSectionToggled for both transitions, so one
		// handler sees every change to either section.
		CaptionSectionButton.Checked += OnSectionToggled;
		CaptionSectionButton.Unchecked += OnSectionToggled;
		CropSectionButton.Checked += OnSectionToggled;
		CropSectionButton.Unchecked += OnSectionToggled;
		ExportButton.Click += OnExportPopoverClick;
		Sessions.ToolRequested += OnToolRequested;
		Sessions.LaunchFailed += OnToolLaunchFailed;
		Sessions.SettingsRequested += OnSettingsRequested;
		MinimizeButton.Click += OnMinimizeClick;
		MaximizeButton.Click += OnMaximizeClick;
		CloseButton.Click += OnWindowCloseClick;

		// Media panel.
		MediaPanelToggle.Click += OnMediaPanelToggleClick;
		BinTreeSplitter.DragDelta += OnBinTreeSplitterDrag;
		BinTreeSplitter.DragCompleted += OnBinTreeSplitterDone;
		SavePathBox.KeyDown += OnSavePathKeyDown;
		SavePathBox.LostFocus += OnSavePathLostFocus;
		SavePathBrowseButton.Click += OnSavePathBrowseClick;
		MediaCorner.SettingsRequested += OnSettingsRequested;
		MediaSplitter.DragCompleted += OnPanelSplitterDone;

		// Viewer.
		EditorPane.DragEnter += OnMediaDragOver;
		EditorPane.DragOver += OnMediaDragOver;
		EditorPane.Drop += OnMediaDrop;

		// Timeline toolbar.
		SelectToolButton.Click += OnSelectToolClick;
		BladeToolButton.Click += OnBladeToolClick;
		BladeMoreButton.Click += OnBladeMoreClick;
		SnapToolButton.Click += OnSnapToolClick;
		LinkToolButton.Click += OnLinkToolClick;
		MarkInButton.Click += OnMarkInClick;
		StepBackButton.Click += OnStepBackClick;
		PlayButton.Click += OnPlayClick;
		StepForwardButton.Click += OnStepForwardClick;
		MarkOutButton.Click += OnMarkOutClick;
		LoopButton.Checked += OnLoopChanged;
		LoopButton.Unchecked += OnLoopChanged;
		SelectionLoopButton.Checked += OnSelectionLoopChanged;
		SelectionLoopButton.Unchecked += OnSelectionLoopChanged;
		RamPlayButton.Checked += OnRamPreviewChanged;
		RamPlayButton.Unchecked += OnRamPreviewChanged;
		ViewerScaleButton.Click += OnViewerScaleClick;
		LoadCaptionsButton.Click += OnLoadCaptionsClick;
		SaveCaptionsButton.Click += OnSaveCaptionsClick;

		// Timeline.
		TimelineFrame.PreviewMouseWheel += OnTracksWheel;
		// The pan handlers use preview (tunnelling) events on TimelineFrame, so they run before
		// the tracks' own mouse handling. LostMouseCapture covers capture ending without a
		// mouse-up reaching PreviewMouseUp.
		TimelineFrame.PreviewMouseDown += OnTimelinePanDown;
		TimelineFrame.PreviewMouseMove += OnTimelinePanMove;
		TimelineFrame.PreviewMouseUp += OnTimelinePanUp;
		TimelineFrame.LostMouseCapture += OnTimelinePanLost;
		// TrackCorner, TrackHeadArea and TrackScroller share OnTimelineBlankRightClick, while
		// TrackStack has its own right-click handler.
		TrackCorner.MouseRightButtonUp += OnTimelineBlankRightClick;
		PositionPanel.MouseLeftButtonUp += OnPositionTextClick;
		TrackHeadArea.MouseRightButtonUp += OnTimelineBlankRightClick;
		// ScrollChanged fires for offset changes made by the user or by code, and also when the
		// extent or viewport changes, not only on scrolling.
		TrackScroller.ScrollChanged += OnTracksScrolled;
		TrackScroller.MouseRightButtonUp += OnTimelineBlankRightClick;
		// DragOver, DragLeave and Drop together cover a drag over the tracks: hovering, leaving
		// without dropping, and dropping.
		TrackScroller.DragOver += OnTrackDragOver;
		TrackScroller.DragLeave += OnTrackDragLeave;
		TrackScroller.Drop += OnTrackDrop;
		TrackStack.MouseRightButtonUp += OnTrackStackRightClick;
		TrackVBar.Scroll += OnTrackBarScroll;
		TrackHBar.Scroll += OnTrackBarScroll;
		Playhead.ValueChanged += OnSeek;
		TimelineSplitter.DragDelta += OnTimelineSplitterDrag;
		TimelineSplitter.DragCompleted += OnTimelineSplitterDone;

		// Inspector.
		InspectorSplitter.DragCompleted += OnPanelSplitterDone;
		InspectorToggle.Click += OnInspectorToggleClick;
		ClipPathButton.Click += OnClipPathClick;

		// Captions.
		AddCaptionButton.Click += OnAddCaptionClick;
		CapFontButton.Click += OnCapFontClick;
		CapScale.ValueChanged += OnCapScaleChanged;
		CapText.TextChanged += OnCapTextChanged;
		CapSize.ValueChanged += OnCapSizeChanged;
		CapColorField.ColorChanged += OnCapColorPicked;
		CapOutlineField.ColorChanged += OnCapOutlinePicked;
		CapOutlineWidth.ValueChanged += OnCapOutlineWidthChanged;
		CapOpacity.ValueChanged += OnCapOpacityChanged;
		CapBold.Click += OnCapStyleChanged;
		CapItalic.Click += OnCapStyleChanged;
		CapShadow.Click += OnCapStyleChanged;
		CapAlignLeft.Click += OnCapAlignClick;
		CapAlignCenter.Click += OnCapAlignClick;
		CapAlignRight.Click += OnCapAlignClick;
		CapFrameLeft.Click += OnCapFrameAlignClick;
		CapFrameCenterX.Click += OnCapFrameAlignClick;
		CapFrameRight.Click += OnCapFrameAlignClick;
		CapFrameTop.Click += OnCapFrameAlignClick;
		CapFrameMiddle.Click += OnCapFrameAlignClick;
		CapFrameBottom.Click += OnCapFrameAlignClick;
		// Each of the four caption boxes gets the same pair of handlers, so a value commits on a
		// key press or when keyboard focus leaves the box.
		foreach (TextBox box in new[] { CapX, CapY, CapStart, CapEnd }) {
			box.LostKeyboardFocus += OnCapBoxCommit;
			box.KeyDown += OnCapBoxKey;
		}
		CapDeleteButton.Click += OnCapDeleteClick;

		// Crop.
		CropApplyButton.Click += OnCropApplyClick;
		CropEditButton.Click += OnCropEditClick;
		CropSquareButton.Click += OnCropSquareClick;
		CropClearButton.Click += OnCropClearClick;

		// Timecode overlay.
		TcShowFrame.Click += OnTimecodeShowClick;
		TcShowTime.Click += OnTimecodeShowClick;
		TcRateClip.Click += OnTimecodeRateClick;
		TcRate24.Click += OnTimecodeRateClick;
		TcRate30.Click += OnTimecodeRateClick;
		TcRate60.Click += OnTimecodeRateClick;
		TcRateCustom.Click += OnTimecodeRateClick;
		TcCustomFps.LostKeyboardFocus += OnTimecodeCustomFpsCommit;
		TcCustomFps.KeyDown += OnTimecodeCustomFpsKey;
		TcFontAnalog.Click += OnTimecodeFontClick;
		TcFontDefault.Click += OnTimecodeFontClick;
		TcFontSystem.Click += OnTimecodeFontClick;
		TcPlaceTop.Click += OnTimecodePlaceClick;
		TcPlaceBottom.Click += OnTimecodePlaceClick;
		TcSize.ValueChanged += OnTimecodeSizeChanged;
		TcColorField.ColorChanged += OnTimecodeColorPicked;
		TcOpacity.ValueChanged += OnTimecodeOpacityChanged;
		TimecodeResetButton.Click += OnTimecodeResetClick;

		// Status bar.
		StatusStop.Click += OnStatusStopClick;

		// Export panel.
		ExportTitleBar.MouseLeftButtonDown += OnExportTitleDrag;
		ExportCloseButton.Click += OnExportCloseClick;
		// Range choice is reported only through Checked, like the caption radio buttons below.
		ExportRangeOnly.Checked += OnExportRangeChanged;
		ExportWhole.Checked += OnExportRangeChanged;
		// The four export checkboxes send both Checked and Unchecked to OnExportOptionChanged, so
		// turning an option off is reported as well as turning it on.
		foreach (CheckBox option in new[] { ExportAudio, ExportTimecode, ExportCrop, ExportShrink }) {
			option.Checked += OnExportOptionChanged;
			option.Unchecked += OnExportOptionChanged;
		}
		ExportCaptionNone.Checked += OnExportCaptionChanged;
		ExportCaptionTrack.Checked += OnExportCaptionChanged;
		ExportCaptionBurn.Checked += OnExportCaptionChanged;
		ExportQuality.ValueChanged += OnExportOptionChanged;
		ExportScale.ValueChanged += OnExportOptionChanged;
		// The export name is handled on every keystroke through TextChanged and again when
		// keyboard focus leaves, through a separate handler.
		ExportNameInput.TextChanged += OnExportNameChanged;
		ExportNameInput.LostKeyboardFocus += OnExportNameLeft;
		ChooseFolderButton.Click += OnChooseFolderClick;
		OpenFolderButton.Click += OnOpenFolderClick;
		ExportConfirm.Click += OnExportConfirmClick;
	}
}
