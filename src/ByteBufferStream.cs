internal sealed class ByteBufferStream : StreamSource, IDisposable
{
    private byte[] buffer;
    int offset;
    int endpos;
    int length;

    int size;
    bool expandable;
    bool writable;
    bool isOpen;
    bool exposable;

    public ByteBufferStream() : this(0)
    {
    }

    public ByteBufferStream(int capacity)
    {
        if (capacity < 0)
            throw new ArgumentOutOfRangeException();

        buffer = new byte[capacity];

        size = capacity;
        expandable = true;
        writable = true;

        offset = 0;
        isOpen = true;
    }

    public ByteBufferStream(byte[] buffer) : this(buffer, true)
    {
    }

    public ByteBufferStream(byte[] buffer, bool writable)
    {
        if (buffer == null)
            throw new ArgumentNullException();

        this.buffer = buffer;
        length = size = buffer.Length;
        this.writable = writable;

        offset = 0;
        isOpen = true;
    }

    public ByteBufferStream(byte[] buffer, int index, int count)
        : this(buffer, index, count, true)
    {
    }

    public ByteBufferStream(byte[] buffer, int index, int count, bool writable)
    {
        if (buffer == null)
            throw new ArgumentNullException();

        if (index < 0)
            throw new ArgumentOutOfRangeException();

        if (count < 0)
            throw new ArgumentOutOfRangeException();

        if (buffer.Length - index < count)
            throw new ArgumentException();

        this.buffer = buffer;
        offset = endpos = index;
        length = size = index + count;
        this.writable = writable;
        expandable = false;

        isOpen = true;
    }

    public override bool HasPending()
    {
        return isOpen && endpos < length;
    }

    public override void Release(long position)
    {
        if (!isOpen)
            return;

        offset = (int)Math.Clamp(position, offset, length);
        endpos = Math.Max(endpos, offset);
    }

    public override long Advance(long position, int count)
    {
        if (!isOpen)
            throw new ObjectDisposedException(null);

        endpos = (int)Math.Clamp(position + count, offset, length);
        return endpos;
    }

    public override void SetPosition(long position)
    {
        if (!isOpen)
            throw new ObjectDisposedException(null);

        if (position < offset || position > length)
            throw new ArgumentOutOfRangeException();

        endpos = (int)position;
    }
}
