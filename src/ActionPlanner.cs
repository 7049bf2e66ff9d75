using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SharedUtils;

internal sealed partial class ActionPlanner
{
    private readonly List<Regex> patterns;
    private readonly BloomFilter bloomFilter;
    private readonly CancellationToken cancellationToken;
    private readonly PopularityList<(IPAddress address, string host), List<DateTime>> popularity;
    private readonly ConcurrentDictionary<(IPAddress address, string host), bool> recentlyLogged;
    private readonly bool dryRun;
    private (int, TimeSpan) rateLimit;

    private ActionPlanner()
    {
        patterns = new List<Regex>();
        recentlyLogged = new ConcurrentDictionary<(IPAddress address, string host), bool>();
        // Tracks at most 10000 client and host pairs. Entries that lose popularity raise
        // PopularityLost, which is handled by OnPopularityLost.
        popularity = new PopularityList<(IPAddress address, string host), List<DateTime>>(10000);
        popularity.PopularityLost += OnPopularityLost;
    }

    internal ActionPlanner(IEnumerable<Regex> regexes, ICollection<string> hosts, bool isDryRun, CancellationToken token) : this()
    {
        cancellationToken = token;
        if (regexes != null)
        {
            foreach (Regex pattern in regexes)
            {
                patterns.Add(pattern);
            }
        }
        bloomFilter = new BloomFilter(hosts);
        dryRun = isDryRun;
    }

    private sealed class ClientRecord
    {
        public string host;
        public bool isResolved;
        public ClientRecord()
        {
        }
    }

    private static async Task ReportRateLimitAsync(IPAddress address, string host, TimeSpan duration)
    {
        await LogRateLimitAsync(address, host, (int)duration.TotalSeconds);
    }

    internal async Task ThrottleAsync(IPAddress address, string host)
    {
        // An empty host, or a limit count of zero or less, turns throttling off entirely.
        if (string.IsNullOrEmpty(host) || RateLimit.Item1 <= 0)
        {
            return;
        }
        (IPAddress, string) key = (address, host);
        DateTime first;
        int count;
        // The popularity list is shared between concurrent requests, so lookup, append and insert
        // happen under one lock.
        lock (popularity)
        {
            if (TryGetTimestamps(key, out List<DateTime> timestamps))
            {
                timestamps.Add(DateTime.UtcNow);
                count = timestamps.Count;
                first = timestamps.First();
            }
            else
            {
                first = DateTime.UtcNow;
                popularity.Add(key, new List<DateTime> { first });
                count = 1;
            }
        }
        // Logs only once the count reaches the limit. TryAdd makes each pair report at most once
        // while its entry remains in recentlyLogged.
        if (count < RateLimit.Item1 || !recentlyLogged.TryAdd(key, true))
        {
            return;
        }
        // The reported duration is the time left in the window measured from the first request.
        // For example, with a 60 s window and the first request 45 s ago, this gives 15 s.
        await ReportRateLimitAsync(address, host, RateLimit.Item2.Subtract(DateTime.UtcNow.Subtract(first)));
    }

    private static async Task LogRateLimitAsync(IPAddress address, string host, int seconds)
    {
        await Logger.LogAsync(Strings.bnw(-357258277) + address?.ToString() + Strings.bnw(-357258259) + host + Strings.bnw(-357258256) + seconds.ToString() + Strings.bnw(-357258348), Logger.EventLogEntryType.Information, false);
    }

    /// <summary>
    /// The (count, window) limit; a count of zero or less turns throttling off.
    /// </summary>
    internal (int, TimeSpan) RateLimit
    {
        get => rateLimit;
        set => rateLimit = value;
    }

    /// <summary>
    /// Looks a client and host pair up, which counts as a use.
    /// </summary>
    private bool TryGetTimestamps((IPAddress address, string host) key, out List<DateTime> value)
    {
        return popularity.TryGetValue(key, out value);
    }

    /// <summary>
    /// A pair dropped from the popularity list may be reported again.
    /// </summary>
    private void OnPopularityLost((IPAddress address, string host) key, List<DateTime> value)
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
