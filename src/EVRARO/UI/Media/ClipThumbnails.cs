using System.Collections.Concurrent;
using System.IO;
using System.Runtime;
using System.Text;
using System.Windows.Media.Imaging;
using AX.Editing;

namespace EVRARO;

/// <summary>Places a clip's icon into its <see cref="ClipItem"/>, the moment there is one. One path,
///   one sequence, for the bin and the timeline alike — <c>await ClipThumbnails.LoadAsync(clip, …)</c>.</summary>
public static class ClipThumbnails {
    /// <summary>The clips the last <see cref="FillAsync"/> was given, so the next one can let go of those
    ///   it no longer shows.</summary>
    private static HashSet<ClipItem>? _filled;

    /// <summary>The backlog bound of <see cref="Making"/>.</summary>
    private const int MaxQueue = 1024;

    /// <summary>Arms every clip for its thumbnail and drops the kept images of clips no longer shown.
    ///   Nothing waits on any clip.</summary>
    /// <param name="clips">What the caller is showing <i>now</i> (a snapshot the caller takes).</param>
    public static Task FillAsync(IReadOnlyList<ClipItem> clips, CancellationToken token) {
        foreach (ClipItem c in clips) {
            c.Arm(token);
        }

        // Clips that were shown last time but are not shown now give up their kept images.
        HashSet<ClipItem> now = new(clips, ReferenceEqualityComparer.Instance);
        HashSet<ClipItem>? before = Interlocked.Exchange(ref _filled, now);

        if (before != null) {
            Memory.RemoveWhere(clip => before.Contains(clip) && !now.Contains(clip));
        }

        return Task.CompletedTask;
    }

    /// <summary>A thumbnail is a small, common image under a key.</summary>
    private static ThumbMemory<ClipItem> NewMemory() {
        ThumbMemory<ClipItem> memory = new(192L * 1024 * 1024, ReferenceEqualityComparer.Instance);
        memory.Evicted += (clip, image) => clip.ReleaseThumbnail(image);
        return memory;
    }

    /// <summary>Remember a clip's image, so a rebuilt item of the same clip is not done again.</summary>
    internal static void Remember(ClipItem clip, BitmapSource image) => Memory.Put(clip, image);

    /// <summary>Bytes the kept thumbnails take up right now — a number the app can show.</summary>
    public static long MemoryUsed => Memory.Used;

    /// <summary>Gives the clip its thumbnail from the cache, or queues it to be made when there is none.
    ///   A project clip shows the picture of its first video source.</summary>
    public static async Task LoadAsync(ClipItem clip, int pixels, CancellationToken token) {
        string? source = clip.IsProject
            ? await Task.Run(() => ProjectVideoCached(clip.Path))
            : clip.Path;

        if (source == null || token.IsCancellationRequested) {
            return;
        }

        BitmapSource? image = await Thumbnails.CachedAsync(source, pixels, token);

        if (token.IsCancellationRequested) {
            return;
        }

        if (image != null) {
            clip.SetThumbnail(image, pixels);
            return;
        }

        clip.Making = (source, pixels, token);
        Making.Add(clip);
    }

    /// <summary>Makes the thumbnail a queued clip still wants.</summary>
    private static async Task MakeAsync(ClipItem clip) {
        if (clip.Making is not { } want || want.Item3.IsCancellationRequested) {
            return;
        }

        (string source, int pixels, CancellationToken token) = want;
        BitmapSource? image = await Thumbnails.ForAsync(source, pixels, token);

        if (token.IsCancellationRequested) {
            return;
        }

        if (image != null) {
            clip.SetThumbnail(image, pixels);
        }
    }

    /// <summary><see cref="ProjectVideo"/>, kept per project file until its length or write time changes.</summary>
    private static string? ProjectVideoCached(string acpPath) {
        try {
            FileInfo info = new(acpPath);

            if (ProjectVideos.TryGetValue(acpPath, out var cached)
                && cached.Length == info.Length
                && cached.Ticks == info.LastWriteTimeUtc.Ticks) {
                return cached.Video;
            }

            string? video = ProjectVideo(acpPath);
            ProjectVideos[acpPath] = (info.Length, info.LastWriteTimeUtc.Ticks, video);
            return video;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>The first existing video or image file among a project's sources that have video, or null.</summary>
    public static string? ProjectVideo(string acpPath) {
        try {
            Project project = ProjectFile.Deserialize(File.ReadAllText(acpPath, Encoding.UTF8));
            string? folder = Path.GetDirectoryName(Path.GetFullPath(acpPath));

            foreach (MediaSource source in project.Sources) {
                if (source is not { HasVideo: true }) {
                    continue;
                }

                string? path = SourcePaths.Expected(source, folder);

                if (path != null && File.Exists(path) && (MediaFolders.IsVideo(path) || MediaFolders.IsImage(path))) {
                    return path;
                }
            }

            return null;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>Arms every clip for its media info.</summary>
    public static Task FillInfoAsync(IReadOnlyList<ClipItem> clips, CancellationToken token) {
        foreach (ClipItem c in clips) {
            c.ArmInfo(token);
        }

        return Task.CompletedTask;
    }

    /// <summary>Gives the clip its size, or its duration and size when it is not a still.</summary>
    public static async Task LoadInfoAsync(ClipItem clip, CancellationToken token) {
        if (InsertMedia.IsStill(clip.Path)) {
            SourceProbe? probe = await Task.Run(() => InsertMedia.StillProbe(clip.Path));

            if (!token.IsCancellationRequested && probe != null) {
                clip.SetPictureInfo(probe.Width, probe.Height);
            }

            return;
        }

        (double, int, int)? info = await Thumbnails.InfoAsync(clip.Path, token);

        if (token.IsCancellationRequested) {
            return;
        }

        if (info is { } found) {
            clip.SetInfo(found.Item1, found.Item2, found.Item3);
        }
    }

    /// <summary>The kept thumbnails, bounded in bytes.</summary>
    private static readonly ThumbMemory<ClipItem> Memory = NewMemory();

    /// <summary>The loader a view calls per clip; <see cref="LoadAsync"/> unless replaced.</summary>
    public static Func<ClipItem, int, CancellationToken, Task> Loader { get; set; } = LoadAsync;

    /// <summary>Thumbnails still to be made, newest request first, two at a time.</summary>
    private static readonly RecentFirstQueue<ClipItem> Making = new(
        MaxQueue, () => 2, MakeAsync, clip => clip.Dropped(), clip => clip.Retry(), "axe-thumb", false);

    /// <summary>Each project file's picture source, with the length and write time it was read at.</summary>
    private static readonly ConcurrentDictionary<string, (long Length, long Ticks, string? Video)> ProjectVideos =
        new(StringComparer.OrdinalIgnoreCase);
}
