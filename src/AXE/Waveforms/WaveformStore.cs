namespace EVRARO;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

// One decoded waveform, key-addressed: the decoded wave lives here once per distinct source file no matter
// how many clips slice it. The decode runs OFF the UI thread; the Dispatcher marshals the change notice
// back. Any number of views may ask for the same key at once: one decode serves them all, then each slices
// its own range (`WaveSlice`) with no further disk reads.
public enum WaveformState
{
    Idle,
    Loading,
    Ready,
    Failed,
}

// The item key: WHICH file a decode belongs to. Path alone is wrong for a replaced file; size and
// mtime (UTC) make the key change when the content truly does. Record semantics come free —
// structural equality is the reason this is a record, not hand-rolled plumbing.
public readonly record struct WaveformKey(string Path, long Size, DateTime Modified)
{
    // The decode target for a disk path. Returns null when the file is gone or unreadable right now — an
    // offline source has no key this instant. A metadata failure (permission, deep lock) is the same answer
    // for the moment: no key, no decode.
    public static WaveformKey? FromFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new WaveformKey(info.FullName, info.Length, info.LastWriteTimeUtc)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}

// A clip's range inside a shared wave.
public readonly record struct WaveSlice(Waveform Wave, double From, double Length)
{
    // The loudest stored peak inside [from, to) — in this slice's own coordinates.
    public float Peak(double from, double to)
    {
        var peaks = Wave.Peaks;
        if (peaks.Length == 0 || !(Wave.Bucket > 0)) return 0;
        from = Math.Max(from, 0);
        to = Math.Min(to, Length);
        if (!(to > from)) return 0;
        var first = (long)Math.Floor((From + from) / Wave.Bucket);
        var end = (long)Math.Ceiling((From + to) / Wave.Bucket);
        first = Math.Max(0, first);
        end = Math.Min(peaks.Length, Math.Max(first + 1, end));
        var peak = 0f;
        for (var index = first; index < end; index++)
        {
            if (peaks[index] > peak) peak = peaks[index];
        }
        return peak;
    }

    // True only when the whole range is at or below the silence floor.
    public bool Silent => Peak(0, Length) <= 0.0008f;
}

// The application's waveform cache: one decode per distinct file content; `Changed` (raised on the
// Dispatcher thread) lets a pane repaint when a decode lands.
public sealed partial class WaveformStore
{
    private sealed class Entry
    {
        public Waveform? Wave;
        public WaveformState State = WaveformState.Loading;
        public Task<Waveform?> Task = System.Threading.Tasks.Task.FromResult<Waveform?>(null);
        public readonly CancellationTokenSource Stop = new();
        public long Used;
    }

    private readonly object _gate = new();
    private readonly Dictionary<WaveformKey, Entry> _entries = new();
    private long _clock;

    // The application's store: one decode per content.
    public static WaveformStore Shared { get; } = new();

    // Entries above this count trim the least recently used one that is not still loading; in-flight
    // entries stay until they settle.
    public int Capacity { get; set; } = 32;
    public event EventHandler<WaveformKey>? Changed;

    public WaveformState StateOf(WaveformKey key)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(key, out var entry) ? entry.State : WaveformState.Idle;
        }
    }

    // Never touches the disk: the shape now, or null if this store doesn't hold it (wrong key, cancelled, or
    // not decoded yet).
    public Waveform? Get(WaveformKey key)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry)) return null;
            entry.Used = ++_clock;
            return entry.Wave;
        }
    }

    // Fire-and-forget: the first caller for an idle key starts the decode; Get keeps returning null until
    // the wave lands and Changed fires for that key.
    public Waveform? Request(WaveformKey key)
    {
        Start(key);
        return Get(key);
    }

    // Await the decode (already running, or started now); null when the decode failed or was cancelled.
    public Task<Waveform?> LoadAsync(WaveformKey key) => Start(key);

    // This key's shape sliced to [from, from + length) in source seconds. Null until the wave lands — the
    // same answer `Request` gives, with the range attached.
    public WaveSlice? Slice(WaveformKey key, double from, double length)
    {
        var wave = Request(key);
        return wave is null ? null : new WaveSlice(wave, from, length);
    }

    // Forget one key: the next request decodes again. Quiet about unknown keys.
    public void Forget(WaveformKey key)
    {
        lock (_gate) { _entries.Remove(key); }
    }

    // Cancel the keys under a file or one of its folders.
    public bool Cancel(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return CancelWhere(key => Inside(path, key.Path));
    }

    // Cancel every key.
    public bool CancelAll() => CancelWhere(_ => true);

    private static bool Inside(string path, string candidate)
    {
        try { return MediaFolders.IsInside(path, candidate); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return false; }
    }

    // First ask for this key starts the decode on a worker; later asks join the running task. `dispatcher`
    // is where `Changed` marshals.
    private Task<Waveform?> Start(WaveformKey key)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                existing.Used = ++_clock;
                return existing.Task;
            }
            var entry = new Entry { Used = ++_clock };
            _entries[key] = entry;
            Evict();
            var dispatcher = System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread)
                ?? System.Windows.Application.Current?.Dispatcher;
            entry.Task = Load(key, entry, dispatcher);
            return entry.Task;
        }
    }

    private async Task<Waveform?> Load(WaveformKey key, Entry entry, System.Windows.Threading.Dispatcher? dispatcher)
    {
        var token = entry.Stop.Token;
        Waveform? wave;
        try
        {
            wave = await System.Threading.Tasks.Task.Run(() => AudioWaveform.LoadAsync(key.Path, token), token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception)
        {
            wave = null;
        }
        lock (_gate)
        {
            entry.Wave = wave;
            entry.State = wave is null ? WaveformState.Failed : WaveformState.Ready;
        }
        Raise(key, dispatcher);
        return wave;
    }

    private void Raise(WaveformKey key, System.Windows.Threading.Dispatcher? dispatcher)
    {
        if (Changed == null) return;
        if (dispatcher is null || dispatcher.CheckAccess()) { Changed?.Invoke(this, key); return; }
        // Never queue onto a dispatcher that is already shutting down.
        if (dispatcher.HasShutdownStarted) return;
        _ = dispatcher.InvokeAsync(() => { Changed?.Invoke(this, key); });
    }

    private void Evict()
    {
        while (_entries.Count > System.Math.Max(1, Capacity))
        {
            WaveformKey? oldest = null;
            foreach (var pair in _entries)
            {
                if (pair.Value.State == WaveformState.Loading) continue;
                if (oldest is null || pair.Value.Used < _entries[oldest.Value].Used) oldest = pair.Key;
            }
            if (oldest is null) return;
            _entries.Remove(oldest.Value);
        }
    }
}
