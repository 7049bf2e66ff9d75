[Skip]
internal struct Ticket
{
    /// <summary>
    /// Set once in the constructor and read-only afterwards.
    /// </summary>
    public readonly int Number;
    public Ticket(int number) => Number = number;
}

internal sealed class SkipAttribute : Attribute
{
}
