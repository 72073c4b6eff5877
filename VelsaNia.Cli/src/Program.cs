/*
 * Main removes --lang/-l and --output-file with their values from the command line, applying the
 * culture and output redirection as it goes, then derives the positional arguments and the command
 * name from what is left. On Windows it logs into each distinct share named among the remaining
 * arguments before any command runs. The switch sends the command to a static handler, passing
 * positional arguments by index and flags found by case-insensitive lookup in the filtered list.
 * Exceptions from the handlers become distinct exit codes and messages, and unexpected ones get a
 * full dump of the exception chain.
 */
using System.Text;
using VelsaNia.Cli;
using VelsaNia.Engine;
using VelsaNia.Engine.Errors;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;

// `velsania` — the maintenance-oriented backup CLI.
// The Commands class holds the implementations (usable in console tests);
// Program wraps them with exit codes.

internal class Program
{
    private static int Main(string[] args)
    {
        // Set UTF-8 explicitly so emoji and special characters are written correctly.
        Console.OutputEncoding = Encoding.UTF8;

        // --lang / -l selects the language (system language otherwise).
        // It has to be stripped out before the command name is detected.
        var filtered = new List<string>(args.Length);
        // The body can advance i with ++i, so an option's value is consumed and never copied. For
        // example ["--lang","de","scan","C:"] leaves filtered as ["scan","C:"].
        for (var i = 0; i < args.Length; i++)
        {
            // A trailing --lang with no value fails the i + 1 bound check and falls through to
            // filtered.Add, so it stays as an ordinary argument.
            if ((args[i] == "--lang" || args[i] == "-l") && i + 1 < args.Length)
            {
                // The ++i has already run when GetCultureInfo throws, so args[i] in the catch is
                // the rejected language name.
                try { Strings.Culture = System.Globalization.CultureInfo.GetCultureInfo(args[++i]); }
                catch (System.Globalization.CultureNotFoundException)
                {
                    Console.Error.WriteLine("✗ Unknown language “" + args[i] + "”, falling back to English.");
                    Strings.Culture = System.Globalization.CultureInfo.GetCultureInfo("en");
                }
                // Skipping the Add keeps both the option and its value out of filtered, which is
                // what the comment above requires before the command name is found.
                continue;
            }

            // --output-file redirects both standard output and errors to a file.
            if (args[i] == "--output-file" && i + 1 < args.Length)
            {
                // append: false truncates an existing file, and UTF8Encoding(false) writes no byte
                // order mark. AutoFlush makes each write reach the file at once, because the
                // writer is never disposed.
                var logWriter = new StreamWriter(args[++i], append: false, new UTF8Encoding(false))
                {
                    AutoFlush = true,
                };
                Console.SetOut(logWriter);
                // Both streams share one writer, so standard output and error lines appear in the
                // file in the order they were written.
                Console.SetError(logWriter); // errors end up in the same file
                continue;
            }

            // Everything not consumed above, including the command name and flags such as --force,
            // keeps its original order.
            filtered.Add(args[i]);
        }

        // Positional only sees filtered, so --lang, --output-file and their values never reach it.
        // The listed options are the ones whose values are read later through OptionValue.
        var arguments = VelsaNia.Engine.Cli.Arguments.Positional(filtered,
            ["--keep-last", "--keep-days", "--url", "--work"]);
        // This is set once, before dispatch, so any command that reads it sees the flag. The match
        // ignores case.
        VelsaNia.Cli.PoskozenaZaloha.Preskocit =
            filtered.Contains("--skip-damaged", StringComparer.OrdinalIgnoreCase);
        // The first positional argument wins. Without one, the first version or help flag is used,
        // and otherwise "help". With no arguments the command is "help"; with only "--version" it
        // is "--version", which the switch maps to Version.
        var command = arguments.Count > 0
            ? arguments[0].ToLowerInvariant()
            : filtered.FirstOrDefault(a => a is "--version" or "-v" or "--help" or "-h" or "/?")?.ToLowerInvariant()
                ?? "help";

        // `<command> help` / `<command> --help` prints the command's usage.
        if (arguments.Count > 0 && filtered.Any(a => a is "--help" or "-h" or "/?"))
        {
            // UsageOf returns null for names it does not know, which falls back to the general
            // help. Returning here means "prune --help --force" prunes nothing and no share logon
            // is tried.
            Console.WriteLine(Commands.UsageOf(command) ?? Strings.CliHelp);
            return 0;
        }

        // Log into NAS/UNC shares the command uses before any
        // scan/backup/restore work; a failed logon is reported and the
        // command still runs.
        var loggedInShares = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            // Every remaining argument is checked, including the command name and flags; ShareOf
            // decides which ones name a share.
            foreach (var argument in filtered)
            {
                var share = ShareCredentials.ShareOf(argument);
                // loggedInShares removes duplicates, so two paths on the same share cause one
                // logon attempt.
                if (share == null || loggedInShares.Contains(share))
                    continue;
                var shareError = VelsaNia.Platform.Windows.ShareAccess.Ensure(argument);
                // Ensure returns error text or null. A failed share is not recorded, so a later
                // argument on the same share tries the logon again.
                if (shareError != null)
                    Console.Error.WriteLine("! " + Strings.CliShareLoginFailed(shareError.Trim()));
                else
                    loggedInShares.Add(share);
            }
        }

        try
        {
            // A missing positional argument is passed as null, except the second argument of
            // boot-test, which defaults to "latest". Several commands share flag names such as
            // --force, each read separately with Contains.
            return command switch
            {
                "volumes" => Commands.Volumes(),
                "disks" => Commands.Disks(),
                "snapshot" => Commands.Snapshot(arguments.Count > 1 ? arguments[1] : null),
                "scan" => Commands.Scan(
                    arguments.Count > 1 ? arguments[1] : null,
                    filtered.Contains("--measure", StringComparer.OrdinalIgnoreCase)),
                "usage" => Commands.Usage(
                    arguments.Count > 1 ? arguments[1] : null,
                    detail: filtered.Contains("--detail", StringComparer.OrdinalIgnoreCase),
                    live: filtered.Contains("--live", StringComparer.OrdinalIgnoreCase)),
                "init" => RepositoryCommands.Init(
                    arguments.Count > 1 ? arguments[1] : null,
                    withoutEncryption: filtered.Contains("--no-encryption", StringComparer.OrdinalIgnoreCase)),
                "backup" => RepositoryCommands.Backup(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null),
                "snapshots" => RepositoryCommands.Snapshots(
                    arguments.Count > 1 ? arguments[1] : null),
                "remember" => RepositoryCommands.Remember(
                    arguments.Count > 1 ? arguments[1] : null,
                    machine: filtered.Contains("--machine", StringComparer.OrdinalIgnoreCase)),
                "forget" => RepositoryCommands.Forget(
                    arguments.Count > 1 ? arguments[1] : null),
                "compact" => RepositoryCommands.Compact(
                    arguments.Count > 1 ? arguments[1] : null,
                    force: filtered.Contains("--force", StringComparer.OrdinalIgnoreCase)),
                "prune" => RepositoryCommands.Prune(
                    arguments.Count > 1 ? arguments[1] : null,
                    keepLast: ParseInt(OptionValue(filtered, "--keep-last")),
                    keepDays: ParseInt(OptionValue(filtered, "--keep-days")),
                    force: filtered.Contains("--force", StringComparer.OrdinalIgnoreCase)),
                "passphrase" => RepositoryCommands.ChangePassphrase(
                    arguments.Count > 1 ? arguments[1] : null),
                "encrypt" => RepositoryCommands.Encrypt(
                    arguments.Count > 1 ? arguments[1] : null),
                "recovery-key" => RepositoryCommands.IssueRecoveryKey(
                    arguments.Count > 1 ? arguments[1] : null),
                "rescue-media" => RescueMediaCommand.Run(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null,
                    force: filtered.Contains("--force", StringComparer.OrdinalIgnoreCase),
                    allowFixedDisk: filtered.Contains("--allow-fixed-disk", StringComparer.OrdinalIgnoreCase)),
                "rescue-medium-test" => RescueMediumTestCommand.Run(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null,
                    arguments.Count > 3 ? arguments[3] : null,
                    RescueMediumTestCommand.InterruptAt(filtered)),
                "rescue-image" => RescueImageCommand.Run(
                    jenSeZeptat: filtered.Contains("--info", StringComparer.OrdinalIgnoreCase),
                    url: OptionValue(filtered, "--url")),
                "rescue-key" => RepositoryCommands.RescueKey(filtered),
                "health" => HealthCommand.Run(arguments.Count > 1 ? arguments[1] : null),
                "job" => JobCommand.Run(filtered),
                "run-due" => RunDueCommand.Run(
                    dryRun: filtered.Contains("--dry-run", StringComparer.OrdinalIgnoreCase)),
                "service" => ServiceCommand.Run(filtered),
                "share" => ShareCommand.Run(filtered),
                "setup" => SetupCommand.Run(filtered),
                "verify" => RepositoryCommands.Verify(
                    arguments.Count > 1 ? arguments[1] : null,
                    quick: filtered.Contains("--quick", StringComparer.OrdinalIgnoreCase)),
                "restore" => RepositoryCommands.Restore(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null,
                    arguments.Count > 3 ? arguments[3] : null,
                    force: filtered.Contains("--force", StringComparer.OrdinalIgnoreCase),
                    allowFixedDisk: filtered.Contains("--allow-fixed-disk", StringComparer.OrdinalIgnoreCase)),
                "restore-job" => RestoreJobCommand.Run(),
                "restore-files" => FileRestoreCommand.Run(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null,
                    arguments.Count > 3 ? arguments[3] : null,
                    arguments.Count > 4 ? arguments[4] : null),
                "backup-files" => FileBackupCommand.Run(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null),
                "backup-disk" => DiskCommands.Backup(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null),
                "restore-disk" => DiskCommands.Restore(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null,
                    arguments.Count > 3 ? arguments[3] : null,
                    force: filtered.Contains("--force", StringComparer.OrdinalIgnoreCase),
                    allowFixedDisk: filtered.Contains("--allow-fixed-disk", StringComparer.OrdinalIgnoreCase)),
                "boot-test" => DiskCommands.BootTest(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : "latest",
                    keepImage: filtered.Contains("--keep-image", StringComparer.OrdinalIgnoreCase),
                    noSecureBoot: filtered.Contains("--no-secure-boot", StringComparer.OrdinalIgnoreCase),
                    workFolder: OptionValue(filtered, "--work")),
                "partition" => RepositoryCommands.Partition(
                    arguments.Count > 1 ? arguments[1] : null,
                    arguments.Count > 2 ? arguments[2] : null,
                    arguments.Count > 3 ? arguments[3] : null,
                    force: filtered.Contains("--force", StringComparer.OrdinalIgnoreCase),
                    allowFixedDisk: filtered.Contains("--allow-fixed-disk", StringComparer.OrdinalIgnoreCase)),
                "diag" => Commands.Diagnostics(),
                "info" => Commands.Info(),
                "version" or "--version" or "-v" => Commands.Version(),
                "help" or "--help" or "-h" or "/?" => Commands.Help(),
                _ => Commands.UnknownCommand(command),
            };
        }
        catch (PlatformNotSupportedException ex)
        {
            // Catch clauses are tried in order, so the specific types must stay above the two
            // general Exception catches. The exit codes are 2 platform, 75 busy, 3 repository or
            // data, 6 snapshot, 4 image, 5 I/O and 1 for anything else.
            Console.Error.WriteLine("✗ " + ex.Message);
            return 2;
        }
        catch (RepositoryBusyException ex)
        {
            Console.Error.WriteLine("✗ " + ex.Message);
            return 75; // EX_TEMPFAIL — another run is in progress; retry later
        }
        catch (DamagedBackupException ex)
        {
            // A damaged backup is logged and followed by a hint about skipping damaged data. It
            // shares exit code 3 with the other repository errors.
            ErrorLog.Write("velsania " + command, ex);
            Console.Error.WriteLine("✗ " + ex.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine("  " + Strings.CliRestoreSkipDamagedHint);
            return 3;
        }
        catch (Exception ex) when (ex is RepositoryException
            or RepositoryPassphraseException
            or InvalidDataException)
        {
            // The exception filter groups three unrelated types under one exit code without a
            // shared base class.
            Console.Error.WriteLine("✗ " + ex.Message);
            return 3; // repository/data error (damaged repo, cannot be written, wrong password/key …)
        }
        catch (VelsaNia.Platform.Windows.VssException ex)
        {
            // The VSS message is wrapped in a localised snapshot error, and a separate hint line
            // follows it.
            Console.Error.WriteLine("✗ " + Strings.ErrorSnapshotFailed(ex.Message));
            Console.Error.WriteLine();
            Console.Error.WriteLine(Strings.ErrorSnapshotFailedHint);
            return 6; // snapshot failure
        }
        catch (VelsaNia.Engine.FileSystems.NtfsException ex)
        {
            Console.Error.WriteLine("✗ " + ex.Message);
            return 4; // image error — truncated/unrecognised NTFS image (source or restored target)
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Log the technical cause, give a friendly, actionable message.
            var described = ErrorLog.Describe("velsania " + command, ex);
            // Only the friendly text from Describe is shown here; the technical detail goes to the
            // log, not the console.
            Console.Error.WriteLine("✗ " + described.Text);
            return 5; // source/target error: path, device or locked file
        }
        catch (Exception ex)
        {
            // The short message comes first, so it is the first line the user reads before the
            // detailed dump.
            Console.Error.WriteLine("✗ " + Strings.CliUnexpectedError(ex.Message));
            ErrorLog.Write("velsania " + command, ex);

            // Walk the inner exceptions too.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                // Each level of the chain is printed, starting with ex itself: a blank line, the
                // full type name and message, then the stack trace.
                Console.Error.WriteLine();
                Console.Error.WriteLine("  " + current.GetType().FullName + ": " + current.Message);
                // The native code is shown as eight hex digits; for example 5 prints as
                // 0x00000005.
                if (current is System.ComponentModel.Win32Exception win32)
                    Console.Error.WriteLine($"  NativeErrorCode = 0x{win32.NativeErrorCode:X8}");
                Console.Error.WriteLine(current.StackTrace);
                // Flatten unwraps nested aggregates, so the list holds only non-aggregate
                // exceptions. The outer walk also follows InnerException, which for an
                // AggregateException is its first inner exception, so that one can appear twice.
                if (current is AggregateException aggregate)
                    foreach (var inner in aggregate.Flatten().InnerExceptions)
                    {
                        Console.Error.WriteLine();
                        Console.Error.WriteLine("  → " + inner.GetType().FullName + ": " + inner.Message);
                        Console.Error.WriteLine(inner.StackTrace);
                    }
            }
            // Exit code 1 is reached only by exceptions that none of the clauses above matched.
            return 1;
        }
    }

    /// <summary>
    /// Null, non-numeric and negative input all give null. "0" gives 0, "-3" gives null, and an
    /// out-of-range value such as "99999999999" fails TryParse and gives null.
    /// </summary>
    internal static int? ParseInt(string? value)
        => int.TryParse(value, out var number) && number >= 0 ? number : null;

    /// <summary>
    /// The first case-insensitive match wins. The loop stops one short of the end, so an option in
    /// last place has no value. The value is not checked: "--keep-last --force" returns "--force",
    /// which ParseInt then turns into null.
    /// </summary>
    internal static string? OptionValue(IReadOnlyList<string> arguments, string option)
    {
        for (var i = 0; i < arguments.Count - 1; i++)
        {
            if (string.Equals(arguments[i], option, StringComparison.OrdinalIgnoreCase))
                return arguments[i + 1];
        }

        // Null means the option is absent or has nothing after it, and callers such as prune pass
        // that null on.
        return null;
    }
}
