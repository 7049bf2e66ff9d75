using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

/// <summary>
/// One relayed connection: connects to the server, decrypts TLS where asked, copies the bytes both
/// ways and records each chunk as a TCP packet.
/// </summary>
internal sealed class HandshakeReader : IDisposable
{
    internal enum RelayMode
    {
        none,
        forward,
        encrypt,
    }

    /// <summary>
    /// Set by --insecure: servers' certificates are not validated.
    /// </summary>
    internal static bool Insecure;

    private readonly TcpClient client;
    private readonly ConnectionKey pcap;
    private readonly ConcurrentDictionary<ConnectionKey, Task> sessions;
    private readonly AsyncLogger flowLog;
    private readonly ActionPlanner planner;
    private readonly (bool, bool) tls;
    private readonly bool isRelay;
    private readonly bool keepAlive;
    private readonly IPAddress listenerAddress;
    private readonly ushort mappedPort;
    private readonly ushort port;
    private readonly ushort localPort;
    private readonly ushort remotePort;
    private readonly byte[] initialBytes;
    private readonly TcpClient server = new TcpClient();
    private string host;
    private uint clientSequence = 1;
    private uint serverSequence = 1;

    internal IPAddress ipAddressServer;
    internal (RelayMode, string, ushort) Config;
    internal TextWriter MessageLogger;

    public HandshakeReader(TcpClient client, ConnectionKey pcap, ConcurrentDictionary<ConnectionKey, Task> sessions, AsyncLogger flowLog, ActionPlanner planner,
        (bool, bool) tls, bool isRelay, bool keepAlive, IPAddress listenerAddress, ushort mappedPort, ushort port, ushort localPort, ushort remotePort, byte[] initialBytes)
    {
        this.client = client;
        this.pcap = pcap;
        this.sessions = sessions;
        this.flowLog = flowLog;
        this.planner = planner;
        this.tls = tls;
        this.isRelay = isRelay;
        this.keepAlive = keepAlive;
        this.listenerAddress = listenerAddress;
        this.mappedPort = mappedPort;
        this.port = port;
        this.localPort = localPort;
        this.remotePort = remotePort;
        this.initialBytes = initialBytes;
    }

    internal void SetRemoteHost(string host)
    {
        this.host = host;
    }

    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        var clientEndPoint = new IPEndPoint(((IPEndPoint)client.Client.RemoteEndPoint).Address, remotePort);
        await planner.ThrottleAsync(clientEndPoint.Address, host);
        if (ipAddressServer != null)
        {
            server.Client.Bind(new IPEndPoint(ipAddressServer, 0));
        }
        await server.ConnectAsync(host, mappedPort, cancellationToken);
        IPAddress serverAddress = ((IPEndPoint)server.Client.RemoteEndPoint).Address;
        var serverEndPoint = new IPEndPoint(serverAddress.IsIPv4MappedToIPv6 ? serverAddress.MapToIPv4() : serverAddress, port);
        Stream clientStream = client.GetStream();
        Stream serverStream = server.GetStream();
        string protocol = "tcp";
        if (initialBytes != null)
        {
            if (Config.Item1 == RelayMode.encrypt)
            {
                serverStream = await ConnectTlsAsync(serverStream, host, cancellationToken);
                protocol = "tls";
            }
            Record(clientEndPoint, serverEndPoint, initialBytes, initialBytes.Length, true);
            await serverStream.WriteAsync(initialBytes, cancellationToken);
        }
        else if (tls.Item2 && await PeekAsync(cancellationToken) == 0x16)
        {
            var clientTls = new SslStream(clientStream);
            string serverName = host;
            await clientTls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificateSelectionCallback = (sender, name) =>
                {
                    serverName = string.IsNullOrEmpty(name) ? host : name;
                    return ResourceLocator.GetCurrent().GetCertificate(serverName);
                },
            }, cancellationToken);
            clientStream = clientTls;
            serverStream = await ConnectTlsAsync(serverStream, serverName, cancellationToken);
            protocol = "tls";
        }
        else if (Config.Item1 == RelayMode.encrypt)
        {
            serverStream = await ConnectTlsAsync(serverStream, host, cancellationToken);
            protocol = "tls";
        }
        if (flowLog != null)
        {
            await flowLog.LogAsync(clientEndPoint, null, serverEndPoint, null, "connect", protocol, new IPEndPoint(listenerAddress, localPort), null, host);
        }
        await Task.WhenAny(
            CopyAsync(clientStream, serverStream, clientEndPoint, serverEndPoint, true, cancellationToken),
            CopyAsync(serverStream, clientStream, serverEndPoint, clientEndPoint, false, cancellationToken));
    }

    /// <summary>
    /// The client's first byte, left unread; -1 when the client closes, or when the server speaks first.
    /// </summary>
    private async Task<int> PeekAsync(CancellationToken cancellationToken)
    {
        byte[] first = new byte[1];
        Task<int> fromClient = client.Client.ReceiveAsync(first, SocketFlags.Peek, cancellationToken).AsTask();
        Task<int> fromServer = server.Client.ReceiveAsync(new byte[1], SocketFlags.Peek, cancellationToken).AsTask();
        if (await Task.WhenAny(fromClient, fromServer) != fromClient)
        {
            return -1;
        }
        return await fromClient == 0 ? -1 : first[0];
    }

    private static async Task<Stream> ConnectTlsAsync(Stream stream, string serverName, CancellationToken cancellationToken)
    {
        var serverTls = new SslStream(stream);
        await serverTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = serverName,
            RemoteCertificateValidationCallback = Insecure ? (sender, certificate, chain, errors) => true : null,
        }, cancellationToken);
        return serverTls;
    }

    private async Task CopyAsync(Stream from, Stream to, IPEndPoint source, IPEndPoint destination, bool fromClient, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[16384];
        try
        {
            int count;
            while ((count = await from.ReadAsync(buffer, cancellationToken)) > 0)
            {
                Record(source, destination, buffer, count, fromClient);
                await to.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            }
        }
        catch (Exception e) when (e is IOException || e is OperationCanceledException || e is ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Hands one chunk, as a TCP packet, to the pcap writer and every PCAP-over-IP session.
    /// </summary>
    private void Record(IPEndPoint source, IPEndPoint destination, byte[] buffer, int count, bool fromClient)
    {
        byte[] packet;
        lock (this)
        {
            packet = fromClient
                ? ConnectionKey.Packet(source, destination, clientSequence, serverSequence, buffer.AsSpan(0, count))
                : ConnectionKey.Packet(source, destination, serverSequence, clientSequence, buffer.AsSpan(0, count));
            if (fromClient)
            {
                clientSequence += (uint)count;
            }
            else
            {
                serverSequence += (uint)count;
            }
        }
        pcap?.Add(packet);
        foreach (ConnectionKey session in sessions.Keys)
        {
            session.Add(packet);
        }
        MessageLogger?.WriteLine($"{source} -> {destination}: {count} bytes");
    }

    public void Dispose()
    {
        server.Dispose();
    }
}
