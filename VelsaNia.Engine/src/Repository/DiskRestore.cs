using System.Diagnostics;

using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Průběh obnovy jedné části disku - <see cref="RestoreProgress"/>, který vedla obnova té části,
/// a její pořadí mezi částmi téhož disku.
/// </summary>
public readonly record struct DiskRestoreProgress(int PartIndex, int PartCount, PartitionLayout Partition, RestoreProgress Part);

/// <summary>Jedna obnovená část disku a její výsledek.</summary>
/// <param name="Partition">Vytvořená část disku.</param>
/// <param name="Restore">Výsledek obnovy jejího obrazu.</param>
public sealed record DiskRestorePart(PartitionLayout Partition, RestoreResult Restore);

/// <summary>Výsledek obnovy celého disku.</summary>
/// <param name="Parts">Obnovené části v pořadí, v jakém jsou na disku.</param>
/// <param name="Elapsed">Doba obnovy.</param>
public sealed record DiskRestoreResult(IReadOnlyList<DiskRestorePart> Parts, TimeSpan Elapsed)
{
    /// <summary>Celkem zapsáno.</summary>
    public long BytesWritten => Parts.Sum(p => p.Restore.BytesWritten);

    /// <summary>Celkem přečteno ze zdroje.</summary>
    public long BytesFetched => Parts.Sum(p => p.Restore.BytesFetched);

    /// <summary>Celkem obnovených bloků.</summary>
    public long BlocksRestored => Parts.Sum(p => p.Restore.BlocksRestored);

    /// <summary>Rychlost zápisu (B/s).</summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesWritten / Elapsed.TotalSeconds : 0;
}

/// <summary>
/// Obnova celého disku: rozvrh částí z manifestu, každá část svým obnovovacím postupem zpět
/// přesně na svůj offset.
/// </summary>
/// <remarks>
/// Volá se se zámkem na čtení nad repozitářem.
/// </remarks>
public sealed class DiskRestoreOperation
{
    readonly BackupRepository _repository;

    /// <summary>Vytvoří obnovu nad daným repozitářem.</summary>
    public DiskRestoreOperation(BackupRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    /// <summary>
    /// Obnoví disk na cíl. Tabulka částí se zapíše až nakonec, po úspěšných datech.
    /// </summary>
    /// <exception cref="RepositoryException">V záloze chybí části.</exception>
    public DiskRestoreResult Run(DiskSnapshot snapshot, IDiskTarget target, Action<DiskRestoreProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Run(snapshot, target, damage: null, progress, cancellationToken);

    /// <summary>
    /// Obnova disku s ohledem na poškozené části, které řídí <see cref="DamagePolicy"/>.
    /// </summary>
    /// <exception cref="RepositoryException">V záloze chybí části; hlavička disku je poškozená.</exception>
    public DiskRestoreResult Run(DiskSnapshot snapshot, IDiskTarget target, DamagePolicy? damage,
        Action<DiskRestoreProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using IDisposable guard = _repository.Lock(RepositoryAccess.Read);

        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(target);

        // Every part file must exist before anything is written, so a restore never starts on an
        // incomplete backup.
        IReadOnlyList<string> missing = FindMissingParts(snapshot);
        if (missing.Count > 0)
        {
            throw new RepositoryException(Resources.Strings.ErrorDiskRestoreMissingParts(string.Join(", ", missing)));
        }

        // The head is decoded before the target is touched, so a damaged head stops the restore
        // while the disk is still unchanged.
        byte[]? head = ReadHead(snapshot);

        // The old table is cleared first, so the target never shows stale partitions over data
        // that is being rewritten.
        target.ClearPartitionTable();

        DiskRestoreResult result = RestoreParts(snapshot, target, progress, damage, cancellationToken);

        // The table is written only after every part restored, so a cancelled or failed restore
        // leaves no table pointing at half-written partitions.
        target.WritePartitionTable();

        if (head != null)
        {
            // The boot header goes last, after the table, and is built from the saved layout
            // rather than from the target.
            DiskHead.Write(target, head, snapshot.Disk.ToPartitionTable());
            target.Flush();
        }

        return result;
    }

    byte[]? ReadHead(DiskSnapshot snapshot)
    {
        if (snapshot.Head is null)
        {
            return null;
        }

        try
        {
            return _repository.DecodeDiskHead(snapshot.Head);
        }
        catch (InvalidDataException ex)
        {
            // Only decode failures are wrapped; other exceptions pass through unchanged.
            throw new RepositoryException(Resources.Strings.ErrorDiskRestoreHeadDamaged, ex);
        }
    }

    DiskRestoreResult RestoreParts(DiskSnapshot snapshot, IRandomAccessWriter disk, Action<DiskRestoreProgress>? progress,
        DamagePolicy? damage, CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        IReadOnlyList<DiskSnapshotPart> parts = Restorable(snapshot);
        List<DiskRestorePart> restored = new(parts.Count);
        int index = 0;

        foreach (DiskSnapshotPart member in parts)
        {
            // Cancellation is checked between parts; a cancel leaves earlier parts written and no
            // partition table.
            cancellationToken.ThrowIfCancellationRequested();

            index++;

            // A part whose partition number is absent from the layout cannot be placed on the
            // disk, so the restore stops here.
            PartitionLayout partition = snapshot.Disk.Partitions.FirstOrDefault(p => p.Number == member.PartitionNumber)
                ?? throw new RepositoryException(Resources.Strings.ErrorDiskRestoreUnknownPartition(member.PartitionNumber));

            SnapshotManifest manifest = SnapshotManifest.Load(_repository.Layout.SnapshotFile(member.SnapshotId));

            // Zápis přes rozsah části: obnova části pracuje s adresami od začátku části,
            // rozsah je posune na offset části na disku a omezí na její délku.
            int position = index;
            // Part addresses start at zero; the writer shifts them by the partition offset and
            // limits them to its length, so one part cannot spill into its neighbour.
            using (PartitionWriter partWriter = new(disk, partition.Offset, partition.Length, false))
            {
                if (damage is not null)
                {
                    // The policy is shared across parts, so it is pointed at the current partition
                    // before that partition's damage is handled.
                    damage.Part = partition.Number;
                }

                // The progress callback uses position, a per-iteration copy, because the lambda
                // would otherwise capture index and see its later value.
                RestoreResult result = new RestoreOperation(_repository).Run(manifest, partWriter, damage,
                    state => progress?.Invoke(new DiskRestoreProgress(position, parts.Count, partition, state)),
                    cancellationToken);

                restored.Add(new DiskRestorePart(partition, result));
            }
        }

        // One flush after all parts, before the caller writes the partition table.
        disk.Flush();
        stopwatch.Stop();

        return new DiskRestoreResult(restored, stopwatch.Elapsed);
    }

    /// <summary>
    /// Obnovitelné části, které v repozitáři nejsou.
    /// </summary>
    public IReadOnlyList<string> FindMissingParts(DiskSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        return Restorable(snapshot)
            .Where(part => !File.Exists(_repository.Layout.SnapshotFile(part.SnapshotId)))
            .Select(part => part.SnapshotId)
            .ToList();
    }

    internal static IReadOnlyList<DiskSnapshotPart> Restorable(DiskSnapshot snapshot)
    {
        PartitionTable table = snapshot.Disk.ToPartitionTable();

        List<DiskSnapshotPart> parts = [];

        // Source order is kept; the parts are not sorted by offset here.
        parts.AddRange(snapshot.Parts.Where(part =>
        {
            PartitionLayout? partition = snapshot.Disk.Partitions.FirstOrDefault(p => p.Number == part.PartitionNumber);

            // Parts with no matching partition are kept so that RestoreParts reports them as
            // unknown instead of silently skipping them.
            return partition is null || MbrExtended.RestoresData(table, partition.TypeId);
        }));

        return parts.AsReadOnly();
    }
}
