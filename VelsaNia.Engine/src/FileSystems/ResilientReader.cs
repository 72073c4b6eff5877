using System.Text.Json.Serialization;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// One byte range that could not be read from the source medium.
/// </summary>
public sealed record UnreadableRange(
    [property: JsonPropertyName("offset")] long Offset,
    [property: JsonPropertyName("length")] long Length);

/// <summary>
/// Reads through a damaged read-only medium, falling back to single sectors, so a torn sector
/// costs one sector instead of the whole read.
/// </summary>
/// <remarks>
/// Namespace context: an optical disc — CD/DVD/BD — can carry a damaged area the drive cannot
/// read at all; the rest of the disc is fine. Reading a range that crosses the damage fails as
/// a whole, and the file system then cannot be read either.
///
/// The fallback: when a read fails, it is split into halves down to single sectors; the sectors
/// that keep failing are zero-filled and recorded as <see cref="Unreadable"/>, so the backup
/// report can name where the holes are.
/// </remarks>
public sealed class ResilientReader : IRandomAccessReader
{
    /// <summary>Upper bound on how many distinct ranges are kept for the report; the byte count keeps growing regardless.</summary>
    public const int MaxRanges = 4096;

    private readonly IRandomAccessReader _inner;
    private readonly int _sectorSize;
    private readonly bool _ownsInner;
    private readonly List<UnreadableRange> _ranges = [];

    /// <summary>Sector size 2048 B is the right choice for an optical disc; 512 B suits a hard disk.</summary>
    public ResilientReader(IRandomAccessReader inner, int sectorSize = 512, bool ownsInner = false)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sectorSize);

        _inner = inner;
        _sectorSize = sectorSize;
        _ownsInner = ownsInner;
    }

    /// <inheritdoc />
    public long Length => _inner.Length;

    /// <summary>The ranges of the source that could not be read, in order (the report copy, capped at <see cref="MaxRanges"/>).</summary>
    public IReadOnlyList<UnreadableRange> Unreadable => _ranges;

    /// <summary>How many bytes were lost in total, including those the range list has no room for.</summary>
    public long UnreadableBytes { get; private set; }

    /// <summary>How many distinct ranges could not be read, including those the range list has no room for.</summary>
    public long UnreadableCount { get; private set; }

    /// <summary>True if at least one sector of the source could not be read.</summary>
    public bool HasHoles => UnreadableBytes > 0;

    /// <inheritdoc />
    public void ReadExact(long offset, Span<byte> buffer) => ReadSectors(offset, buffer);

    /// <summary>Splits a failing read by halves until a sector that reads — or one that does not.</summary>
    private void ReadSectors(long offset, Span<byte> buffer)
    {
        // An empty read needs no I/O and records no loss.
        if (buffer.Length == 0)
        {
            return;
        }

        try
        {
            // The whole range is tried first, so an undamaged read costs one call.
            _inner.ReadExact(offset, buffer);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Retried in smaller pieces below.
        }

        // At one sector or less there is nothing left to split, and a failure there becomes a
        // zero-filled loss.
        if (buffer.Length <= _sectorSize)
        {
            ReadOneSector(offset, buffer);
            return;
        }

        // Splits fall on sector multiples. Example: 5120 B with 2048-byte sectors gives 2560,
        // rounded to 2048, so the halves are 2048 and 3072.
        var half = (buffer.Length / 2) / _sectorSize * _sectorSize;
        if (half == 0)
        {
            // When half a buffer is under a sector, as with 3000 B and 2048-byte sectors, the
            // split is one sector plus the rest.
            half = _sectorSize;
        }

        ReadSectors(offset, buffer[..half]);
        ReadSectors(offset + half, buffer[half..]);
    }

    private void ReadOneSector(long offset, Span<byte> buffer)
    {
        try
        {
            _inner.ReadExact(offset, buffer);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Whatever the real drive holds here is gone; the sector reads as zeros.
            buffer.Clear();
            // The loss is recorded only after the buffer is zeroed, so the caller always receives
            // a fully written buffer.
            RecordLoss(offset, buffer.Length);
        }
    }

    private void RecordLoss(long offset, long length)
    {
        // Bytes count in full even when the range list is full.
        UnreadableBytes += length;

        // Neighbouring sectors merge into one range, otherwise a damaged area would list
        // thousands of sector-sized pieces instead of one range of the real size.
        if (_ranges.Count > 0)
        {
            var previous = _ranges[^1];
            // Only the last range is extended. The halves are read left to right, so the losses of
            // one read arrive in ascending order.
            if (previous.Offset + previous.Length == offset)
            {
                // Extending a range does not add to UnreadableCount.
                _ranges[^1] = previous with { Length = previous.Length + length };
                return;
            }
        }

        UnreadableCount++;
        if (_ranges.Count < MaxRanges)
        {
            _ranges.Add(new UnreadableRange(offset, length));
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // An inner reader that is not owned stays open for its owner.
        if (_ownsInner)
        {
            _inner.Dispose();
        }
    }
}
