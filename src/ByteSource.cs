#nullable disable
/// <summary>
/// Yields one byte per call.
/// </summary>
internal abstract class ByteSource
{
    public abstract byte NextByte();
}

internal sealed class SessionContext : ByteSource
{
    private TaggedItem tag;
    private string name;
    private bool enabled;

    public SessionContext()
    {
    }

    public override byte NextByte()
    {
        return tag?.Value ?? 0;
    }
}
internal sealed class TaggedItem
{
    public byte Value;
}
