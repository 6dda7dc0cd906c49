using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AX.Ui;

/// <summary>A shortcut's key text read as a key and its modifiers: "Shift+Ctrl+S", "Space", "Ctrl+1", "PrintScreen".</summary>
public readonly record struct ShortcutKey(Key Key, ModifierKeys Modifiers)
{
    public static bool TryParse(string? text, out ShortcutKey key)
    {
        key = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = ModifierKeys.None;
        foreach (var part in parts[..^1])
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= ModifierKeys.Control; break;
                case "shift": modifiers |= ModifierKeys.Shift; break;
                case "alt": modifiers |= ModifierKeys.Alt; break;
                case "win" or "windows": modifiers |= ModifierKeys.Windows; break;
                default: return false;
            }
        var name = parts[^1];
        if (name is [>= '0' and <= '9']) name = "D" + name;   // "Ctrl+1" is the digit row's 1
        if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out Key parsed) || parsed == Key.None) return false;
        key = new(parsed, modifiers);
        return true;
    }

    /// <summary>Whether the pressed key and the modifiers held now are this shortcut.</summary>
    public bool Matches(KeyEventArgs e)
    {
        var pressed = e.Key switch { Key.System => e.SystemKey, Key.ImeProcessed => e.ImeProcessedKey, _ => e.Key };
        return pressed == Key && Keyboard.Modifiers == Modifiers;
    }

    /// <summary>Whether the key is a Tab typed in a text box, which belongs to the box.</summary>
    public static bool IsTextTab(KeyEventArgs e) => e.Key == Key.Tab && e.OriginalSource is TextBoxBase;
}
