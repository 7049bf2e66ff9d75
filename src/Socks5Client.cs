/*
 * Runs a SOCKS proxy listener that accepts SOCKS4, SOCKS4A and SOCKS5 CONNECT requests and hands
 * each accepted connection to a HandshakeReader session. HandleClientAsync first calls
 * NegotiationSock5ClientAsync on the client stream. It then swaps the requested port through the
 * port mapping table and starts the session with both the mapped port and the original port.
 * Negotiation parses every protocol step into one shared buffer, and a running position keeps the
 * bytes of each step in order. Two helper readers pull null-terminated and length-prefixed strings
 * into that same buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static SharedUtils.Logger;

/// <summary>
/// Handles one accepted client per HandleClientAsync call, using listener state and the
/// CancellationToken held by ConnectionBase.
/// </summary>
internal sealed class Socks5Client : ConnectionBase, IPacketProcessor, IDisposable
{
    /// <summary>
    /// Keys are ports requested by the client and values are the ports actually used. With an entry
    /// 443→8443, a request for port 443 gives the session target port 8443 and original port 443.
    /// </summary>
    private readonly IDictionary<ushort, ushort> _portMappings;
    public Socks5Client(
        CancellationToken cancellationToken,
        IPAddress listenIp,
        ushort listenPort,
        IDictionary<ushort, ushort> portMappings)
        : base(cancellationToken, listenIp, listenPort) => _portMappings = portMappings;

    /// <summary>
    /// Negotiate SOCKS5 protocol
    /// </summary>
    protected override async Task HandleClientAsync(
        TcpClient client,
        ConnectionKey pcap,
        ConcurrentDictionary<ConnectionKey, Task> pendingTasks,
        AsyncLogger logger,
        ActionPlanner planner,
        bool useTls,
        bool isRelay,
        bool keepAlive,
        ushort localPort,
        ushort clientPort)
    {
        using var clientStream = client.GetStream();
        // Passing null as allowedPorts means any requested port is granted during negotiation.
        var (isConnected, remoteHost, remotePort, connectionType) = await NegotiationSock5ClientAsync(clientStream, null);
        // On a failed or rejected negotiation nothing else happens, and the using declaration
        // disposes the stream when the method returns.
        if (isConnected)
        {
            await LogAsync($"Positive connected {connectionType} from {client.Client.RemoteEndPoint} to {remoteHost}:{remotePort}", EventLogEntryType.Information, false);
            var targetPort = remotePort;
            // Ports with no mapping entry pass through unchanged as the target port.
            if (_portMappings.ContainsKey(remotePort))
            {
                targetPort = _portMappings[remotePort];
            }

            using var session = new
            HandshakeReader(
                client,
                pcap,
                pendingTasks,
                logger,
                planner,
                (false, useTls),
                isRelay,
                keepAlive,
                ipAddress,
                targetPort,
                remotePort,
                localPort,
                clientPort,
                null);
            // The host may be a domain name from SOCKS4A or SOCKS5 rather than an address, so it
            // is handed to the session as a string.
            session.SetRemoteHost(remoteHost);
            session.MessageLogger = MessageLogger;
            await session.RunAsync(CancellationToken);
        }
    }

    /// <summary>
    /// Returns success, destination host, destination port and the version byte read first. All
    /// reads append to one 2000-byte buffer, and startPos counts the bytes consumed so far, so
    /// later offsets are absolute positions in that buffer.
    /// </summary>
    private async Task<(bool, string, ushort, byte)> NegotiationSock5ClientAsync(NetworkStream stream, ICollection<ushort> allowedPorts = null)
    {
        var buf = new byte[2000];
        // まず1こ読んでバージョンを判断する
        var startPos = 0;
        // Only the version byte is read at first, because the SOCKS4 and SOCKS5 paths need
        // different amounts of data after it.
        while (!CancellationToken.IsCancellationRequested && startPos < 1)
        {
            var readCount = await stream.ReadAsync(buf, 0, 1, CancellationToken);
            if (readCount == 0)
            {
                return (false, null, 0, 0);
            }
            startPos += readCount;
        }
        var ver = buf[0];
        if (ver == 4)
        {
            // The fixed SOCKS4 header is 8 bytes: version, command, two port bytes and four IPv4
            // bytes.
            while (startPos < 8)
            {
                if (CancellationToken.IsCancellationRequested)
                {
                    return (false, null, 0, ver);
                }
                var readCount = await stream.ReadAsync(buf, startPos, 8 - startPos, CancellationToken);
                if (readCount == 0)
                {
                    return (false, null, 0, ver);
                }
                startPos += readCount;
            }
            if (CancellationToken.IsCancellationRequested)
            {
                return (false, null, 0, ver);
            }
            // The user ID follows the header and ends with a zero byte. It is consumed here so
            // that a SOCKS4A domain name can be read after it.
            var (user, i) = await ReadUntilNullCharAsync(stream, buf, startPos);
            if (!string.IsNullOrEmpty(user))
            {
                await LogAsync($"Socks4 user={user}", EventLogEntryType.Information, false);
            }
            startPos += i;
            if (CancellationToken.IsCancellationRequested)
            {
                return (false, null, 0, ver);
            }

            // SOCKS TCP connect
            if (buf[1] == 0x01)
            {
                // 宛先と接続するポート
                var port = PacketParser.Utils.ByteConverter.ToUInt16(buf, 2);
                var host = string.Join('.', buf.Skip(4).Take(4));
                // Socks4A 扱い
                if (host.StartsWith("0.0.0"))
                {
                    (string, int) hostPosPair = await ReadUntilNullCharAsync(stream, buf, startPos);
                    if (CancellationToken.IsCancellationRequested)
                    {
                        return (false, null, 0, ver);
                    }
                    host = hostPosPair.Item1;
                    startPos += hostPosPair.Item2;
                }
                else
                {
                    if (!IPAddress.TryParse(host, out IPAddress _))
                    {
                        return (false, null, 0, ver);
                    }
                }
                // ここまででホスト名の解決が終わる
                var ret = new byte[8];
                ret[0] = 0;
                Array.Copy(buf, 2, ret, 2, 6);
                if (allowedPorts == null || allowedPorts.Contains(port))
                {
                    // 0x5a is the SOCKS4 "request granted" code.
                    ret[1] = 0x5a;
                    await stream.WriteAsync(ret, 0, 8, CancellationToken);
                    return (true, host, port, ver);
                }
                else
                {
                    // 0x5b is the SOCKS4 "rejected" code. The host and port are still returned so
                    // the caller can see what was asked for.
                    ret[1] = 0x5b;
                    await stream.WriteAsync(ret, 0, 8, CancellationToken);
                    return (false, host, port, ver);
                }
            }

            return (false, null, 0, ver);
        }

        // Versions other than 4 and 5 are dropped without any reply.
        if (ver != 5)
        {
            return (false, null, 0, ver);
        }

        // The SOCKS5 greeting continues with the method count, followed by that many method bytes.
        var firstReadCount = await stream.ReadAsync(buf, startPos, 1, CancellationToken);
        startPos += firstReadCount;
        if (CancellationToken.IsCancellationRequested)
        {
            return (false, null, 0, ver);
        }

        // For a greeting 05 02 00 02, fcount is 2, and the loop reads until startPos reaches 4.
        var fcount = buf[startPos - 1];
        while (startPos < 2 + fcount)
        {
            var readCount2 = await stream.ReadAsync(buf, startPos, 2 + fcount - startPos, CancellationToken);
            startPos += readCount2;
            if (CancellationToken.IsCancellationRequested || readCount2 == 0)
            {
                return (false, null, 0, ver);
            }
        }

        var offeredMethods = buf.Skip(2).Take(fcount).ToHashSet();
        // List order sets the preference. A client offering both 0x02 and 0x00 gets
        // NoAuthentication, because First picks the earliest match.
        var authmethods = new List<byte>() { (byte)AuthenticationMethod.NoAuthentication, (byte)AuthenticationMethod.UsernamePassword };
        if (authmethods.Any(x => offeredMethods.Contains(x)))
        {
            var authmethod = (AuthenticationMethod)authmethods.First(y => offeredMethods.Contains(y));
            // Method selection reply: version 5 and the chosen method.
            await stream.WriteAsync(new byte[] { 0x05, (byte)authmethod }, 0, 2, CancellationToken);

            switch (authmethod)
            {
                case AuthenticationMethod.UsernamePassword:
                    // Reads the version byte of the username/password sub-negotiation, which comes
                    // before the two length-prefixed fields.
                    var readCount = await stream.ReadAsync(buf, startPos, 1, CancellationToken);
                    startPos += readCount;
                    if (CancellationToken.IsCancellationRequested)
                    {
                        return (false, null, 0, ver);
                    }

                    var (user, i) = await ReadPrefixedStringAsync(stream, buf, startPos, Encoding.ASCII);
                    startPos += i;
                    // The password is read so the stream is positioned at the connect request that
                    // follows.
                    var (password, j) = await ReadPrefixedStringAsync(stream, buf, startPos, Encoding.ASCII);
                    startPos += j;
                    await LogAsync($"SOCKS5 Authentication {user}", EventLogEntryType.Information, false);

                    // Replies with sub-negotiation version 1 and status 0x00 once both fields have
                    // been read.
                    await stream.WriteAsync(new byte[] { 0x01, 0x00 }, 0, 2, CancellationToken);

                    break;
                case AuthenticationMethod.NoAuthentication:
                    break;
            }

            // Marks where the connect request starts in the buffer. Request fields are addressed
            // relative to this offset.
            var requestStart = startPos;

            // Read exactly 4 bytes
            do
            {
                var readCount = await stream.ReadAsync(buf, startPos, requestStart + 4 - startPos, CancellationToken);
                startPos += readCount;
                if (CancellationToken.IsCancellationRequested || readCount == 0)
                {
                    return (false, null, 0, ver);
                }
            }
            while (startPos < requestStart + 4);

            // Only CONNECT (0x01) is accepted. Other commands end negotiation without a reply.
            if (buf[requestStart + 1] != 0x01)
            {
                return (false, null, 0, ver);
            }

            string host;
            // Address type 0x01 is IPv4, 0x03 is a length-prefixed domain name and 0x04 is IPv6.
            // Any other value ends negotiation.
            var addressType = buf[requestStart + 3];
            if (addressType == 0x01)
            {
                // IPv4
                var readCount = await stream.ReadAtLeastAsync(buf.AsMemory(startPos, 4), 4, true, CancellationToken);
                startPos += readCount;
                host = string.Join('.', buf.Skip(requestStart + 4).Take(4));
            }
            else if (addressType == 0x03)
            {
                // Domain name
                var readResult = await ReadPrefixedStringAsync(stream, buf, startPos, Encoding.ASCII);
                host = readResult.Item1;
                startPos += readResult.Item2;
            }
            else if (addressType == 0x04)
            {
                // IPv6
                var readCount = await stream.ReadAtLeastAsync(buf.AsMemory(startPos, 16), 16, true, CancellationToken);
                startPos += readCount;
                var v6ip = new IPAddress(buf.Skip(requestStart + 4).Take(16).ToArray());
                host = v6ip.ToString();
            }
            else
            {
                return (false, null, 0, ver);
            }
            // The two port bytes always follow the address, so the port is read from the last two
            // bytes consumed.
            var portReadCount = await stream.ReadAtLeastAsync(buf.AsMemory(startPos, 2), 2, true, CancellationToken);
            startPos += portReadCount;
            var port = PacketParser.Utils.ByteConverter.ToUInt16(buf, startPos - 2);
            // The reply is the whole request copied back with only the second byte replaced. An
            // IPv4 request of 10 bytes therefore produces a 10-byte reply that carries the same
            // address type, address and port.
            var retBytes = new byte[startPos - requestStart];
            Array.Copy(buf, requestStart, retBytes, 0, retBytes.Length);
            if (allowedPorts == null || allowedPorts.Contains(port))
            {
                // 0x00 is the SOCKS5 "succeeded" reply code.
                retBytes[1] = 0x00;
                await stream.WriteAsync(retBytes, 0, retBytes.Length, CancellationToken);
                // A cancellation that arrives during the reply write turns the result into a
                // failure even though success was sent.
                return (!CancellationToken.IsCancellationRequested, host, port, ver);
            }
            else
            {
                // 0x02 is the SOCKS5 "connection not allowed by ruleset" reply code.
                retBytes[1] = 0x02;
                await stream.WriteAsync(retBytes, 0, retBytes.Length, CancellationToken);
                return (false, host, port, ver);
            }
        }
        else
        {
            // When neither supported method was offered, the client gets method 0xFF ("no
            // acceptable methods") and negotiation fails.
            const byte socks5Rejected = 0xff;
            const byte socks5Version = 0x05;
            var socks5RejectedBuf = new byte[] { socks5Version, socks5Rejected };
            await stream.WriteAsync(socks5RejectedBuf, 0, socks5RejectedBuf.Length, CancellationToken);
            return (false, null, 0, ver);
        }
    }

    /// <summary>
    /// Read until null terminated characters (end of \0)
    /// </summary>
    private async Task<(string, int)> ReadUntilNullCharAsync(Stream stream, byte[] buffer, int offset)
    {
        var readResult = 0;
        do
        {
            var readCount = await stream.ReadAsync(buffer, offset + readResult, 1, CancellationToken);
            if (readCount == 0)
            {
                throw new EndOfStreamException();
            }
            readResult += readCount;
            if (CancellationToken.IsCancellationRequested)
            {
                return (string.Empty, readResult);
            }
        }
        while (buffer[offset + readResult - 1] != 0x00);

        return (PacketParser.Utils.ByteConverter.ReadNullTerminatedString(buffer, ref offset), readResult);
    }

    /// <summary>
    /// Read a string prefixed with its length in one byte
    /// </summary>
    private async Task<(string, int)> ReadPrefixedStringAsync(Stream stream, byte[] buffer, int offset, Encoding encoding)
    {
        var readResult = await stream.ReadAsync(buffer, offset, 1, CancellationToken);
        var length = buffer[offset];
        // Keeps reading until the length byte and all of the string bytes it announces are in the
        // buffer.
        while (readResult < length + 1)
        {
            var readCount = await stream.ReadAsync(buffer, offset + readResult, length + 1 - readResult, CancellationToken);
            if (readCount == 0)
            {
                throw new EndOfStreamException();
            }
            readResult += readCount;
            if (CancellationToken.IsCancellationRequested)
            {
                return (string.Empty, readResult);
            }
        }

        return (encoding.GetString(buffer, offset + 1, length), readResult);
    }

    /// <summary>
    /// SOCKS5 method codes as sent in the greeting. Negotiation only ever selects NoAuthentication
    /// or UsernamePassword.
    /// </summary>
    private enum AuthenticationMethod : byte
    {
        NoAuthentication = 0x00,
        GSSAPI = 0x01,
        UsernamePassword = 0x02,
        ChallengeHandshakeAuthenticationProtocol = 0x03,
        ChallengeResponseAuthentication = 0x05,
        SSL = 0x06,
        NDS = 0x07,
        MultiAuthenticationFramework = 0x08,
        JsonParameterBlock = 0x09
    }
}
