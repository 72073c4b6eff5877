namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Writer into a memory buffer of a fixed size.
/// </summary>
public sealed class MemoryWriter : IRandomAccessWriter
{
    private readonly byte[] _data;

    /// <summary>
    /// Destination of the given capacity - writes past its end are refused.
    /// </summary>
    public MemoryWriter(long length)
    {
        _data = new byte[length];
    }

    /// <summary>
    /// Written data.
    /// </summary>
    public byte[] Data => _data;

    public long Length => _data.Length;

    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        // The check runs in long, so a huge offset cannot wrap; once it passes, offset fits in int
        // because the buffer length does.
        if (offset < 0 || offset + data.Length > _data.Length)
        {
            throw new IOException($"Writing {data.Length} B at offset {offset} would run past the end of the data ({_data.Length} B).");
        }

        data.CopyTo(_data.AsSpan((int)offset));
    }

    /// <summary>
    /// Nothing is buffered, so flushing and disposing have nothing to do.
    /// </summary>
    public void Flush()
    {
    }

    public void Dispose()
    {
    }
}
