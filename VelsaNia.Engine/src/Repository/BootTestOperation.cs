using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Boot a snapshot's disk as a machine would: every Restorable member in one image, the
/// (already translated) partition table, then the disk's generation through the host's
/// virtualizer. The result is the verdict and the boot path that produced it — never a bare bool.
/// </summary>
/// <remarks>
/// Read lock for the whole operation: restoring from a snapshot opens its manifest and packs,
/// which is Read-locked access — and nothing here commits.
///
/// The work folder receives a dynamic image. The folder is created when it is missing. After the
/// test it is removed only when it is empty and was either created by this call or is named
/// <see cref="FolderName"/>. Before image creation it requires <c>ImageBytes +
/// ReserveBytes</c> free on the destination volume so a nearly full disk is refused cleanly.
/// </remarks>
public sealed class BootTestOperation
{
    private readonly BackupRepository _repository;
    private readonly IBootTestHost _host;

    /// <summary>Subfolder VelsaNia owns in the boot-test work folder. Only this exact folder is removed.</summary>
    public const string FolderName = "VelsaNia-boot-test";

    /// <summary>
    /// Free space, beyond the image itself, a boot test must leave on its volume: the
    /// engine refuses rather than fill the disk with the check.
    /// </summary>
    public const long ReserveBytes = 10737418240; // 10 GB

    public BootTestOperation(BackupRepository repository, IBootTestHost host)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(host);
        _repository = repository;
        _host = host;
    }

    /// <summary>Resolve and boot a snapshot's disk; the image is removed afterwards unless <paramref name="keepImage"/>.</summary>
    public BootTestResult Run(
        DiskSnapshot snapshot,
        string workFolder,
        int memoryMb = 4096,
        bool secureBoot = true,
        TimeSpan? timeout = null,
        bool keepImage = false,
        System.Action<DiskRestoreProgress>? restoring = null,
        System.Action<BootTestStage>? stage = null,
        CancellationToken cancellationToken = default)
    {
        // The lock is taken before the argument checks, so even invalid calls wait for Read
        // access.
        using (_repository.Lock(RepositoryAccess.Read))
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            ArgumentException.ThrowIfNullOrWhiteSpace(workFolder);

            var imageBytes = ImageBytes(snapshot);
            var free = FreeBytes(workFolder);
            // When the free space can't be read (null), the check is skipped instead of refusing.
            // With a 30 GB image the volume needs at least 40 GB free.
            if (free is { } volumeFree && volumeFree < imageBytes + ReserveBytes)
                throw new BootTestSpaceException(workFolder, imageBytes, volumeFree);

            // This is recorded before CreateDirectory, so cleanup only treats the folder as its
            // own when this call made it.
            var createdWorkFolder = !Directory.Exists(workFolder);
            Directory.CreateDirectory(workFolder);
            var imagePath = Path.Combine(workFolder, "velsania-boottest-" + snapshot.Id + ".vhdx");
            try
            {
                var table = snapshot.Disk.ToPartitionTable();
                // The image is disposed before the host boots it, so the virtualizer gets a closed
                // file.
                using (var disk = new ImageDiskTarget(imagePath, table, snapshot.Disk.SizeBytes))
                    new DiskRestoreOperation(_repository).Run(snapshot, disk, restoring, cancellationToken);

                var firmware = FirmwareFor(snapshot.Disk);
                var result = _host.Run(
                    imagePath,
                    memoryMb,
                    firmware,
                    secureBoot && firmware == BootFirmware.Uefi,
                    timeout ?? TimeSpan.FromMinutes(5),
                    stage,
                    cancellationToken);

                RepositoryHistory.Record(
                    _repository.Layout,
                    HistoryEventKind.BootTest,
                    result.Verdict == BootVerdict.Booted ? HistoryOutcome.Succeeded
                    : result.Verdict == BootVerdict.Failed ? HistoryOutcome.Failed
                    : HistoryOutcome.FoundProblems,
                    snapshot.Id,
                    result.BootPath,
                    0, 0,
                    result.Elapsed);

                return result;
            }
            catch (RepositoryException ex)
            {
                RepositoryHistory.Record(
                    _repository.Layout,
                    HistoryEventKind.BootTest,
                    HistoryOutcome.Failed,
                    snapshot.Id,
                    ex.Message,
                    0, 0,
                    default);
                throw;
            }
            finally
            {
                // The image is deleted even on failure or cancellation unless keepImage is set.
                if (!keepImage)
                {
                    if (File.Exists(imagePath)) TryDelete(imagePath);
                    // A folder that already existed is removed only when its last name is
                    // FolderName, compared case-insensitively. TryDeleteEmptyFolder also leaves it
                    // in place unless it is empty.
                    if (createdWorkFolder
                        || string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(workFolder)), FolderName, StringComparison.OrdinalIgnoreCase))
                        TryDeleteEmptyFolder(workFolder);
                }
            }
        }
    }

    /// <summary>BIOS for an MBR disk without an EFI system partition, UEFI otherwise.</summary>
    public static BootFirmware FirmwareFor(DiskLayout disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        bool JeOddilEfi(PartitionLayout p) =>
            p.Role == "EfiSystem"
            || string.Equals(p.TypeId?.Trim().TrimStart('0', 'x', 'X'), "ef", StringComparison.OrdinalIgnoreCase);
        // Any style other than MBR gets UEFI. An MBR disk gets UEFI only when it has a partition
        // with the EfiSystem role or type id "ef", written with or without leading zeros or "0x".
        return disk.StyleValue != PartitionStyle.Mbr || disk.Partitions.Any(JeOddilEfi)
            ? BootFirmware.Uefi
            : BootFirmware.Bios;
    }

    /// <summary>Flat-sector size of the image this snapshot needs (before the volume reserve).</summary>
    public long ImageBytes(DiskSnapshot snapshot) => ImageBytes(_repository, snapshot);

    /// <summary>Flat-sector size of the image a snapshot of this repository needs.</summary>
    public static long ImageBytes(BackupRepository repository, DiskSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(snapshot);
        // The protective MBR and the GPT header/backup region are whole blocks at the ends
        // of every disk image; the partition-table sizes are not on the layout itself.
        var unions = new System.Collections.Generic.List<(long Offset, long End)>
        {
            (0L, (long)System.Math.Max(1048576, snapshot.Head?.Length ?? 0)),
            (System.Math.Max(0L, snapshot.Disk.SizeBytes - 1048576L), snapshot.Disk.SizeBytes),
        };
        var table = snapshot.Disk.ToPartitionTable();
        // Extended MBR: every boot record sector of an intact chain is written too.
        var ebr = MbrExtended.Of(table);
        // A broken chain adds no ranges. Its records are then not counted in the image size.
        if (ebr is not null && !ebr.Broken)
        {
            // When the table reports no sector size, 512 bytes is used.
            var sectorSize = table.BytesPerSector > 0 ? table.BytesPerSector : 512;
            unions.AddRange(MbrExtended.Chain(table, sectorSize).Select(sektor =>
                (sektor.Offset, sektor.Offset + sektor.Bytes.Length)));
        }
        foreach (var member in DiskRestoreOperation.Restorable(snapshot))
        {
            var partition = snapshot.Disk.Partitions.FirstOrDefault(p => p.Number == member.PartitionNumber);
            var manifestPath = repository.Layout.SnapshotFile(member.SnapshotId);
            if (partition is null || !File.Exists(manifestPath))
                continue; // restore and this measure both stop at a member without a manifest

            var manifest = SnapshotManifest.Load(manifestPath);
            var manifestHeader = manifest.Header;
            // A manifest header with no block size falls back to the repository's configured block
            // size.
            var blockSize = manifestHeader.BlockSize > 0 ? manifestHeader.BlockSize : repository.Config.BlockSize;
            foreach (var extent in BlockPlan.Batches(
                         new ExtentMap(manifest.Extents.Select(e => new Extent(e.Offset, e.Length))),
                         manifestHeader.VolumeBytes,
                         blockSize))
                unions.Add((partition.Offset + extent.Offset, partition.Offset + extent.End));
        }

        // The block count below only works on ranges ordered by offset, because it remembers just
        // the last block counted.
        unions.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        // Distinct VHDX blocks: the fully needed interior ones plus the round-out at each
        // union edge. Ranges that meet inside one 2 MB block count that block once.
        long blocks = 0;
        long previousBlock = -1;
        foreach (var (offset, end) in unions)
        {
            // Empty or inverted ranges add no blocks.
            if (end <= offset) continue;
            // Blocks already counted by an earlier range are skipped. With 2 MB blocks, a range at
            // [1 MB, 5 MB) after one that ended in block 0 counts only blocks 1 and 2.
            var first = System.Math.Max(offset / VhdxWriter.BlockSize, previousBlock + 1);
            var last = (end - 1) / VhdxWriter.BlockSize;
            // This happens when the range lies entirely inside blocks already counted.
            if (last < first) continue;
            blocks += last - first + 1;
            previousBlock = last;
        }
        return VhdxWriter.FileBytes(snapshot.Disk.SizeBytes, blocks);
    }

    /// <summary>
    /// The first of the <paramref name="candidates"/> whose volume keeps the boot-test
    /// reserve free beyond <paramref name="imageBytes"/> — or <c>null</c> when every
    /// candidate is too full (or not a usable local path).
    /// </summary>
    public static string? PickWorkFolder(long imageBytes, System.Collections.Generic.IEnumerable<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Candidates are checked lazily in order, so volumes after the first fit are never
        // queried.
        return candidates.FirstOrDefault(folder => FreeBytes(folder) is { } free && free >= imageBytes + ReserveBytes);
    }

    /// <summary>Free bytes on the volume holding this folder's path (null for a path without one).</summary>
    public static long? FreeBytes(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            // A relative path is resolved against the current directory first. A path with no root
            // gives null instead of throwing.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        { return null; }
    }

    private static void TryDeleteEmptyFolder(string folder)
    {
        try
        {
            // Only an empty folder is removed. Anything left by the user or by a kept image stays.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        // Cleanup failures are swallowed so they can't hide the test's result or exception.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The configured boot-test work folder lacks room for the image and the reserve.</summary>
public sealed class BootTestSpaceException(string folder, long neededBytes, long freeBytes)
    : IOException(VelsaNia.Engine.Resources.Strings.ErrorBootTestNoSpace(
        VelsaNia.Engine.Resources.Format.Size(neededBytes),
        Path.GetPathRoot(Path.GetFullPath(folder)) ?? folder,
        VelsaNia.Engine.Resources.Format.Size(freeBytes),
        VelsaNia.Engine.Resources.Format.Size(BootTestOperation.ReserveBytes)))
{
    public string Folder { get; } = folder;
    public long NeededBytes { get; } = neededBytes;
    public long FreeBytes { get; } = freeBytes;
}
