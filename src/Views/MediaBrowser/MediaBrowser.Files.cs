/*
 * Handles picking rows in the folder tree and the file list, the panel's keys and context menu,
 * and the file operations these start. A row is either a BinNode or a ClipItem, and the static
 * helpers treat both alike. Picks are the rows' IsPicked flags: any tree pick outranks the list's,
 * and picking in one place clears the other. The host sits around every change: MoveAsync asks
 * BeforeFileMove, moves off the UI thread, carries the caption sidecar, then calls AfterFileMove,
 * FileMoved and Follow. Delete asks UseOf for each target, confirms once, then lets go and
 * recycles. Most operations end with Status and Refresh.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace EVRARO;

// Picking, the menus and keys, and what the panel does to files: open, append, hide, new folder, rename, delete, move, copy.
public sealed partial class MediaBrowser
{
    /// <summary>
    /// A non-Shift tree click sets it, so repeated Shift-clicks all extend from that same start.
    /// </summary>
    object? _anchor;   // where a shift-click range in the tree starts

    /// <summary>
    /// Any row that is not a BinNode is cast to ClipItem, so another type would throw
    /// InvalidCastException.
    /// </summary>
    static string PathOf(object row) => row is BinNode node ? node.Path : ((ClipItem)row).Path;

    static bool IsFolderRow(object row) => row is BinNode or ClipItem { IsFolder: true };

    static bool IsPicked(object row) => row is BinNode { IsPicked: true } or ClipItem { IsPicked: true };

    static void SetPicked(object row, bool on)
    {
        if (row is BinNode node) node.IsPicked = on;
        else if (row is ClipItem clip) clip.IsPicked = on;
    }

    /// <summary>The row an event came from: the clip or folder its element shows, or null for the blank.</summary>
    static object? RowAt(object? source) =>
        (source switch { FrameworkElement e => e.DataContext, FrameworkContentElement e => e.DataContext, _ => null }) is { } row
            && row is ClipItem or BinNode ? row : null;

    /// <summary>
    /// Each folder comes just before its own files, in Descendants order. The sequence is empty
    /// before a root exists.
    /// </summary>
    IEnumerable<object> TreeRows() => _root is null ? []
        : _root.Descendants().SelectMany(n => n.Files.Cast<object>().Prepend(n));

    /// <summary>What is picked: in the tree when it was picked last, else in the list, in display order.</summary>
    List<object> Picks()
    {
        // The tree wins as soon as it has one pick. With one folder picked in the tree and three
        // clips in the list, the result is the folder alone.
        var tree = TreeRows().Where(IsPicked).ToList();
        return tree.Count > 0 ? tree : _items.Where(c => c.IsPicked).Cast<object>().ToList();
    }

    /// <summary>Picks only <paramref name="row"/> in the tree (none for null), letting go of the list's picks when there is one.</summary>
    void PickTree(object? row)
    {
        // With null, every tree pick is cleared and the list's picks are left alone; OnMenu relies
        // on this before picking a list row.
        foreach (var other in TreeRows()) SetPicked(other, ReferenceEquals(other, row));
        if (row is not null)
            foreach (var clip in _items) clip.IsPicked = false;
    }

    void ShowPicks()
    {
        var count = Picks().Count;
        // The count label shows only for two or more picks.
        _parts.PickCount.Text = count > 1 ? $"{count}개 고름" : "";
        _parts.PickCount.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A click in the tree: Ctrl adds or takes away a row, Shift picks the shown rows between, a plain click picks one.</summary>
    void TreeClick(object row, MouseButtonEventArgs e)
    {
        var keys = Keyboard.Modifiers;
        if (keys.HasFlag(ModifierKeys.Control))
        {
            // Ctrl toggles this row and keeps the tree's other picks. It drops the list's picks,
            // which the tree would override anyway.
            var on = !IsPicked(row);
            foreach (var clip in _items) clip.IsPicked = false;
            SetPicked(row, on);
            e.Handled = true;
        }
        else if (keys.HasFlag(ModifierKeys.Shift) && _anchor is not null && _root is not null)
        {
            // The range runs over the visible rows, so rows inside folded folders are skipped. If
            // the anchor or the row is not visible, the click does nothing, not even ShowPicks.
            var rows = _root.VisibleRows().ToList();
            int from = rows.IndexOf(_anchor), to = rows.IndexOf(row);
            if (from < 0 || to < 0) return;
            PickTree(row);
            // With the anchor at index 2 and a click at index 5, PickTree first clears everything,
            // then rows 2 to 5 are picked.
            for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++) SetPicked(rows[i], true);
            e.Handled = true;
        }
        else if (!IsPicked(row) || Picks().Count == 1) PickTree(row);
        if (!keys.HasFlag(ModifierKeys.Shift)) _anchor = row;
        ShowPicks();
    }

    /// <summary>
    /// Shortcut texts are cached in _keys by id, so settings are asked only on the first lookup.
    /// </summary>
    string KeyText(string id) => _keys.TryGetValue(id, out var text) ? text : _keys[id] = _settings.ShortcutFor(id);

    void OnKey(object sender, KeyEventArgs e)
    {
        // Keys typed into a rename box are left to the box.
        if (e.OriginalSource is TextBox) return;
        var picks = Picks();
        // In the tree with nothing picked, the TreeView's selected item stands in as the one pick.
        if (sender == _parts.Tree && picks.Count == 0 && _parts.Tree.SelectedItem is { } selected) picks = [selected];
        // F2 needs exactly one pick, and Enter needs exactly one clip. Backspace goes up a folder
        // but never above Root. The delete shortcut takes any picks. Any other key returns before
        // Handled is set.
        if (e.Key == Key.F2 && picks.Count == 1) BeginRename(picks[0]);
        else if (e.Key == Key.Enter && picks is [ClipItem one]) Open(one);
        else if (e.Key == Key.Back && _folder is { } folder && !PathCompare.Same(folder, Root)) Go(Path.GetDirectoryName(folder));
        else if (picks.Count > 0 && ShortcutKey.TryParse(KeyText("edit.delete"), out var delete) && delete.Matches(e)) Delete(picks);
        else return;
        e.Handled = true;
    }

    void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A tree's double-click passes every row above the one clicked.
        if (sender is not FrameworkElement { DataContext: ClipItem { IsEditing: false } clip } || !ReferenceEquals(RowAt(e.OriginalSource), clip)) return;
        e.Handled = true;
        Open(clip);
    }

    void Open(ClipItem clip)
    {
        // A folder is browsed inside the panel. A file already on show only gets a status line,
        // and anything else goes to the host to open.
        if (clip.IsFolder) Go(clip.Path);
        else if (_host.IsShowing(clip.Path)) _host.Status("이미 열려 있습니다 · " + Path.GetFileName(clip.Path));
        else _host.Run(_host.OpenAsync(clip.Path), "열지 못했습니다");
    }

    async Task AppendAsync(List<string> paths)
    {
        foreach (var path in paths)
        {
            // HasProject is checked before each file, so if the project closes part-way the rest
            // are dropped. Appends run one at a time.
            if (!_host.HasProject) return;
            await _host.AppendAsync(path);
        }
    }

    void OnMenu(object sender, ContextMenuEventArgs e)
    {
        e.Handled = true;
        // A right-click on an unpicked row makes it the only pick, while one on a picked row keeps
        // all the picks for the menu. A right-click on the blank gives a menu with no rows.
        var row = RowAt(e.OriginalSource);
        if (row is not null && !IsPicked(row))
        {
            if (sender == _parts.Tree) PickTree(row);
            else
            {
                // Clearing the tree's picks makes Picks fall back to the list.
                PickTree(null);
                foreach (var clip in _items) clip.IsPicked = ReferenceEquals(clip, row);
            }
            ShowPicks();
        }
        var menu = Menu(row is null ? [] : Picks());
        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
    }

    ContextMenu Menu(List<object> rows)
    {
        var menu = new ContextMenu();
        void Add(string header, Action run, string? keys = null) =>
            menu.Items.Add(Command(header, run, keys));
        // Only clips that are not folders count as files, so picked folders leave the file
        // commands out.
        var files = rows.OfType<ClipItem>().Where(c => !c.IsFolder).ToList();
        var paths = files.Select(c => c.Path).ToList();
        var videos = paths.Where(MediaFolders.IsVideo).ToList();
        var insertable = paths.Where(InsertMedia.CanInsert).ToList();
        if (rows is [ClipItem one]) Add(one.IsFolder ? "열기" : "편집에 열기", () => Open(one), "Enter");
        // The new-project command appears only for two or more videos.
        if (videos.Count > 1) Add($"영상 {videos.Count}개로 새 프로젝트", () => _host.Run(_host.NewProjectAsync(videos), "새 프로젝트를 만들지 못했습니다"));
        if (_host.HasProject && insertable.Count > 0)
            Add("타임라인 끝에 붙이기", () => _host.Run(AppendAsync(insertable), "타임라인에 붙이지 못했습니다"));
        if (paths.Count > 0 && SendMenu is { } send)
            Add("다른 도구로 보내기…", () =>
            {
                // SendMenu builds a second menu for the paths, which opens over the list.
                var tools = send(paths);
                tools.PlacementTarget = _parts.List;
                tools.IsOpen = true;
            });
        if (rows.Count > 0)
        {
            // Reveal returns error text or null, and only an error is shown.
            Add("탐색기에서 보기", () => { if (ShellReveal.Reveal(rows.Select(PathOf).ToList()) is { } error) _host.Status(error); });
            menu.Items.Add(new Separator());
            if (rows.Count == 1) Add("이름 바꾸기", () => BeginRename(rows[0]), "F2");
            if (files.Count > 0)
            {
                // Paths are compared case-insensitively. Show again is offered only when every
                // picked file is hidden; a mix offers Hide.
                var hidden = files.All(c => _settings.HiddenClips.Contains(c.Path, StringComparer.OrdinalIgnoreCase));
                Add(hidden ? "다시 보이기" : "숨기기", () => Hide(paths, !hidden));
            }
            Add("휴지통으로 옮기기", () => Delete(rows), KeyText("edit.delete"));
            menu.Items.Add(new Separator());
        }
        // A lone picked tree folder takes the new folder; otherwise it goes in the browsed folder,
        // or in Root.
        Add("새 폴더", () => NewFolder(rows is [BinNode node] ? node.Path : null));
        Add("파일 가져오기…", _host.Import);
        var showHidden = Command("숨긴 파일도 보기", () => { _showHidden = !_showHidden; Refresh(); }, null);
        showHidden.IsCheckable = true;
        showHidden.IsChecked = _showHidden;
        menu.Items.Add(showHidden);
        return menu;
    }

    static MenuItem Command(string header, Action run, string? keys)
    {
        // InputGestureText only shows the key text and binds no key.
        var item = new MenuItem { Header = header, InputGestureText = keys ?? "" };
        item.Click += (_, _) => run();
        return item;
    }

    void Hide(List<string> paths, bool hide)
    {
        // The paths are taken out first, so hiding something already hidden adds no duplicate, and
        // unhiding just leaves them out.
        var hidden = _settings.HiddenClips.Where(p => !paths.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
        if (hide) hidden.AddRange(paths);
        Save(() => _settings.SetHiddenClips(hidden));
        _host.Status(hide ? $"{paths.Count}개를 숨겼습니다 · 목록 메뉴의 '숨긴 파일도 보기'로 다시 봅니다" : $"{paths.Count}개를 다시 보입니다");
        Refresh();
    }

    // ----- new folder and rename in place --------------------------------

    /// <summary>Makes a new folder (in the browsed one unless told) and starts renaming it.</summary>
    void NewFolder(string? parent = null)
    {
        // If the name is taken, Free gives the first free "새 폴더 (n)", starting at 2.
        var path = Free(Path.Combine(parent ?? _folder ?? Root, "새 폴더"));
        try { Directory.CreateDirectory(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _host.Status("폴더를 만들지 못했습니다 · " + e.Message);
            return;
        }
        _renameNew = path;
        _host.Status("새 폴더를 만들었습니다 · " + Path.GetFileName(path));
        Refresh();
    }

    void BeginRename(object row)
    {
        if (row is ClipItem clip)
        {
            clip.IsEditing = true;
            // Brings the edited tile into view so its rename box can be seen.
            _parts.List.ScrollIntoView(clip);
        }
        else if (row is BinNode node) node.IsEditing = true;
    }

    /// <summary>The rename box came into sight: it takes the name, the focus and a selection of all it holds.</summary>
    public void OnRenameBoxShown(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextBox box || e.NewValue is not true) return;
        // The box is filled each time it appears, so a cancelled edit shows the current name next
        // time.
        box.Text = box.DataContext switch { ClipItem clip => clip.Name, BinNode node => node.Name, _ => "" };
        // Focus and selection wait for Input priority, which the dispatcher runs after pending
        // layout and render work.
        box.Dispatcher.InvokeAsync(() =>
        {
            box.Focus();
            Keyboard.Focus(box);
            box.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>Enter renames, Escape leaves the name as it was.</summary>
    public void OnRenameBoxKey(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || e.Key is not (Key.Enter or Key.Escape)) return;
        e.Handled = true;
        EndRename(box, e.Key == Key.Enter);
    }

    /// <summary>Clicking away renames.</summary>
    public void OnRenameBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // EndRename returns early once IsEditing is off, so a focus loss after Enter or Escape
        // does not rename a second time.
        if (sender is TextBox box) EndRename(box, true);
    }

    void EndRename(TextBox box, bool keep)
    {
        var row = box.DataContext;
        if (row is ClipItem { IsEditing: true } clip) clip.IsEditing = false;
        else if (row is BinNode { IsEditing: true } node) node.IsEditing = false;
        else return;
        // Escape only gives focus back to the list.
        if (!keep) { _parts.List.Focus(); return; }
        _host.Run(RenameAsync(row, box.Text.Trim()), "이름을 바꾸지 못했습니다");
    }

    async Task RenameAsync(object row, string name)
    {
        var from = PathOf(row);
        var isFolder = IsFolderRow(row);
        // An empty or unchanged name does nothing. The check is case-sensitive, so a change of
        // case alone goes ahead.
        if (name.Length == 0 || name == (row is BinNode node ? node.Name : ((ClipItem)row).Name)) return;
        // Names with invalid characters, or made only of dots, are refused.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim('.').Length == 0)
        {
            _host.Status("이름에 쓸 수 없는 글자가 있습니다 · " + name);
            return;
        }
        // A file keeps its extension: renaming "a.mp4" to "b" gives "b.mp4", and typing "b.mp4"
        // gives "b.mp4.mp4". A folder takes the name as typed.
        var to = Path.Combine(Path.GetDirectoryName(from) ?? "", isFolder ? name : name + Path.GetExtension(from));
        // An existing target is refused unless PathCompare counts it as the same path as from.
        if (Path.Exists(to) && !PathCompare.Same(from, to))
        {
            _host.Status("같은 이름이 이미 있습니다 · " + name);
            return;
        }
        if (!await MoveAsync(from, to, isFolder)) return;
        // The clip is updated in place, and the new path is kept in _pending before the refresh.
        if (row is ClipItem clip) clip.Renamed(to);
        _pending = to;
        _host.Status("이름을 바꿨습니다 · " + Path.GetFileName(to));
        Refresh();
    }

    // ----- delete, move, copy -------------------------------------------

    /// <summary>Sends the rows to the recycle bin after one question; what the window holds is let go first and followed after.</summary>
    void Delete(List<object> rows)
    {
        // Root is never deleted. If it was the only target, a status line says so and nothing else
        // happens.
        var targets = rows.Select(r => (Path: PathOf(r), Folder: IsFolderRow(r))).Where(t => !PathCompare.Same(t.Path, Root)).ToList();
        if (targets.Count == 0)
        {
            _host.Status("저장 폴더는 지울 수 없습니다");
            return;
        }
        // uses lines up index by index with targets.
        var uses = targets.Select(t => _host.UseOf(t.Path, t.Folder)).ToList();
        // The warning is ranked: an open project with unsaved changes first, then an open project,
        // then files used on the timeline, then the plain note.
        var note = uses.Any(u => u.Held is not null)
            ? uses.Any(u => u.Unsaved) ? "열린 프로젝트를 닫습니다 · 저장하지 않은 고친 내용은 사라집니다." : "열린 프로젝트를 닫습니다."
            : uses.Any(u => u.Used) ? "타임라인에서 쓰는 파일은 오프라인이 됩니다 · 휴지통에서 되살릴 수 있습니다." : "휴지통에서 되살릴 수 있습니다.";
        var title = targets.Count == 1 ? $"\"{Path.GetFileName(targets[0].Path)}\" 을(를) 휴지통으로 옮길까요?" : $"{targets.Count}개를 휴지통으로 옮길까요?";
        if (!AxMessage.Confirm(Owner, title, note, "휴지통으로", icon: AxMessageIcon.Warning)) return;
        EndScrub();
        var done = 0;
        string? failed = null;
        for (var i = 0; i < targets.Count; i++)
        {
            var ((path, folder), use) = (targets[i], uses[i]);
            // If the user declines to close an open item, that target is skipped and is not
            // counted.
            if (use.Held is { } held && !_host.CloseIfOpen(held)) continue;
            if (use.Touches) _host.LetGo(path);
            var gone = false;
            try
            {
                RecycleBin.Send(path, Owner);
                gone = true;
                done++;
                // A file's caption sidecar follows it to the bin. A failure there records the
                // error, but the file still counts as gone.
                if (!folder && File.Exists(CaptionFile.PathFor(path))) RecycleBin.Send(CaptionFile.PathFor(path), Owner);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException) { failed = e.Message; }
            // Every target that got past closing reaches AfterDelete, whether or not it went.
            _host.AfterDelete(use, gone);
        }
        _host.Status(failed is null ? $"{done}개를 휴지통으로 옮겼습니다" : $"{done}개를 휴지통으로 옮겼습니다 · {failed}");
        Refresh();
    }

    /// <summary>Moves (or renames) a file or folder: the window lets go of it before and follows it after. Renaming the output
    /// folder itself moves the setting with it.</summary>
    async Task<bool> MoveAsync(string from, string to, bool isFolder)
    {
        EndScrub();
        // Checked before the move, while from still names the current root.
        var root = PathCompare.Same(from, Root);
        var hold = _host.BeforeFileMove(from, isFolder);
        // A cancelled hold returns before any file is touched and before AfterFileMove.
        if (hold.Cancelled) return false;
        var moved = false;
        try
        {
            // The move runs on the thread pool, and the await resumes on the captured context.
            await Task.Run(() =>
            {
                if (isFolder) Directory.Move(from, to);
                else File.Move(from, to);
            });
            moved = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _host.Status("옮기지 못했습니다 · " + e.Message); }
        // The sidecar moves only for files, and only after the move succeeded.
        if (moved && !isFolder) Sidecar(from, to, false);
        if (moved && root)
        {
            // A moved root is saved to settings before the host hears of the move.
            Save(() => _settings.SetOutputDirectory(to));
            _host.RootFolderRenamed(from, to);
        }
        // Called whether or not the move happened, so the host can end its hold either way.
        _host.AfterFileMove(hold, from, to, isFolder, moved);
        if (!moved) return false;
        _host.FileMoved(from, to, isFolder);
        // Follow runs after the host has followed, and the output-folder notice comes last.
        Follow(from, to);
        if (root) _host.OutputFolderMoved();
        return true;
    }

    async Task<bool> CopyAsync(string from, string to, bool isFolder)
    {
        // Copying takes no hold. File.Copy does not overwrite, so a taken name throws and is
        // reported.
        try { await Task.Run(() => { if (isFolder) CopyFolder(from, to); else File.Copy(from, to); }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _host.Status("복사하지 못했습니다 · " + e.Message);
            return false;
        }
        // A folder copy skips the sidecar and FileCopied; CopyFolder has already copied everything
        // inside.
        if (isFolder) return true;
        Sidecar(from, to, true);
        _host.FileCopied(from, to);
        return true;
    }

    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Recursive. A failure part-way leaves the copied part in place.
        foreach (var file in Directory.EnumerateFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var folder in Directory.EnumerateDirectories(from)) CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    /// <summary>A video's captions file goes where the video goes.</summary>
    static void Sidecar(string from, string to, bool copy)
    {
        var side = CaptionFile.PathFor(from);
        try
        {
            // The target's own caption file is never overwritten. Errors are swallowed so the file
            // move or copy still counts.
            if (!File.Exists(side) || File.Exists(CaptionFile.PathFor(to))) return;
            if (copy) File.Copy(side, CaptionFile.PathFor(to));
            else File.Move(side, CaptionFile.PathFor(to));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The path, or the first "name (n)" beside it that is free.</summary>
    static string Free(string path)
    {
        var (folder, name, extension) = (Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path), Path.GetExtension(path));
        // Each try builds on the first name, so "clip.mp4" becomes "clip (2).mp4", then "clip
        // (3).mp4", never "clip (2) (3).mp4".
        for (var n = 2; Path.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}){extension}");
        return path;
    }

    /// <summary>Paths the panel remembers follow a move: the browsed folder, hidden clips, folded folders.</summary>
    void Follow(string from, string to)
    {
        // Only paths inside from change. Moving C:\out\a to C:\out\b maps C:\out\a\x\y.mp4 to
        // C:\out\b\x\y.mp4.
        string Map(string path) => !MediaFolders.IsInside(from, path) ? path
            : PathCompare.Same(path, from) ? to : Path.Join(to, Path.GetRelativePath(from, path));
        if (_folder is not null) _folder = Map(_folder);
        var hidden = _settings.HiddenClips.Select(Map).ToList();
        // Settings are saved only when a path actually changed.
        if (!hidden.SequenceEqual(_settings.HiddenClips)) Save(() => _settings.SetHiddenClips(hidden));
        var folded = _settings.MediaFolded.Select(Map).ToList();
        if (!folded.SequenceEqual(_settings.MediaFolded)) Save(() => _settings.SetMediaFolded(folded));
    }
}
