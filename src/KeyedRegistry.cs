using System.Collections.Generic;

internal sealed class KeyedRegistry
{
    private Dictionary<ChunkSource, ChunkCache> entries;
    private object dictLock = new();
}

internal sealed class ChunkSource
{
}

internal sealed class ChunkCache
{
}
