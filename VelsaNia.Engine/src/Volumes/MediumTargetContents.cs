namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Co už je na disku, na který se má obnovit: kolik místa leží v oddílech bez rozpoznaného svazku
/// a které zálohy se na jeho svazcích nacházejí.
/// </summary>
public static class MediumTargetContents
{
    /// <summary>Od tohoto množství neviditelných dat se varuje.</summary>
    public const long UnseenWarningBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Součet délek oddílů, ke kterým není rozpoznaný svazek se souborovým systémem. Rozšířený
    /// oddíl, oddíl EFI a MSR se nepočítají.
    /// </summary>
    public static long UnseenBytes(DiskInfo disk, IReadOnlyList<VolumeInfo> volumesOnDisk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(volumesOnDisk);

        long total = 0;
        foreach (var partition in disk.Partitions)
        {
            // These partitions hold no user data of their own, so they never count as unseen.
            if (MbrExtended.IsContainer(disk.PartitionStyle, partition)
                || partition.Role is PartitionRole.EfiSystem or PartitionRole.MicrosoftReserved)
                continue;
            // A volume is matched to a partition only by disk number and exact start offset; a
            // volume starting elsewhere does not count.
            var volume = volumesOnDisk.FirstOrDefault(v
                => v.DiskExtents.Any(extent => extent.DiskNumber == disk.Number && extent.Offset == partition.Offset));
            // A partition whose file system is "?" or whose size is zero or less counts as unseen,
            // just like one with no volume.
            if (volume is null || volume.FileSystem == "?" || volume.TotalBytes <= 0)
                total += partition.Length;
        }

        return total;
    }

    /// <summary>Překračuje množství neviditelných dat mez pro varování?</summary>
    public static bool HasUnseenData(DiskInfo disk, IReadOnlyList<VolumeInfo> volumesOnDisk)
        => UnseenBytes(disk, volumesOnDisk) > UnseenWarningBytes;

    /// <summary>Vyhledá zálohy na svazcích disku.</summary>
    public static IReadOnlyList<Repository.RepositoryFinder.Found> RepositoriesOn(IReadOnlyList<VolumeInfo> volumesOnDisk)
    {
        ArgumentNullException.ThrowIfNull(volumesOnDisk);

        // The first mount point is the search root, falling back to the volume id. Volumes with no
        // size, and blank roots, are left out.
        var roots = volumesOnDisk.Where(v => v.TotalBytes > 0)
                                 .Select(v => v.MountPoints.Count > 0 ? v.MountPoints[0] : v.Id)
                                 .Where(root => !string.IsNullOrWhiteSpace(root))
                                 .ToList();
        return Repository.RepositoryFinder.Search(roots, 2);
    }
}
