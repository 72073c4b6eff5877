/*
 * Prints a repository's health summary to the console and turns its verdict into an exit code. Run
 * validates the path, reads the health record for the current UTC time, and prints the verdict and
 * any advice. It then prints one aligned line each for the last backup, verify and boot test
 * through Line. A repository with no history, or any verdict other than Healthy, exits with
 * Warning.
 */
using System;
using System.Linq;
using VelsaNia.Engine.Repository;
using Strings = VelsaNia.Engine.Resources.Strings;
using Format = VelsaNia.Engine.Resources.Format;

namespace VelsaNia.Cli;

/// <summary>
/// Command <c>velsania health &lt;repozitář&gt;</c> — the health summary of a repository.
/// </summary>
public static class HealthCommand
{
    public static int Run(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            System.Console.Error.WriteLine(Strings.CliHealthUsage);
            return VelsaNia.Cli.ExitCodes.Usage;
        }
        // A path that does not look like a repository returns NoInput before anything is read, so
        // RepositoryHealth.Read here only receives a layout that passed this check.
        if (!RepositoryLayout.LooksLikeRepository(path))
        {
            System.Console.Error.WriteLine(Strings.ErrorRepoNotFound(path));
            return VelsaNia.Cli.ExitCodes.NoInput;
        }

        var layout = new RepositoryLayout(path);
        var health = RepositoryHealth.Read(layout, DateTimeOffset.UtcNow);

        System.Console.WriteLine();
        System.Console.WriteLine("  " + Strings.CliHealthTitle(layout.Root));
        System.Console.WriteLine();
        System.Console.WriteLine("  " + Strings.HealthVerdictText(health.Verdict));
        var advice = Strings.HealthAdvice(health.Verdict);
        if (advice.Length > 0)
        {
            System.Console.WriteLine("  " + advice);
        }
        System.Console.WriteLine();

        // Without history, exit 1 even if the verdict is different. The hint prints only for
        // Unknown (points stored but no history).
        if (!health.HasHistory)
        {
            if (health.Verdict == HealthVerdict.Unknown)
            {
                System.Console.WriteLine("  " + Strings.CliHealthNoHistory);
                System.Console.WriteLine();
            }
            // Without any history there is nothing to vouch for: exit code 1.
            return VelsaNia.Cli.ExitCodes.Warning;
        }

        // The label column is the longest of the three labels plus two spaces, so the times line
        // up; labels of 11, 15 and 14 characters give a width of 17.
        var width = new[]
        {
            Strings.HealthLastBackup, Strings.HealthLastVerify, Strings.HealthLastBootTest,
        }.Max(popisek => popisek.Length) + 2;

        Line(width, Strings.HealthLastBackup, health.LastBackup, health.SinceBackup,
            health.LastBackupOutcome == HistoryOutcome.Failed
                ? Strings.HealthFailed : health.LastBackupWhat);
        Line(width, Strings.HealthLastVerify, health.LastVerify, health.SinceVerify,
            health.LastVerifyOutcome switch
            {
                HistoryOutcome.Succeeded => Strings.HealthNoProblems,
                HistoryOutcome.FoundProblems => Strings.HealthProblems(health.LastVerifyProblems),
                HistoryOutcome.Failed => Strings.HealthFailed,
                _ => string.Empty,
            });
        // Unlike the other two lines, the boot test's age is computed here from the current UTC
        // time, and it is null when no boot test is recorded.
        Line(width, Strings.HealthLastBootTest, health.LastBootTest,
            health.LastBootTest.HasValue ? DateTimeOffset.UtcNow - health.LastBootTest.Value : null,
            health.LastBootTestOutcome == HistoryOutcome.Failed
                ? Strings.HealthFailed : string.Empty);

        // The warning only applies when a backup exists; a missing backup already shows as never
        // on its own line.
        if (health.LastBackup.HasValue && !health.VerifiedAfterLastBackup)
        {
            System.Console.WriteLine();
            System.Console.WriteLine("  " + Strings.HealthNewestNotVerified);
        }
        System.Console.WriteLine();
        // Only Healthy maps to Ok; every other verdict, including Unknown, exits with Warning.
        return health.Verdict == HealthVerdict.Healthy
            ? VelsaNia.Cli.ExitCodes.Ok
            : VelsaNia.Cli.ExitCodes.Warning;
    }

    private static void Line(int width, string label, DateTimeOffset? when,
        TimeSpan? since, string detail)
    {
        // The time is shown in local time, formatted with the resource culture; a missing
        // timestamp prints the never text instead.
        var cas = when.HasValue ? when.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm", Strings.Culture)
                                : Strings.HealthNever;
        var text = "  " + label.PadRight(width) + cas;
        if (detail.Length > 0)
        {
            text += "  " + detail;
        }
        // The age is appended only when both the time and the age are present, so a never line
        // shows neither, and any detail comes before the age in parentheses.
        if (when.HasValue && since.HasValue)
        {
            text += "  (" + Format.Age(since.Value) + ")";
        }
        System.Console.WriteLine(text);
    }
}
