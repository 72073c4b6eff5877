using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Volumes;
using Strings = VelsaNia.Engine.Resources.Strings;
using Format = VelsaNia.Engine.Resources.Format;

namespace VelsaNia.Cli;

/// <summary>
/// Command <c>velsania backup-files &lt;složka&gt; &lt;repozitář&gt;</c>
/// </summary>
/// <remarks>
/// The operation itself is entirely within <see cref="FileBackupOperation"/> — this class
/// only chooses the source folder, snapshots the volume, asks for a passphrase
/// and prints progress.
/// </remarks>
internal static class FileBackupCommand
{
    /// <summary>
    /// The <c>yyyyMMdd-HHmmss</c> second of the last manual file backup and its
    /// running count within it. The snapshot identifier is that second, so two
    /// backups taken in the same second would collide; suffix them instead.
    /// </summary>
    private static string? _posledniCas;
    /// <summary>
    /// Reset to 0 whenever the second changes, so only backups sharing one second get a numeric
    /// suffix.
    /// </summary>
    private static int _poradi;

    /// <param name="folder">Folder to back up; <c>null</c> or empty prints the usage.</param>
    /// <param name="repositoryPath">Repository (must already exist).</param>
    public static int Run(string? folder, string repositoryPath)
        => RunMany(string.IsNullOrWhiteSpace(folder) ? System.Array.Empty<string>() : new[] { folder }, repositoryPath);

    /// <summary>
    /// Backs up more chosen folders into <paramref name="repositoryPath"/> in one
    /// run — one snapshot per folder, with one passphrase question.
    /// </summary>
    public static int RunMany(System.Collections.Generic.IReadOnlyList<string> folders,
        string repositoryPath)
    {
        // An empty list or blank repository means the command was misused, not that a folder is
        // missing.
        if (folders.Count == 0 || string.IsNullOrWhiteSpace(repositoryPath))
        {
            System.Console.Error.WriteLine(Strings.CliBackupFilesUsage);
            return RepositoryCommands.ExitUsage;
        }

        var uz = new System.Collections.Generic.List<string>();
        var errors = 0;
        foreach (var folder in folders)
        {
            if (!System.IO.Directory.Exists(folder))
            {
                System.Console.Error.WriteLine("✗ " + Strings.ErrorRescueNoIsoFolder(folder));
                errors++;
                continue;
            }

            uz.Add(System.IO.Path.GetFullPath(folder));
        }
        // Every folder was missing, so no passphrase is asked and no snapshot is taken.
        if (uz.Count == 0)
        {
            return ExitCodes.NoInput;
        }

        var platform = PlatformFactory.Create();
        // Snapshots need elevation; this is checked before the passphrase so the user is not asked
        // for nothing.
        if (!platform.IsElevated)
        {
            System.Console.Error.WriteLine("✗ " + Strings.CliSnapshotNeedsElevation);
            return ExitCodes.NoPermission;
        }

        var passphrase = RepositoryCommands.AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase == null)
        {
            return RepositoryCommands.ExitUsage;
        }

        // A snapshot is taken of each volume ONCE (VSS has a limit on the number
        // of objects), so the chosen folders are grouped per volume and every
        // snapshot is read out by all its folders.
        var podleSvazku = new System.Collections.Generic.List<
            (VelsaNia.Engine.Volumes.VolumeInfo Volume, System.Collections.Generic.List<string> Folders)>();
        foreach (var folder in uz)
        {
            var volume = FindVolume(platform, folder);
            if (volume == null)
            {
                System.Console.Error.WriteLine("✗ " + Strings.CliBackupFilesNoVolume(folder));
                errors++;
                continue;
            }

            // FirstOrDefault on a tuple list returns a default tuple, not null, so a missing group
            // shows up as a null Folders list.
            var existing = podleSvazku.FirstOrDefault(s => s.Volume.Id == volume.Id);
            if (existing.Folders == null)
            {
                podleSvazku.Add((volume, new System.Collections.Generic.List<string> { folder }));
            }
            else
            {
                // The tuple is a copy, but Folders is a reference to the list stored in the group,
                // so adding here updates that group.
                existing.Folders.Add(folder);
            }
        }

        using var repository = BackupRepository.Open(repositoryPath, passphrase);
        BitLocker.RequireEncryptedStorage(repository, platform, podleSvazku.Select(s => s.Volume));
        using var cancellation = new CancellationTokenSource();
        // Setting Cancel keeps the process alive, so the snapshot and repository are disposed
        // through the using blocks instead of abandoned.
        System.Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };

        foreach (var (volume, volumeFolders) in podleSvazku)
        {
            // The first mount point is the one passed on to build each folder's path inside the
            // snapshot.
            var mount = volume.MountPoints[0];
            // Disposed at the end of each loop pass, so only one volume's snapshot is held at a
            // time.
            using var snapshot = platform.Snapshots.CreateSnapshot(volume.Id);
            foreach (var folder in volumeFolders)
            {
                // Checked before each folder, so Ctrl+C stops the run between folders as well as
                // inside the operation.
                cancellation.Token.ThrowIfCancellationRequested();
                ZazalohovatSlozku(repository, repositoryPath, folder, mount, snapshot.DevicePath,
                    cancellation.Token);
            }
        }

        // Any missing folder or unresolved volume gives NoInput even when the other folders were
        // backed up.
        return errors > 0 ? ExitCodes.NoInput : ExitCodes.Ok;
    }

    private static void ZazalohovatSlozku(BackupRepository repository, string repositoryPath,
        string full, string mount, string snapshotDevice, CancellationToken cancellationToken)
    {
        var cas = $"{System.DateTime.Now:yyyyMMdd-HHmmss}";
        // Same second as the previous backup: 0 then 1 then 2. A new second starts again at 0,
        // e.g. 20240101-120000-files, then 20240101-120000-1-files.
        _poradi = cas == _posledniCas ? _poradi + 1 : 0;
        _posledniCas = cas;
        var identifikator = _poradi == 0 ? cas + "-files" : $"{cas}-{_poradi}-files";

        System.Console.WriteLine();
        System.Console.WriteLine("  " + Strings.CliBackupFilesTitle(full, repositoryPath));

        var shadowRoot = FileSnapshot.ShadowRoot(full, mount, snapshotDevice);
        var result = new FileBackupOperation(repository).Run(full, identifikator,
            System.Environment.MachineName, shadowRoot, Report, cancellationToken);
        // Saved only after the operation returns; a cancelled or failed folder leaves no snapshot
        // record.
        repository.SaveFileSnapshot(result.Snapshot);

        RepositoryCommands.ClearProgressLine(System.Console.IsOutputRedirected);
        System.Console.WriteLine();
        System.Console.WriteLine("  ✓ " + Strings.CliBackupFilesDone(result.Snapshot.Count,
            Format.Size(result.BytesRead), Format.Size(result.BytesStored),
            Format.Duration(result.Elapsed)));
        if (result.Skipped > 0)
        {
            System.Console.WriteLine("  ! " + Strings.CliBackupFilesSkipped(result.Skipped));
        }
        if (result.CloudOnly > 0)
        {
            System.Console.WriteLine("  ! " + Strings.BackupFilesCloudOnly(result.CloudOnly));
        }
        System.Console.WriteLine();
    }

    /// <summary>
    /// The volume that contains <paramref name="folder"/>.
    /// </summary>
    private static VolumeInfo? FindVolume(IPlatform platform, string folder)
        => VolumeInfo.Containing(platform.EnumerateVolumes(), folder);

    private static void Report(FileBackupProgress state)
    {
        // A zero total reports 0% instead of dividing by zero.
        Engine.Jobs.RunProgress.Report(new Engine.Jobs.RunProgress.Snapshot(
            Engine.Jobs.RunStage.Backup,
            state.BytesTotal > 0 ? state.BytesRead * 100.0 / state.BytesTotal : 0,
            BytesRead: state.BytesRead));
        if (System.Console.IsOutputRedirected)
        {
            // Nothing makes sense there: carriage return does not go over a pipe.
            return;
        }

        // With a zero total, for example an empty folder, the percentage stays 0.
        var done = state.BytesTotal > 0 ? state.BytesRead * 100.0 / state.BytesTotal : 0;
        // The trailing spaces blank out leftovers from a longer previous line, because \r does not
        // clear it.
        System.Console.Write("\r  " + Strings.CliBackupFilesProgress((int)done, state.FilesDone,
            state.FilesTotal, Format.Size(state.BytesRead)) + "   ");
    }
}
