namespace VelsaNia.Engine.Volumes;

/// <summary>
/// A mounted volume and the facts about it that size a backup job: how much
/// of it is really used, and whether its file system has a used-block map.
/// </summary>
public sealed record VolumeInfo(
    // \\?\Volume{guid}\ — mount points can be renamed, this cannot.
    string Id,
    IReadOnlyList<string> MountPoints,
    string Label,
    string FileSystem,
    VolumeKind Kind,
    long TotalBytes,
    long FreeBytes,
    int BytesPerCluster,
    bool IsSystem,
    bool IsReadOnly,
    IReadOnlyList<VolumeDiskExtent> DiskExtents,
    VolumeExclusionReason ExclusionReason)
{

    /// <summary>
    /// Comes out negative if FreeBytes is reported above TotalBytes; nothing here clamps it.
    /// </summary>
    public long UsedBytes => TotalBytes - FreeBytes;

    /// <summary>"C: (Label)" or, without a letter, the label, without a label, the id —
    /// never a blank where a name should be.</summary>
    public string DisplayName
    {
        get
        {
            // Only the first mount point names the volume, its trailing backslash dropped so "C:\"
            // shows as "C:".
            string? root = MountPoints.Count > 0 ? MountPoints[0].TrimEnd('\\') : null;
            if (root is not null && !string.IsNullOrWhiteSpace(Label)) return $"{root} ({Label})";
            return root ?? (string.IsNullOrWhiteSpace(Label) ? Id : Label);
        }
    }

    /// <summary>
    /// No exclusion reason recorded: the volume can be included in an image
    /// backup.
    /// </summary>
    public bool IsImageBackupCandidate =>
        ExclusionReason == VolumeExclusionReason.None;

    /// <summary>
    /// A volume with two extents on disk 1 yields disk 1 once.
    /// </summary>
    public IEnumerable<int> DiskNumbers => DiskExtents.Select(e => e.DiskNumber).Distinct();

    /// <summary>
    /// NTFS is the one file system with a used-block map; everything else is
    /// estimated as a read of every byte on the volume.
    /// </summary>
    public bool SupportsUsedBlockMap => FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For NTFS only allocated clusters are read: 500 GB total with 120 GB free estimates 380 GB,
    /// any other file system the full 500 GB.
    /// </summary>
    public long EstimatedReadBytes => SupportsUsedBlockMap ? UsedBytes : TotalBytes;

    /// <summary>
    /// The volume a folder lives on: the longest first mount point that
    /// prefixes it — D:\Wiki\ over D:\ on nested mounts.
    /// </summary>
    public static VolumeInfo? Containing(IEnumerable<VolumeInfo> volumes, string folder) =>
        volumes.Where(v => v.MountPoints.Count > 0)
               .Where(v => folder.StartsWith(v.MountPoints[0], StringComparison.OrdinalIgnoreCase))
               .MaxBy(v => v.MountPoints[0].Length);
}
