using SharedUtils;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Diagnostics;
using System.Data;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class TunnelRelay
{
    #region parameters
    static int statusIntervalSeconds = 60;

    internal enum CommandOption
    {
        cacert_depricated = 99,
        flowlog = 'f',
        help = 'h',
        outputdir = 'o',
        proxy = 'p',
        verbose = 'v',
        write = 'w',
        export = 'x',
        allownontls,
        autoflush,
        bypass,
        bypassexact,
        bypassonfail,
        cacert,
        certhttp,
        clientcert,
        cloneserials,
        cn,
        connect,
        haproxy,
        helphtml,
        httpconnect,
        insecure,
        key,
        leafcert,
        mss,
        nontls,
        nosni,
        pcapoverip,
        pcapoveripconnect,
        redirect,
        servercert,
        socks,
        timeout,
        terminate,
        writeall,
    }
    #endregion

    private sealed partial class AcceptCancelState
    {
        public TaskCompletionSource<bool> StopSignal;
    }

    private sealed class ForwarderState
    {
        public IPacketProcessor Peer;
    }

    private sealed class BroadcastState
    {
        public AsyncLogger Primary;
        public RelayContext RelayContext;

        /// <summary>
        /// Each shutdown step has its own catch, so a failure closing the relay or the logger does
        /// not stop the remaining sessions from being closed.
        /// </summary>
        public async void CloseAll()
        {
            try
            {
                await this.RelayContext.Relay.StopAsync();
            }
            catch
            {
            }
            try
            {
                if (this.Primary != null)
                    await this.Primary.FlushAsync();
            }
            catch
            {
            }
            try
            {
                foreach (var session in this.RelayContext.Sessions.Keys)
                {
                    await session.StopAsync();
                }
            }
            catch
            {
            }
        }
    }

    private sealed class StatusReporter
    {
        public Random RandomSource;
        public BroadcastState Broadcaster;

        public async void Report()
        {
            double usage;
            string message;
            // The cache model is refreshed on about one report in five, and only once the ready
            // task has completed, so Result does not block.
            if (this.Broadcaster.RelayContext.ReadyTask != null && this.Broadcaster.RelayContext.ReadyTask.IsCompleted && this.RandomSource.NextDouble() < 0.2)
            {
                var model = await this.Broadcaster.RelayContext.ReadyTask.Result.GetItemAsync(this.Broadcaster.RelayContext.SessionId);
                CacheSettings.GetInstance().Add(model);
            }
            usage = CacheSettings.GetInstance().GetUsage();
            message = usage.ToString(Strings.bnw(-357265513)) + Strings.bnw(-357265508);
            // Usage of 1.0 or more is logged as an error, above 0.75 as a warning, and anything
            // lower as information.
            if (usage >= 1.0D)
                Logger.Log(message, Logger.EventLogEntryType.Error, false);
            else if (usage > 0.75)
                Logger.Log(message, Logger.EventLogEntryType.Warning, false);
            else
                Logger.Log(message, Logger.EventLogEntryType.Information, false);
        }
    }

    /// <summary>
    /// Waits first and then runs the callback, so the first call comes one interval after start.
    /// Cancellation ends the loop quietly, because the exception from Task.Delay is swallowed.
    /// </summary>
    private static async Task PeriodicInvoker(TimeSpan interval, CancellationToken token, Action callback)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(interval, token);
                if (!token.IsCancellationRequested)
                    callback();
            }
        }
        catch
        {
        }
    }

    private sealed class RelayContext
    {
        public SecureString Secret;
        public CancellationTokenSource Cancellation;
        public (string, int) Endpoint;
        public ConcurrentDictionary<ConnectionKey, Task> Sessions;
        public IPEndPoint LocalEndPoint;
        public Task<CacheModel> ReadyTask;
        public Guid SessionId;
        public ConnectionKey Relay;
        public Action<char> OnInput;
        public Action<char> OnOutput;

        public async Task ConnectLoopAsync()
        {
            while (!this.Cancellation.Token.IsCancellationRequested)
            {
                // Logged before each attempt, so every retry after a failure leaves its own entry
                // with the target host and port.
                await Logger.LogAsync(Strings.bnw(-357265718) + this.Endpoint.Item1 + Strings.bnw(-357262400) + this.Endpoint.Item2.ToString(), Logger.EventLogEntryType.Information, false);
                using var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(this.Endpoint.Item1, this.Endpoint.Item2);
                    await Logger.LogAsync(Strings.bnw(-357265782) + this.Endpoint.Item1 + Strings.bnw(-357262400) + this.Endpoint.Item2.ToString(), Logger.EventLogEntryType.Information, false);

                    // The stream is disposed when the session task ends or throws, so each retry
                    // starts with no stream left open from the attempt before.
                    using var stream = client.GetStream();

                    {
                        var session = new ConnectionKey(this.Cancellation.Token, stream, true);
                        var task = session.StartAsync();
                        this.Sessions.TryAdd(session, task);
                        // Awaiting here allows only one outgoing session at a time; a new
                        // connection is tried only after this one ends.
                        await task;
                    }
                }
                catch (Exception e)
                {
                    await Logger.LogAsync(Strings.bnw(-357265850) + e.GetType().ToString() + Strings.bnw(-357261644) + e.Message, Logger.EventLogEntryType.Warning, false);
                }
                // The ten-second wait follows both a failed connect and a finished session.
                // Cancellation during the wait throws out of the loop, so the closing log line
                // below is skipped.
                await Task.Delay(TimeSpan.FromSeconds(10), this.Cancellation.Token);
            }
            await Logger.LogAsync(Strings.bnw(-357265827) + this.LocalEndPoint.ToString(), Logger.EventLogEntryType.Information, false);
        }

        public async Task ListenLoopAsync()
        {
            await Logger.LogAsync(Strings.bnw(-357265915) + this.LocalEndPoint.ToString(), Logger.EventLogEntryType.Information, false);

            TcpListener listener = new TcpListener(this.LocalEndPoint);
            listener.Start();
            try
            {
                while (!this.Cancellation.Token.IsCancellationRequested)
                {
                    {
                        var cancelState = new AcceptCancelState();
                        cancelState.StopSignal = new TaskCompletionSource<bool>();
                        var registration = this.Cancellation.Token.Register(cancelState.Stop);
                        try
                        {
                            // The accept is raced against the stop signal so cancellation can end
                            // the wait. Only a TcpClient result is a connection; a completed stop
                            // signal falls through and the loop condition ends the loop.
                            if (await Task.WhenAny(listener.AcceptTcpClientAsync(), cancelState.StopSignal.Task) is Task<TcpClient> accepted)
                            {
                                var client = accepted.Result;
                                await Logger.LogAsync(Strings.bnw(-357265880) + client.Client.RemoteEndPoint.ToString(), Logger.EventLogEntryType.Information, false);
                                var session = new ConnectionKey(this.Cancellation.Token, client.GetStream(), true);
                                var task = session.StartAsync();
                                // The session task is stored without being awaited, so many
                                // incoming sessions can run at once while the loop returns to
                                // accepting.
                                this.Sessions.TryAdd(session, task);
                            }
                        }
                        finally
                        {
                            // Dropped after every pass so registrations do not pile up on the
                            // shared token, one per accepted connection.
                            registration.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                await Logger.LogAsync(Strings.bnw(-357265850) + e.GetType().ToString() + Strings.bnw(-357261644) + e.Message, Logger.EventLogEntryType.Warning, false);
            }
            await Logger.LogAsync(Strings.bnw(-357265827) + this.LocalEndPoint.ToString(), Logger.EventLogEntryType.Information, false);
            // The listener is stopped only after the closing log line, once the loop has ended
            // either by cancellation or by an exception.
            listener.Stop();
        }
    }
}
internal sealed class ProxyOptions : NumberedBase
{
    private sbyte flags;
    public ProxyOptions() : base(22)
    {
    }
}
#nullable restore
