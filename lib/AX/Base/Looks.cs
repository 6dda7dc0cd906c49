namespace AX.Base;

/// <summary>Colours and opacities as the look fields keep them: colours as "#RRGGBB", opacity in whole percent.</summary>
public static class LookValues
{
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["white"] = "#FFFFFF", ["black"] = "#000000", ["red"] = "#FF0000", ["green"] = "#008000", ["lime"] = "#00FF00",
        ["blue"] = "#0000FF", ["yellow"] = "#FFFF00", ["orange"] = "#FFA500", ["cyan"] = "#00FFFF", ["aqua"] = "#00FFFF",
        ["magenta"] = "#FF00FF", ["fuchsia"] = "#FF00FF", ["gray"] = "#808080", ["grey"] = "#808080", ["silver"] = "#C0C0C0",
        ["purple"] = "#800080", ["navy"] = "#000080", ["maroon"] = "#800000", ["olive"] = "#808000", ["teal"] = "#008080",
        ["pink"] = "#FFC0CB",
    };

    /// <summary>"#RGB", "#RRGGBB", "#AARRGGBB" (its alpha dropped) or a colour name as "#RRGGBB"; anything else is <paramref name="fallback"/>.</summary>
    public static string CleanColor(string? text, string fallback)
    {
        var t = text?.Trim() ?? "";
        if (Names.TryGetValue(t, out var named)) return named;
        if (t is not ['#', .. var hex] || !hex.All(Uri.IsHexDigit)) return fallback;
        return hex.Length switch
        {
            3 => string.Concat("#", hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]).ToUpperInvariant(),
            6 => t.ToUpperInvariant(),
            8 => "#" + hex[2..].ToUpperInvariant(),
            _ => fallback,
        };
    }

    /// <summary>An opacity in whole percent, 0-100; a number that is none is fully opaque.</summary>
    public static double CleanOpacity(double percent) => double.IsFinite(percent) ? Math.Round(Math.Clamp(percent, 0, 100)) : 100;
}

/// <summary>What the inspector's fold button says.</summary>
public static class InspectorLook
{
    /// <summary>"인스펙터 접기" while open, "인스펙터 펴기" while folded, with the shortcut when one is set.</summary>
    public static string Tip(bool open, string? shortcut) =>
        (open ? "인스펙터 접기" : "인스펙터 펴기") + (string.IsNullOrWhiteSpace(shortcut) ? "" : " · " + shortcut);
}
