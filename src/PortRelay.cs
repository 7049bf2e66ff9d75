using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SharedUtils;

/// <summary>
/// Relays connections that announce their protocol and addresses in a first line.
/// </summary>
internal sealed class PortRelay : ConnectionBase, IPacketProcessor, IDisposable
{
	#region Fields

	/// <summary>
	/// The map of ports.
	/// </summary>
	private readonly IDictionary<ushort, ushort> portMap;

	#endregion

	#region Constructor

	/// <summary>
	/// Initializes a new instance of the <see cref="PortRelay"/> class.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="ipAddress">The IP address.</param>
	/// <param name="port">The port.</param>
	/// <param name="portMap">The map of ports.</param>
	public PortRelay(CancellationToken cancellationToken, IPAddress ipAddress, ushort port, IDictionary<ushort, ushort> portMap) :
		base(cancellationToken, ipAddress, port)
	{
		// The map is held by reference, so entries added later by the caller still apply to new
		// connections.
		this.portMap = portMap;
	}

	#endregion

	#region Methods

	/// <summary>
	/// Handles the client asynchronous.
	/// </summary>
	/// <param name="client">The client.</param>
	/// <param name="pcap">The pcap writer.</param>
	/// <param name="activeTasks">The active tasks.</param>
	/// <param name="flowLog">The flow log.</param>
	/// <param name="planner">The action planner.</param>
	/// <param name="isSecure">Whether the connection is secure.</param>
	/// <param name="isRelay">Whether the connection is relayed.</param>
	/// <param name="keepAlive">Whether the connection is kept alive.</param>
	/// <param name="localPort">The local port.</param>
	/// <param name="remotePort">The remote port.</param>
	protected override async Task HandleClientAsync(TcpClient client, ConnectionKey pcap, ConcurrentDictionary<ConnectionKey, Task> activeTasks,
		AsyncLogger flowLog, ActionPlanner planner, bool isSecure, bool isRelay, bool keepAlive, ushort localPort, ushort remotePort)
	{
		using (NetworkStream networkStream = client.GetStream())
		{
			using (StreamReader streamReader = new StreamReader(new UnbufferedReadStream(networkStream)))
			{
				string tcpParams = string.Empty;

				// Reading the TCP stream is blocking. We want to listen as long as the service or the client is running.
				// Therefor we create a TaskCompletionSource, so we can control when the waiting is completed.
				TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();

				// We also create a cancellationTokenRegistration. This will allow to stop the TCP reading thread if the CancellationToken is cancelled.
				var cancellationTokenRegistration = this.CancellationToken.Register(() =>
				{
					// The reading thread is cancelled. Set the TaskCompletionSource to stop the waiting.
					taskCompletionSource.SetResult(true);
				});

				try
				{
					Task<string> readLineAsyncTask = streamReader.ReadLineAsync();
					// The read is not itself cancelled; whichever task completes first wins, so a
					// silent client cannot hold the handler past cancellation.
					if (await Task.WhenAny(readLineAsyncTask, taskCompletionSource.Task) == readLineAsyncTask)
					{
						// Reached only when the read finished first; Result does not block here.
						// On cancellation tcpParams stays empty and goes on to HandleTCPParams.
						tcpParams = readLineAsyncTask.Result;
					}
				}
				finally
				{
					// Make sure we clean-up the CancellationTokenRegistration.
					cancellationTokenRegistration.Dispose();
				}
				// Any line that fails to parse, including an empty one from cancellation or end of
				// stream, falls to the invalid-address log.
				if (HandleTCPParams(tcpParams, out string proto, out System.Net.IPAddress sourceAddress, out System.Net.IPAddress ipAddress, out ushort sourcePort, out ushort port))
				{
					// Only these two protocol names are relayed; comparison is exact and
					// case-sensitive.
					if (proto == "IP" || proto == "UDP")
					{
						await LogAsync($"Connection: {client.Client.RemoteEndPoint} -> {ipAddress} over {port}", Logger.EventLogEntryType.Information, false);
						ushort mappedPort = port;
						// Ports without an entry keep their own number; a mapped port is used for
						// the handshake while the original port is still passed alongside it.
						if (portMap.ContainsKey(port)) mappedPort = portMap[port];
						HandshakeReader clientHandler = new HandshakeReader(client, pcap, activeTasks, flowLog, planner, (false, isSecure),
							isRelay, keepAlive, this.ipAddress, mappedPort, port, localPort, remotePort, null);
						// The address comes from the first line, not from the socket, so the
						// handshake targets what the client announced.
						clientHandler.SetRemoteHost(ipAddress.ToString());
						clientHandler.ipAddressServer = this.ipAddress;
						// Disposing the reader after the handshake happens before the stream
						// reader and network stream are disposed by the outer using blocks.
						using (clientHandler)
						{
							await clientHandler.RunAsync(this.CancellationToken);
						}
					}
					else
					{
						await LogAsync($"Invaild Proto used: {proto} by {client.Client.RemoteEndPoint}", Logger.EventLogEntryType.Warning, false);
					}
				}
				else
				{
					await LogAsync($"Invaild Local IP-Adress: {client.Client.RemoteEndPoint}", Logger.EventLogEntryType.Warning, false);
				}
			}
		}
	}

	/// <summary>
	/// Parses the first line: protocol, source and destination address, source and destination port,
	/// separated by single spaces.
	/// </summary>
	internal static bool HandleTCPParams(string line, out string proto, out IPAddress source, out IPAddress destination, out ushort sourcePort, out ushort destinationPort)
	{
		string[] fields = line?.Split(' ') ?? Array.Empty<string>();
		proto = fields.Length == 5 ? fields[0] : null;
		source = destination = null;
		sourcePort = destinationPort = 0;
		return fields.Length == 5 && IPAddress.TryParse(fields[1], out source) && IPAddress.TryParse(fields[2], out destination)
			&& ushort.TryParse(fields[3], out sourcePort) && ushort.TryParse(fields[4], out destinationPort);
	}

	#endregion
}
