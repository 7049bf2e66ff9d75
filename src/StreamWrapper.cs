using System;

internal sealed partial class StreamWrapper : ICipherTransform, IDisposable
{
    private readonly ConfigProvider config;
    private readonly bool LeaveOpen;
    private readonly bool Shared;
    private readonly int BufferSize;
    private readonly int BlockSize;
    private StreamWrapper.WrapperState? wrapperState;
    private bool IsSynchronous = false;
    private readonly object IsAliveLock = new();

    public StreamWrapper(bool leaveOpen, ConfigProvider config, bool shared = false)
    {
        LeaveOpen = leaveOpen;
        this.config = config;
        Shared = shared;
        int size = config.GetSettings().GetSize();
        BufferSize = ComputeBufferSize(size, leaveOpen);
        BlockSize = ComputeBlockSize(size, leaveOpen);
    }

    public void Dispose()
    {
        if (!LeaveOpen && wrapperState is { isOwned: true, innerStream: IDisposable disposable })
        {
            disposable.Dispose();
            wrapperState = null;
        }
    }

    private sealed class WrapperState
    {
        public bool isOwned;
        public ICipherTransform innerStream;
    }

    private static int ComputeBufferSize(int size, bool leaveOpen)
    {
        return size;
    }

    private static int ComputeBlockSize(int size, bool leaveOpen)
    {
        return Math.Min(size, 16);
    }
}

internal interface ICipherTransform
{
}

internal sealed class ConfigProvider
{
    private readonly int size;

    internal ConfigProvider(int size)
    {
        this.size = size;
    }

    internal ConfigProvider GetSettings()
    {
        return this;
    }

    internal int GetSize()
    {
        return size;
    }
}
