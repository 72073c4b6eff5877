// Command implementations.

using System.Diagnostics;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Volumes;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Cli;

internal static class Commands
{
    /// <summary>
    /// The usage line of a single command, shown by `velsania help <command>` and
    /// when a command is given invalid arguments.
    /// </summary>
    public static string? UsageOf(string command) => command switch
    {
        "snapshot" => Strings.CliSnapshotUsage,
        "usage" => Strings.CliUsageUsage,
        "backup" => Strings.CliBackupUsage,
        "restore" => Strings.CliRestoreUsage,
        "scan" => Strings.CliScanUsage,
        "init" => Strings.CliInitUsage,
        "backup-disk" => Strings.CliBackupDiskUsage,
        "backup-files" => Strings.CliBackupFilesUsage,
        "restore-disk" => Strings.CliRestoreDiskUsage,
        "restore-files" => Strings.CliRestoreFilesUsage,
        "partition" => Strings.CliPartitionUsage,
        "boot-test" => Strings.CliBootTestUsage,
        "snapshots" => Strings.CliSnapshotsUsage,
        "verify" => Strings.CliVerifyUsage,
        "health" => Strings.CliHealthUsage,
        "job" => Strings.CliJobUsage,
        "service" => Strings.CliServiceUsage,
        "share" => Strings.CliShareUsage,
        "setup" => Strings.CliSetupUsage,
        "prune" => Strings.CliPruneUsage,
        "compact" => Strings.CliCompactUsage,
        "remember" => Strings.CliRememberUsage,
        "forget" => Strings.CliForgetUsage,
        "passphrase" => Strings.CliPassphraseUsage,
        "encrypt" => Strings.CliEncryptUsage,
        "recovery-key" => Strings.CliRecoveryUsage,
        "rescue-media" => Strings.CliRescueMediaUsage,
        "rescue-key" => Strings.CliRescueKeyUsage,
        _ => null,
    };

    /// <summary>
    /// Prints the general help text to standard output and reports success with exit code 0.
    /// </summary>
    public static int Help()
    {
        Console.WriteLine(Strings.CliHelp);
        return 0;
    }

    /// <summary>
    /// Reports the version of the assembly that contains this class, not of the engine libraries it
    /// loads.
    /// </summary>
    public static int Version()
    {
        var version = typeof(Commands).Assembly.GetName().Version;
        Console.WriteLine($"VelsaNia {version?.ToString(3) ?? "?"}");
        return 0;
    }

    /// <summary>
    /// Writes to standard error and returns ExitCodes.Usage, so a caller can tell a mistyped
    /// command apart from a command that ran and failed.
    /// </summary>
    public static int UnknownCommand(string command)
    {
        Console.Error.WriteLine($"✗ {Strings.CliUnknownCommand(command)}");
        return ExitCodes.Usage;
    }

    // -- info --------------------------------------------------------------

    public static int Info()
    {
        // Each command builds its own platform object through the factory; none is shared between
        // commands.
        var platform = PlatformFactory.Create();

        Console.WriteLine();
        // The ",-14" alignment pads each label to 14 columns, left-aligned, so the values of all
        // three lines start in the same column.
        Console.WriteLine($"  {Strings.CliInfoPlatform,-14}{platform.Name}");
        Console.WriteLine($"  {Strings.CliInfoRuntime,-14}.NET {Environment.Version}");
        Console.WriteLine(
            $"  {Strings.CliInfoPrivileges,-14}{(platform.IsElevated
                ? Strings.CliInfoAdministrator
                : Strings.CliInfoStandardUser)}");

        // The explanation about elevation is added only for a standard user; an elevated run ends
        // after the three facts.
        if (!platform.IsElevated)
        {
            Console.WriteLine();
            // Splitting on '\n' and trimming '\r' gives each line of the resource text its
            // two-space indent, whether the text uses LF or CRLF line endings.
            foreach (var line in Strings.CliInfoElevationNeeded.Split('\n'))
            {
                Console.WriteLine("  " + line.TrimEnd('\r'));
            }
        }
        Console.WriteLine();
        return 0;
    }

    // -- volumes -----------------------------------------------------------

    public static int Volumes()
    {
        // Lists every volume the platform reports as an aligned table, then sums the ones that
        // qualify for an image backup.
        var platform = PlatformFactory.Create();
        var volumes = platform.EnumerateVolumes();

        // An empty list must return here: Enumerable.Max throws on an empty sequence, and the
        // width calculations below call it. Exit code 1 marks "nothing found".
        if (volumes.Count == 0)
        {
            Console.WriteLine(Strings.CliVolumesNone);
            return 1;
        }

        // Each column is as wide as the larger of its header and its longest value. A 6-character
        // header over a 12-character longest name gives width 12.
        var nameWidth = Math.Max(
            Strings.CliVolumesColumnVolume.Length,
            volumes.Max(v => v.DisplayName.Length));
        var fsWidth = Math.Max(
            Strings.CliVolumesColumnFileSystem.Length,
            volumes.Max(v => v.FileSystem.Length));
        // Size columns take at least 10 characters rather than measuring Format.Size output, so
        // long sizes can push later columns right.
        var sizeWidth = Math.Max(Strings.CliVolumesColumnSize.Length, 10);
        var usedWidth = Math.Max(Strings.CliVolumesColumnUsed.Length, 10);
        var kindWidth = Math.Max(Strings.CliVolumesColumnType.Length, 12);
        var usedMapWidth = Math.Max(
            Strings.CliVolumesColumnUsedBlockMap.Length,
            volumes.Max(v => MapText(v).Length));

        Console.WriteLine();
        Console.WriteLine(
            $"  {Strings.CliVolumesColumnVolume.PadRight(nameWidth)}  " +
            $"{Strings.CliVolumesColumnFileSystem.PadRight(fsWidth)}  " +
            $"{Strings.CliVolumesColumnSize.PadLeft(sizeWidth)}  " +
            $"{Strings.CliVolumesColumnUsed.PadLeft(usedWidth)}  " +
            $"{Strings.CliVolumesColumnType.PadRight(kindWidth)}  " +
            $"{Strings.CliVolumesColumnUsedBlockMap.PadRight(usedMapWidth)}  " +
            Strings.CliVolumesColumnImageBackup);
        // The 12 added to the width sum covers the six two-space gaps between the seven columns,
        // so the rule under the header spans the full row.
        var lineLength = nameWidth + fsWidth + sizeWidth + usedWidth +
            kindWidth + usedMapWidth + Strings.CliVolumesColumnImageBackup.Length + 12;
        Console.WriteLine("  " + new string('─', lineLength));

        // Only image-backup candidates feed these totals. The byte total sums EstimatedReadBytes,
        // not the volume size.
        long eligibleBytes = 0;
        int eligibleCount = 0;

        // Rows are sorted case-insensitively by display name. The widths above were measured on
        // the unsorted list, which gives the same maxima.
        foreach (var volume in volumes.OrderBy(v => v.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            if (volume.IsImageBackupCandidate)
            {
                eligibleBytes += volume.EstimatedReadBytes;
                eligibleCount++;
            }

            Console.WriteLine(
                $"  {volume.DisplayName.PadRight(nameWidth)}  " +
                $"{volume.FileSystem.PadRight(fsWidth)}  " +
                $"{Format.Size(volume.TotalBytes).PadLeft(sizeWidth)}  " +
                $"{Format.Size(volume.UsedBytes).PadLeft(usedWidth)}  " +
                $"{Describe(volume).PadRight(kindWidth)}  " +
                $"{MapText(volume).PadRight(usedMapWidth)}  " +
                $"{Strings.Exclusion(volume.ExclusionReason)}");
        }

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliVolumesSummaryEligible(eligibleCount, volumes.Count, Format.Size(eligibleBytes))}");

        // Every volume that is not a candidate counts as skipped, and the skipped line is printed
        // only when at least one exists.
        var skipped = volumes.Count - eligibleCount;
        if (skipped > 0)
        {
            Console.WriteLine($"  {Strings.CliVolumesSummarySkipped(skipped)}");
        }

        Console.WriteLine($"  {Strings.CliVolumesSummaryNote}");
        Console.WriteLine();
        return 0;
    }

    // -- disks -------------------------------------------------------------

    public static int Disks()
    {
        // Disks and volumes are enumerated separately and joined below, so that each partition can
        // name the volume mounted on it.
        var platform = PlatformFactory.Create();
        var disks = platform.EnumerateDisks();
        var volumes = platform.EnumerateVolumes();

        if (disks.Count == 0)
        {
            Console.WriteLine(Strings.CliDisksNone);
            return 1;
        }

        // Which volume owns a given partition — matched by disk number and
        // starting offset.
        var claimed = new Dictionary<(int Disk, long Offset), VolumeInfo>();
        // Keys are (disk number, start offset) per extent. A volume spanning several disks adds
        // one key per extent. If two volumes report the same key, the one enumerated later
        // replaces the earlier one.
        foreach (var volume in volumes)
        {
            foreach (var extent in volume.DiskExtents)
            {
                claimed[(extent.DiskNumber, extent.Offset)] = volume;
            }
        }

        // Totals for the closing summary line. Disks without a partition table add nothing to
        // either count.
        var partitionCount = 0;
        var bootCount = 0;

        Console.WriteLine();

        foreach (var disk in disks)
        {
            // Bus type and partition style always appear; the removable flag is added only when
            // set. Entries are joined with " · ".
            var flags = new List<string> { disk.BusType.ToString(), disk.PartitionStyle.ToString().ToUpperInvariant() };
            if (disk.IsRemovableMedia) flags.Add(Strings.CliDisksRemovable);

            Console.WriteLine($"  {disk.DisplayName}");
            // The property pattern "is { } id" appends the disk id only when it is not null.
            Console.WriteLine($"    {Format.Size(disk.SizeBytes)} · {string.Join(" · ", flags)}{(disk.DiskId is { } id ? $" · {id}" : "")}");

            // An unpartitioned disk prints a note and skips to the next disk before any partition
            // or unallocated-space lines.
            if (disk.Partitions.Count == 0)
            {
                Console.WriteLine($"      ({Strings.CliDisksNoPartitionTable})");
                Console.WriteLine();
                continue;
            }

            // Boot-critical partitions are collected as a set of partition numbers. Membership
            // puts a star in front of the row, and the set size is added to the boot total.
            var bootIndexes = disk.BootCriticalPartitions.Select(p => p.Number).ToHashSet();
            bootCount += bootIndexes.Count;

            foreach (var partition in disk.Partitions)
            {
                partitionCount++;

                // TryGetValue leaves mountedAs null when no volume extent starts at exactly this
                // disk and offset. A volume whose extent offset differs slightly is not matched.
                claimed.TryGetValue((disk.Number, partition.Offset), out var mountedAs);

                // Three cases decide the note. A mounted partition shows an arrow and the volume
                // name. An unmounted partition with a file system shows nothing. A partition
                // without a file system is marked as not visible as a volume.
                var note = mountedAs is not null
                    ? $"→ {mountedAs.DisplayName}"
                    : partition.HasFileSystem
                        ? "" // Unmounted, so nothing names it.
                        : $"({Strings.CliDisksInvisibleAsVolume})";

                // The ",2" right-aligns the partition number in two columns, and the role name is
                // padded to 20 characters. Rows without a star get two spaces so the notes stay
                // aligned.
                Console.WriteLine(
                    $"      {partition.Number,2}. {Strings.PartitionRoleName(partition.Role).PadRight(20)} " +
                    $"{Format.Size(partition.Length).PadLeft(10)}  " +
                    $"{(bootIndexes.Contains(partition.Number) ? "★ " : "  ")}{note}");
            }

            // Unallocated space is shown only when it exceeds 1,048,576 bytes (1 MiB), so small
            // alignment gaps between partitions are not listed.
            if (disk.UnallocatedBytes > 1_048_576)
            {
                Console.WriteLine($"      {Strings.CliDisksUnallocated(Format.Size(disk.UnallocatedBytes))}");
            }

            Console.WriteLine();
        }

        Console.WriteLine($"  {Strings.CliDisksSummary(disks.Count, partitionCount, bootCount)}");
        Console.WriteLine();
        return 0;
    }

    // -- snapshot ----------------------------------------------------------

    public static int Snapshot(string? target)
    {
        // A missing or blank target prints this command's usage to standard error and returns the
        // usage exit code before any platform work.
        if (string.IsNullOrWhiteSpace(target))
        {
            Console.Error.WriteLine(Strings.CliSnapshotUsage);
            return ExitCodes.Usage;
        }

        var platform = PlatformFactory.Create();

        // Creating a snapshot needs elevation. Without it the command stops with
        // ExitCodes.NoPermission.
        if (!platform.IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        // The target may be a volume id or a mount point; see FindVolume. No match returns
        // ExitCodes.NoInput.
        var volume = FindVolume(platform.EnumerateVolumes(), target);
        if (volume is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotVolumeNotFound(target)}");
            return ExitCodes.NoInput;
        }

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliSnapshotTitle(volume.DisplayName)}");
        Console.WriteLine();

        // An unsupported volume returns 1 after printing the reason, without attempting a
        // snapshot.
        if (!platform.Snapshots.IsVolumeSupported(volume.Id))
        {
            Console.WriteLine($"  ✗ {Strings.CliSnapshotNotSupported}");
            return 1;
        }

        Console.WriteLine($"  ✓ {Strings.CliSnapshotSupported}");

        // The stopwatch covers only snapshot creation; the read and parse steps below are not
        // timed.
        var timer = Stopwatch.StartNew();
        // The using declaration ties the snapshot to this method's scope, so it is released even
        // if the read or the parse below throws.
        using var snapshot = platform.Snapshots.CreateSnapshot(volume.Id);
        timer.Stop();

        Console.WriteLine($"  ✓ {Strings.CliSnapshotCreated(Format.Duration(timer.Elapsed))}");
        Console.WriteLine($"      {Strings.CliSnapshotId,-10}{snapshot.Id}");
        Console.WriteLine($"      {Strings.CliSnapshotDevice,-10}{snapshot.DevicePath}");
        // The creation time is converted to local time and printed as day.month.year with a
        // 24-hour clock.
        Console.WriteLine($"      {Strings.CliSnapshotTaken,-10}{snapshot.CreatedAt.LocalDateTime:dd.MM.yyyy HH:mm:ss}");

        // Prove the device is usable: read the first sector. On NTFS this is
        // the boot sector — the same thing a chunker needs before it can
        // locate the $MFT and resolve the used-block map.
        var boot = new byte[4096];
        // A single read of 4,096 bytes from offset 0 of the snapshot device. ReadRaw returns the
        // byte count, which is printed as the proof of a successful read.
        var read = platform.ReadRaw(snapshot.DevicePath, 0, boot);

        Console.WriteLine($"  ✓ {Strings.CliSnapshotReadOk(Format.Size(read))}");

        // The null check on the out value is needed before using its properties, so a successful
        // parse must also yield an object.
        if (NtfsBootSector.TryParse(boot, out var ntfs) && ntfs is not null)
        {
            Console.WriteLine($"  ✓ {Strings.CliSnapshotNtfsFound}");
            Console.WriteLine($"      {Strings.CliSnapshotNtfsGeometry(ntfs.BytesPerSector, ntfs.SectorsPerCluster, ntfs.BytesPerCluster)}");
            Console.WriteLine($"      {Strings.CliSnapshotNtfsVolume(Format.Size(ntfs.VolumeBytes), ntfs.MftStartCluster, ntfs.MftOffset)}");
        }
        else
        {
            // The snapshot mechanism is file-system-agnostic.
            Console.WriteLine($"  ! {Strings.CliSnapshotNotNtfs}");
        }

        // The release behaviour is read before disposal, so the closing message is chosen without
        // touching the released snapshot.
        var autoRelease = snapshot.IsAutoReleased;

        // Released explicitly here, so the "released" line reports a step that has actually
        // finished.
        snapshot.Dispose();

        Console.WriteLine($"  ✓ {Strings.CliSnapshotReleased}");
        Console.WriteLine();

        // Auto-released snapshots get a reassuring note; otherwise a warning is shown about
        // snapshots that persist.
        Console.WriteLine(autoRelease
            ? $"  {Strings.CliSnapshotAutoReleaseNote}"
            : $"  {Strings.CliSnapshotPersistentWarning}");
        Console.WriteLine();
        return 0;
    }

    // -- usage -------------------------------------------------------------

    public static int Usage(string? target, bool detail = false, bool live = false)
    {
        // The same checks as Snapshot run first: a target, elevation, and a matching volume, each
        // with its own exit code.
        if (string.IsNullOrWhiteSpace(target))
        {
            Console.Error.WriteLine(Strings.CliUsageUsage);
            return ExitCodes.Usage;
        }

        var platform = PlatformFactory.Create();

        if (!platform.IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var volume = FindVolume(platform.EnumerateVolumes(), target);
        if (volume is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotVolumeNotFound(target)}");
            return ExitCodes.NoInput;
        }

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliUsageTitle(volume.DisplayName)}");
        Console.WriteLine();

        // Volumes without a used-block map stop with exit code 1 before any snapshot is taken.
        if (!volume.SupportsUsedBlockMap)
        {
            Console.WriteLine($"  ! {Strings.CliUsageNotNtfs(volume.FileSystem)}");
            Console.WriteLine();
            return 1;
        }

        // In the live path this stopwatch is never stopped. The Restart before the map read
        // discards that time in both paths.
        var timer = Stopwatch.StartNew();

        // The MFT is read from a snapshot unless the live volume is requested.
        IVolumeSnapshot? snapshot = null;
        // The device to read is either the volume itself or the snapshot's device, chosen below.
        // Reading always goes through one reader on it.
        string rawDevice;

        if (live)
        {
            // The volume's own device, read while it is in use. Allocation map
            // and MFT then come from two different instants, so the figures
            // are only approximate.
            rawDevice = volume.Id;
            Console.WriteLine("  ! reading the live volume without a snapshot - data may shift while we read");
        }
        else
        {
            // The snapshot is created here and released by the using statement below, after the
            // reader on its device has been closed.
            snapshot = platform.Snapshots.CreateSnapshot(volume.Id);
            rawDevice = snapshot.DevicePath;
            timer.Stop();
            Console.WriteLine($"  ✓ {Strings.CliUsageSnapshotTaken(Format.Duration(timer.Elapsed))}");
        }

        // A using statement on a null reference does nothing, so the live path, where no snapshot
        // exists, can share this block.
        using (snapshot)
        using (var reader = platform.OpenReader(rawDevice))
        {
            // Opening the NTFS volume reads the boot sector and the MFT layout. Its record size
            // and fragment count are printed next.
            var ntfs = NtfsVolume.Open(reader);

            Console.WriteLine($"  ✓ {Strings.CliUsageMftRead(ntfs.Boot.MftRecordSize, ntfs.MftFragments)}");

            // Restart zeroes the stopwatch, so the reported time covers only reading the
            // allocation map.
            timer.Restart();

            var map = ntfs.ReadAllocationMap();

            timer.Stop();

            Console.WriteLine($"  ✓ {Strings.CliUsageMapRead(Format.Duration(timer.Elapsed))}");

            // The used figure is the sum of all allocated extents in the map, in bytes.
            var usedBytes = map.TotalBytes;
            var volumeBytes = ntfs.Boot.VolumeBytes;

            if (detail)
            {
                Console.WriteLine();
                Console.WriteLine($"    volume  {volumeBytes} B, {ntfs.TotalClusters} clusters of {ntfs.Boot.BytesPerCluster} B");
                Console.WriteLine($"    regions {map.Count}");

                foreach (var extent in map.Extents)
                {
                    // Byte offsets and lengths are converted to clusters. With 4,096-byte
                    // clusters, offset 8,192 and length 12,288 give cluster 2 and a count of 3,
                    // printed as "2 .. 4".
                    var firstCluster = extent.Offset / ntfs.Boot.BytesPerCluster;
                    var clusterCount = extent.Length / ntfs.Boot.BytesPerCluster;

                    Console.WriteLine(
                        $"      cluster {firstCluster,10} .. {firstCluster + clusterCount - 1,10}  " +
                        $"{clusterCount,10} clusters  {Format.Size(extent.Length),10}");
                }

                Console.WriteLine();
                Console.WriteLine("    reserved metadata records:");

                // These are the names of NTFS reserved MFT records 0 to 11, in record order. The
                // loop index is the record number.
                string[] names =
                [
                    "$MFT", "$MFTMirr", "$LogFile", "$Volume", "$AttrDef",
                    ". (root)", "$Bitmap", "$Boot", "$BadClus", "$Secure",
                    "$UpCase", "$Extend",
                ];

                for (var i = 0; i < names.Length; i++)
                {
                    // Each record is read inside its own try, so an unreadable record prints its
                    // exception type and message and the listing continues.
                    try
                    {
                        var record = ntfs.ReadMftRecord(i);
                        var data = record.FindAttribute(NtfsAttributeType.Data);
                        // Records without a data attribute show "-" for the length and an empty
                        // location. Otherwise the attribute is reported as stored on disk or
                        // inside the record.
                        var length = data is null ? "-" : Format.Size(data.DataLength);
                        var where = data is null
                            ? ""
                            : data.IsNonResident
                                ? "on disk"
                                : "in record";

                        Console.WriteLine($"      {i,2}  {names[i],-10} {length,10}  {where}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"      {i,2}  {names[i],-10} {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }

            Console.WriteLine();
            Console.WriteLine(
                $"      {Strings.CliUsageAllocated,-10}{Format.Size(usedBytes),12}   " +
                $"{Strings.CliUsageRegions(map.Count)}");
            // Free space is the volume size minus the allocated bytes from the map, not the free
            // figure the OS reports.
            Console.WriteLine($"      {Strings.CliUsageFree,-10}{Format.Size(volumeBytes - usedBytes),12}");

            // Cross-check the map against the used bytes the OS reports.
            var reported = volume.UsedBytes;
            // A positive delta means the map holds more than the OS reports as used; a negative
            // delta means it holds less.
            var delta = usedBytes - reported;
            // The tolerance is the larger of 16 MiB and 0.5% of the volume. A 2,000,000,000-byte
            // volume gives 10,000,000, so 16,777,216 applies. A 1,000,000,000,000-byte volume
            // gives 5,000,000,000.
            var tolerance = Math.Max(16L * 1024 * 1024, volumeBytes / 200);

            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliUsageCrossCheck(Format.Size(reported), Format.Size(usedBytes), Format.Size(Math.Abs(delta)))}");

            // Only a shortfall beyond the tolerance fails the check. An excess beyond it still
            // passes, with an extra note.
            if (delta < -tolerance)
            {
                // Fewer allocated clusters than the OS reports as used: the
                // map is missing something.
                Console.WriteLine($"  ✗ {Strings.CliUsageCrossCheckOff}");
            }
            else
            {
                Console.WriteLine($"  ✓ {Strings.CliUsageCrossCheckOk}");

                if (delta > tolerance)
                {
                    // More allocated clusters than reported: state the
                    // difference.
                    Console.WriteLine($"    {Strings.CliUsageCrossCheckMore}");
                }
            }

            // The saving is what an image of allocated clusters avoids reading, compared with
            // copying the whole volume.
            var saving = volumeBytes - usedBytes;
            // A zero-sized volume yields 0% instead of dividing by zero. For example, 400 GB saved
            // of 1,000 GB gives 40.0.
            var percent = volumeBytes > 0 ? saving * 100.0 / volumeBytes : 0;

            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliUsageSaving(Format.Size(usedBytes), Format.Size(volumeBytes), Format.Size(saving), percent.ToString("0.0", Strings.Culture))}");
            Console.WriteLine();
            // The exit code repeats the cross-check: 1 only when the map falls short of the
            // reported usage by more than the tolerance.
            return delta < -tolerance ? 1 : 0;
        }
    }

    // -- scan --------------------------------------------------------------

    public static int Scan(string? target, bool measure = false)
    {
        // The same checks as Snapshot run first: a target, elevation, and a matching volume, each
        // with its own exit code.
        if (string.IsNullOrWhiteSpace(target))
        {
            Console.Error.WriteLine(Strings.CliScanUsage);
            return ExitCodes.Usage;
        }

        var platform = PlatformFactory.Create();

        if (!platform.IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var volume = FindVolume(platform.EnumerateVolumes(), target);
        if (volume is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotVolumeNotFound(target)}");
            return ExitCodes.NoInput;
        }

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliScanTitle(volume.DisplayName)}");
        Console.WriteLine();

        // Scanning needs the used-block map, so volumes without one stop with exit code 1.
        if (!volume.SupportsUsedBlockMap)
        {
            Console.WriteLine($"  ! {Strings.CliScanNoMap}");
            Console.WriteLine();
            return 1;
        }

        var timer = Stopwatch.StartNew();
        // The snapshot and the reader on its device live until the method returns. Both cover the
        // scan and the result printing.
        using var snapshot = platform.Snapshots.CreateSnapshot(volume.Id);
        timer.Stop();

        Console.WriteLine($"  ✓ {Strings.CliUsageSnapshotTaken(Format.Duration(timer.Elapsed))}");

        using var reader = platform.OpenReader(snapshot.DevicePath);
        // The allocation map is read before the chunker exists; it limits the scan to allocated
        // regions.
        var ntfs = NtfsVolume.Open(reader);
        var map = ntfs.ReadAllocationMap();

        Console.WriteLine($"  ✓ {Strings.CliUsageMftRead(ntfs.Boot.MftRecordSize, ntfs.MftFragments)}");

        // Measure decides whether the codec participates at all — without it
        // the run costs nothing beyond reading and hashing.
        var chunker = new VolumeChunker(
            reader,
            new HmacSha256Hasher(new byte[32]),
            VolumeChunker.DefaultBlockSize)
        {
            // A fresh codec per call.
            CodecFactory = measure ? () => new BlockCodec(new byte[32]) : null,
        };

        // The planned byte count comes from the map and the volume size, and is printed with the
        // block size before reading starts.
        Console.WriteLine($"  {Strings.CliScanPlan(Format.Size(chunker.PlannedBytes(map, ntfs.Boot.VolumeBytes)), Format.Size(VolumeChunker.DefaultBlockSize))}");
        Console.WriteLine();

        // The token is passed to the scan, which ends the run by throwing
        // OperationCanceledException, handled below.
        using var cancellation = new CancellationTokenSource();

        // Setting e.Cancel stops Ctrl+C from ending the process. The token is signalled instead,
        // so the scan can stop and the interruption is reported.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        // Progress is rewritten in place when attached to a console, but must
        // degrade to plain lines when the output is redirected — a carriage
        // return in a log file produces one unreadable pile of overwrites.
        var interactive = !Console.IsOutputRedirected;
        // Progress is shown at most every 400 ms on a console and every 30 seconds when
        // redirected, which keeps log files short.
        var reportInterval = TimeSpan.FromMilliseconds(interactive ? 400 : 30_000);
        // Captured and updated by the progress callback. A report is skipped until the elapsed
        // time has advanced by at least one interval past the last printed report.
        var lastReport = TimeSpan.Zero;

        ChunkScanResult result;

        try
        {
            // The callback is invoked from within the scan. It only formats and prints text and
            // does not change the scan.
            result = chunker.Scan(map, ntfs.Boot.VolumeBytes, progress: state =>
            {
                if (state.Elapsed - lastReport < reportInterval)
                {
                    return;
                }

                lastReport = state.Elapsed;

                var line = Strings.CliScanProgress(
                    state.Percent.ToString("0.0", Strings.Culture),
                    Format.Size(state.BytesRead),
                    Format.Size(state.BytesTotal),
                    Format.Size((long)state.BytesPerSecond),
                    Format.Duration(state.Remaining));

                if (!interactive)
                {
                    Console.WriteLine($"  {line}");
                }
                else
                {
                    // The carriage return moves back to the line start. Padding to 78 characters
                    // overwrites leftovers from a longer previous progress line.
                    Console.Write($"\r  {line.PadRight(78)}");
                }
            }, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Ends any in-place progress line so the interruption message starts on a fresh line.
            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliScanInterrupted}");
            Console.WriteLine();
            // An interrupted scan returns ExitCodes.Interrupted and prints no partial results.
            return ExitCodes.Interrupted;
        }

        if (interactive)
        {
            // Eighty spaces cover the two-space indent plus the 78-character padded progress line.
            // The final carriage return leaves the cursor at column 0 for the summary.
            Console.Write("\r" + new string(' ', 80) + "\r");
        }

        Console.WriteLine($"  ✓ {Strings.CliScanDone(Format.Size(result.BytesRead), Format.Duration(result.Elapsed), Format.Size((long)result.BytesPerSecond))}");
        Console.WriteLine();
        // The N0 format adds group separators and no decimals, right-aligned in 12 columns.
        Console.WriteLine($"      {Strings.CliScanBlocks,-18}{result.BlockCount,12:N0}");
        Console.WriteLine($"      {Strings.CliScanDistinct,-18}{result.UniqueBlockCount,12:N0}");
        Console.WriteLine($"      {Strings.CliScanAllZero,-18}{result.ZeroBlockCount,12:N0}");

        // Stored size and incompressible count are printed only when the result carries a storage
        // estimate.
        if (result.HasStorageEstimate)
        {
            Console.WriteLine($"      {Strings.CliScanStored,-22}{Format.Size(result.StoredBytes),12}");
            Console.WriteLine($"      {Strings.CliScanIncompressible,-22}{result.IncompressibleBlockCount,12:N0}");
        }

        Console.WriteLine();
        // Deduplication is reported only at a ratio of 1.05 or more. A ratio of 1.04 prints the
        // "no deduplication" line instead.
        Console.WriteLine(result.DeduplicationRatio >= 1.05
            ? $"  {Strings.CliScanDedup(Format.Size(result.UniqueBytes), Format.Size(result.BytesRead), Format.Size(result.DuplicateBytes), result.DeduplicationRatio.ToString("0.00", Strings.Culture))}"
            : $"  {Strings.CliScanDedupNone}");

        if (result.HasStorageEstimate)
        {
            // Stored bytes as a share of bytes read, guarded against a zero read. For example, 40
            // GB stored from 100 GB read gives 40.0.
            var requiredPercent = result.BytesRead > 0
                ? result.StoredBytes * 100.0 / result.BytesRead
                : 0;

            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliScanTotal(Format.Size(result.StoredBytes), Format.Size(result.BytesRead), result.TotalRatio.ToString("0.00", Strings.Culture), requiredPercent.ToString("0.0", Strings.Culture))}");
        }
        else
        {
            Console.WriteLine($"  {Strings.CliScanNoCompression}");
        }

        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Volumes are checked in list order, and the first whose id or any mount point matches is
    /// returned. Null means no match.
    /// </summary>
    internal static VolumeInfo? FindVolume(IReadOnlyList<VolumeInfo> volumes, string target)
    {
        // Accept the volume GUID path or any of its drive letters / mount
        // points, compared case-insensitively with trailing separators
        // ignored.

        var wanted = target.TrimEnd('\\', '/');

        foreach (var volume in volumes)
        {
            // The target is trimmed of both slash kinds, the id only of backslashes, and the
            // comparison ignores case.
            if (string.Equals(volume.Id.TrimEnd('\\'), wanted, StringComparison.OrdinalIgnoreCase))
            {
                return volume;
            }

            foreach (var mountPoint in volume.MountPoints)
            {
                // Both sides are trimmed, so "c:" and "C:\" both match the mount point "C:\".
                if (string.Equals(mountPoint.TrimEnd('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return volume;
                }
            }
        }

        return null;
    }

    // -- diag --------------------------------------------------------------

    public static int Diagnostics()
    {
        // Prints raw, unformatted values for troubleshooting: sizes in bytes, enum names as-is,
        // and "?" for absent strings.
        var platform = PlatformFactory.Create();
        Console.WriteLine($"platform  = {platform.Name}");
        Console.WriteLine($"elevated  = {platform.IsElevated}");
        Console.WriteLine();

        foreach (var disk in platform.EnumerateDisks())
        {
            Console.WriteLine($"disk {disk.Number}: {disk.Model ?? "?"}");
            Console.WriteLine($"    bus = {disk.BusType}, style = {disk.PartitionStyle}, " +
                              $"size = {disk.SizeBytes}, sector = {disk.BytesPerSector}, " +
                              $"virtual = {disk.IsVirtual}");
            Console.WriteLine($"    id = {disk.DiskId ?? "?"}, serial = {disk.SerialNumber ?? "?"}");
            foreach (var part in disk.Partitions)
            {
                Console.WriteLine($"    part {part.Number}: {part.Role} " +
                                  $"@ {part.Offset} len {part.Length} type = {part.TypeId ?? "?"}");
            }
        }

        Console.WriteLine();

        foreach (var vol in platform.EnumerateVolumes())
        {
            Console.WriteLine($"volume {vol.Id}");
            Console.WriteLine($"    name = {vol.DisplayName}, fs = {vol.FileSystem}, " +
                              $"kind = {vol.Kind}, cluster = {vol.BytesPerCluster}");
            Console.WriteLine($"    size = {vol.TotalBytes}, free = {vol.FreeBytes}, " +
                              $"exclusion = {vol.ExclusionReason}");
            // Volumes without disk extents get an explicit "none" line, because the extent loop
            // below would print nothing for them.
            if (vol.DiskExtents.Count == 0)
            {
                Console.WriteLine("    extents = none (not backed by a physical disk)");
            }
            foreach (var ext in vol.DiskExtents)
            {
                Console.WriteLine($"    extent: disk {ext.DiskNumber} @ {ext.Offset} len {ext.Length}");
            }
        }

        return 0;
    }

    /// <summary>
    /// Gives the text for the used-block-map column. The unavailable text includes the volume's
    /// file system name.
    /// </summary>
    private static string MapText(VolumeInfo volume) => volume.SupportsUsedBlockMap
        ? Strings.CliVolumesMapAvailable
        : Strings.CliVolumesMapUnavailable(volume.FileSystem);

    /// <summary>
    /// Builds the type column text. A system volume is labelled as system whatever its kind, and
    /// unknown kinds fall to the unknown label.
    /// </summary>
    private static string Describe(VolumeInfo volume)
    {
        var kind = volume.IsSystem ? Strings.VolumeKindSystem : volume.Kind switch
        {
            VolumeKind.Fixed => Strings.VolumeKindFixed,
            VolumeKind.Removable => Strings.VolumeKindRemovable,
            VolumeKind.Network => Strings.VolumeKindNetwork,
            VolumeKind.Optical => Strings.VolumeKindOptical,
            VolumeKind.RamDisk => Strings.VolumeKindRamDisk,
            _ => Strings.VolumeKindUnknown,
        };

        // Read-only status is added on top of the chosen kind through the suffix string.
        return volume.IsReadOnly ? Strings.CliVolumesReadOnlySuffix(kind) : kind;
    }
}
