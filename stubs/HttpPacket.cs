// Stand-in for the outside packet-parsing library's HTTP packet type (PacketParser.Packets.HttpPacket):
// only its list of request methods is used.
namespace PacketParser.Packets;

internal class HttpPacket
{
    internal enum RequestMethods
    {
        GET,
        HEAD,
        POST,
        PUT,
        DELETE,
        CONNECT,
        OPTIONS,
        TRACE,
        PATCH,
    }
}
