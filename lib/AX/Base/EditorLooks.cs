using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AX.Base;

/// <summary>How the timecode readout is drawn: the chosen font family, the editor's own Segoe UI, or seven-segment digits.</summary>
public enum TimecodeFont { Family, Mono, Analog }

/// <summary>The row the readouts sit on: frame count on the left, time on the right.</summary>
public enum TimecodePlace { TopLeft, BottomLeft }

/// <summary>The timecode overlay's options: size is for 1920-wide footage, <see cref="Opacity"/> in percent,
/// <see cref="Fps"/> counts frames instead of the clip's rate when <see cref="FixedFps"/> is set.</summary>
public sealed partial record TimecodeOptions(
    bool Enabled,
    TimecodeFont Font,
    string FontFamily,
    double Size,
    TimecodePlace Place,
    bool FixedFps,
    double Fps,
    string Color,
    double Opacity,
    bool ShowFrame,
    bool ShowTime)
{
    /// <summary>Whether either readout is on.</summary>
    [JsonIgnore] public bool ShowsAny => ShowFrame || ShowTime;

    /// <summary>The opacity as 0-1.</summary>
    [JsonIgnore] public double Alpha => Math.Clamp(Opacity, 0, 100) / 100;

    /// <summary>The rate frames are counted at for a clip of <paramref name="clipFps"/>.</summary>
    public double FpsFor(double clipFps) => FixedFps && Fps is >= 1 and <= 480 ? Fps : clipFps;

    /// <summary>Every value in range; an out-of-range one takes its default.</summary>
    public TimecodeOptions Clean() => this with
    {
        Font = Enum.IsDefined(Font) ? Font : TimecodeFont.Family,
        FontFamily = FontFamily?.Trim() is { Length: > 0 and <= 64 } family ? family : "Consolas",
        Size = double.IsFinite(Size) ? Math.Clamp(Size, 8, 200) : 34,
        Place = Enum.IsDefined(Place) ? Place : TimecodePlace.TopLeft,
        Fps = double.IsFinite(Fps) ? Math.Clamp(Fps, 1, 480) : 30,
        Color = Color is { } color && Hex().IsMatch(color) ? color.ToUpperInvariant() : "#FFFFFF",
        Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, 0, 100) : 100,
    };

    [GeneratedRegex("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")]
    internal static partial Regex Hex();
}

/// <summary>The main window's remembered panel extents; null means adaptive.</summary>
public sealed record PanelSizes(double? MediaWidth, double? InspectorWidth, double? TimelineHeight, double? TreeWidth);

/// <summary>The media panel's views, kinds and list columns.</summary>
public static class MediaViews
{
    public static IReadOnlyList<string> All { get; } = ["tiles", "list", "columns"];

    /// <summary>The kind-scope ids: what <c>MediaScan.KindShown</c> tells files apart by.</summary>
    public static IReadOnlyList<string> Kinds { get; } = ["video", "image"];

    /// <summary>The list's columns, by key.</summary>
    public static IReadOnlyList<string> Columns { get; } = ["name", "date", "size", "length", "resolution", "format"];

    public static IReadOnlyList<string> DefaultHiddenColumns { get; } = ["format"];

    /// <summary>A tile width in 80-320; a non-finite one reads as 120.</summary>
    public static double CleanTileWidth(double width) => double.IsFinite(width) ? Math.Clamp(width, 80, 320) : 120;

    /// <summary>The known column keys, once each; the name column is never hidden.</summary>
    public static IReadOnlyList<string> CleanColumns(IEnumerable<string> keys) =>
        keys.Where(k => k != "name" && Columns.Contains(k)).Distinct().ToArray();
}

/// <summary>The inspector's media info: its display modes and detail rows.</summary>
public static class ExplorerLook
{
    public static IReadOnlyList<string> InfoModes { get; } = ["simple", "detail"];

    public static IReadOnlyList<string> InfoFields { get; } = ["file", "path", "size", "length", "fps", "codec", "bytes"];

    /// <summary>A known mode, or the fallback: "detail" when <paramref name="detailed"/>, else "simple".</summary>
    public static string NormalizeInfo(string? mode, bool detailed) =>
        mode is not null && InfoModes.Contains(mode) ? mode : detailed ? "detail" : "simple";
}
