namespace AX.Media;

/// <summary>Images kept under keys, at most <paramref name="bytes"/> of them counted by <paramref name="size"/>: the image put
/// longest ago goes first and is told through <see cref="Evicted"/>, as is every one <see cref="RemoveWhere"/> takes.
/// The newest image always stays, however big. Safe from any thread.</summary>
public class ThumbMemory<TKey, TImage>(long bytes, IEqualityComparer<TKey> comparer, Func<TImage, long> size) where TKey : notnull
{
    readonly Dictionary<TKey, LinkedListNode<(TKey Key, TImage Image, long Bytes)>> _kept = new(comparer);
    readonly LinkedList<(TKey Key, TImage Image, long Bytes)> _order = new();   // newest first

    /// <summary>A key's image let go: the key and the image it held.</summary>
    public event Action<TKey, TImage>? Evicted;

    /// <summary>The bytes the kept images take.</summary>
    public long Used { get; private set; }

    /// <summary>Keeps the image under the key (in place of the one it had), newest; the oldest go while over the bound.</summary>
    public void Put(TKey key, TImage image)
    {
        List<(TKey, TImage, long)> gone = [];
        lock (_order)
        {
            Forget(key);
            var entry = (key, image, Math.Max(0, size(image)));
            _kept[key] = _order.AddFirst(entry);
            Used += entry.Item3;
            while (Used > bytes && _order.Count > 1)
            {
                gone.Add(_order.Last!.Value);
                Forget(_order.Last.Value.Key);
            }
        }
        Tell(gone);
    }

    /// <summary>Lets go of every kept image whose key matches.</summary>
    public void RemoveWhere(Func<TKey, bool> predicate)
    {
        List<(TKey, TImage, long)> gone;
        lock (_order)
        {
            gone = _order.Where(e => predicate(e.Key)).ToList();
            foreach (var (key, _, _) in gone) Forget(key);
        }
        Tell(gone);
    }

    void Forget(TKey key)
    {
        if (!_kept.Remove(key, out var node)) return;
        _order.Remove(node);
        Used -= node.Value.Bytes;
    }

    void Tell(List<(TKey Key, TImage Image, long)> gone)
    {
        foreach (var (key, image, _) in gone) Evicted?.Invoke(key, image);
    }
}
