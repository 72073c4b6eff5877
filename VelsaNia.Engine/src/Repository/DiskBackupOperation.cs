using System.Diagnostics;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Backs an entire <see cref="DiskInfo"/> up, as one unit: every partition that carries data is backed
/// up on its own but recorded in a single <see cref="DiskSnapshot"/>, together with the disk's head as
/// read from the device.
/// </summary>
/// <remarks>
/// How each partition is read:
/// <list type="bullet">
/// <item><description>a volume that supports a used-block map and shadow copies is backed up through a
///   shadow copy, with only the clusters in use;</description></item>
/// <item><description>otherwise, when the sources are quiescent and the partition parses as NTFS, it is
///   read offline through its file system;</description></item>
/// <item><description>anything else is copied raw.</description></item>
/// </list>
/// </remarks>
public sealed class DiskBackupOperation
{
    private readonly BackupRepository _repository;
    private readonly IPlatform _platform;

    public DiskBackupOperation(BackupRepository repository, IPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(platform);
        _repository = repository;
        _platform = platform;
    }

    public DiskBackupResult Run(DiskInfo disk, DateTimeOffset timestamp,
        Action<DiskBackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            return RunCore(disk, timestamp, progress, cancellationToken);
        }
        catch (Exception exception)
        {
            RepositoryHistory.RecordFailedBackup(_repository.Layout,
                disk?.Model ?? Strings.HistoryWholeDisk(disk?.Number ?? 0), exception, sw.Elapsed);
            throw;
        }
    }

    private DiskBackupResult RunCore(DiskInfo disk, DateTimeOffset timestamp,
        Action<DiskBackupProgress>? progress, CancellationToken cancellationToken)
    {
        // The write lock is taken before anything else and held until the disk snapshot is saved
        // or the partial snapshots are discarded, so no other writer sees a half-finished disk
        // backup.
        using var _ = _repository.Lock(RepositoryAccess.Write);
        ArgumentNullException.ThrowIfNull(disk);
        if (disk.Partitions.Count == 0)
            throw new RepositoryException(Strings.ErrorDiskBackupNoPartitions(disk.DisplayName));

        var table = PartitionTable.FromDisk(disk);
        // Only partitions that carry data are backed up, so partitions.Count, and with it the
        // progress total, can be smaller than disk.Partitions.Count.
        var partitions = disk.Partitions.Where(p => MbrExtended.CarriesData(table, p)).ToList();
        var sw = Stopwatch.StartNew();
        // The id is the local time to the second, followed by the disk number, as in
        // "yyyyMMdd-HHmmss-disk2". Each partition snapshot adds "-p" and the partition number to
        // it. Two backups of the same disk within one second get the same id.
        var diskSnapshotId = $"{timestamp.LocalDateTime:yyyyMMdd-HHmmss}-disk{disk.Number}";
        var layout = DiskLayout.From(disk);

        var volumes = _platform.EnumerateVolumes();
        // The encryption check covers only the volumes that will go through a shadow copy, plus
        // the disk itself. It runs before any partition is read, so a refusal leaves nothing to
        // discard.
        BitLocker.RequireEncryptedStorage(_repository, _platform,
            from partition in partitions
            select FindVolume(volumes, disk.Number, partition)
            into volume
            where CanReadThroughFileSystem(volume)
            select volume!,
            [disk]);

        var parts = new List<DiskBackupPart>(partitions.Count);
        var snapshotParts = new List<DiskSnapshotPart>(partitions.Count);
        try
        {
            var position = 0;
            foreach (var partition in partitions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                position++;
                // position is copied so that each progress callback reports the position of its
                // own partition, counted from 1, out of partitions.Count.
                var captured = position;

                var part = BackupPartition(disk, partition, volumes,
                    $"{diskSnapshotId}-p{partition.Number}", timestamp,
                    (kind, state) =>
                        progress?.Invoke(new DiskBackupProgress(captured, partitions.Count, partition, kind, state)),
                    cancellationToken);

                // A part is recorded only after its backup returns. The discard below therefore
                // deletes only completed partition snapshots, never the one that was in progress.
                parts.Add(part);
                snapshotParts.Add(new DiskSnapshotPart(partition.Number, part.Kind.ToString(), part.Backup.SnapshotId));
            }

            // The head is read from the device; when there is none, the snapshot records no head.
            var head = DiskHead.Read(_platform, disk);
            _repository.SaveDiskSnapshot(new DiskSnapshot
            {
                Id = diskSnapshotId,
                Created = timestamp,
                Machine = Environment.MachineName,
                Disk = layout,
                Parts = snapshotParts,
                Head = head is null ? null : _repository.EncodeDiskHead(head),
            });
        }
        catch
        {
            // A disk backup is all-or-nothing: the partition snapshots already taken are deleted
            // rather than left behind without a disk snapshot naming them.
            Discard(_repository, snapshotParts.Select(part => part.SnapshotId));
            throw;
        }

        // The elapsed time covers only the backup itself; the time spent waiting for the lock is
        // excluded.
        sw.Stop();
        return new DiskBackupResult(diskSnapshotId, parts, sw.Elapsed);
    }

    /// <summary>
    /// Deletes the given snapshots, as left behind by a disk backup that did not complete.
    /// </summary>
    internal static void Discard(BackupRepository repository, IEnumerable<string> snapshotIds)
    {
        foreach (var snapshotId in snapshotIds)
        {
            var file = repository.Layout.SnapshotFile(snapshotId);
            try
            {
                // Snapshots that are already gone are skipped, so discarding the same ids twice
                // does no harm.
                if (File.Exists(file)) repository.Layout.DeleteFile(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A snapshot that cannot be deleted is left where it is.
            }
        }
    }

    /// <summary>
    /// Picks one of the three ways to read a partition and always returns a part, whichever way was
    /// used. Offline and shadow-copy reads are both reported as FileSystem.
    /// </summary>
    internal DiskBackupPart BackupPartition(DiskInfo disk, PartitionInfo partition,
        IReadOnlyList<VolumeInfo> volumes, string snapshotId, DateTimeOffset timestamp,
        Action<PartitionBackupKind, BackupProgress>? progress, CancellationToken cancellationToken)
    {
        var volume = FindVolume(volumes, disk.Number, partition);
        var viaFileSystem = CanReadThroughFileSystem(volume);
        // A partition that cannot go through a shadow copy is read offline only when the sources are
        // quiescent and its file system parses; otherwise it is copied raw.
        var viaOffline = !viaFileSystem && _platform.SourcesAreQuiescent
                         && IsOfflineReadable(disk, partition);

        var kind = viaFileSystem || viaOffline ? PartitionBackupKind.FileSystem : PartitionBackupKind.Raw;
        // The null test on volume only repeats what viaFileSystem already guarantees.
        BackupResult result = viaFileSystem && volume is not null
            ? BackupThroughFileSystem(disk, partition, volume, snapshotId, timestamp,
                state => progress?.Invoke(kind, state), cancellationToken)
            : viaOffline
                ? BackupOfflineFileSystem(disk, partition, snapshotId, timestamp,
                    state => progress?.Invoke(kind, state), cancellationToken)
                : BackupRaw(disk, partition, snapshotId, timestamp,
                    state => progress?.Invoke(kind, state), cancellationToken);

        return new DiskBackupPart(partition, kind, result);
    }

    private BackupResult BackupThroughFileSystem(DiskInfo disk, PartitionInfo partition, VolumeInfo volume,
        string snapshotId, DateTimeOffset timestamp, Action<BackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Declaration order means the reader is disposed before the shadow copy it reads from.
        using var shadow = _platform.Snapshots.CreateSnapshot(volume.Id);
        using var reader = _platform.OpenReader(shadow.DevicePath);
        var ntfs = NtfsVolume.Open(reader);
        var extents = ntfs.ReadAllocationMap();

        var header = new SnapshotHeader
        {
            Id = snapshotId,
            Created = timestamp,
            Machine = Environment.MachineName,
            VolumeName = volume.DisplayName,
            VolumeId = volume.Id,
            FileSystem = volume.FileSystem,
            VolumeBytes = ntfs.Boot.VolumeBytes,
            OccupiedBytes = extents.TotalBytes,
            BlockSize = _repository.Config.BlockSize,
            EncryptedByBitLocker = BitLocker.IsEncryptedForNote(_platform, disk, partition.Offset),
        };

        // Partition runs do not record history of their own, so a disk backup appears in the
        // history once, as a single unit.
        return new BackupOperation(_repository) { RecordsHistory = false }.Run(
            reader, extents, header, ntfs.Boot.VolumeBytes,
            DiskLayout.From(disk, partition.Offset), progress,
            disk.BytesPerSector, cancellationToken);
    }

    /// <summary>
    /// Whether the partition reads cleanly through its own file system straight off the device.
    /// </summary>
    /// <remarks>
    /// Only NTFS parses offline at present.
    /// </remarks>
    private bool IsOfflineReadable(DiskInfo disk, PartitionInfo partition)
    {
        try
        {
            // ownsDisk is true, so disposing the partition reader also closes the device
            // handle opened here.
            using var reader = new PartitionReader(_platform.OpenReader(disk.DevicePath),
                partition.Offset, partition.Length, ownsDisk: true);
            // The parsed map is discarded; BackupOfflineFileSystem opens and reads it again. Both
            // reads have to succeed against the same idle device.
            NtfsVolume.Open(reader).ReadAllocationMap();
            return true;
        }
        catch (Exception exception) when (exception is NtfsException or IOException
            or UnauthorizedAccessException or InvalidDataException)
        {
            // A partition that does not parse is copied raw rather than abandoned.
            return false;
        }
    }

    private BackupResult BackupOfflineFileSystem(DiskInfo disk, PartitionInfo partition, string snapshotId,
        DateTimeOffset timestamp, Action<BackupProgress>? progress, CancellationToken cancellationToken)
    {
        using var reader = new PartitionReader(_platform.OpenReader(disk.DevicePath),
            partition.Offset, partition.Length, ownsDisk: true);
        var ntfs = NtfsVolume.Open(reader);
        var extents = ntfs.ReadAllocationMap();

        var header = new SnapshotHeader
        {
            Id = snapshotId,
            Created = timestamp,
            Machine = Environment.MachineName,
            VolumeName = $"{disk.DisplayName} #{partition.Number}",
            VolumeId = partition.PartitionId?.ToString() ?? $"{disk.DevicePath}#{partition.Number}",
            FileSystem = "NTFS",
            VolumeBytes = ntfs.Boot.VolumeBytes,
            OccupiedBytes = extents.TotalBytes,
            BlockSize = _repository.Config.BlockSize,
        };

        return new BackupOperation(_repository) { RecordsHistory = false }.Run(
            reader, extents, header, ntfs.Boot.VolumeBytes,
            DiskLayout.From(disk, partition.Offset), progress,
            disk.BytesPerSector, cancellationToken);
    }

    private BackupResult BackupRaw(DiskInfo disk, PartitionInfo partition, string snapshotId,
        DateTimeOffset timestamp, Action<BackupProgress>? progress, CancellationToken cancellationToken)
    {
        using var reader = new PartitionReader(_platform.OpenReader(disk.DevicePath),
            partition.Offset, partition.Length, ownsDisk: true);

        var header = new SnapshotHeader
        {
            Id = snapshotId,
            Created = timestamp,
            Machine = Environment.MachineName,
            VolumeName = $"{disk.DisplayName} #{partition.Number}",
            VolumeId = partition.PartitionId?.ToString() ?? $"{disk.DevicePath}#{partition.Number}",
            FileSystem = partition.Role.ToString(),
            VolumeBytes = partition.Length,
            OccupiedBytes = partition.Length,
            BlockSize = _repository.Config.BlockSize,
        };

        // A raw partition has no file system to describe which clusters are in use, so it is read whole.
        return new BackupOperation(_repository) { RecordsHistory = false }.Run(
            reader, ExtentMap.Full(partition.Length), header, partition.Length,
            DiskLayout.From(disk, partition.Offset),
            progress, disk.BytesPerSector, cancellationToken);
    }

    /// <summary>Finds the volume lying on a partition, matching by position rather than by GUID.</summary>
    /// <remarks>
    /// A volume matches when one of its disk extents lies on the same disk and starts at the partition's
    /// offset.
    /// </remarks>
    private static VolumeInfo? FindVolume(IReadOnlyList<VolumeInfo> volumes, int diskNumber,
        PartitionInfo partition)
        => volumes.FirstOrDefault(volume => volume.DiskExtents.Any(extent =>
            extent.DiskNumber == diskNumber && extent.Offset == partition.Offset));

    /// <summary>
    /// All three conditions must hold. A volume that is found but lacks a used-block map or
    /// shadow-copy support falls through to offline or raw reading.
    /// </summary>
    private bool CanReadThroughFileSystem(VolumeInfo? volume)
        => volume is not null
           && volume.SupportsUsedBlockMap
           && _platform.Snapshots.IsVolumeSupported(volume.Id);
}
