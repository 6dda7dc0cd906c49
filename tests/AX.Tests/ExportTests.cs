/*
 * Runs the save pipeline against real ffmpeg and ffprobe. SavePlanner picks a route with reasons
 * and fixes. FastExport stream-copies or re-encodes only the caption span, and ClipExporter bakes
 * edits into the picture. RenderCompiler with EncodeArguments renders sound alone, and ExportEta
 * labels progress. Outputs are checked by probing them, by measuring luma in cropped regions at
 * given times, and by comparing packet sizes to prove which packets were copied. Tests also assert
 * that a stopped or refused export leaves only the source files in the folder.
 */
using System.Globalization;
using AX.Base;

namespace AX.Tests;

public class ExportTests
{
    /// <summary>
    /// Timecode is off here. Tests switch it on with a with-expression.
    /// </summary>
    static readonly TimecodeOptions Off = new(false, TimecodeFont.Mono, "DejaVu Sans Mono", 34, TimecodePlace.TopLeft, false, 30, "#FFFFFF", 100, true, true);
    /// <summary>
    /// A later test lowers Quality from 100 to force the Encode route.
    /// </summary>
    static readonly ExportFormat Mp4 = new("mp4", 100, 100);

    static async Task<EditSession> SessionAsync(string path) =>
        EditSession.FromVideo(path, await MediaTools.ProbeSourceAsync(path), null, EditorTrackSet.Default, null, "DejaVu Sans");

    /// <summary>A flat grey picture with a tone, 320×240 at 30 fps, a key frame each second.</summary>
    static Task<string> GreyAsync(TempFolder folder) => TestMedia.MakeAsync(folder, "grey.mp4", "-f", "lavfi", "-i", "color=c=gray:s=320x240:r=30",
        "-f", "lavfi", "-i", "sine=frequency=440", "-t", "2", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-g", "30", "-c:a", "aac");

    /// <summary>
    /// Every option starts at a fixed value, and each test changes only what it needs with a
    /// with-expression.
    /// </summary>
    static ProjectExportRequest Request(EditSession s, long from, long to, string output) =>
        new(s.Project, from, to, output, false, null, true, Off, Mp4, null);

    static string Id(EditSession s, TrackKind kind) => s.Project.FirstTrack(kind)!.Clips[0].Id;

    /// <summary>
    /// The caption's text is set on the track's last clip. This finds the new caption because each
    /// test adds its captions in time order.
    /// </summary>
    static void Caption(EditSession s, long start, long length, string text)
    {
        s.Do(new AddCaption(s.Project.FirstTrack(TrackKind.Caption)!.Id, start, length, "자막",
            new CaptionLook { X = 160, Y = 120, Size = 60, Bold = true }));
        s.Do(new SetCaptionText(s.Project.FirstTrack(TrackKind.Caption)!.Clips.Last().Id, text));
    }

    /// <summary>The mean (or brightest) luma, 0–255, of a region of the frame at a time.</summary>
    static async Task<double> LumaAsync(string path, double at, string crop, string measure = "YAVG")
    {
        // ffmpeg seeks to the time, takes one frame, crops it and prints the chosen signalstats
        // value. The first line starting with "lavfi." carries it after "=".
        var text = await MediaTools.RunAsync("ffmpeg", TimeSpan.FromMinutes(1), "-v", "error", "-ss", at.ToString(CultureInfo.InvariantCulture), "-i", path,
            "-frames:v", "1", "-vf", $"crop={crop},signalstats,metadata=print:key=lavfi.signalstats.{measure}:file=-", "-f", "null", "-");
        return double.Parse(text.Split('\n').First(l => l.StartsWith("lavfi.")).Split('=')[1], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// These are the first video stream's packet sizes in order. Equal runs show that packets were
    /// copied, not re-encoded.
    /// </summary>
    static async Task<int[]> PacketsAsync(string path) => [.. (await MediaTools.RunAsync("ffprobe", TimeSpan.FromMinutes(1), "-v", "error",
        "-select_streams", "v:0", "-show_entries", "packet=size", "-of", "csv=p=0", path)).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)];

    /// <summary>
    /// Comparing the sorted names exactly catches any partial, temporary or refused output left in
    /// the folder.
    /// </summary>
    static void OnlySources(TempFolder folder, params string[] kept) =>
        Assert.Equal(kept.Order(), Directory.EnumerateFileSystemEntries(folder.Path).Select(Path.GetFileName).Order()!);

    [Fact]
    public async Task Plan_takes_the_route_the_edit_needs_with_its_reasons_and_fixes()
    {
        using var folder = new TempFolder();
        var s = await SessionAsync(await TestMedia.VideoAsync(folder));
        // This runs before planning so the planner can judge cut points against the source's key
        // frames, which come every 30 frames.
        await SourceKeys.GetAsync(s.Project.Sources[0], CancellationToken.None);
        SavePlan Plan(ProjectExportRequest r) => SavePlanner.Plan(r, true);

        var cut = Plan(Request(s, 30, 60, "x.mp4"));
        // 30 and 60 both fall on key frames, so the cut is copied with no reasons.
        Assert.Equal((SaveRoute.Copy, 0), (cut.Route, cut.Reasons.Length));
        var off = Plan(Request(s, 20, 60, "x.mp4"));
        Assert.Equal((SaveRoute.Bake, "키프레임이 아닌 곳에서 자름"), (off.Route, off.Reasons.Single()));
        Assert.Equal(SaveFix.SnapCuts, off.Fixes.Single().Fix);
        // With SnapCuts on, the cut at 20 moves to the key frame at source second 1, which is 30
        // frames.
        Assert.Equal(30, FastExport.PieceCuts(Request(s, 20, 60, "x.mp4") with { SnapCuts = true }).Single().In * 30, 3);

        Caption(s, 0, 20, "HELLO");
        var burn = Plan(Request(s, 0, 60, "x.mp4"));
        Assert.Equal((SaveRoute.Bake, "자막을 구움"), (burn.Route, burn.Reasons.Single()));
        // A burnt caption offers two fixes: a caption track, which allows Copy, or a partial burn.
        Assert.Equal([SaveFix.CaptionTrack, SaveFix.PartialBurn], burn.Fixes.Select(f => f.Fix));
        Assert.Equal(SaveRoute.Partial, Plan(Request(s, 0, 60, "x.mp4") with { PartialBurn = true }).Route);
        Assert.Equal(SaveRoute.Copy, Plan(Request(s, 0, 60, "x.mp4") with { CaptionTrack = true }).Route);
        var timecode = Plan(Request(s, 0, 60, "x.mp4") with { CaptionTrack = true, Timecode = Off with { Enabled = true } });
        Assert.Equal(("타임코드를 넣음", SaveFix.NoTimecode), (timecode.Reasons.Single(), timecode.Fixes.Single().Fix));

        s.Do(new SetFade(Id(s, TrackKind.Video), FadeEdge.In, 15));
        s.Do(new SetVolume(Id(s, TrackKind.Audio), -6));
        var faded = Plan(Request(s, 0, 60, "x.mp4") with { Area = new PixelRect(0, 0, 100, 100) });
        Assert.Equal("페이드를 넣음 · 볼륨을 바꿈 · 영역을 자름 · 자막을 구움", string.Join(" · ", faded.Reasons));
        // With Mute also set, neither the fade at 0–15, which lies before the cut at 30, nor the
        // volume change stands in the way of copying.
        Assert.Equal(SaveRoute.Copy, Plan(Request(s, 30, 60, "x.mp4") with { Mute = true }).Route);      // the fade lies before the cut
        Assert.Empty(faded.Fixes);
        // A bake plan's total time is all bake time.
        Assert.True(faded.Bytes > 0 && faded.BakeSeconds > 0 && faded.Seconds == faded.BakeSeconds);
        Assert.DoesNotContain("볼륨을 바꿈", Plan(Request(s, 0, 60, "x.mp4") with { Mute = true }).Reasons);
        var smaller = Plan(Request(s, 0, 60, "x.mp4") with { Format = Mp4 with { Quality = 50 } });
        // A lower quality adds its reason last and plans a lower bitrate.
        Assert.Equal((SaveRoute.Encode, "화질·크기를 줄임"), (smaller.Route, smaller.Reasons[^1]));
        Assert.True(smaller.Bitrate < faded.Bitrate);

        // 11.2 seconds shows as 12, and 65 seconds splits into 1 minute 5 seconds.
        Assert.Equal(("12초", "1분 5초"), (SavePlanner.TimeText(11.2), SavePlanner.TimeText(65)));
    }

    [Fact]
    public async Task A_plain_cut_is_copied_and_a_partial_burn_reencodes_only_the_caption_span()
    {
        using var folder = new TempFolder();
        var source = await TestMedia.VideoAsync(folder);
        var s = await SessionAsync(source);
        var output = Path.Combine(folder.Path, "cut.mp4");
        var result = await FastExport.RunAsync(Request(s, 30, 60, output), null, CancellationToken.None);
        var probe = await MediaTools.ProbeSourceAsync(output);
        Assert.Equal((0.0, "h264", true), (result.EncodedSeconds, probe.Codec, probe.HasAudio));
        Assert.Equal(1.0, probe.Duration, 1);
        // Every output packet after the first matches the source's packets 31 to 59, so the cut
        // was copied.
        Assert.Equal((await PacketsAsync(source))[31..60], (await PacketsAsync(output))[1..]);

        var muted = Path.Combine(folder.Path, "muted.mp4");
        await FastExport.RunAsync(Request(s, 0, 60, muted) with { Mute = true }, null, CancellationToken.None);
        Assert.False((await MediaTools.ProbeSourceAsync(muted)).HasAudio);

        Caption(s, 3, 9, "HELLO");
        var partial = Path.Combine(folder.Path, "partial.mp4");
        result = await FastExport.RunAsync(Request(s, 0, 60, partial) with { PartialBurn = true }, null, CancellationToken.None);
        // Only 0.9 s of the 2 s is re-encoded for the caption at frames 3–12. The last 29 packets
        // are copied from the source's second key frame on.
        Assert.Equal(0.9, result.EncodedSeconds, 3);
        Assert.Equal(2.0, (await MediaTools.ProbeSourceAsync(partial)).Duration, 1);
        Assert.Equal((await PacketsAsync(source))[31..], (await PacketsAsync(partial))[^29..]);
        // Without PartialBurn the caption must be baked, so FastExport refuses.
        await Assert.ThrowsAsync<FastExportRefusedException>(() => FastExport.RunAsync(Request(s, 0, 60, Path.Combine(folder.Path, "no.mp4")), null, CancellationToken.None));
        OnlySources(folder, "clip.mp4", "cut.mp4", "muted.mp4", "partial.mp4");
    }

    [Fact]
    public async Task A_fade_keys_and_a_burnt_caption_are_baked_into_the_picture()
    {
        using var folder = new TempFolder();
        // The zoom ramp from 1 at 30 to 0.5 at 45 and the keys below leave the picture half size
        // and 60 up by 1.8 s.
        var s = await SessionAsync(await GreyAsync(folder));
        var video = Id(s, TrackKind.Video);
        s.Do(new SetFade(video, FadeEdge.In, 15));
        s.Do(new SetKeyframing(video, TransformProperty.Zoom, true, 30));
        s.Do(new SetTransformValue(video, TransformProperty.Zoom, 0.5, 45));
        s.Do(new SetKeyframing(video, TransformProperty.Opacity, true, 0));
        s.Do(new SetKeyframing(video, TransformProperty.PositionY, true, 45));
        s.Do(new SetTransformValue(video, TransformProperty.PositionY, 60, 45));   // up, as the inspector says
        Caption(s, 15, 15, "HELLO");
        var request = Request(s, 0, 60, Path.Combine(folder.Path, "baked.mp4"));
        var plan = SavePlanner.Plan(request, true);
        Assert.Equal(SaveRoute.Bake, plan.Route);
        Assert.Equal("위치·크기·회전·투명도를 바꿈 · 페이드를 넣음 · 자막을 구움", string.Join(" · ", plan.Reasons));

        var options = await ClipExporter.RunAsync(request, null, CancellationToken.None);
        var probe = await MediaTools.ProbeSourceAsync(request.Output);
        Assert.Equal((2.0, 320, 240, true), (Math.Round(probe.Duration, 1), probe.Width, probe.Height, probe.HasAudio));
        // The options ClipExporter returns match the written file's probed profile.
        Assert.Equal(options, probe.Profile);
        Assert.True(await LumaAsync(request.Output, 0, "320:240:0:0") < 20);            // faded in from black
        Assert.True(await LumaAsync(request.Output, 0.7, "120:30:100:105", "YMAX") > 200);  // white letters over grey
        Assert.True(await LumaAsync(request.Output, 1.8, "40:40:0:0") < 20);            // zoomed out: the corner is canvas
        Assert.InRange(await LumaAsync(request.Output, 1.8, "40:40:140:40"), 100, 150); // half size, 60 up: grey from 0 to 120
        Assert.True(await LumaAsync(request.Output, 1.8, "40:40:140:160") < 20);        // and canvas below it
    }

    [Fact]
    public async Task A_crop_with_timecode_and_no_sound_encodes_the_region_smaller()
    {
        using var folder = new TempFolder();
        var s = await SessionAsync(await GreyAsync(folder));
        // The 201×161 area gives a 200×160 picture, with each side rounded down to even.
        var request = Request(s, 0, 30, Path.Combine(folder.Path, "crop.mkv")) with
        {
            Area = new PixelRect(11, 20, 201, 161), Mute = true, Format = new ExportFormat("mkv", 80, 100),
            Timecode = Off with { Enabled = true, Size = 200, Place = TimecodePlace.BottomLeft },
        };
        Assert.Equal(SaveRoute.Encode, SavePlanner.Plan(request, false).Route);
        await ClipExporter.RunAsync(request, null, CancellationToken.None);
        var probe = await MediaTools.ProbeSourceAsync(request.Output);
        Assert.Equal((200, 160, false), (probe.Width, probe.Height, probe.HasAudio));
        Assert.True(await LumaAsync(request.Output, 0.5, "60:3:10:129") < 60);          // the timecode's dark chip, bottom left
        Assert.InRange(await LumaAsync(request.Output, 0.5, "40:40:80:20"), 100, 150);
    }

    [Fact]
    public async Task The_sound_of_a_range_renders_alone_to_an_m4a()
    {
        using var folder = new TempFolder();
        var s = await SessionAsync(await TestMedia.VideoAsync(folder));
        s.Do(new SetVolume(Id(s, TrackKind.Audio), -6));
        var project = s.Project;
        // Frames 15–45 at 30 fps make 1 s. With IncludeProgram the job has a sound output, and
        // without it AudioLabel is null.
        var job = RenderCompiler.Instance.Compile(new RenderRequest(project, 15, 45, RenderPurpose.Preview, 320, 240, FinalOnly: false, IncludeProgram: true));
        Assert.NotNull(job.AudioLabel);
        var temp = Path.Combine(folder.Path, "clip_trim01_sound.partial.m4a");
        var script = Path.Combine(folder.Path, "clip_trim01_sound.partial.graph.txt");
        // The arguments write the job's sound to the .m4a, using the graph file path given, and
        // the probe then finds sound but no video.
        var args = EncodeArguments.Encode(job, project, 0, 0, new ExportEncoding(EncodeArguments.ProfileOf(project), "mp4", false, false), temp, script, keepTimestamps: true);
        await MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromMinutes(1), CancellationToken.None, [.. args]);
        var probe = await MediaTools.ProbeSourceAsync(temp);
        Assert.Equal((false, true), (probe.HasVideo, probe.HasAudio));
        Assert.Equal(1.0, probe.Duration, 1);
        Assert.Null(RenderCompiler.Instance.Compile(new RenderRequest(project, 15, 45, RenderPurpose.Preview, 320, 240, false, IncludeProgram: false)).AudioLabel);
    }

    [Fact]
    public async Task A_stopped_export_leaves_no_file_and_an_offline_source_is_refused()
    {
        using var folder = new TempFolder();
        var picture = await TestMedia.PictureAsync(folder);
        var project = ProjectFactory.Blank(new SequenceSettings(320, 240, new FrameRate(30, 1)), EditorTrackSet.Default, "DejaVu Sans");
        var s = EditSession.FromProject(InsertMedia.At(project, picture, InsertMedia.StillProbe(picture)!, 0));
        // The picture is stretched to an hour so the export is still running at its first progress
        // report.
        s.Do(new TrimClip(Id(s, TrackKind.Video), false, 30 * 3600, false));
        var request = Request(s, 0, 30 * 3600, Path.Combine(folder.Path, "long.mkv")) with { Format = new ExportFormat("mkv", 100, 100) };
        using var stop = new CancellationTokenSource();
        var progress = new Stop(stop, folder.Path);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ClipExporter.RunAsync(request, progress, stop.Token));
        // The leftover list is taken while the export runs, before the stop clears it away.
        Assert.Equal(["long.partial.mp4"], progress.Leftovers);   // what a crash would leave
        OnlySources(folder, "still.png");

        // A null ResolvedPath makes the source offline. Both exporters throw before writing
        // anything.
        var gone = request with { Project = s.Project with { Sources = [s.Project.Sources[0] with { ResolvedPath = null }] } };
        Assert.Single(RenderCompiler.OfflineSources(gone.Project, 0, 30));
        Assert.Equal("still.png", (await Assert.ThrowsAsync<OfflineSourcesException>(() => ClipExporter.RunAsync(gone, null, CancellationToken.None))).Sources.Single().Name);
        await Assert.ThrowsAsync<OfflineSourcesException>(() => FastExport.RunAsync(gone, null, CancellationToken.None));
        OnlySources(folder, "still.png");
    }

    /// <summary>Stops the export at its first progress report, noting the leftovers the folder would show then.</summary>
    sealed class Stop(CancellationTokenSource stop, string folder) : IProgress<double>
    {
        public List<string>? Leftovers { get; private set; }

        public void Report(double value)
        {
            Leftovers ??= [.. EVRARO.LeftoverExports.Find(folder, DateTime.UtcNow + EVRARO.LeftoverExports.Fresh).Select(f => f.Name)];
            stop.Cancel();
        }
    }
}

public class ExportEtaTests
{
    [Fact]
    public void The_time_left_waits_for_a_start_and_steadies()
    {
        // Before any report, the label shows a waiting text.
        var eta = new ExportEta();
        Assert.Equal("준비 중…", eta.Label);
        // At 1% after 0.5 s no time left is shown yet.
        eta.Report(0.01, 0.5);
        Assert.Equal("1%", eta.Label);
        // 25% after 10 s projects 40 s in all, so 30 s are left.
        eta.Report(0.25, 10);
        Assert.Equal("25% · 30초 남음", eta.Label);
        // The raw projection at 50% after 10 s would be 10 s, but the label shows 25 s, steadied
        // by the earlier estimate.
        eta.Report(0.5, 10);
        Assert.Equal("50% · 25초 남음", eta.Label);
        eta.Report(1, 40);
        // Completion shows only the percentage, and Reset clears Fraction back to null.
        Assert.Equal((1d, "100%"), (eta.Fraction!.Value, eta.Label));
        eta.Reset();
        Assert.Null(eta.Fraction);
    }
}
