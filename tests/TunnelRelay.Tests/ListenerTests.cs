using System.Net;
using System.Text;

public class ListenerTests
{
    [Fact]
    public async Task Socks_4_4a_and_5_relay_to_the_server()
    {
        using var echo = Net.Echo();
        using var stop = new CancellationTokenSource();
        ushort port = Net.FreePort();
        using var socks = Net.Start(new Socks5Client(stop.Token, IPAddress.Loopback, port, new Dictionary<ushort, ushort>()));
        byte high = (byte)(echo.Port() >> 8), low = (byte)echo.Port();

        using (var stream = await Net.ConnectAsync(port))
        {
            Assert.Equal(0x5a, (await Net.ExchangeAsync(stream, new byte[] { 4, 1, high, low, 127, 0, 0, 1, (byte)'u', 0 }, 8))[1]);
            Assert.Equal("socks4", await Net.EchoedAsync(stream, "socks4"));
        }
        using (var stream = await Net.ConnectAsync(port))
        {
            byte[] request = new byte[] { 4, 1, high, low, 0, 0, 0, 1, 0 }.Concat(Encoding.ASCII.GetBytes("127.0.0.1\0")).ToArray();
            Assert.Equal(0x5a, (await Net.ExchangeAsync(stream, request, 8))[1]);
            Assert.Equal("socks4a", await Net.EchoedAsync(stream, "socks4a"));
        }
        using (var stream = await Net.ConnectAsync(port))
        {
            await Net.Socks5Async(stream, echo.Port());
            Assert.Equal("socks5", await Net.EchoedAsync(stream, "socks5"));
        }
        using (var stream = await Net.ConnectAsync(port))
        {
            Assert.Equal(new byte[] { 5, 2 }, await Net.ExchangeAsync(stream, new byte[] { 5, 1, 2 }, 2));
            Assert.Equal(new byte[] { 1, 0 }, await Net.ExchangeAsync(stream, new byte[] { 1, 1, (byte)'u', 1, (byte)'p' }, 2));
            byte[] request = new byte[] { 5, 1, 0, 3, 9 }.Concat(Encoding.ASCII.GetBytes("127.0.0.1")).Concat(new[] { high, low }).ToArray();
            Assert.Equal(0, (await Net.ExchangeAsync(stream, request, request.Length))[1]);
            Assert.Equal("password", await Net.EchoedAsync(stream, "password"));
        }
        // A wrong version, or a client that stops sending part way, is let go.
        foreach (byte[] unfinished in new[] { new byte[] { 6 }, new byte[0], new byte[] { 4, 1, high }, new byte[] { 4, 1, high, low, 127, 0, 0, 1, (byte)'u' }, new byte[] { 5, 1, 0 } })
        {
            using var stream = await Net.ConnectAsync(port);
            await stream.WriteAsync(unfinished);
            stream.Socket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            while (await stream.ReadAsync(new byte[8]).AsTask().WaitAsync(Net.Timeout) > 0)
            {
            }
        }
    }

    [Fact]
    public async Task Port_map_connects_at_the_mapped_port()
    {
        using var echo = Net.Echo();
        using var stop = new CancellationTokenSource();
        ushort port = Net.FreePort(), asked = Net.FreePort();
        using var socks = Net.Start(new Socks5Client(stop.Token, IPAddress.Loopback, port, new Dictionary<ushort, ushort> { [asked] = echo.Port() }));
        using var stream = await Net.ConnectAsync(port);
        await Net.Socks5Async(stream, asked);
        Assert.Equal("mapped", await Net.EchoedAsync(stream, "mapped"));
    }

    [Fact]
    public async Task Http_connect_tunnels_and_plain_requests_are_forwarded()
    {
        using var echo = Net.Echo();
        using var stop = new CancellationTokenSource();
        ushort port = Net.FreePort();
        using var proxy = new ProxySession(stop.Token, IPAddress.Loopback, port, new Dictionary<ushort, ushort>());
        proxy._config = (HandshakeReader.RelayMode.forward, "127.0.0.1", echo.Port());
        Net.Start(proxy);

        using (var stream = await Net.ConnectAsync(port))
        {
            string established = "HTTP/1.1 200 Connection established\r\n\r\n";
            byte[] connect = Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{echo.Port()} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            Assert.Equal(established, Encoding.ASCII.GetString(await Net.ExchangeAsync(stream, connect, established.Length)));
            Assert.Equal("tunnel", await Net.EchoedAsync(stream, "tunnel"));
        }
        using (var stream = await Net.ConnectAsync(port))
        {
            string request = "POST /page HTTP/1.1\r\nHost: example.test\r\nContent-Length: 4\r\n\r\nbody";
            Assert.Equal(request, await Net.EchoedAsync(stream, request));
        }
    }

    [Fact]
    public async Task First_line_relay_connects_to_the_announced_destination()
    {
        using var echo = Net.Echo(Encoding.ASCII.GetBytes("hi"));
        using var stop = new CancellationTokenSource();
        ushort port = Net.FreePort();
        using var relay = Net.Start(new PortRelay(stop.Token, IPAddress.Loopback, port, new Dictionary<ushort, ushort>()), null, true);

        using (var stream = await Net.ConnectAsync(port))
        {
            Assert.Equal("hirelayed", Encoding.ASCII.GetString(await Net.ExchangeAsync(stream, Encoding.ASCII.GetBytes($"IP 10.1.2.3 127.0.0.1 4000 {echo.Port()}\nrelayed"), 9)));
        }
        foreach (string line in new[] { $"TCP 10.1.2.3 127.0.0.1 4000 {echo.Port()}\n", "not a line\n" })
        {
            using var stream = await Net.ConnectAsync(port);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(line));
            Assert.Equal(0, await stream.ReadAsync(new byte[8]).AsTask().WaitAsync(Net.Timeout));
        }
    }

    [Fact]
    public void Request_lines_and_first_lines_are_parsed_strictly()
    {
        Assert.True(ProxySession.TryParseMethod("CONNECT host:443 HTTP/1.1", out var method));
        Assert.Equal(PacketParser.Packets.HttpPacket.RequestMethods.CONNECT, method);
        Assert.False(ProxySession.TryParseMethod(null, out _));
        Assert.False(ProxySession.TryParseMethod("", out _));
        Assert.False(ProxySession.TryParseMethod("5 / HTTP/1.1", out _));
        Assert.False(ProxySession.TryParseMethod("get / HTTP/1.1", out _));

        Assert.True(PortRelay.HandleTCPParams("IP 10.0.0.1 ::1 1 65535", out string proto, out IPAddress source, out IPAddress destination, out ushort sourcePort, out ushort destinationPort));
        Assert.Equal(("IP", IPAddress.Parse("10.0.0.1"), IPAddress.IPv6Loopback, (ushort)1, (ushort)65535), (proto, source, destination, sourcePort, destinationPort));
        Assert.False(PortRelay.HandleTCPParams(null, out _, out _, out _, out _, out _));
        Assert.False(PortRelay.HandleTCPParams("IP 10.0.0.1 10.0.0.2 1", out _, out _, out _, out _, out _));
        Assert.False(PortRelay.HandleTCPParams("IP 10.0.0.1  10.0.0.2 1 2", out _, out _, out _, out _, out _));
        Assert.False(PortRelay.HandleTCPParams("IP 10.0.0.1 host 1 2", out _, out _, out _, out _, out _));
        Assert.False(PortRelay.HandleTCPParams("IP 10.0.0.1 10.0.0.2 1 65536", out _, out _, out _, out _, out _));
    }
}
