/*
 * Decodes a file's first audio stream with ffmpeg into mono 32-bit float samples at 8000 Hz on
 * stdout, then reduces them as they arrive to one clamped peak per 80 samples, so each peak covers
 * 0.01 s.
 */
using System.Runtime.InteropServices;

namespace AX.Media;

/// <summary>A sound's shape: the loudest absolute sample (0..1) of each <see cref="Bucket"/> seconds.</summary>
public sealed record Waveform(double Bucket, float[] Peaks);

/// <summary>Reads a file's first sound as a <see cref="Waveform"/> from ffmpeg's mono PCM, streamed.</summary>
public static class AudioWaveform
{
    const int Rate = 8000, PerBucket = 80;

    public static Task<Waveform> LoadAsync(string path, CancellationToken token) =>
        MediaTools.Run("ffmpeg", Timeout.InfiniteTimeSpan, token, true,
            ["-hide_banner", "-v", "error", "-i", path, "-map", "0:a:0", "-ac", "1", "-ar", $"{Rate}", "-f", "f32le", "-"], ReadAsync);

    static async Task<Waveform> ReadAsync(Stream stream)
    {
        var peaks = new List<float>();
        // Room for 256 buckets of 4-byte floats; each read lands after any bytes held over from
        // the last one.
        var buffer = new byte[PerBucket * 4 * 256];
        int held = 0, count = 0;
        var peak = 0f;
        while (await stream.ReadAsync(buffer.AsMemory(held)) is var read and > 0)
        {
            held += read;
            // Only whole floats are read: with 10 bytes held, 8 are used and the 2 left over are
            // moved to the front for the next read.
            var whole = held / 4 * 4;
            foreach (var sample in MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, whole)))
            {
                peak = Math.Max(peak, Math.Abs(sample));
                if (++count < PerBucket) continue;
                peaks.Add(Math.Min(peak, 1f));
                peak = 0;
                count = 0;
            }
            held -= whole;
            buffer.AsSpan(whole, held).CopyTo(buffer);
        }
        if (count > 0) peaks.Add(Math.Min(peak, 1f));
        return new Waveform((double)PerBucket / Rate, [.. peaks]);
    }
}
