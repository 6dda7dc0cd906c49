namespace AX.Media;

/// <summary>How the AX recorder made a file: picture rate and encoder, the sound it took, the quality preset and key-frame
/// interval, and the audio format. A file that carries them is encoded alike when it is exported.</summary>
public sealed record RecordingOptions(
    int Fps, string Encoder, bool SystemAudio, bool Microphone, double Scale, double MicrophoneVolume, string Quality,
    int KeyInterval, int Bitrate, bool HideCursor, string AudioDevice, string MicrophoneDevice, int SampleRate, int Channels,
    int AudioBitrate);
