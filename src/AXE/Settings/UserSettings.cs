/*
 * Gathers three settings objects behind a single type so callers never deal with `CommonSettings`,
 * `ShotSettings` or `EditorSettings` directly. The three objects are created once, when the
 * instance is built, and every one gets the same folder argument. Every instance property and
 * method here forwards to one of those three objects, and the static members forward to static
 * members of `CommonSettings`, `EditorSettings` and `SettingsFolder`. No state of its own is kept
 * beyond the three references.
 */
namespace EVRARO;

using System.Collections.Generic;
using System.Windows;

// The user's preferences, bundled from three documents: `CommonSettings`, `ShotSettings` and
// `EditorSettings`. A caller can hand one folder to all three, or leave it null for the default.

public sealed class UserSettings(string? folder = null)
{
    // The document format version.
    public const int Schema = 2;

    // The default file prefix.
    public const string DefaultFilePrefix = "AX";

    // The three documents, each built from the same folder.
    public CommonSettings Common { get; } = new(folder);
    /// <summary>
    /// Property initializers run in declaration order, so `Common` is built first, then `Shot`,
    /// then `Editor`; moving these lines changes that construction order.
    /// </summary>
    public ShotSettings Shot { get; } = new(folder);
    /// <summary>
    /// These getter-only properties are assigned only at construction, so an instance keeps the
    /// same three objects for its lifetime, and the `Set` methods below always act on them.
    /// </summary>
    public EditorSettings Editor { get; } = new(folder);

    // Whether the settings folder is the portable one.
    public static bool IsPortable => SettingsFolder.IsPortable;

    // The output defaults `CommonSettings` uses for a fresh install.
    public static string DefaultOutputDirectory => CommonSettings.DefaultOutputDirectory;
    /// <summary>
    /// Static, so these defaults can be read without building an instance or touching any folder.
    /// </summary>
    public static string DefaultShotDirectory => CommonSettings.DefaultShotDirectory;
    // The shared cleaners (see `CommonSettings.TryCleanPrefix` and `EditorSettings.CleanScale`).
    public static bool TryCleanPrefix(string? value, out string prefix) => CommonSettings.TryCleanPrefix(value, out prefix);
    /// <summary>
    /// Both cleaners are static pass-throughs, so callers get the same result whether or not they
    /// hold a `UserSettings`.
    /// </summary>
    public static double CleanScale(double value) => EditorSettings.CleanScale(value);

    // Common settings pass-throughs
    public string OutputDirectory => Common.OutputDirectory;
    /// <summary>
    /// Expression-bodied members read `Common` on every access, so a value set through a `Set`
    /// method shows up at once and nothing is cached here.
    /// </summary>
    public string FilePrefix => Common.FilePrefix;
    public IReadOnlyDictionary<string, string> Shortcuts => Common.Shortcuts;
    /// <summary>
    /// The id goes to `Common` unchanged, so `Common` alone decides how an unknown id is handled.
    /// </summary>
    public string ShortcutFor(string id) => Common.ShortcutFor(id);
    public IReadOnlyList<string> PaletteColors => Common.PaletteColors;

    /// <summary>
    /// The shot folder and capture path belong to `CommonSettings`, not `ShotSettings`, so these
    /// four members go to `Common`.
    /// </summary>
    public string ShotDirectory => Common.ShotDirectory;
    public string ShotCaptureDirectory => Common.ShotCaptureDirectory;
    public string ShotCapture => Common.ShotCapture;
    /// <summary>
    /// The raw value is forwarded; this wrapper does not call `TryCleanPrefix` first.
    /// </summary>
    public void SetFilePrefix(string value) => Common.SetFilePrefix(value);
    public void SetOutputDirectory(string directory) => Common.SetOutputDirectory(directory);
    public void SetShotDirectory(string directory) => Common.SetShotDirectory(directory);
    public void SetShotCapture(string path) => Common.SetShotCapture(path);
    public void SetShortcuts(IReadOnlyDictionary<string, string> shortcuts) => Common.SetShortcuts(shortcuts);
    public void SetPaletteColors(IEnumerable<string> colors) => Common.SetPaletteColors(colors);
    public void EnsureOutputDirectory() => Common.EnsureOutputDirectory();

    // Shot settings pass-throughs
    public bool ShotCopy => Shot.ShotCopy;
    public bool ShotEdit => Shot.ShotEdit;
    public bool ShotToBoard => Shot.ShotToBoard;
    public string ShotView => Shot.ShotView;
    public string ShotBoard => Shot.ShotBoard;
    /// <summary>
    /// This value is nullable, so callers must handle the case where `Shot` has no bounds to
    /// report.
    /// </summary>
    public Rect? ShotBounds => Shot.ShotBounds;
    public bool ShotMaximized => Shot.ShotMaximized;
    public double? ShotSideWidth => Shot.ShotSideWidth;
    /// <summary>
    /// One call sets both flags that `ShotCopy` and `ShotEdit` read back.
    /// </summary>
    public void SetShotAfter(bool copy, bool edit) => Shot.SetShotAfter(copy, edit);
    public void SetShotToBoard(bool toBoard) => Shot.SetShotToBoard(toBoard);
    public void SetShotView(string view) => Shot.SetShotView(view);
    public void SetShotBoard(string path) => Shot.SetShotBoard(path);
    /// <summary>
    /// Bounds and maximized state are written together and read back through `ShotBounds` and
    /// `ShotMaximized`.
    /// </summary>
    public void SetShotFrame(Rect bounds, bool maximized) => Shot.SetShotFrame(bounds, maximized);
    public void SetShotSideWidth(double width) => Shot.SetShotSideWidth(width);

    // Editor settings pass-throughs
    public Rect? SessionBounds => Editor.Bounds;
    /// <summary>
    /// The names differ across layers: `SessionBounds` and `SetSessionBounds` map to
    /// `Editor.Bounds` and `Editor.SetBounds`.
    /// </summary>
    public void SetSessionBounds(Rect bounds) => Editor.SetBounds(bounds);
    public TimecodeOptions Timecode => Editor.Timecode;
    public IReadOnlyDictionary<string, double> SaveSpeeds => Editor.SaveSpeeds;
    public void SetSaveSpeeds(IReadOnlyDictionary<string, double> speeds) => Editor.SetSaveSpeeds(speeds);
    public string CaptionFont => Editor.CaptionFont;
    public double CaptionScale => Editor.CaptionScale;
    public bool EditorOpen => Editor.EditorOpen;
    public bool EditorMaximized => Editor.EditorMaximized;
    public IReadOnlyList<string> HiddenClips => Editor.HiddenClips;
    public string MediaView => Editor.MediaView;
    public double MediaScale => Editor.MediaScale;
    public double MediaListSize => Editor.MediaListSize;
    public IReadOnlyList<string> MediaHiddenColumns => Editor.MediaHiddenColumns;
    public bool MediaTree => Editor.MediaTree;
    public bool RamPreview => Editor.RamPreview;
    public EditorTrackSet EditorTracks => Editor.EditorTracks;
    public bool MediaPanelOpen => Editor.MediaPanelOpen;
    public bool InspectorOpen => Editor.InspectorOpen;
    public bool LegacyEditAsked => Editor.LegacyEditAsked;
    /// <summary>
    /// One call writes the pair that `EditorOpen` and `EditorMaximized` read back.
    /// </summary>
    public void SetEditorState(bool open, bool maximized) => Editor.SetEditorState(open, maximized);
    public void SetMediaTree(bool open) => Editor.SetMediaTree(open);
    public void SetRamPreview(bool on) => Editor.SetRamPreview(on);
    public string PreviewResolution => Editor.PreviewResolution;
    public void SetPreviewResolution(string id) => Editor.SetPreviewResolution(id);
    public bool SnapOff => Editor.SnapOff;
    public bool LinksOff => Editor.LinksOff;
    public bool BladeAtPlayhead => Editor.BladeAtPlayhead;
    public void SetSnapOff(bool off) => Editor.SetSnapOff(off);
    public bool Topmost => Editor.Topmost;
    public void SetTopmost(bool on) => Editor.SetTopmost(on);
    public void SetLinksOff(bool off) => Editor.SetLinksOff(off);
    public void SetBladeAtPlayhead(bool atPlayhead) => Editor.SetBladeAtPlayhead(atPlayhead);
    public void SetEditorTracks(EditorTrackSet tracks) => Editor.SetEditorTracks(tracks);
    /// <summary>
    /// `media` maps to `MediaPanelOpen` and `inspector` to `InspectorOpen`.
    /// </summary>
    public void SetSidePanels(bool media, bool inspector) => Editor.SetSidePanels(media, inspector);
    /// <summary>
    /// This property has the same name as its type and reads `Editor.Panels`.
    /// </summary>
    public PanelSizes PanelSizes => Editor.Panels;
    public void SetPanelSizes(PanelSizes sizes) => Editor.SetPanelSizes(sizes);
    /// <summary>
    /// It takes no argument, so this wrapper can set `LegacyEditAsked` but offers no way to clear
    /// it.
    /// </summary>
    public void SetLegacyEditAsked() => Editor.SetLegacyEditAsked();
    /// <summary>
    /// When `listSize` is left out, null is passed on to `Editor`, which decides what that means
    /// for `MediaListSize`.
    /// </summary>
    public void SetMediaView(string view, double scale, double? listSize = null) => Editor.SetMediaView(view, scale, listSize);
    public void SetMediaHiddenColumns(IEnumerable<string> keys) => Editor.SetMediaHiddenColumns(keys);
    public string MediaInfo => Editor.MediaInfo;
    public IReadOnlyList<string> MediaInfoFields => Editor.MediaInfoFields;
    /// <summary>
    /// The mode and the field list are written in one call, matching `MediaInfo` and
    /// `MediaInfoFields`.
    /// </summary>
    public void SetMediaInfo(string mode, IEnumerable<string> fields) => Editor.SetMediaInfo(mode, fields);
    public bool MediaScrub => Editor.MediaScrub;
    public void SetMediaScrub(bool on) => Editor.SetMediaScrub(on);
    public IReadOnlyList<string> MediaKinds => Editor.MediaKinds;
    public void SetMediaKinds(IEnumerable<string> kinds) => Editor.SetMediaKinds(kinds);
    public IReadOnlyList<string> MediaFolded => Editor.MediaFolded;
    /// <summary>
    /// Unlike the nearby setters, which accept any sequence, this one needs an
    /// `IReadOnlyList&lt;string&gt;`.
    /// </summary>
    public void SetMediaFolded(IReadOnlyList<string> folded) => Editor.SetMediaFolded(folded);
    public void SetHiddenClips(IEnumerable<string> paths) => Editor.SetHiddenClips(paths);
    public void SetTimecode(TimecodeOptions value) => Editor.SetTimecode(value);
    /// <summary>
    /// Font and scale are forwarded as given; the static `CleanScale` is not applied here.
    /// </summary>
    public void SetCaptions(string font, double scale) => Editor.SetCaptions(font, scale);
}
