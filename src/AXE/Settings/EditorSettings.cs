using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace EVRARO;

/// <summary>The editor's <c>axe.json</c> preferences file: one flat <c>key = "json"</c> map of editor and explorer preferences, each value cleaned on load.</summary>
public sealed class EditorSettings : SettingsBook<EditorSettings.State>
{
    public const string FileName = "axe.json";

    public EditorSettings(string? folder = null)
        : base(Path.Combine(folder ?? SettingsFolder.Default, FileName),
            new State(
                new TimecodeOptions(false, default, "Consolas", 34, default, default, 30, "#FFFFFF", 100, true, true),
                "Malgun Gothic",
                1,
                false,
                false,
                [],
                "list",
                120,
                true)) { }

    /// <summary>The timecode overlay's typed, cleaned preferences.</summary>
    public TimecodeOptions Timecode => Current.Timecode;

    /// <summary>The captions type's family.</summary>
    public string CaptionFont => Current.CaptionFont;

    /// <summary>The captions type's size factor, cleaned by <see cref="CleanScale"/>.</summary>
    public double CaptionScale => Current.CaptionScale;

    /// <summary>Whether the Editor window was open when last remembered, so it comes back the way it was closed.</summary>
    public bool EditorOpen => Current.EditorOpen;

    /// <summary>Whether the last open Editor window was maximized.</summary>
    public bool EditorMaximized => Current.EditorMaximized;

    /// <summary>Soft-hidden clips, by path — shared by the Explorer (hidden from its lists) and the Editor.</summary>
    public IReadOnlyList<string> HiddenClips => Current.HiddenClips;

    /// <summary>The Explorer's remembered view.</summary>
    public string MediaView => Current.MediaView;

    /// <summary>Its remembered tile width.</summary>
    public double MediaScale => Current.MediaScale;

    /// <summary>The details list's remembered split, 0-100.</summary>
    public double MediaListSize => Current.MediaListSize;

    /// <summary>The remembered hidden columns.</summary>
    public IReadOnlyList<string> MediaHiddenColumns => Current.MediaHiddenColumns ?? MediaViews.DefaultHiddenColumns;

    /// <summary>The remembered tree grouping.</summary>
    public bool MediaTree => Current.MediaTree;

    /// <summary>The remembered transport pick: pre-render to RAM where possible, or play the file.</summary>
    public bool RamPreview => Current.RamPreview;

    /// <summary>Which editor tracks the remembered project sees — video, audio, captions.</summary>
    public EditorTrackSet EditorTracks => Current.EditorTracks ?? EditorTrackSet.Default;

    /// <summary>The main window's side panels. Defaults show them so a first run keeps the ordinary working shell.</summary>
    public bool MediaPanelOpen => Current.MediaPanelOpen;

    /// <summary>See <see cref="MediaPanelOpen"/>.</summary>
    public bool InspectorOpen => Current.InspectorOpen;

    /// <summary>Whether the one-time legacy edit-file prompt was already asked.</summary>
    public bool LegacyEditAsked => Current.LegacyEditAsked;

    /// <summary>The Editor window's last bounds. Null means there are none yet; the caller falls back to its own default frame.</summary>
    public Rect? Bounds => Current.Bounds;

    /// <summary>The Editor preview's resolution cap — one of <see cref="PreviewResolutions"/> — so it comes back the way it was left.</summary>
    public string PreviewResolution => Current.PreviewResolution;

    /// <summary>Whether the editor's Snap toggle is off, stored negated as <c>snapOff</c> so an axe.json without the key reads snap on.</summary>
    public bool SnapOff => Current.SnapOff;

    /// <summary>Whether the timeline's "links off" toggle is set.</summary>
    public bool LinksOff => Current.LinksOff;

    /// <summary>Whether a blade cuts at the playhead.</summary>
    public bool BladeAtPlayhead => Current.BladeAtPlayhead;

    /// <summary>The Editor window's always-on-top preference.</summary>
    public bool Topmost => Current.Topmost;

    /// <summary>The panel extents. A null extent means adaptive.</summary>
    public PanelSizes Panels => Current.Panels ?? new(null, null, null, null);

    /// <summary>The inspector's remembered display mode — one of <see cref="ExplorerLook.InfoModes"/>.</summary>
    public string MediaInfo => Current.MediaInfo;

    /// <summary>The ticked detail rows, by key — default all of <see cref="ExplorerLook.InfoFields"/>.</summary>
    public IReadOnlyList<string> MediaInfoFields => Current.MediaInfoFields ?? ExplorerLook.InfoFields;
    /// <summary>The Explorer hover scrub toggle: a tile flips through its thumbnails as the pointer travels it.</summary>
    public bool MediaScrub => Current.MediaScrub;

    /// <summary>The Explorer kind-scope tickboxes (<see cref="MediaViews.Kinds"/> ids). Null until a session saves one.</summary>
    public IReadOnlyList<string> MediaKinds => Current.MediaKinds;

    /// <summary>Saving speed per transcode format id in MB/s; a format with no sample yet isn't in the map.</summary>
    public IReadOnlyDictionary<string, double> SaveSpeeds => Current.SaveSpeeds ?? new Dictionary<string, double>();

    /// <summary>Timeline rows you folded shut by hand, persisted so they stay shut across launches.</summary>
    public IReadOnlyList<string> MediaFolded => Current.MediaFolded ?? [];

    /// <summary>The remembered detail keys cleaned against <see cref="ExplorerLook.InfoFields"/>.</summary>
    public static string[] CleanInfoFields(IEnumerable<string> keys) =>
        keys.Where(k => ExplorerLook.InfoFields.Contains(k)).Distinct().ToArray();

    protected override IReadOnlyCollection<string> Dropped => ["editorBounds", "mediaWidth", "inspectorWidth", "timelineHeight", "treeWidth"];

    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        if (saved.TryGetValue("timecode", out var json))
            try
            {
                if (JsonSerializer.Deserialize<TimecodeOptions>(json) is { } timecode)
                    state = state with { Timecode = timecode.Clean() };
            }
            catch (JsonException) { }
        if (saved.TryGetValue("captionFont", out var font) && !string.IsNullOrWhiteSpace(font) && font.Length <= 64)
            state = state with { CaptionFont = font };
        if (Number(saved, "captionScale") is { } scale) state = state with { CaptionScale = CleanScale(scale) };
        if (saved.TryGetValue("mediaView", out var view) && MediaViews.All.Contains(view))
            state = state with { MediaView = view };
        if (Number(saved, "mediaTileScale") is { } width) state = state with { MediaScale = MediaViews.CleanTileWidth(width) };
        if (Number(saved, "mediaListSize") is { } listing) state = state with { MediaListSize = Math.Clamp(listing, 0, 100) };
        if (bool.TryParse(saved.GetValueOrDefault("mediaTree"), out var tree))
            state = state with { MediaTree = tree };
        if (Json<string[]>(saved, "mediaHiddenColumns") is { } hidden)
            state = state with { MediaHiddenColumns = MediaViews.CleanColumns(hidden) };
        if (bool.TryParse(saved.GetValueOrDefault("ramPreview"), out var ram))
            state = state with { RamPreview = ram };
        if (bool.TryParse(saved.GetValueOrDefault("mediaPanelOpen"), out var media))
            state = state with { MediaPanelOpen = media };
        if (bool.TryParse(saved.GetValueOrDefault("inspectorOpen"), out var inspector))
            state = state with { InspectorOpen = inspector };
        if (saved.TryGetValue("previewResolution", out var resolution) && PreviewResolutions.IsKnown(resolution))
            state = state with { PreviewResolution = resolution };
        if (bool.TryParse(saved.GetValueOrDefault("snapOff"), out var snap))
            state = state with { SnapOff = snap };
        if (bool.TryParse(saved.GetValueOrDefault("mediaScrub"), out var scrub))
            state = state with { MediaScrub = scrub };
        if (Json<string[]>(saved, "mediaKinds") is { } kinds)
            // The retired "project" id resets the kinds to all.
            state = state with { MediaKinds = kinds.Contains("project") ? null : CleanKinds(kinds) };
        if (Json<Dictionary<string, double>>(saved, "saveSpeeds") is { } speeds)
            state = state with { SaveSpeeds = speeds };
        if (Json<string[]>(saved, "mediaFolded") is { } folded)
            state = state with { MediaFolded = folded.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray() };
        if (bool.TryParse(saved.GetValueOrDefault("linksOff"), out var links))
            state = state with { LinksOff = links };
        if (bool.TryParse(saved.GetValueOrDefault("bladeAtPlayhead"), out var atPlayhead))
            state = state with { BladeAtPlayhead = atPlayhead };
        if (bool.TryParse(saved.GetValueOrDefault("topmost"), out var topmost))
            state = state with { Topmost = topmost };
        state = state with { MediaInfo = ExplorerLook.NormalizeInfo(saved.GetValueOrDefault("mediaInfo"), false) };
        if (Json<string[]>(saved, "mediaInfoFields") is { } fields)
            state = state with { MediaInfoFields = CleanInfoFields(fields) };
        state = state with { Panels = new(
            Size(saved, "mediaWidth"),
            Size(saved, "inspectorWidth"),
            Size(saved, "timelineHeight"),
            Size(saved, "treeWidth")) };
        if (bool.TryParse(saved.GetValueOrDefault("legacyEditFilesAsked"), out var legacyEditAsked))
            state = state with { LegacyEditAsked = legacyEditAsked };
        if (saved.TryGetValue("editorTracks", out var tracks))
            try
            {
                if (JsonSerializer.Deserialize<EditorTrackSet>(tracks) is { } remembered)
                    state = state with { EditorTracks = remembered.Clean() };
            }
            catch (JsonException) { }
        if (Json<string[]>(saved, "hiddenClips") is { } clips)
            state = state with { HiddenClips = clips.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray() };
        state = state with { EditorOpen = Flag(saved, "editorOpen"), EditorMaximized = Flag(saved, "editorMaximized") };
        // Shared grammar: exact coordinates only.
        state = state with { Bounds = ShotSettings.ToRect(ParseFrame(saved.GetValueOrDefault("editorBounds"))) };
    }

    protected override Dictionary<string, string> Write(State state)
    {
        var values = Values(state);
        if (state.MediaFolded is { Count: > 0 } folded)
            values["mediaFolded"] = JsonSerializer.Serialize(folded);
        if (state.Bounds is { } bounds)
            values["editorBounds"] = FormatFrame(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        if (state.Panels is { } panels)
        {
            if (panels.MediaWidth is { } media) values["mediaWidth"] = Text(media);
            if (panels.InspectorWidth is { } inspector) values["inspectorWidth"] = Text(inspector);
            if (panels.TimelineHeight is { } timeline) values["timelineHeight"] = Text(timeline);
            if (panels.TreeWidth is { } tree) values["treeWidth"] = Text(tree);
        }
        return values;
    }


    /// <summary>A remembered panel extent; non-finite values or values outside (0, 4000] read as none.</summary>
    static double? Size(Dictionary<string, string> saved, string key) =>
        Number(saved, key) is { } value && double.IsFinite(value) && value is > 0 and <= 4000
            ? value
            : null;

    /// <summary>The state's stored values, keyed.</summary>
    static Dictionary<string, string> Values(State state) => new()
    {
        ["timecode"] = JsonSerializer.Serialize(state.Timecode),
        ["captionFont"] = state.CaptionFont,
        ["captionScale"] = Text(state.CaptionScale),
        ["editorOpen"] = state.EditorOpen.ToString(),
        ["editorMaximized"] = state.EditorMaximized.ToString(),
        ["hiddenClips"] = JsonSerializer.Serialize(state.HiddenClips),
        ["mediaView"] = state.MediaView,
        ["mediaTileScale"] = Text(state.MediaScale),
        ["mediaListSize"] = Text(state.MediaListSize),
        ["mediaTree"] = state.MediaTree.ToString(),
        ["mediaHiddenColumns"] = JsonSerializer.Serialize(state.MediaHiddenColumns ?? MediaViews.DefaultHiddenColumns),
        ["ramPreview"] = state.RamPreview.ToString(),
        ["editorTracks"] = JsonSerializer.Serialize(state.EditorTracks ?? EditorTrackSet.Default),
        ["mediaPanelOpen"] = state.MediaPanelOpen.ToString(),
        ["inspectorOpen"] = state.InspectorOpen.ToString(),
        ["legacyEditFilesAsked"] = state.LegacyEditAsked.ToString(),
        ["previewResolution"] = state.PreviewResolution,
        ["snapOff"] = state.SnapOff.ToString(),
        ["mediaScrub"] = state.MediaScrub.ToString(),
        ["mediaKinds"] = JsonSerializer.Serialize(state.MediaKinds ?? MediaViews.Kinds),
        ["saveSpeeds"] = JsonSerializer.Serialize(state.SaveSpeeds ?? new Dictionary<string, double>()),
        ["linksOff"] = state.LinksOff.ToString(),
        ["bladeAtPlayhead"] = state.BladeAtPlayhead.ToString(),
        ["topmost"] = state.Topmost.ToString(),
        ["mediaInfo"] = state.MediaInfo,
        ["mediaInfoFields"] = JsonSerializer.Serialize(state.MediaInfoFields ?? ExplorerLook.InfoFields),
    };

    /// <summary>Clamps a caption size factor to 0.4-3; a non-finite one reads as 1.</summary>
    public static double CleanScale(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0.4, 3.0) : 1.0;

    /// <summary>Persists whether the Editor window is open and maximized, for the next app launch.</summary>
    public void SetEditorState(bool open, bool maximized) =>
        Commit(Current with { EditorOpen = open, EditorMaximized = maximized });

    /// <summary>Persists whether the Explorer's tree grouping is on.</summary>
    public void SetMediaTree(bool open) =>
        Commit(Current with { MediaTree = open });

    /// <summary>Persists the Explorer transport pick: on = pre-render to RAM, off = play the file.</summary>
    public void SetRamPreview(bool on) =>
        Commit(Current with { RamPreview = on });

    /// <summary>Persists which editor tracks the project sees.</summary>
    public void SetEditorTracks(EditorTrackSet tracks) =>
        Commit(Current with { EditorTracks = tracks.Clean() });

    /// <summary>Persists whether the main window's two side panels are open.</summary>
    public void SetSidePanels(bool media, bool inspector) =>
        Commit(Current with { MediaPanelOpen = media, InspectorOpen = inspector });

    /// <summary>Persists all panel extents at once, only when they changed.</summary>
    public void SetPanelSizes(PanelSizes sizes)
    {
        if (sizes != Panels) Commit(Current with { Panels = sizes });
    }

    /// <summary>Remembers the Editor preview's resolution cap.</summary>
    public void SetPreviewResolution(string id)
    {
        if (PreviewResolutions.IsKnown(id)) Commit(Current with { PreviewResolution = id });
    }

    /// <summary>Remembers that the legacy edit-file prompt was already handled.</summary>
    public void SetLegacyEditAsked() =>
        Commit(Current with { LegacyEditAsked = true });

    /// <summary>Persists the Editor's "Always on top" preference.</summary>
    public void SetTopmost(bool on) =>
        Commit(Current with { Topmost = on });

    /// <summary>Stores measured saving speeds (see <see cref="SaveSpeeds"/>).</summary>
    public void SetSaveSpeeds(IReadOnlyDictionary<string, double> speeds) =>
        Commit(Current with { SaveSpeeds = speeds });

    /// <summary>Persists the Editor's Snap toggle.</summary>
    public void SetSnapOff(bool off)
    {
        if (off != Current.SnapOff) Commit(Current with { SnapOff = off });
    }

    /// <summary>Persists the hover scrub toggle.</summary>
    public void SetMediaScrub(bool on)
    {
        if (on != Current.MediaScrub) Commit(Current with { MediaScrub = on });
    }

    /// <summary>Persists the Explorer kind-scope tickboxes.</summary>
    public void SetMediaKinds(IEnumerable<string> kinds) =>
        Commit(Current with { MediaKinds = CleanKinds(kinds) });

    /// <summary>Persists the track rows you folded shut (idempotent — no write when nothing changed).</summary>
    public void SetMediaFolded(IReadOnlyList<string> folded)
    {
        if (!folded.SequenceEqual(MediaFolded, StringComparer.OrdinalIgnoreCase))
            Commit(Current with { MediaFolded = folded });
    }

    /// <summary>Persists the timeline's "links off" toggle.</summary>
    public void SetLinksOff(bool off)
    {
        if (off != Current.LinksOff) Commit(Current with { LinksOff = off });
    }

    /// <summary>Persists the blade-at-playhead toggle.</summary>
    public void SetBladeAtPlayhead(bool atPlayhead)
    {
        if (atPlayhead != Current.BladeAtPlayhead) Commit(Current with { BladeAtPlayhead = atPlayhead });
    }

    /// <summary>Persists the Editor window's bounds so <see cref="Bounds"/> can recall them; it ignores a degenerate frame, which is never a state worth remembering.</summary>
    public void SetBounds(Rect bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        Commit(Current with { Bounds = bounds });
    }

    /// <summary>Persists the Explorer's view and width (<paramref name="listSize"/> null = keep the remembered split).</summary>
    public void SetMediaView(string view, double scale, double? listSize = null)
    {
        Commit(Current with
        {
            MediaView = MediaViews.All.Contains(view) ? view : "tiles",
            MediaListSize = Math.Clamp(listSize ?? Current.MediaListSize, 0, 100),
            MediaScale = MediaViews.CleanTileWidth(scale),
        });
    }

    /// <summary>Persists the hidden column set.</summary>
    public void SetMediaHiddenColumns(IEnumerable<string> keys) =>
        Commit(Current with { MediaHiddenColumns = MediaViews.CleanColumns(keys) });

    /// <summary>Persists the inspector's display mode and ticked detail rows.</summary>
    public void SetMediaInfo(string mode, IEnumerable<string> fields) =>
        Commit(Current with { MediaInfo = ExplorerLook.NormalizeInfo(mode, false), MediaInfoFields = CleanInfoFields(fields) });

    /// <summary>Persists the soft-hidden clips set.</summary>
    public void SetHiddenClips(IEnumerable<string> paths) =>
        Commit(Current with { HiddenClips = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray() });

    /// <summary>Persists the timecode overlay's typed options.</summary>
    public void SetTimecode(TimecodeOptions value) =>
        Commit(Current with { Timecode = value.Clean() });

    /// <summary>Persists the captions type's family and scale, each cleaned.</summary>
    public void SetCaptions(string font, double scale)
    {
        var forFont = string.IsNullOrWhiteSpace(font) || font.Length > 64 ? "Malgun Gothic" : font.Trim();
        var forScale = CleanScale(scale);
        if (forFont == CaptionFont && Math.Abs(forScale - CaptionScale) < 0.0001) return;
        Commit(Current with { CaptionFont = forFont, CaptionScale = forScale });
    }

    /// <summary>Everything axe.json stores.</summary>
    public sealed record State(
        TimecodeOptions Timecode,
        string CaptionFont,
        double CaptionScale,
        bool EditorOpen,
        bool EditorMaximized,
        IReadOnlyList<string> HiddenClips,
        string MediaView,
        double MediaScale,
        bool MediaTree,
        bool RamPreview = true,
        double MediaListSize = 0,
        IReadOnlyList<string>? MediaHiddenColumns = null,
        EditorTrackSet? EditorTracks = null,
        bool MediaPanelOpen = true,
        bool InspectorOpen = true,
        bool LegacyEditAsked = false,
        Rect? Bounds = null,
        string PreviewResolution = "auto",
        bool SnapOff = false,
        bool LinksOff = false,
        bool BladeAtPlayhead = false,
        PanelSizes? Panels = null,
        bool Topmost = false,
        string MediaInfo = "simple",
        IReadOnlyList<string>? MediaInfoFields = null,
        bool MediaScrub = true,
        IReadOnlyList<string>? MediaKinds = null,
        IReadOnlyDictionary<string, double>? SaveSpeeds = null,
        IReadOnlyList<string>? MediaFolded = null);
}
