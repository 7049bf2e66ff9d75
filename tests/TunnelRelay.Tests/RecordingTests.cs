using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

public class RecordingTests
{
    [Fact]
    public async Task Relayed_bytes_are_recorded_between_the_right_endpoints()
    {
        using var echo = Net.Echo();
        using var stop = new CancellationTokenSource();
        var recorded = new MemoryStream();
        var pcap = new ConnectionKey(stop.Token, recorded, false);
        _ = pcap.StartAsync();
        ushort port = Net.FreePort();
        using var socks = Net.Start(new Socks5Client(stop.Token, IPAddress.Loopback, port, new Dictionary<ushort, ushort>()), pcap);
        IPEndPoint client;
        using (var stream = await Net.ConnectAsync(port))
        {
            client = (IPEndPoint)stream.Socket.LocalEndPoint;
            await Net.Socks5Async(stream, echo.Port());
            Assert.Equal("ping", await Net.EchoedAsync(stream, "ping"));
        }
        await pcap.StopAsync();
        var server = new IPEndPoint(IPAddress.Loopback, echo.Port());
        Assert.Equal(new[] { (client, server, "ping"), (server, client, "ping") }, Net.ReadPcap(recorded.ToArray()));
    }

    [Fact]
    public async Task Packets_pick_their_ip_version_and_are_dropped_once_the_writer_ends()
    {
        var recorded = new MemoryStream();
        var pcap = new ConnectionKey(default, recorded, true);
        Task running = pcap.StartAsync();
        var mapped = new IPEndPoint(IPAddress.Parse("::ffff:10.0.0.1"), 1000);
        var v4 = new IPEndPoint(IPAddress.Parse("10.0.0.2"), 2000);
        var v6 = new IPEndPoint(IPAddress.Parse("2001:db8::1"), 3000);
        pcap.Add(ConnectionKey.Packet(mapped, v4, 1, 1, Encoding.ASCII.GetBytes("four")));
        pcap.Add(ConnectionKey.Packet(v4, v6, 1, 1, Encoding.ASCII.GetBytes("six")));
        await pcap.StopAsync();
        pcap.Add(ConnectionKey.Packet(v4, v4, 1, 1, Encoding.ASCII.GetBytes("late")));
        await running;
        var packets = Net.ReadPcap(recorded.ToArray());
        Assert.Equal(new[] { "four", "six" }, packets.Select(packet => packet.Payload));
        Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 1000), packets[0].Source);
        Assert.Equal(new IPEndPoint(IPAddress.Parse("::ffff:10.0.0.2"), 2000), packets[1].Source);
    }

    [Fact]
    public async Task Tls_is_decrypted_with_the_programs_ca_and_recorded_in_plaintext()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 serverCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var tlsServer = new TcpListener(IPAddress.Loopback, 0);
        tlsServer.Start();
        _ = Task.Run(async () =>
        {
            using TcpClient accepted = await tlsServer.AcceptTcpClientAsync();
            using var tls = new SslStream(accepted.GetStream());
            await tls.AuthenticateAsServerAsync(serverCertificate);
            await tls.CopyToAsync(tls);
        });
        HandshakeReader.Insecure = true;

        using var stop = new CancellationTokenSource();
        var recorded = new MemoryStream();
        var pcap = new ConnectionKey(stop.Token, recorded, false);
        _ = pcap.StartAsync();
        ushort port = Net.FreePort();
        using var socks = Net.Start(new Socks5Client(stop.Token, IPAddress.Loopback, port, new Dictionary<ushort, ushort>()), pcap, true);
        using X509Certificate2 authority = X509CertificateLoader.LoadCertificate(ResourceLocator.GetCurrent().GetCertificateBytes());
        using (var stream = await Net.ConnectAsync(port))
        {
            await Net.Socks5Async(stream, tlsServer.Port());
            using var tls = new SslStream(stream, false, (sender, certificate, chain, errors) =>
            {
                using var trusted = new X509Chain();
                trusted.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                trusted.ChainPolicy.CustomTrustStore.Add(authority);
                trusted.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return trusted.Build(new X509Certificate2(certificate)) && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
            });
            await tls.AuthenticateAsClientAsync("localhost").WaitAsync(Net.Timeout);
            Assert.Equal("secret", await Net.EchoedAsync(tls, "secret"));
        }
        await pcap.StopAsync();
        tlsServer.Stop();
        Assert.Equal(new[] { "secret", "secret" }, Net.ReadPcap(recorded.ToArray()).Select(packet => packet.Payload));
    }
}
