/*
 * A WPF row that lays out a ScrubField, a keyframe control group and a reset button, and turns
 * their clicks into its own events. The constructor builds the layout once: reset docks at the far
 * right, then a fixed-width slot holding either the ◀◆▶ buttons or a note, and the field fills
 * what is left. Callers set Keyed to choose which of the slot's two children shows. They call
 * ShowKey with an AnimatedValueView to set the diamond's Tag, tooltip and enabled state and the
 * arrows' enabled state. Right-clicking the diamond opens a one-item menu that raises
 * KeysOffRequested, but only when the diamond has a Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;

namespace EVRARO;

// MARK: - 효과 한 줄의 틀

/// <summary>
/// 효과의 한 줄 — [필드][◀◆▶][초기화].
/// ◆는 클릭하면 키를 다루고, 우클릭하면 키 끄기 메뉴가 열립니다.
/// </summary>
public sealed class EffectRow : DockPanel
{
    private readonly Button _reset = new();
    private readonly Button _previous = new();
    private readonly Button _diamond = new();
    private readonly Button _next = new();
    /// <summary>
    /// Starts collapsed while _note starts visible, so a new row behaves as Keyed false until a
    /// caller sets it.
    /// </summary>
    private readonly StackPanel _keys = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };
    private readonly TextBlock _note = new();

    public ScrubField Field { get; } = new();

    public string Label
    {
        get => Field.Label;
        set => Field.Label = value;
    }

    public string Unit
    {
        get => Field.Unit;
        set => Field.Unit = value;
    }

    public event EventHandler? ResetClicked;

    public event EventHandler? PreviousClicked;

    public event EventHandler? NextClicked;

    public event EventHandler? DiamondClicked;

    /// <summary>키 끄기 — 우클릭 메뉴로만 냅니다(실수로 잃지 않게).</summary>
    public event EventHandler? KeysOffRequested;

    /// <summary>참이면 ◀◆▶를, 거짓이면 그 자리에 설명을 보입니다.</summary>
    public bool Keyed
    {
        // Keyed is read back from the key panel alone. The setter always puts _note in the
        // opposite state, so exactly one of the two occupies the slot.
        get => _keys.Visibility == Visibility.Visible;
        set
        {
            _keys.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _note.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string Note
    {
        get => _note.Text;
        set => _note.Text = value;
    }

    public string ResetTip
    {
        set => _reset.ToolTip = value;
    }

    public bool CanReset
    {
        get => _reset.IsEnabled;
        set => _reset.IsEnabled = value;
    }

    public EffectRow()
    {
        LastChildFill = true;

        _reset.SetResourceReference(FrameworkElement.StyleProperty, "EffectReset");
        _previous.SetResourceReference(FrameworkElement.StyleProperty, "KeyStep");
        _next.SetResourceReference(FrameworkElement.StyleProperty, "KeyStep");
        _diamond.SetResourceReference(FrameworkElement.StyleProperty, "KeyDiamond");
        _note.SetResourceReference(FrameworkElement.StyleProperty, "EffectNote");

        // ◀ ▶의 모양은 리소스에서 가져옵니다.
        _previous.SetResourceReference(ContentControl.ContentProperty, "Inspector.KeyPrev");
        _next.SetResourceReference(ContentControl.ContentProperty, "Inspector.KeyNext");

        _previous.ToolTip = "앞 키로";
        _next.ToolTip = "뒤 키로";
        _reset.ToolTip = "기본값으로";

        SetName(_previous, "앞 키로");
        SetName(_next, "뒤 키로");
        SetName(_diamond, "키프레임");
        SetName(_reset, "기본값으로");

        // Lets the diamond's tooltip show while it is disabled, so the reason ShowKey gives for
        // disabling it still reaches the user.
        ToolTipService.SetShowOnDisabled(_diamond, true);

        _keys.Children.Add(_previous);
        _keys.Children.Add(_diamond);
        _keys.Children.Add(_next);

        // 키(또는 설명) 자리 — 필드와 초기화 사이.
        Grid keys = new()
        {
            Width = 39,   // 폭은 눈금자·눈금과 한 판
            Margin = new Thickness(2, 0, 0, 0),
        };
        // Both children share the Grid's single cell and overlap. Keyed decides which of them is
        // visible.
        keys.Children.Add(_keys);
        keys.Children.Add(_note);

        // DockPanel docks children in the order they are added. Adding _reset before keys puts
        // reset at the far edge with keys to its left. Field is added last and, with
        // LastChildFill, takes the remaining width.
        DockPanel.SetDock(_reset, Dock.Right);                  // 초기화가 맨 오른쪽으로
        DockPanel.SetDock(keys, Dock.Right);
        Children.Add(_reset);
        Children.Add(keys);
        Children.Add(Field);

        _reset.Click += (_, _) => ResetClicked?.Invoke(this, EventArgs.Empty);
        _previous.Click += (_, _) => PreviousClicked?.Invoke(this, EventArgs.Empty);
        _next.Click += (_, _) => NextClicked?.Invoke(this, EventArgs.Empty);
        _diamond.Click += (_, _) => DiamondClicked?.Invoke(this, EventArgs.Empty);
        _diamond.MouseRightButtonUp += OnDiamondMenu;
    }

    /// <summary>키 상태를 보입니다 — ◆는 키가 없으면 비우고, 있으면 채우고(이 자리에 키면 파랗게), ◀ ▶는 그쪽에 키가 있을 때만 켭니다.</summary>
    public void ShowKey(AnimatedValueView view, bool canKey)
    {
        // Tag is null for a fixed value. It is "key" when a keyframe sits exactly at the view's
        // time, and "on" when the value is animated but has no key here. OnDiamondMenu relies on
        // the null case.
        _diamond.Tag = !view.Animated ? null : view.KeyHere ? "key" : "on";
        _diamond.IsEnabled = canKey;
        _diamond.ToolTip = !canKey ? "재생헤드가 클립 안에 있어야 키를 다룹니다"
            : view.Animated ? "키프레임 끄기 · 재생헤드의 값이 남습니다 · 우클릭은 메뉴" : "키프레임 켜기 · 지금 값이 첫 키가 됩니다";
        // Each arrow is enabled only when the view found a key on that side within the clip.
        _previous.IsEnabled = view.PreviousKey is not null;
        _next.IsEnabled = view.NextKey is not null;
    }

    /// <summary>◆에 Tag가 있으면 우클릭 메뉴 — 끄기가 이 값의 키를 지웁니다.</summary>
    private void OnDiamondMenu(object sender, MouseButtonEventArgs e)
    {
        // A null Tag means the value is not animated, so there are no keys to turn off. The
        // right-click is then left unhandled.
        if (_diamond.Tag == null) return;
        e.Handled = true;
        MenuItem off = new()
        {
            Header = "키프레임 끄기 · 이 값의 키를 모두 지웁니다",
            Tag = "danger",
        };
        off.Click += (_, _) => KeysOffRequested?.Invoke(this, EventArgs.Empty);
        // A new menu is built on each right-click and opened above the diamond. Its only item
        // forwards to KeysOffRequested.
        ContextMenu menu = new() { PlacementTarget = _diamond, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        menu.Items.Add(off);
        menu.IsOpen = true;
    }

    private static void SetName(UIElement element, string name) => AutomationProperties.SetName(element, name);
}
