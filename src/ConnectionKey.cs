using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

/// <summary>
/// A pcap writer on a stream: the classic pcap file header (link type raw IP), then each packet handed
/// to it, in order, until StopAsync() or the token ends it or the stream fails.
/// </summary>
internal sealed class ConnectionKey
{
    private const int LinkTypeRaw = 101;
    private readonly Channel<byte[]> records = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Stream stream;
    private readonly bool flushEachPacket;
    private Task running;

    public ConnectionKey(CancellationToken cancellationToken, Stream stream, bool flushEachPacket)
    {
        this.stream = stream;
        this.flushEachPacket = flushEachPacket;
        cancellationToken.Register(() => records.Writer.TryComplete());
    }

    /// <summary>
    /// Runs the writer; the task ends once it has stopped and closed the stream.
    /// </summary>
    public Task StartAsync()
    {
        return running ??= RunAsync();
    }

    /// <summary>
    /// Ends the writer, after the packets handed to it so far, and closes the stream.
    /// </summary>
    public async Task StopAsync()
    {
        records.Writer.TryComplete();
        if (running != null)
        {
            await running;
        }
        await stream.DisposeAsync();
    }

    /// <summary>
    /// Hands one IP packet to the writer; once it has ended, the packet is dropped.
    /// </summary>
    public void Add(byte[] packet)
    {
        byte[] record = new byte[16 + packet.Length];
        long microseconds = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10;
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(0), (uint)(microseconds / 1000000));
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(4), (uint)(microseconds % 1000000));
        BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(8), packet.Length);
        BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(12), packet.Length);
        packet.CopyTo(record, 16);
        records.Writer.TryWrite(record);
    }

    private async Task RunAsync()
    {
        try
        {
            byte[] header = new byte[24];
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0), 0xa1b2c3d4);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 2);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), 4);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 65535);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), LinkTypeRaw);
            await stream.WriteAsync(header);
            await stream.FlushAsync();
            if (stream is NetworkStream)
            {
                _ = WatchAsync();
            }
            await foreach (byte[] record in records.Reader.ReadAllAsync())
            {
                await stream.WriteAsync(record);
                if (flushEachPacket)
                {
                    await stream.FlushAsync();
                }
            }
            await stream.FlushAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            records.Writer.TryComplete();
            await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// A PCAP-over-IP peer sends nothing; the end of its stream means it is gone.
    /// </summary>
    private async Task WatchAsync()
    {
        try
        {
            byte[] buffer = new byte[256];
            while (await stream.ReadAsync(buffer) > 0)
            {
            }
        }
        catch (Exception)
        {
        }
        records.Writer.TryComplete();
    }

    /// <summary>
    /// Builds one TCP packet with its IP header: IPv4 where both endpoints are IPv4 (IPv4-mapped
    /// included), else IPv6.
    /// </summary>
    public static byte[] Packet(IPEndPoint source, IPEndPoint destination, uint sequence, uint acknowledgement, ReadOnlySpan<byte> payload)
    {
        IPAddress from = source.Address, to = destination.Address;
        bool v4 = (from.AddressFamily == AddressFamily.InterNetwork || from.IsIPv4MappedToIPv6)
            && (to.AddressFamily == AddressFamily.InterNetwork || to.IsIPv4MappedToIPv6);
        int ipLength = v4 ? 20 : 40;
        byte[] packet = new byte[ipLength + 20 + payload.Length];
        Span<byte> ip = packet.AsSpan(0, ipLength);
        if (v4)
        {
            ip[0] = 0x45;
            BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(2), (ushort)packet.Length);
            ip[8] = 64;
            ip[9] = 6;
            from.MapToIPv4().TryWriteBytes(ip.Slice(12), out _);
            to.MapToIPv4().TryWriteBytes(ip.Slice(16), out _);
            BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(10), Checksum(ip));
        }
        else
        {
            ip[0] = 0x60;
            BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(4), (ushort)(20 + payload.Length));
            ip[6] = 6;
            ip[7] = 64;
            from.MapToIPv6().TryWriteBytes(ip.Slice(8), out _);
            to.MapToIPv6().TryWriteBytes(ip.Slice(24), out _);
        }
        Span<byte> tcp = packet.AsSpan(ipLength);
        BinaryPrimitives.WriteUInt16BigEndian(tcp, (ushort)source.Port);
        BinaryPrimitives.WriteUInt16BigEndian(tcp.Slice(2), (ushort)destination.Port);
        BinaryPrimitives.WriteUInt32BigEndian(tcp.Slice(4), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(tcp.Slice(8), acknowledgement);
        tcp[12] = 0x50;
        tcp[13] = 0x18;
        BinaryPrimitives.WriteUInt16BigEndian(tcp.Slice(14), 65535);
        payload.CopyTo(tcp.Slice(20));
        return packet;
    }

    private static ushort Checksum(ReadOnlySpan<byte> header)
    {
        uint sum = 0;
        for (int index = 0; index < header.Length; index += 2)
        {
            sum += BinaryPrimitives.ReadUInt16BigEndian(header.Slice(index));
        }
        while (sum > 0xffff)
        {
            sum = (sum & 0xffff) + (sum >> 16);
        }
        return (ushort)~sum;
    }
}
