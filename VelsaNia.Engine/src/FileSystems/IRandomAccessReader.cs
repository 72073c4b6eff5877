namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Random-access read of a device or file. This is what makes the engine testable: unit tests
/// run against files or memory, never against real disks.
/// </summary>
public interface IRandomAccessReader : IDisposable
{
    /// <summary>Device size in bytes.</summary>
    long Length { get; }

    /// <summary>
    /// Reads <paramref name="buffer"/> length bytes starting at <paramref name="offset"/>.
    /// For Non-Buffered Transfers: offset and length must be multiples of sector size.
    /// <para>Throws <see cref="EndOfStreamException"/> if the range cannot be fully read</para>
    /// </summary>
    void ReadExact(long offset, Span<byte> buffer);
}
