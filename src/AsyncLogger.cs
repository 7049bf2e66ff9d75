using System.Net;
using System.Text;

internal sealed partial class AsyncLogger
{
    /// <summary>
    /// One column: the endpoint, with the proxy endpoint after it when one is given; empty for a
    /// null endpoint.
    /// </summary>
    private static string adn(IPEndPoint endPoint, IPEndPoint proxyEndPoint)
    {
        if (endPoint == null)
        {
            return string.Empty;
        }
        return proxyEndPoint == null ? endPoint.ToString() : endPoint + " " + proxyEndPoint;
    }
}

/// <summary>
/// Writes separated lines to a file, the time first; lines written at once never interleave.
/// </summary>
internal sealed class ConcurrentLogWriter : TextWriter
{
    private readonly StreamWriter writer;
    private readonly char separator;
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    internal ConcurrentLogWriter(string path, char separator)
    {
        writer = new StreamWriter(path);
        this.separator = separator;
    }

    public override Encoding Encoding => writer.Encoding;

    internal async Task LogAsync(string[] fields)
    {
        await gate.WaitAsync();
        try
        {
            await writer.WriteLineAsync(DateTime.UtcNow.ToString("o") + separator + string.Join(separator, fields));
        }
        finally
        {
            gate.Release();
        }
    }

    public override async Task FlushAsync()
    {
        await gate.WaitAsync();
        try
        {
            await writer.FlushAsync();
        }
        finally
        {
            gate.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            gate.Wait();
            try
            {
                writer.Dispose();
            }
            finally
            {
                gate.Release();
            }
        }
        base.Dispose(disposing);
    }
}
