namespace EVRARO;

using System;
using System.Collections.Generic;
using System.Linq;

// The store's other half: stopping decodes.
public sealed partial class WaveformStore
{
    // Stop the decodes of the matching keys and forget them all, so a moved or deleted file is let go and the next ask
    // decodes anew. True when any key matched.
    private bool CancelWhere(Func<WaveformKey, bool> match)
    {
        var stopped = new List<Entry>();
        lock (_gate)
        {
            foreach (var key in _entries.Keys.Where(match).ToList())
            {
                stopped.Add(_entries[key]);
                _entries.Remove(key);
            }
        }
        // Outside the lock: a cancel runs the decode's callbacks (the ffmpeg kill) on this thread.
        foreach (var entry in stopped) entry.Stop.Cancel();
        return stopped.Count > 0;
    }
}
