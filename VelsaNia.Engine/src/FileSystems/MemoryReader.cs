namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// A <see cref="IRandomAccessReader"/> over bytes already in memory: reads from an image being
/// built are bounds-checked the same as ones from a file, and past its end are an error rather than zeros.
/// </summary>
public sealed class MemoryReader(byte[] data) : IRandomAccessReader
{
    private readonly byte[] _data = data ?? throw new ArgumentNullException(nameof(data));

    public long Length => _data.Length;

    public void ReadExact(long offset, Span<byte> buffer)
    {
        // Offsets past the end throw instead of returning zeros, just as a file read would.
        if (offset < 0 || offset + buffer.Length > _data.Length)
        {
            throw new IOException($"Reading {buffer.Length} B from offset {offset} would run past the end of the data ({_data.Length} B).");
        }

        // Once the bounds check passes, the offset is known to fit in an int.
        _data.AsSpan((int)offset, buffer.Length).CopyTo(buffer);
    }

    public void Dispose()
    {
    }
}
