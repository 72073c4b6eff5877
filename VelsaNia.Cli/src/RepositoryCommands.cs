using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Volumes;
using VelsaNia.Engine.Resources;
using static VelsaNia.Engine.Resources.Strings;
using Format = VelsaNia.Engine.Resources.Format;

namespace VelsaNia.Cli;

/// <summary>
/// The subcommands that operate on a backup repository: creating it, backing
/// up, restoring, pruning, compacting, verifying, writing partition tables and
/// managing its passphrase and keys.
///
/// <para>The repository passphrase is read from the <c>VELSANIA_PASSPHRASE</c>
/// environment variable when it is set (scripting and tests), otherwise asked
/// on a terminal that does not echo it back.</para>
/// </summary>
internal static class RepositoryCommands
{
    private const string PassphraseVariable = "VELSANIA_PASSPHRASE";

    /// <summary>The codes of <see cref="ExitCodes"/> under the names the file commands use.</summary>
    internal const int ExitOk = ExitCodes.Ok, ExitUsage = ExitCodes.Usage, ExitDataError = ExitCodes.DataError;

    /// <summary>
    /// Creates an empty backup repository at the path, then shows the recovery
    /// key once.
    /// </summary>
    public static int Init(string path, bool withoutEncryption = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliInitUsage);
            return ExitCodes.Usage;
        }

        // Without encryption there is nothing to protect, so nothing to ask:
        // no passphrase and no recovery key.
        if (withoutEncryption)
            return InitUnencrypted(path);

        var passphrase = AskForNewPassphrase();
        if (passphrase is null)
            return ExitCodes.Usage;

        var repository = BackupRepository.Create(path, passphrase);

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliInitDone(repository.Layout.Root)}");

        Console.WriteLine();
        Console.WriteLine($"  ! {Strings.CliInitKeyWarning}");
        WriteRecoveryKey(repository.IssuedRecoveryKey);

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Creates a repository with no encryption at all, after a warning.
    /// </summary>
    private static int InitUnencrypted(string path)
    {
        Console.WriteLine();
        Console.WriteLine($"  ! {Strings.CliInitNoEncryptionWarning}");
        Console.WriteLine();

        var repository = BackupRepository.CreateUnencrypted(path);

        Console.WriteLine($"  ✓ {Strings.CliInitDoneUnencrypted(repository.Layout.Root)}");
        Console.WriteLine();

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Prints the freshly issued recovery key with the notes that explain it.
    /// Shared by the commands that issue a key so the output cannot drift apart.
    /// </summary>
    internal static void WriteRecoveryKey(string recoveryKey)
    {
        Console.WriteLine();
        Console.WriteLine($"  ! {Strings.RecoveryHeading}");
        Console.WriteLine();
        Console.WriteLine($"        {recoveryKey}");
        Console.WriteLine();
        Console.WriteLine($"    {Strings.RecoveryNote}");
        Console.WriteLine();
        Console.WriteLine($"    {Strings.RecoveryWhyNote}");
        Console.WriteLine();
    }

    /// <summary>
    /// Dispatches the rescue-key subcommands: <c>list</c>, <c>revoke</c>, or
    /// issuing a rescue key onto a medium folder the owner names.
    /// </summary>
    public static int RescueKey(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // arguments[0] is taken to be the subcommand word. arguments[1] selects list or revoke,
        // and otherwise it is the repository path for issuing a key.
        var name = arguments.Count > 1 ? arguments[1] : null;
        return name switch
        {
            "list" => ListMediumKeys(arguments.Count > 2 ? arguments[2] : null),
            "revoke" => RevokeMediumKey(
                arguments.Count > 2 ? arguments[2] : null,
                arguments.Count > 3 ? arguments[3] : null),
            _ => WriteRescueKey(name, arguments.Count > 2 ? arguments[2] : null),
        };
    }

    /// <summary>
    /// Prints the recovery envelopes the repository holds.
    /// </summary>
    private static int ListMediumKeys(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliRescueKeyListUsage);
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(path, passphrase);

        var envelopes = repository.Config.RecoveryEnvelopes;

        Console.WriteLine();
        if (envelopes.Count == 0)
        {
            Console.WriteLine($"  {Strings.CliRescueKeyListEmpty}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        Console.WriteLine($"  {Strings.CliRescueKeyListTitle(envelopes.Count)}");
        Console.WriteLine();
        foreach (var envelope in envelopes)
        {
            // Id, label, created; a missing label or date prints as a dash.
            Console.WriteLine($"  " +
                Strings.CliRescueKeyListRow(
                    envelope.Id,
                    string.IsNullOrWhiteSpace(envelope.Label) ? "-" : envelope.Label,
                    envelope.Created == default ? "-" : envelope.Created.LocalDateTime.ToString("g", Strings.Culture)));
        }
        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliRescueKeyRevokeHint}");
        Console.WriteLine();

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Removes an envelope from the repository's list by the id the list
    /// printed. An id that matches nothing exits non-zero and says so.
    /// </summary>
    private static int RevokeMediumKey(string? path, string? id)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(id))
        {
            Console.Error.WriteLine(Strings.CliRescueKeyRevokeUsage);
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(path, passphrase);

        Console.WriteLine();
        // RevokeRecoveryEnvelope reports a miss by returning false, not by throwing, so the
        // message can name the id.
        if (repository.RevokeRecoveryEnvelope(id))
        {
            Console.WriteLine($"  ✓ {Strings.CliRescueKeyRevoked(id)}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        Console.Error.WriteLine($"✗ {Strings.CliRescueKeyNotFound(id)}");
        // An unknown id exits with NoInput, not Usage, because the arguments were well-formed.
        return ExitCodes.NoInput;
    }

    /// <summary>
    /// Adds a medium key: a key file on the owner's own medium, protected by a
    /// PIN, plus a recovery key shown here once.
    /// </summary>
    public static int WriteRescueKey(string? path, string? mediumFolder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(mediumFolder))
        {
            Console.Error.WriteLine(Strings.CliRescueKeyUsage);
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (passphrase is null)
            return ExitCodes.Usage;

        // The PIN is asked before the repository is opened, so a cancelled PIN leaves the
        // repository untouched.
        var pin = AskForNewPin();
        if (pin is null)
            return ExitCodes.Usage;

        // No label is given to the key file.

        using var repository = BackupRepository.Open(path, passphrase);

        // Issuing adds an envelope to the repository; Save then writes the key file into the
        // folder. If the save fails, the envelope is already in place.
        var (keyFile, recoveryKey) = RescueKeyFile.IssueFor(repository, pin);
        keyFile.Save(mediumFolder);
        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliRescueKeyDone(Path.GetFullPath(mediumFolder))}");

        Console.WriteLine();
        Console.WriteLine($"    {Strings.CliRescueKeyWhy}");
        Console.WriteLine();
        // The message receives the envelope itself, so the user can match this key file against
        // the list output later.
        Console.WriteLine($"    {Strings.CliRescueKeyLostIt(Path.GetFullPath(path), keyFile.Envelope)}");
        Console.WriteLine();
        Console.WriteLine($"    {Strings.CliRescueKeyPaperToo}");

        // The recovery key is printed last, after the explanations, through the shared writer.
        WriteRecoveryKey(recoveryKey);
        return ExitCodes.Ok;
    }

    /// <summary>
    /// Asks for a new rescue-key PIN, twice.
    /// </summary>
    internal static string? AskForNewPin()
    {
        // The PIN goes through the same prompt as a passphrase, so a set VELSANIA_PASSPHRASE is taken
        // as the PIN both times and the repeat always matches.
        var first = AskForPassphrase(Strings.CliRescueKeyPinPrompt);
        if (first is null)
            return null;

        if (!RescueKeyFile.IsUsablePin(first))
        {
            Console.Error.WriteLine($"✗ {Strings.ErrorPinTooShort(RescueKeyFile.MinimumPinLength)}");
            return null;
        }

        var repeat = AskForPassphrase(Strings.CliRescueKeyPinRepeat);
        // Ordinal comparison; a cancelled repeat (null) counts as a mismatch.
        if (!string.Equals(first, repeat, StringComparison.Ordinal))
        {
            Console.Error.WriteLine($"✗ {Strings.CliPassphraseMismatch}");
            return null;
        }

        return first;
    }

    /// <summary>
    /// Changes the repository passphrase, then forgets any stored copy of the
    /// old one.
    /// </summary>
    public static int ChangePassphrase(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliPassphraseUsage);
            return ExitCodes.Usage;
        }

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliPassphraseCurrent}");
        var current = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (current is null)
            return ExitCodes.Usage;

        // The repository is opened with the current passphrase before the new one is asked, so a
        // wrong current one fails before any typing.
        using var repository = BackupRepository.Open(path, current);

        Console.WriteLine($"  {Strings.CliPassphraseNew}");
        // The new passphrase skips the environment, so an exported VELSANIA_PASSPHRASE used to open the
        // repository is not also taken as the new one.
        var passphrase = AskForNewPassphrase(skipEnvironment: true);
        if (passphrase is null)
            return ExitCodes.Usage;

        repository.ChangePassphrase(passphrase);

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliPassphraseChanged(Path.GetFullPath(path))}");
        Console.WriteLine();
        Console.WriteLine($"    {Strings.CliPassphraseChangedNote}");
        Console.WriteLine();

        // The old passphrase in a wallet no longer opens the store, so it is
        // forgotten — it would only invite an error.
        try
        {
            // Only the default store is cleared here; a copy in the machine store is left in
            // place. The null-conditional covers a platform with no store.
            PlatformFactory.CreateSecretStore()?.Delete(ISecretStore.NameFor(path));
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"  ! {exception.Message}");
        }

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Turns an unencrypted repository into an encrypted one, after checking
    /// that there is room for it.
    /// </summary>
    public static int Encrypt(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliEncryptUsage);
            return ExitCodes.Usage;
        }

        var operation = new EncryptOperation(path);

        EncryptPlan plan;
        try
        {
            // Planning is separated out so the space check can refuse before a new passphrase is
            // asked.
            plan = operation.Plan();
        }
        catch (Exception exception) when (
            exception is RepositoryException or IOException or
            UnauthorizedAccessException or InvalidDataException)
        {
            Console.Error.WriteLine($"✗ {exception.Message}");
            return ExitCodes.DataError;
        }

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliEncryptPlan(Format.Size(plan.Bytes), Format.Blocks(plan.Blocks), Format.Size(plan.FreeBytes))}");
        Console.WriteLine($"  {Strings.CliEncryptSafety}");
        Console.WriteLine();

        // The refusal comes after the plan has been printed, so the user sees the figures that led
        // to it.
        if (!plan.Fits)
        {
            Console.Error.WriteLine($"✗ {Strings.ErrorEncryptNoRoom(Format.Size(plan.Bytes), Format.Size(plan.FreeBytes))}");
            return ExitCodes.DataError;
        }

        Console.WriteLine($"  {Strings.CliEncryptNew}");
        var passphrase = AskForNewPassphrase(skipEnvironment: true);
        if (passphrase is null)
            return ExitCodes.Usage;

        string recoveryKey;
        try
        {
            recoveryKey = operation.Run(
                passphrase,
                state => Console.Write(
                    "\r  " + (state.Checking
                        ? Strings.CliEncryptChecking(state.BlocksDone, state.BlocksTotal)
                        : Strings.CliEncryptWorking(state.BlocksDone, state.BlocksTotal))
                    + "   "));
        }
        catch (Exception exception) when (
            exception is RepositoryException or IOException or
            UnauthorizedAccessException or InvalidDataException or
            System.Security.Cryptography.CryptographicException)
        {
            // The bare newline ends the progress line before the error is printed.
            Console.Error.WriteLine();
            Console.Error.WriteLine($"✗ {exception.Message}");
            return ExitCodes.DataError;
        }

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliEncryptDone(Path.GetFullPath(path))}");

        // An empty or null key means the run issued none, and then nothing is shown.
        if (!string.IsNullOrEmpty(recoveryKey))
        {
            // Only when the run issued one.
            Console.WriteLine();
            Console.WriteLine($"  {Strings.RecoveryHeading}");
            Console.WriteLine();
            Console.WriteLine($"    {recoveryKey}");
        }

        Console.WriteLine();
        return ExitCodes.Ok;
    }

    /// <summary>
    /// Issues a recovery key for an encrypted repository. Issuing one replaces
    /// an existing key, and the output says so.
    /// </summary>
    public static int IssueRecoveryKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliRecoveryUsage);
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(path, passphrase);

        // This is read before issuing, because issuing sets the flag.
        var hadKey = repository.Config.HasRecoveryKey;

        WriteRecoveryKey(repository.IssueRecoveryKey());

        if (hadKey)
        {
            Console.WriteLine($"    {Strings.CliRecoveryReplaced}");
            Console.WriteLine();
        }

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Drops restore points under the given keep rules.
    ///
    /// <para>Dry-run until <c>--force</c>: the plan is printed first.</para>
    /// </summary>
    public static int Prune(
        string? path,
        int? keepLast,
        int? keepDays,
        bool force)
        => Prune(path, keepLast, keepDays, force, onlySources: null);

    /// <summary>
    /// Prune either for one named schedule's sources only, or for the whole
    /// repository when <paramref name="onlySources"/> is <see langword="null"/>
    /// (the manual command's case).
    /// </summary>
    internal static int Prune(
        string? path,
        int? keepLast,
        int? keepDays,
        bool force,
        IReadOnlyCollection<string>? onlySources)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliPruneUsage);
            return ExitCodes.Usage;
        }

        // Both rules null means an empty rule set, which is refused so that prune never runs
        // without a keep rule.
        var rules = new PruneRules(keepLast, keepDays);
        if (rules.IsEmpty)
        {
            Console.Error.WriteLine($"✗ {Strings.CliPruneNoRule}");
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(path, passphrase);
        var operation = new PruneOperation(repository);

        // With onlySources null the plan covers every source in the repository.
        var plan = operation.Plan(rules, onlySources);

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliPruneTitle(repository.Layout.Root)}");
        Console.WriteLine();

        foreach (var point in plan.Delete)
        {
            Console.WriteLine($"    − {point.Id}   {point.Created.LocalDateTime:dd.MM.yyyy HH:mm}  {point.Description}");
        }
        if (plan.Delete.Count == 0)
            Console.WriteLine($"    {Strings.CliPruneNothing}");

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliPruneSummary(plan.Delete.Count, plan.Keep.Count)}");

        // Protected points are listed explicitly.
        foreach (var point in plan.Protected)
            Console.WriteLine($"  ! {Strings.CliPruneProtected(point.Id, point.Description)}");

        Console.WriteLine();

        // Nothing to delete returns Ok before the dry-run note and the confirmation, so neither is
        // shown.
        if (!plan.DeletesAnything)
            return ExitCodes.Ok;

        if (!force)
        {
            Console.WriteLine($"  {Strings.CliPruneDryRun}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        // A declined confirmation returns NoPermission, the same value the restore and partition
        // refusals use.
        if (!ConfirmPrune(plan.Delete.Count))
            return ExitCodes.NoPermission;

        var result = operation.Run(plan);

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliPruneDone(result.Deleted, result.FilesDeleted)}");
        Console.WriteLine();
        // Pruning leaves blocks unreferenced rather than freeing their space,
        // so that is said directly.
        Console.WriteLine($"    {Strings.CliPruneSpaceNote(result.BlocksUnreferenced)}");
        Console.WriteLine();

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Asks before removing on a terminal; goes straight ahead when the input
    /// is redirected, because that is a script and nobody is there to answer.
    /// Anything but the exact count cancels.
    /// </summary>
    private static bool ConfirmPrune(int count)
    {
        // With redirected input, --force alone is the consent and nothing is read.
        if (Console.IsInputRedirected)
            return true;

        Console.Error.Write("  " + Strings.CliPruneConfirm(count));

        // The answer must be the delete count, formatted in the tool's culture. EOF gives null,
        // which never matches.
        if (Console.ReadLine()?.Trim() == count.ToString(Strings.Culture))
            return true;

        Console.WriteLine();
        // The partition command's cancel text is reused here.
        Console.WriteLine($"  {Strings.CliPartitionCancelled}");
        Console.WriteLine();
        return false;
    }

    /// <summary>
    /// Frees the space dead blocks hold by rewriting or punching packs.
    ///
    /// <para>Dry-run until <c>--force</c>.</para>
    /// </summary>
    public static int Compact(string? path, bool force)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliCompactUsage);
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(path, passphrase);

        var operation = new CompactOperation(repository);

        var plan = operation.Plan();

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliCompactTitle(repository.Layout.Root)}");
        Console.WriteLine();
        Console.WriteLine($"      {Strings.CliCompactPacks,-24}{plan.PacksTotal,12:N0}");
        Console.WriteLine($"      {Strings.CliCompactDeadBlocks,-24}{plan.DeadBlocks,12:N0}");
        Console.WriteLine($"      {Strings.CliCompactEmpty,-24}{plan.PacksEmpty,12:N0}");
        Console.WriteLine($"      {Strings.CliCompactRewrite,-24}{plan.PacksToRewrite,12:N0}");
        Console.WriteLine($"      {Strings.CliCompactPunch,-24}{plan.PacksToPunch,12:N0}");
        Console.WriteLine();

        // This is only a notice; the plan still proceeds.
        if (plan.DiskUntested)
        {
            Console.WriteLine($"  {Strings.CliCompactDiskUntested}");
            Console.WriteLine();
        }

        // Checked before the dry-run branch, so an idle repository reports nothing to do even with
        // --force.
        if (!plan.DoesAnything)
        {
            Console.WriteLine($"  {Strings.CliCompactNothing}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        Console.WriteLine($"  {Strings.CliCompactWouldFree(Format.Size(plan.BytesReclaimable), Format.Size(plan.BytesToMove))}");
        Console.WriteLine();

        if (!force)
        {
            Console.WriteLine($"  {Strings.CliCompactDryRun}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        // Ctrl-C cancels the run through its token rather than ending the
        // process outright.
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler onInterrupt = (_, e) =>
        {
            e.Cancel = true;
            // e.Cancel keeps the process alive, so the run unwinds through its token and the catch
            // below reports the interruption.
            cancellation.Cancel();
        };

        // The handler stays attached for the rest of the process, and the token source is disposed
        // when this method returns.
        Console.CancelKeyPress += onInterrupt;

        var redirected = Console.IsOutputRedirected;
        CompactResult result;

        try
        {
            result = operation.Run(state =>
            {
                // A zero pack total reports 0 percent instead of dividing by zero, for example 3
                // of 12 packs gives 25.0.
                RunProgress.Report(new(
                    RunStage.Cleanup,
                    state.PacksTotal > 0 ? state.PacksDone * 100.0 / state.PacksTotal : 0.0));

                var line = Strings.CliCompactProgress(state.PacksDone, state.PacksTotal, Format.Size(state.BytesMoved));

                // Redirected output gets one line per update, because a carriage return would pile
                // up in a file.
                if (redirected)
                    Console.WriteLine("  " + line);
                else
                    Console.Write("\r  " + line.PadRight(78));
            }, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // The line is cleared before the message so the two do not share a line.
            ClearProgressLine(redirected);

            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliCompactInterrupted}");
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        ClearProgressLine(redirected);

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliCompactDone(Format.Size(result.BytesFreed), result.PacksRemoved)}");
        Console.WriteLine();
        Console.WriteLine($"      {Strings.CliCompactMoved,-24}{result.BlocksMoved,12:N0}");
        Console.WriteLine($"      {Strings.CliCompactDropped,-24}{result.BlocksDropped,12:N0}");
        Console.WriteLine($"      {Strings.CliCompactPunched,-24}{result.PacksPunched,12:N0}");
        Console.WriteLine();

        foreach (var (packId, reason) in result.PunchFailures)
            Console.WriteLine($"  {Strings.CliCompactPunchFailed($"{packId:D6}", reason)}");
        if (result.PunchFailures.Count > 0)
            Console.WriteLine();

        // Moved blocks sit in rewritten packs, which is why the verify hint appears only then.
        if (result.BlocksMoved > 0)
        {
            Console.WriteLine($"  {Strings.CliCompactVerifyHint}");
            Console.WriteLine();
        }

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Lists every restore point — disk backups first, then volume backups —
    /// and the repository's total size.
    /// </summary>
    public static int Snapshots(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliSnapshotsUsage);
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, path);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(path, passphrase);

        var headers = repository.ListSnapshots();
        var disks = repository.ListDiskSnapshots();

        Console.WriteLine();

        // With no volume headers the listing stops, even if disk captures exist; those are not
        // printed.
        if (headers.Count == 0)
        {
            Console.WriteLine($"  {Strings.CliSnapshotsNone}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        foreach (var disk in disks)
        {
            // A capture of the system volume is shown under that volume's name.
            var volume = disk.IsSystemVolume
                ? SystemVolumeGroup.VolumeOf(disk, headers)
                : null;

            Console.WriteLine($"  {disk.Id}");
            Console.WriteLine(
                $"      {disk.Created.LocalDateTime:dd.MM.yyyy HH:mm:ss}  " +
                (volume is not null
                    ? Strings.PointSystemVolume(volume.VolumeName)
                    : $"{disk.Disk.Model ?? disk.Disk.Style}"));

            Console.WriteLine(
                "      " +
                (volume is not null
                    ? Strings.CliSnapshotsSystemPoint(disk.Parts.Count, Format.Size(disk.Disk.ToPartitionTable().RequiredBytes))
                    : Strings.CliSnapshotsDiskPoint(disk.Parts.Count, Format.Size(disk.Disk.SizeBytes))));
            Console.WriteLine();
        }

        // Volume backups: their figures live in their headers.
        foreach (var header in headers)
        {
            Console.WriteLine($"  {header.Id}");
            Console.WriteLine(
                $"      {header.Created.LocalDateTime:dd.MM.yyyy HH:mm:ss}  {header.VolumeName}  {header.FileSystem}");
            Console.WriteLine(
                $"      " + Strings.CliSnapshotsSize(Format.Size(header.OccupiedBytes), Format.Size(header.VolumeBytes), header.BlockCount, Format.Size(header.StoredBytes)));

            // A volume backup may also carry the layout of the disk it came from.
            var layout = SnapshotManifest.ReadDiskLayout(repository.Layout.SnapshotFile(header.Id));
            if (layout is not null)
            {
                var disk = string.IsNullOrWhiteSpace(layout.Model) ? layout.Style : $"{layout.Style} - {layout.Model}";

                Console.WriteLine(
                    $"      " + Strings.CliSnapshotsDisk(disk, layout.SourcePartition, layout.Partitions.Count, layout.LooksBootable ? Strings.CliSnapshotsDiskBootable : string.Empty));
            }

            Console.WriteLine();
        }

        // The total comes from measuring the repository itself, not from summing the stored bytes
        // in the headers.
        Console.WriteLine($"  " + Strings.CliSnapshotsSummary(headers.Count, Format.Size(repository.MeasureSize())));
        Console.WriteLine();

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Backs a volume up, incrementally against the repository's block index.
    /// </summary>
    public static int Backup(string? target, string? repositoryPath)
    {
        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(repositoryPath))
        {
            Console.Error.WriteLine(Strings.CliBackupUsage);
            return ExitCodes.Usage;
        }

        var platform = PlatformFactory.Create();

        // Elevation is checked before the passphrase, so an unprivileged run does not ask for it.
        if (!platform.IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var volume = Commands.FindVolume(platform.EnumerateVolumes(), target);
        if (volume is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotVolumeNotFound(target)}");
            return ExitCodes.NoInput;
        }

        // Backup reads only the used blocks, so a volume without a used-block map is refused.
        if (!volume.SupportsUsedBlockMap)
        {
            Console.Error.WriteLine($"✗ {Strings.CliScanNoMap}");
            return ExitCodes.GeneralError;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(repositoryPath, passphrase);

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliBackupTitle(volume.DisplayName, repository.Layout.Root)}");
        Console.WriteLine();

        if (repository.DiscardedIndexRecords > 0)
            Console.WriteLine($"  ! {Strings.CliRepoDiscarded}");

        // This is only a warning; a repository on the backed-up volume is still allowed here,
        // unlike restore, which refuses it.
        if (RepositoryPlacement.LivesOnVolume(repository.Layout.Root, volume.MountPoints))
            Console.WriteLine($"  ! {Strings.BackupRepoOnSameVolume}");

        if (repository.KnownBlocks > 0)
            Console.WriteLine($"  {Strings.CliBackupKnown(repository.KnownBlocks)}");

        // Ctrl-C is routed to the backup so an interrupted run stops through
        // its token rather than the process simply vanishing.
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler onInterrupt = delegate (object? _, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;

            cancellation.Cancel();
        };

        Console.CancelKeyPress += onInterrupt;

        // Progress lines are rarer when the output is a file.
        var redirected = Console.IsOutputRedirected;
        // Reports come every 400 ms on a terminal and every 30 s into a file. For example, an
        // hour-long run logs about 120 lines.
        var interval = redirected ? TimeSpan.FromSeconds(30) : TimeSpan.FromMilliseconds(400);
        var lastReport = TimeSpan.Zero;
        // Zero means no boot partition has started yet; partition indexes are taken to start at 1.
        var lastBootPart = 0;

        BackupResult result;
        try
        {
            // The preparation steps — the snapshot and the MFT read — are
            // reported before the byte counter starts.
            void Prepared(VolumePrepared state)
            {
                Console.WriteLine($"  ✓ {Strings.CliUsageSnapshotTaken(Format.Duration(state.SnapshotElapsed))}");

                Console.WriteLine(
                    $"  ✓ {Strings.CliUsageMftRead(state.MftRecordSize, state.MftFragments)}");

                Console.WriteLine();
            }

            result = new VolumeBackupOperation(repository, platform).Run(volume, DateTimeOffset.Now, Prepared, state =>
            {
                RunProgress.Report(new(
                    RunStage.Backup,
                    state.Percent,
                    state.BytesRead,
                    state.BytesWritten,
                    state.Remaining));

               // Updates inside the interval still feed RunProgress above; only the console line
               // is throttled.
               if (state.Elapsed - lastReport < interval)
                   return;

               lastReport = state.Elapsed;

               // The rate is cast to long for formatting, so fractions of a byte per second are
               // dropped.
               var text = Strings.CliBackupProgress(state.Percent.ToString("0.0", Strings.Culture), Format.Size(state.BytesRead), Format.Size(state.BytesWritten), Format.Size((long)state.BytesPerSecond), Format.Duration(state.Remaining));

               if (redirected)
                   Console.WriteLine("  " + text);
               else
                   Console.Write("\r  " + text.PadRight(88));
            }, (DiskBackupProgress state) =>
            {
                RunProgress.Report(new(
                    RunStage.Backup,
                    state.Part.Percent,
                    state.Part.BytesRead,
                    state.Part.BytesWritten,
                    state.Part.Remaining));

                // A new partition resets the rate estimate, so its first line is
                // printed straight away rather than waiting out the interval.
                if (state.PartIndex != lastBootPart)
                {
                    ClearProgressLine(redirected);

                    // The heading is printed once, before the first boot partition only.
                    if (lastBootPart == 0)
                        Console.WriteLine("  " + Strings.CliBackupBootParts);

                    lastBootPart = state.PartIndex;
                    // lastReport is set back to zero because each partition's elapsed time starts
                    // again. Otherwise its lines would wait until it passed the previous
                    // partition's time.
                    lastReport = TimeSpan.Zero;

                    var role = Strings.PartitionRoleName(state.Partition.Role);

                    Console.WriteLine(
                        $"  " + Strings.CliBackupDiskPart(state.PartIndex, state.PartCount, role, Format.Size(state.Partition.Length), Strings.PartitionBackupKindName(state.Kind)));
                }

                if (state.Part.Elapsed - lastReport < interval)
                    return;

                lastReport = state.Part.Elapsed;

                var text = Strings.CliBackupProgress(
                    state.Part.Percent.ToString("0.0", Strings.Culture),
                    Format.Size(state.Part.BytesRead),
                    Format.Size(state.Part.BytesWritten),
                    Format.Size((long)state.Part.BytesPerSecond),
                    Format.Duration(state.Part.Remaining));

                if (redirected)
                    Console.WriteLine("      " + text);
                else
                    Console.Write("\r      " + text.PadRight(88));
            }, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // This clears inline what ClearProgressLine does, with the same width of 90.
            if (!redirected)
                Console.Write("\r" + new string(' ', 90) + "\r");

            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliBackupInterrupted}");
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        if (!redirected)
            Console.Write("\r" + new string(' ', 90) + "\r");

        // Ends the indented boot-partition block with a blank line when one was printed.
        if (lastBootPart > 0)
            Console.WriteLine();

        Console.WriteLine($"  ✓ {Strings.CliBackupDone(result.SnapshotId)}");

        // The disk record for a system volume backup, when one was made.
        if (result.SystemGroupId is not null)
            Console.WriteLine($"  ✓ {Strings.CliBackupSystemDone(result.BootPartitions, result.SystemGroupId)}");

        Console.WriteLine();
        Console.WriteLine($"      {Strings.CliBackupRead,-16}{Format.Size(result.BytesRead),12}");
        Console.WriteLine($"      {Strings.CliBackupWritten,-16}{Format.Size(result.BytesWritten),12}");
        Console.WriteLine($"      {Strings.CliBackupNewBlocks,-16}{result.BlocksStored,12:N0}");
        Console.WriteLine($"      {Strings.CliBackupReusedBlocks,-16}{result.BlocksReused,12:N0}");
        Console.WriteLine($"      {Strings.CliBackupPacks,-16}{result.PacksCreated,12:N0}");
        Console.WriteLine();
        Console.WriteLine($"  " + Strings.CliBackupSummary(Format.Duration(result.Elapsed), Format.Size((long)result.BytesPerSecond), Format.Size(result.BytesWritten)));
        Console.WriteLine();

        // How much of the volume was unreadable, so the snapshot is not
        // mistaken for a complete image.
        if (result.HasHoles)
        {
            Console.WriteLine($"  ! {Strings.BackupUnreadable(result.UnreadableCount, Format.Size(result.UnreadableBytes))}");
            Console.WriteLine();
        }

        // Block payloads that needed a second encoding attempt.
        if (result.EncodeRetries > 0)
        {
            Console.WriteLine($"  ! {Strings.BackupEncodeRetries(result.EncodeRetries)}");
            Console.WriteLine();
        }

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Restores a snapshot either onto a disk image file or onto a volume.
    ///
    /// <para>A volume target is destructive: it is refused for the system
    /// volume and for a volume on a fixed disk, and needs an explicit
    /// <c>--force</c> plus typing the mount point.</para>
    /// </summary>
    public static int Restore(string? repositoryPath, string? snapshotId, string? target, bool force, bool allowFixedDisk)
    {
        if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrWhiteSpace(snapshotId) || string.IsNullOrWhiteSpace(target))
        {
            Console.Error.WriteLine(Strings.CliRestoreUsage);
            return ExitCodes.Usage;
        }

        // An existing image file is only overwritten with --force, checked
        // before the passphrase is asked for.
        var ontoVolume = LooksLikeVolume(target);

        // For a file target the existence check comes before the passphrase, so a refusal costs no
        // typing. Volume targets are checked only after the snapshot resolves.
        if (!ontoVolume && File.Exists(target) && !force)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreExists(Path.GetFullPath(target))}");
            return ExitCodes.CantCreate;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(repositoryPath, passphrase);

        var resolved = ResolveSnapshot(repository, snapshotId, out var header);
        if (resolved != ExitCodes.Ok)
            return resolved;

        // The header was set because ResolveSnapshot returned Ok, hence the null-forgiving
        // operator.
        var manifest = SnapshotManifest.Load(repository.Layout.SnapshotFile(header!.Id));

        // For a volume target the checks are made, and can refuse, before
        // anything is written.
        VolumeInfo? targetVolume = null;
        // A volume target is kept as typed until it resolves to its display name below.
        var fullTarget = ontoVolume ? target : Path.GetFullPath(target);

        if (ontoVolume)
        {
            var refusal = ResolveTargetVolume(target, repository.Layout.Root, header!, allowFixedDisk, out targetVolume);
            if (refusal != ExitCodes.Ok)
                return refusal;

            fullTarget = targetVolume!.DisplayName;
        }

        Console.WriteLine();
        Console.WriteLine($"  " + (ontoVolume
            ? Strings.CliRestoreVolumeTitle(header!.Id, fullTarget)
            : Strings.CliRestoreTitle(header!.Id, fullTarget)));

        Console.WriteLine($"  " + Strings.CliRestoreSource(header.VolumeName, header.Created.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss", Strings.Culture), Format.Size(header.OccupiedBytes), Format.Size(header.VolumeBytes)));
        Console.WriteLine();

        // Consent is asked only after the source and target have been printed.
        if (ontoVolume && !ConfirmOverwrite(targetVolume!, force))
            return ExitCodes.NoPermission;

        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler onInterrupt = delegate (object? _, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;

            cancellation.Cancel();
        };

        Console.CancelKeyPress += onInterrupt;

        // Progress lines are rarer when the output is a file.
        var redirected = Console.IsOutputRedirected;
        var interval = redirected ? TimeSpan.FromSeconds(30) : TimeSpan.FromMilliseconds(400);
        var lastReport = TimeSpan.Zero;

        // Damage found during the restore is collected here and reported
        // after the run.
        var policy = PoskozenaZaloha.Policy();

        RestoreResult result;

        // DiskImage.Create receives force so it can overwrite an existing file. The sink is
        // disposed before the summary, so the damage report can reopen the target for reading.
        using (IRandomAccessWriter sink = ontoVolume
            ? PlatformFactory.Create().OpenWriter(DevicePathOf(targetVolume!))
            : DiskImage.Create(fullTarget, header.VolumeBytes, force, PlatformFactory.Create()))
        {
            try
            {
                // The policy collects damaged ranges during the run instead of stopping it.
                result = new RestoreOperation(repository).Run(manifest!, sink, policy, state =>
                {
                   if (state.Elapsed - lastReport < interval)
                       return;

                   lastReport = state.Elapsed;

                   var text = Strings.CliRestoreProgress(state.Percent.ToString("0.0", Strings.Culture), Format.Size(state.BytesWritten), Format.Size((long)state.BytesPerSecond), Format.Duration(state.Remaining));

                   if (redirected)
                       Console.WriteLine("  " + text);
                   else
                       Console.Write("\r  " + text.PadRight(88));
                }, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                ClearProgressLine(redirected);

                Console.WriteLine();
                Console.WriteLine($"  {Strings.CliRestoreInterrupted}");
                Console.WriteLine();
                // The return is inside the using block, so the sink is still disposed on
                // interruption.
                return ExitCodes.Interrupted;
            }
        }

        ClearProgressLine(redirected);
        Console.WriteLine($"  ✓ {(ontoVolume ? Strings.CliRestoreVolumeDone(fullTarget) : Strings.CliRestoreDone(fullTarget))}");

        Console.WriteLine();
        Console.WriteLine($"      {Strings.CliRestoreWritten,-16}{Format.Size(result.BytesWritten),12}");
        Console.WriteLine($"      {Strings.CliRestoreFetched,-16}{Format.Size(result.BytesFetched),12}");
        Console.WriteLine($"      {Strings.CliRestoreBlocks,-16}{result.BlocksRestored,12:N0}");
        Console.WriteLine();
        Console.WriteLine($"  " + Strings.CliRestoreSummary(Format.Duration(result.Elapsed), Format.Size((long)result.BytesPerSecond)));
        Console.WriteLine();

        // What could not be restored, reported with the target reopened for
        // reading.
        if (policy is not null && policy.Any)
        {
            PoskozenaZaloha.Vypsat(DamageReport.Build(policy.Ranges, sourceNumber =>
                PlatformFactory.Create().OpenReader(ontoVolume ? DevicePathOf(targetVolume!) : fullTarget)));
        }

        if (ontoVolume)
        {
            // The first mount point without its trailing backslash, or the volume id when it has
            // none.
            var name = targetVolume!.MountPoints.Count > 0 ? targetVolume.MountPoints[0].TrimEnd('\\') : targetVolume.Id;
            Console.WriteLine($"  " + Strings.CliRestoreVolumeHint(name));
        }
        else
        {
            // A virtual disk file gets a mount hint; anything else a raw-image hint.
            Console.WriteLine($"  " + (DiskImage.IsVirtualDisk(fullTarget)
                ? Strings.CliRestoreMountHint(fullTarget)
                : Strings.CliRestoreRawHint));
        }

        Console.WriteLine();

        return ExitCodes.Ok;
    }

    /// <summary>
    /// True when the restore target is a volume rather than an image path:
    /// a drive letter (<c>E:</c>), a device path (<c>\\.\E:</c>) or a
    /// globally-unique volume name.
    /// </summary>
    private static bool LooksLikeVolume(string target)
    {
        // A trailing backslash is dropped first, so "E:\" is also taken as a drive letter.
        var trimmed = target.TrimEnd('\\');

        if (trimmed.Length == 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':')
            return true;

        // Any \\.\ prefix counts, not only drive letters; the volume-name prefix is matched
        // case-insensitively.
        return trimmed.StartsWith(@"\\.\", StringComparison.Ordinal)
            || trimmed.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The device path writes go to: the volume's GUID name when it has one,
    /// otherwise its drive letter, otherwise its id.
    /// </summary>
    private static string DevicePathOf(VolumeInfo volume)
    {
        // A GUID volume name is used as is, minus the trailing backslash.
        if (volume.Id.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
            return volume.Id.TrimEnd('\\');

        var mount = volume.MountPoints.Count > 0 ? volume.MountPoints[0].TrimEnd('\\') : null;

        // Only a bare drive letter such as "E:" becomes \\.\E:. A folder mount point falls back to
        // the volume id.
        return mount is { Length: 2 } ? @"\\.\" + mount : volume.Id.TrimEnd('\\');
    }

    /// <summary>
    /// Refuses, or checks, every condition that must hold for a volume
    /// restore to write to the target. The system-volume and on-the-backup-
    /// repository checks come first because no override exists for them.
    /// </summary>
    private static int ResolveTargetVolume(string target, string repositoryRoot, SnapshotHeader header, bool allowFixedDisk, out VolumeInfo? volume)
    {
        volume = null;

        var platform = PlatformFactory.Create();

        if (!platform.IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var found = Commands.FindVolume(platform.EnumerateVolumes(), target);
        if (found is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotVolumeNotFound(target)}");
            return ExitCodes.NoInput;
        }

        // The system volume is refused even with --force or --allow-fixed-disk.
        if (found.IsSystem)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseSystem(found.DisplayName)}");
            return ExitCodes.NoPermission;
        }

        // The repository's volume is refused too, because restoring onto it would overwrite the
        // blocks being read.
        if (IsOnVolume(repositoryRoot, found))
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseRepository(found.DisplayName)}");
            return ExitCodes.NoPermission;
        }

        // Outside Windows a volume restore is refused with the volume's mounts.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseMounted(found.Id, string.Join(", ", found.MountPoints))}");
            return ExitCodes.NoPermission;
        }

        // A volume counts as removable when it says so, or when every disk it
        // lies on is virtual or external; anything else needs the override.
        var disksByNumber = platform.EnumerateDisks().ToDictionary(disk => disk.Number);

        // A volume with no disk extents counts as removable only if it reports Removable itself. A
        // disk number missing from the enumeration makes it count as fixed.
        var isRemovable = found.Kind == VolumeKind.Removable
            || found.DiskExtents is { Count: > 0 } extents
                && extents.All(extent => disksByNumber.TryGetValue(extent.DiskNumber, out var disk) && (disk.IsVirtual || disk.IsExternal));

        if (!isRemovable && !allowFixedDisk)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseFixedDisk(found.DisplayName)}");
            return ExitCodes.NoPermission;
        }

        // A device smaller than the snapshot's volume is refused up front.
        var deviceBytes = platform.DeviceLength(DevicePathOf(found));
        // A device length of 0 or less is taken as unknown and lets the restore go ahead.
        if (deviceBytes > 0 && deviceBytes < header.VolumeBytes)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreTooSmall(found.DisplayName, Format.Size(deviceBytes), Format.Size(header.VolumeBytes))}");
            return ExitCodes.DataError;
        }

        volume = found;
        return ExitCodes.Ok;
    }

    /// <summary>
    /// True when <paramref name="path"/> lives on the given volume, or is reached through it:
    /// when one of the volume's mount points is a folder that holds the path.
    /// </summary>
    private static bool IsOnVolume(string path, VolumeInfo volume)
    {
        // Every mount point is compared, so a repository under a folder mount point matches that
        // volume, and the outer volume the mount point folder lies on too.
        var full = Path.GetFullPath(path);
        if (!Path.EndsInDirectorySeparator(full))
            full += Path.DirectorySeparatorChar;

        foreach (var mount in volume.MountPoints)
        {
            var folder = Path.EndsInDirectorySeparator(mount) ? mount : mount + Path.DirectorySeparatorChar;
            if (full.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Destructive-consent checks for a volume target. <c>--force</c> is
    /// required outright; without a terminal to type on, <c>--force</c> alone
    /// is taken as the confirmation.
    /// </summary>
    private static bool ConfirmOverwrite(VolumeInfo volume, bool force)
    {
        // Nothing has been written yet.
        Console.WriteLine($"  ! {Strings.CliRestoreVolumeWarning(volume.DisplayName, volume.FileSystem, Format.Size(volume.UsedBytes), Format.Size(volume.TotalBytes))}");
        Console.WriteLine();

        if (!force)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreNeedsForce}");
            return false;
        }

        // With redirected input, --force alone is taken as consent.
        if (Console.IsInputRedirected)
            return true;

        // Typing the mount point is the confirmation on a terminal.
        var mount = volume.MountPoints.Count > 0 ? volume.MountPoints[0].TrimEnd('\\') : volume.DisplayName;

        Console.Error.Write("  " + Strings.CliRestoreConfirm(mount));
        var answer = (Console.ReadLine() ?? string.Empty).Trim();

        // The typed mount point is matched case-insensitively, after trimming, so "e:" confirms
        // "E:".
        if (!string.Equals(answer, mount, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliRestoreCancelled}");
            Console.WriteLine();
            return false;
        }

        Console.WriteLine();
        return true;
    }

    /// <summary>
    /// Writes a backed-up partition table onto a disk, for bare-metal
    /// recovery.
    ///
    /// <para>Destructive: it needs <c>--force</c> and a typed confirmation on
    /// a terminal.</para>
    /// </summary>
    public static int Partition(string? repositoryPath, string? snapshotId, string? diskArgument, bool force, bool allowFixedDisk)
    {
        if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrWhiteSpace(snapshotId) || string.IsNullOrWhiteSpace(diskArgument))
        {
            Console.Error.WriteLine(Strings.CliPartitionUsage);
            return ExitCodes.Usage;
        }

        // The disk argument must be a non-negative integer in the current culture's number format.
        if (!int.TryParse(diskArgument, out var diskNumber) || diskNumber < 0)
        {
            Console.Error.WriteLine($"✗ {Strings.CliPartitionBadDisk(diskArgument)}");
            return ExitCodes.Usage;
        }

        var platform = PlatformFactory.Create();

        // Elevation is checked before the passphrase is asked.
        if (!platform.IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSnapshotNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(repositoryPath, passphrase);

        var resolved = ResolveSnapshot(repository, snapshotId, out var header);
        if (resolved != ExitCodes.Ok)
            return resolved;

        var diskLayout = SnapshotManifest.ReadDiskLayout(repository.Layout.SnapshotFile(header!.Id));
        if (diskLayout is null || diskLayout.Partitions.Count == 0)
        {
            Console.Error.WriteLine($"✗ {Strings.CliPartitionNoLayout(header.Id)}");
            return ExitCodes.NoInput;
        }

        var target = platform.EnumerateDisks().FirstOrDefault(disk => disk.Number == diskNumber);
        if (target is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliPartitionDiskNotFound(diskNumber)}");
            return ExitCodes.NoInput;
        }

        // Every volume on the disk, for the system and repository checks.
        var volumesOnDisk = platform.EnumerateVolumes().Where(v => v.DiskExtents!.Any(e => e.DiskNumber == diskNumber)).ToList();

        // Refusals come before the plan, so a protected disk is never even assessed.
        var refusal = RefuseTargetDisk(target, volumesOnDisk, repository.Layout.Root, allowFixedDisk);
        if (refusal != ExitCodes.Ok)
            return refusal;

        var table = diskLayout.ToPartitionTable();
        var plan = PartitionTablePlan.For(table, target);

        Console.WriteLine();
        Console.WriteLine($"  " + Strings.CliPartitionTitle(header.Id, target.DisplayName));
        // Without a model the disk number is shown, in English, unlike the other text here.
        Console.WriteLine($"    " + Strings.CliPartitionSource(diskLayout.Model ?? $"disk {diskLayout.DiskNumber}", diskLayout.Style.ToUpperInvariant(), Format.Size(diskLayout.SizeBytes)));
        Console.WriteLine();

        foreach (var part in table.Partitions)
        {
            Console.WriteLine(
                $"      {part.Number,2}. " +
                $"{Strings.PartitionRoleName(part.Role).PadRight(20)} " +
                $"{Format.Size(part.Length).PadLeft(10)}   @ {Format.Size(part.Offset)}");
        }

        Console.WriteLine();
        Console.WriteLine($"    " + Strings.CliPartitionNeeds(Format.Size(plan.RequiredBytes), Format.Size(target.SizeBytes)));
        Console.WriteLine();

        // Each problem is listed, so the user sees every reason, not just the first.
        if (!plan.CanWrite)
        {
            Console.Error.WriteLine($"✗ {Strings.CliPartitionCannotWrite}");

            foreach (var problem in plan.Problems)
                Console.Error.WriteLine($"      · {Strings.PartitionProblemName(problem)}");

            Console.Error.WriteLine();
            return ExitCodes.DataError;
        }

        if (!ConfirmDiskOverwrite(target, volumesOnDisk, force))
            return ExitCodes.NoPermission;

        // The only write to the disk; every check and the confirmation come before it.
        platform.WritePartitionTable(target.DevicePath, table);

        Console.WriteLine($"  ✓ {Strings.CliPartitionDone(target.DisplayName, table.Partitions.Count)}");
        Console.WriteLine();
        Console.WriteLine($"  " + Strings.CliPartitionHint);
        Console.WriteLine();

        return ExitCodes.Ok;
    }

    /// <summary>
    /// The refusals that apply before a disk's layout may be rewritten at
    /// all: the system disk, the disk the repository lives on, mounted volumes
    /// outside Windows, and — without <c>--allow-fixed-disk</c> — a fixed disk.
    /// Zero when none applies.
    /// </summary>
    internal static int RefuseTargetDisk(DiskInfo target, IReadOnlyList<VolumeInfo> volumesOnDisk, string? repositoryRoot, bool allowFixedDisk)
    {
        // Any system volume on the disk refuses the whole disk, regardless of flags.
        if (volumesOnDisk.Any(v => v.IsSystem))
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseSystem(target.DisplayName)}");
            return ExitCodes.NoPermission;
        }

        if (!string.IsNullOrWhiteSpace(repositoryRoot) && volumesOnDisk.Any(v => IsOnVolume(repositoryRoot, v)))
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseRepository(target.DisplayName)}");
            return ExitCodes.NoPermission;
        }

        // Outside Windows, any volume on the disk blocks the write; its mount points are listed.
        if (!OperatingSystem.IsWindows() && volumesOnDisk.Count > 0)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseMounted(target.DisplayName, string.Join(", ", volumesOnDisk.SelectMany(v => v.MountPoints)))}");
            return ExitCodes.NoPermission;
        }

        // Only virtual or external disks pass without the override.
        if (!(target.IsVirtual || target.IsExternal) && !allowFixedDisk)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreRefuseFixedDisk(target.DisplayName)}");
            return ExitCodes.NoPermission;
        }

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Disk-level destructive-consent checks. <c>--force</c> is required;
    /// without a terminal to type on, <c>--force</c> alone is taken as the
    /// confirmation.
    /// </summary>
    internal static bool ConfirmDiskOverwrite(DiskInfo target, List<VolumeInfo> volumesOnDisk, bool force)
    {
        var names = volumesOnDisk.Count == 0 ? "-" : string.Join(", ", volumesOnDisk.Select(v => v.DisplayName));

        // Nothing has been written yet.
        Console.WriteLine($"  ! {(target.Partitions.Count == 0 ? Strings.CliPartitionWarningEmpty(target.DisplayName) : Strings.CliPartitionWarning(target.DisplayName, target.Partitions.Count, names))}");
        Console.WriteLine();

        if (!force)
        {
            Console.Error.WriteLine($"✗ {Strings.CliPartitionNeedsForce}");
            return false;
        }

        if (Console.IsInputRedirected)
            return true;

        // Typing the disk is the confirmation on a terminal.
        var wanted = $"disk {target.Number}";

        Console.Error.Write("  " + Strings.CliPartitionConfirm(wanted));
        var answer = (Console.ReadLine() ?? string.Empty).Trim();

        if (!string.Equals(answer, wanted, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliPartitionCancelled}");
            Console.WriteLine();
            return false;
        }

        Console.WriteLine();
        return true;
    }

    /// <summary>
    /// Resolves a snapshot id argument, supporting the <c>latest</c> alias.
    /// </summary>
    private static int ResolveSnapshot(BackupRepository repository, string snapshotId, out SnapshotHeader? header)
    {
        header = null;

        var snapshots = repository.ListSnapshots();

        if (snapshots.Count == 0)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreNone}");
            return ExitCodes.NoInput;
        }

        // "latest" takes the first entry, which assumes ListSnapshots returns newest first. Other
        // ids are matched case-insensitively.
        header = snapshotId.Equals("latest", StringComparison.OrdinalIgnoreCase) ? snapshots[0] : snapshots.FirstOrDefault(s => s.Id.Equals(snapshotId, StringComparison.OrdinalIgnoreCase));

        if (header is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRestoreNotFound(snapshotId)}");
            return ExitCodes.NoInput;
        }

        return ExitCodes.Ok;
    }
    /// <summary>
    /// Verifies a repository: its snapshots and index, and unless
    /// <paramref name="quick"/> every stored block.
    /// </summary>
    public static int Verify(string? repositoryPath, bool quick)
    {
        if (string.IsNullOrWhiteSpace(repositoryPath))
        {
            Console.Error.WriteLine(Strings.CliVerifyUsage);
            return ExitCodes.Usage;
        }

        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase is null)
            return ExitCodes.Usage;

        using var repository = BackupRepository.Open(repositoryPath, passphrase);

        Console.WriteLine();
        Console.WriteLine($"  {Strings.CliVerifyTitle(repository.Layout.Root)}");

        if (repository.DiscardedIndexRecords > 0)
            Console.WriteLine($"  ! {Strings.CliRepoDiscarded}");

        if (quick)
            Console.WriteLine($"  ! {Strings.CliVerifyQuick}");

        Console.WriteLine();

        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler onInterrupt = delegate (object? _, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;

            cancellation.Cancel();
        };

        Console.CancelKeyPress += onInterrupt;

        // Progress lines are rarer when the output is a file.
        var redirected = Console.IsOutputRedirected;
        var interval = redirected ? TimeSpan.FromSeconds(30) : TimeSpan.FromMilliseconds(400);
        var lastReport = TimeSpan.Zero;

        VerifyResult result;
        try
        {
            result = new VerifyOperation(repository).Run(deep: !quick, state =>
            {
                RunProgress.Report(new(
                    RunStage.Verify,
                    state.Percent,
                    state.BytesRead,
                    Remaining: state.Remaining));

               if (state.Elapsed - lastReport < interval)
                   return;

               lastReport = state.Elapsed;

               var text = Strings.CliVerifyProgress(state.Percent.ToString("0.0", Strings.Culture), Format.Size(state.BytesRead), Format.Size((long)state.BytesPerSecond), Format.Duration(state.Remaining), state.Problems);

               if (redirected)
                   Console.WriteLine("  " + text);
               else
                   Console.Write("\r  " + text.PadRight(88));
            }, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            ClearProgressLine(redirected);

            Console.WriteLine();
            Console.WriteLine($"  {Strings.CliVerifyInterrupted}");
            Console.WriteLine();
            return ExitCodes.Interrupted;
        }

        ClearProgressLine(redirected);

        Console.WriteLine($"      {Strings.CliVerifySnapshots,-18}{result.SnapshotsChecked,12:N0}");
        Console.WriteLine($"      {Strings.CliVerifyBlocksKnown,-18}{result.BlocksInIndex,12:N0}");

        if (!quick)
        {
            Console.WriteLine($"      {Strings.CliVerifyBlocksChecked,-18}{result.BlocksChecked,12:N0}");
            Console.WriteLine($"      {Strings.CliVerifyRead,-18}{Format.Size(result.BytesRead),12}");
        }

        Console.WriteLine();

        foreach (var problem in result.Problems)
        {
            Console.WriteLine($"  ✗ {Strings.VerifyProblemName(problem.Kind)} - {problem.Where}");
            Console.WriteLine($"      {problem.Detail}");
        }

        // Problems holds only some of those found; the rest are given as a count, for example 120
        // found with 100 listed prints 20 more.
        if (result.ProblemsFound > result.Problems.Count)
            Console.WriteLine($"  ✗ {Strings.CliVerifyMoreProblems(result.ProblemsFound - result.Problems.Count)}");

        if (result.Problems.Count > 0)
            Console.WriteLine();

        if (result.IsHealthy)
            Console.WriteLine($"  ✓ {(quick ? Strings.CliVerifyHealthyQuick : Strings.CliVerifyHealthy)}");
        else
            Console.WriteLine($"  ✗ {Strings.CliVerifyDamaged(result.ProblemsFound)}");

        // Orphan blocks are reported but do not affect health.
        if (result.OrphanBlocks > 0)
            Console.WriteLine($"  {Strings.CliVerifyOrphans(result.OrphanBlocks)}");

        // Snapshots with unreadable parts are not a failure, but are said.
        if (result.SnapshotsWithHoles > 0)
            Console.WriteLine($"  ! {Strings.VerifyHoles(result.SnapshotsWithHoles, Format.Size(result.UnreadableBytes))}");

        Console.WriteLine();
        Console.WriteLine($"  " + Strings.CliVerifySummary(Format.Duration(result.Elapsed), Format.Size((long)result.BytesPerSecond)));
        Console.WriteLine();

        // Unhealthy exits with the literal 7, distinct from the other codes used here.
        return result.IsHealthy ? ExitCodes.Ok : 7;
    }
    /// <summary>
    /// Clears a half-written progress line before a message is printed
    /// over it, so the two never splice into one.
    /// </summary>
    internal static void ClearProgressLine(bool redirected)
    {
        // Ninety spaces cover the widest progress line, which is 88 characters of padding plus the
        // indent.
        if (!redirected)
            Console.Write("\r" + new string(' ', 90) + "\r");
    }

    /// <summary>
    /// Asks for the repository passphrase, or takes it from <c>VELSANIA_PASSPHRASE</c>.
    /// </summary>
    /// <remarks>
    /// When standard input is redirected the passphrase is read as a line from
    /// it rather than with <see cref="Console.ReadKey()"/>, which would fail or
    /// swallow input entirely. Escape or an empty entry yields
    /// <see langword="null"/>.
    /// </remarks>
    internal static string? AskForPassphrase(string prompt, bool useEnvironment = true)
    {
        // A non-empty VELSANIA_PASSPHRASE wins over any prompt, including the PIN prompts, unless
        // the caller says not to. An empty variable is treated as unset.
        var fromEnvironment = useEnvironment ? Environment.GetEnvironmentVariable(PassphraseVariable) : null;
        if (!string.IsNullOrEmpty(fromEnvironment))
            return fromEnvironment;

        // A redirected input has no keys to read, so a whole line is taken instead. Echo cannot be
        // hidden in this case.
        if (Console.IsInputRedirected)
        {
            Console.Error.Write(prompt);
            var line = Console.ReadLine();
            return string.IsNullOrEmpty(line) ? null : line;
        }

        Console.Error.Write(prompt);

        var builder = new System.Text.StringBuilder();
        while (true)
        {
            // Keys are read with intercept so nothing is echoed; each accepted character is shown
            // as one asterisk instead, and Backspace erases one asterisk with "\b \b".
            var key = Console.ReadKey(intercept: true);

            if (key.Key == ConsoleKey.Enter)
            {
                Console.Error.WriteLine();
                break;
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (builder.Length > 0)
                {
                    builder.Length--;
                    Console.Error.Write("\b \b");
                }

                continue;
            }

            if (key.Key == ConsoleKey.Escape)
            {
                Console.Error.WriteLine();
                return null;
            }

            // Control characters other than Enter, Backspace and Escape, such as Tab, are dropped
            // without being added or echoed.
            if (!char.IsControl(key.KeyChar))
            {
                builder.Append(key.KeyChar);
                Console.Error.Write('*');
            }
        }

        // An empty entry counts as no passphrase, so callers cannot tell it apart from Escape;
        // both end in null.
        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// Asks for a repository's passphrase, or takes it from the environment
    /// variable or the secret store the application reads from.
    /// </summary>
    /// <remarks>
    /// An unencrypted repository gets the empty passphrase without asking.
    /// Only when neither the environment nor the store holds the passphrase
    /// is a terminal asked.
    /// </remarks>
    internal static string? AskForPassphrase(string prompt, string? repositoryPath)
    {
        // An unencrypted repository is opened with the empty passphrase,
        // with nobody asked.
        if (BackupRepository.IsUnencryptedAt(repositoryPath))
            return string.Empty;

        var fromEnvironment = Environment.GetEnvironmentVariable(PassphraseVariable);
        if (!string.IsNullOrEmpty(fromEnvironment))
            return fromEnvironment;

        // A null or blank path skips the store lookup entirely and falls through to the
        // environment-free prompt below.
        if (!string.IsNullOrWhiteSpace(repositoryPath))
        {
            try
            {
                // Only the single default store is read here, unlike PassphraseWithoutAsking,
                // which tries every store.
                var remembered = PlatformFactory.CreateSecretStore()?.Read(
                    Engine.Platform.ISecretStore.NameFor(repositoryPath));

                if (!string.IsNullOrEmpty(remembered))
                {
                    Console.WriteLine($"  · {Strings.CliPassphraseRemembered}");
                    return remembered;
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"  ! {exception.Message}");
            }
        }

        return AskForPassphrase(prompt);
    }

    /// <summary>
    /// Resolves the passphrase for an unattended run: the empty one for an unencrypted repository,
    /// then VELSANIA_PASSPHRASE, then each secret store. It never prompts.
    /// </summary>
    internal static string? PassphraseWithoutAsking(string? repositoryPath)
    {
        // The empty one, when that is what this repository is opened with.
        if (BackupRepository.IsUnencryptedAt(repositoryPath))
            return string.Empty;

        var fromEnvironment = Environment.GetEnvironmentVariable(PassphraseVariable);

        if (!string.IsNullOrEmpty(fromEnvironment))
            return fromEnvironment;

        // Then every secret store in turn; one that fails to read is skipped.
        var name = ISecretStore.NameFor(repositoryPath);

        // Stores are tried in the order SecretStores yields them, and the first non-empty value
        // wins, so an earlier store shadows a later one.
        foreach (var store in PlatformFactory.SecretStores())
        {
            try
            {
                var value = store.Read(name);

                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                continue;
            }
        }

        // Null means no source had it. OpenWithoutAsking turns that into an exception rather than
        // prompting.
        return null;
    }

    /// <summary>
    /// The ids of every restore point a repository holds, opened without
    /// asking for a passphrase.
    /// </summary>
    internal static HashSet<string> RestorePointIds(string repositoryPath)
    {
        using var repository = OpenWithoutAsking(repositoryPath);

        // Ids are compared case-insensitively, matching how ResolveSnapshot looks up ids.
        return new PruneOperation(repository).ListRestorePoints().Select(point => point.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Of the named sources, those no point in the repository was taken from.
    /// </summary>
    internal static IReadOnlyList<string> SourcesNotIn(string repositoryPath, IReadOnlySet<string> knownIds)
    {
        using var repository = OpenWithoutAsking(repositoryPath);

        return new PruneOperation(repository).SourcesNotIn(knownIds);
    }

    /// <summary>
    /// Opens a repository with whatever passphrase the environment or a store
    /// holds, or throws if there is none.
    /// </summary>
    private static BackupRepository OpenWithoutAsking(string repositoryPath)
        => BackupRepository.Open(repositoryPath, PassphraseWithoutAsking(repositoryPath)
            ?? throw new InvalidOperationException(Strings.CliRunDueNoKey(repositoryPath)));

    /// <summary>
    /// Puts the repository's passphrase in the operating system's own secure
    /// store, so the application can run it unattended afterwards.
    /// </summary>
    /// <param name="machine">
    /// Write it to the machine-wide store rather than the current user's.
    /// </param>
    public static int Remember(string? path, bool machine = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliRememberUsage);
            return ExitCodes.Usage;
        }

        var store = machine ? PlatformFactory.CreateMachineSecretStore() : PlatformFactory.CreateSecretStore();
        if (store is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRememberNoStore}");
            // The literal 2 is returned here rather than a named exit code, and Forget uses the
            // same value for the same message.
            return 2;
        }

        // The machine store needs elevation, so this is refused before the
        // passphrase is asked for.
        if (machine && !PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRememberMachineNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        // The overload without a path is used here, so the store is not consulted; otherwise the
        // stored value would just be written back.
        var passphrase = AskForPassphrase(Strings.CliPassphrasePrompt);
        if (passphrase is null)
            return ExitCodes.Usage;

        // The passphrase is checked by opening the repository before it is
        // stored, so a typo is not stored.
        Console.WriteLine($"  {Strings.CliRememberChecking}");

        bool hadKey;

        // Open throws on a wrong passphrase, which ends the command before the store write below.
        // The repository is disposed before anything is written.
        using (var repository = BackupRepository.Open(path, passphrase))
        {
            hadKey = repository.Config.HasRecoveryKey;
        }

        // The store name comes from the path as given, so the same repository reached by a
        // different path spelling gets a different entry.
        store.Write(ISecretStore.NameFor(path), passphrase);

        Console.WriteLine();
        Console.WriteLine($"  ✓ {(machine ? Strings.CliRememberMachineDone(Path.GetFullPath(path)) : Strings.CliRememberDone(Path.GetFullPath(path)))}");
        Console.WriteLine();
        Console.WriteLine($"  ! {(machine ? Strings.CliRememberMachineRisk : Strings.CliRememberRisk)}");

        Console.WriteLine();
        Console.WriteLine($"  ! {Strings.CliRememberDiesWithDisk}");

        // Without a recovery key that is said too; otherwise a reminder to
        // keep a copy.
        if (!hadKey)
        {
            Console.WriteLine();
            Console.WriteLine($"  ! {Strings.CliRecoveryMissing(Path.GetFullPath(path))}");
        }
        else
        {
            Console.WriteLine();
            Console.WriteLine($"  ! {Strings.CliRememberKeepACopy}");
        }

        Console.WriteLine();

        return ExitCodes.Ok;
    }

    /// <summary>
    /// Removes the stored passphrase for a repository from every secure
    /// store that holds one.
    /// </summary>
    public static int Forget(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Console.Error.WriteLine(Strings.CliForgetUsage);
            return ExitCodes.Usage;
        }

        // Every store is cleared, not only the one Remember wrote to, so a machine-wide copy goes
        // as well.
        var stores = PlatformFactory.SecretStores().ToList();
        if (stores.Count == 0)
        {
            Console.Error.WriteLine($"✗ {Strings.CliRememberNoStore}");
            return 2;
        }

        var name = ISecretStore.NameFor(path);

        var had = false;
        foreach (var store in stores)
        {
            try
            {
                // Presence is checked before the delete, because the delete alone does not report
                // whether anything was there. The flag only ever turns true.
                had |= store.Read(name) is not null;
                store.Delete(name);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"  ! {exception.Message}");
            }
        }

        Console.WriteLine();
        // The exit code is Ok whether or not anything was stored, so forgetting twice is not an
        // error.
        Console.WriteLine(had ? $"  ✓ {Strings.CliForgetDone(Path.GetFullPath(path))}" : $"  · {Strings.CliForgetNothing(Path.GetFullPath(path))}");
        Console.WriteLine();

        return ExitCodes.Ok;
    }

    private static string? AskForNewPassphrase(bool skipEnvironment = false)
    {
        // Callers that set a new passphrase on an existing repository skip the
        // environment, so an exported VELSANIA_PASSPHRASE is not reused as the new one.
        var fromEnvironment = skipEnvironment ? null : Environment.GetEnvironmentVariable(PassphraseVariable);
        // With skipEnvironment false, as in Init, an exported variable becomes the new passphrase
        // with no confirmation.
        if (!string.IsNullOrEmpty(fromEnvironment))
            return fromEnvironment;

        var first = AskForPassphrase(Strings.CliPassphrasePrompt, useEnvironment: false);
        if (first is null)
        {
            // Null from the prompt means Escape or an empty entry; both are reported as an empty
            // passphrase.
            Console.Error.WriteLine($"✗ {Strings.CliPassphraseEmpty}");
            return null;
        }

        var repeat = AskForPassphrase(Strings.CliPassphraseRepeat, useEnvironment: false);
        // Ordinal comparison makes the check exact. A null repeat (Escape or an empty entry) never
        // equals a non-null first, so it counts as a mismatch.
        if (!string.Equals(first, repeat, StringComparison.Ordinal))
        {
            Console.Error.WriteLine($"✗ {Strings.CliPassphraseMismatch}");
            return null;
        }

        return first;
    }


}
