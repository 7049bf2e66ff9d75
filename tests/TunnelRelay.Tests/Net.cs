using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Loopback helpers: free ports, an echo server, listeners started as the program starts them, and a
/// pcap reader.
/// </summary>
internal static class Net
{
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    internal static ushort FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Echoes each connection's bytes, after an optional greeting.
    /// </summary>
    internal static TcpListener Echo(byte[] greeting = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            NetworkStream stream = client.GetStream();
                            if (greeting != null)
                            {
                                await stream.WriteAsync(greeting);
                            }
                            await stream.CopyToAsync(stream);
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
        });
        return listener;
    }

    internal static ushort Port(this TcpListener listener) => (ushort)((IPEndPoint)listener.LocalEndpoint).Port;

    internal static T Start<T>(T listener, ConnectionKey pcap = null, bool decrypt = false) where T : ConnectionBase
    {
        _ = listener.StartAsync(pcap, new ConcurrentDictionary<ConnectionKey, Task>(), null, new ActionPlanner(null, null, false, default), decrypt);
        return listener;
    }

    internal static async Task<NetworkStream> ConnectAsync(int port)
    {
        var client = new TcpClient(AddressFamily.InterNetwork);
        await client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout);
        return client.GetStream();
    }

    /// <summary>
    /// Writes the bytes, then reads exactly length bytes back.
    /// </summary>
    internal static async Task<byte[]> ExchangeAsync(Stream stream, byte[] send, int length)
    {
        await stream.WriteAsync(send);
        byte[] reply = new byte[length];
        await stream.ReadExactlyAsync(reply).AsTask().WaitAsync(Timeout);
        return reply;
    }

    internal static async Task<string> EchoedAsync(Stream stream, string text)
    {
        return Encoding.ASCII.GetString(await ExchangeAsync(stream, Encoding.ASCII.GetBytes(text), text.Length));
    }

    /// <summary>
    /// A SOCKS5 connect request, without authentication, to 127.0.0.1 at the port.
    /// </summary>
    internal static async Task Socks5Async(Stream stream, ushort port)
    {
        Assert.Equal(new byte[] { 5, 0 }, await ExchangeAsync(stream, new byte[] { 5, 1, 0 }, 2));
        byte[] reply = await ExchangeAsync(stream, new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port }, 10);
        Assert.Equal(0, reply[1]);
    }

    /// <summary>
    /// The TCP packets of a raw-IP pcap: source, destination and payload.
    /// </summary>
    internal static List<(IPEndPoint Source, IPEndPoint Destination, string Payload)> ReadPcap(byte[] data)
    {
        Assert.Equal(0xa1b2c3d4, BinaryPrimitives.ReadUInt32LittleEndian(data));
        var packets = new List<(IPEndPoint, IPEndPoint, string)>();
        for (int offset = 24; offset < data.Length;)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 8));
            ReadOnlySpan<byte> packet = data.AsSpan(offset + 16, length);
            int ipLength = packet[0] >> 4 == 4 ? 20 : 40;
            int addressLength = ipLength == 20 ? 4 : 16;
            int addressOffset = ipLength == 20 ? 12 : 8;
            ReadOnlySpan<byte> tcp = packet.Slice(ipLength);
            packets.Add((
                new IPEndPoint(new IPAddress(packet.Slice(addressOffset, addressLength)), BinaryPrimitives.ReadUInt16BigEndian(tcp)),
                new IPEndPoint(new IPAddress(packet.Slice(addressOffset + addressLength, addressLength)), BinaryPrimitives.ReadUInt16BigEndian(tcp.Slice(2))),
                Encoding.ASCII.GetString(tcp.Slice(20))));
            offset += 16 + length;
        }
        return packets;
    }
}
