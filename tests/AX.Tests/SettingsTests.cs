/*
 * Checks the settings layer. CommonSettings writes each change through to its JSON file, keeps
 * keys it does not own, and reads bad stored values as defaults. A small SettingsBook subclass
 * shows that a key listed as dropped leaves the file once the state stops writing it. Frame
 * parsing and formatting are checked under a foreign culture, and TimecodeOptions for cleaning and
 * frame-rate choice.
 */
using System.Globalization;
using System.Text.Json;
using AX.Base;

namespace AX.Tests;

public class SettingsTests
{
    /// <summary>A book of the test's own for the keys a state stops writing (a panel extent set back to adaptive).</summary>
    sealed class Extent(string path) : SettingsBook<Extent.State>(path, new State(null))
    {
        public sealed record State(double? Width);
        /// <summary>
        /// Listing width here removes the key from the file when Write leaves it out, instead of
        /// keeping its old value.
        /// </summary>
        protected override IReadOnlyCollection<string> Dropped => ["width"];
        /// <summary>
        /// Number gives null for text that is not a number, as the "abc" case shows.
        /// </summary>
        protected override void Read(Dictionary<string, string> saved, ref State state) => state = new(Number(saved, "width"));
        /// <summary>
        /// A null Width writes an empty dictionary.
        /// </summary>
        protected override Dictionary<string, string> Write(State state) =>
            state.Width is { } width ? new() { ["width"] = Text(width) } : [];
    }

    /// <summary>
    /// Reads the file back as raw JSON so the tests can see exactly which keys are stored.
    /// </summary>
    static Dictionary<string, JsonElement> FileOf(string path) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!;

    [Fact]
    public void Common_settings_are_written_through_reloaded_and_cleaned()
    {
        using var temp = new TempFolder();
        var file = Path.Combine(temp.Path, CommonSettings.FileName);
        // A key CommonSettings does not know, which must survive its writes.
        File.WriteAllText(file, """{ "recorderOnly": "keep me" }""");
        var output = Path.Combine(temp.Path, "out");

        var settings = new CommonSettings(temp.Path);
        settings.SetOutputDirectory(output);
        // Surrounding spaces and the trailing dot are removed, leaving "Clip".
        settings.SetFilePrefix("  Clip. ");
        // An unknown shortcut id is not kept.
        settings.SetShortcuts(new Dictionary<string, string> { ["edit.undo"] = "Ctrl+U", ["no.such"] = "X" });
        // Only the hex entry survives, upper-cased; the named colour is dropped.
        settings.SetPaletteColors(["#12ab56", "red"]);
        // The NaN speed is dropped.
        settings.SetSaveSpeeds(new Dictionary<string, double> { ["h264"] = 12.5, ["bad"] = double.NaN });
        // A prefix containing '<' is refused outright.
        Assert.Throws<ArgumentException>(() => settings.SetFilePrefix("a<b"));

        var again = new CommonSettings(temp.Path);
        Assert.Equal(output, again.OutputDirectory);
        Assert.Equal("Clip", again.FilePrefix);
        Assert.Equal("Ctrl+U", again.ShortcutFor("edit.undo"));
        // An id with no override keeps its default binding.
        Assert.Equal("Ctrl+S", again.ShortcutFor("edit.save"));
        Assert.False(again.Shortcuts.ContainsKey("no.such"));
        Assert.Equal(["#12AB56"], again.PaletteColors);
        Assert.Equal(12.5, Assert.Single(again.SaveSpeeds!).Value);
        Assert.Equal(again.ShotDirectory, again.ShotCaptureDirectory);
        var saved = FileOf(file);
        Assert.Equal("keep me", saved["recorderOnly"].GetString());
        Assert.Equal("edit.undo", Assert.Single(JsonSerializer.Deserialize<Dictionary<string, string>>(saved["shortcuts"].GetString()!)!).Key);
        // Only the settings file is left in the folder.
        Assert.Single(Directory.GetFiles(temp.Path));   // no temp file left behind

        // Bad values read as defaults; a raw JSON value is taken as its text.
        File.WriteAllText(file, """
            { "outputDirectory": "relative/x", "filePrefix": "a:b", "shortcuts": "{not json", "paletteColors": "[\"red\"]",
              "saveSpeeds": "{\"x\":-1}", "forceHotkeys": true }
            """);
        again.Reload();
        // A relative output directory is replaced by the default.
        Assert.Equal(CommonSettings.DefaultOutputDirectory, again.OutputDirectory);
        Assert.Equal("AX", again.FilePrefix);
        Assert.Equal("Ctrl+Z", again.ShortcutFor("edit.undo"));
        // No valid colour remains, so the palette reads as six colours.
        Assert.Equal(6, again.PaletteColors.Count);
        // The negative speed is dropped, leaving an empty map rather than null.
        Assert.Empty(again.SaveSpeeds!);
        // The raw JSON true is taken as its text and reads as on.
        Assert.True(again.ForceHotkeys);
        File.WriteAllText(file, "not json at all");
        again.Reload();
        // A file that is not JSON reads as defaults.
        Assert.False(again.ForceHotkeys);

        // A key the state stops writing leaves the file; the others stay.
        var extentFile = temp.File("extent.json", """{ "width": "abc", "other": "1" }""");
        var extent = new Extent(extentFile);
        // "abc" is not a number, so Width starts null.
        Assert.Null(extent.Current.Width);
        extent.Commit(new(320.5));
        Assert.Equal(320.5, new Extent(extentFile).Current.Width);
        extent.Commit(new(null));
        // Committing a null width removes the key and keeps the foreign "other" key.
        Assert.Equal(["other"], FileOf(extentFile).Keys);
    }

    [Fact]
    public void Frames_parse_exact_invariant_coordinates_only()
    {
        var culture = CultureInfo.CurrentCulture;
        // German uses a comma as its decimal separator, so passing here shows parsing ignores the
        // current culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            Assert.Equal((-10.5, 0, 800, 600.25), SettingsBook<object>.ParseFrame(" -10.5, 0,800 ,600.25"));
            Assert.Equal("1.5,-2,3.25,4", SettingsBook<object>.FormatFrame(1.5, -2, 3.25, 4));
            // Refused: wrong counts, a zero or negative third or fourth value, non-finite numbers,
            // letters and semicolons.
            foreach (var bad in new[] { null, "", "1,2,3", "1,2,3,4,5", "1,2,0,4", "1,2,3,-4", "1,NaN,3,4", "1,2,Infinity,4", "a,b,c,d", "1;2;3;4" })
                Assert.Null(SettingsBook<object>.ParseFrame(bad));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Timecode_options_clean_out_of_range_values_and_take_the_fixed_rate()
    {
        var options = new TimecodeOptions(true, TimecodeFont.Analog, "Consolas", 40, TimecodePlace.BottomLeft, true, 25, "#00ff00", 60, true, false);
        // With FixedFps on, the stored 25 wins over the source rate.
        Assert.Equal(25, options.FpsFor(59.94));
        Assert.Equal(59.94, (options with { FixedFps = false }).FpsFor(59.94));

        // Clean resets the out-of-range enums, makes the blank font Consolas and NaN size 34, caps
        // 1000 at 480, turns white into #FFFFFF and caps 250 at 100.
        var wild = new TimecodeOptions(true, (TimecodeFont)9, " ", double.NaN, (TimecodePlace)7, true, 1000, "white", 250, false, false).Clean();
        Assert.Equal(new TimecodeOptions(true, TimecodeFont.Family, "Consolas", 34, TimecodePlace.TopLeft, true, 480, "#FFFFFF", 100, false, false), wild);
        Assert.False(wild.ShowsAny);
        // Alpha is the cleaned opacity of 100 as a fraction, 1.
        Assert.Equal(1, wild.Alpha);
    }
}
