namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// A random-access writer that shows a sub-range of an underlying writer as its own volume.
/// </summary>
/// <remarks>
/// Namespace context: see <see cref="PartitionReader"/>, which this mirrors. It only shifts
/// offsets onto the disk image and checks them against the partition's length.
/// </remarks>
public sealed class PartitionWriter : IRandomAccessWriter
{
    private readonly IRandomAccessWriter _disk;
    private readonly long _offset;
    private readonly bool _ownsDisk;

    /// <param name="disk">The writer the partition lives on.</param>
    /// <param name="offset">Where the partition starts on that writer, in bytes.</param>
    /// <param name="length">How long the partition is, in bytes.</param>
    /// <param name="ownsDisk">True to close the underlying writer together with this one.</param>
    public PartitionWriter(IRandomAccessWriter disk, long offset, long length, bool ownsDisk = false)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // A zero-length partition is refused, as in PartitionReader.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        _disk = disk;
        _offset = offset;
        _ownsDisk = ownsDisk;
        Length = length;
    }

    /// <inheritdoc />
    public long Length { get; }

    /// <inheritdoc />
    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        // The check comes before any write, so a refused call leaves the disk untouched.
        if (offset + data.Length > Length)
        {
            throw new IOException(
                $"Writing {data.Length} B at offset {offset} would run past the end of the partition ({Length} B).");
        }

        // The partition's start is added only here, so callers address it from zero.
        _disk.WriteExact(_offset + offset, data);
    }

    /// <inheritdoc />
    public void Flush() => _disk.Flush();

    /// <inheritdoc />
    public void Dispose()
    {
        // A disk that is not owned stays open for its owner and for other partitions on it.
        if (_ownsDisk)
        {
            _disk.Dispose();
        }
    }
}
