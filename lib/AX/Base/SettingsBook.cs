using System.Globalization;
using System.Text.Json;

namespace AX.Base;

/// <summary>Where the AX tools keep their settings: beside the program when its folder holds the portable marker, else under the user's application data.</summary>
public static class SettingsFolder
{
    const string Marker = "portable.txt";

    public static bool IsPortable => File.Exists(Path.Combine(AppContext.BaseDirectory, Marker));

    public static string Default => IsPortable
        ? Path.Combine(AppContext.BaseDirectory, "settings")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AX");
}

/// <summary>One settings document: a flat JSON map of key → string, read into a typed state and written through at once.
/// Keys the document does not know are kept; <see cref="Dropped"/> keys go when the state no longer writes them.</summary>
public abstract class SettingsBook<T> where T : class
{
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    readonly string _path;
    readonly T _defaults;
    readonly Lock _gate = new();

    protected SettingsBook(string path, T defaults)
    {
        _path = path;
        _defaults = defaults;
        Current = Load();
    }

    /// <summary>The state as last read or committed.</summary>
    public T Current { get; private set; }

    /// <summary>Keys removed from the file unless <see cref="Write"/> gives them.</summary>
    protected virtual IReadOnlyCollection<string> Dropped => [];

    /// <summary>Takes the saved values it knows into the state, each cleaned; a bad value leaves the default.</summary>
    protected virtual void Read(Dictionary<string, string> saved, ref T state) { }

    /// <summary>The state's values, keyed as the file stores them.</summary>
    protected virtual Dictionary<string, string> Write(T state) => [];

    /// <summary>Reads the file again (another process may have written it).</summary>
    public void Reload()
    {
        lock (_gate) Current = Load();
    }

    /// <summary>Takes the state and writes it through: a whole new file moved over the old one.</summary>
    public void Commit(T state)
    {
        lock (_gate)
        {
            Current = state;
            var values = Saved();
            foreach (var key in Dropped) values.Remove(key);
            foreach (var (key, value) in Write(state)) values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temp = $"{_path}.{Environment.ProcessId}.tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(values, Indented));
            File.Move(temp, _path, true);
        }
    }

    T Load()
    {
        var state = _defaults;
        Read(Saved(), ref state);
        return state;
    }

    /// <summary>The file's map; strings as they are, other JSON values as their text; empty when missing or unreadable.</summary>
    Dictionary<string, string> Saved()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_path)) return values;
            using var document = JsonDocument.Parse(File.ReadAllText(_path));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return values;
            foreach (var property in document.RootElement.EnumerateObject())
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { values.Clear(); }
        return values;
    }

    /// <summary>"x,y,w,h" in the invariant culture; null when malformed, not finite, or the size is not positive.</summary>
    public static (double X, double Y, double W, double H)? ParseFrame(string? text)
    {
        if (text?.Split(',') is not { Length: 4 } parts) return null;
        var v = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) || !double.IsFinite(v[i]))
                return null;
        return v[2] > 0 && v[3] > 0 ? (v[0], v[1], v[2], v[3]) : null;
    }

    public static string FormatFrame(double x, double y, double w, double h) => $"{Text(x)},{Text(y)},{Text(w)},{Text(h)}";

    /// <summary>A saved finite number, or null.</summary>
    public static double? Number(Dictionary<string, string> saved, string key) =>
        saved.TryGetValue(key, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : null;

    /// <summary>A saved JSON value, or null when missing or bad.</summary>
    public static TValue? Json<TValue>(Dictionary<string, string> saved, string key) where TValue : class
    {
        if (!saved.TryGetValue(key, out var text)) return null;
        try { return JsonSerializer.Deserialize<TValue>(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>A saved "True"; anything else reads false.</summary>
    public static bool Flag(Dictionary<string, string> saved, string key) =>
        bool.TryParse(saved.GetValueOrDefault(key), out var on) && on;

    public static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>The known media kinds among <paramref name="kinds"/>, in <see cref="MediaViews.Kinds"/> order.</summary>
    public static IReadOnlyList<string> CleanKinds(IEnumerable<string> kinds)
    {
        var given = kinds.ToHashSet(StringComparer.Ordinal);
        return MediaViews.Kinds.Where(given.Contains).ToArray();
    }
}
