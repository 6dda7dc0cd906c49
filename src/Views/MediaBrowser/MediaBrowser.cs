/*
 * Runs the media panel. The constructor wires the list, tree, crumbs and option controls once, and
 * ListAsync is the one path that rebuilds what is shown: it reads the folder's clips, the tree and
 * the subfolders on a worker thread, then swaps in items, tree, crumbs and counts on return. A
 * version counter and a cancellation source make only the latest listing apply, and they cancel
 * thumbnail work begun for older ones. Picks live in each ClipItem's IsPicked, so they survive
 * relisting. Arm fills thumbnails and info for rows in sight after a short debounce, and view
 * choices are saved through a second debounce timer.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EVRARO;

/// <summary>The media panel: the output folder as a tree and crumbs, the browsed folder's clips newest first as tiles, a
/// list or columns with thumbnails and info, and what can be done to them — open, append, send, new folder, rename, hide,
/// delete, move and copy by drag, hover scrub. Every choice of view is remembered in the settings.</summary>
public sealed partial class MediaBrowser : IDisposable
{
    /// <summary>
    /// Button i of KindButtons stands for KindIds[i]; every loop over them stops at the shorter of
    /// the two.
    /// </summary>
    static readonly string[] KindIds = ["image", "video"];   // the order of MediaParts.KindButtons

    readonly IMediaHost _host;
    readonly UserSettings _settings;
    readonly MediaParts _parts;
    readonly Action<TextBox> _look;
    /// <summary>
    /// Debounce for Arm: ArmSoon restarts it, so a burst of scroll or resize events ends in one Arm
    /// 120 ms after the last one.
    /// </summary>
    readonly DispatcherTimer _arm = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Debounce for saving the view, so a slider drag is written once it pauses; Dispose writes any
    /// save still waiting.
    /// </summary>
    readonly DispatcherTimer _saveView = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Menu shortcut texts, emptied by ForgetMenus.
    /// </summary>
    readonly Dictionary<string, string> _keys = [];
    /// <summary>
    /// Built once and swapped by ShowView, so switching views does not parse XAML again.
    /// </summary>
    readonly DataTemplate _tileTemplate = Tile(), _rowTemplate = Row(), _columnsTemplate = ColumnsRow();
    /// <summary>
    /// Replaced on each listing; its token also goes to the thumbnail and info fills, so a new
    /// listing cancels the old fills.
    /// </summary>
    CancellationTokenSource _scan = new();
    /// <summary>
    /// Raised by each listing; a listing whose number is no longer current drops its results.
    /// </summary>
    int _version;
    BinNode? _root;
    string? _folder;
    List<FileInfo>? _projects;
    List<ClipItem> _items = [];
    string _view;
    double _tile, _listSize;
    /// <summary>
    /// _quiet stops ShowView's own slider and button changes from re-entering Scale and ShowView.
    /// _treeStale asks the next listing to rebuild the tree; it is true at start and after Refresh,
    /// while Go only relists.
    /// </summary>
    bool _showHidden, _quiet, _disposed, _treeStale = true;
    /// <summary>
    /// _pending is a path to pick once the next listing shows it, and _renameNew is a path whose
    /// row or tree node goes into rename then.
    /// </summary>
    string? _pending, _renameNew;

    /// <summary>The menu that sends files to the suite's other tools.</summary>
    public Func<IReadOnlyList<string>, ContextMenu>? SendMenu { get; set; }

    /// <summary>The folder the list shows.</summary>
    public string? Folder => _folder;

    string Root => _settings.OutputDirectory;

    Window? Owner => Window.GetWindow(_parts.Rail);

    public MediaBrowser(IMediaHost host, UserSettings settings, MediaParts parts, Action<TextBox> look)
    {
        _host = host;
        _settings = settings;
        _parts = parts;
        _look = look;
        _view = settings.MediaView;
        _tile = settings.MediaScale;
        _listSize = settings.MediaListSize;
        _arm.Tick += (_, _) => Arm();
        _saveView.Tick += (_, _) => SaveView();

        var list = parts.List;
        list.SelectionMode = SelectionMode.Extended;
        list.AllowDrop = true;
        list.ItemContainerStyle = ItemStyle();
        list.Resources[typeof(TextBox)] = RenameStyle();
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        // Picking in the list clears the tree's pick, so picks are taken from the list.
        list.SelectionChanged += (_, e) => { if (e.AddedItems.Count > 0) PickTree(null); ShowPicks(); };
        // ScrollChanged bubbles from the list's inner ScrollViewer, so scrolling brings new rows
        // in sight to Arm.
        list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => ArmSoon()));
        list.MouseMove += OnScrubMove;
        list.MouseLeave += (_, _) => EndScrub();
        list.PreviewMouseLeftButtonUp += OnRelease;

        var tree = parts.Tree;
        var folder = TreeFolder();
        // The same selector is set on the folder template and the tree, because nested items take
        // their container style from the template that produced them.
        folder.ItemContainerStyleSelector = tree.ItemContainerStyleSelector = TreeStyles();
        tree.Resources[new DataTemplateKey(typeof(BinNode))] = folder;
        tree.Resources[new DataTemplateKey(typeof(ClipItem))] = TreeFile();
        tree.Resources[typeof(TextBox)] = RenameStyle();
        tree.AllowDrop = true;
        // Picking a file in the tree browses its folder.
        tree.SelectedItemChanged += (_, e) => Go(e.NewValue switch { BinNode n => n.Path, ClipItem c => Path.GetDirectoryName(c.Path), _ => null });
        // Queued at background priority so the nodes' fold state is read after the current event
        // handling completes.
        RoutedEventHandler folded = (_, _) => list.Dispatcher.InvokeAsync(SaveFolded, DispatcherPriority.Background);
        tree.AddHandler(TreeViewItem.ExpandedEvent, folded);
        tree.AddHandler(TreeViewItem.CollapsedEvent, folded);

        foreach (Control part in new Control[] { list, tree })
        {
            part.PreviewMouseLeftButtonDown += OnPress;
            part.PreviewMouseMove += OnDragMove;
            part.GiveFeedback += (_, _) => _host.FollowDragGhost();
            part.DragEnter += OnDragOver;
            part.DragOver += OnDragOver;
            part.DragLeave += (_, _) => Light(null, DragDropEffects.None);
            part.Drop += OnDrop;
            part.KeyDown += OnKey;
            part.ContextMenu = new ContextMenu();   // the placeholder that makes the menu key ask; OnMenu builds the real one
            part.ContextMenuOpening += OnMenu;
        }

        parts.Crumbs.ItemTemplate = Crumb();
        parts.Crumbs.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        // The crumb buttons carry their folder path in Tag, and one handler on the crumbs catches
        // their bubbling clicks.
        parts.Crumbs.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) => { if (e.OriginalSource is Button { Tag: string path }) Go(path); }));

        parts.TreeToggle.Click += (_, _) => ShowTree(!_settings.MediaTree, true);
        parts.NewFolder.Click += (_, _) => NewFolder();
        // The header is built only into an empty border.
        if (parts.ColumnsHeader is Border { Child: null } header) header.Child = Header();
        var popup = parts.ColumnFilterPopup;
        popup.PlacementTarget = parts.ColumnFilter;
        popup.Placement = PlacementMode.Bottom;
        popup.StaysOpen = false;
        parts.ColumnFilter.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
        // Tickboxes that already have a parent stay where they are; only loose ones go into the
        // popup.
        if (popup.Child is null)
        {
            var boxes = new StackPanel { Margin = new Thickness(8) };
            foreach (var box in parts.ColumnBoxes.Where(b => b.Parent is null)) boxes.Children.Add(box);
            var plate = new Border { Child = boxes, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
            plate.SetResourceReference(Border.BackgroundProperty, "PlateBrush");
            plate.SetResourceReference(Border.BorderBrushProperty, "EdgeBrush");
            popup.Child = plate;
        }
        // Tickbox i stands for Details[i]; extra boxes or details are left out.
        for (var i = 0; i < parts.ColumnBoxes.Count && i < Details.Length; i++)
        {
            var (key, _, _, title) = Details[i];
            var box = parts.ColumnBoxes[i];
            // A box keeps any content it already has and only gets the title when it has none.
            box.Content ??= title;
            box.IsChecked = !settings.MediaHiddenColumns.Contains(key);
            box.Click += (_, _) => SaveColumns();
        }
        parts.ViewOptions.Checked += (_, _) => parts.MoreBox.Visibility = Visibility.Visible;
        parts.ViewOptions.Unchecked += (_, _) => parts.MoreBox.Visibility = Visibility.Collapsed;
        parts.MoreBox.Visibility = parts.ViewOptions.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        parts.SizeDown.Click += (_, _) => parts.ThumbScale.Value -= parts.ThumbScale.SmallChange;
        parts.SizeUp.Click += (_, _) => parts.ThumbScale.Value += parts.ThumbScale.SmallChange;
        parts.ThumbScale.ValueChanged += (_, e) => Scale(e.NewValue);
        parts.ThumbsOnly.Content ??= "그림만";
        parts.ThumbsOnly.Click += (_, _) => ApplyLook();
        parts.ScrubChoice.Content ??= "훑어보기";
        parts.ScrubChoice.IsChecked = settings.MediaScrub;
        parts.ScrubChoice.Click += (_, _) => Save(() => _settings.SetMediaScrub(parts.ScrubChoice.IsChecked == true));
        // With no saved choice, the kinds from MediaViews.Kinds are ticked.
        var kinds = settings.MediaKinds ?? MediaViews.Kinds;
        for (var i = 0; i < parts.KindButtons.Count && i < KindIds.Length; i++)
        {
            parts.KindButtons[i].IsChecked = kinds.Contains(KindIds[i]);
            var button = parts.KindButtons[i];
            button.Click += (_, _) => PickKinds(button);
        }
        for (var i = 0; i < parts.ViewButtons.Count && i < MediaViews.All.Count; i++)
        {
            var view = MediaViews.All[i];
            // Checked also fires when ShowView ticks the button itself; _quiet keeps that from
            // calling ShowView again.
            parts.ViewButtons[i].Checked += (_, _) => { if (!_quiet) ShowView(view, true); };
        }
        parts.Rail.SizeChanged += (_, _) => ArmSoon();

        ShowTree(settings.MediaTree, false);
        // A saved view that is no longer known falls back to tiles.
        ShowView(MediaViews.All.Contains(_view) ? _view : "tiles", false);
    }

    /// <summary>Lists the output folder again: the tree, the browsed folder's clips and the projects.</summary>
    public void Refresh()
    {
        _treeStale = true;
        List();
    }

    void List() => _host.Run(ListAsync(), "미디어 목록을 읽지 못했습니다");

    /// <summary>Picks the file in the list, going to its folder first when it is not listed.</summary>
    public void Select(string path)
    {
        // A path that is already listed is only picked, with no relisting.
        if (Pick(path)) return;
        var folder = Path.GetDirectoryName(path);
        // A path outside the output folder browses the root. With the tree on, its own folder is
        // browsed; with it off, the folder is kept, since that listing reads every file under the
        // folder.
        if (folder is null || !MediaFolders.IsInside(Root, folder)) _folder = Root;
        else if (_settings.MediaTree) _folder = folder;
        // Picked by ListAsync once the new listing is in.
        _pending = path;
        List();
    }

    /// <summary>Shows the file just opened: its folder unfolded in the tree, the file picked in the list.</summary>
    public void ShowFile(string path)
    {
        if (Path.GetDirectoryName(path) is { } folder) _root?.Find(folder);
        Select(path);
    }

    /// <summary>The newest project files under the output folder, at most <paramref name="count"/>.</summary>
    public List<string> RecentProjects(int count)
    {
        // Uses the projects from the last listing; before the first, it scans the whole output
        // folder on this thread, and on a read error returns an empty list.
        IEnumerable<FileInfo> projects = _projects ?? [];
        if (_projects is null)
            try { projects = MediaScan.Clips(Root, true, true, new(StringComparer.OrdinalIgnoreCase)).Where(f => MediaFolders.IsProject(f.Name)).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Files deleted since the scan are dropped, the rest are ordered by last write time,
        // newest first, and count 0 gives an empty list.
        return projects.Select(f => f.FullName).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).Take(count).ToList();
    }

    /// <summary>The files picked in the list (or, when the tree was picked last, in the tree), in their order.</summary>
    public List<ClipItem> PickedMedia() => Picks().OfType<ClipItem>().Where(c => !c.IsFolder).ToList();

    /// <summary>The output folder's contents moved to another folder: the browsed folder and remembered paths follow.</summary>
    public void FollowFolderMove(string from, string to) => Follow(from, to);

    /// <summary>Another tool moved a file out of the folder: let go of it and list again.</summary>
    public void MovedOut(string name, long size)
    {
        // A clip matches by the same path, or by the same byte size and the same file name
        // ignoring case; with no match, nothing is done.
        if (!_items.Any(c => PathCompare.Same(c.Path, name)
                || c.Bytes == size && string.Equals(Path.GetFileName(c.Path), Path.GetFileName(name), StringComparison.OrdinalIgnoreCase))) return;
        EndScrub();
        _host.LetGo(name);
        Refresh();
    }

    /// <summary>The shortcut texts the menus show are read again next time.</summary>
    public void ForgetMenus() => _keys.Clear();

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        _scan.Cancel();
        EndScrub();
        _arm.Stop();
        if (_saveView.IsEnabled) SaveView();
    }

    async Task ListAsync()
    {
        if (_disposed) return;
        var version = ++_version;
        _scan.Cancel();
        _scan = new CancellationTokenSource();
        var root = Root;
        // A missing output folder is created if possible; if that fails, the listing goes on and
        // the count shows that the folder is missing.
        if (!Directory.Exists(root))
            try { _settings.EnsureOutputDirectory(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        // A folder that is gone or outside the root falls back to the root.
        if (_folder is null || !MediaFolders.IsInside(root, _folder) || !Directory.Exists(_folder)) _folder = root;
        var folder = _folder;
        // With the tree off, the browsed folder is read with everything under it, and no subfolder
        // rows are shown.
        var deep = !_settings.MediaTree;
        var atRoot = PathCompare.Same(folder, root);
        // With hidden clips shown, the hidden set is empty, so nothing is filtered out.
        HashSet<string> hidden = _showHidden ? new(StringComparer.OrdinalIgnoreCase) : new(_settings.HiddenClips, StringComparer.OrdinalIgnoreCase);
        // All kinds ticked gives null, meaning no filter; with only the second button ticked, the
        // array is just video.
        var kinds = _parts.KindButtons.Count(b => b.IsChecked == true) is var on && on == KindIds.Length ? null
            : KindIds.Where((_, i) => _parts.KindButtons[i].IsChecked == true).ToArray();
        // Only at the root: editable open paths that lie outside the output folder are listed too,
        // once each.
        var imported = atRoot ? _host.OpenPaths.OfType<string>().Where(p => MediaFolders.IsEditable(p) && !MediaFolders.IsInside(root, p))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList() : [];
        var request = new ScanRequest(version, folder, deep, root, hidden, imported, true, kinds);
        // The tree is rebuilt only when marked stale or never built.
        var tree = _treeStale || _root is null;
        // All three reads run together on a worker thread, off the UI thread.
        var (scan, built, subfolders) = await Task.Run(() => (MediaScan.Read(request),
            tree ? BinNode.Build(root, 6, hidden, kinds!) : null,
            deep ? new List<DirectoryInfo>() : MediaFolders.Subfolders(folder).OrderBy(d => d.FullName, ExplorerOrder.Instance).ToList()));
        // A newer listing or Dispose came meanwhile, so these results are dropped.
        if (version != _version || _disposed) return;

        if (built is not null) _treeStale = false;
        // The tree's source is swapped only when the shape changed, so the shown tree is kept as
        // it is otherwise. The first build takes the saved folded paths, and later builds copy
        // folds from the old tree.
        if (built is not null && (_root is null || !BinNode.SameShape(_root, built)))
        {
            if (_root is null)
                foreach (var node in built.Descendants().Where(n => _settings.MediaFolded.Contains(n.Path, StringComparer.OrdinalIgnoreCase)))
                    node.IsExpanded = false;
            else built.KeepFolded(_root);
            _root = built;
            _parts.Tree.ItemsSource = new[] { built };
        }
        // The browsed folder is picked in the tree; setting it raises SelectedItemChanged, but Go
        // ignores the same folder.
        if (Node(folder) is { IsSelected: false } shown) shown.IsSelected = true;

        // Folder rows first, each with Twin set to its tree node for the drop highlight, then
        // imported files at the root, then the clips.
        var items = subfolders.Select(d => new ClipItem(d) { Twin = Node(d.FullName)! })
            .Concat(atRoot ? scan.Imported.Select(i => i.Item2) : []).Concat(scan.Clips).ToList();
        static string Stamp(ClipItem c) => $"{c.Path}|{c.Bytes}|{c.Date}";
        // Path, size and date in order decide whether the list changed; an unchanged list keeps
        // its source, and a new one takes over picks by path.
        if (!items.Select(Stamp).SequenceEqual(_items.Select(Stamp), StringComparer.OrdinalIgnoreCase))
        {
            var picked = _items.Where(c => c.IsPicked).Select(c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var clip in items) clip.IsPicked = picked.Contains(clip.Path);
            _items = items;
            _parts.List.ItemsSource = items;
        }
        _projects = scan.Projects;
        if (_parts.Head is { } head) head.IsEnabled = Directory.Exists(root);

        var crumbs = new List<KeyValuePair<string, string>>();
        // Walks up from the folder to the root and puts each level in front: root D:\Out and
        // folder D:\Out\a\b give Out, a, b. A drive root has an empty file name and shows its
        // whole path.
        for (var at = folder; at is not null && MediaFolders.IsInside(root, at); at = Path.GetDirectoryName(at))
        {
            crumbs.Insert(0, new(Path.GetFileName(Path.TrimEndingDirectorySeparator(at)) is { Length: > 0 } name ? name : at, at));
            if (PathCompare.Same(at, root)) break;
        }
        _parts.Crumbs.ItemsSource = crumbs;
        var files = _items.Count(c => !c.IsFolder);
        // Only files are counted, not folder rows; scan.More adds the count of the others the scan
        // left out.
        _parts.CountText(!Directory.Exists(root) ? "저장 폴더가 없습니다"
            : files == 0 ? "파일이 없습니다"
            : scan.More > 0 ? $"파일 {files}개 · 그 밖에 {scan.More}개" : $"파일 {files}개");
        ShowPicks();
        if (_pending is { } want)
        {
            _pending = null;
            Pick(want);
        }
        // The row in the list is preferred; with the tree on, a folder not listed is renamed in
        // the tree.
        if (_renameNew is { } made)
        {
            _renameNew = null;
            if (_items.FirstOrDefault(c => PathCompare.Same(c.Path, made)) is { } item) BeginRename(item);
            else if (_settings.MediaTree && _root?.Find(made) is { } node) BeginRename(node);
        }
        _host.MediaListed();
        ArmSoon();
    }

    /// <summary>
    /// A linear search through every node, comparing paths with PathCompare.Same.
    /// </summary>
    BinNode? Node(string path) => _root?.Descendants().FirstOrDefault(n => PathCompare.Same(n.Path, path));

    /// <summary>Browses another folder of the tree.</summary>
    void Go(string? folder)
    {
        // Browsing the folder already shown does not list again.
        if (folder is null || PathCompare.Same(folder, _folder)) return;
        _folder = folder;
        List();
    }

    bool Pick(string path)
    {
        // Returns false when the path is not listed, so Select knows to list first.
        if (_items.FirstOrDefault(c => PathCompare.Same(c.Path, path)) is not { } clip) return false;
        PickTree(null);
        // IsPicked is bound to row selection, so this leaves exactly this clip selected.
        foreach (var other in _items) other.IsPicked = ReferenceEquals(other, clip);
        _parts.List.ScrollIntoView(clip);
        ShowPicks();
        return true;
    }

    // ----- views ----------------------------------------------------------

    void ShowTree(bool open, bool save)
    {
        _parts.TreeHost.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _parts.TreeToggleText.Text = open ? "폴더 접기" : "폴더";
        _parts.TreeToggleGlyph.RenderTransformOrigin = new Point(0.5, 0.5);
        _parts.TreeToggleGlyph.RenderTransform = new RotateTransform(open ? 180 : 0);
        _parts.TreeToggle.ToolTip = open ? "폴더 나무를 접고 모든 파일을 새것부터 봅니다" : "폴더 나무를 펴고 폴더마다 봅니다";
        // At start, no save is made and no listing is started here.
        if (!save) return;
        Save(() => _settings.SetMediaTree(open));
        // Turning the tree on or off changes between flat and per-folder reading, so everything is
        // listed again.
        Refresh();
    }

    void ShowView(string view, bool save)
    {
        _view = view;
        var tiles = view == "tiles";
        var list = _parts.List;
        list.ItemTemplate = tiles ? _tileTemplate : view == "list" ? _rowTemplate : _columnsTemplate;
        // Tiles wrap in a WrapPanel, which does not virtualize; the list and columns views
        // virtualize.
        list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(tiles ? typeof(WrapPanel) : typeof(VirtualizingStackPanel)));
        _parts.ColumnsHeader.Visibility = view == "columns" ? Visibility.Visible : Visibility.Collapsed;
        _parts.ThumbsOnly.IsEnabled = tiles;
        // Setting the view button and slider below fires their handlers; _quiet makes them do
        // nothing.
        _quiet = true;
        var index = MediaViews.All.ToList().IndexOf(view);
        if (index >= 0 && index < _parts.ViewButtons.Count) _parts.ViewButtons[index].IsChecked = true;
        var scale = _parts.ThumbScale;
        (scale.Minimum, scale.Maximum, scale.SmallChange, scale.LargeChange) = tiles ? (80, 320, 20, 40) : (0, 100, 10, 25);
        scale.Value = tiles ? _tile : _listSize;
        _quiet = false;
        // The columns want room: a narrow open panel widens to show them.
        var need = (_settings.MediaTree ? _parts.TreeHost.ActualWidth : 0) + 240
            + Details.Where(d => !_settings.MediaHiddenColumns.Contains(d.Key)).Sum(d => d.Width);
        // Room is the tree width, 240, and the shown column widths: with a 200 tree and all
        // columns shown, that is 200 + 240 + 356 = 796. Only a panel wider than 60, that is an
        // open one, is widened, and never past MaxWidth.
        if (view == "columns" && _parts.Column.ActualWidth > 60 && _parts.Column.ActualWidth < need)
            _parts.Column.Width = new GridLength(Math.Min(need, _parts.Column.MaxWidth));
        ApplyLook();
        ArmSoon();
        if (save) _saveView.Start();
    }

    void Scale(double value)
    {
        // Ignored while ShowView sets the slider's range and value.
        if (_quiet) return;
        // Each kind of view keeps its own size.
        if (_view == "tiles") _tile = value;
        else _listSize = value;
        ApplyLook();
        ArmSoon();
        // Restarting delays the save until the slider rests for 400 ms.
        _saveView.Stop();
        _saveView.Start();
    }

    void SaveView()
    {
        // Stopped here, so a save already made by the timer is not repeated by Dispose.
        _saveView.Stop();
        Save(() => _settings.SetMediaView(_view, _tile, _listSize));
    }

    void SaveColumns()
    {
        // The keys of unticked boxes are saved as hidden; a detail with no tickbox is never
        // hidden.
        Save(() => _settings.SetMediaHiddenColumns(Details.Where((_, i) => i < _parts.ColumnBoxes.Count && _parts.ColumnBoxes[i].IsChecked != true)
            .Select(d => d.Key)));
        ApplyLook();
    }

    void SaveFolded()
    {
        if (_root is null) return;
        // The path of each folded node is saved, and the first tree build reads them back.
        var folded = _root.Descendants().Where(n => !n.IsExpanded).Select(n => n.Path).ToList();
        Save(() => _settings.SetMediaFolded(folded));
    }

    /// <summary>At least one kind stays shown: unticking the last ticks it again.</summary>
    void PickKinds(ToggleButton clicked)
    {
        // Click fires after the button has toggled, so no button ticked means the last one was
        // just unticked; it is ticked again and nothing is saved.
        if (_parts.KindButtons.All(b => b.IsChecked != true)) { clicked.IsChecked = true; return; }
        Save(() => _settings.SetMediaKinds(KindIds.Where((_, i) => _parts.KindButtons[i].IsChecked == true)));
        Refresh();
    }

    /// <summary>A choice that cannot be written is kept for this run only.</summary>
    void Save(Action write)
    {
        // Only IO and access errors are caught and shown in the status; other exceptions go up.
        try { write(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _host.Status("설정을 저장하지 못했습니다 · " + e.Message); }
    }

    // ----- thumbnails and info for the clips in sight ----------------------

    void ArmSoon()
    {
        // Stop and then Start makes the 120 ms wait begin again.
        _arm.Stop();
        _arm.Start();
    }

    /// <summary>The clips in sight get their thumbnails and info; those out of sight give up their kept images.</summary>
    void Arm()
    {
        _arm.Stop();
        var list = _parts.List;
        // A hidden list arms nothing; the next scroll, resize or listing arms it again.
        if (_disposed || !list.IsVisible) return;
        // The list's own area in its coordinates; a row counts as in sight when its bounds meet
        // it.
        var sight = new Rect(list.RenderSize);
        var shown = new List<ClipItem>();
        for (var i = 0; i < _items.Count; i++)
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement { IsVisible: true } box)
                try
                {
                    if (box.TransformToAncestor(list).TransformBounds(new Rect(box.RenderSize)).IntersectsWith(sight)) shown.Add(_items[i]);
                }
                catch (InvalidOperationException) { }   // a recycled row between parents
        // The current listing's token, so a new listing cancels these fills.
        var token = _scan.Token;
        _ = ClipThumbnails.FillAsync(shown, token);
        foreach (var clip in shown) clip.Retry();
        _ = ClipThumbnails.FillInfoAsync(shown, token);
    }
}
