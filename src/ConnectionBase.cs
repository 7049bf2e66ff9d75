using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SharedUtils;

/// <summary>
/// Starts a listener: accepts until the token is cancelled and hands each client to the listener's
/// handler, with the pcap writer, the PCAP-over-IP sessions, the flow log and the planner.
/// </summary>
internal interface IPacketProcessor
{
    Task StartAsync(ConnectionKey pcap, ConcurrentDictionary<ConnectionKey, Task> sessions, AsyncLogger flowLog, ActionPlanner planner, bool decrypt);
}

/// <summary>
/// Base of the listeners: binds to an address and port and runs each client through HandleClientAsync.
/// </summary>
internal abstract class ConnectionBase : IPacketProcessor, IDisposable
{
    protected readonly IPAddress ipAddress;
    private readonly ushort port;
    private TcpListener listener;

    /// <summary>
    /// What a plain (non-CONNECT) HTTP request is done with: forwarded as it is, or over TLS, to that
    /// host and port.
    /// </summary>
    internal (HandshakeReader.RelayMode, string, ushort) _config;

    /// <summary>
    /// Where each relayed chunk is told, or null.
    /// </summary>
    internal TextWriter MessageLogger;

    protected ConnectionBase(CancellationToken cancellationToken, IPAddress ipAddress, ushort port)
    {
        CancellationToken = cancellationToken;
        this.ipAddress = ipAddress;
        this.port = port;
    }

    protected CancellationToken CancellationToken { get; }

    protected string EndpointDescription => new IPEndPoint(ipAddress, port).ToString();

    protected Task LogAsync(string message, Logger.EventLogEntryType type, bool flag)
    {
        return Logger.LogAsync(message, type, flag);
    }

    protected abstract Task HandleClientAsync(TcpClient client, ConnectionKey pcap, ConcurrentDictionary<ConnectionKey, Task> sessions,
        AsyncLogger flowLog, ActionPlanner planner, bool decrypt, bool isRelay, bool keepAlive, ushort localPort, ushort remotePort);

    public async Task StartAsync(ConnectionKey pcap, ConcurrentDictionary<ConnectionKey, Task> sessions, AsyncLogger flowLog, ActionPlanner planner, bool decrypt)
    {
        listener = new TcpListener(ipAddress, port);
        listener.Start();
        await LogAsync($"{GetType().Name} listening on {EndpointDescription}", Logger.EventLogEntryType.Information, false);
        while (!CancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(CancellationToken);
            }
            catch (Exception) when (CancellationToken.IsCancellationRequested)
            {
                break;
            }
            _ = ServeAsync(client, pcap, sessions, flowLog, planner, decrypt);
        }
        listener.Stop();
    }

    private async Task ServeAsync(TcpClient client, ConnectionKey pcap, ConcurrentDictionary<ConnectionKey, Task> sessions, AsyncLogger flowLog, ActionPlanner planner, bool decrypt)
    {
        using (client)
        {
            try
            {
                ushort clientPort = (ushort)((IPEndPoint)client.Client.RemoteEndPoint).Port;
                await HandleClientAsync(client, pcap, sessions, flowLog, planner, decrypt, false, false, port, clientPort);
            }
            catch (Exception e)
            {
                await LogAsync($"{EndpointDescription}: {e.GetType().Name}: {e.Message}", Logger.EventLogEntryType.Warning, false);
            }
        }
    }

    public void Dispose()
    {
        listener?.Stop();
    }
}

/// <summary>
/// Hands a reader one byte a read, so a StreamReader over it takes nothing past the lines it returns:
/// what the client sent after them stays in the socket for the relay.
/// </summary>
internal sealed class UnbufferedReadStream(Stream stream) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, Math.Min(count, 1));
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => stream.ReadAsync(buffer[..Math.Min(buffer.Length, 1)], cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
