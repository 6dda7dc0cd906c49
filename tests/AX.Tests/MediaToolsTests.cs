/*
 * Checks the ffmpeg-backed media helpers against real files that TestMedia makes in a TempFolder.
 * It covers probing size, rate, duration, streams and an embedded recorder profile, and reporting
 * failures as IOException with the tool's own text. It also covers waveform peaks, key-frame times
 * cached per file, the newest-first work queue, and stopping a tool run on cancellation or
 * timeout.
 */
using System.Diagnostics;

namespace AX.Tests;

public class MediaToolsTests
{
    [Fact]
    public async Task Probe_reads_size_rate_length_streams_and_the_recorders_options()
    {
        using var folder = new TempFolder();
        // The options go into the file's comment metadata as options.Tag, and the probe must read
        // back an equal RecordingOptions as Profile.
        var options = new RecordingOptions(30, "h264_nvenc", true, false, 1, 1, "60h", 15, 8000, false, "", "", 48000, 2, 192);
        var video = await TestMedia.VideoAsync(folder, more: ["-metadata", "comment=" + options.Tag]);
        var probe = await MediaTools.ProbeSourceAsync(video);
        Assert.Equal((320, 240, new FrameRate(30, 1), true, true, false, "h264"),
            (probe.Width, probe.Height, probe.FrameRate, probe.HasVideo, probe.HasAudio, probe.IsStill, probe.Codec));
        // Duration is compared within 0.1 seconds of the two seconds asked for.
        Assert.Equal(2, probe.Duration, 0.1);
        Assert.Equal((new FileInfo(video).Length, File.GetLastWriteTimeUtc(video)), (probe.Size, probe.Modified));
        Assert.Equal(options, probe.Profile);
        // DurationAsync must agree exactly with the duration the probe reports.
        Assert.Equal(probe.Duration, await MediaTools.DurationAsync(video));

        var sound = await MediaTools.ProbeSourceAsync(await TestMedia.SoundAsync(folder));
        // A sound-only file has no video, width 0 and no Profile, because no tag was written into
        // it.
        Assert.Equal((false, true, "aac", 0, null), (sound.HasVideo, sound.HasAudio, sound.Codec, sound.Width, sound.Profile));
        Assert.Equal(2, sound.Duration, 0.1);
        var still = await MediaTools.ProbeSourceAsync(await TestMedia.PictureAsync(folder));
        // A picture probes as a still that has video and no audio.
        Assert.Equal((true, true, false, 320, 240), (still.IsStill, still.HasVideo, still.HasAudio, still.Width, still.Height));
    }

    [Fact]
    public async Task Failures_are_IOExceptions_that_carry_the_tools_reason()
    {
        using var folder = new TempFolder();
        // A missing file fails with an IOException whose message starts with the tool-name prefix
        // and carries ffprobe's own error text.
        var missing = await Assert.ThrowsAsync<IOException>(() => MediaTools.ProbeSourceAsync(Path.Combine(folder.Path, "없음.mp4")));
        Assert.StartsWith("ffprobe 실패 · ", missing.Message);
        Assert.Contains("No such file", missing.Message);
        var broken = await Assert.ThrowsAsync<IOException>(() => MediaTools.ProbeSourceAsync(folder.File("broken.mp4", "not a video")));
        Assert.Contains("Invalid data", broken.Message);
        // A tool that cannot be started also surfaces as IOException.
        await Assert.ThrowsAsync<IOException>(() => MediaTools.RunAsync("ax-no-such-tool", TimeSpan.FromSeconds(5)));
        // A picture has no sound to draw.
        var picture = await TestMedia.PictureAsync(folder);
        await Assert.ThrowsAsync<IOException>(() => AudioWaveform.LoadAsync(picture, CancellationToken.None));
        // CheckAsync returns null when the encoder works, and otherwise a message that names the
        // encoder.
        Assert.Null(await NvencSupport.CheckAsync("libx264", 320, 180));
        Assert.Contains("ax_no_encoder", await NvencSupport.CheckAsync("ax_no_encoder", 320, 180));
    }

    [Fact]
    public async Task Waveform_peaks_rise_where_the_tone_plays()
    {
        using var folder = new TempFolder();
        var wave = await AudioWaveform.LoadAsync(await TestMedia.SoundAsync(folder, seconds: 2, silence: 1), CancellationToken.None);
        // The number of peaks times Bucket, the seconds per peak, spans the two-second sound.
        Assert.Equal(2, wave.Peaks.Length * wave.Bucket, 0.1);
        // Maps a time range in seconds to peak indices by dividing by the bucket length, then
        // takes the loudest peak.
        float Loudest(double from, double to) => wave.Peaks[(int)(from / wave.Bucket)..(int)(to / wave.Bucket)].Max();
        // The windows stop short of the one-second boundary, so the bucket where silence meets
        // tone is left out.
        Assert.True(Loudest(0, 0.9) < 0.01);
        Assert.InRange(Loudest(1.1, 1.9), 0.1f, 1f);
    }

    [Fact]
    public async Task Key_frame_times_are_read_once_per_file()
    {
        using var folder = new TempFolder();
        // With keys: 15 at 30 fps, key frames are half a second apart, which gives 0, 0.5, 1 and
        // 1.5 over two seconds.
        var path = await TestMedia.VideoAsync(folder, keys: 15);
        var source = MediaSource.From("v", path, await MediaTools.ProbeSourceAsync(path));
        // Known only reports times already fetched, so it is null before GetAsync.
        Assert.Null(SourceKeys.Known(source));
        double[] keys = [0, 0.5, 1, 1.5];
        Assert.Equal(keys, await SourceKeys.GetAsync(source, CancellationToken.None));
        Assert.Equal(keys, SourceKeys.Known(source));
        // The same path with other content is another file.
        Assert.Null(SourceKeys.Known(source with { Size = source.Size + 1 }));
        var sound = await TestMedia.SoundAsync(folder);
        // A sound with no video yields an empty list, not an error.
        Assert.Empty(await SourceKeys.GetAsync(MediaSource.From("a", sound, await MediaTools.ProbeSourceAsync(sound)), CancellationToken.None));
    }

    [Fact]
    public async Task Queue_runs_newest_first_and_drops_the_oldest_past_its_bound()
    {
        var workers = 0;
        List<int> ran = [], dropped = [];
        var failed = new TaskCompletionSource<int>();
        // The worker count is read through a lambda, so the test can hold work back and release it
        // later; run 4 fails and its item goes to the failure callback.
        var queue = new RecentFirstQueue<int>(3, () => workers,
            n => { ran.Add(n); return n == 4 ? Task.FromException(new IOException()) : Task.CompletedTask; },
            dropped.Add, n => failed.SetResult(n), "test-queue", false);
        // With no workers nothing runs: adding 4 and 5 past the bound of 3 drops 1 and 2, leaving
        // 3, 4 and 5.
        for (var n = 1; n <= 5; n++) queue.Add(n);
        Assert.Equal([1, 2], dropped);
        workers = 1;
        // Adding 6 drops 3; the one worker then runs 6, 5, 4, newest first.
        queue.Add(6);
        Assert.Equal(4, await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal([6, 5, 4], ran);
        Assert.Equal([1, 2, 3], dropped);
    }

    [Fact]
    public async Task A_cancelled_or_late_run_is_stopped_quickly()
    {
        // With -re, ffmpeg reads an endless test source at real-time speed into the null muxer, so
        // it never ends on its own.
        string[] endless = ["-v", "error", "-re", "-f", "lavfi", "-i", "testsrc", "-f", "null", "-"];
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var clock = Stopwatch.StartNew();
        // Cancelling after 300 ms must end the run quickly, long before the one-hour timeout.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromHours(1), cancel.Token, endless));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), $"{clock.Elapsed}");
        // A timeout surfaces as IOException with the ffmpeg failure prefix, not as cancellation.
        var late = await Assert.ThrowsAsync<IOException>(() => MediaTools.RunAsync("ffmpeg", TimeSpan.FromMilliseconds(300), endless));
        Assert.StartsWith("ffmpeg 실패 · ", late.Message);
    }
}
