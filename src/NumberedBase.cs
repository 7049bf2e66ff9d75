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
