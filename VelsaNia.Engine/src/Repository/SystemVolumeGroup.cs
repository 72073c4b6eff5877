namespace VelsaNia.Engine.Repository;

using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;

public static class StandaloneVolumes
{
    public static IReadOnlyList<SnapshotHeader> Of(
        IReadOnlyList<SnapshotHeader> all, IReadOnlyList<DiskSnapshot> disks)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(disks);

        // Ids of snapshots that belong to any disk group; those headers are left out of the
        // standalone list.
        var castiDisku = disks.SelectMany(d => d.Parts).Select(p => p.SnapshotId)
            .ToHashSet(StringComparer.Ordinal);
        var vysledek = new List<SnapshotHeader>();
        // Newest first.
        vysledek.AddRange(all.Where(h => !castiDisku.Contains(h.Id)).OrderByDescending(h => h.Created));
        return [.. vysledek];
    }
}

/// <summary>
/// A disk plan that combines the system volume with all partitions needed to boot from
/// it (EFI, MSR, Recovery, above the volume). Offsets relative to disk start.
/// </summary>
public sealed record SystemVolumePlan(
    DiskInfo Disk, PartitionInfo Volume, IReadOnlyList<PartitionInfo> Boot);

public static class SystemVolumeGroup
{
    /// <summary>
    /// Plan for backing up a system volume along with its whole disk. Returns null if the
    /// volume is not a system one or cannot be matched to exactly one disk.
    /// </summary>
    public static SystemVolumePlan Plan(VolumeInfo volume, IReadOnlyList<DiskInfo> disks)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(disks);
        if (!volume.IsSystem) return null;

        // Only extents covering real disk space count; a volume spread over several, or over none,
        // gets no plan.
        var extents = volume.DiskExtents.Where(e => e.CoversRealSpace).ToList();
        if (extents.Count != 1) return null;

        var disk = disks.FirstOrDefault(d => d.Number == extents[0].DiskNumber);
        // The partition is matched by its start offset on the disk, not by its number.
        var partition = disk?.Partitions.FirstOrDefault(p => p.Offset == extents[0].Offset);
        if (disk is null || partition is null) return null;

        var boot = disk.BootCriticalPartitions
            .Where(p => p.Number != partition.Number)
            .OrderBy(p => p.Offset)
            .ToList();
        // A system volume with no other boot-critical partition on its disk gets no group plan.
        return boot.Count > 0 ? new SystemVolumePlan(disk, partition, boot) : null;
    }

    /// <summary>
    /// Header of the volume snapshot inside a system-volume group (the part on the layout's
    /// SourcePartition), or null for a non-system group or an unknown id.
    /// </summary>
    public static SnapshotHeader VolumeOf(DiskSnapshot group, IReadOnlyList<SnapshotHeader> snapshots)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(snapshots);
        if (!group.IsSystemVolume) return null;
        // The volume part is the one whose partition number equals the layout's SourcePartition.
        var id = group.Parts.FirstOrDefault(p => p.PartitionNumber == group.Disk.SourcePartition)?.SnapshotId;
        // Ids are compared here without regard to case, unlike the ordinal set in
        // StandaloneVolumes.
        return id is null ? null : snapshots.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static string GroupId(string volumeSnapshotId) => $"{volumeSnapshotId}-system";
    public static string PartId(string groupId, int partitionNumber) => $"{groupId}-p{partitionNumber}";

    /// <summary>
    /// Builds a disk group snapshot for a volume snapshot: backup parts for boot partitions
    /// plus the volume part itself. `boot` are freshly backed-up partitions after hole
    /// recording; free space at the end is not backed up.
    /// </summary>
    public static DiskSnapshot Create(
        string groupId,
        DateTimeOffset created,
        string machine,
        SystemVolumePlan plan,
        string volumeSnapshotId,
        IReadOnlyList<DiskBackupPart> boot,
        DiskSnapshotHead head = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeSnapshotId);
        ArgumentNullException.ThrowIfNull(boot);

        var layout = DiskLayout.From(plan.Disk, plan.Volume.Offset);
        // Partition numbers that have a part; the stored layout keeps only these, so space that
        // was not backed up stays out.
        var zalohovane = boot.Select(p => p.Partition.Number).Append(plan.Volume.Number).ToHashSet();
        // Parts are sorted by disk offset, so the volume lands among the boot parts in its real
        // position.
        var parts = boot
            .Select(p => (p.Partition.Offset, Part: new DiskSnapshotPart(
                p.Partition.Number, p.Kind.ToString(), p.Backup.SnapshotId)))
            .Append((plan.Volume.Offset, Part: new DiskSnapshotPart(
                plan.Volume.Number, "FileSystem", volumeSnapshotId)))
            .OrderBy(x => x.Offset)
            .Select(x => x.Part)
            .ToList();

        return new DiskSnapshot
        {
            Id = groupId,
            Created = created,
            Machine = machine,
            Scope = "system",
            Disk = layout with { Partitions = [.. layout.Partitions.Where(p => zalohovane.Contains(p.Number))] },
            Parts = parts,
            Head = head,
        };
    }
}
