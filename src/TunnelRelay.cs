using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using SharedUtils;

internal sealed partial class TunnelRelay
{
    /// <summary>
    /// The options that the start reads; any other is refused.
    /// </summary>
    private static readonly CommandOption[] ReadOptions =
    {
        CommandOption.socks, CommandOption.httpconnect, CommandOption.haproxy, CommandOption.redirect, CommandOption.nontls,
        CommandOption.insecure, CommandOption.write, CommandOption.autoflush, CommandOption.flowlog, CommandOption.pcapoverip,
        CommandOption.pcapoveripconnect, CommandOption.certhttp, CommandOption.verbose, CommandOption.help,
    };

    private sealed partial class AcceptCancelState
    {
        public void Stop()
        {
            StopSignal.TrySetResult(true);
        }
    }

    /// <summary>
    /// A dash and the letter for an option whose value is its own first letter, such as -w; --name for the rest.
    /// </summary>
    private static string OptionName(CommandOption option)
    {
        return option.ToString()[0] == (char)option ? "-" + (char)option : "--" + option;
    }

    private static ushort Port(string text)
    {
        return ushort.Parse(text, System.Globalization.NumberStyles.None);
    }

    internal static async Task<int> Main(string[] args)
    {
        using var cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        var context = new RelayContext { Cancellation = cancellation, Sessions = new ConcurrentDictionary<ConnectionKey, Task>(), SessionId = Guid.NewGuid() };
        var portMap = new Dictionary<ushort, ushort>();
        var listeners = new List<ConnectionBase>();
        (HandshakeReader.RelayMode, string, ushort) config = default;
        string pcapFile = null, flowFile = null;
        bool autoflush = false, verbose = false, help = false;
        HttpListenerHost certificateServer = null;
        for (int index = 0; index < args.Length; index++)
        {
            string name = args[index];
            try
            {
                string[] parts;
                switch (ReadOptions.Single(option => OptionName(option) == name))
                {
                    case CommandOption.socks:
                        listeners.Add(new Socks5Client(token, IPAddress.Any, Port(args[++index]), portMap));
                        break;
                    case CommandOption.httpconnect:
                        listeners.Add(new ProxySession(token, IPAddress.Any, Port(args[++index]), portMap));
                        break;
                    case CommandOption.haproxy:
                        listeners.Add(new PortRelay(token, IPAddress.Any, Port(args[++index]), portMap));
                        break;
                    case CommandOption.redirect:
                        parts = args[++index].Split(':');
                        portMap[Port(parts[0])] = Port(parts[1]);
                        break;
                    case CommandOption.nontls:
                        parts = args[++index].Split(':');
                        if (parts.Length != 3 || (parts[0] != nameof(HandshakeReader.RelayMode.forward) && parts[0] != nameof(HandshakeReader.RelayMode.encrypt)))
                        {
                            throw new FormatException();
                        }
                        config = (Enum.Parse<HandshakeReader.RelayMode>(parts[0]), parts[1], Port(parts[2]));
                        break;
                    case CommandOption.insecure:
                        HandshakeReader.Insecure = true;
                        break;
                    case CommandOption.write:
                        pcapFile = args[++index];
                        break;
                    case CommandOption.autoflush:
                        autoflush = true;
                        break;
                    case CommandOption.flowlog:
                        flowFile = args[++index];
                        break;
                    case CommandOption.pcapoverip:
                        context.LocalEndPoint = new IPEndPoint(IPAddress.Any, Port(args[++index]));
                        break;
                    case CommandOption.pcapoveripconnect:
                        string target = args[++index];
                        int colon = target.LastIndexOf(':');
                        context.Endpoint = (target.Substring(0, colon), Port(target.Substring(colon + 1)));
                        break;
                    case CommandOption.certhttp:
                        certificateServer = new HttpListenerHost(Port(args[++index]));
                        break;
                    case CommandOption.verbose:
                        verbose = true;
                        break;
                    case CommandOption.help:
                        help = true;
                        break;
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is IndexOutOfRangeException || e is FormatException || e is OverflowException || e is ArgumentException)
            {
                Console.Error.WriteLine(name + ": missing or malformed value");
                return 1;
            }
        }
        if (help || (listeners.Count == 0 && context.LocalEndPoint == null && context.Endpoint.Item1 == null && certificateServer == null))
        {
            foreach (CommandOption option in ReadOptions)
            {
                Console.WriteLine(OptionName(option));
            }
            return 0;
        }

        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
        {
            signal.Cancel = true;
            cancellation.Cancel();
        });
        if (pcapFile != null)
        {
            context.Relay = new ConnectionKey(token, new FileStream(pcapFile, FileMode.Create, FileAccess.Write, FileShare.Read), autoflush);
        }
        context.ReadyTask = Task.FromResult(new CacheModel(pcapFile));
        var broadcaster = new BroadcastState { Primary = flowFile == null ? null : new AsyncLogger(flowFile, true), RelayContext = context };
        var planner = new ActionPlanner(null, null, false, token);
        Task recording = context.Relay?.StartAsync() ?? Task.CompletedTask;
        foreach (ConnectionBase listener in listeners)
        {
            listener._config = config;
            listener.MessageLogger = verbose ? Console.Out : null;
            var forwarder = new ForwarderState { Peer = listener };
            _ = LogFailureAsync(forwarder.Peer.StartAsync(context.Relay, context.Sessions, broadcaster.Primary, planner, true));
        }
        if (context.LocalEndPoint != null)
        {
            _ = LogFailureAsync(context.ListenLoopAsync());
        }
        if (context.Endpoint.Item1 != null)
        {
            _ = LogFailureAsync(context.ConnectLoopAsync());
        }
        if (certificateServer != null)
        {
            _ = LogFailureAsync(certificateServer.StartAsync(token));
        }
        var reporter = new StatusReporter { RandomSource = new Random(), Broadcaster = broadcaster };
        _ = PeriodicInvoker(TimeSpan.FromSeconds(statusIntervalSeconds), token, reporter.Report);

        try
        {
            await Task.Delay(Timeout.Infinite, token);
        }
        catch (OperationCanceledException)
        {
        }
        broadcaster.CloseAll();
        await recording;
        if (broadcaster.Primary != null)
        {
            await broadcaster.Primary.FlushAsync();
            broadcaster.Primary.Dispose();
        }
        return 0;
    }

    private static async Task LogFailureAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            await Logger.LogAsync(e.GetType().Name + ": " + e.Message, Logger.EventLogEntryType.Error, false);
        }
    }
}
