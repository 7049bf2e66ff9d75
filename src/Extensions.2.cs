using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SharedUtils;
using PacketParser;

internal sealed partial class CounterKeyDerivation : DeriveBytes
{
    private byte[] password;
    private byte[] salt;
    private int iterations;
    private readonly byte[] blockBuffer;
    private readonly BlockCipherBuffers cipher = new BlockCipherBuffers();

    public CounterKeyDerivation(byte[] passwordBytes, byte[] saltBytes, int iterationCount)
    {
        if (passwordBytes == null)
        {
            throw new ArgumentNullException(Strings.bnw(-357264207));
        }
        if (saltBytes == null)
        {
            throw new ArgumentNullException(Strings.bnw(-357264316));
        }
        // At least one iteration is required; zero or negative counts are rejected before any
        // state is stored.
        if (iterationCount < 1)
        {
            throw new ArgumentException(Strings.bnw(-357264309));
        }
        // The inputs are cloned so that later changes to the caller's arrays cannot alter the
        // derived bytes.
        password = (byte[])passwordBytes.Clone();
        salt = (byte[])saltBytes.Clone();
        iterations = iterationCount;
        blockBuffer = new byte[cipher.rf()];
    }

    public override byte[] GetBytes(int length)
    {
        int blockSize = cipher.rf();
        // Rounds up to whole blocks. For example, with a block size of 20 and a length of 50, this
        // gives 3 blocks and a 60-byte buffer that is later cut back to 50.
        int blockCount = (length + blockSize - 1) / blockSize;
        byte[] counter = new byte[4];
        byte[] result = new byte[blockCount * blockSize];
        int offset = 0;
        // The password is loaded into the cipher once per call, before any block is produced, so
        // every block in the loop is derived from the same keyed state.
        cipher.rf(password);
        for (int block = 1; block <= blockCount; block++)
        {
            // Increments a 4-byte big-endian block counter, carrying into the next byte while the
            // incremented byte wraps to 0. The counter persists across blocks, so the first block
            // uses 1, then 2, and so on.
            for (int index = 3; ++counter[index] == 0; index--)
            {
            }
            acy(salt, iterations, counter, result, offset);
            offset += blockSize;
        }
        // Only trims when the requested length is not a multiple of the block size. Otherwise the
        // full buffer is returned as is.
        if (length < result.Length)
        {
            byte[] truncated = new byte[length];
            Buffer.BlockCopy(result, 0, truncated, 0, length);
            result = truncated;
        }
        return result;
    }

    public override void Reset()
    {
        // This object cannot be rewound, so each GetBytes call is independent and starts its
        // counter at 1 again.
        throw new NotSupportedException();
    }
}
internal sealed class SessionContext : ByteSource
{
    private TaggedItem tag;
    private string name;
    private bool enabled;

    public SessionContext()
    {
    }

    public override byte NextByte()
    {
        return tag?.Value ?? 0;
    }
}
internal sealed class TaggedItem
{
    public byte Value;
}
internal sealed class RetryState
{
    private int attempts;
    private bool succeeded;

    public RetryState()
    {
    }
}
internal static class Base85Tables
{
    /// <summary>
    /// Place values for a five-digit base-85 group, from 85^4 = 52200625 down to 85^0 = 1.
    /// </summary>
    private static readonly uint[] powersOf85 = new uint[] { (uint)52200625, (uint)614125, (uint)7225, (uint)85, (uint)1 };
}
[MarkerAttribute]
internal sealed class MarkerAttribute : Attribute
{
    public MarkerAttribute()
    {
    }
}
internal sealed class FloatPacket : NumberedBase
{
    private float value;
    public FloatPacket() : base(19)
    {
    }
}
internal sealed partial class AsyncLogger : IDisposable
{
    private readonly ConcurrentLogWriter logWriter;

    internal AsyncLogger(string path, bool writeHeader = false, char separator = '\t')
    {
        logWriter = new ConcurrentLogWriter(path, separator);
        if (writeHeader)
        {
            // Writes the header row synchronously during construction, so it lands before any
            // entry logged afterwards. The first header, "Timestamp", is skipped.
            logWriter.LogAsync(Headers.AsSpan(1).ToArray()).Wait();
        }
    }

    public static readonly string[] Headers = new string[] { "Timestamp", "Client Address", "Client Port", "Server Address", "Server Port", "Protocol", "Info" };
    public void Dispose()
    {
        // Failures while disposing the writer are swallowed, so Dispose never throws.
        try
        {
            logWriter.Dispose();
        }
        catch
        {
        }
    }

    internal async Task FlushAsync()
    {
        await ((TextWriter)logWriter).FlushAsync();
    }

    internal async Task LogAsync(IPEndPoint sourceEndPoint, IPEndPoint sourceProxyEndPoint, IPEndPoint destinationEndPoint, IPEndPoint destinationProxyEndPoint, string eventName, string protocol, IPEndPoint relayEndPoint, IPEndPoint relayProxyEndPoint, string detail)
    {
        // A null detail becomes empty so that the column count stays fixed.
        if (detail == null)
        {
            detail = string.Empty;
        }
        await logWriter.LogAsync(new string[] { adn(sourceEndPoint, sourceProxyEndPoint), adn(destinationEndPoint, destinationProxyEndPoint), eventName, protocol?.ToLower(), adn(relayEndPoint, relayProxyEndPoint), detail });
    }
}
internal sealed class IntegerPacket : NumberedBase
{
    private int value;
    public IntegerPacket() : base(20)
    {
    }

    public IntegerPacket(int number) : this()
    {
        value = number;
    }
}
internal sealed partial class ActionPlanner
{
    private readonly List<Regex> patterns;
    private readonly BloomFilter bloomFilter;
    private readonly CancellationToken cancellationToken;
    private readonly PopularityList<(IPAddress k0, string k1), List<DateTime>> popularity;
    private readonly ConcurrentDictionary<(IPAddress k0, string k1), bool> recentlyLogged;
    private readonly bool dryRun;
    private (int, TimeSpan) rateLimit;

    private ActionPlanner()
    {
        patterns = new List<Regex>();
        recentlyLogged = new ConcurrentDictionary<(IPAddress k0, string k1), bool>();
        // Tracks at most 10000 client and host pairs. Entries that lose popularity raise
        // PopularityLost, which is handled by aeo.
        popularity = new PopularityList<(IPAddress k0, string k1), List<DateTime>>(10000);
        popularity.PopularityLost += aeo;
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
        if (string.IsNullOrEmpty(host) || bwf.Item1 <= 0)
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
            if (aeo(key, out List<DateTime> timestamps))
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
        if (count < bwf.Item1 || !recentlyLogged.TryAdd(key, true))
        {
            return;
        }
        (int, TimeSpan) limit = bwf;
        // The reported duration is the time left in the window measured from the first request.
        // For example, with a 60 s window and the first request 45 s ago, this gives 15 s.
        await ReportRateLimitAsync(address, host, limit.Item2.Subtract(DateTime.UtcNow.Subtract(first)));
    }

    private static async Task LogRateLimitAsync(IPAddress address, string name, int port)
    {
        await Logger.LogAsync(Strings.bnw(-357258277) + address?.ToString() + Strings.bnw(-357258259) + name + Strings.bnw(-357258256) + port.ToString() + Strings.bnw(-357258348), Logger.EventLogEntryType.Information, false);
    }
}
internal sealed class ShortPacket : NumberedBase
{
    private ushort value;
    public ShortPacket() : base(14)
    {
    }
}
