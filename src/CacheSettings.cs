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
}
