/*
 * Runs the scheduled backup jobs that are due, or a single job chosen by id, and records each
 * outcome. Run checks the pause state, takes the due list from JobPlan and passes each job to
 * RunAndRecord. RunAndRecord calls RunOneGuarded and RunOne, which resolve the share, repository,
 * key and disk before backing up, and then runs optional verification and cleanup. It also updates
 * RunStatus and RunLog. RecordRun moves LastRun forward when the backup succeeded or reached the
 * repository. After the jobs, a rescue image may be prefetched and a chosen shutdown or sleep is
 * carried out. RunOne sets VELSANIA_PASSPHRASE and RunAndRecord restores it, so the variable is
 * shared state across each job.
 */
namespace VelsaNia.Cli;

using System.Diagnostics;
using System.Globalization;

using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;
using VelsaNia.Platform.Windows;
using VelsaNia.Engine.Volumes;

/// <summary>
///     <c>velsania run-due</c>: spustí všechny naplánované zálohy, které jsou na řadě, a u každé zapíše čas jejího
///     posledního běhu.
/// </summary>
internal static class RunDueCommand
{
    private const string PassphraseVariable = "VELSANIA_PASSPHRASE";

    public static int Run(bool dryRun)
    {
        JobStore store = new();
        // A single timestamp is used for the pause check, the due list and the next-run hint, so
        // all three agree.
        DateTime now = DateTime.Now;

        Console.WriteLine();
        RunStatus? status = RunStatus.Read();
        // A paused schedule runs nothing and still returns 0.
        if (status is not null && status.IsPaused(now))
        {
            Console.WriteLine("  " + (status.PausedUntilSignIn == true
                ? Strings.CliRunDuePausedSignIn
                : Strings.CliRunDuePaused(status.PausedUntil!.Value)));
            Console.WriteLine();
            return 0;
        }

        IReadOnlyList<BackupJob> due = JobPlan.Due(store.Read(), now);
        if (due.Count == 0)
        {
            Console.WriteLine("  " + Strings.CliRunDueNothing);
            (BackupJob Job, DateTime When)? next = JobPlan.Next(store.Read(), now);
            if (next is not null)
            {
                Console.WriteLine("  " + Strings.JobNextRun(next.Value.When));
            }

            Console.WriteLine();
            return 0;
        }

        Console.WriteLine("  " + (dryRun ? Strings.CliRunDueTitleDry(due.Count) : Strings.CliRunDueTitle(due.Count)));
        Console.WriteLine();

        int failures = 0;

        using IDisposable? stayAwake = !dryRun && OperatingSystem.IsWindows() ? PowerActions.KeepAwake() : null;
        using IDisposable? backgroundLane = !dryRun && OperatingSystem.IsWindows() ? BackgroundPriority.Enter() : null;
        foreach (BackupJob job in due)
        {
            Console.WriteLine("  → " + job.Name + "  ·  " + Strings.CliJobWhat(job.WhatText, job.Repository));

            if (dryRun)
            {
                // Nespouštíme nic: jen ukážeme, co by běželo, a necháme úlohu v řadě.
                Console.WriteLine("    " + Strings.CliRunDueWouldRun);
                Console.WriteLine();
                continue;
            }

            (int exitCode, bool reached) = RunAndRecord(job);

            // Only a busy repository that was never reached prints the retry hint; such a job is
            // not recorded below, so it stays due.
            if (exitCode == 75 && !reached)
            {
                Console.WriteLine("    " + Strings.CliRunDueBusyRetry);
            }

            // A job that failed after reaching the repository still has its run recorded, just
            // like a successful one.
            if (exitCode == 0 | reached)
            {
                RecordRun(store, job);
            }

            if (exitCode != 0)
            {
                failures++;
            }

            Console.WriteLine();
        }

        // This runs on dry runs as well; its own failures are only printed.
        PripravitZachrannyObraz(store);

        if (!dryRun)
        {
            AfterBackup();
        }

        // Any single non-zero job exit makes the whole run return 1.
        return failures > 0 ? 1 : 0;
    }

    private static void AfterBackup()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        int myPid = Environment.ProcessId;
        RunStatus? entrySnapshot = RunStatus.Read();
        // The choice is acted on only when it was registered for this process id, so a choice
        // belonging to another run is left alone.
        if (entrySnapshot?.AfterBackup is null || entrySnapshot.AfterBackupPid != myPid)
        {
            return;
        }

        Console.WriteLine();

        // A stopped backup clears the choice instead of powering down.
        if (entrySnapshot.State == RunState.Cancelled)
        {
            Console.WriteLine("  " + Strings.CliAfterStoppedBackup);
            RunStatus.SetAfterBackup(null, null);
            return;
        }

        // Another velsania process may still be writing, so the action waits for it up to
        // AfterBackupRun.WaitForOthers. If it is still running, the choice is cleared instead of
        // cutting that process off.
        if (!WaitForOthers())
        {
            Console.WriteLine("  " + Strings.CliAfterOtherRunning);
            RunStatus.SetAfterBackup(null, null);
            return;
        }

        // The status is read again because it may have changed during the wait for other
        // processes.
        AfterBackupAction? action = AfterBackupRun.Decide(RunStatus.Read(), myPid);
        if (action is not { } chosen)
        {
            return;
        }

        string what = chosen == AfterBackupAction.Shutdown ? Strings.GuiAfterShutdown : Strings.GuiAfterSleep;
        Console.WriteLine("  " + Strings.CliAfterCountdown(what, (int)AfterBackupRun.Countdown.TotalSeconds));

        // The countdown receives its status I/O, clock and sleep as delegates; false means it was
        // cancelled while counting down.
        if (!AfterBackupRun.RunCountdown(
            myPid,
            () => RunStatus.Read(),
            s => s.Write(),
            () => DateTime.Now,
            Thread.Sleep))
        {
            Console.WriteLine("  " + Strings.CliAfterCancelled);
            return;
        }

        try
        {
            if (chosen == AfterBackupAction.Shutdown)
            {
                PowerActions.Shutdown();
            }
            else
            {
                PowerActions.Sleep();
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Console.Error.WriteLine("  ✗ " + Strings.CliAfterFailed(what, ErrorLog.Describe("po záloze", ex, null).Text));
        }
    }

    private static bool WaitForOthers()
    {
        // Polls every 5 seconds. If other processes are still running at the deadline, the result
        // is false even if they would finish moments later.
        DateTime until = DateTime.Now + AfterBackupRun.WaitForOthers;
        while (OtherVelsaniaRunning())
        {
            if (DateTime.Now >= until)
            {
                return false;
            }

            Thread.Sleep(TimeSpan.FromSeconds(5));
        }

        return true;
    }

    private static bool OtherVelsaniaRunning()
    {
        int self = Environment.ProcessId;
        // GetProcessesByName returns Process objects that hold handles, so all of them are
        // disposed whether or not the check throws.
        Process[] processes = Process.GetProcessesByName("velsania");
        try
        {
            return processes.Any(p => p.Id != self);
        }
        finally
        {
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }

    private static void PripravitZachrannyObraz(JobStore store)
    {
        try
        {
            // MarkTried is called only after the manifest shows the image is not ready, so a check
            // that finds nothing to do leaves the last-tried time unchanged.
            DateTimeOffset? lastTried = RescueImagePrefetch.LastTried();
            RescueImageStore images = new(null, null);
            if (!RescueImagePrefetch.ShouldFetch(store.Read(), false, lastTried, DateTimeOffset.Now, Environment.GetEnvironmentVariable("SystemDrive")))
            {
                return;
            }

            RescueImageManifest? manifest = images.FetchManifestAsync(null, default).GetAwaiter().GetResult();
            if (manifest is null || images.IsReady(manifest))
            {
                return;
            }

            RescueImagePrefetch.MarkTried(DateTimeOffset.Now);
            Console.WriteLine("  " + Strings.CliRunDuePreparingRescue);
            images.EnsureAsync(manifest, null, default).GetAwaiter().GetResult();
            Console.WriteLine("  ✓ " + Strings.CliRunDueRescueReady);
        }
        catch (Exception ex)
        {
            // Every failure, including a network or download error, is reduced to a skipped
            // message and never affects the run's exit code.
            Console.WriteLine("  " + Strings.CliRunDueRescueSkipped(ex.Message));
        }
    }

    public static int RunNow(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            Console.Error.WriteLine(Strings.CliJobUsage);
            return ExitCodes.Usage;
        }

        JobStore store = new();
        // Ids are matched case-insensitively, and the first match wins.
        BackupJob? job = store.Read().FirstOrDefault(j => string.Equals(j.Id, id, StringComparison.OrdinalIgnoreCase));
        if (job is null)
        {
            Console.Error.WriteLine("✗ " + Strings.CliJobNotFound(id));
            return ExitCodes.NoInput;
        }

        Console.WriteLine();
        Console.WriteLine("  → " + job.Name + "  ·  " + Strings.CliJobWhat(job.WhatText, job.Repository));
        int exitCode;
        // Using a null resource is allowed, so on other platforms the block simply runs without
        // keeping the machine awake; on Windows it also covers AfterBackup.
        using (OperatingSystem.IsWindows() ? PowerActions.KeepAwake() : null)
        {
            (int exitCode, bool reached) outcome = RunAndRecord(job);
            exitCode = outcome.exitCode;
            // The same recording rule as Run: success or a reached repository moves LastRun
            // forward.
            if (outcome.exitCode == 0 | outcome.reached)
            {
                RecordRun(store, job);
            }

            Console.WriteLine();

            AfterBackup();
        }

        // Unlike Run, this returns the job's own exit code rather than a collapsed 0 or 1.
        return exitCode;
    }

    private static (int ExitCode, bool Reached) RunAndRecord(BackupJob job)
    {
        RunStatus.Started(job.Name, job.WhatText, job.Repository, job.Id);
        int exitCode;
        string? failureText;
        bool reached;
        IReadOnlySet<string>? known;

        // The current value is saved because RunOne may overwrite the variable with the job's key;
        // the finally block puts it back so later jobs start from the same environment.
        string? passphrase = Environment.GetEnvironmentVariable(PassphraseVariable);

        DateTime startedAt = DateTime.Now;
        Stopwatch elapsed = Stopwatch.StartNew();
        // The growth is computed from sizes taken before and after the run, clamped at zero. For
        // example, 1000 then 1500 bytes gives 500, and 1000 then 900 gives 0. If either size is
        // unknown, the growth stays null.
        long? before = RunLog.StorageBytes(job.Repository);
        long? plus = null;

        RunProgress.Reset();
        RunProgress.Enabled = true;
        try
        {
            (int exitCode, string? failureText, bool reached, IReadOnlySet<string>? known) run = RunOneGuarded(job);
            exitCode = run.exitCode;
            failureText = run.failureText;
            reached = run.reached;
            known = run.known;

            if (before is { } beforeBytes && RunLog.StorageBytes(job.Repository) is { } afterBytes)
            {
                plus = Math.Max(0L, afterBytes - beforeBytes);
            }

            // Verification runs only after a successful backup, and its exit code replaces the
            // backup's.
            if (exitCode == 0 && job.VerifyAfter)
            {
                exitCode = Provereni(job);
            }

            // Cleanup runs only if both the backup and any verification succeeded; its own errors
            // never change exitCode.
            if (exitCode == 0 && job.Cleans)
            {
                Uklid(job, known);
            }
        }
        finally
        {
            RunProgress.Enabled = false;
            Environment.SetEnvironmentVariable(PassphraseVariable, passphrase);
        }

        RunStatus.Finished(exitCode == 0 ? RunState.Ok : RunState.Failed, job.Name, job.WhatText, exitCode == 0 ? null : failureText);

        RunLog.Append(new RunRecord(
            job.Id,
            job.Name,
            startedAt,
            Math.Round(elapsed.Elapsed.TotalSeconds, 1),
            exitCode == 0 ? RunOutcome.Ok : RunOutcome.Failed,
            exitCode == 0 ? null : failureText,
            plus,
            reached ? RunLog.StorageBytes(job.Repository) : null), null);
        return (exitCode, reached);
    }

    private static int Provereni(BackupJob job)
    {
        try
        {
            Console.WriteLine("    " + Strings.CliRunDueVerifying);
            RunProgress.Report(new RunProgress.Snapshot(RunStage.Verify, 0, null, null, null, null, null));
            // A busy repository maps to 75 and any other exception to 70, so verification failures
            // are reported as exit codes and never thrown.
            return RepositoryCommands.Verify(job.Repository, false);
        }
        catch (RepositoryBusyException ex)
        {
            Console.Error.WriteLine("    ✗ " + ex.Message);
            return 75;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("    ✗ " + ex.Message);
            return 70;
        }
    }

    private static void Uklid(BackupJob job, IReadOnlySet<string>? known)
    {
        try
        {
            Console.WriteLine("    " + Strings.CliRunDueCleaning(job.KeepLast, job.KeepDays));
            RunProgress.Report(new RunProgress.Snapshot(RunStage.Cleanup, 0, null, null, null, null, null));

            // Without the ids captured before the backup there is nothing to compare against, so
            // cleanup is skipped with a warning.
            if (known is null)
            {
                Console.Error.WriteLine("    ! " + Strings.CliRunDueCleanupSkipped);
                return;
            }

            // Pruning and compaction happen only when the comparison against the captured ids
            // finds entries. Compact runs only when Prune returns 0.
            IReadOnlyList<string> withdrawn = RepositoryCommands.SourcesNotIn(job.Repository, known);
            if (withdrawn.Count == 0)
            {
                return;
            }

            if (RepositoryCommands.Prune(job.Repository, job.KeepLast, job.KeepDays, true, withdrawn) == 0)
            {
                RepositoryCommands.Compact(job.Repository, true);
            }
        }
        catch (Exception ex)
        {
            // Cleanup errors are printed as warnings only; the job's result has already been
            // decided.
            Console.Error.WriteLine("    ! " + ex.Message);
        }
    }

    private static (int ExitCode, string? FailureText, bool Reached, IReadOnlySet<string>? Known) RunOneGuarded(BackupJob job)
    {
        try
        {
            return RunOne(job);
        }
        catch (Exception ex)
        {
            // A failure before the backup started leaves the repository untouched, so the job stays due.
            return (70, Failure(job, ex), false, null);
        }
    }

    /// <summary>Logs the job's failure, prints its friendly text and returns that text.</summary>
    private static string Failure(BackupJob job, Exception ex)
    {
        // The context names the job's repository and source, so the logged error can point at the
        // storage involved.
        FriendlyError failure = ErrorLog.Describe("plán " + job.Name, ex, new ErrorContext
        {
            Storage = job.Repository,
            Source = job.WhatText,
            StoragePaths = new[] { job.Repository },
        });
        Console.Error.WriteLine("    ✗ " + failure.Text);
        return failure.Text;
    }

    private static (int ExitCode, string? FailureText, bool Reached, IReadOnlySet<string>? Known) RunOne(BackupJob job)
    {
        // The preconditions are checked in order: share login, repository layout, stored key and
        // disk. Each early return reports reached as false, so the job stays due.
        if (OperatingSystem.IsWindows())
        {
            string? shareError = ShareAccess.Ensure(job.Repository);
            if (shareError is not null)
            {
                string text = Strings.CliShareLoginFailed(shareError.Trim());
                Console.Error.WriteLine("    ✗ " + text);
                return (77, text, false, null);
            }
        }

        if (!RepositoryLayout.LooksLikeRepository(job.Repository))
        {
            string text = Strings.CliRunDueNoRepository(job.Repository);
            Console.Error.WriteLine("    ✗ " + text);
            return (66, text, false, null);
        }

        // Null means no stored key is available without prompting, and the job cannot run
        // unattended.
        string? passphrase = RepositoryCommands.PassphraseWithoutAsking(job.Repository);
        if (passphrase is null)
        {
            string text = Strings.CliRunDueNoKey(job.Repository);
            Console.Error.WriteLine("    ✗ " + text);
            return (77, text, false, null);
        }

        // Disk jobs replace the stored disk number with the number found now, since the number may
        // differ from the one saved.
        string what = job.What;
        if (job.Source == JobSource.Disk)
        {
            (DiskInfo? disk, string? failure) = DiskPlanu(job);
            if (disk is null)
            {
                Console.Error.WriteLine("    ✗ " + failure);
                return (66, failure, false, null);
            }

            what = disk.Number.ToString(CultureInfo.InvariantCulture);
        }

        // Only a non-empty passphrase is written to the variable; RunAndRecord restores the
        // previous value afterwards.
        if (passphrase.Length > 0)
        {
            Environment.SetEnvironmentVariable(PassphraseVariable, passphrase);
        }

        // Restore point ids are captured before the backup so that cleanup can compare against
        // them afterwards. If that fails, known stays null and cleanup is skipped.
        IReadOnlySet<string>? known = null;
        if (job.Cleans)
        {
            try
            {
                known = RepositoryCommands.RestorePointIds(job.Repository);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("    ! " + ex.Message);
            }
        }

        try
        {
            int exitCode;
            switch (job.Source)
            {
                case JobSource.Folder:
                    exitCode = FileBackupCommand.RunMany(job.AllFolders, job.Repository);
                    break;
                case JobSource.Disk:
                    exitCode = DiskCommands.Backup(what, job.Repository);
                    break;
                default:
                    exitCode = RepositoryCommands.Backup(job.What, job.Repository);
                    break;
            }

            // Reached is true once a backup command has returned, even with a non-zero code,
            // because the repository may already have been touched.
            return (exitCode, exitCode == 0 ? null : Strings.CliRunDueFailed(job.Name), true, known);
        }
        catch (RepositoryBusyException ex)
        {
            Console.Error.WriteLine("    ✗ " + ex.Message);
            // A busy repository counts as not reached, so the job stays due for a retry.
            return (75, ex.Message, false, known);
        }
        catch (Exception ex)
        {
            // Any other exception thrown during the backup counts as reached.
            return (70, Failure(job, ex), true, known);
        }
    }

    private static (DiskInfo? Disk, string? Failure) DiskPlanu(BackupJob job)
    {
        (DiskInfo? disk, int matching) = JobDisk.Find(job, PlatformFactory.Create().EnumerateDisks());
        if (disk is null)
        {
            JobDisk? fingerprint = job.Disk;

            string what = fingerprint is null
                ? job.WhatText
                : (fingerprint.Model ?? job.WhatText) + ", " + Format.Size(fingerprint.SizeBytes);

            return (null, matching > 1 ? Strings.CliRunDueDiskAmbiguous(what) : Strings.CliRunDueDiskMissing(what));
        }

        string number = disk.Number.ToString(CultureInfo.InvariantCulture);
        // The stored job is updated when it has no fingerprint yet or its disk number changed. An
        // existing fingerprint is kept, and the job is re-read first so other fields saved
        // meanwhile are not overwritten.
        if (job.Disk is null || job.What != number)
        {
            JobStore store = new();
            if (store.Find(job.Id) is { } current)
            {
                store.Save(current with { Disk = current.Disk ?? JobDisk.From(disk), What = number });
            }
        }

        return (disk, null);
    }

    private static void RecordRun(JobStore store, BackupJob job)
    {
        // The job is re-read so the save starts from the stored state; a job deleted in the
        // meantime is not recreated. Setting LastRun also clears the Interrupted flag.
        BackupJob? current = store.Find(job.Id);
        if (current is not null)
        {
            store.Save(current with { LastRun = DateTime.Now, Interrupted = null });
        }
    }
}
