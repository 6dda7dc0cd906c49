/*
 * Wraps editor layout slots in tab strips so that extra panels can sit beside each slot's own
 * content. Extra panels go into one shared static list, and their ids are checked against each
 * other and against the four built-in ids. Mount groups the extras by slot. For each slot whose
 * element sits in a Panel, it swaps that element for a PanelSlot at the same child index and grid
 * cell. A PanelSlot copies its panel list once, so panels registered after Mount do not reach
 * slots that are already mounted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace EVRARO;

/// <summary>Panels that live in editor slots. Each slot's built-in content gets a tab, and every extra panel adds another tab.</summary>
public static class EditorPanels
{
    /// <summary>One panel in the built-in layout.</summary>
    public sealed record BuiltIn(string Id, string Title, EditorSlot Slot);
    /// <summary>
    /// Mount finds a slot's built-in with First, so any slot that receives extras needs an entry
    /// here.
    /// </summary>
    public static IReadOnlyList<BuiltIn> BuiltIns { get; } =
    [
        new("media", "미디어", EditorSlot.Left),
        new("viewer", "뷰어", EditorSlot.Center),
        new("inspector", "인스펙터", EditorSlot.Right),
        new("timeline", "타임라인", EditorSlot.Bottom)
    ];
    private static readonly IEditorPanel[] Table = [];

    private static readonly List<IEditorPanel> Extra = [.. Table];

    public static IReadOnlyList<IEditorPanel> All => Extra;

    /// <summary>true if it was added, false if anything with the same id is already there.</summary>
    public static bool Register(IEditorPanel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        // Ids are compared with ==, so the match is case-sensitive: "Media" would not clash with
        // "media".
        if (Extra.Any(p => p.Id == panel.Id) || BuiltIns.Any(b => b.Id == panel.Id)) return false;
        Extra.Add(panel);
        return true;
    }

    /// <summary>
    /// This removes every extra with the id and returns true only if at least one was removed; ids
    /// listed in Table are never removed.
    /// </summary>
    public static bool Unregister(string id) =>
        !Table.Any(p => p.Id == id) && Extra.RemoveAll(p => p.Id == id) > 0;

    /// <summary>Put every extra panel into its slot. Built-ins keep what's already there, extras get a tab row.</summary>
    public static IReadOnlyDictionary<EditorSlot, PanelSlot> Mount(IEditorPanelHost host,
        IReadOnlyDictionary<EditorSlot, FrameworkElement> slots)
    {
        var result = new Dictionary<EditorSlot, PanelSlot>();
        foreach (var group in All.GroupBy(p => p.Slot))
            if (slots.TryGetValue(group.Key, out var body) && body.Parent is Panel parent)
            {
                var builtIn = BuiltIns.First(b => b.Slot == group.Key);
                // The index is taken before removal so that the insert below puts the slot back at
                // the same child position, which keeps sibling order.
                var index = parent.Children.IndexOf(body);
                parent.Children.RemoveAt(index);
                var slot = new PanelSlot(host, builtIn, body, [.. group]);
                // The slot takes over the body's cell, span and margin. The body then moves to row
                // 0, column 0 of the slot's content grid with a zero margin, so that spacing is
                // not applied twice.
                Grid.SetRow(slot, Grid.GetRow(body)); Grid.SetColumn(slot, Grid.GetColumn(body));
                Grid.SetRowSpan(slot, Grid.GetRowSpan(body)); Grid.SetColumnSpan(slot, Grid.GetColumnSpan(body));
                slot.Margin = body.Margin;
                body.Margin = new Thickness(0);
                Grid.SetRow(body, 0); Grid.SetColumn(body, 0);
                parent.Children.Insert(index, slot);
                result[group.Key] = slot;
            }
        // Slots that have no extras are left untouched and are absent from this result.
        return result;
    }
}

/// <summary>A mounted editor slot: built-in content plus an extra-panel tab strip.</summary>
public sealed class PanelSlot : DockPanel
{
    private static readonly Brush Strip = Paint.Solid(0xFF161616), Picked = Paint.Solid(0xFF2A2A2A);
    private readonly IEditorPanelHost _host;
    private readonly FrameworkElement _builtIn;
    private readonly Grid _content = new();
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal };
    private readonly Dictionary<string, FrameworkElement> _made = [];

    public PanelSlot(IEditorPanelHost host, EditorPanels.BuiltIn builtIn, FrameworkElement body,
        IReadOnlyList<IEditorPanel> panels)
    {
        _host = host; _builtIn = body; Panels = panels;
        // The strip is docked at the top; _content, added last, fills the rest because a DockPanel
        // fills its last child by default.
        var strip = new Border { Background = Strip, Padding = new Thickness(4, 2, 4, 2), Child = _tabs };
        DockPanel.SetDock(strip, Dock.Top);
        Children.Add(strip);
        Children.Add(_content);
        _content.Children.Add(body);
        AddTab(builtIn.Id, builtIn.Title);
        foreach (var p in panels) AddTab(p.Id, p.Title);
        Show(builtIn.Id);
    }

    public IReadOnlyList<IEditorPanel> Panels { get; }
    /// <summary>Every tab, built-in first.</summary>
    public IEnumerable<ToggleButton> Tabs => _tabs.Children.OfType<ToggleButton>();
    /// <summary>The id shown.</summary>
    public string Current { get; private set; } = "";

    private void AddTab(string id, string title)
    {
        var tab = new ToggleButton
        {
            Content = title, Tag = id, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 2, 0),
            Foreground = (Brush)FindResource("TextBrush"), Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        tab.Click += (_, _) => Show(id);
        _tabs.Children.Add(tab);
    }

    public void Show(string id)
    {
        Current = id;
        foreach (var tab in Tabs)
        {
            tab.IsChecked = Equals(tab.Tag, id);
            tab.Background = tab.IsChecked == true ? Picked : Brushes.Transparent;
        }
        // The built-in content stays visible for any id that is not an extra's id. For example,
        // Show("inspector") on the right slot keeps it visible and collapses every extra that has
        // been created.
        _builtIn.Visibility = Panels.Any(p => p.Id == id) ? Visibility.Collapsed : Visibility.Visible;
        foreach (var p in Panels)
        {
            if (p.Id != id)
            {
                if (_made.TryGetValue(p.Id, out var other)) other.Visibility = Visibility.Collapsed;
                continue;
            }
            // Each extra's element is created on its first Show and then cached. Create therefore
            // runs at most once per panel in this slot, and later switches only toggle Visibility.
            if (!_made.TryGetValue(p.Id, out var made))
            {
                made = p.Create(_host);
                _made[p.Id] = made;
                _content.Children.Add(made);
            }
            made.Visibility = Visibility.Visible;
        }
    }
}
