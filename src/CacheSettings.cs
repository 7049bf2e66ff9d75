using Microsoft.Win32;

internal sealed partial class CacheSettings
{
    private static CacheSettings instance;
    private long maxWalSize;
    private int checkpointInterval;
    private DateTime lastCheckpointTime;
    private long lastCheckpointSize;
    private long lastSelfCheckpointSize;
    private readonly List<CacheModel.CacheItem> msgCache;
    private readonly object dbLock = new();

    private CacheSettings()
    {
        maxWalSize = 10737418240L;
        checkpointInterval = 10000;
        msgCache = new List<CacheModel.CacheItem>();

        cacheAndLoadData();
    }

    /// <summary>
    /// The one instance.
    /// </summary>
    internal static CacheSettings GetInstance()
    {
        return LazyInitializer.EnsureInitialized(ref instance, () => new CacheSettings());
    }

    /// <summary>
    /// Keeps the newest item of each session.
    /// </summary>
    internal void Add(CacheModel.CacheItem item)
    {
        lock (dbLock)
        {
            msgCache.RemoveAll(cached => cached.SessionId == item.SessionId);
            msgCache.Add(item);
        }
    }

    /// <summary>
    /// The share of maxWalSize that the kept items' sizes add up to.
    /// </summary>
    internal double GetUsage()
    {
        lock (dbLock)
        {
            return (double)msgCache.Sum(cached => cached.Size) / maxWalSize;
        }
    }

    private void cacheAndLoadData()
    {
        lastCheckpointTime = DateTime.UtcNow;
    }
}
