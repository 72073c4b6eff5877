/*
 * Puts the rescue medium onto a disk or into a file. RescueMediaCommand.Run treats a numeric
 * argument as a disk and runs a chain of checks on it: size, target refusal, repositories found,
 * used data and confirmation. Any other argument goes to RunIso as a file path. Both paths share
 * PrepareImage, which gets the image from RescueImageStore. With a repository, AskForKey checks
 * the passphrase and takes a PIN before the image is prepared, and IssueKey runs only after the
 * image exists. RescueMediumTestCommand lays the medium out on a file standing in for a disk, or
 * on a removable or virtual disk, and FileReader lets the partition-table reader read back that
 * file.
 */
using System.Globalization;

using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Update;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows;

namespace VelsaNia.Cli;

/// <summary>
/// <c>velsania rescue-media</c> — writes the rescue medium onto a disk, or copies the rescue image
/// to an ISO path.
/// </summary>
/// <remarks>
/// <para>
/// Given a disk number, the disk is checked, confirmed and overwritten. With a repository, a
/// rescue key is issued for it and written onto the medium when there is room.
/// </para>
/// <para>
/// Given a path instead, the prepared image is copied there; such a file cannot carry a key.
/// </para>
/// </remarks>
internal static class RescueMediaCommand
{
    /// <summary>
    /// Limit on the total used bytes across the target disk's volumes. Above it the disk is refused
    /// unless allowFixedDisk is set.
    /// </summary>
    private const long DiskWithDataBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Returns 0 on success or an ExitCodes value. Each check returns early, and nothing is written
    /// before ConfirmDiskOverwrite passes.
    /// </summary>
    public static int Run(string diskArgument, string? repositoryPath, bool force, bool allowFixedDisk)
    {
        // Disks smaller than this are refused before their volumes are even listed.
        const long smallestDisk = 662700032L;

        if (string.IsNullOrWhiteSpace(diskArgument))
        {
            Console.Error.WriteLine(Strings.CliRescueMediaUsage);
            return ExitCodes.Usage;
        }

        // Elevation is checked before the argument is parsed, so the ISO path in RunIso also needs
        // it.
        var platform = PlatformFactory.Create();
        if (!platform.IsElevated)
        {
            Console.Error.WriteLine("✗ " + Strings.CliSnapshotNeedsElevation);
            return ExitCodes.NoPermission;
        }

        // Anything that is not an integer is taken as a file path, e.g. "rescue.iso". "-1" parses
        // as an integer, so it reaches the negative check below instead.
        if (!int.TryParse(diskArgument, out var diskNumber))
        {
            return RunIso(diskArgument, repositoryPath, force);
        }

        if (diskNumber < 0)
        {
            Console.Error.WriteLine("✗ " + Strings.CliPartitionBadDisk(diskArgument));
            return ExitCodes.Usage;
        }

        var disk = platform.EnumerateDisks().FirstOrDefault(d => d.Number == diskNumber);
        if (disk == null)
        {
            Console.Error.WriteLine("✗ " + Strings.CliPartitionDiskNotFound(diskNumber));
            return ExitCodes.NoInput;
        }

        if (disk.SizeBytes < smallestDisk)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRescueMediaTooSmall(Format.Size(smallestDisk), Format.Size(disk.SizeBytes)));
            return ExitCodes.DataError;
        }

        // A volume counts if any of its extents lies on this disk, so a volume spanning several
        // disks is included.
        var volumes = platform.EnumerateVolumes()
            .Where(v => v.DiskExtents.Any(e => e.DiskNumber == diskNumber))
            .ToList();

        // A nonzero result is the exit code to return. An empty string stands for "no repository"
        // when none was given.
        var refused = RepositoryCommands.RefuseTargetDisk(disk, volumes, repositoryPath ?? string.Empty, allowFixedDisk);
        if (refused != 0)
        {
            return refused;
        }

        // Any repository found on the disk's volumes refuses the disk outright, whatever force or
        // allowFixedDisk say.
        if (MediumTargetContents.RepositoriesOn(volumes).Count > 0)
        {
            Console.Error.WriteLine("✗ " + disk.DisplayName + ": " + Strings.GuiRescueMediaRefuseRepository);
            return ExitCodes.NoPermission;
        }

        // Example: volumes using 2 GiB in total exceed the 1 GiB limit, so without allowFixedDisk
        // the command stops here.
        var usedBytes = volumes.Sum(v => v.UsedBytes);
        if (usedBytes > DiskWithDataBytes && !allowFixedDisk)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRescueMediaDiskHasData(disk.DisplayName, Format.Size(usedBytes)));
            return ExitCodes.NoPermission;
        }

        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliRescueMediaTitle(disk.DisplayName));
        Console.WriteLine();

        // Only a warning. The decision is left to the confirmation that follows.
        if (MediumTargetContents.HasUnseenData(disk, volumes))
        {
            Console.WriteLine("  ! " + Strings.RescueTargetUnseenData);
            Console.WriteLine();
        }

        if (!RepositoryCommands.ConfirmDiskOverwrite(disk, volumes, force))
        {
            return ExitCodes.NoPermission;
        }

        // The passphrase and PIN are taken before the image is prepared, so a refusal here ends
        // the run before any download.
        KeyRequest? request = null;
        if (!string.IsNullOrWhiteSpace(repositoryPath))
        {
            request = AskForKey(repositoryPath);
            if (request == null)
            {
                return ExitCodes.Usage;
            }
        }
        else
        {
            Console.WriteLine("  ! " + Strings.CliRescueMediaNoKey);
            Console.WriteLine();
        }

        // PrepareImage has already printed the reason when it returns null.
        var imagePath = PrepareImage();
        if (imagePath == null)
        {
            return ExitCodes.Unavailable;
        }

        // The key is issued only once the image is ready, so a failed preparation issues no key.
        var keyJson = request == null ? null : IssueKey(request);
        var settings = RescueMediumSettings.For(Strings.Culture, KeyboardLayoutName.Current(), null, null, repositoryPath);

        // Ctrl+C sets e.Cancel so the process keeps running, and it cancels the token so
        // BuildFromImage can stop and throw OperationCanceledException.
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        // Remembers the last step reported, so each step name is printed once when it changes
        // rather than on every progress report.
        RescueMediaStep? lastStep = null;
        string? writtenKeyPath;

        try
        {
            // The returned path is where the key was written, or null when no key was written.
            writtenKeyPath = PlatformFactory.CreateRescueMediaBuilder().BuildFromImage(
                disk, imagePath, keyJson, settings,
                Installation.InstallerCopy(AppContext.BaseDirectory),
                state =>
                {
                    if (state.Step != lastStep)
                    {
                        lastStep = state.Step;
                        Console.WriteLine("  " + Strings.RescueMediaStepName(state.Step));
                    }
                },
                cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine();
            Console.WriteLine("  " + Strings.CliRescueMediaInterrupted);
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        Console.WriteLine();
        Console.WriteLine("  ✓ " + Strings.CliRescueMediaDone(disk.DisplayName));
        // A key was issued but none was written, which the message reports as a lack of room on
        // the medium.
        if (keyJson != null && writtenKeyPath == null)
        {
            Console.WriteLine("  ! " + Strings.GuiRescueMediaNoKeyRoom);
        }

        Console.WriteLine();
        Console.WriteLine("    " + Strings.GuiRescueMediaOwnImageCaveat);
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Copies the prepared image to a file. Such a file cannot carry a key, so no key is issued
    /// here.
    /// </summary>
    private static int RunIso(string isoArgument, string? repositoryPath, bool force)
    {
        string isoPath;
        try
        {
            // The path is resolved against the current directory. Malformed paths end with the
            // usage exit code.
            isoPath = Path.GetFullPath(isoArgument);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Console.Error.WriteLine("✗ " + Strings.CliPartitionBadDisk(isoArgument));
            return ExitCodes.Usage;
        }

        var folder = Path.GetDirectoryName(isoPath);
        // The target folder must already exist; it is not created.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            Console.Error.WriteLine("✗ " + Strings.ErrorRescueNoIsoFolder(folder ?? isoArgument));
            return ExitCodes.NoInput;
        }

        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliRescueMediaIsoTitle(isoPath));
        Console.WriteLine();

        // An existing file is only reported; without force the command stops before preparing the
        // image.
        if (File.Exists(isoPath))
        {
            Console.WriteLine("  ! " + Strings.CliRescueMediaIsoExists(isoPath, Format.Size(new FileInfo(isoPath).Length)));
            Console.WriteLine();

            if (!force)
            {
                Console.Error.WriteLine("✗ " + Strings.CliRescueMediaIsoNeedsForce);
                return ExitCodes.NoPermission;
            }
        }

        var imagePath = PrepareImage();
        if (imagePath == null)
        {
            return ExitCodes.Unavailable;
        }

        // The copy needs free space on the target drive at least equal to the image length.
        var imageLength = new FileInfo(imagePath).Length;
        var freeSpace = new DriveInfo(Path.GetPathRoot(isoPath)!).AvailableFreeSpace;
        if (freeSpace < imageLength)
        {
            Console.Error.WriteLine("✗ " + Strings.CliRescueMediaIsoNoRoom(Format.Size(imageLength), Format.Size(freeSpace)));
            return ExitCodes.DataError;
        }

        // The overwrite flag is true; an existing file only gets this far when force was given.
        File.Copy(imagePath, isoPath, true);
        Console.WriteLine("  ✓ " + Strings.CliRescueMediaIsoDone(isoPath, Format.Size(new FileInfo(isoPath).Length)));

        // A repository given with a file target only produces a warning.
        if (!string.IsNullOrWhiteSpace(repositoryPath))
        {
            Console.WriteLine("  ! " + Strings.GuiRescueMediaFileCannotCarryKey);
        }

        Console.WriteLine();
        Console.WriteLine("    " + Strings.CliRescueMediaIsoTryIt);
        Console.WriteLine("    " + Strings.GuiRescueMediaOwnImageCaveat);
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Returns the path of the ready image, or null after printing why it failed.
    /// </summary>
    private static string? PrepareImage()
    {
        var last = -1;
        var progress = new Progress<RescueImageProgress>(p =>
        {
            // Reports without a percentage are skipped.
            if (p.Percent is not { } percent)
            {
                return;
            }

            // Prints only when the tens digit changes. Example: reports 3, 9, 12 print 3 (bucket 0
            // differs from the initial -1) and then 12 (bucket 1); 9 stays silent.
            if ((int)percent / 10 != last)
            {
                last = (int)percent / 10;
                Console.WriteLine("  " + Strings.GuiRescueMediaPreparingPercent((int)percent));
            }
        });

        try
        {
            var imagePath = new RescueImageStore().PrepareAsync(progress).GetAwaiter().GetResult();
            // A null path falls through to the general failure message below.
            if (imagePath != null)
            {
                Console.WriteLine("  " + Strings.CliRescueMediaImage(imagePath));
                Console.WriteLine();
                return imagePath;
            }
        }
        catch (InvalidOperationException bad)
        {
            // This message is shown as it stands, and the general message is not added.
            Console.Error.WriteLine("✗ " + bad.Message);
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // Reported by the general message below.
        }

        Console.Error.WriteLine("✗ " + Strings.GuiRescueMediaImageFailed);
        return null;
    }

    /// <summary>
    /// Returns null if either the passphrase or the new PIN is not given.
    /// </summary>
    private static KeyRequest? AskForKey(string repositoryPath)
    {
        var passphrase = RepositoryCommands.AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase == null)
        {
            return null;
        }

        // Opened and disposed straight away, only so a passphrase that cannot open the repository
        // fails before the PIN is asked.
        using (BackupRepository.Open(repositoryPath, passphrase))
        {
        }

        var pin = RepositoryCommands.AskForNewPin();
        return pin == null ? null : new KeyRequest(repositoryPath, passphrase, pin);
    }

    /// <summary>
    /// Opens the repository again with the stored passphrase, issues a key protected by the PIN,
    /// prints the recovery key and returns the key file as JSON for the medium.
    /// </summary>
    private static string IssueKey(KeyRequest request)
    {
        using var repository = BackupRepository.Open(request.RepositoryPath, request.Passphrase);

        var (keyFile, recoveryKey) = RescueKeyFile.IssueFor(repository, request.Pin, null);

        Console.WriteLine();
        Console.WriteLine("  " + Strings.CliRescueMediaKeyReady);
        Console.WriteLine("  " + Strings.CliRescueMediaKeyReplaced);
        RepositoryCommands.WriteRecoveryKey(recoveryKey);

        return keyFile.ToJson();
    }

    /// <summary>
    /// Carries what AskForKey collected until IssueKey runs after the image is ready.
    /// </summary>
    private sealed record KeyRequest(string RepositoryPath, string Passphrase, string Pin);
}

/// <summary>
/// <c>velsania rescue-medium-test</c> — lays the rescue medium out on an image file, or on a disk the
/// caller confirms, and reports what came out.
/// </summary>
internal static class RescueMediumTestCommand
{
    /// <summary>
    /// Either copies the image into a disk-sized file and adds the key partition, or hands over to
    /// NaDisk when outputPath is a disk number.
    /// </summary>
    public static int Run(string imagePath, string outputPath, string third, int? interruptAt = null)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || string.IsNullOrWhiteSpace(outputPath))
        {
            Console.Error.WriteLine("  velsania rescue-medium-test <obraz.iso> <vysledek.img> [velikost v MB]");
            Console.Error.WriteLine("  velsania rescue-medium-test <obraz.iso> <cislo disku> \"disk <cislo disku>\"");
            return ExitCodes.Usage;
        }

        // A non-negative integer in place of an output file means a real disk, and the third
        // argument is then its confirmation.
        if (int.TryParse(outputPath, out var diskNumber) && diskNumber >= 0)
        {
            return NaDisk(imagePath, diskNumber, third, interruptAt);
        }

        if (!File.Exists(imagePath))
        {
            Console.Error.WriteLine("✗ Obraz tu není: " + imagePath);
            return ExitCodes.NoInput;
        }

        var imageLength = new FileInfo(imagePath).Length;
        // Example: "1024" gives 1024 × 1048576 = 1073741824 bytes. A missing, non-numeric or
        // non-positive value gives 512 MB.
        var diskLength = long.TryParse(third, out var mb) && mb > 0 ? mb * 1024L * 1024 : 512L * 1024 * 1024;

        Console.WriteLine();
        Console.WriteLine($"  obraz:    {imageLength / 1048576} MB");
        Console.WriteLine($"  klíčenka: {diskLength / 1048576} MB");

        // A file of the disk's size stands in for the disk.
        using (var file = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
        {
            // The file is first extended to the full disk length, and then the image is copied
            // over its start.
            file.SetLength(diskLength);

            using (var image = File.OpenRead(imagePath))
            {
                image.CopyTo(file);
            }
        }

        PartitionTable? before;
        using (var reader = new FileReader(outputPath))
        {
            // The partition table is read with 512-byte sectors over the whole disk length.
            before = PartitionTableReader.Read(reader, 512, diskLength);
        }

        if (before == null)
        {
            Console.Error.WriteLine("✗ Na obrazu jsem nenašel tabulku oddílů.");
            return ExitCodes.DataError;
        }

        Console.WriteLine($"  v obrazu: {before.Partitions.Count} oddílů");

        // Null means the key partition does not fit in the space after the image.
        var plan = RescueMediumLayout.For(before, imageLength, diskLength);
        if (plan == null)
        {
            Console.Error.WriteLine("✗ Oddíl na klíč se nevejde.");
            return ExitCodes.DataError;
        }

        Console.WriteLine($"  klíč:     oddíl {plan.KeyPartition.Number} na {plan.KeyPartition.Offset / 1048576} MB");

        // The first sector is compared before and after the writes: an old BIOS boots from the
        // image's MBR, so the key partition must leave it untouched.
        var firstBefore = new byte[512];
        using (var f = File.OpenRead(outputPath))
        {
            f.ReadExactly(firstBefore);
        }

        // Builds the key volume with test JSON and fixed Czech settings, sized to the planned
        // partition.
        var keyFile = RescueKeyVolume.Create(
            plan.KeyPartition.Length,
            "{\"zkouska\":\"rescue-medium-test\"}",
            RescueMediumSettings.For(CultureInfo.GetCultureInfo("cs"), "00000405").ToJson(),
            Installation.InstallerCopy(AppContext.BaseDirectory));

        using (var file = new FileStream(outputPath, FileMode.Open, FileAccess.Write))
        {
            // Each write lands at its own absolute offset in the file.
            foreach (var write in RescueMediumLayout.WritesFor(plan, diskLength, keyFile))
            {
                file.Position = write.Offset;
                file.Write(write.Bytes);
            }
        }

        var firstAfter = new byte[512];
        using (var f = File.OpenRead(outputPath))
        {
            f.ReadExactly(firstAfter);
        }

        // Any change to the first sector fails the test with DataError, even though the file is
        // already written.
        if (!firstBefore.AsSpan().SequenceEqual(firstAfter))
        {
            Console.Error.WriteLine("✗ PRVNÍ SEKTOR SE ZMĚNIL - starý BIOS by nenabootoval.");
            return ExitCodes.DataError;
        }

        Console.WriteLine("  ✓ první sektor nedotčený (MBR pro starý BIOS zůstal)");
        Console.WriteLine("  ✓ " + outputPath);
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Reads <c>--interrupt-at=&lt;percent&gt;</c> from the arguments: the build on a disk is
    /// cancelled once it reaches that percentage.
    /// </summary>
    public static int? InterruptAt(IEnumerable<string> options)
    {
        // Only the first matching option counts, and the prefix is matched case-insensitively.
        // Example: "--interrupt-at=50" gives 50, while 100, -1 or "abc" give null.
        var value = options.FirstOrDefault(o => o.StartsWith("--interrupt-at=", StringComparison.OrdinalIgnoreCase));
        return value != null && int.TryParse(value["--interrupt-at=".Length..], out var percent) && percent is >= 0 and < 100
            ? percent : null;
    }

    /// <summary>
    /// Writes the medium to a real disk, for testing. Refuses anything the third argument does
    /// not confirm with its own number, and anything that is not a removable disk or a virtual one.
    /// </summary>
    private static int NaDisk(string imagePath, int diskNumber, string? potvrzeni, int? interruptAt)
    {
        // Example: for disk 3 the third argument must be "disk 3", trimmed and compared
        // case-insensitively.
        var ocekavano = $"disk {diskNumber}";
        if (!string.Equals(potvrzeni?.Trim(), ocekavano, StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine($"✗ Disk {diskNumber} se přepíše celý. Potvrď to třetím argumentem \"{ocekavano}\".");
            return ExitCodes.Usage;
        }

        var builder = PlatformFactory.CreateRescueMediaBuilder();
        var platform = PlatformFactory.Create();

        var disk = platform.EnumerateDisks().FirstOrDefault(d => d.Number == diskNumber);
        if (disk == null)
        {
            Console.Error.WriteLine($"✗ Disk {diskNumber} tu není.");
            return ExitCodes.NoInput;
        }

        // Only virtual or removable disks are accepted; fixed disks are refused.
        if (!disk.IsVirtual && !disk.IsRemovableMedia)
        {
            Console.Error.WriteLine("✗ " + disk.DisplayName + " je pevný disk v tomhle počítači, ne klíčenka ani virtuální disk.");
            return ExitCodes.NoPermission;
        }

        Console.WriteLine();
        Console.WriteLine($"  ⚠\uFE0F  Disk {diskNumber} - {disk.DisplayName}, {disk.SizeBytes / 1048576} MB");
        Console.WriteLine("      VŠECHNO NA NĚM SE ZTRATÍ.");
        Console.WriteLine();

        var keyJson = "{\"zkouska\":\"rescue-medium-test\"}";
        var settings = RescueMediumSettings.For(CultureInfo.GetCultureInfo("cs"), "00000405");

        // Nothing but the interruptAt check cancels this token.
        using var cancellation = new CancellationTokenSource();

        string? writtenKeyPath = null;
        var cancelled = false;

        try
        {
            writtenKeyPath = builder.BuildFromImage(
                disk, imagePath, keyJson, settings,
                Installation.InstallerCopy(AppContext.BaseDirectory),
                state =>
                {
                    Console.WriteLine($"    {state.Step} {state.Detail}");

                    // While ApplyingImage, Detail is read as a percentage; the build is cancelled at
                    // the first report at or above interruptAt.
                    if (interruptAt.HasValue && state.Step == RescueMediaStep.ApplyingImage && int.TryParse(state.Detail, out var p) && p >= interruptAt.Value)
                    {
                        cancellation.Cancel();
                    }
                },
                cancellation.Token);
        }
        catch (OperationCanceledException) when (interruptAt.HasValue)
        {
            // Cancellation is caught only when interruptAt was given; any other
            // OperationCanceledException propagates.
            cancelled = true;
        }

        Console.WriteLine();
        Console.WriteLine(cancelled ? $"  ! Zápis zrušený na {interruptAt} % (--interrupt-at)."
                                    : writtenKeyPath == null ? "  ! Klíč se na médium nevešel."
                                                             : "  ✓ Klíč uložen do " + writtenKeyPath);

        // The disk is listed again to show the partition style and partitions as they are after
        // the build, including after an interruption.
        var after = platform.EnumerateDisks().FirstOrDefault(d => d.Number == diskNumber);
        Console.WriteLine();
        Console.WriteLine($"  na disku je {after?.PartitionStyle}, oddílů {after?.Partitions.Count ?? 0}:");
        foreach (var partition in after?.Partitions ?? [])
        {
            Console.WriteLine($"    #{partition.Number} {partition.Role,-20} {partition.Offset / 1048576,6} MB + {partition.Length / 1048576,6} MB  {partition.Name}");
        }

        Console.WriteLine();

        // An interrupted build exits with 5.
        return cancelled ? 5 : 0;
    }
}

/// <summary>
/// Random access into a file, for reading the partition table laid out on it.
/// </summary>
internal sealed class FileReader : IRandomAccessReader, IDisposable
{
    private readonly FileStream _stream;

    /// <summary>
    /// Length is taken once when the file is opened.
    /// </summary>
    public FileReader(string path)
    {
        _stream = File.OpenRead(path);
        Length = _stream.Length;
    }

    public long Length { get; }

    /// <summary>
    /// Seeks to the offset and fills the whole buffer. ReadExactly throws EndOfStreamException when
    /// the file ends before the buffer is full.
    /// </summary>
    public void ReadExact(long offset, Span<byte> buffer)
    {
        _stream.Position = offset;
        _stream.ReadExactly(buffer);
    }

    public void Dispose() => _stream.Dispose();
}
