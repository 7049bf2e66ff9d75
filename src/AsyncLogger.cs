using System.Net;
using System.Text;

internal sealed partial class AsyncLogger : IDisposable
{
    private readonly ConcurrentLogWriter logWriter;

    internal AsyncLogger(string path, bool writeHeader = false, char separator = '\t')
    {
        logWriter = new ConcurrentLogWriter(path, separator);
        if (writeHeader)
        {
            // Writes the header row synchronously during construction, so it lands before any
            // entry logged afterwards. The first header, "Timestamp", is skipped.
            logWriter.LogAsync(Headers.AsSpan(1).ToArray()).Wait();
        }
    }

    public static readonly string[] Headers = new string[] { "Timestamp", "Client Address", "Client Port", "Server Address", "Server Port", "Protocol", "Info" };
    public void Dispose()
    {
        // Failures while disposing the writer are swallowed, so Dispose never throws.
        try
        {
            logWriter.Dispose();
        }
        catch
        {
        }
    }

    internal async Task FlushAsync()
    {
        await logWriter.FlushAsync();
    }

    internal async Task LogAsync(IPEndPoint sourceEndPoint, IPEndPoint sourceProxyEndPoint, IPEndPoint destinationEndPoint, IPEndPoint destinationProxyEndPoint, string eventName, string protocol, IPEndPoint relayEndPoint, IPEndPoint relayProxyEndPoint, string detail)
    {
        // A null detail becomes empty so that the column count stays fixed.
        if (detail == null)
        {
            detail = string.Empty;
        }
        await logWriter.LogAsync(new string[] { FormatEndPoints(sourceEndPoint, sourceProxyEndPoint), FormatEndPoints(destinationEndPoint, destinationProxyEndPoint), eventName, protocol?.ToLower(), FormatEndPoints(relayEndPoint, relayProxyEndPoint), detail });
    }

    /// <summary>
    /// One column: the endpoint, with the proxy endpoint after it when one is given; empty for a
    /// null endpoint.
    /// </summary>
    private static string FormatEndPoints(IPEndPoint endPoint, IPEndPoint proxyEndPoint)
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
