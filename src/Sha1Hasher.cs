using SharedUtils;

internal sealed partial class Sha1Hasher
{
    private byte[] wordBuffer;
    private int wordBufferOffset;
    private long byteCount;
    private uint h1;
    private uint h2;
    private uint h3;
    private uint h4;
    private uint h5;
    private int wordOffset;
    private uint[] words = new uint[80];

    public Sha1Hasher()
    {
        wordBuffer = new byte[4];
        Reset();
    }

    public Sha1Hasher(Sha1Hasher other)
    {
        this.CopyFrom(other);
    }

    public void Reset()
    {
        h1 = 0x67452301;
        h2 = 0xEFCDAB89;
        h3 = 0x98BADCFE;
        h4 = 0x10325476;
        h5 = 0xC3D2E1F0;
        byteCount = 0;
        wordBufferOffset = 0;
        wordOffset = 0;
        Array.Clear(wordBuffer);
        Array.Clear(words);
    }

    public void CopyFrom(Sha1Hasher other)
    {
        wordBuffer = (byte[])other.wordBuffer.Clone();
        wordBufferOffset = other.wordBufferOffset;
        byteCount = other.byteCount;
        h1 = other.h1;
        h2 = other.h2;
        h3 = other.h3;
        h4 = other.h4;
        h5 = other.h5;
        wordOffset = other.wordOffset;
        words = (uint[])other.words.Clone();
    }
}
