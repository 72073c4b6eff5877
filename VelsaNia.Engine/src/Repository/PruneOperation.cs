using System.Text.Json;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Schnitt der Sicherungshistorie.
///
/// Ein Wiederherstellungspunkt ist ein Laufwerk, ein eigenständiges Volume oder
/// eine Dateisicherung — mit allen zugehörigen Dateien. Gelöscht wird immer der
/// ganze Punkt, niemals ein einzelner Teil davon. Geschnitten wird je Bereich.
///
/// Nach dem Löschen werden die Bausteine gezählt, die keine Sicherung mehr
/// erreicht; freigegeben werden sie hier nicht.
/// </summary>
public sealed class PruneOperation(BackupRepository repository)
{
    private readonly BackupRepository _repository = repository ??
        throw new ArgumentNullException(nameof(repository));

    /// <summary>
    /// Alle Wiederherstellungspunkte, der jüngste zuerst: Laufwerke, eigenständige
    /// Volumes und Dateisicherungen.
    /// </summary>
    public IReadOnlyList<RestorePoint> ListRestorePoints()
    {
        // Disk parts are recorded in claimed so the volume pass skips them and each snapshot
        // belongs to only one restore point.
        var points = new List<RestorePoint>();
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<SnapshotHeader> all = _repository.ListSnapshots();

        // Ganze Laufwerke
        foreach (DiskSnapshot disk in _repository.ListDiskSnapshots())
        {
            // The disk file comes first in Files; Run relies on that position to delete it after
            // its parts.
            var files = new List<string> { _repository.Layout.DiskSnapshotFile(disk.Id) };
            foreach (DiskSnapshotPart part in disk.Parts)
            {
                claimed.Add(part.SnapshotId);
                files.Add(_repository.Layout.SnapshotFile(part.SnapshotId));
            }
            // When a disk holds a system volume, the point is grouped under that volume's source
            // key, so it is pruned together with the standalone backups of that volume.
            SnapshotHeader? holder = SystemVolumeGroup.VolumeOf(disk, all);
            points.Add(new RestorePoint(disk.Id, disk.Created,
                holder is null ? "disk:" + (disk.Disk.Model ?? disk.Disk.DiskNumber.ToString(VelsaNia.Engine.Resources.Strings.Culture)) : "volume:" + holder.VolumeId,
                holder is null ? $"{disk.Disk.Model ?? disk.Disk.Style} · {disk.Parts.Count}" : VelsaNia.Engine.Resources.Strings.PointSystemVolume(holder.VolumeName),
                files, WholeDisk: true));
        }

        // Einzelne Volumes, soweit sie nicht schon zu einem Laufwerk gehören.
        foreach (SnapshotHeader snapshot in all)
        {
            // A snapshot already listed as part of a disk is not offered again as its own point;
            // deleting it alone would break the disk point.
            if (claimed.Contains(snapshot.Id))
            {
                continue;
            }
            points.Add(new RestorePoint(snapshot.Id, snapshot.Created,
                "volume:" + snapshot.VolumeId, $"{snapshot.VolumeName} · {snapshot.FileSystem}",
                [_repository.Layout.SnapshotFile(snapshot.Id)], WholeDisk: false));
        }

        // Dateisicherungen
        foreach (string path in _repository.FileSnapshotFiles())
        {
            FileSnapshot file;
            // An unreadable file backup is left out of the list, so it is never planned for
            // deletion either.
            try { file = _repository.LoadFileSnapshot(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidDataException or JsonException)
            {
                continue;
            }
            points.Add(new RestorePoint(file.Id, file.Created, "files:" + file.Source,
                $"{file.Source} · {file.Count}", [path], WholeDisk: false));
        }

        var ordered = new List<RestorePoint>();
        // The sort spans all three kinds, newest first, regardless of the order they were
        // collected in.
        ordered.AddRange(points.OrderByDescending(p => p.Created));
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// Plant den Schnitt über alle Bereiche, schreibt aber noch nichts. Von jedem
    /// Bereich bleibt mindestens sein jüngster Wiederherstellungspunkt.
    /// </summary>
    public PrunePlan Plan(PruneRules rules,
        DateTimeOffset? now = null) => Plan(rules, null, now);

    /// <summary>
    /// Planung mit Bereichsschlüsseln. `null` bedeutet alle.
    ///
    /// Punkte außerhalb der genannten Bereiche bleiben unangetastet.
    /// </summary>
    public PrunePlan Plan(PruneRules rules, IReadOnlyCollection<string>? sources,
        DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        IReadOnlyList<RestorePoint> points = ListRestorePoints();
        if (rules.IsEmpty)
        {
            // With no rules, every point is kept and nothing is protected separately.
            return new PrunePlan(Array.Empty<RestorePoint>(), points, Array.Empty<RestorePoint>());
        }

        DateTimeOffset moment = now ?? DateTimeOffset.Now;
        var deleted = new List<RestorePoint>();
        var kept = new List<RestorePoint>();
        var protectedNewest = new List<RestorePoint>();

        // Source keys compare case-insensitively, matching the grouping below.
        var scoped = sources is null
            ? null
            : new HashSet<string>(sources, StringComparer.OrdinalIgnoreCase);

        foreach (IGrouping<string, RestorePoint> source in points.GroupBy(
            p => p.Source, StringComparer.OrdinalIgnoreCase))
        {
            // Außerhalb des gewählten Bereichs wird nichts geschnitten.
            if (scoped is not null && !scoped.Contains(source.Key))
            {
                // Points from unselected sources go to kept unchanged, so a scoped plan still
                // reports every point.
                kept.AddRange(source);
                continue;
            }

            // Index 0 is each source's newest point; the KeepLast count and the newest-point
            // guarantee both depend on this order.
            List<RestorePoint> ordered = source.OrderByDescending(p => p.Created).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                RestorePoint point = ordered[i];
                // KeepLast 3 keeps indices 0, 1 and 2 of this source; the two rules are combined,
                // so either one is enough to keep a point.
                bool byLast = rules.KeepLast is { } last && i < last;
                // With KeepDays 7, a point 6.5 days old is kept and one exactly 7 days old is not.
                bool byDays = rules.KeepDays is { } days && (moment - point.Created).TotalDays < days;
                if (byLast || byDays)
                {
                    kept.Add(point);
                }
                else if (i == 0)
                {
                    // The newest point escapes deletion even when no rule covers it; it is
                    // reported separately from the points kept by rule.
                    protectedNewest.Add(point);
                }
                else
                {
                    deleted.Add(point);
                }
            }
        }

        var deletedOrdered = new List<RestorePoint>();
        deletedOrdered.AddRange(deleted.OrderByDescending(p => p.Created));
        var keptOrdered = new List<RestorePoint>();
        keptOrdered.AddRange(kept.OrderByDescending(p => p.Created));
        var protectedRange = new List<RestorePoint>();
        protectedRange.AddRange(protectedNewest.OrderByDescending(p => p.Created));
        return new PrunePlan(deletedOrdered.AsReadOnly(), keptOrdered.AsReadOnly(), protectedRange.AsReadOnly());
    }

    /// <summary>
    /// Die Bereiche der Wiederherstellungspunkte, deren Kennung nicht unter den
    /// bekannten ist.
    /// </summary>
    public IReadOnlyList<string> SourcesNotIn(IReadOnlySet<string> knownIds)
    {
        ArgumentNullException.ThrowIfNull(knownIds);
        var result = new List<string>();
        // A source appears once even if several of its points are unknown; the casing of its first
        // point is kept.
        result.AddRange(ListRestorePoints()
            .Where(point => !knownIds.Contains(point.Id))
            .Select(point => point.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
    }

    /// <summary>
    /// Löscht die im Plan bezeichneten Punkte und zählt anschließend die
    /// Bausteine, die keine Sicherung mehr erreicht. Gelöscht wird erst hier.
    /// </summary>
    public PruneResult Run(PrunePlan plan)
    {
        using IDisposable guard = _repository.Lock(RepositoryAccess.Exclusive);
        // This check runs after the exclusive lock is taken, so a null plan still acquires and
        // releases the lock first.
        ArgumentNullException.ThrowIfNull(plan);
        int filesRemoved = 0;
        foreach (RestorePoint point in plan.Delete)
        {
            // Bei einem Laufwerk steht dessen Datei zuerst; sie wird erst nach
            // ihren Teilen gelöscht.
            foreach (string file in point.Files.Skip(point.IsWholeDisk ? 1 : 0))
            {
                if (DeleteIfExists(file))
                {
                    filesRemoved++;
                }
            }
            // Deleting the disk file last means an interrupted run leaves the disk description
            // behind rather than parts with no owner.
            if (point.IsWholeDisk && DeleteIfExists(point.Files[0]))
            {
                filesRemoved++;
            }
        }

        return new PruneResult(plan.Delete.Count, filesRemoved, CountUnreferencedBlocks());
    }

    private bool DeleteIfExists(string path)
    {
        // Files already gone are not counted, so filesRemoved can be lower than the file count of
        // the plan.
        if (!File.Exists(path))
        {
            return false;
        }
        _repository.Layout.DeleteFile(path);
        return true;
    }

    /// <summary>
    /// Bausteine, auf die nach dem Schnitt keine Sicherung mehr verweist.
    /// Gezählt wird der Unterschied zum Bestand; gelöscht wird hier nichts.
    /// </summary>
    private int CountUnreferencedBlocks()
    {
        var referenced = new HashSet<VelsaNia.Engine.Chunking.ChunkId>();
        foreach (string file in _repository.BlockHoldingSnapshotFiles())
        {
            try
            {
                // A file that fails while being read may already have added some of its blocks.
                foreach (VelsaNia.Engine.Chunking.ChunkId id in _repository.BlocksOf(file)) referenced.Add(id);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
            {
                // Eine unlesbare Datei hält nichts vor.
            }
        }
        // Math.Max keeps the result from going below zero when more blocks are referenced than
        // KnownBlocks reports.
        return Math.Max(0, _repository.KnownBlocks - referenced.Count);
    }
}
