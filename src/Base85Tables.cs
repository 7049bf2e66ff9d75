internal static class Base85Tables
{
    /// <summary>
    /// Place values for a five-digit base-85 group, from 85^4 = 52200625 down to 85^0 = 1.
    /// </summary>
    private static readonly uint[] powersOf85 = new uint[] { 52200625, 614125, 7225, 85, 1 };
}
