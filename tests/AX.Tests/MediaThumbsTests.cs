namespace AX.Tests;

// The media panel's thumbnails: made with ffmpeg into a disk cache, kept in memory under a byte bound. (The panel's
// listing, MediaScan, builds WPF ClipItems and so cannot be compiled here.)
public class MediaThumbsTests
{
    [Fact]
    public async Task A_thumbnail_is_one_frame_fitted_to_the_size_and_cached_until_the_file_changes()
    {
        using var folder = new TempFolder();
        var cache = Path.Combine(folder.Path, "thumbs");
        var video = await TestMedia.VideoAsync(folder);
        Assert.Null(ThumbFiles.Cached(cache, video, 128));
        var made = await ThumbFiles.MakeAsync(cache, video, 128, CancellationToken.None);
        Assert.NotNull(made);
        var probe = await MediaTools.ProbeSourceAsync(made);
        Assert.Equal((128, 96), (probe.Width, probe.Height));
        Assert.Equal(made, ThumbFiles.Cached(cache, video, 128));
        Assert.Null(ThumbFiles.Cached(cache, video, 256));

        // A clip shorter than the usual second in still gets its first frame; a picture is scaled itself.
        var brief = await TestMedia.VideoAsync(folder, "brief.mp4", seconds: 0.5);
        Assert.NotNull(await ThumbFiles.MakeAsync(cache, brief, 64, CancellationToken.None));
        var still = await ThumbFiles.MakeAsync(cache, await TestMedia.PictureAsync(folder), 64, CancellationToken.None);
        Assert.Equal(48, (await MediaTools.ProbeSourceAsync(still!)).Height);

        File.SetLastWriteTimeUtc(video, DateTime.UtcNow.AddMinutes(1));
        Assert.Null(ThumbFiles.Cached(cache, video, 128));

        Assert.Null(await ThumbFiles.MakeAsync(cache, Path.Combine(folder.Path, "gone.mp4"), 128, CancellationToken.None));
        Assert.Null(await ThumbFiles.MakeAsync(cache, folder.File("broken.mp4", "not a video"), 128, CancellationToken.None));
        Assert.Equal(3, Directory.GetFiles(cache).Length);   // no half-written leftovers
    }

    [Fact]
    public void Memory_lets_the_oldest_go_past_its_byte_bound_and_tells_each_one()
    {
        var memory = new ThumbMemory<string, int>(10, StringComparer.OrdinalIgnoreCase, bytes => bytes);
        var gone = new List<(string, int)>();
        memory.Evicted += (key, image) => gone.Add((key, image));
        memory.Put("a", 4);
        memory.Put("b", 4);
        memory.Put("A", 3);   // the same key again: replaced and newest, not let go
        Assert.Equal((7, 0), (memory.Used, gone.Count));
        memory.Put("c", 4);
        Assert.Equal([("b", 4)], gone);
        memory.Put("big", 50);   // the newest stays however big
        Assert.Equal([("b", 4), ("A", 3), ("c", 4)], gone);
        Assert.Equal(50, memory.Used);
        memory.Put("d", 1);   // the big one was put longest ago now
        Assert.Equal((("big", 50), 1L), (gone[^1], memory.Used));
        memory.RemoveWhere(key => key == "d");
        Assert.Equal((("d", 1), 0L), (gone[^1], memory.Used));
    }
}
