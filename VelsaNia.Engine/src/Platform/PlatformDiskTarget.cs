using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Platform;

/// <summary>
/// A physical disk as a restore target: the partition table goes through the platform, the data
/// through its disk writer, and the read-back through its uncached reader.
/// </summary>
public sealed class PlatformDiskTarget(IPlatform platform, DiskInfo disk, PartitionTable table) : IDiskTarget
{
    private IRandomAccessWriter? _writer;

    /// <inheritdoc />
    public string DisplayName => disk.DisplayName;

    /// <inheritdoc />
    public long Length => disk.SizeBytes;

    /// <inheritdoc />
    public void ClearPartitionTable() => platform.ClearPartitionTable(disk.DevicePath, table);

    /// <inheritdoc />
    public void WritePartitionTable() => platform.WritePartitionTable(disk.DevicePath, table);

    /// <summary>The writer is opened on the first write, after the partition table is in place.</summary>
    public void WriteExact(long offset, ReadOnlySpan<byte> data)
        => (_writer ??= platform.OpenDiskWriter(disk.DevicePath)).WriteExact(offset, data);

    /// <inheritdoc />
    public void Flush() => _writer?.Flush();

    /// <inheritdoc />
    public IRandomAccessReader OpenReadBack() => platform.OpenUncachedReader(disk.DevicePath);

    /// <inheritdoc />
    public void Dispose() => _writer?.Dispose();
}
