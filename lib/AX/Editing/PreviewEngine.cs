using System.Diagnostics;
using System.Runtime.InteropServices;
using AX.Media;

namespace AX.Editing;

/// <summary>The editor's preview: the project's frames rendered by ffmpeg as BGRA on a canvas. A paused seek renders that frame; a play
/// runs one job over the range, read a little ahead and shown by a clock at the sequence rate (late frames skipped, the clock held while
/// none is ready), stopping at the range end or coming round with <see cref="Loop"/>. <see cref="RamMode"/> keeps the played frames and
/// replays them from memory. The preview has no sound. Every event is raised on the context given.</summary>
public sealed class PreviewEngine : IDisposable
{
    /// <summary>A rendered frame: its timeline frame, pixels and size, the picture version it shows and the lap of the play it was made for.</summary>
    sealed record Picture(long Number, byte[] Pixels, int Width, int Height, int Version, int Lap);

    /// <summary>What one ffmpeg run renders: frames [From, To) of the project.</summary>
    sealed record Work(Project Project, long From, long To, int Width, int Height, int Version, int Lap);

    /// <summary>A running job; stale once the engine moves on (another generation), when its cancel kills its ffmpeg.</summary>
    sealed class Run(int gen)
    {
        public readonly int Gen = gen;
        public readonly CancellationTokenSource Cancel = new();
        public Task Task = Task.CompletedTask;
    }

    readonly RenderCompiler _compiler;
    readonly SynchronizationContext _context;
    readonly object _gate = new();
    readonly Queue<Picture> _ahead = new();
    readonly Dictionary<long, Picture> _cache = [];
    readonly Stack<byte[]> _spare = new();
    readonly List<Run> _runs = [];
    readonly Stopwatch _clock = new();
    readonly long _cacheLimit = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 4;
    Project? _project;
    Picture? _picture;
    Run? _still, _producer;
    Thread? _clockThread;
    string? _offlineNote;
    bool _canvasSet, _playing, _waiting, _loop, _ram, _suspended, _free, _disposed, _spansDirty;
    int _version, _gen, _lap, _aheadMax = 4;
    long _current, _pos, _start, _end, _clockFrame, _cacheBytes, _spansAt;

    public PreviewEngine(RenderCompiler compiler, SynchronizationContext context) => (_compiler, _context) = (compiler, context);

    /// <summary>A new picture is there while paused (and once more when a play stops).</summary>
    public event EventHandler? FrameReady;
    public event EventHandler? PlaybackChanged;
    public event EventHandler? WaitingChanged;
    public event EventHandler? CanvasChanged;
    public event EventHandler? CachedSpansChanged;
    /// <summary>What went wrong, to show as it is.</summary>
    public event EventHandler<string>? Error;

    /// <summary>The canvas the frames are rendered on.</summary>
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsPlaying => _playing;
    /// <summary>The picture is not ready in time; a play holds its clock meanwhile.</summary>
    public bool IsWaiting => _waiting;
    public long CurrentFrame { get { lock (_gate) return _current; } }
    public FrameRate FrameRate => _project?.Sequence.FrameRate ?? FrameRate.Default;

    public bool Loop
    {
        get => _loop;
        set { lock (_gate) _loop = value; }
    }

    /// <summary>Keep the played frames in memory and replay them from there; off lets them go.</summary>
    public bool RamMode
    {
        get => _ram;
        set
        {
            lock (_gate)
            {
                if (_ram == value) return;
                _ram = value;
                if (value) return;
                ClearCache();
                if (_playing) Restart();
            }
        }
    }

    /// <summary>The frames kept in memory as spans [Start, End).</summary>
    public IReadOnlyList<(long Start, long End)> CachedSpans()
    {
        lock (_gate)
        {
            var spans = new List<(long Start, long End)>();
            foreach (var frame in _cache.Keys.Order())
                if (spans.Count > 0 && spans[^1].End == frame) spans[^1] = (spans[^1].Start, frame + 1);
                else spans.Add((frame, frame + 1));
            return spans;
        }
    }

    /// <summary>The project shown. A change of its picture renders the paused frame again, or plays on with the new one: from the frame
    /// shown, or during a gesture from where the clock has got to without holding it.</summary>
    public void SetProject(Project project, bool inGesture)
    {
        lock (_gate)
        {
            if (_disposed) return;
            var before = _project;
            _project = project;
            _free = _playing && inGesture;
            var resized = !_canvasSet && Resize(Math.Max(2, project.Sequence.Width / 4), Math.Max(2, project.Sequence.Height / 4));
            if (resized || before is null || !SamePicture(before, project)) Changed();
        }
    }

    public void SetCanvas(int width, int height)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _canvasSet = true;
            if (Resize(Math.Max(2, width), Math.Max(2, height))) Changed();
        }
    }

    /// <summary>Goes to a frame: paused, renders it (from memory when kept); playing, plays on from there.</summary>
    public void Seek(long frame)
    {
        lock (_gate)
        {
            if (_disposed) return;
            frame = Math.Max(0, frame);
            if (_playing) Jump(frame);
            else
            {
                _current = frame;
                RequestStill();
            }
        }
    }

    /// <summary>Plays frames [start, end) from the current frame, or from the start when that lies outside or on the last frame.</summary>
    public void Play(long start, long end, bool loop)
    {
        lock (_gate)
        {
            if (_disposed || _suspended || _project is null || end <= start) return;
            (_start, _end, _loop) = (start, end, loop);
            var from = _current >= start && _current < end - 1 ? _current : start;
            Bump();
            _lap++;
            _playing = true;
            _free = false;
            _current = from;
            _pos = from - 1;
            if (PictureValid)
            {
                _pos = from;
                Keep(_picture!);
            }
            _clockFrame = from;
            _clock.Restart();
            EnsureProducer();
            Raise(() => PlaybackChanged?.Invoke(this, EventArgs.Empty));
            if (_clockThread is null)
            {
                _clockThread = new Thread(ClockLoop) { IsBackground = true, Name = "AX preview clock" };
                _clockThread.Start();
            }
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Stops at the frame shown.</summary>
    public void Pause()
    {
        lock (_gate)
            if (_playing) Stop();
    }

    /// <summary>Changes the range of a running play; a play outside the new range goes on from its start.</summary>
    public void SetPlayRange(long start, long end)
    {
        lock (_gate)
        {
            if (end <= start || (start, end) == (_start, _end)) return;
            (_start, _end) = (start, end);
            if (!_playing) return;
            if (_pos + 1 < start || _pos + 1 > end) Jump(start);
            else Restart();
        }
    }

    /// <summary>No rendering until <see cref="Resume"/>: a play stops and ffmpeg is ended.</summary>
    public void Suspend()
    {
        lock (_gate)
        {
            if (_suspended || _disposed) return;
            _suspended = true;
            if (_playing) Stop();
            else Bump();
            SetWaiting(false);
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!_suspended || _disposed) return;
            _suspended = false;
            RequestStill();
        }
    }

    /// <summary>Copies the frame shown into a BGRA buffer of that size; the frame copied, or -1 when there is none of that size.</summary>
    public long CopyFrame(IntPtr buffer, int stride, int width, int height)
    {
        lock (_gate)
        {
            Tick();
            if (_picture is not { } picture || picture.Width != width || picture.Height != height) return -1;
            for (var y = 0; y < height; y++) Marshal.Copy(picture.Pixels, y * width * 4, buffer + y * stride, width * 4);
            return picture.Number;
        }
    }

    /// <summary>Ends ffmpeg and waits for the threads; safe from any thread.</summary>
    public void Dispose()
    {
        Task[] tasks;
        lock (_gate)
        {
            if (_disposed) return;
            Bump();
            _disposed = true;
            _playing = false;
            tasks = [.. _runs.Select(r => r.Task)];
            Monitor.PulseAll(_gate);
        }
        _clockThread?.Join();
        try { Task.WaitAll(tasks, TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        lock (_gate)
        {
            _cache.Clear();
            _spare.Clear();
            _picture = null;
        }
    }

    /* ---- all below runs under _gate ---- */

    bool PictureValid => _picture is { } p && p.Number == _current && p.Version == _version;

    bool Stale(Run run) => run.Gen != _gen || _disposed;

    /// <summary>Only the picture counts: the sequence, the sources and the video tracks, compared as the model keeps them (by reference).</summary>
    static bool SamePicture(Project a, Project b) => a.Sequence == b.Sequence && a.Sources == b.Sources
        && a.TracksOf(TrackKind.Video).SequenceEqual<Track, Track>(b.TracksOf(TrackKind.Video), ReferenceEqualityComparer.Instance);

    bool Resize(int width, int height)
    {
        if ((width, height) == (Width, Height)) return false;
        (Width, Height) = (width, height);
        _spare.Clear();
        _aheadMax = (int)Math.Clamp((48L << 20) / ((long)width * height * 4), 2, 16);
        Raise(() => CanvasChanged?.Invoke(this, EventArgs.Empty));
        return true;
    }

    /// <summary>The picture changed: the kept frames go, a play renders on, a pause renders its frame again.</summary>
    void Changed()
    {
        _version++;
        ClearCache();
        if (_playing) Restart();
        else RequestStill();
    }

    /// <summary>Ends every job and lets the frames read ahead go.</summary>
    void Bump()
    {
        _gen++;
        foreach (var run in _runs) _ = run.Cancel.CancelAsync();
        _still = _producer = null;
        while (_ahead.TryDequeue(out var picture)) Drop(picture);
        Monitor.PulseAll(_gate);
    }

    /// <summary>A play renders on afresh from the frame shown.</summary>
    void Restart()
    {
        Bump();
        _lap++;
        EnsureProducer();
    }

    /// <summary>A play goes on from a frame, the clock held until it is there.</summary>
    void Jump(long frame)
    {
        Bump();
        _lap++;
        _free = false;
        _current = _clockFrame = frame;
        _pos = frame - 1;
        _clock.Restart();
        EnsureProducer();
    }

    void Stop()
    {
        _playing = _free = false;
        Bump();
        SetWaiting(false);
        Raise(() => PlaybackChanged?.Invoke(this, EventArgs.Empty));
        Raise(() => FrameReady?.Invoke(this, EventArgs.Empty));
        if (_spansDirty) PostSpans();
        RequestStill();
    }

    /// <summary>Paused: shows the current frame, from memory when kept, else renders it.</summary>
    void RequestStill()
    {
        if (_playing || _disposed) return;
        if (PictureValid) { SetWaiting(false); return; }
        if (_cache.TryGetValue(_current, out var kept))
        {
            SetPicture(kept);
            SetWaiting(false);
            Raise(() => FrameReady?.Invoke(this, EventArgs.Empty));
            return;
        }
        if (_project is null || _suspended) return;
        SetWaiting(true);
        _still ??= Start(RunStill);
    }

    /// <summary>The play clock: shows the newest frame due, holds while none is there, and at the range end stops or comes round.</summary>
    void Tick()
    {
        if (!_playing) return;
        var target = Target();
        if (target >= _end)
        {
            if (_pos < _end - 1) target = _end - 1;
            else if (!_loop) { Stop(); return; }
            else
            {
                _lap++;
                _pos = _start - 1;
                target = _clockFrame = _start;
                _clock.Restart();
            }
        }
        Picture? pick = null;
        // While held, the next frame there is taken whatever its number.
        while (_ahead.TryPeek(out var head) && (head.Lap < _lap || head.Lap == _lap && (head.Number <= target || _waiting && pick is null)))
        {
            _ahead.Dequeue();
            if (head.Lap == _lap && head.Number > _pos)
            {
                Drop(pick);
                pick = head;
            }
            else Drop(head);
        }
        for (var frame = target; frame > Math.Max(_pos, pick?.Number ?? _pos) && frame > target - 8; frame--)
            if (_cache.TryGetValue(frame, out var kept))
            {
                Drop(pick);
                pick = kept;
                break;
            }
        if (pick is not null)
        {
            if (_waiting)
            {
                _clockFrame = pick.Number;
                _clock.Restart();
                SetWaiting(false);
            }
            SetPicture(pick);
            _current = _pos = pick.Number;
            Monitor.PulseAll(_gate);
        }
        else if (target > _pos)
        {
            if (!_free) SetWaiting(true);
            EnsureProducer();
        }
        if (_spansDirty && Environment.TickCount64 - _spansAt >= 250) PostSpans();
    }

    /// <summary>The frame due by the clock; while held, the next one.</summary>
    long Target()
    {
        if (_waiting) return _pos + 1;
        var rate = FrameRate;
        return _clockFrame + (long)Math.Floor(_clock.Elapsed.TotalSeconds * rate.Num / rate.Den + 1e-9);
    }

    void ClockLoop()
    {
        lock (_gate)
            while (!_disposed)
            {
                Tick();
                if (!_playing) { Monitor.Wait(_gate); continue; }
                var rate = FrameRate;
                var due = (Target() - _clockFrame + 1) * (double)rate.Den / rate.Num - _clock.Elapsed.TotalSeconds;
                Monitor.Wait(_gate, _waiting ? 50 : Math.Clamp((int)Math.Ceiling(due * 1000), 1, 50));
            }
    }

    /// <summary>Starts the play's job when none runs: from the frame after the one shown (during a gesture, from the clock).</summary>
    void EnsureProducer()
    {
        if (!_playing || _suspended || _project is null || _producer is not null) return;
        var from = _pos + 1;
        if (_free) from = Math.Max(from, Math.Min(Target(), _end - 1));
        if (Plan(from, _lap) is { } work) _producer = Start(run => Produce(run, work));
    }

    /// <summary>The next frames to render from a frame on: up to the range end or the next kept frame, round to the start when looping.</summary>
    Work? Plan(long from, int lap)
    {
        for (var round = 0; round < 2; round++, from = _start, lap++)
        {
            while (from < _end && _cache.ContainsKey(from)) from++;
            if (from < _end)
            {
                var to = from + 1;
                while (to < _end && !_cache.ContainsKey(to)) to++;
                return new Work(_project!, from, to, Width, Height, _version, lap);
            }
            if (!_loop) return null;
        }
        return null;
    }

    Run Start(Func<Run, Task> body)
    {
        var run = new Run(_gen);
        _runs.Add(run);
        run.Task = Task.Run(async () =>
        {
            try { await body(run); }
            finally
            {
                lock (_gate)
                {
                    _runs.Remove(run);
                    if (_still == run) _still = null;
                    if (_producer == run) _producer = null;
                }
            }
        });
        return run;
    }

    /// <summary>A play's job: frames into the read-ahead queue while there is room, one span after another.</summary>
    async Task Produce(Run run, Work work)
    {
        while (true)
        {
            var error = await Render(run, work, picture =>
            {
                lock (_gate)
                {
                    while (!Stale(run) && _ahead.Count >= _aheadMax) Monitor.Wait(_gate);
                    if (Stale(run)) return false;
                    _ahead.Enqueue(picture);
                    Keep(picture);      // kept at once, so the next span's plan skips it
                    Monitor.PulseAll(_gate);
                    return true;
                }
            });
            lock (_gate)
            {
                if (Stale(run)) return;
                if (error is not null)
                {
                    PostError(error);
                    Stop();
                    return;
                }
                if (Plan(work.To, work.Lap) is not { } next) return;
                work = next;
            }
        }
    }

    /// <summary>A paused seek's job: renders the current frame until the picture shows it.</summary>
    async Task RunStill(Run run)
    {
        while (true)
        {
            Work work;
            lock (_gate)
            {
                if (Stale(run) || PictureValid || _playing || _suspended || _project is null) return;
                work = new(_project, _current, _current + 1, Width, Height, _version, 0);
            }
            var error = await Render(run, work, picture =>
            {
                lock (_gate)
                {
                    // A frame of another size or one overtaken goes; an older one is still shown while the next renders.
                    if (Stale(run) || PictureValid || picture.Width != Width || picture.Height != Height) Recycle(picture.Pixels);
                    else
                    {
                        SetPicture(picture);
                        if (PictureValid) SetWaiting(false);
                        Raise(() => FrameReady?.Invoke(this, EventArgs.Empty));
                    }
                    return true;
                }
            });
            if (error is null) continue;
            lock (_gate)
            {
                if (Stale(run)) return;
                SetWaiting(false);
                PostError(error);
                return;
            }
        }
    }

    /// <summary>Runs ffmpeg over the work and hands each frame on until <paramref name="take"/> says no; the error to show, or null.</summary>
    async Task<string?> Render(Run run, Work work, Func<Picture, bool> take)
    {
        var offline = RenderCompiler.OfflineSources(work.Project, work.From, work.To);
        var note = offline.Count > 0 ? "원본을 찾지 못했습니다 · " + string.Join(", ", offline.Select(s => s.Name)) : null;
        lock (_gate)
            if (note != _offlineNote && !Stale(run))
            {
                _offlineNote = note;
                if (note is not null) PostError(note);
            }
        RenderJob? job = null;
        string? script = null;
        try
        {
            job = _compiler.Compile(new RenderRequest(work.Project, work.From, work.To, RenderPurpose.Preview, work.Width, work.Height,
                FinalOnly: false, IncludeProgram: false));
            List<string> args = ["-hide_banner", "-nostdin", "-v", "error"];
            foreach (var input in job.Inputs) args.AddRange(input);
            if (job.FilterGraph.Length > 8000)
            {
                script = Path.Combine(Path.GetTempPath(), $"ax-preview-{Guid.NewGuid():N}.txt");
                File.WriteAllText(script, job.FilterGraph);
                args.AddRange(["-filter_complex_script", script]);
            }
            else args.AddRange(["-filter_complex", job.FilterGraph]);
            args.AddRange(["-map", job.VideoLabel, "-fps_mode", "passthrough", "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"]);
            var size = work.Width * work.Height * 4;
            var (frames, read) = (job.Frames, 0L);
            // The frames are read on a thread of their own (reading and waiting for room block), so a cancel can end ffmpeg meanwhile.
            await MediaTools.Run("ffmpeg", Timeout.InfiniteTimeSpan, run.Cancel.Token, false, [.. args], output =>
            {
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                new Thread(() =>
                {
                    try
                    {
                        for (; read < frames; read++)
                        {
                            var pixels = Rent(size);
                            if (output.ReadAtLeast(pixels.AsSpan(0, size), size, false) < size
                                || !take(new Picture(work.From + read, pixels, work.Width, work.Height, work.Version, work.Lap)))
                                break;
                        }
                        done.SetResult(true);
                    }
                    catch (Exception e) { done.SetException(e); }
                }) { IsBackground = true, Name = "AX preview frames" }.Start();
                return done.Task;
            });
            lock (_gate) return read == frames || Stale(run) ? null : "미리보기를 그리지 못했습니다 · ffmpeg가 그림을 다 내놓지 않았습니다";
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            lock (_gate) return Stale(run) ? null : "미리보기를 그리지 못했습니다 · " + e.Message;
        }
        finally
        {
            foreach (var file in job?.TempFiles.Append(script) ?? [script])
                try { if (file is not null) File.Delete(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    byte[] Rent(int size)
    {
        lock (_gate)
            if (_spare.TryPop(out var pixels) && pixels.Length == size) return pixels;
        return new byte[size];
    }

    void Recycle(byte[] pixels)
    {
        if (_spare.Count < 8 && pixels.Length == Width * Height * 4) _spare.Push(pixels);
    }

    void SetPicture(Picture picture)
    {
        if (_picture == picture) return;
        var old = _picture;
        _picture = picture;
        Drop(old);
    }

    /// <summary>A frame no longer needed: its pixels are reused unless it is shown or kept.</summary>
    void Drop(Picture? picture)
    {
        if (picture is not null && picture != _picture && !(_cache.TryGetValue(picture.Number, out var kept) && kept == picture))
            Recycle(picture.Pixels);
    }

    /// <summary>RAM mode keeps a rendered frame of the current picture while memory allows.</summary>
    void Keep(Picture picture)
    {
        if (!_ram || picture.Version != _version || _cache.ContainsKey(picture.Number) || _cacheBytes + picture.Pixels.Length > _cacheLimit) return;
        _cache[picture.Number] = picture;
        _cacheBytes += picture.Pixels.Length;
        _spansDirty = true;
    }

    void ClearCache()
    {
        if (_cache.Count == 0) return;
        _cache.Clear();
        _cacheBytes = 0;
        PostSpans();
    }

    void SetWaiting(bool waiting)
    {
        if (_waiting == waiting) return;
        _waiting = waiting;
        Raise(() => WaitingChanged?.Invoke(this, EventArgs.Empty));
    }

    void PostSpans()
    {
        _spansDirty = false;
        _spansAt = Environment.TickCount64;
        Raise(() => CachedSpansChanged?.Invoke(this, EventArgs.Empty));
    }

    void PostError(string message) => Raise(() => Error?.Invoke(this, message));

    void Raise(Action raise)
    {
        if (!_disposed) _context.Post(static state => ((Action)state!)(), raise);
    }
}
