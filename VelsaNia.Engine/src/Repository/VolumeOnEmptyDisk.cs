using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Plans a volume backup onto an empty disk, as the only partition of a new GPT layout.
/// </summary>
/// <remarks>
/// The partition starts 1 MiB into the disk and is as long as the volume, rounded up to 1 MiB.
/// </remarks>
public static class VolumeOnEmptyDisk
{
    /// <summary>The offset of the partition, 1 MiB.</summary>
    public const long PartitionOffset = 1L << 20;

    private const long Alignment = 1L << 20;

    /// <param name="volume">The backup to restore the volume from.</param>
    /// <param name="source">The layout that volume came from.</param>
    /// <param name="target">The disk it will be written to; only its geometry is used.</param>
    public static DiskSnapshot Plan(SnapshotHeader volume, DiskLayout? source, DiskInfo target)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(target);
        var original = source?.Source;
        // With no source layout, the plan is treated as non-GPT, so the type falls back to basic
        // data and the name is dropped.
        bool gpt = source?.StyleValue == PartitionStyle.Gpt;

        // The source's sector size, else the target's, else 512.
        int sectorBytes = source is { BytesPerSector: > 0 } ? source.BytesPerSector
            : target.BytesPerSector > 0 ? target.BytesPerSector
            : 512;

        // A GPT source keeps its partition type; anything else becomes basic data.
        Guid type = gpt && Guid.TryParse(original?.TypeId, out var g)
            ? g : PartitionTypes.BasicData;

        // A zero-byte volume still gets 1 MiB. A 1,000,000,000-byte volume becomes 954 MiB, which
        // is 1,000,341,504 bytes.
        var partition = new PartitionLayout(
            Number: 1,
            Offset: PartitionOffset,
            Length: Math.Max(Alignment, RoundUp(volume.VolumeBytes, Alignment)),
            Role: PartitionTypes.RoleOf(type).ToString(),
            TypeId: type.ToString(),
            PartitionId: Guid.NewGuid(),
            Name: gpt ? original?.Name : null,
            IsBootable: false
        );

        // The envelope reuses the volume backup's Id, and its single part names that same backup
        // as partition 1.
        return new DiskSnapshot
        {
            Id = volume.Id,
            Created = volume.Created,
            Machine = volume.Machine,
            Disk = new DiskLayout
            {
                DiskNumber = target.Number,
                Model = target.Model,
                Style = "Gpt",
                DiskId = Guid.NewGuid().ToString(),
                SizeBytes = target.SizeBytes,
                BytesPerSector = sectorBytes,
                SourcePartition = 1,
                Partitions = [partition]
            },
            Parts = [new DiskSnapshotPart(1, nameof(PartitionBackupKind.FileSystem), volume.Id)]
        };
    }

    /// <summary>
    /// This assumes a non-negative value. A value within alignment - 1 of long.MaxValue overflows.
    /// </summary>
    private static long RoundUp(long value, long alignment) => (value + alignment - 1) / alignment * alignment;
}
