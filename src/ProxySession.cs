using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net;
using System.Text;
using SharedUtils;
using PacketParser.Packets;

/// <summary>
/// Processes incoming HTTP and forwards traffic
/// </summary>
internal sealed partial class ProxySession : ConnectionBase
{
    readonly IDictionary<ushort, ushort> portmap;

    public ProxySession(CancellationToken ct, IPAddress ip, ushort port, IDictionary<ushort,ushort> _portmap) : base(ct, ip, port) { 
        portmap = _portmap; 
    }

    private static readonly byte[] okResponse = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
   
    protected override async Task HandleClientAsync(TcpClient client, ConnectionKey pcap, ConcurrentDictionary<ConnectionKey, Task> activeConnections, AsyncLogger flowLog, ActionPlanner planner, bool secureFlag, bool isRelay, bool keepAlive, ushort localPort, ushort remotePort)
    {
        using var stream = client.GetStream();
        using var streamReader = new StreamReader(new UnbufferedReadStream(stream));
        string? request_line = string.Empty;
        var headers = new List<string>();
        var taskCompletionSource = new TaskCompletionSource<bool>();

        var cancellationTokenRegistration = CancellationToken.Register(() => taskCompletionSource.SetCanceled());
        try
        {
            var readTask = streamReader.ReadLineAsync();
            if (await Task.WhenAny(readTask, taskCompletionSource.Task) == readTask)
            {
                request_line = readTask.Result;
                while (!CancellationToken.IsCancellationRequested)
                {
                    readTask = streamReader.ReadLineAsync();
                    if (await Task.WhenAny(readTask, taskCompletionSource.Task) != readTask)
                    {
                        break;
                    }
                    var line = readTask.Result;

                    if (string.IsNullOrEmpty(line))
                    {
                        break;
                    }
                    headers.Add(line);
                }
            }
        }
        finally
        {
            cancellationTokenRegistration.Dispose();
        }

        if (TryParseMethod(request_line, out HttpPacket.RequestMethods method))
        {
            if (method == HttpPacket.RequestMethods.CONNECT)
            {
                // treat this as an opaque pipe
                string? host = request_line.Split(' ').Skip(1).FirstOrDefault();
                if (string.IsNullOrEmpty(host))
                {
                    return;
                }
                ushort port = 80;
                string? hostname;
                if (host.Contains(':'))
                {
                    int colon = host.LastIndexOf(':');
                    hostname = host[..colon].Trim('[', ']');
                    ushort.TryParse(host[(colon + 1)..], out port);
                }
                else
                {
                    hostname = host;
                }
                await LogAsync($"Forwarding {client.Client.RemoteEndPoint.ToString()} to {hostname}:{port}", Logger.EventLogEntryType.Information, false);

                ushort mappedPort = port;
                if (portmap.ContainsKey(port))
                {
                    mappedPort = portmap[port];
                }
                await WriteBanner(stream);

                using var tunnel = new HandshakeReader(client, pcap, activeConnections, flowLog, planner, (false, secureFlag), isRelay, keepAlive, ipAddress, mappedPort, port, localPort, remotePort, null);
                tunnel.SetRemoteHost(hostname);
                tunnel.Config = _config;
                await tunnel.RunAsync(CancellationToken);
            }
            else if (_config.Item1 == HandshakeReader.RelayMode.forward || _config.Item1 == HandshakeReader.RelayMode.encrypt)
            {
                taskCompletionSource.TrySetCanceled();

                byte[]? requestBytes = null;
                if (request_line != null)
                {
                    var lines = new List<string> { request_line };
                    lines.AddRange(headers);
                    lines.Add("\r\n");
                    string req = string.Join("\r\n", lines);
                    requestBytes = Encoding.ASCII.GetBytes(req);
                }

                var port = _config.Item3;
                if (portmap.ContainsKey(_config.Item3))
                {
                    port = portmap[_config.Item3];
                }
                using var tunnel = new HandshakeReader(client, pcap, activeConnections, flowLog, planner, (false, secureFlag), isRelay, keepAlive, ipAddress, port, _config.Item3, localPort, remotePort, requestBytes);
                tunnel.SetRemoteHost(_config.Item2);
                tunnel.Config = _config;
                await tunnel.RunAsync(CancellationToken);
            }
            else
            {
                await LogAsync($"Unsupported {method} requested from {EndpointDescription}", Logger.EventLogEntryType.Warning, false);
            }
        }
    }

    private async Task WriteBanner(NetworkStream stream)
    {
        await stream.WriteAsync(okResponse, 0, okResponse.Length, CancellationToken);
        await stream.FlushAsync(CancellationToken);
    }

    /// <summary>
    /// Reads the request line's first word as an HTTP method; false for null, empty or unknown.
    /// </summary>
    internal static bool TryParseMethod(string? requestLine, out HttpPacket.RequestMethods method)
    {
        method = default;
        string? word = requestLine?.Split(' ')[0];
        return Enum.GetNames<HttpPacket.RequestMethods>().Contains(word) && Enum.TryParse(word, out method);
    }
}
