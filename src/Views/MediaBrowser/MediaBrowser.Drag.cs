using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO;

// Drags out of the panel (to the timeline, to folders, to other programs), drops into its folders, and the hover scrub.
public sealed partial class MediaBrowser
{
    /// <summary>The data format that names the clip a drag from this panel carries.</summary>
    const string DragFormat = "AXE.MediaItem";

    Point? _press;
    object? _pressed;
    bool _keepPicks;
    BinNode? _lit;
    MediaElement? _scrub;
    Grid? _scrubFrame;
    SendPanes? _panes;

    /// <summary>The suite's tools, lit while a drag is on; a drag from this panel puts them back when it ends.</summary>
    public void AddSendPanes(SendPanes panes) => _panes = panes;

    /// <summary>The clip a drag from this panel carries, or null for any other drag.</summary>
    public string? DraggedItem(DragEventArgs e) => e.Data.GetDataPresent(DragFormat) ? e.Data.GetData(DragFormat) as string : null;

    /// <summary>The dropped files the editor takes: into a project what the timeline takes (or a lone project, which opens), else what opens as one.</summary>
    public MediaDrop DroppedFiles(DragEventArgs e, bool hasProject)
    {
        var files = (Files(e.Data) ?? []).Where(File.Exists).ToList();
        return new(hasProject && files is [var one] && MediaFolders.IsProject(one) ? files
            : files.Where(p => hasProject ? InsertMedia.CanInsert(p) : MediaFolders.IsEditable(p)).ToList());
    }

    static string[]? Files(IDataObject data)
    {
        try { return data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null; }
        catch (COMException) { return null; }
    }

    void OnPress(object sender, MouseButtonEventArgs e)
    {
        _press = e.GetPosition((IInputElement)sender);
        _pressed = RowAt(e.OriginalSource);
        _keepPicks = false;
        if (_pressed is null || e.ClickCount > 1) return;
        if (sender == _parts.Tree) TreeClick(_pressed, e);
        else if (IsPicked(_pressed) && Keyboard.Modifiers == ModifierKeys.None && _items.Count(c => c.IsPicked) > 1)
        {
            // The list would keep only this one at once; the picks stay for a drag and give way on release.
            _keepPicks = true;
            _parts.List.Focus();
            e.Handled = true;
        }
    }

    void OnRelease(object sender, MouseButtonEventArgs e)
    {
        if (!_keepPicks || _pressed is not ClipItem clip) return;
        _keepPicks = false;
        foreach (var other in _items) other.IsPicked = ReferenceEquals(other, clip);
        ShowPicks();
    }

    /// <summary>Past the drag distance a press becomes a drag of the picked rows (or of the row alone when it is not picked).</summary>
    void OnDragMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _press is not { } start || _pressed is not { } row) return;
        var at = e.GetPosition((IInputElement)sender);
        if (Math.Abs(at.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(at.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _press = null;
        _keepPicks = false;
        if (row is ClipItem { IsEditing: true } or BinNode { IsEditing: true } or BinNode { IsRoot: true }) return;
        var paths = (IsPicked(row) ? Picks() : [row]).Select(PathOf).ToArray();
        var data = new DataObject(DataFormats.FileDrop, paths);
        data.SetData(DragFormat, PathOf(row));
        // Explorer copies what it is given, so a drag out never takes a file from the folder by surprise.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
        EndScrub();
        if (row is ClipItem clip) _host.ShowDragGhost(clip);
        try { DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); }
        finally
        {
            _host.HideDragGhost();
            _panes?.DragEnded();
            Light(null, DragDropEffects.None);
        }
    }

    /// <summary>The folder a drop at this point lands in: a folder row, or the browsed folder under a file or the blank.</summary>
    (string Folder, BinNode? Node)? DropFolder(object sender, object source) => RowAt(source) switch
    {
        BinNode node => (node.Path, node),
        ClipItem { IsFolder: true } folder => (folder.Path, folder.Twin),
        ClipItem file when sender == _parts.Tree => Path.GetDirectoryName(file.Path) is { } up ? (up, Node(up)) : null,
        _ when sender == _parts.List && _folder is { } browsed => (browsed, Node(browsed)),
        _ => null,
    };

    /// <summary>Files from inside the output folder move (copy with Ctrl); files from elsewhere are copied in. Nothing drops
    /// into itself, below itself, or back where it already is.</summary>
    DragDropEffects Effect(DragEventArgs e, string folder)
    {
        var paths = (Files(e.Data) ?? []).Where(p => Directory.Exists(p) || MediaFolders.IsEditable(p)).ToList();
        if (paths.Count == 0 || !Directory.Exists(folder) || paths.Any(p => Directory.Exists(p) && MediaFolders.IsInside(p, folder)))
            return DragDropEffects.None;
        var copy = (e.KeyStates & DragDropKeyStates.ControlKey) != 0 || !paths.All(p => MediaFolders.IsInside(Root, p));
        if (!copy && paths.All(p => PathCompare.Same(Path.GetDirectoryName(p), folder))) return DragDropEffects.None;
        return copy ? DragDropEffects.Copy : DragDropEffects.Move;
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var target = DropFolder(sender, e.OriginalSource);
        e.Effects = target is { } t ? Effect(e, t.Folder) : DragDropEffects.None;
        Light(target?.Node, e.Effects);
    }

    /// <summary>Lights the folder a drop would land in, putting out the one lit before.</summary>
    void Light(BinNode? node, DragDropEffects effect)
    {
        if (_lit is not null && _lit != node) _lit.Drop = BinDrop.None;
        _lit = node;
        if (node is not null)
            node.Drop = effect switch { DragDropEffects.Move => BinDrop.Move, DragDropEffects.Copy => BinDrop.Copy, _ => BinDrop.None };
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var target = DropFolder(sender, e.OriginalSource);
        var effect = target is { } t ? Effect(e, t.Folder) : DragDropEffects.None;
        Light(null, DragDropEffects.None);
        e.Effects = effect;
        if (target is not { Folder: var folder } || effect == DragDropEffects.None) return;
        var paths = (Files(e.Data) ?? []).Where(p => Directory.Exists(p) || MediaFolders.IsEditable(p)).ToList();
        // After the drag has ended: moving may ask the window (unsaved changes) with a dialog of its own.
        _parts.List.Dispatcher.InvokeAsync(() =>
            _host.Run(PlaceAsync(paths, folder, effect == DragDropEffects.Copy), "파일을 옮기지 못했습니다"));
    }

    async Task PlaceAsync(List<string> paths, string folder, bool copy)
    {
        var done = 0;
        foreach (var from in paths)
        {
            var isFolder = Directory.Exists(from);
            var to = Free(Path.Combine(folder, Path.GetFileName(Path.TrimEndingDirectorySeparator(from))));
            if (await (copy ? CopyAsync(from, to, isFolder) : MoveAsync(from, to, isFolder))) done++;
        }
        if (done > 0) _host.Status($"{done}개를 {(copy ? "복사했습니다" : "옮겼습니다")} · {Path.GetFileName(folder)}");
        Refresh();
    }

    // ----- hover scrub ------------------------------------------------------

    /// <summary>Over a video tile the picture follows the pointer through the clip: left edge the start, right edge the end.</summary>
    void OnScrubMove(object sender, MouseEventArgs e)
    {
        var frame = Frame(e.OriginalSource as DependencyObject);
        if (_view != "tiles" || !_settings.MediaScrub || e.LeftButton == MouseButtonState.Pressed
            || frame is not { DataContext: ClipItem { ScrubPath: { } path } })
        {
            EndScrub();
            return;
        }
        if (!ReferenceEquals(frame, _scrubFrame))
        {
            EndScrub();
            _scrub = new MediaElement
            {
                LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, ScrubbingEnabled = true, IsMuted = true,
                Stretch = Stretch.Uniform, IsHitTestVisible = false, Source = new Uri(path),
            };
            _scrubFrame = frame;
            frame.Children.Add(_scrub);
            _scrub.Play();
            _scrub.Pause();
        }
        if (_scrub is { NaturalDuration.HasTimeSpan: true } media && frame.ActualWidth > 0)
            media.Position = TimeSpan.FromTicks((long)(media.NaturalDuration.TimeSpan.Ticks * Math.Clamp(e.GetPosition(frame).X / frame.ActualWidth, 0, 1)));
    }

    /// <summary>The thumbnail frame of the tile the pointer is over.</summary>
    static Grid? Frame(DependencyObject? at)
    {
        for (; at is not null and not ListBox; at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at is Grid { Name: "Frame" } frame) return frame;
        return null;
    }

    /// <summary>Stops the scrub and lets go of its file.</summary>
    void EndScrub()
    {
        if (_scrub is null) return;
        _scrub.Close();
        _scrubFrame?.Children.Remove(_scrub);
        _scrub = null;
        _scrubFrame = null;
    }
}
