using System.Runtime.CompilerServices;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// A physical or virtual disk on the host, along with its layout when one exists.
/// </summary>
/// <param name="Number">The Windows disk number. -1 for an image file that has not been attached.</param>
/// <param name="Model">The manufacturer's model string, such as "Samsung SSD 970".</param>
/// <param name="SerialNumber">The manufacturer's serial number, without padding.</param>
/// <param name="BusType">How the disk is attached to the host.</param>
/// <param name="SizeBytes">The total size of the disk.</param>
/// <param name="BytesPerSector">The native sector size, typically 512 or 4096 bytes.</param>
/// <param name="PartitionStyle">The partitioning scheme currently on the disk.</param>
/// <param name="DiskId">
/// The disk's own partition identifier: the 4-byte disk signature on an MBR disk, or the
/// GPT GUID on a GPT disk. Always present, even on an empty disk.
/// </param>
/// <param name="Partitions">The partitions on the disk, in layout order.</param>
/// <param name="IsRemovableMedia">Whether the driver reports the disk as removable.</param>
public sealed record DiskInfo(
    int Number,
    string Model,
    string SerialNumber,
    StorageBusType BusType,
    long SizeBytes,
    int BytesPerSector,
    PartitionStyle PartitionStyle,
    string DiskId,
    IReadOnlyList<PartitionInfo> Partitions,
    bool IsRemovableMedia)
{
    /// <summary>
    /// The device to open for this disk.
    ///
    /// This is <see cref="Device"/> when one is set, and <c>\\.\PhysicalDriveN</c> for
    /// the disk's number otherwise.
    /// </summary>
    public string DevicePath => Device ?? $@"\\.\PHYSICALDRIVE{Number}";

    /// <summary>
    /// The device the numbers in <see cref="Partitions"/> refer to: the source that was
    /// actually read, such as an image file. Null for a live disk addressed by number.
    /// </summary>
    public string? Device { get; init; }

    /// <summary>A label suitable for a user interface.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Model) ? $"Disk {Number}" : $"Disk {Number} - {Model}";

    /// <summary>Whether this disk is a virtual disk mounted from an image file.</summary>
    public bool IsVirtual => BusType is StorageBusType.Virtual or StorageBusType.FileBackedVirtual;

    /// <summary>Whether this looks like a detachable drive rather than an internal disk.</summary>
    public bool IsExternal => IsRemovableMedia || BusType == StorageBusType.Usb;

    /// <summary>
    /// Whether this disk carries an EFI system partition or a partition marked bootable.
    /// </summary>
    public bool LooksBootable => Partitions.Any(p => p.Role == PartitionRole.EfiSystem || p.IsBootable);

    /// <summary>
    /// The partitions that must not be moved while a machine is booted from them.
    ///
    /// These are the boot infrastructure partitions and, on an MBR disk, also the
    /// partitions marked bootable. A disk that does not look bootable has none.
    /// </summary>
    public IEnumerable<PartitionInfo> BootCriticalPartitions =>
        LooksBootable
            ? Partitions.Where(p => p.IsBootInfrastructure ||
                                    (this.PartitionStyle == PartitionStyle.Mbr && p.IsBootable))
            : Array.Empty<PartitionInfo>();

    /// <summary>
    /// The space that no primary partition occupies, anywhere on the disk. Never negative.
    /// </summary>
    public long UnallocatedBytes
    {
        get
        {
            // Only the primary entries of the table count here, so space inside an extended
            // container is counted once, through the container.
            long used = 0;
            foreach (PartitionInfo p in MbrExtended.Of(PartitionTable.FromDisk(this)).Primary)
            {
                used += p.Length;
            }

            // Clamped at zero, so partitions that add up to more than the reported disk size give
            // no space rather than a negative count.
            return Math.Max(0, SizeBytes - used);
        }
    }
}
