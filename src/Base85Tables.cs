internal static class Base85Tables
{
    /// <summary>
    /// Place values for a five-digit base-85 group, from 85^4 = 52200625 down to 85^0 = 1.
    /// </summary>
    private static readonly uint[] powersOf85 = new uint[] { (uint)52200625, (uint)614125, (uint)7225, (uint)85, (uint)1 };
}
