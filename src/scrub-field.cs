using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EVRARO;

/// <summary>A numeric value that is dragged on the label, typed on the box.
/// Nothing here knows about a shot or a project: a
/// caller binds <see cref="Value"/> and writes it back on
/// <see cref="Edited"/>, which is how every edit reaches the document
/// through its one operation. A resting panel asks <see cref="IsScrubbing"/>
/// and <see cref="IsTyping"/> before it writes back, so the field it is
/// repainting is never the one being dragged under it.</summary>
public sealed class ScrubField : DockPanel
{
    const double Threshold = 3; // px before a press is decided to be a drag
    double _value;
    bool _syncing, _typed, _pressed, _scrubbing;
    double _pressX, _lastX, _raw, _scrubStart;
    IInputElement? _focusBefore;

    readonly TextBlock _label = new ()
    {
        Focusable = true,
        FocusVisualStyle = null, // its focus is drawn as the drag's outline, not as a box
    };
    readonly TextBox _box = new ();

    public ScrubField()
    {
        LastChildFill = true;
        KeyboardNavigation.SetIsTabStop(_label, false); // Tab takes the value's label, never its name
        _label.SetResourceReference(StyleProperty, "ScrubLabel");
        _box.SetResourceReference(StyleProperty, "ScrubBox");
        SetDock(_label, Dock.Left);
        Children.Add(_label);
        Children.Add(_box);

        _label.ToolTip = "좌우로 끌면 값이 바뀝니다 · Shift 는 크게, Ctrl 은 잘게 · 누르면 칸에 바로 적습니다";
        _box.ToolTip = "숫자를 적고 Enter · Esc 는 적던 것을 버립니다";

        _label.MouseLeftButtonDown += OnLabelDown;
        _label.MouseMove += OnLabelMove;
        _label.MouseLeftButtonUp += OnLabelUp;
        _label.LostMouseCapture += (_, _) => FinishScrub(commit: false);
        _label.PreviewKeyDown += OnLabelKey;

        // A number only counts as typed once someone changed the text. Programmatic
        // sets and plain repaints leave it unset, so a value arriving
        // mid-edit can no longer overwrite what is being typed.
        _box.TextChanged += (_, _) => { if (!_syncing) _typed = true; };
        _box.PreviewKeyDown += OnBoxKey;
        _box.LostKeyboardFocus += (_, _) => Commit();
        _box.GotKeyboardFocus += (_, _) => _box.SelectAll(); // tab in and the number is ready to replace
        // The first click on an unfocused box focuses it and goes no further, so
        // the selection made on focus stays. A press that arrives while it is
        // already focused reaches the box untouched.
        _box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (_box.IsKeyboardFocusWithin) return;
            _box.Focus();
            e.Handled = true;
        };

        ShowValue();
    }

    /// <summary>The word on the grab handle.</summary>
    public string Label { get => _label.Text; set => _label.Text = value; }

    /// <summary>A unit the box carries after the number, kept in the box's
    /// tag for its style to show. Absent, the box holds the number alone.</summary>
    public string Unit
    {
        get => (_box.Tag as string) ?? "";
        set => _box.Tag = string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Overrides the box's tooltip — a caller where the box means
    /// something more particular than the control does (say, one field of a
    /// pair dragged together) says what this one does here.</summary>
    public object? BoxTip { get => _box.ToolTip; set => _box.ToolTip = value; }

    public double Minimum { get; set; } = double.MinValue;
    public double Maximum { get; set; } = double.MaxValue;
    /// <summary>Displayed figures per mouse pixel, before modifiers.</summary>
    public double Step { get; set; } = 1;
    public int Decimals { get; set; } = 1;
    /// <summary>How the box writes a figure. Absent, the number alone at
    /// <see cref="Decimals"/>. Where the figure carries a mark of its own,
    /// the caller reaches for this rather than growing the control one
    /// property per field it must show.</summary>
    public Func<double, string>? Format { get; set; }
    /// <summary>How the box reads back what was written, for a figure that
    /// does not open with the number it displays. Absent, the leading
    /// number is taken and anything after it — a unit — is dropped.</summary>
    public Func<string, double?>? Parse { get; set; }
    /// <summary>Puts a value somewhere worth holding — whole pixels, whole
    /// frames. Absent, a <see cref="Decimals"/>-place nearest.</summary>
    public Func<double, double>? Snap { get; set; }

    /// <summary>A drag on the label is under way.</summary>
    public bool IsScrubbing => _scrubbing;

    /// <summary>Someone is writing a number into the box right now.</summary>
    public bool IsTyping => _typed && _box.IsKeyboardFocusWithin;

    public double Value
    {
        get => _value;
        set
        {
            if (_scrubbing || !double.IsFinite(value)) return; // one owner at a time
            _value = value;
            if (!IsTyping) ShowValue(); // never repaint a value the person is writing
        }
    }

    /// <summary>A drag reports Begin, Update on each change, then Commit, or
    /// Cancel when it was called off and the value put back. A typed number
    /// arrives as a single Commit.</summary>
    public event EventHandler<ScrubEventArgs>? Edited;

    /// <summary>A number on its way to being shown or written back — clamped to
    /// the range the field is for and put where it is worth holding.</summary>
    public double Clean(double value)
    {
        value = Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum));
        return Snap is { } snap ? snap(value) : TransformGeometry.Round(value, Decimals);
    }

    /// <summary>Shift coarse, Ctrl fine; with both held, Shift wins.</summary>
    public static double Factor(ModifierKeys modifiers) =>
          (modifiers & ModifierKeys.Shift) != 0 ? 10
        : (modifiers & ModifierKeys.Control) != 0 ? 0.1
        : 1;

    /// <summary>The number a text opens with, and what follows it — a unit,
    /// most likely. A typographic minus reads as a minus.</summary>
    public static bool TryReadNumber(string text, out double value, out string rest)
    {
        value = 0;
        rest = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim().Replace('−', '-');
        var end = 0;
        if (end < trimmed.Length && (trimmed[end] == '-' || trimmed[end] == '+')) end++;
        var digits = 0;
        for (; end < trimmed.Length && (char.IsAsciiDigit(trimmed[end]) || trimmed[end] == '.'); end++)
            if (trimmed[end] != '.') digits++;
        if (digits == 0) return false;
        if (!double.TryParse(trimmed[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value))
            return false;
        rest = trimmed[end..].Trim();
        return true;
    }

    /// <summary>The number written into the box: how many places the step
    /// shows, nothing more — a "1.7976931348623157E+308" box is one no
    /// one can use.</summary>
    public static string FormatNumber(double value, int decimals) =>
        TransformGeometry.Round(value, decimals).ToString("F" + Math.Clamp(decimals, 0, 6), CultureInfo.InvariantCulture);

    string Text(double value) => Format is { } format ? format(value) : FormatNumber(value, Decimals);

    void ShowValue()
    {
        var text = Text(_value);
        if (_box.Text == text) return;
        _syncing = true;
        try { _box.Text = text; }
        finally { _syncing = false; }
    }

    /// <summary>Return writes the typed number back and selects it again.
    /// Escape drops what was typed and puts back the value the field holds;
    /// both are handled here so they do not climb to the window.</summary>
    void OnBoxKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            Commit();
            _box.SelectAll();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            _typed = false;
            ShowValue();
            _box.SelectAll();
            e.Handled = true;
        }
    }

    void Commit()
    {
        if (!_typed) return;
        _typed = false;
        // A Parse that returns null has rejected the text; absent, the leading number is read.
        double? number = Parse is { } parse
            ? parse(_box.Text)
            : TryReadNumber(_box.Text, out var typed, out _) ? typed : null;
        if (number is not { } v || !double.IsFinite(v))
        {
            ShowValue(); // unreadable — put back what is there
            return;
        }
        v = Clean(v);
        if (Same(v, Clean(_value)))
        {
            ShowValue(); // put "50.0" back over what was written
            return;
        }
        _value = v;
        ShowValue();
        Edited?.Invoke(this, new ScrubEventArgs(EffectPhase.Commit, v));
    }

    /// <summary>Equal but for floating-point noise.</summary>
    static bool Same(double a, double b) => Math.Abs(a - b) < 1e-9;

    void OnLabelDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled) return;
        Press(e.GetPosition(this).X);
        _label.CaptureMouse();
        e.Handled = true;
    }

    void OnLabelMove(object sender, MouseEventArgs e)
    {
        if (!_pressed) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            FinishScrub(commit: true); // the release was somewhere we never heard
            return;
        }
        ScrubTo(e.GetPosition(this).X, Keyboard.Modifiers);
    }

    void OnLabelUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pressed) return;
        var dragged = _scrubbing;
        FinishScrub(commit: true);
        if (!dragged) _box.Focus(); // a click without a drag goes to typing
        e.Handled = true;
    }

    void OnLabelKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !_scrubbing) return;
        FinishScrub(commit: false);
        e.Handled = true;
    }

    void Press(double x)
    {
        Commit(); // a number mid-typing is kept before a drag takes the field
        _pressed = true;
        _scrubbing = false;
        _pressX = _lastX = x;
        _scrubStart = _raw = _value;
    }

    void ScrubTo(double x, ModifierKeys modifiers)
    {
        if (!_pressed) return;
        if (!_scrubbing)
        {
            if (Math.Abs(x - _pressX) < Threshold) return;
            _scrubbing = true;
            _typed = false;
            _label.Tag = "scrub";
            _focusBefore = Keyboard.FocusedElement; // handed back when the drag ends
            _label.Focus();                         // the drag's outline — and where Esc arrives
            Edited?.Invoke(this, new ScrubEventArgs(EffectPhase.Begin, _scrubStart));
        }
        _raw = Math.Clamp(_raw + (x - _lastX) * Step * Factor(modifiers), Minimum, Math.Max(Minimum, Maximum));
        _lastX = x;
        var shown = Clean(_raw);
        if (Same(shown, _value)) return;
        _value = shown;
        ShowValue();
        Edited?.Invoke(this, new ScrubEventArgs(EffectPhase.Update, shown));
    }

    void FinishScrub(bool commit)
    {
        if (!_pressed) return;
        _pressed = false;
        var dragged = _scrubbing;
        _scrubbing = false;
        _label.Tag = null;
        if (_label.IsMouseCaptured) _label.ReleaseMouseCapture();
        if (!dragged) return;
        if (!commit)
        {
            _value = _scrubStart;
            ShowValue();
        }
        Edited?.Invoke(this, new ScrubEventArgs(commit ? EffectPhase.Commit : EffectPhase.Cancel, _value));
        // The focus the drag took for its outline goes back where it was.
        if (_label.IsKeyboardFocused)
        {
            if (_focusBefore is UIElement h && h.IsVisible && h != _box) h.Focus();
            else Keyboard.ClearFocus(); // nothing visible to return to
        }
        _focusBefore = null;
    }
}
