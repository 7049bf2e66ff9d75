using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

public class StartTests
{
    private static Process Run(string directory, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(TunnelRelay).Assembly.Location);
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        return Process.Start(start);
    }

    private static async Task<NetworkStream> ConnectWhenReadyAsync(int port)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return await Net.ConnectAsync(port);
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(200);
            }
        }
    }

    [Fact]
    public async Task Options_are_listed_and_a_malformed_value_is_refused()
    {
        using Process help = Run(Path.GetTempPath(), "-h");
        string listed = await help.StandardOutput.ReadToEndAsync();
        await help.WaitForExitAsync().WaitAsync(Net.Timeout);
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("--socks", listed.Split('\n').Select(line => line.Trim()));
        Assert.Contains("-w", listed.Split('\n').Select(line => line.Trim()));

        using Process wrong = Run(Path.GetTempPath(), "--socks", "x");
        string said = await wrong.StandardError.ReadToEndAsync();
        await wrong.WaitForExitAsync().WaitAsync(Net.Timeout);
        Assert.Equal(1, wrong.ExitCode);
        Assert.Contains("--socks", said);
    }

    [Fact]
    public async Task A_relayed_connection_reaches_pcap_over_ip_the_pcap_file_and_the_flow_log()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        ushort socksPort = Net.FreePort(), pcapOverIpPort = Net.FreePort();
        using Process program = Run(directory, "--socks", socksPort.ToString(), "--pcapoverip", pcapOverIpPort.ToString(), "-w", "out.pcap", "-f", "flows.log");
        _ = program.StandardOutput.ReadToEndAsync();
        _ = program.StandardError.ReadToEndAsync();
        try
        {
            await RelayAndStopAsync(program, directory, socksPort, pcapOverIpPort);
        }
        finally
        {
            if (!program.HasExited)
            {
                program.Kill();
            }
        }
    }

    private static async Task RelayAndStopAsync(Process program, string directory, ushort socksPort, ushort pcapOverIpPort)
    {
        using var echo = Net.Echo();

        using NetworkStream peer = await ConnectWhenReadyAsync(pcapOverIpPort);
        byte[] header = new byte[24];
        await peer.ReadExactlyAsync(header).AsTask().WaitAsync(Net.Timeout);
        await Task.Delay(500);
        using (NetworkStream stream = await ConnectWhenReadyAsync(socksPort))
        {
            await Net.Socks5Async(stream, echo.Port());
            Assert.Equal("through-the-process", await Net.EchoedAsync(stream, "through-the-process"));
        }
        var streamed = new MemoryStream();
        streamed.Write(header);
        byte[] buffer = new byte[4096];
        while (Net.ReadPcap(streamed.ToArray()).Count < 2)
        {
            int count = await peer.ReadAsync(buffer).AsTask().WaitAsync(Net.Timeout);
            Assert.NotEqual(0, count);
            streamed.Write(buffer, 0, count);
        }

        Process.Start("kill", $"-TERM {program.Id}").WaitForExit();
        await program.WaitForExitAsync().WaitAsync(Net.Timeout);
        Assert.Equal(0, program.ExitCode);
        Assert.All(Net.ReadPcap(streamed.ToArray()), packet => Assert.Equal("through-the-process", packet.Payload));
        Assert.Equal(Net.ReadPcap(streamed.ToArray()), Net.ReadPcap(File.ReadAllBytes(Path.Combine(directory, "out.pcap"))));
        string[] flows = File.ReadAllLines(Path.Combine(directory, "flows.log"));
        Assert.Equal(2, flows.Length);
        Assert.Contains($"127.0.0.1:{echo.Port()}\tconnect\ttcp", flows[1]);
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task Web_server_hands_out_the_ca_and_redirects_the_rest()
    {
        ushort port = Net.FreePort();
        var host = new HttpListenerHost(port);
        using var stop = new CancellationTokenSource();
        Task serving = host.StartAsync(stop.Token);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        byte[] certificate = await http.GetByteArrayAsync($"http://127.0.0.1:{port}/ca.cer");
        Assert.Equal(ResourceLocator.GetCurrent().GetCertificateBytes(), certificate);
        using X509Certificate2 authority = X509CertificateLoader.LoadCertificate(certificate);
        Assert.True(authority.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        using HttpResponseMessage other = await http.GetAsync($"http://127.0.0.1:{port}/other");
        Assert.Equal(HttpStatusCode.Redirect, other.StatusCode);
        Assert.EndsWith("/ca.cer", other.Headers.Location.ToString());
        stop.Cancel();
        await serving.WaitAsync(Net.Timeout);
    }

    [Fact]
    public async Task Status_share_is_the_newest_size_of_each_session_over_the_maximum()
    {
        string path = Path.GetTempFileName();
        var model = new CacheModel(path);
        var session = Guid.NewGuid();
        double before = CacheSettings.GetInstance().GetUsage();
        File.WriteAllBytes(path, new byte[1000]);
        CacheSettings.GetInstance().Add(await model.GetItemAsync(session));
        File.WriteAllBytes(path, new byte[3000]);
        CacheSettings.GetInstance().Add(await model.GetItemAsync(session));
        File.Delete(path);
        Assert.Equal(3000 / 10737418240.0, CacheSettings.GetInstance().GetUsage() - before, 12);
    }
}
