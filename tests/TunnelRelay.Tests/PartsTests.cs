using System.Net;
using System.Security.Cryptography;
using System.Text;

public class PartsTests
{
    [Fact]
    public void Key_derivation_is_pbkdf2_with_hmac_sha1()
    {
        byte[] password = Encoding.UTF8.GetBytes("password");
        byte[] salt = Encoding.UTF8.GetBytes("salty salt");
        foreach (int length in new[] { 40, 50 })
        {
            Assert.Equal(Rfc2898DeriveBytes.Pbkdf2(password, salt, 3, HashAlgorithmName.SHA1, length), new CounterKeyDerivation(password, salt, 3).GetBytes(length));
        }
        Assert.Throws<ArgumentNullException>(() => new CounterKeyDerivation(null, salt, 1));
        Assert.Throws<ArgumentNullException>(() => new CounterKeyDerivation(password, null, 1));
        Assert.Throws<ArgumentException>(() => new CounterKeyDerivation(password, salt, 0));
    }

    [Fact]
    public async Task Flow_log_rows_line_up_with_the_header()
    {
        string path = Path.GetTempFileName();
        var client = new IPEndPoint(IPAddress.Loopback, 5000);
        var server = new IPEndPoint(IPAddress.Loopback, 443);
        using (var log = new AsyncLogger(path, true))
        {
            await log.LogAsync(client, null, server, null, "connect", "TLS", server, client, "example.com");
            await log.LogAsync(null, null, server, null, "connect", "tcp", server, null, null);
        }
        string[][] rows = File.ReadAllLines(path).Select(line => line.Split('\t')).ToArray();
        File.Delete(path);
        Assert.Equal(3, rows.Length);
        Assert.Equal(AsyncLogger.Headers.Skip(1), rows[0].Skip(1));
        Assert.All(rows, row => Assert.True(DateTime.TryParse(row[0], out _)));
        Assert.Equal(new[] { "127.0.0.1:5000", "127.0.0.1:443", "connect", "tls", "127.0.0.1:443 127.0.0.1:5000", "example.com" }, rows[1].Skip(1));
        Assert.Equal(new[] { "", "127.0.0.1:443", "connect", "tcp", "127.0.0.1:443", "" }, rows[2].Skip(1));
    }

    [Fact]
    public async Task Rate_limit_reports_each_client_and_host_once()
    {
        var planner = new ActionPlanner(null, null, false, default);
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            planner.RateLimit = (0, TimeSpan.FromMinutes(1));
            await planner.ThrottleAsync(IPAddress.Loopback, "off.test");
            planner.RateLimit = (2, TimeSpan.FromMinutes(1));
            await planner.ThrottleAsync(IPAddress.Loopback, "off.test");
            Assert.DoesNotContain("off.test", output.ToString());
            await planner.ThrottleAsync(IPAddress.Loopback, "one.test");
            await planner.ThrottleAsync(IPAddress.Loopback, "two.test");
            Assert.DoesNotContain("one.test", output.ToString());
            await planner.ThrottleAsync(IPAddress.Loopback, "one.test");
            await planner.ThrottleAsync(IPAddress.Loopback, "one.test");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Single(output.ToString().Split('\n'), line => line.Contains("one.test"));
        Assert.DoesNotContain("two.test", output.ToString());
    }
}
