using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AX.Ui;

/// <summary>A colour swatch. A click opens the shared palette and a hex box; a pick raises <see cref="ColorChanged"/> with "#RRGGBB".
/// Setting <see cref="Color"/> only shows it.</summary>
public sealed class ColorField : Button
{
    readonly Border _swatch = new() { Width = 30, Height = 16, CornerRadius = new(3), BorderThickness = new(1), BorderBrush = Paint.Solid(0x66FFFFFF) };
    readonly Popup _popup = new() { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };
    readonly WrapPanel _palette = new() { MaxWidth = 156 };
    readonly TextBox _hex = new() { Width = 84, Margin = new(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, ToolTip = "#RRGGBB 를 적고 Enter" };
    string _color = "#FFFFFF";

    public ColorField()
    {
        SetResourceReference(StyleProperty, "TransportButton");
        Content = _swatch;
        Padding = new(3);
        _swatch.Background = CaptionStyle.Brush(_color, "#FFFFFF");
        _popup.PlacementTarget = this;
        _popup.Child = new Border
        {
            Background = Paint.Solid(0xFF2C2C30), BorderBrush = Paint.Solid(0xFF3A3A40), BorderThickness = new(1), CornerRadius = new(4), Padding = new(8),
            Child = new StackPanel { Children = { _palette, _hex } },
        };
        Click += (_, _) => Open();
        _hex.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (LookValues.CleanColor(_hex.Text, "") is { Length: > 0 } typed) Pick(typed);
            else _hex.SelectAll();
        };
    }

    /// <summary>The colour shown, "#RRGGBB"; one that cannot be read leaves it as it was.</summary>
    public string Color
    {
        get => _color;
        set
        {
            _color = LookValues.CleanColor(value, _color);
            _swatch.Background = CaptionStyle.Brush(_color, "#FFFFFF");
        }
    }

    public event EventHandler<string>? ColorChanged;

    void Open()
    {
        _palette.Children.Clear();
        foreach (var color in new CommonSettings().PaletteColors)   // read now: the shot tool may have changed it
        {
            var chip = new Button { Width = 22, Height = 22, Margin = new(0, 0, 4, 4), Background = CaptionStyle.Brush(color, "#FFFFFF"), ToolTip = color, BorderThickness = new(1) };
            chip.Click += (_, _) => Pick(color);
            _palette.Children.Add(chip);
        }
        _hex.Text = _color;
        _popup.IsOpen = true;
        _hex.Focus();
        _hex.SelectAll();
    }

    void Pick(string color)
    {
        _popup.IsOpen = false;
        var was = _color;
        Color = color;
        if (_color != was) ColorChanged?.Invoke(this, _color);
    }
}

/// <summary>An opacity slider in percent with its figure beside it; a move raises <see cref="ValueChanged"/>. Setting <see cref="Value"/> only shows it.</summary>
public sealed class OpacityField : DockPanel
{
    readonly Slider _slider = new() { Minimum = 0, Maximum = 100, Value = 100, SmallChange = 1, LargeChange = 10, IsSnapToTickEnabled = true, TickFrequency = 1, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _text = new() { Text = "100%", MinWidth = 40, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    bool _showing;

    public OpacityField()
    {
        SetDock(_text, Dock.Right);
        Children.Add(_text);
        Children.Add(_slider);
        _slider.ValueChanged += (_, e) =>
        {
            _text.Text = $"{e.NewValue:0}%";
            if (!_showing) ValueChanged?.Invoke(this, e.NewValue);
        };
    }

    /// <summary>0-100.</summary>
    public double Value
    {
        get => _slider.Value;
        set
        {
            _showing = true;
            try { _slider.Value = Clean(value); }
            finally { _showing = false; }
        }
    }

    public event EventHandler<double>? ValueChanged;

    /// <summary>An opacity in whole percent, 0-100.</summary>
    public static double Clean(double value) => LookValues.CleanOpacity(value);
}
