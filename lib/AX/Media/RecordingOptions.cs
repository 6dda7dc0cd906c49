using System.Text.Json;
using System.Text.Json.Serialization;

namespace AX.Media;

/// <summary>How the AX recorder made a file: picture rate and encoder, the sound it took, the quality preset and key-frame
/// interval, and the audio format. A file that carries them is encoded alike when it is exported.</summary>
public sealed record RecordingOptions(
    int Fps, string Encoder, bool SystemAudio, bool Microphone, double Scale, double MicrophoneVolume, string Quality,
    int KeyInterval, int Bitrate, bool HideCursor, string AudioDevice, string MicrophoneDevice, int SampleRate, int Channels,
    int AudioBitrate)
{
    /// <summary>The options as the container's <c>comment</c> tag carries them (JSON).</summary>
    [JsonIgnore] public string Tag => JsonSerializer.Serialize(this);

    /// <summary>The options a comment tag carries; null when it holds something else.</summary>
    public static RecordingOptions? FromTag(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag) || !tag.TrimStart().StartsWith('{')) return null;
        try { return JsonSerializer.Deserialize<RecordingOptions>(tag) is { Fps: > 0, Encoder.Length: > 0 } options ? options : null; }
        catch (JsonException) { return null; }
    }
}
