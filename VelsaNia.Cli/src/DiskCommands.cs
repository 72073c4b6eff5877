/*
 * Implements the disk backup, disk restore and boot-test commands. Each command validates its
 * arguments, checks elevation or hypervisor availability, asks for the repository passphrase,
 * opens the repository, hands the work to an engine operation, prints progress and a summary, and
 * returns an exit code. Restore sends a target that parses as a non-negative integer to a physical
 * disk, and anything else to an image file. The restore paths and boot test share the snapshot
 * lookup, the partition list, the restore summary and the throttled restore reporter. Every
 * long-running command maps Ctrl+C to a cancellation token, and the resulting
 * OperationCanceledException becomes the Interrupted exit code.
 */
using VelsaNia.Engine;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Cli;

/// <summary>
/// <c>velsania disk backup|restore</c> — whole-disk backup (every partition recorded) and whole-disk
/// restore (partition layout recreated and every partition written back).
/// </summary>
internal static class DiskCommands
{
    /// <summary>
    /// Spusti zalohu disku identifikovaneho jeho cislem (<c>velsania disk backup</c>). <paramref name="diskArgument"/>
    /// je cislo disku.
    /// </summary>
    public static int Backup(string diskArgument, string repositoryPath)
    {
        // Both arguments are required; a missing one prints the usage text and returns Usage
        // before the platform is touched.
        if (string.IsNullOrWhiteSpace(diskArgument) || string.IsNullOrWhiteSpace(repositoryPath))
        {
            Console.Error.WriteLine(Strings.CliBackupDiskUsage);
            return ExitCodes.Usage;
        }
        // The disk number must parse as an int and be non-negative. For example, "-1" parses but
        // fails the range test, and "disk0" fails parsing; both get the bad-disk message.
        if (!int.TryParse(diskArgument, out var diskNumber) || diskNumber < 0)
        {
            Console.Error.WriteLine("✗ " + Strings.CliPartitionBadDisk(diskArgument));
            return ExitCodes.Usage;
        }

        // Elevation is checked before disks are enumerated; without it the command stops with
        // NoPermission.
        var platform = PlatformFactory.Create();
        if (!platform.IsElevated)
        {
            Console.Error.WriteLine("✗ " + Strings.CliSnapshotNeedsElevation);
            return ExitCodes.NoPermission;
        }
        // The disk is matched by its Number, and the first match wins; no match gives NoInput.
        var disk = platform.EnumerateDisks().FirstOrDefault(d => d.Number == diskNumber);
        if (disk == null)
        {
            Console.Error.WriteLine("✗ " + Strings.CliPartitionDiskNotFound(diskNumber));
            return ExitCodes.NoInput;
        }
        // A disk with no partitions is refused with DataError, before any passphrase is asked for.
        if (disk.Partitions.Count == 0)
        {
            Console.Error.WriteLine("✗ " + Strings.ErrorDiskBackupNoPartitions(disk.DisplayName));
            return ExitCodes.DataError;
        }

        // A null passphrase ends the command with Usage, and the repository is never opened.
        var passphrase = RepositoryCommands.AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase == null)
        {
            return ExitCodes.Usage;
        }

        // The repository is opened only after every check above has passed, and the using
        // declaration disposes it on every return path below.
        using var repository = BackupRepository.Open(repositoryPath, passphrase);
        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliBackupDiskTitle(disk.DisplayName, repository.Layout.Root));

        // The table built from the disk decides which partitions are counted: only those
        // MbrExtended.CarriesData accepts for this table. The size shown is the whole disk's.
        var table = PartitionTable.FromDisk(disk);
        Console.WriteLine("    " + Strings.CliBackupDiskPartitions(
            disk.Partitions.Count(p => MbrExtended.CarriesData(table, p)), Format.Size(disk.SizeBytes)));
        Console.WriteLine();

        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from ending the process; the token is cancelled instead,
        // so the catch below can report the interruption.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };

        var redirected = Console.IsOutputRedirected;
        // Throttling interval for progress lines: 30 seconds when output is redirected to a file
        // or pipe, 400 ms on a live console.
        var interval = redirected ? TimeSpan.FromSeconds(30) : TimeSpan.FromMilliseconds(400);
        var lastReport = TimeSpan.Zero;
        // This state is captured by the callback below; lastPart starts at 0, so the first
        // callback with any other PartIndex prints a part header.
        var lastPart = 0;

        DiskBackupResult result;
        try
        {
            result = new DiskBackupOperation(repository, platform).Run(
                disk,
                DateTimeOffset.Now,
                state =>
                {
                    // When a new part starts, the in-place line is cleared, the header is printed,
                    // and lastReport is reset so throttling measures against the new part's
                    // Elapsed.
                    if (state.PartIndex != lastPart)
                    {
                        RepositoryCommands.ClearProgressLine(redirected);
                        lastPart = state.PartIndex;
                        lastReport = TimeSpan.Zero;
                        Console.WriteLine("  " + Strings.CliBackupDiskPart(
                            state.PartIndex,
                            state.PartCount,
                            Strings.PartitionRoleName(state.Partition.Role),
                            Format.Size(state.Partition.Length),
                            Strings.PartitionBackupKindName(state.Kind)));
                    }
                    // RunProgress receives every callback unthrottled; only the console text below
                    // is rate-limited.
                    RunProgress.Report(new RunProgress.Snapshot(
                        RunStage.Backup,
                        state.Part.Percent,
                        state.Part.BytesRead,
                        state.Part.BytesWritten,
                        state.Part.Remaining,
                        state.PartIndex,
                        state.PartCount));

                    // Throttle example with a 400 ms interval: Elapsed 0.1 s is skipped, 0.45 s
                    // prints and sets lastReport to 0.45, and the next line waits until Elapsed
                    // reaches at least 0.85 s.
                    if (state.Part.Elapsed - lastReport < interval) return;
                    lastReport = state.Part.Elapsed;
                    var line = Strings.CliBackupProgress(
                        state.Part.Percent.ToString("0.0", Strings.Culture),
                        Format.Size(state.Part.BytesRead),
                        Format.Size(state.Part.BytesWritten),
                        Format.Size((long)state.Part.BytesPerSecond),
                        Format.Duration(state.Part.Remaining));
                    // Redirected output gets whole lines. A console line is rewritten in place
                    // with a carriage return, and padding to 88 characters blanks the leftovers of
                    // a longer previous line.
                    if (redirected) Console.WriteLine("      " + line);
                    else Console.Write("\r      " + line.PadRight(88));
                },
                cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // On interruption the progress line is cleared and Interrupted is returned; the using
            // declarations still dispose the token source and repository.
            RepositoryCommands.ClearProgressLine(redirected);
            Console.WriteLine();
            Console.WriteLine("  " + Strings.CliBackupInterrupted);
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        RepositoryCommands.ClearProgressLine(redirected);
        Console.WriteLine();
        Console.WriteLine("  ✓ " + Strings.CliBackupDiskDone(result.Id, result.Parts.Count));
        Console.WriteLine();
        // Labels are left-aligned in 16 columns and values right-aligned in 12; block counts use
        // N0 digit grouping.
        Console.WriteLine($"      {Strings.CliBackupRead,-16}{Format.Size(result.BytesRead),12}");
        Console.WriteLine($"      {Strings.CliBackupWritten,-16}{Format.Size(result.BytesWritten),12}");
        Console.WriteLine($"      {Strings.CliBackupNewBlocks,-16}{result.BlocksStored,12:N0}");
        Console.WriteLine($"      {Strings.CliBackupReusedBlocks,-16}{result.BlocksReused,12:N0}");
        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliBackupSummary(
            Format.Duration(result.Elapsed),
            Format.Size((long)result.BytesPerSecond),
            Format.Size(result.BytesWritten)));
        Console.WriteLine();
        // Encode retries and unreadable holes only add warnings; the exit code stays 0 when they
        // occur.
        if (result.EncodeRetries > 0)
        {
            Console.WriteLine("  ! " + Strings.BackupEncodeRetries(result.EncodeRetries));
            Console.WriteLine();
        }
        if (result.HasHoles)
        {
            Console.WriteLine("  ! " + Strings.BackupUnreadable(result.UnreadableCount, Format.Size(result.UnreadableBytes)));
            Console.WriteLine();
        }
        return 0;
    }

    /// <summary>
    /// Obnovi bod zalohy disku (<c>velsania disk restore</c>). <paramref name="targetArgument"/>
    /// je cislo disku nebo cesta k obrazovemu souboru;
    /// <paramref name="force"/> dovoli prepsat cil, <paramref name="allowFixedDisk"/> i pevny disk.
    /// </summary>
    public static int Restore(string repositoryPath, string snapshotId, string targetArgument, bool force, bool allowFixedDisk)
    {
        // All three arguments are required; force and allowFixedDisk only take effect further on.
        if (string.IsNullOrWhiteSpace(repositoryPath)
            || string.IsNullOrWhiteSpace(snapshotId)
            || string.IsNullOrWhiteSpace(targetArgument))
        {
            Console.Error.WriteLine(Strings.CliRestoreDiskUsage);
            return ExitCodes.Usage;
        }

        // Cistě číselný cíl je disk; cokoli jiného je obraz.
        return int.TryParse(targetArgument, out var diskNumber) && diskNumber >= 0
            ? RestoreToDisk(repositoryPath, snapshotId, diskNumber, force, allowFixedDisk)
            : RestoreToImage(repositoryPath, snapshotId, targetArgument, force);
    }

    /// <summary>
    /// Zapise bod zalohy disku do obrazoveho souboru (<c>velsania disk restore … ./foreign.vhdx</c>).
    /// </summary>
    private static int RestoreToImage(string repositoryPath, string snapshotId, string imagePath, bool force)
    {
        // An existing image file is refused unless force is set. The check runs before the
        // passphrase prompt, so no prompt appears in that case.
        if (File.Exists(imagePath) && !force)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRestoreDiskImageExists(imagePath));
            return ExitCodes.CantCreate;
        }

        var passphrase = RepositoryCommands.AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase == null)
        {
            return ExitCodes.Usage;
        }

        using var repository = BackupRepository.Open(repositoryPath, passphrase);
        // When no snapshot matches, the message tells an empty repository apart from an unknown
        // id.
        var point = FindDiskSnapshot(repository, snapshotId);
        if (point == null)
        {
            Console.Error.WriteLine("✗ " + (repository.ListDiskSnapshots().Count == 0
                ? Strings.CliRestoreDiskNone
                : Strings.CliRestoreNotFound(snapshotId)));
            return ExitCodes.NoInput;
        }

        var operation = new DiskRestoreOperation(repository);
        // Every part the snapshot needs is checked before anything is written; the names of any
        // missing parts are joined with commas and the command ends with NoInput.
        var missing = operation.FindMissingParts(point);
        if (missing.Count > 0)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRestoreDiskMissingParts(string.Join(", ", missing)));
            return ExitCodes.NoInput;
        }

        // The table comes from the layout recorded in the snapshot. It is passed to
        // ImageDiskTarget together with the recorded disk size, so the image takes the source
        // disk's size.
        var table = point.Disk.ToPartitionTable();
        var imageName = Path.GetFileName(imagePath);
        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliRestoreDiskImageTitle(point.Id, imageName));
        // When no model was recorded, the source is shown as "disk N" using the recorded disk
        // number; the style is upper-cased for display.
        Console.WriteLine("    " + Strings.CliPartitionSource(
            point.Disk.Model ?? $"disk {point.Disk.DiskNumber}",
            point.Disk.Style.ToUpperInvariant(),
            Format.Size(point.Disk.SizeBytes)));
        Console.WriteLine();
        WritePartitionList(point);

        // A path that DiskImage does not recognise as a virtual disk only gets a warning; the
        // restore still proceeds.
        if (!DiskImage.IsVirtualDisk(imagePath))
        {
            Console.WriteLine("  ! " + Strings.CliRestoreDiskImageNotVhd(imageName));
            Console.WriteLine();
        }

        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        // The reporter reads the redirection state once, at construction; the same value is used
        // to clear its line afterwards.
        var reporter = new DiskRestoreReporter();
        var policy = PoskozenaZaloha.Policy();

        DiskRestoreResult result;
        IReadOnlyList<DamagedPart> damage;
        try
        {
            // The target lives inside the try, so it is disposed whether Run completes or is
            // cancelled. The damage report is built while the target is still alive.
            using var target = new ImageDiskTarget(imagePath, table, point.Disk.SizeBytes, force, PlatformFactory.Create());
            result = operation.Run(point, target, policy, reporter.Report, cancellation.Token);
            damage = PoskozenaZaloha.Zprava(policy, point, target);
        }
        catch (OperationCanceledException)
        {
            RepositoryCommands.ClearProgressLine(reporter.Redirected);
            Console.WriteLine();
            Console.WriteLine("  " + Strings.CliRestoreInterrupted);
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        // On success the damage list is printed before the byte and block summary and the closing
        // hint.
        RepositoryCommands.ClearProgressLine(reporter.Redirected);
        Console.WriteLine();
        Console.WriteLine("  ✓ " + Strings.CliRestoreDiskImageDone(imageName, result.Parts.Count, Format.Size(point.Disk.SizeBytes)));
        Console.WriteLine();
        PoskozenaZaloha.Vypsat(damage);
        WriteRestoreSummary(result);
        Console.WriteLine("  " + Strings.CliRestoreDiskImageHint);
        Console.WriteLine();
        return 0;
    }

    private static int RestoreToDisk(string repositoryPath, string snapshotId, int diskNumber, bool force, bool allowFixedDisk)
    {
        // Elevation is checked before the passphrase prompt, as in Backup.
        var platform = PlatformFactory.Create();
        if (!platform.IsElevated)
        {
            Console.Error.WriteLine("✗ " + Strings.CliSnapshotNeedsElevation);
            return ExitCodes.NoPermission;
        }

        var passphrase = RepositoryCommands.AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase == null)
        {
            return ExitCodes.Usage;
        }

        using var repository = BackupRepository.Open(repositoryPath, passphrase);
        // An empty repository is reported before the id lookup, so "latest" on an empty repository
        // gets the no-snapshots message.
        if (repository.ListDiskSnapshots().Count == 0)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRestoreDiskNone);
            return ExitCodes.NoInput;
        }
        var snapshot = FindDiskSnapshot(repository, snapshotId);
        if (snapshot == null)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRestoreNotFound(snapshotId));
            return ExitCodes.NoInput;
        }

        // The target disk is matched by Number against the live disk list.
        var targetDisk = platform.EnumerateDisks().FirstOrDefault(d => d.Number == diskNumber);
        if (targetDisk == null)
        {
            Console.Error.WriteLine("✗ " + Strings.CliPartitionDiskNotFound(diskNumber));
            return ExitCodes.NoInput;
        }

        // A volume counts as being on the target if any of its extents lies on that disk number,
        // so a volume spanning several disks is included.
        var targetVolumes = platform.EnumerateVolumes()
            .Where(v => v.DiskExtents.Any(e => e.DiskNumber == diskNumber))
            .ToList();
        // A nonzero result from RefuseTargetDisk is returned directly as the exit code; it also
        // receives the repository root and the fixed-disk allowance.
        var refused = RepositoryCommands.RefuseTargetDisk(targetDisk, targetVolumes, repository.Layout.Root, allowFixedDisk);
        if (refused != 0)
        {
            return refused;
        }

        var operation = new DiskRestoreOperation(repository);
        // Missing parts are found here but reported only after the snapshot layout and space needs
        // are printed.
        var missing = operation.FindMissingParts(snapshot);

        var table = snapshot.Disk.ToPartitionTable();
        // The plan checks the recorded table against the target disk; its RequiredBytes is printed
        // next to the target's size.
        var plan = PartitionTablePlan.For(table, targetDisk);

        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliRestoreDiskTitle(snapshot.Id, targetDisk.DisplayName));
        Console.WriteLine("    " + Strings.CliPartitionSource(
            snapshot.Disk.Model ?? $"disk {snapshot.Disk.DiskNumber}",
            snapshot.Disk.Style.ToUpperInvariant(),
            Format.Size(snapshot.Disk.SizeBytes)));
        Console.WriteLine();
        WritePartitionList(snapshot);
        Console.WriteLine("    " + Strings.CliPartitionNeeds(Format.Size(plan.RequiredBytes), Format.Size(targetDisk.SizeBytes)));
        Console.WriteLine();

        if (missing.Count > 0)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRestoreDiskMissingParts(string.Join(", ", missing)));
            Console.Error.WriteLine();
            return ExitCodes.NoInput;
        }

        // When the plan cannot be written, each problem is listed by name and the command ends
        // with DataError before any confirmation is asked for.
        if (!plan.CanWrite)
        {
            Console.Error.WriteLine("✗ " + Strings.CliPartitionCannotWrite);
            foreach (var problem in plan.Problems)
            {
                Console.Error.WriteLine("      · " + Strings.PartitionProblemName(problem));
            }
            Console.Error.WriteLine();
            return ExitCodes.DataError;
        }

        // Confirmation comes after every check, so nothing is written to the disk until it passes;
        // declining returns NoPermission.
        if (!RepositoryCommands.ConfirmDiskOverwrite(targetDisk, targetVolumes, force))
        {
            return ExitCodes.NoPermission;
        }

        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };

        var reporter = new DiskRestoreReporter();
        var policy = PoskozenaZaloha.Policy();
        DiskRestoreResult result;
        IReadOnlyList<DamagedPart> damage;
        try
        {
            // The platform target is given the recorded table, and Run then writes the parts
            // through it.
            using var target = new VelsaNia.Engine.Platform.PlatformDiskTarget(platform, targetDisk, table);
            result = operation.Run(snapshot, target, policy, reporter.Report, cancellation.Token);
            damage = PoskozenaZaloha.Zprava(policy, snapshot, target);
        }
        catch (OperationCanceledException)
        {
            RepositoryCommands.ClearProgressLine(reporter.Redirected);
            Console.WriteLine();
            Console.WriteLine("  " + Strings.CliRestoreInterrupted);
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        RepositoryCommands.ClearProgressLine(reporter.Redirected);
        Console.WriteLine();
        // The first line counts partitions in the recorded table, the second the parts the restore
        // reported.
        Console.WriteLine("  ✓ " + Strings.CliPartitionDone(targetDisk.DisplayName, table.Partitions.Count));
        Console.WriteLine("  ✓ " + Strings.CliRestoreDiskDone(targetDisk.DisplayName, result.Parts.Count));
        Console.WriteLine();
        PoskozenaZaloha.Vypsat(damage);

        WriteRestoreSummary(result);
        Console.WriteLine("  " + Strings.CliRestoreDiskHint);
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Restores a disk point into a VHDX in <paramref name="workFolder"/> (the temporary folder's
    /// <see cref="BootTestOperation.FolderName"/> when null) and boots it on this machine's
    /// hypervisor (<c>velsania boot-test</c>). Exit 0 when the guest booted, 1 when it did not or
    /// did not answer.
    /// </summary>
    public static int BootTest(string? repositoryPath, string snapshotId, bool keepImage, bool noSecureBoot, string? workFolder)
    {
        // IsNullOrWhiteSpace also covers a null repositoryPath.
        if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrWhiteSpace(snapshotId))
        {
            Console.Error.WriteLine(Strings.CliBootTestUsage);
            return ExitCodes.Usage;
        }

        // Hypervisor availability is checked before the passphrase prompt; when unavailable, the
        // host's reason is printed and Unavailable returned.
        var host = PlatformFactory.CreateBootTestHost();
        if (!host.IsAvailable)
        {
            Console.Error.WriteLine("✗ " + Strings.CliBootTestUnavailable(host.UnavailableReason));
            return ExitCodes.Unavailable;
        }

        var passphrase = RepositoryCommands.AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase == null)
        {
            return ExitCodes.Usage;
        }

        using var repository = BackupRepository.Open(repositoryPath, passphrase);
        var snapshot = FindDiskSnapshot(repository, snapshotId);
        if (snapshot == null)
        {
            Console.Error.WriteLine("✗ " + (repository.ListDiskSnapshots().Count == 0
                ? Strings.CliRestoreDiskNone
                : Strings.CliRestoreNotFound(snapshotId)));
            return ExitCodes.NoInput;
        }

        // An explicit workFolder is used as given; otherwise a fixed-name folder under the system
        // temp path is used.
        var folder = workFolder ?? Path.Combine(Path.GetTempPath(), BootTestOperation.FolderName);
        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliBootTestTitle(snapshot.Id));
        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliBootTestRestoring);

        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        var reporter = new DiskRestoreReporter();

        BootTestResult result;
        try
        {
            result = new BootTestOperation(repository, host).Run(
                snapshot,
                folder,
                secureBoot: !noSecureBoot,
                keepImage: keepImage,
                restoring: reporter.Report,
                stage: stage =>
                {
                    RepositoryCommands.ClearProgressLine(reporter.Redirected);
                    ReportBootTest(stage);
                },
                cancellationToken: cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            RepositoryCommands.ClearProgressLine(reporter.Redirected);
            Console.WriteLine();
            Console.WriteLine("  " + Strings.CliRestoreInterrupted);
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        Console.WriteLine();
        // Booted and Failed are handled explicitly; any other verdict takes the default branch.
        switch (result.Verdict)
        {
            case BootVerdict.Booted:
                Console.WriteLine("  ✓ " + Strings.CliBootTestBooted(Format.Duration(result.Elapsed)));
                if (!string.IsNullOrWhiteSpace(result.BootPath))
                    Console.WriteLine("    " + Strings.CliBootTestBootPath(result.BootPath));
                break;
            case BootVerdict.Failed:
                Console.WriteLine("  ✗ " + Strings.CliBootTestNotBooted);
                break;
            default:
                // What the guest showed is kept beside the image, since nothing else tells why it
                // did not answer.
                if (result.Screenshot is { Length: > 0 })
                {
                    // The folder is created if absent before the screenshot is written. For
                    // snapshot id X, the file is velsania-boottest-X.bmp, and an existing file of
                    // that name is overwritten.
                    Directory.CreateDirectory(folder);
                    var screen = Path.Combine(folder, "velsania-boottest-" + snapshot.Id + ".bmp");
                    File.WriteAllBytes(screen, result.Screenshot);
                    Console.WriteLine("  ! " + Strings.CliBootTestNoAnswer);
                    Console.WriteLine("    " + Strings.CliBootTestScreen(screen));
                }
                else
                {
                    Console.WriteLine("  ! " + Strings.CliBootTestNoAnswerNoScreen);
                }
                break;
        }
        Console.WriteLine();
        // Only Booted maps to Ok; every other verdict returns GeneralError.
        return result.Verdict == BootVerdict.Booted ? ExitCodes.Ok : ExitCodes.GeneralError;
    }

    /// <summary>
    /// Returns null when nothing matches; callers choose which message to print.
    /// </summary>
    private static DiskSnapshot? FindDiskSnapshot(BackupRepository repository, string snapshotId)
    {
        var snapshots = repository.ListDiskSnapshots();
        // "latest", in any case, returns element 0 of the list in the order the repository returns
        // it, or null when the list is empty.
        if (snapshotId.Equals("latest", StringComparison.OrdinalIgnoreCase))
        {
            return snapshots.Count > 0 ? snapshots[0] : null;
        }
        // Any other id is compared ignoring case, and the first match wins.
        return snapshots.FirstOrDefault(p => p.Id.Equals(snapshotId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prints one row per snapshot part, in the order of Parts, with the number right-aligned in 2
    /// columns, the role padded to 20 and the size right-aligned in 10.
    /// </summary>
    private static void WritePartitionList(DiskSnapshot point)
    {
        foreach (var member in point.Parts)
        {
            // A snapshot part with no matching layout entry is still listed, with role Unknown and
            // size 0.
            var partition = point.Disk.Partitions.FirstOrDefault(p => p.Number == member.PartitionNumber);
            var kind = Strings.PartitionBackupKindName(member.KindValue);
            Console.WriteLine(
                $"      {member.PartitionNumber,2}. "
                + Strings.PartitionRoleName(RoleOf(partition)).PadRight(20)
                + " " + Format.Size(partition?.Length ?? 0).PadLeft(10)
                + "   " + kind);
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Bytes written and fetched, restored block count, then elapsed time and throughput, using the
    /// same 16/12 column layout as the backup summary.
    /// </summary>
    private static void WriteRestoreSummary(DiskRestoreResult result)
    {
        Console.WriteLine();
        Console.WriteLine($"      {Strings.CliRestoreWritten,-16}{Format.Size(result.BytesWritten),12}");
        Console.WriteLine($"      {Strings.CliRestoreFetched,-16}{Format.Size(result.BytesFetched),12}");
        Console.WriteLine($"      {Strings.CliRestoreBlocks,-16}{result.BlocksRestored,12:N0}");
        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliRestoreSummary(
            Format.Duration(result.Elapsed),
            Format.Size((long)result.BytesPerSecond)));
        Console.WriteLine();
    }

    private static PartitionRole RoleOf(PartitionLayout? partition)
    {
        // Role text is parsed ignoring case; an unknown or missing role becomes Unknown rather than
        // failing.
        return partition != null && Enum.TryParse<PartitionRole>(partition.Role, true, out var role)
            ? role
            : PartitionRole.Unknown;
    }

    /// <summary>
    /// Vypise aktualni fazi testu startu.
    /// </summary>
    internal static void ReportBootTest(BootTestStage state)
    {
        // Preparing and Waiting have their own text; every other stage prints the cleaning text.
        var line = state switch
        {
            BootTestStage.Preparing => Strings.CliBootTestStarting,
            BootTestStage.Waiting => Strings.CliBootTestWaiting,
            _ => Strings.CliBootTestCleaning,
        };
        Console.WriteLine("  " + line);
    }

    /// <summary>
    /// Vypis prubehu obnovy disku.
    /// </summary>
    private sealed class DiskRestoreReporter
    {
        /// <summary>
        /// Fixed at construction from the redirection state: 30 seconds when redirected, 400 ms
        /// otherwise.
        /// </summary>
        private readonly TimeSpan _interval;
        private TimeSpan _lastReport = TimeSpan.Zero;
        /// <summary>
        /// Starts at 0, so the first report whose PartIndex is not 0 prints a part header.
        /// </summary>
        private int _lastPart;

        public DiskRestoreReporter()
        {
            Redirected = Console.IsOutputRedirected;
            _interval = Redirected ? TimeSpan.FromSeconds(30) : TimeSpan.FromMilliseconds(400);
        }

        public bool Redirected { get; }

        /// <summary>
        /// Same throttling and in-place rewriting as the backup callback, but the header shows the
        /// partition number and size, and the line shows only bytes written, throughput and
        /// remaining time.
        /// </summary>
        public void Report(DiskRestoreProgress state)
        {
            if (state.PartIndex != _lastPart)
            {
                RepositoryCommands.ClearProgressLine(Redirected);
                _lastPart = state.PartIndex;
                // Resetting keeps the throttle relative to the new part's Elapsed, so the new
                // part's first line appears once its Elapsed reaches the interval.
                _lastReport = TimeSpan.Zero;
                Console.WriteLine("  " + Strings.CliRestoreDiskPart(
                    state.PartIndex, state.PartCount, state.Partition.Number, Format.Size(state.Partition.Length)));
            }

            if (state.Part.Elapsed - _lastReport < _interval)
            {
                return;
            }
            _lastReport = state.Part.Elapsed;

            var percent = state.Part.Percent.ToString("0.0", Strings.Culture);
            var line = Strings.CliRestoreProgress(
                percent,
                Format.Size(state.Part.BytesWritten),
                Format.Size((long)state.Part.BytesPerSecond),
                Format.Duration(state.Part.Remaining));

            if (Redirected)
            {
                Console.WriteLine("      " + line);
            }
            else
            {
                // Padding to 88 characters overwrites any longer text left on the line by the
                // previous report.
                Console.Write("\r      " + line.PadRight(88));
            }
        }
    }
}
