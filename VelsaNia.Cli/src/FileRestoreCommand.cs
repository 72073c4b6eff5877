using System;
using System.Linq;
using VelsaNia.Engine.Repository;
using Strings = VelsaNia.Engine.Resources.Strings;
using Format = VelsaNia.Engine.Resources.Format;

namespace VelsaNia.Cli;

/// <summary>
/// Command <c>velsania restore-files &lt;repozitář&gt; &lt;identifikátor|latest&gt; [cíl] [--only vzor]</c>
/// </summary>
/// <remarks>
/// With a snapshot and no target it lists the snapshot's files; with a snapshot
/// and a target it writes the files beneath the target.
/// </remarks>
internal static class FileRestoreCommand
{
    /// <summary>
    /// <c>only</c> is the <c>--only</c> pattern from which only <i>some</i> files
    /// are restored; <c>null</c> all.
    /// </summary>
    public static int Run(string repositoryPath, string snapshotId, string? target, string? only)
    {
        if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrWhiteSpace(snapshotId))
        {
            System.Console.Error.WriteLine(Strings.CliRestoreFilesUsage);
            return RepositoryCommands.ExitUsage;
        }

        var passphrase = RepositoryCommands.AskForPassphrase(Strings.CliPassphrasePrompt, repositoryPath);
        if (passphrase == null)
        {
            return RepositoryCommands.ExitUsage;
        }

        using var repository = BackupRepository.Open(repositoryPath, passphrase);
        var snapshots = repository.ListFileSnapshots();
        // "latest" takes the first listed snapshot and assumes the list is ordered newest first.
        // Any other id is matched exactly, ignoring case.
        var snapshot = snapshotId.Equals("latest", StringComparison.OrdinalIgnoreCase)
            ? (snapshots.Count > 0 ? snapshots[0] : null)
            : snapshots.FirstOrDefault(s => s.Id.Equals(snapshotId, StringComparison.OrdinalIgnoreCase));
        if (snapshot == null)
        {
            System.Console.Error.WriteLine("✗ " + Strings.CliRestoreFilesNoSnapshot(snapshotId));
            return ExitCodes.NoInput;
        }

        // No target means list only; nothing is written.
        if (string.IsNullOrWhiteSpace(target))
        {
            System.Console.WriteLine();
            System.Console.WriteLine("  " + Strings.CliRestoreFilesListing(snapshot.Id,
                snapshot.Source, snapshot.Count, Format.Size(snapshot.TotalBytes)));
            System.Console.WriteLine();
            // Sorted here so the listing order does not depend on the order stored in the
            // snapshot.
            foreach (var file in snapshot.Files.OrderBy(f => f.Path, System.StringComparer.OrdinalIgnoreCase))
            {
                System.Console.WriteLine($"    {Format.Size(file.Length),10}  {file.Path}");
            }
            System.Console.WriteLine();
            return RepositoryCommands.ExitOk;
        }

        try
        {
            var policy = PoskozenaZaloha.Policy();
            // The policy passed in collects damaged files instead of stopping; its Files are read
            // after the run.
            var result = new FileRestoreOperation(repository).Run(snapshot, target, only, policy);
            System.Console.WriteLine();
            System.Console.WriteLine("  ✓ " + Strings.CliRestoreFilesDone(result.Files,
                Format.Size(result.BytesWritten), target, Format.Duration(result.Elapsed)));
            System.Console.WriteLine();

            // A breakdown of the warning only when something really went wrong; a
            // clean restore prints nothing extra.
            if (policy is { Files.Count: > 0 })
            {
                PoskozenaZaloha.Vypsat(DamageReport.DescribeFiles(policy.Files));
            }
            return RepositoryCommands.ExitOk;
        }
        catch (DamagedBackupException e)
        {
            System.Console.Error.WriteLine("✗ " + e.Message);
            System.Console.Error.WriteLine();
            System.Console.Error.WriteLine("  " + Strings.CliRestoreSkipDamagedHint);
            // Both failures use the data-error exit code, so scripts can tell them apart from
            // usage errors.
            return RepositoryCommands.ExitDataError;
        }
        catch (RepositoryException e)
        {
            System.Console.Error.WriteLine("✗ " + e.Message);
            return RepositoryCommands.ExitDataError;
        }
    }
}
