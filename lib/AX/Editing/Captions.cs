using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AX.Editing;

/// <summary>One caption as a .captions.json file keeps it: seconds, text and look.</summary>
public sealed class Caption
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public CaptionLook Look { get; set; } = new();
}

/// <summary>The captions of a video as a file: the frame size and length they were placed for, the font, the captions.</summary>
public sealed class CaptionSet
{
    public int Width { get; set; }
    public int Height { get; set; }
    public double Duration { get; set; }
    public string Font { get; set; } = "Malgun Gothic";
    public List<Caption> Captions { get; set; } = [];
}

/// <summary>The .captions.json file beside a video.</summary>
public static class CaptionFile
{
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string PathFor(string video) => video + ".captions.json";

    public static CaptionSet Read(string path) =>
        JsonSerializer.Deserialize<CaptionSet>(File.ReadAllText(path, System.Text.Encoding.UTF8), Options) ?? new CaptionSet();

    public static void Write(string path, CaptionSet set)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(set, Options), new System.Text.UTF8Encoding(false));
        File.Move(temp, path, true);
    }
}
