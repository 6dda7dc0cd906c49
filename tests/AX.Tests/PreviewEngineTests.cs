/*
 * Drives PreviewEngine over a red clip followed by a blue one and judges what it renders by
 * copying the frame into a pinned buffer and classifying the centre pixel. The helpers seek and
 * then poll until the engine is no longer waiting and shows the requested frame, failing after
 * five seconds. The tests cover paused seeks and canvas size, rendering again after a project
 * change, play that stops or loops within a range, RAM mode keeping played frames, and the error
 * for an offline source.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AX.Tests;

public class PreviewEngineTests
{
    /// <summary>A red second then a blue second on V1, 160×120 at 30 fps, and an engine on it (events on pool threads).</summary>
    static async Task<(EditSession Session, PreviewEngine Engine)> RedBlueAsync(TempFolder folder)
    {
        // Each solid clip lasts one second at 30 fps, so red covers frames 0–29.
        Task<string> Solid(string color) => TestMedia.MakeAsync(folder, color + ".mp4", "-f", "lavfi", "-i", $"color=c={color}:s=160x120:r=30",
            "-t", "1", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p");
        var (red, blue) = (await Solid("red"), await Solid("blue"));
        var session = EditSession.FromVideo(red, await MediaTools.ProbeSourceAsync(red), null, EditorTrackSet.Default, null, "DejaVu Sans");
        // Inserting blue at frame 30 places it right after red, covering 30–59; the insert must
        // not be refused.
        Assert.False(session.Do(new InsertClip(blue, await MediaTools.ProbeSourceAsync(blue), 30)).Refused);
        var engine = new PreviewEngine(RenderCompiler.Instance, new SynchronizationContext());
        engine.SetProject(session.Project, false);
        return (session, engine);
    }

    static async Task Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Polls every 5 ms and fails with the given description once five seconds pass.
            Assert.True(clock.ElapsedMilliseconds < 5000, "기다리다 지침: " + what);
            await Task.Delay(5);
        }
    }

    /// <summary>The frame the engine shows and the colour at its centre: r, b, k (black) or ? .</summary>
    static (long Frame, char Color) Shown(PreviewEngine engine)
    {
        var (w, h) = (engine.Width, engine.Height);
        // Four bytes per pixel with no row padding, matching the w*4 stride passed to CopyFrame.
        var pixels = new byte[w * h * 4];
        // Pinning keeps the array at a fixed address while the engine writes to it through the raw
        // pointer.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var frame = engine.CopyFrame(pin.AddrOfPinnedObject(), w * 4, w, h);
            // Byte offset of the centre pixel: for 40×30 it is (15*40+20)*4 = 2480.
            var at = (h / 2 * w + w / 2) * 4;
            // Bytes are in B, G, R order, so red sits at +2 and blue at +0.
            var (b, r, g) = (pixels[at], pixels[at + 2], pixels[at + 1]);
            // Loose thresholds absorb encoding shifts: one strong channel above 180 with the
            // others below 70, or all three below 30 for black.
            return (frame, r > 180 && b < 70 && g < 70 ? 'r' : b > 180 && r < 70 && g < 70 ? 'b' : r < 30 && g < 30 && b < 30 ? 'k' : '?');
        }
        finally { pin.Free(); }
    }

    static async Task<char> SeekAsync(PreviewEngine engine, long frame)
    {
        engine.Seek(frame);
        // Both conditions are needed, so a frame still shown from before the seek is not taken as
        // the answer.
        await Until(() => !engine.IsWaiting && Shown(engine).Frame == frame, $"프레임 {frame}");
        return Shown(engine).Color;
    }

    [Fact]
    public async Task A_paused_seek_shows_the_clip_placed_there_and_a_change_renders_it_again()
    {
        using var folder = new TempFolder();
        var (session, engine) = await RedBlueAsync(folder);
        using var _ = engine;
        // 160×120 divided by four each way gives 40×30.
        Assert.Equal((40, 30), (engine.Width, engine.Height));      // a quarter of the sequence until a canvas is set
        Assert.Equal('r', await SeekAsync(engine, 10));
        engine.SetCanvas(80, 60);
        // Frame 45 lies in blue's 30–59, and the frame now follows the 80×60 canvas.
        Assert.Equal('b', await SeekAsync(engine, 45));
        Assert.Equal((80, 60), (engine.Width, engine.Height));

        // Disabling the only video track leaves nothing to draw, so the centre turns black.
        session.Do(new SetTrackEnabled(session.Project.FirstTrack(TrackKind.Video)!.Id, false));
        engine.SetProject(session.Project, false);
        await Until(() => Shown(engine).Color == 'k', "끈 트랙");
        Assert.Equal(-1, engine.CopyFrame(IntPtr.Zero, 0, 10, 10));     // a bitmap of another size gets nothing
    }

    [Fact]
    public async Task A_play_stops_on_the_last_frame_of_its_range()
    {
        using var folder = new TempFolder();
        var (_, engine) = await RedBlueAsync(folder);
        using var __ = engine;
        var changes = 0;
        engine.PlaybackChanged += (_, _) => Interlocked.Increment(ref changes);
        // PlaybackChanged fires on start and again on stop, which is why the wait is for two
        // changes.
        engine.Play(20, 40, false);
        Assert.True(engine.IsPlaying);
        await Until(() => Volatile.Read(ref changes) == 2, "멈춤");
        Assert.False(engine.IsPlaying);
        // The range end is exclusive: play of 20 to 40 stops on 39, inside the blue clip.
        Assert.Equal(39, engine.CurrentFrame);
        Assert.Equal((39, 'b'), Shown(engine));
    }

    [Fact]
    public async Task A_looped_play_comes_round_to_its_start()
    {
        using var folder = new TempFolder();
        var (_, engine) = await RedBlueAsync(folder);
        using var __ = engine;
        var seen = new List<long>();
        // The range 25 to 33 crosses the red/blue cut at 30.
        engine.Play(25, 33, true);
        await Until(() =>
        {
            var frame = Shown(engine).Frame;
            // Records each distinct frame in the order seen, skipping repeats and negative
            // results.
            if (frame >= 0 && (seen.Count == 0 || seen[^1] != frame)) seen.Add(frame);
            // Done once 32, the last frame of the range, has been followed by at least two more
            // frames, which shows play wrapped.
            return seen.Contains(32) && seen.Count > seen.IndexOf(32) + 2;
        }, "한 바퀴");
        Assert.True(engine.IsPlaying);
        var after = seen[seen.IndexOf(32) + 1];
        // The frame after 32 must be back near the start, allowing a few frames of lag.
        Assert.InRange(after, 25, 28);
        // Apart from frame 0, every frame seen lies inside the range.
        Assert.All(seen.Where(f => f != 0), f => Assert.InRange(f, 25, 32));
        engine.Pause();
        Assert.False(engine.IsPlaying);
    }

    [Fact]
    public async Task A_ram_play_keeps_the_range_and_replays_it_from_memory()
    {
        using var folder = new TempFolder();
        var (_, engine) = await RedBlueAsync(folder);
        using var __ = engine;
        var spans = 0;
        engine.CachedSpansChanged += (_, _) => Interlocked.Increment(ref spans);
        engine.RamMode = true;
        Assert.Equal('r', await SeekAsync(engine, 0));
        engine.Play(0, 12, false);
        await Until(() => !engine.IsPlaying, "멈춤");
        // Playing 0 to 12 leaves exactly one kept span, (0, 12).
        Assert.Equal([(0L, 12L)], engine.CachedSpans());
        await Until(() => Volatile.Read(ref spans) > 0, "구간 알림");

        engine.Seek(5);                     // kept: shown at once, no ffmpeg
        Assert.Equal((5, 'r'), Shown(engine));
        Assert.False(engine.IsWaiting);
        engine.RamMode = false;
        // Turning RAM mode off discards every kept span.
        Assert.Empty(engine.CachedSpans());
    }

    [Fact]
    public async Task An_offline_source_is_reported()
    {
        using var folder = new TempFolder();
        var (session, engine) = await RedBlueAsync(folder);
        using var _ = engine;
        var errors = new List<string>();
        engine.Error += (_, message) => { lock (errors) errors.Add(message); };
        var project = session.Project;
        // Clearing ResolvedPath makes the red source offline while blue stays resolved.
        engine.SetProject(project with { Sources = [project.Sources[0] with { ResolvedPath = null }, project.Sources[1]] }, false);
        // Frame 10 falls in the offline red clip, so it renders black.
        Assert.Equal('k', await SeekAsync(engine, 10));
        await Until(() => { lock (errors) return errors.Count > 0; }, "오류");
        // Exactly one error is raised, and it names the missing source's file.
        Assert.Equal("원본을 찾지 못했습니다 · red.mp4", errors.Single());
    }
}
