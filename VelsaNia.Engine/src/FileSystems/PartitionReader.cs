namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// A random-access reader that shows a sub-range of an underlying reader as its own volume.
/// </summary>
/// <remarks>
/// Namespace context: partition tables hold partitions back to back, so the file system on a
/// partition starts at an arbitrary offset. The disk reader stays the owner of the real stream
/// unless told otherwise; the partition only delegates to it.
///
/// Invariant: every read is checked against the partition's length, and the offset is added
/// only here. Code above this (FAT, NTFS) addresses its own volume from offset zero and never
/// needs to know where it begins on the disk.
/// </remarks>
public sealed class PartitionReader : IRandomAccessReader
{
    private readonly IRandomAccessReader _disk;
    private readonly long _offset;
    private readonly bool _ownsDisk;

    /// <param name="disk">The reader the partition lives on.</param>
    /// <param name="offset">Where the partition starts on that reader, in bytes.</param>
    /// <param name="length">How long the partition is, in bytes.</param>
    /// <param name="ownsDisk">True to close the underlying reader together with this one.</param>
    public PartitionReader(IRandomAccessReader disk, long offset, long length, bool ownsDisk = false)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // A zero-length partition is refused, so every valid partition has at least one byte to
        // read.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        _disk = disk;
        _offset = offset;
        _ownsDisk = ownsDisk;
        Length = length;
    }

    /// <inheritdoc />
    public long Length { get; }

    /// <inheritdoc />
    /// <exception cref="IOException"><paramref name="offset"/> + buffer past the end of the partition.</exception>
    public void ReadExact(long offset, Span<byte> buffer)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        // A read that would spill past the partition's end is refused rather than reaching the
        // next partition on the disk.
        if (offset + buffer.Length > Length)
        {
            throw new IOException(
                $"Reading {buffer.Length} B from offset {offset} would run past the end of the partition ({Length} B).");
        }

        // The partition's start is added only here, so callers address it from zero.
        _disk.ReadExact(_offset + offset, buffer);
    }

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
