namespace AX.Media;

/// <summary>Work waiting its turn, newest first. At most <paramref name="bound"/> items wait: older ones are pushed out and
/// told through <paramref name="dropped"/>. Up to <paramref name="workers"/>() threads named <paramref name="name"/> take one
/// item at a time; an item whose work threw is handed to <paramref name="retry"/> so it can ask again.</summary>
public sealed class RecentFirstQueue<T>(int bound, Func<int> workers, Func<T, Task> run, Action<T> dropped, Action<T> retry, string name,
    bool lowPriority)
{
    readonly LinkedList<T> _waiting = new();
    int _running;

    /// <summary>Puts the item first in line.</summary>
    public void Add(T item)
    {
        List<T> gone = [];
        bool start;
        lock (_waiting)
        {
            _waiting.AddFirst(item);
            while (_waiting.Count > Math.Max(1, bound))
            {
                gone.Add(_waiting.Last!.Value);
                _waiting.RemoveLast();
            }
            if (start = _running < workers()) _running++;
        }
        foreach (var old in gone) dropped(old);
        if (start)
            new Thread(Work) { Name = name, IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal }.Start();
    }

    void Work()
    {
        while (true)
        {
            T item;
            lock (_waiting)
            {
                // 일꾼 수가 줄었으면 남는 일꾼은 물러난다
                if (_waiting.Count == 0 || _running > workers())
                {
                    _running--;
                    return;
                }
                item = _waiting.First!.Value;
                _waiting.RemoveFirst();
            }
            try { run(item).GetAwaiter().GetResult(); }
            catch (Exception) { retry(item); }
        }
    }
}
