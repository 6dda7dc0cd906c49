using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AX.Ui;

/// <summary>A tool window's menu bar: the menus on the bar, the right-most folded into the burger menu when the width runs
/// out, and the editor's keys parked while a menu has the keyboard.</summary>
public sealed class ToolMenuBar
{
    readonly Window _window;
    readonly Menu _bar, _burger;
    readonly MenuItem _fold = new() { Header = "☰", ToolTip = "메뉴" };
    double[] _widths = [];
    bool _parked;

    /// <summary>The key text of a shortcut id, for the menus' gesture texts.</summary>
    public Func<string, string> ShortcutText { get; init; } = _ => "";

    /// <summary>True while a menu is open or the bar has the keyboard: the window's own keys wait.</summary>
    public event Action<bool>? Parked;

    public ToolMenuBar(Window window, Menu bar, Menu burger)
    {
        (_window, _bar, _burger) = (window, bar, burger);
        foreach (var menu in new[] { bar, burger })
        {
            menu.AddHandler(MenuItem.SubmenuOpenedEvent, new RoutedEventHandler((_, _) => Repark()));
            menu.AddHandler(MenuItem.SubmenuClosedEvent, new RoutedEventHandler((_, _) => Repark()));
            menu.IsKeyboardFocusWithinChanged += (_, _) => Repark();
        }
        window.Deactivated += (_, _) => Repark();
    }

    void Repark()
    {
        // The closing menu is still open while its event runs: look once it has settled.
        _window.Dispatcher.BeginInvoke(() =>
        {
            var park = _window.IsActive && new[] { _bar, _burger }.Any(m =>
                m.IsKeyboardFocusWithin || m.Items.OfType<MenuItem>().Any(i => i.IsSubmenuOpen));
            if (park == _parked) return;
            _parked = park;
            Parked?.Invoke(park);
        });
    }

    /// <summary>Fills the bar with the menus made with access keys and the burger with a second set made without.</summary>
    public void Build(Func<bool, IEnumerable<MenuItem>> items)
    {
        _bar.Items.Clear();
        foreach (var item in items(true)) _bar.Items.Add(item);
        _fold.Items.Clear();
        foreach (var item in items(false)) _fold.Items.Add(item);
        if (!_burger.Items.Contains(_fold)) _burger.Items.Add(_fold);
        _burger.Visibility = Visibility.Visible;   // measured once shown; the first Fit folds it away when all fit
        _widths = new double[_bar.Items.Count + 1];
    }

    /// <summary>Adds a submenu under <paramref name="parent"/> that <paramref name="fill"/> fills each time it opens.</summary>
    public void Sub(MenuItem parent, string header, Action<MenuItem> fill)
    {
        var sub = new MenuItem { Header = header };
        sub.Items.Add(Empty());   // an item, so the arrow shows before the first opening
        sub.SubmenuOpened += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, sub)) return;
            sub.Items.Clear();
            fill(sub);
            if (sub.Items.Count == 0) sub.Items.Add(Empty());
        };
        parent.Items.Add(sub);
    }

    static MenuItem Empty() => new() { Header = "(없음)", IsEnabled = false };

    /// <summary>A menu line showing <paramref name="text"/> as written (underscores are not access keys).</summary>
    public MenuItem Plain(string text, Action run, bool enabled, string? tooltip)
    {
        var item = new MenuItem { Header = text.Replace("_", "__"), IsEnabled = enabled, ToolTip = tooltip };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>Keeps on the bar the leading menus that fit in <paramref name="available"/>; the burger shows the rest.</summary>
    public void Fit(double available)
    {
        var menus = _bar.Items.OfType<MenuItem>().ToArray();
        if (menus.Length + 1 != _widths.Length) return;
        // A collapsed menu measures nothing: keep the width it had when shown.
        for (var i = 0; i < menus.Length; i++) _widths[i] = Width(menus[i], _widths[i]);
        _widths[^1] = Width(_burger, _widths[^1]);
        var kept = MenuFold.Kept(_widths[..^1], _widths[^1], Math.Max(0, available));
        for (var i = 0; i < menus.Length; i++)
        {
            menus[i].Visibility = i < kept ? Visibility.Visible : Visibility.Collapsed;
            ((UIElement)_fold.Items[i]).Visibility = i < kept ? Visibility.Collapsed : Visibility.Visible;
        }
        _burger.Visibility = kept < menus.Length ? Visibility.Visible : Visibility.Collapsed;
    }

    static double Width(UIElement element, double known)
    {
        if (element.Visibility != Visibility.Visible) return known;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return element.DesiredSize.Width;
    }

    /// <summary>Whether <paramref name="element"/> is on the bar or the burger (a press there is not a window drag).</summary>
    public bool Contains(DependencyObject element)
    {
        for (DependencyObject? at = element; at != null;
             at = at is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (ReferenceEquals(at, _bar) || ReferenceEquals(at, _burger)) return true;
        return false;
    }
}
