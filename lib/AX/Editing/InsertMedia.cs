using System.Buffers.Binary;
using AX.Media;

namespace AX.Editing;

/// <summary>Media put on the timeline: a video's picture and sound linked on the first tracks, a picture as a still, a sound alone.</summary>
public static class InsertMedia
{
    /// <summary>A picture stands this long when put on the timeline.</summary>
    public const double StillSeconds = 5;

    /// <summary>The media appended after the last clip.</summary>
    public static Project Append(Project project, string path, SourceProbe probe) => At(project, path, probe, project.SequenceLength());

    /// <summary>The media placed at a frame on V1/A1, its source added (or reused when the file is already one). On a video lane the
    /// picture goes there, its sound on the first audio track free there; on an audio lane the sound does.</summary>
    public static Project At(Project project, string path, SourceProbe probe, long frame, string? trackId = null)
    {
        var source = project.Sources.FirstOrDefault(s => string.Equals(s.ResolvedPath, path, StringComparison.OrdinalIgnoreCase))
            ?? MediaSource.From(ProjectFactory.NewId(), path, probe);
        var sources = project.Sources.Contains(source) ? project.Sources : project.Sources.Add(source);
        var rate = project.Sequence.FrameRate;
        var length = Math.Max(1, rate.RoundFrames(probe.IsStill ? StillSeconds : probe.Duration));
        var name = Path.GetFileName(path);
        var link = probe.HasVideo && probe.HasAudio ? ProjectFactory.NewId() : null;
        var tracks = project.Tracks;
        var lane = project.FindTrack(trackId);
        var free = lane?.Kind == TrackKind.Video ? project.TracksOf(TrackKind.Audio).FirstOrDefault(t => t.Clips.All(c => c.End <= frame || c.Start >= frame + length)) : null;
        if (probe.HasVideo && (lane?.Kind == TrackKind.Video ? lane : project.FirstTrack(TrackKind.Video)) is { } video)
            tracks = tracks.Replace(video, video with { Clips = Placed(video, new VideoClip(ProjectFactory.NewId(), name, frame, length, source.Id, 0) { LinkId = link }) });
        if (probe.HasAudio && !probe.IsStill && (lane?.Kind == TrackKind.Audio ? lane : free ?? project.FirstTrack(TrackKind.Audio)) is { } audio)
            tracks = tracks.Replace(audio, audio with { Clips = Placed(audio, new AudioClip(ProjectFactory.NewId(), name, frame, length, source.Id, 0) { LinkId = link }) });
        return project with { Tracks = tracks, Sources = sources };
    }

    static readonly string[] Sounds = [".m4a", ".wav", ".mp3", ".aac"];

    /// <summary>Whether the file can go on the timeline: a video, a picture or a sound.</summary>
    public static bool CanInsert(string path) =>
        MediaFolders.IsVideo(path) || MediaFolders.IsImage(path) || Sounds.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the file is a picture, put on the timeline as a still.</summary>
    public static bool IsStill(string path) => MediaFolders.IsImage(path);

    /// <summary>A picture's probe read from its own header (PNG, JPEG, BMP, GIF, WebP); null when it cannot be read.</summary>
    public static SourceProbe? StillProbe(string path)
    {
        try
        {
            var file = new FileInfo(path);
            using var stream = file.OpenRead();
            if (PictureSize(stream) is not var (width, height) || width <= 0 || height <= 0) return null;
            return new SourceProbe(StillSeconds, width, height, FrameRate.Default, true, false) { IsStill = true, Size = file.Length, Modified = file.LastWriteTimeUtc };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OverflowException) { return null; }
    }

    static (int Width, int Height)? PictureSize(Stream stream)
    {
        var h = new byte[30];
        var n = stream.ReadAtLeast(h, h.Length, false);
        bool Is(int at, string text) => n >= at + text.Length && h.AsSpan(at, text.Length).SequenceEqual(System.Text.Encoding.Latin1.GetBytes(text));
        int Le16(int at) => h[at] | h[at + 1] << 8;
        int Le24(int at) => Le16(at) | h[at + 2] << 16;
        if (n >= 24 && Is(0, "\x89PNG\r\n\x1a\n")) return (BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(20)));
        if (n >= 10 && Is(0, "GIF8")) return (Le16(6), Le16(8));
        if (n >= 26 && Is(0, "BM")) return (BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(18)), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(h.AsSpan(22))));
        if (n < 30 || !Is(0, "RIFF") || !Is(8, "WEBP")) return n >= 4 && h[0] == 0xFF && h[1] == 0xD8 ? JpegSize(stream) : null;
        if (Is(12, "VP8X")) return (Le24(24) + 1, Le24(27) + 1);
        var bits = Le24(21) | h[24] << 24;
        if (Is(12, "VP8L")) return ((bits & 0x3FFF) + 1, (bits >> 14 & 0x3FFF) + 1);
        return Is(12, "VP8 ") ? (Le16(26) & 0x3FFF, Le16(28) & 0x3FFF) : null;
    }

    /// <summary>A JPEG's size from its frame header, walking the segments before it.</summary>
    static (int Width, int Height)? JpegSize(Stream stream)
    {
        stream.Position = 2;
        var b = new byte[5];
        while (true)
        {
            if (stream.ReadByte() != 0xFF) return null;
            int marker;
            do marker = stream.ReadByte(); while (marker == 0xFF);
            if (marker is < 0 or 0xD9 or 0xDA) return null;
            if (marker is 0x01 or (>= 0xD0 and <= 0xD7)) continue;
            stream.ReadExactly(b, 0, 2);
            var length = b[0] << 8 | b[1];
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                stream.ReadExactly(b, 0, 5);
                return (b[3] << 8 | b[4], b[1] << 8 | b[2]);
            }
            if (length < 2) return null;
            stream.Seek(length - 2, SeekOrigin.Current);
        }
    }

    /// <summary>A new project of a picture: a sequence of its size (rounded up to even) at the default rate, the picture a still on V1.</summary>
    public static Project ProjectFrom(string path, SourceProbe probe, EditorTrackSet tracks, string font)
    {
        static int Even(int size) => Math.Max(2, (size + 1) / 2 * 2);
        return At(ProjectFactory.Blank(new SequenceSettings(Even(probe.Width), Even(probe.Height), FrameRate.Default), tracks, font), path, probe, 0);
    }

    static System.Collections.Immutable.ImmutableArray<Clip> Placed(Track track, Clip clip) => [.. track.Clips.Append(clip).OrderBy(c => c.Start)];
}
