/// <summary>
/// Base of the numbered packet types: keeps the type code that each is built with.
/// </summary>
internal abstract class NumberedBase
{
    private readonly int number;

    protected NumberedBase(int number)
    {
        this.number = number;
    }
}

internal sealed class FloatPacket : NumberedBase
{
    private float value;
    public FloatPacket() : base(19)
    {
    }
}
internal sealed class IntegerPacket : NumberedBase
{
    private int value;
    public IntegerPacket() : base(20)
    {
    }

    public IntegerPacket(int number) : this()
    {
        value = number;
    }
}
internal sealed class ShortPacket : NumberedBase
{
    private ushort value;
    public ShortPacket() : base(14)
    {
    }
}
