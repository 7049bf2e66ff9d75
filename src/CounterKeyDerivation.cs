using System.Security.Cryptography;

internal sealed partial class CounterKeyDerivation : DeriveBytes
{
    private byte[] password;
    private byte[] salt;
    private int iterations;
    private readonly byte[] blockBuffer;
    private readonly BlockCipherBuffers cipher = new BlockCipherBuffers();

    public CounterKeyDerivation(byte[] passwordBytes, byte[] saltBytes, int iterationCount)
    {
        if (passwordBytes == null)
        {
            throw new ArgumentNullException(Strings.bnw(-357264207));
        }
        if (saltBytes == null)
        {
            throw new ArgumentNullException(Strings.bnw(-357264316));
        }
        // At least one iteration is required; zero or negative counts are rejected before any
        // state is stored.
        if (iterationCount < 1)
        {
            throw new ArgumentException(Strings.bnw(-357264309));
        }
        // The inputs are cloned so that later changes to the caller's arrays cannot alter the
        // derived bytes.
        password = (byte[])passwordBytes.Clone();
        salt = (byte[])saltBytes.Clone();
        iterations = iterationCount;
        blockBuffer = new byte[cipher.GetOutputSize()];
    }

    public override byte[] GetBytes(int length)
    {
        int blockSize = cipher.GetOutputSize();
        // Rounds up to whole blocks. For example, with a block size of 20 and a length of 50, this
        // gives 3 blocks and a 60-byte buffer that is later cut back to 50.
        int blockCount = (length + blockSize - 1) / blockSize;
        byte[] counter = new byte[4];
        byte[] result = new byte[blockCount * blockSize];
        int offset = 0;
        // The password is loaded into the cipher once per call, before any block is produced, so
        // every block in the loop is derived from the same keyed state.
        cipher.SetKey(password);
        for (int block = 1; block <= blockCount; block++)
        {
            // Increments a 4-byte big-endian block counter, carrying into the next byte while the
            // incremented byte wraps to 0. The counter persists across blocks, so the first block
            // uses 1, then 2, and so on.
            for (int index = 3; ++counter[index] == 0; index--)
            {
            }
            DeriveBlock(salt, iterations, counter, result, offset);
            offset += blockSize;
        }
        // Only trims when the requested length is not a multiple of the block size. Otherwise the
        // full buffer is returned as is.
        if (length < result.Length)
        {
            byte[] truncated = new byte[length];
            Buffer.BlockCopy(result, 0, truncated, 0, length);
            result = truncated;
        }
        return result;
    }

    public override void Reset()
    {
        // This object cannot be rewound, so each GetBytes call is independent and starts its
        // counter at 1 again.
        throw new NotSupportedException();
    }

    /// <summary>
    /// The PBKDF2 block function F: U1 is the MAC of salt and counter, each further U the MAC of
    /// the one before, all XORed together into result at offset.
    /// </summary>
    private void DeriveBlock(byte[] saltBytes, int iterationCount, byte[] counter, byte[] result, int offset)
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
    internal int GetOutputSize()
    {
        return mac.HashSize / 8;
    }

    internal void SetKey(byte[] key)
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
