using System.Net;
using SharedUtils;

internal sealed class HttpListenerHost
{
    private readonly HttpListener listener;
    private readonly byte[] certificateBytes;

    internal HttpListenerHost(ushort port)
    {
        listener = new HttpListener();
        listener.Prefixes.Add(@"http://*:" + port.ToString() + "/");

        certificateBytes = ResourceLocator.GetCurrent().GetCertificateBytes();
        listener.Start();
    }


    /// <summary>
    /// Async Cancellable HTTP listener
    /// </summary>
    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var prefix in listener.Prefixes)
        {
            await Logger.LogAsync(@"Started web server on " + prefix, Logger.EventLogEntryType.Information, false);
        }

        var requestTasks = new HashSet<Task> { listener.GetContextAsync() };
        // Closing the listener on cancellation ends the wait for a request and releases the port.
        using var registration = cancellationToken.Register(listener.Close);

        while (requestTasks.Count > 0 && listener.IsListening && !cancellationToken.IsCancellationRequested)
        {
            var completedTask = await Task.WhenAny(requestTasks);
            requestTasks.Remove(completedTask);

            if (completedTask is not Task<HttpListenerContext> contextTask)
            {
                continue;
            }
            if (listener.IsListening && !cancellationToken.IsCancellationRequested)
            {
                requestTasks.Add(listener.GetContextAsync());
            }

            var requestHandler = Task.Run(async () =>
            {
                try
                {
                    var requestContext = contextTask.Result;
                    try
                    {
                        if (requestContext.Request.RawUrl.EndsWith("/ca.cer", StringComparison.InvariantCultureIgnoreCase) || requestContext.Request.RawUrl.EndsWith("/PolarProxy.cer", StringComparison.InvariantCultureIgnoreCase) || requestContext.Request.RawUrl.EndsWith("/PolarProxy.pem", StringComparison.InvariantCultureIgnoreCase))
                        {
                            requestContext.Response.ContentType = "application/pkix-cert";

                            if (requestContext.Request.RawUrl.Contains("download", StringComparison.InvariantCultureIgnoreCase))
                            {
                                requestContext.Response.AddHeader("Content-Disposition", "attachement");
                            }

                            await requestContext.Response.OutputStream.WriteAsync(certificateBytes, cancellationToken);
                            await requestContext.Response.OutputStream.FlushAsync(cancellationToken);

                            if (!cancellationToken.IsCancellationRequested)
                            {
                                await Logger.LogAsync(@"Sent CA to client: " + requestContext.Request.RemoteEndPoint.Address?.ToString(), Logger.EventLogEntryType.Information, false);
                            }
                        }
                        else
                        {
                            // redirect all other requests to the main CA HTTP file...
                            requestContext.Response.Redirect(@"./ca.cer");
                        }
                    }
                    finally
                    {
                        requestContext.Response.Close();
                    }
                }
                catch
                {
                    // Ignore errors which can be caused by cancellation being requested....
                }

            }, cancellationToken);
            requestTasks.Add(requestHandler);
        }
    }
}
