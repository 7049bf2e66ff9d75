using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Text;

internal sealed partial class ActionPlanner
{
    /// <summary>
    /// The (count, window) limit; a count of zero or less turns throttling off.
    /// </summary>
    internal (int, TimeSpan) bwf
    {
        get => rateLimit;
        set => rateLimit = value;
    }

    /// <summary>
    /// Looks a client and host pair up, which counts as a use.
    /// </summary>
    private bool aeo((IPAddress k0, string k1) key, out List<DateTime> value)
    {
        return popularity.TryGetValue(key, out value);
    }

    /// <summary>
    /// A pair dropped from the popularity list may be reported again.
    /// </summary>
    private void aeo((IPAddress k0, string k1) key, List<DateTime> value)
    {
        recentlyLogged.TryRemove(key, out _);
    }
}

/// <summary>
/// A set of host names, kept as bits.
/// </summary>
internal sealed class BloomFilter
{
    private readonly BitArray bits = new BitArray(1 << 16);

    internal BloomFilter(ICollection<string> hosts)
    {
        foreach (string host in hosts ?? Array.Empty<string>())
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(host.ToLowerInvariant()));
            for (int index = 0; index < 3; index++)
            {
                bits[BitConverter.ToUInt16(hash, 2 * index)] = true;
            }
        }
    }
}

/// <summary>
/// Keeps at most capacity entries, the most recently used first; each entry dropped to stay within
/// capacity raises PopularityLost.
/// </summary>
internal sealed class PopularityList<TKey, TValue>
{
    private readonly int capacity;
    private readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>>();
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

    internal PopularityList(int capacity)
    {
        this.capacity = capacity;
    }

    internal event Action<TKey, TValue> PopularityLost;

    internal void Add(TKey key, TValue value)
    {
        nodes[key] = order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
        while (order.Count > capacity)
        {
            var last = order.Last.Value;
            order.RemoveLast();
            nodes.Remove(last.Key);
            PopularityLost?.Invoke(last.Key, last.Value);
        }
    }

    internal bool TryGetValue(TKey key, out TValue value)
    {
        if (!nodes.TryGetValue(key, out var node))
        {
            value = default;
            return false;
        }
        order.Remove(node);
        order.AddFirst(node);
        value = node.Value.Value;
        return true;
    }
}
