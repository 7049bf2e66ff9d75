// Stand-in for the outside packet-parsing library's byte helpers (PacketParser.Utils.ByteConverter).
using System.Buffers.Binary;
using System.Text;

namespace PacketParser.Utils;

internal static class ByteConverter
{
    /// <summary>
    /// Reads two bytes in network (big-endian) order.
    /// </summary>
    internal static ushort ToUInt16(byte[] data, int offset)
    {
        return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset, 2));
    }

    /// <summary>
    /// Reads ASCII text up to the NUL byte and moves offset past it.
    /// </summary>
    internal static string ReadNullTerminatedString(byte[] data, ref int offset)
    {
        int end = Array.IndexOf(data, (byte)0, offset);
        string text = Encoding.ASCII.GetString(data, offset, end - offset);
        offset = end + 1;
        return text;
    }
}
