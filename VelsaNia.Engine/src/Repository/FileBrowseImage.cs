using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Builds a browsable image from a volume backup: a one-partition plan on a synthetic
/// basic-data disk, restored into a VHDX under <c>VelsaNia-soubory</c> named
/// <c>velsania-soubory-&lt;snapshot&gt;-&lt;time&gt;.vhdx</c>.
/// </summary>
public static class FileBrowseImage
{
    public const string FolderName = "VelsaNia-soubory";
    public const string FilePrefix = "velsania-soubory-";

    // Image sizes round up to this, and the synthetic disk keeps this much room
    // before and after the partition.
    private const long Tail = 1024 * 1024;

    /// <summary>
    /// The snapshots a Browse image may be planned from, in <paramref name="repository"/>:
    /// <paramref name="volume"/> itself when given, otherwise the snapshots behind the
    /// file-system parts of <paramref name="disk"/> whose snapshot files exist. Empty when
    /// there is nothing to browse.
    /// </summary>
    public static IReadOnlyList<SnapshotHeader> Candidates(BackupRepository repository,
        DiskSnapshot? disk, SnapshotHeader? volume)
    {
        ArgumentNullException.ThrowIfNull(repository);
        // A given volume wins, and the disk is then ignored.
        if (volume is not null)
            return [volume];
        if (disk is null)
            return [];
        var headers = new List<SnapshotHeader>();
        foreach (var part in disk.Parts
            .Where(p => HasFiles(disk, p)))
        {
            var path = repository.Layout.SnapshotFile(part.SnapshotId);
            // Parts whose snapshot file is missing are dropped without error.
            if (File.Exists(path))
                headers.Add(SnapshotManifest.ReadHeader(path));
        }
        return headers;
    }

    /// <summary>
    /// Whether <paramref name="part"/> of <paramref name="disk"/> carries a browsable
    /// file-system volume: a file-system part on a partition of unknown or basic-data role.
    /// </summary>
    public static bool HasFiles(DiskSnapshot disk, DiskSnapshotPart part)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(part);
        if (!string.Equals(part.Kind, "FileSystem", StringComparison.OrdinalIgnoreCase))
            return false;
        var layout = disk.Disk.Partitions.FirstOrDefault(p => p.Number == part.PartitionNumber);
        // A part with no matching partition, or a role that does not parse, counts as browsable.
        return layout is null || !Enum.TryParse<PartitionRole>(layout.Role, out var role) ||
            role is PartitionRole.Unknown or PartitionRole.BasicData;
    }

    /// <summary>A one-partition plan for a file backup: a copy of <paramref name="volume"/>’s own plan
    /// on a synthetic basic-data disk sized to the restored image.</summary>
    public static DiskSnapshot Plan(BackupRepository repository, SnapshotHeader volume)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(volume);
        // The synthetic disk takes the source disk’s sector size, and every partition
        // on it is relabelled basic data, without a name.
        var diskLayout = SnapshotManifest.ReadDiskLayout(repository.Layout.SnapshotFile(volume.Id));
        // Falls back to 512 when there is no layout or its sector size is zero.
        var bps = diskLayout is { BytesPerSector: > 0 } ? diskLayout.BytesPerSector : 512;
        // Rounds up to a whole MiB: 1.5 MiB becomes 2 MiB, and exact multiples stay as they are.
        var imageBytes = (volume.VolumeBytes + Tail - 1) / Tail * Tail;
        // The disk has a margin before and after, around at least one Tail of data. A 2 MiB image
        // gives a 4 MiB disk; a zero-byte volume gives 3 MiB.
        var similar = new DiskInfo(-1, "VelsaNia", null, StorageBusType.FileBackedVirtual,
            Tail + Math.Max(imageBytes, Tail) + Tail, bps,
            PartitionStyle.Gpt, null, [], false);
        var plan = VolumeOnEmptyDisk.Plan(volume, diskLayout, similar);
        // Record copies leave the plan returned by VolumeOnEmptyDisk unchanged.
        return plan with
        {
            Disk = plan.Disk with
            {
                Partitions = plan.Disk.Partitions.Select(p => p with
                {
                    Role = nameof(PartitionRole.BasicData),
                    TypeId = PartitionTypes.BasicData.ToString(),
                    Name = null,
                }).ToList(),
            },
        };
    }

    public static long ImageBytes(BackupRepository repository, DiskSnapshot plan)
        => BootTestOperation.ImageBytes(repository, plan);

    /// <summary>
    /// Writes the image under <paramref name="folder"/> and returns its path.
    /// A failed restore leaves no partial image behind.
    /// </summary>
    public static string Restore(BackupRepository repository, DiskSnapshot plan, string folder,
        Action<DiskRestoreProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Directory.CreateDirectory(folder);
        // A local time down to milliseconds keeps repeated images of the same snapshot in one
        // folder apart, and keeps the name matching CleanUp's pattern.
        var path = Path.Combine(folder, $"{FilePrefix}{plan.Id}-{DateTime.Now:HHmmssfff}.vhdx");
        try
        {
            // The target is disposed before returning, so the image is closed when its path is
            // handed out, and before the catch deletes it.
            using (var target = new ImageDiskTarget(path, plan.Disk.ToPartitionTable(), plan.Disk.SizeBytes))
                new DiskRestoreOperation(repository).Run(plan, target, progress, cancellationToken);
            return path;
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }

    /// <summary>Removes the staged image files a restore left in <paramref name="folder"/>,
    /// and the folder itself once it is empty.</summary>
    public static void CleanUp(string folder)
    {
        if (!Directory.Exists(folder))
            return;
        // Only files with the prefix are removed. Any other file keeps the folder in place.
        foreach (var path in Directory.EnumerateFiles(folder, $"{FilePrefix}*.vhdx"))
            TryDelete(path);
        try
        {
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
