using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>What preparing the volume found, and what that cost, before the first block moved.</summary>
public readonly record struct VolumePrepared(
    TimeSpan SnapshotElapsed,
    int MftRecordSize,
    int MftFragments,
    long OccupiedBytes);

/// <summary>
/// One NTFS volume as its own backup. For the system volume, its boot partitions are
/// backed up with it and the whole is closed by a disk snapshot envelope.
/// </summary>
public sealed class VolumeBackupOperation
{
    private readonly BackupRepository _repository;
    private readonly Platform.IPlatform _platform;

    public VolumeBackupOperation(BackupRepository repository, Platform.IPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(platform);
        _repository = repository;
        _platform = platform;
    }

    /// <summary>
    /// Snapshot, allocation map, chunks, a manifest the next backup can chain from.
    /// </summary>
    /// <remarks>
    /// <paramref name="bootProgress"/> reports the boot partitions of a system volume,
    /// which are backed up one after another once the volume itself is done.
    /// A failed backup is recorded in the repository's history before the failure is rethrown.
    /// </remarks>
    public BackupResult Run(VolumeInfo volume, DateTimeOffset timestamp,
        Action<VolumePrepared>? prepared = null, Action<BackupProgress>? progress = null,
        Action<DiskBackupProgress>? bootProgress = null,
        CancellationToken cancellationToken = default)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            return RunCore(volume, timestamp, prepared, progress, bootProgress, cancellationToken);
        }
        catch (Exception exception)
        {
            // RunCore checks volume for null only after taking the lock, so a null volume still
            // reaches this handler and is recorded with an empty name. The elapsed time covers
            // everything up to the failure.
            RepositoryHistory.RecordFailedBackup(_repository.Layout, volume?.DisplayName ?? string.Empty, exception, watch.Elapsed);
            throw;
        }
    }

    private BackupResult RunCore(VolumeInfo volume, DateTimeOffset timestamp,
        Action<VolumePrepared>? prepared, Action<BackupProgress>? progress,
        Action<DiskBackupProgress>? bootProgress, CancellationToken cancellationToken)
    {
        // The repository is held for writing for the whole run, boot partitions included.
        using var _ = _repository.Lock(RepositoryAccess.Write);
        // This check runs after the lock is taken. A null volume therefore fails while the
        // repository is held, and the failure is still recorded by Run.
        ArgumentNullException.ThrowIfNull(volume);
        // Before the snapshot, not inside it.
        Volumes.BitLocker.RequireEncryptedStorage(_repository, _platform, [volume], null);
        var result = BackupVolume(volume, timestamp, prepared, progress, cancellationToken);
        // Only a system volume goes on to its boot partitions. Any other volume's backup is
        // complete here.
        if (!volume.IsSystem) return result;

        // The boot partitions are backed up one by one, each like a volume, and the
        // DiskSnapshot envelope is saved last.
        var system = SystemVolumeGroup.Plan(volume, _platform.EnumerateDisks());
        // With no boot partitions planned, the volume backup stands alone and no DiskSnapshot
        // envelope is saved.
        if (system == null) return result;
        // The group id is derived from the volume's snapshot id, so every boot part id and the
        // envelope point back to this backup.
        var groupId = SystemVolumeGroup.GroupId(result.SnapshotId);
        var volumes = _platform.EnumerateVolumes();

        var disk = new DiskBackupOperation(_repository, _platform);
        var boot = new List<DiskBackupPart>(system.Boot.Count);
        try
        {
            foreach (var partition in system.Boot)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A fresh 1-based position is captured on each pass, so the progress callback
                // reports this partition's own place, such as 2 of 3.
                int position = boot.Count + 1;
                boot.Add(disk.BackupPartition(system.Disk, partition, volumes,
                    SystemVolumeGroup.PartId(groupId, partition.Number), timestamp,
                    (kind, state) => bootProgress?.Invoke(new DiskBackupProgress(
                        position, system.Boot.Count, partition, kind, state)), cancellationToken));
            }

            // A disk head that cannot be read leaves the envelope without an encoded head, and it
            // is still saved.
            var head = Volumes.DiskHead.Read(_platform, system.Disk);
            _repository.SaveDiskSnapshot(SystemVolumeGroup.Create(groupId, timestamp,
                Environment.MachineName, system, result.SnapshotId,
                boot, head == null ? null : _repository.EncodeDiskHead(head)));
        }
        catch
        {
            // The envelope is the last save, so a failure here leaves no snapshot naming
            // these records; the boot partition backups already written are discarded.
            DiskBackupOperation.Discard(_repository, boot.Select(p => p.Backup.SnapshotId));
            // Only the boot partition backups are discarded. The volume backup in result stays in
            // the repository.
            throw;
        }
        // Fold the boot partitions' counters in so the headline shows what the whole
        // backup cost and wrote.
        return result with
        {
            BytesRead = result.BytesRead + boot.Sum(p => p.Backup.BytesRead),
            BytesWritten = result.BytesWritten + boot.Sum(p => p.Backup.BytesWritten),
            BlocksStored = result.BlocksStored + boot.Sum(p => p.Backup.BlocksStored),
            BlocksReused = result.BlocksReused + boot.Sum(p => p.Backup.BlocksReused),
            PacksCreated = result.PacksCreated + boot.Sum(p => p.Backup.PacksCreated),
            Elapsed = result.Elapsed + boot.Aggregate(TimeSpan.Zero, (sum, p) => sum + p.Backup.Elapsed),
            EncodeRetries = result.EncodeRetries + boot.Sum(p => p.Backup.EncodeRetries),
            BootPartitions = boot.Count,
            SystemGroupId = groupId,
        };
    }

    private BackupResult BackupVolume(VolumeInfo volume, DateTimeOffset timestamp,
        Action<VolumePrepared>? prepared, Action<BackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        using var snapshot = _platform.Snapshots.CreateSnapshot(volume.Id);
        // The watch is stopped here so SnapshotElapsed counts only the snapshot's creation, not
        // the reads that follow.
        watch.Stop();

        // Both the snapshot and the reader stay open until BackupOperation.Run returns, because
        // the reader reads from the snapshot's device.
        using var source = _platform.OpenReader(snapshot.DevicePath);
        var ntfs = FileSystems.NtfsVolume.Open(source);
        var map = ntfs.ReadAllocationMap();
        prepared?.Invoke(new VolumePrepared(
            watch.Elapsed, ntfs.Boot.MftRecordSize, ntfs.MftFragments, map.TotalBytes));

        // Everything about the backup except the blocks themselves.
        var header = new SnapshotHeader
        {
            Id = SnapshotNaming.For(volume, timestamp),
            Created = timestamp,
            Machine = Environment.MachineName,
            VolumeName = volume.DisplayName,
            VolumeId = volume.Id,
            FileSystem = volume.FileSystem,
            VolumeBytes = ntfs.Boot.VolumeBytes,
            OccupiedBytes = map.TotalBytes,
            BlockSize = _repository.Config.BlockSize,
            EncryptedByBitLocker = Engine.Volumes.BitLocker.IsEncryptedForNote(_platform, volume),
        };

        // The layout of the source disk, when it can be found. Without it the image is
        // still correct: every stored block maps to the right place, and the rest reads
        // as zeros, which is exactly what an empty disk contains.
        var disk = DescribeDisk(volume);

        return new BackupOperation(_repository).Run(
            source, map, header, ntfs.Boot.VolumeBytes, disk, progress,
            cancellationToken: cancellationToken);
    }

    private DiskLayout? DescribeDisk(VolumeInfo volume)
    {
        // The first extent backed by real disk space locates the partition on its disk.
        var extent = volume.DiskExtents.FirstOrDefault(e => e.CoversRealSpace);
        // FirstOrDefault yields a default extent when no extent covers real space, and its zero
        // Length is what marks that case.
        if (extent.Length == 0)
            return null;

        var disk = _platform.EnumerateDisks().FirstOrDefault(d => d.Number == extent.DiskNumber);
        // If the disk is not among the enumerated disks, the backup is taken without a layout.
        return disk == null ? null : DiskLayout.From(disk, extent.Offset);
    }
}
