using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;

namespace EVRARO;

/// <summary>A folder in the bin's tree: its subfolders and its media files, each file a <see cref="ClipItem"/>. The disclosure arrow expands or
/// collapses it.</summary>
public sealed class BinNode : INotifyPropertyChanged
{
    /// <summary>Most files a single folder lists into the bin. Without a cap every file becomes an observable item and a binding - enough to
    /// freeze the whole app.</summary>
    public const int FileLimit = 5000;

    public ObservableCollection<BinNode> Children { get; } = new();

    /// <summary>This folder's contents in the bin's own order: subfolders first, files after them, at most <see cref="FileLimit"/> files.</summary>
    public ObservableCollection<object> Items { get; } = new();

    public bool IsRoot { get; }

    public IEnumerable<ClipItem> Files => Items.OfType<ClipItem>();

    /// <summary>The files' identity (path, size, written time), for telling a folder that really changed from one that only listed again - see
    /// <see cref="SameShape"/>.</summary>
    private readonly List<string> _fileStamps = new();

    /// <summary>Which drop target the pointer is over on this folder - drives the folder's colour and the files' own drawing.</summary>
    public BinDrop Drop { get => _drop; set { _drop = value; Changed(nameof(Drop)); } }

    private BinDrop _drop;

    public bool IsEditing { get => _editing; set { _editing = value; Changed(nameof(IsEditing)); } }

    private bool _editing;

    public string Name { get; private set; }

    public string Path { get; private set; }

    private bool _expanded = true;

    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value)
            {
                return;
            }
            _expanded = value;
            Changed(nameof(IsExpanded));
        }
    }

    private bool _selected;

    public bool IsSelected
    {
        get => _selected;
        set { _selected = value; Changed(nameof(IsSelected)); }
    }

    private bool _picked;

    /// <summary>Whether this row is the one the keyboard moved to.</summary>
    public bool IsPicked { get => _picked; set { if (_picked == value) { return; } _picked = value; Changed(nameof(IsPicked)); } }

    /// <summary>The rows in display order: this folder, then, if it is expanded (a root always is), its items, each subfolder with its own rows -
    /// what a shift-click range selects between. Unlike <see cref="Descendants"/>, this honours the disclosure arrows, so nothing a
    /// range covers is left out of sight.</summary>
    public IEnumerable<object> VisibleRows()
    {
        yield return this;
        if (!IsExpanded && !IsRoot)
        {
            yield break;
        }
        foreach (var item in Items)
        {
            if (item is BinNode folder)
            {
                foreach (var row in folder.VisibleRows())
                {
                    yield return row;
                }
            }
            else
            {
                yield return item;
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Builds the tree rooted at a folder: its subfolders, recursively down to <paramref name="depth"/> levels (so collapsing them works),
    /// plus its media files. <paramref name="kinds"/> filters only the FILE list - a subfolder still shows even when none of its files would,
    /// so it stays a place to drop into.</summary>
    public static BinNode Build(string folder, int depth = 6, HashSet<string> hidden = null, IReadOnlyCollection<string> kinds = null)
    {
        var node = new BinNode(folder, System.IO.Path.GetFileName(folder.TrimEnd(System.IO.Path.DirectorySeparatorChar)), root: true);
        Fill(node, depth, hidden ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase), kinds);
        return node;
    }

    private BinNode(string path, string name, bool root) { Path = path; Name = name; IsRoot = root; }

    private static void Fill(BinNode node, int depth, HashSet<string> hidden, IReadOnlyCollection<string> kinds)
    {
        if (depth <= 0)
        {
            return;
        }
        foreach (var sub in MediaFolders.Subfolders(node.Path))
        {
            var child = new BinNode(sub.FullName, sub.Name, root: false);
            Fill(child, depth - 1, hidden, kinds);
            node.Children.Add(child);
            node.Items.Add(child);
        }
        List<FileInfo> media;
        try
        {
            media = MediaScan.Clips(node.Path, false, true, hidden).Where(f => MediaScan.KindShown(f.Name, kinds))
                .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(FileLimit).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            media = new List<FileInfo>();
        }
        foreach (var file in media)
        {
            node.Items.Add(new ClipItem(file));
            node._fileStamps.Add($"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}");
        }
    }

    /// <summary>Whether a freshly listed tree is the same as another - same folders and the same files (path, size, written time), in the same
    /// order.</summary>
    public static bool SameShape(BinNode a, BinNode b)
    {
        if (!string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase) || a.Name != b.Name || a.Children.Count != b.Children.Count)
        {
            return false;
        }
        if (!a._fileStamps.SequenceEqual(b._fileStamps, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        for (var i = 0; i < a.Children.Count; i++)
        {
            if (!SameShape(a.Children[i], b.Children[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A rebuild re-creates every folder OPEN, which lost the bin's orientation and left a folder the user had put away looking opened.
    /// The folders folded BEFORE a refresh stay folded after it.</summary>
    public void KeepFolded(BinNode before)
    {
        var collapsed = before.Descendants().Where(n => !n.IsExpanded).Select(n => n.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (collapsed.Count == 0)
        {
            return;
        }
        foreach (var node in Descendants())
        {
            if (collapsed.Contains(node.Path))
            {
                node.IsExpanded = false;
            }
        }
    }

    public BinNode Find(string path)
    {
        if (string.Equals(Path, path, StringComparison.OrdinalIgnoreCase))
        {
            return this;
        }
        foreach (var child in Children)
        {
            var hit = child.Find(path);
            if (hit != null)
            {
                child.IsExpanded = true;
                return hit;
            }
        }
        return null;
    }

    public IEnumerable<BinNode> Descendants()
    {
        yield return this;
        foreach (var child in Children)
        {
            foreach (var n in child.Descendants())
            {
                yield return n;
            }
        }
    }
}
