using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Progress of one part of a disk backup - the <see cref="BackupProgress"/> of that part, and its
/// place among the parts of the same disk, counted from 1.
/// </summary>
public readonly record struct DiskBackupProgress(int PartIndex, int PartCount, PartitionInfo Partition,
    PartitionBackupKind Kind, BackupProgress Part);

/// <summary>One backed-up part of a disk: the partition, how it was read, and its backup.</summary>
public sealed record DiskBackupPart(PartitionInfo Partition, PartitionBackupKind Kind, BackupResult Backup);

/// <summary>The result of a whole disk backup, with the parts' counters summed.</summary>
public sealed record DiskBackupResult(string Id, IReadOnlyList<DiskBackupPart> Parts, TimeSpan Elapsed)
{
    public long BytesRead => Parts.Sum(p => p.Backup.BytesRead);

    public long BytesWritten => Parts.Sum(p => p.Backup.BytesWritten);

    public long BlocksStored => Parts.Sum(p => p.Backup.BlocksStored);

    public long BlocksReused => Parts.Sum(p => p.Backup.BlocksReused);

    public int EncodeRetries => Parts.Sum(p => p.Backup.EncodeRetries);

    public long UnreadableBytes => Parts.Sum(p => p.Backup.UnreadableBytes);

    public long UnreadableCount => Parts.Sum(p => p.Backup.UnreadableCount);

    public bool HasHoles => UnreadableBytes > 0;

    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesRead / Elapsed.TotalSeconds : 0;
}
