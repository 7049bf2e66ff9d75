/// <summary>
/// Knows the pcap file that is written, and tells its size for the status line.
/// </summary>
internal sealed class CacheModel
{
    private readonly string path;

    internal CacheModel(string path)
    {
        this.path = path;
    }

    internal Task<CacheItem> GetItemAsync(Guid sessionId)
    {
        long size = path != null && File.Exists(path) ? new FileInfo(path).Length : 0;
        return Task.FromResult(new CacheItem { SessionId = sessionId, Size = size, Time = DateTime.UtcNow });
    }

    internal sealed class CacheItem
    {
        public Guid SessionId;
        public long Size;
        public DateTime Time;
    }
}
