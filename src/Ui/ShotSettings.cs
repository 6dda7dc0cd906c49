/*
 * Keeps the shot tool's preferences as one immutable State, starting from defaults of copy on,
 * edit and board off, view "tiles", no board and no saved frame. Each property reads Current, and
 * each setter commits a copy with one or two fields replaced. Read lays saved text values over the
 * state it is given. Write turns a state back into text, leaving out the window frame and side
 * width when they are unset.
 */
using System.IO;
using System.Windows;

namespace AX.Base;

/// <summary>The shot tool's own preferences (<c>ax-shot.json</c>): what follows a shot, its board, its view and its window's frame.</summary>
public sealed class ShotSettings(string? folder = null)
    : SettingsBook<ShotSettings.State>(Path.Combine(folder ?? SettingsFolder.Default, FileName), new State(true, false, false, "tiles", "", null, false, null))
{
    /// <summary>
    /// Joined to the given folder, or to SettingsFolder.Default when none is given.
    /// </summary>
    public const string FileName = "ax-shot.json";

    public bool ShotCopy => Current.ShotCopy;
    public bool ShotEdit => Current.ShotEdit;
    public bool ShotToBoard => Current.ShotToBoard;
    public string ShotView => Current.ShotView;
    public string ShotBoard => Current.ShotBoard;
    public Rect? ShotBounds => Current.ShotBounds;
    public bool ShotMaximized => Current.ShotMaximized;
    public double? ShotSideWidth => Current.ShotSideWidth;

    /// <summary>A parsed frame as a rectangle.</summary>
    public static Rect? ToRect((double X, double Y, double W, double H)? frame) =>
        frame is { } f ? new Rect(f.X, f.Y, f.W, f.H) : null;

    public void SetShotAfter(bool copy, bool edit) => Commit(Current with { ShotCopy = copy, ShotEdit = edit });
    public void SetShotToBoard(bool toBoard) => Commit(Current with { ShotToBoard = toBoard });
    /// <summary>
    /// A blank view, or one longer than 32 characters after trimming, becomes "tiles"; "  list " is
    /// stored as "list".
    /// </summary>
    public void SetShotView(string view) => Commit(Current with { ShotView = CleanView(view) ?? "tiles" });
    public void SetShotBoard(string path) => Commit(Current with { ShotBoard = path });

    public void SetShotFrame(Rect bounds, bool maximized)
    {
        // A frame with no width or height keeps the one already saved.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        Commit(Current with { ShotBounds = bounds, ShotMaximized = maximized });
    }

    public void SetShotSideWidth(double width)
    {
        // NaN, infinity, zero or a negative width leaves the saved width as it was.
        if (double.IsFinite(width) && width > 0) Commit(Current with { ShotSideWidth = width });
    }

    static string? CleanView(string? view) => view?.Trim() is { Length: > 0 and <= 32 } clean ? clean : null;

    /// <summary>
    /// The two keys Write leaves out when their values are unset.
    /// </summary>
    protected override IReadOnlyCollection<string> Dropped => ["shotBounds", "shotSideWidth"];

    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        // A missing or unreadable shotCopy keeps the incoming value, while the flags below are set
        // on every read.
        if (bool.TryParse(saved.GetValueOrDefault("shotCopy"), out var copy)) state = state with { ShotCopy = copy };
        if (CleanView(saved.GetValueOrDefault("shotView")) is { } view) state = state with { ShotView = view };
        // Only a positive number replaces the side width; otherwise the incoming value stays.
        if (Number(saved, "shotSideWidth") is > 0 and var side) state = state with { ShotSideWidth = side };
        // These five are overwritten on every read; a missing shotBoard becomes "".
        state = state with
        {
            ShotEdit = Flag(saved, "shotEdit"),
            ShotToBoard = Flag(saved, "shotToBoard"),
            ShotBoard = saved.GetValueOrDefault("shotBoard") ?? "",
            ShotMaximized = Flag(saved, "shotMaximized"),
            ShotBounds = ToRect(ParseFrame(saved.GetValueOrDefault("shotBounds"))),
        };
    }

    protected override Dictionary<string, string> Write(State state)
    {
        var values = new Dictionary<string, string>
        {
            ["shotCopy"] = state.ShotCopy.ToString(),
            ["shotEdit"] = state.ShotEdit.ToString(),
            ["shotToBoard"] = state.ShotToBoard.ToString(),
            ["shotView"] = state.ShotView,
            ["shotBoard"] = state.ShotBoard,
            ["shotMaximized"] = state.ShotMaximized.ToString(),
        };
        // The frame goes through FormatFrame, the counterpart of the ParseFrame that Read uses.
        if (state.ShotBounds is { } b) values["shotBounds"] = FormatFrame(b.X, b.Y, b.Width, b.Height);
        if (state.ShotSideWidth is { } side) values["shotSideWidth"] = Text(side);
        return values;
    }

    /// <summary>Everything ax-shot.json stores.</summary>
    public sealed record State(bool ShotCopy, bool ShotEdit, bool ShotToBoard, string ShotView, string ShotBoard,
        Rect? ShotBounds, bool ShotMaximized, double? ShotSideWidth);
}
