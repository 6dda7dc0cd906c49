/*
 * Keeps the settings shared by the AX tools on top of SettingsBook: the base class loads the file
 * into a State record through Read, and every Set method builds a changed copy with `with` and
 * hands it to Commit, which writes it at once. Each value is cleaned twice, once on the way in
 * from a setter and again when read back, so a hand-edited file cannot leave an out-of-range value
 * in Current. The getters only read Current, so they show the last load or commit.
 */
using System.Text.Json;

namespace AX.Base;

/// <summary>The settings the AX tools share (<c>ax-common.json</c>): output and shot folders, file prefix, shortcuts, palette, saving speeds.</summary>
public sealed class CommonSettings(string? folder = null)
    : SettingsBook<CommonSettings.State>(Path.Combine(folder ?? SettingsFolder.Default, FileName), Defaults)
{
    public const string FileName = "ax-common.json";

    /// <summary>
    /// Windows' forbidden file-name characters plus control characters 0-31.
    /// </summary>
    static readonly char[] BadNameChars = [.. "\\/:*?\"<>|", .. Enumerable.Range(0, 32).Select(c => (char)c)];
    /// <summary>
    /// Every known shortcut id with its default key; CleanKeys starts from it and Write compares
    /// against it.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> DefaultKeys = AX.Base.Shortcuts.All.ToDictionary(s => s.Id, s => s.Default);
    static readonly string[] DefaultPalette = ["#FF3B30", "#FFCC00", "#34C759", "#0A84FF", "#FFFFFF", "#000000"];

    /// <summary>
    /// ShotCapture starts empty, so captures go to the shots folder; SaveSpeeds starts null.
    /// </summary>
    static State Defaults => new(DefaultOutputDirectory, DefaultShotDirectory, "", "AX", DefaultKeys, DefaultPalette, null, false);

    /// <summary>The user's Videos folder's "AX" subfolder.</summary>
    public static string DefaultOutputDirectory => Path.Combine(Known(Environment.SpecialFolder.MyVideos, "Videos"), "AX");

    /// <summary>The user's Pictures folder's "AX" subfolder.</summary>
    public static string DefaultShotDirectory => Path.Combine(Known(Environment.SpecialFolder.MyPictures, "Pictures"), "AX");

    /// <summary>
    /// Falls back to the user profile plus the given name when the special folder has no path.
    /// </summary>
    static string Known(Environment.SpecialFolder folder, string name) =>
        Environment.GetFolderPath(folder) is { Length: > 0 } path ? path : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);

    public string OutputDirectory => Current.OutputDirectory;
    public string ShotDirectory => Current.ShotDirectory;

    /// <summary>The folder picked for captures other tools make (a frame saved from the editor); empty means the shots folder.</summary>
    public string ShotCapture => Current.ShotCapture;

    /// <summary>
    /// An empty ShotCapture falls back to ShotDirectory.
    /// </summary>
    public string ShotCaptureDirectory => Current.ShotCapture is { Length: > 0 } capture ? capture : Current.ShotDirectory;
    public string FilePrefix => Current.FilePrefix;

    /// <summary>Every known shortcut id → its key text; "" for one cleared by the user.</summary>
    public IReadOnlyDictionary<string, string> Shortcuts => Current.Shortcuts;

    public IReadOnlyList<string> PaletteColors => Current.PaletteColors;

    /// <summary>Measured saving speeds shared between the tools; null until one is measured.</summary>
    public IReadOnlyDictionary<string, double>? SaveSpeeds => Current.SaveSpeeds;

    /// <summary>Whether global hotkeys take their keys even when another program holds them.</summary>
    public bool ForceHotkeys => Current.ForceHotkeys;

    /// <summary>
    /// A cleared key is present as "", so it stays cleared; an id unknown to both maps gives "".
    /// </summary>
    public string ShortcutFor(string id) =>
        Current.Shortcuts.TryGetValue(id, out var key) ? key : DefaultKeys.GetValueOrDefault(id, "");

    /// <summary>A prefix fit for file names: trimmed, 1-24 characters, none Windows forbids.</summary>
    public static bool TryCleanPrefix(string? value, out string prefix)
    {
        // Trims spaces first, then trailing dots: "  clip. " becomes "clip"; the 24-character
        // limit is checked on the result.
        prefix = value?.Trim().TrimEnd('.') ?? "";
        return prefix.Length is > 0 and <= 24 && prefix.IndexOfAny(BadNameChars) < 0;
    }

    /// <summary>Throws when a file cannot be made and removed in <paramref name="folder"/>.</summary>
    public static void VerifyWritable(string folder)
    {
        // Any failure to create, write or delete throws to the caller.
        Directory.CreateDirectory(folder);
        // A GUID name keeps the probe from overwriting an existing file.
        var probe = Path.Combine(folder, ".ax-write-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(probe, "");
        File.Delete(probe);
    }

    public void EnsureOutputDirectory() => Directory.CreateDirectory(OutputDirectory);

    /// <summary>
    /// Stored as a full path because Read drops any path that is not fully qualified.
    /// </summary>
    public void SetOutputDirectory(string directory) => Commit(Current with { OutputDirectory = Path.GetFullPath(directory) });
    public void SetShotDirectory(string directory) => Commit(Current with { ShotDirectory = Path.GetFullPath(directory) });
    /// <summary>
    /// An empty path stays empty and means the shots folder again.
    /// </summary>
    public void SetShotCapture(string path) => Commit(Current with { ShotCapture = path.Length == 0 ? "" : Path.GetFullPath(path) });

    public void SetFilePrefix(string value)
    {
        // A bad prefix throws before Commit, so the stored state is unchanged.
        if (!TryCleanPrefix(value, out var prefix)) throw new ArgumentException("파일 이름 앞글자로 쓸 수 없습니다 · " + value);
        Commit(Current with { FilePrefix = prefix });
    }

    /// <summary>Takes the known ids' keys; the others keep their defaults.</summary>
    public void SetShortcuts(IReadOnlyDictionary<string, string> shortcuts) => Commit(Current with { Shortcuts = CleanKeys(shortcuts) });

    /// <summary>
    /// If no colour survives cleaning, the palette goes back to the defaults.
    /// </summary>
    public void SetPaletteColors(IEnumerable<string> colors) => Commit(Current with { PaletteColors = CleanColors(colors) ?? DefaultPalette });

    public void SetSaveSpeeds(IReadOnlyDictionary<string, double> speeds) => Commit(Current with { SaveSpeeds = CleanSpeeds(speeds) });

    static IReadOnlyDictionary<string, string> CleanKeys(IEnumerable<KeyValuePair<string, string>> keys)
    {
        // Starts from every default, so ids the input leaves out keep their default keys.
        var all = new Dictionary<string, string>(DefaultKeys);
        foreach (var (id, key) in keys)
            if (all.ContainsKey(id) && key is { Length: <= 40 }) all[id] = key.Trim();
        return all;
    }

    /// <summary>
    /// Keeps "#RRGGBB" or "#AARRGGBB" values, upper-cased, at most 16; null when none are left.
    /// </summary>
    static string[]? CleanColors(IEnumerable<string> colors) =>
        colors.Where(c => c is not null && TimecodeOptions.Hex().IsMatch(c)).Select(c => c.ToUpperInvariant()).Take(16).ToArray() is { Length: > 0 } clean ? clean : null;

    /// <summary>
    /// Drops speeds that are zero, negative, NaN or infinite; an all-bad input gives an empty map,
    /// not null.
    /// </summary>
    static Dictionary<string, double> CleanSpeeds(IEnumerable<KeyValuePair<string, double>> speeds) =>
        speeds.Where(p => double.IsFinite(p.Value) && p.Value > 0).ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// A missing or relative path gives null, so the default stays.
    /// </summary>
    static string? Folder(Dictionary<string, string> saved, string key) =>
        saved.GetValueOrDefault(key) is { } path && Path.IsPathFullyQualified(path) ? path : null;

    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        // Each key is applied on its own, so one bad value does not discard the others.
        if (Folder(saved, "outputDirectory") is { } output) state = state with { OutputDirectory = output };
        if (Folder(saved, "shotDirectory") is { } shots) state = state with { ShotDirectory = shots };
        if (Folder(saved, "shotCapture") is { } capture) state = state with { ShotCapture = capture };
        if (TryCleanPrefix(saved.GetValueOrDefault("filePrefix"), out var prefix)) state = state with { FilePrefix = prefix };
        // The file holds only changed keys; CleanKeys refills the rest from the defaults.
        if (Json<Dictionary<string, string>>(saved, "shortcuts") is { } keys) state = state with { Shortcuts = CleanKeys(keys) };
        if (Json<string[]>(saved, "paletteColors") is { } colors && CleanColors(colors) is { } palette) state = state with { PaletteColors = palette };
        if (Json<Dictionary<string, double>>(saved, "saveSpeeds") is { } speeds) state = state with { SaveSpeeds = CleanSpeeds(speeds) };
        // Set on every load; a missing or unparsable value reads false.
        state = state with { ForceHotkeys = Flag(saved, "forceHotkeys") };
    }

    protected override Dictionary<string, string> Write(State state)
    {
        var values = new Dictionary<string, string>
        {
            ["outputDirectory"] = state.OutputDirectory,
            ["shotDirectory"] = state.ShotDirectory,
            ["shotCapture"] = state.ShotCapture,
            ["filePrefix"] = state.FilePrefix,
            // Only the keys the user changed, so a later default still reaches the rest.
            ["shortcuts"] = JsonSerializer.Serialize(state.Shortcuts.Where(p => DefaultKeys.GetValueOrDefault(p.Key) != p.Value).ToDictionary()),
            ["paletteColors"] = JsonSerializer.Serialize(state.PaletteColors),
            ["forceHotkeys"] = state.ForceHotkeys.ToString(),
        };
        // Left out when null, so any saveSpeeds value already in the file is kept by Commit.
        if (state.SaveSpeeds is { } speeds) values["saveSpeeds"] = JsonSerializer.Serialize(speeds);
        return values;
    }

    /// <summary>Everything ax-common.json stores.</summary>
    public sealed record State(
        string OutputDirectory,
        string ShotDirectory,
        string ShotCapture,
        string FilePrefix,
        IReadOnlyDictionary<string, string> Shortcuts,
        IReadOnlyList<string> PaletteColors,
        IReadOnlyDictionary<string, double>? SaveSpeeds,
        bool ForceHotkeys);
}
