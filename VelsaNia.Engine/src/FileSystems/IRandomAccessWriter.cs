/*
 * Writes spans at absolute offsets, mirroring the reader, with a length and a flush.
 */
namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Random-access write.
/// </summary>
public interface IRandomAccessWriter : IDisposable
{
    long Length { get; }
    void WriteExact(long offset, ReadOnlySpan<byte> data);
    void Flush();
}
