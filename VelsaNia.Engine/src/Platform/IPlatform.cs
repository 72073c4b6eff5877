using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Platform;

/// <summary>
/// The boundary between the engine and the operating system.
///
/// Code above this interface must never contain a platform string. Adding an
/// operating system means adding an implementation, not editing the engine.
/// </summary>
public interface IPlatform
{
    string Name { get; }

    /// <summary>True when raw disk access is possible.</summary>
    bool IsElevated { get; }

    /// <summary>
    /// Volumes and disks are enumerated afresh on each call. The engine calls these more than once
    /// within a single backup.
    /// </summary>
    IReadOnlyList<VolumeInfo> EnumerateVolumes();
    IReadOnlyList<DiskInfo> EnumerateDisks();
    void WritePartitionTable(string devicePath, PartitionTable table);
    void ClearPartitionTable(string devicePath, PartitionTable table);
    FileSystems.IRandomAccessWriter OpenDiskWriter(string devicePath);
    void MakeSparse(Microsoft.Win32.SafeHandles.SafeFileHandle file);
    ISnapshotProvider Snapshots { get; }
    int ReadRaw(string devicePath, long offset, Span<byte> buffer);
    long DeviceLength(string devicePath);

    /// <summary>
    /// Opens a device for reads that bypass caching.
    /// </summary>
    /// <remarks>
    /// By default this is <see cref="OpenReader"/>, for implementations whose reads
    /// are uncached already.
    /// </remarks>
    FileSystems.IRandomAccessReader OpenUncachedReader(string devicePath) => OpenReader(devicePath);

    /// <summary>
    /// Whether nothing outside this backup can write the sources it is copying.
    /// False unless an implementation can guarantee it.
    /// </summary>
    bool SourcesAreQuiescent => false;

    FileSystems.IRandomAccessWriter OpenWriter(string devicePath);
    FileSystems.IRandomAccessReader OpenReader(string devicePath);
}
