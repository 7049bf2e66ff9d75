using System.Security.Cryptography;

internal sealed partial class CounterKeyDerivation
{
    /// <summary>
    /// The PBKDF2 block function F: U1 is the MAC of salt and counter, each further U the MAC of
    /// the one before, all XORed together into result at offset.
    /// </summary>
    private void acy(byte[] saltBytes, int iterationCount, byte[] counter, byte[] result, int offset)
    {
        byte[] block = cipher.Compute(saltBytes, counter);
        Buffer.BlockCopy(block, 0, blockBuffer, 0, blockBuffer.Length);
        for (int iteration = 1; iteration < iterationCount; iteration++)
        {
            block = cipher.Compute(block, Array.Empty<byte>());
            for (int index = 0; index < blockBuffer.Length; index++)
            {
                blockBuffer[index] ^= block[index];
            }
        }
        Buffer.BlockCopy(blockBuffer, 0, result, offset, blockBuffer.Length);
    }
}

/// <summary>
/// The keyed MAC behind CounterKeyDerivation: HMAC-SHA1.
/// </summary>
internal sealed class BlockCipherBuffers
{
    private readonly HMACSHA1 mac = new HMACSHA1();

    /// <summary>
    /// The output size in bytes.
    /// </summary>
    internal int rf()
    {
        return mac.HashSize / 8;
    }

    internal void rf(byte[] key)
    {
        mac.Key = key;
    }

    /// <summary>
    /// One MAC over the two parts, one after the other.
    /// </summary>
    internal byte[] Compute(byte[] first, byte[] second)
    {
        mac.TransformBlock(first, 0, first.Length, null, 0);
        mac.TransformFinalBlock(second, 0, second.Length);
        return mac.Hash;
    }
}
