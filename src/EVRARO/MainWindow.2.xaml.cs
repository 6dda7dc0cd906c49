using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AX.Editing;
using AX.Media;
using AX.Ui;

namespace EVRARO;

public sealed partial class MainWindow : Window, IInspectorHost, IMediaHost, IEditorPanelHost
{
    private static readonly TimeSpan SavedHold = TimeSpan.FromMilliseconds(1300);
    private static readonly TimeSpan TailWipe = TimeSpan.FromMilliseconds(450);
    private static readonly Brush ExportBusyBrush = Frozen(Color.FromRgb(0x1e, 0x26, 0x2e));
    private static readonly Brush SaveGood = Frozen(111, 207, 151);
    private static readonly Brush SaveBad = Frozen(255, 139, 142);
    private static readonly Brush HeadBack = Paint.Solid(0xFF202022u);
    private static readonly Brush HeadLine = Paint.Solid(0xFF2C2C2Eu);
    private static readonly Brush BadgeBack = Paint.Solid(0xFF4A1E1Eu);
    private static readonly Brush BadgeEdge = Paint.Solid(0xFFB04040u);
    private static readonly Brush BadgeText = Paint.Solid(0xFFF2D6D6u);
    private static readonly Brush HeadName = Paint.Solid(0xFFD0D0D0u);

    /// <summary>The media the engine actually renders — online and resolvable now.</summary>
    internal static bool ServingFrom(MediaSource? source) =>
        source is not null && !source.IsOffline && System.IO.File.Exists(source.ResolvedPath);

    private void CancelPendingTimer()
    {
        _pendingTimer?.Stop();
        _pendingTimer = null;
    }

    private void OnClearRange(object sender, RoutedEventArgs e) => ClearSelectionRange();

    /// <summary>Moves every transform keyframe of one video clip from one time to another, as a single edit.</summary>
    private sealed record KeyShift(string ClipId, long From, long To) : EditCommand("키프레임 옮김")
    {
        public override EditResult Apply(Project project)
        {
            if (From == To) return new(project, null);
            if (ProjectQueries.FindClip(project, ClipId) is not VideoClip clip) return new(project, "영상 클립을 찾을 수 없습니다");
            var working = project;
            foreach (var property in TimelinePresenter.TransformProperties)
            {
                var animated = clip.Transform.Get(property);
                if (animated.Keys.IsDefaultOrEmpty || !animated.Keys.Any(k => k.At == From)) continue;
                var outcome = new MoveKeyframe(ClipId, property, From, To).Apply(working);
                if (outcome.Refused) return new(project, outcome.Refusal);
                working = outcome.Project;
            }
            return new(working, null);
        }
    }

    private sealed record DropPlace(long Start, long Length, string? Refusal);

    private sealed record RestoreRecovered(Project Recovered) : EditCommand("비상 저장본 되살림")
    {
        public override EditResult Apply(Project project) => new(Recovered, null);
    }

    private sealed record PendingOpen(string File, double? At, string? Note);

    /// <summary>A track head: badge, name, clip count and an optional on/off toggle, laid out on one to
    /// three lines depending on the head's height.</summary>
    public sealed partial class TrackHeadView : Border
    {
        public const double ThreeLines = 52;
        public const double TwoLines = 36;

        public TrackKind Kind { get; }
        public string Label { get; }
        public TextBlock NameText { get; }
        /// <summary>The rename box, sharing the name's cell and shown in its place.</summary>
        public TextBox Editor { get; }
        public TextBlock ClipCountText { get; }
        public Border Strip { get; }
        public Border Divider { get; }
        public FrameworkElement? Toggle => _toggle;
        public bool TrackOn { get; }
        readonly Grid _body;
        readonly Border _badge;
        readonly Grid _cell;
        readonly Border? _toggle;
        readonly Action? _toggleRun;
        int _clips;
        public int Lines { get; private set; }
        public int ClipCount
        {
            get => _clips;
            set { _clips = value; ClipCountText.Text = ClipText(value); }
        }
        public static string ClipText(int count) => count == 1 ? "1 Clip" : $"{count} Clips";

        public TrackHeadView(TrackKind kind, string label, string name, int clips, bool on, Action? toggle)
        {
            Kind = kind;
            Label = label;
            TrackOn = on;
            _toggleRun = toggle;
            Background = HeadBack;
            // Only a right edge: the divider at the bottom is the head's one horizontal line, so a bottom
            // rule here would be a second line right above it.
            BorderBrush = HeadLine;
            BorderThickness = new(0, 0, 1, 0);
            SnapsToDevicePixels = true;
            var roster = TrackViews.Of(kind);
            Strip = new Border { Width = 3, Background = roster.Chosen };
            Divider = new Border { Height = 1, Background = TrackViews.TrackLine };
            _badge = new Border
            {
                CornerRadius = new(3), Background = BadgeBack, BorderBrush = BadgeEdge, BorderThickness = new(1),
                Padding = new(5, 0, 5, 0), Height = 16, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = BadgeText, VerticalAlignment = VerticalAlignment.Center }
            };
            NameText = new TextBlock { Text = name, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = HeadName, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Editor = new TextBox { FontSize = 11, Padding = new(2, 0, 2, 0), Visibility = Visibility.Collapsed, MaxLength = 40 };
            _cell = new Grid();
            _cell.Children.Add(NameText);
            _cell.Children.Add(Editor);
            ClipCountText = new TextBlock { FontSize = 10, Foreground = CountText, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            ClipCount = clips;
            AutomationProperties.SetName(ClipCountText, $"{label} 클립 수");
            if (toggle != null) _toggle = NewToggle(kind, label, on);
            _body = new Grid();
            _body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            _body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            _body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            _body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            // THREE rows, always — the head's height changes with a step, and a row collapse reflows every
            // element to a cell it was not gathered for; Place decides which rows are used.
            _body.RowDefinitions.Add(new() { Height = GridLength.Auto });
            _body.RowDefinitions.Add(new() { Height = GridLength.Auto });
            _body.RowDefinitions.Add(new() { Height = GridLength.Auto });
            _body.Children.Add(_badge);
            _body.Children.Add(_cell);
            _body.Children.Add(ClipCountText);
            if (_toggle != null) _body.Children.Add(_toggle);
            // An off track dims everything but its toggle, so the toggle still reads as the way back on.
            if (!on) foreach (UIElement dead in new UIElement[] { Strip, _badge, _cell, ClipCountText }) dead.Opacity = 0.55;
            var content = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(Divider, Dock.Bottom);
            DockPanel.SetDock(Strip, Dock.Left);
            content.Children.Add(Divider);
            content.Children.Add(Strip);
            content.Children.Add(_body);
            Child = content;
            Place(Height); // without this the parts keep the steady COLLAPSED layout — only the name shows, the count and the chip are cut off at the bottom
        }

        public void ToggleTrack() => _toggleRun?.Invoke();

        public void SetDivider(bool group)
        {
            Divider.Height = group ? 3 : 1;
            Divider.Background = group ? TrackViews.GroupLine : TrackViews.TrackLine;
            Place(Height); // the divider's height is subtracted in Place, so a changed divider needs one
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == FrameworkElement.HeightProperty && _body is not null) Place(Height);
        }

        private void Place(double height)
        {
            double content = double.IsFinite(height) ? height - Divider.Height : ThreeLines;
            Lines = content >= ThreeLines ? 3 : content >= TwoLines ? 2 : 1;
            var toggleMargin = new Thickness(5, 0, 0, 0);
            switch (Lines)
            {
                case 1: // the head's parts on ONE line, never overlapping
                    Put(_badge, 0, 0, 1);
                    Put(_cell, 0, 1, 1); _cell.Margin = new(6, 0, 0, 0);
                    Put(ClipCountText, 0, 2, 1); ClipCountText.Margin = new(6, 0, 0, 0); ClipCountText.HorizontalAlignment = HorizontalAlignment.Right;
                    if (_toggle != null) { Put(_toggle, 0, 3, 1); _toggle.HorizontalAlignment = HorizontalAlignment.Right; _toggle.Margin = toggleMargin; }
                    _body.Margin = new(6, 0, 6, 0); _body.VerticalAlignment = VerticalAlignment.Center;
                    break;
                case 2: // badge and toggle share row 0, the name and the count share row 1
                    Put(_badge, 0, 0, 1);
                    if (_toggle != null) { Put(_toggle, 0, 1, 3); _toggle.HorizontalAlignment = HorizontalAlignment.Left; _toggle.Margin = toggleMargin; }
                    Put(_cell, 1, 0, 2); _cell.Margin = new(0, 4, 0, 0);
                    Put(ClipCountText, 1, 2, 2); ClipCountText.Margin = new(6, 4, 0, 0); ClipCountText.HorizontalAlignment = HorizontalAlignment.Right;
                    _body.Margin = new(6, 4, 6, 0); _body.VerticalAlignment = VerticalAlignment.Top;
                    break;
                default: // all three rows
                    Put(_badge, 0, 0, 1);
                    if (_toggle != null) { Put(_toggle, 0, 1, 3); _toggle.HorizontalAlignment = HorizontalAlignment.Left; _toggle.Margin = toggleMargin; }
                    Put(_cell, 1, 0, 4); _cell.Margin = new(0, 4, 0, 0);
                    Put(ClipCountText, 2, 0, 4); ClipCountText.Margin = new(0, 1, 0, 0); ClipCountText.HorizontalAlignment = HorizontalAlignment.Left;
                    _body.Margin = new(6, 5, 6, 0); _body.VerticalAlignment = VerticalAlignment.Top;
                    break;
            }
        }

        private static void Put(UIElement part, int row, int column, int span)
        {
            Grid.SetRow(part, row); Grid.SetColumn(part, column); Grid.SetColumnSpan(part, span);
        }
    }
}
