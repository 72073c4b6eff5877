/*
 * Implements the job subcommand: the second argument picks a handler (default list) that lists,
 * adds, removes, enables or disables backup jobs persisted by JobStore, or hands a job to
 * RunDueCommand to run now. Each handler builds its own JobStore, so nothing is shared between
 * calls except what the store saves. Add reads options by finding a flag and taking the following
 * argument, resolves the source kind and the schedule, saves the job, and for scheduled jobs makes
 * sure the service store holds the repository key. Access denied during a change maps to the
 * no-permission exit code.
 */
using System.Text;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using Console = System.Console;

namespace VelsaNia.Cli;

/// <summary>
/// Úlohy zálohování: co zálohovat, kam a kdy. Ruční spuštění obstarává <c>run</c>.
/// </summary>
internal static class JobCommand
{
    public static int Run(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Argument 0 is skipped, and the subcommand is lowercased, so "LIST" and "list" behave the
        // same; with no subcommand the jobs are listed.
        var sub = arguments.Count > 1 ? arguments[1].ToLowerInvariant() : "list";
        try
        {
            // The id for run, remove, enable and disable is the third argument, or null when
            // absent; each handler answers a missing id with usage.
            return sub switch
            {
                "list" => List(),
                "add" => Add(arguments),
                "run" => RunDueCommand.RunNow(arguments.Count > 2 ? arguments[2] : null),
                "remove" => Remove(arguments.Count > 2 ? arguments[2] : null),
                "enable" => Switch(arguments.Count > 2 ? arguments[2] : null, true),
                "disable" => Switch(arguments.Count > 2 ? arguments[2] : null, false),
                _ => Usage()
            };
        }
        catch (UnauthorizedAccessException) when (sub is "add" or "remove" or "enable" or "disable")
        {
            // The filter limits this mapping to the subcommands that change stored jobs; an
            // UnauthorizedAccessException from list or run propagates unchanged.
            Console.Error.WriteLine("✗ " + Strings.CliJobNeedsElevation);
            return ExitCodes.NoPermission;
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine(Strings.CliJobUsage);
        return ExitCodes.Usage;
    }

    /// <summary>
    /// Returns 1 when at least one job is overdue and 0 otherwise, including when there are no jobs
    /// at all, so a script can test for overdue jobs.
    /// </summary>
    private static int List()
    {
        var store = new JobStore();
        var jobs = store.Read();
        // One instant is taken for the whole listing so every job's overdue and next-run state is
        // judged against the same time.
        var now = DateTime.Now;

        Console.WriteLine();
        if (jobs.Count == 0)
        {
            Console.WriteLine("  " + Strings.CliJobNone);
            Console.WriteLine("  " + Strings.CliJobNoneHint);
            Console.WriteLine();
            return 0;
        }

        Console.WriteLine("  " + Strings.CliJobTitle(store.Path));
        Console.WriteLine();

        var overdue = 0;
        foreach (var job in jobs)
        {
            // Overdue is tested first, so "!" wins over the enabled or disabled mark.
            var mark = job.IsOverdue(now) ? "!" : (job.Enabled ? " " : "·");
            Console.WriteLine($"  {mark} {job.Name}  ({job.Id})");
            Console.WriteLine("      " + Strings.CliJobWhat(job.WhatText, job.Repository));
            Console.WriteLine("      " + Strings.ScheduleText(job.Schedule) +
                (job.Enabled ? string.Empty : "  ·  " + Strings.JobDisabled));

            // A job that is neither overdue nor has a next run time gets no timing line at all.
            if (job.IsOverdue(now))
            {
                overdue++;
                Console.WriteLine("      " + Strings.JobOverdue(Format.Age(job.Overdue(now))));
            }
            else if (job.NextRun(now) is { } next)
            {
                Console.WriteLine("      " + Strings.JobNextRun(next));
            }

            Console.WriteLine("      " + (job.LastRun is { } last ? Strings.CliJobLastRun(last) : Strings.JobNeverRun));
            Console.WriteLine();
        }

        return overdue > 0 ? 1 : 0;
    }

    /// <summary>
    /// Needs a source (--what or --disk) and --to; on any rejected input it prints the reason and
    /// returns before anything is saved.
    /// </summary>
    private static int Add(IReadOnlyList<string> arguments)
    {
        var what = ValueAfter(arguments, "--what");
        var repository = ValueAfter(arguments, "--to");
        var given = ValueAfter(arguments, "--name");

        // --disk overrides --what: the disk number becomes the job's What, and the source is
        // always Disk.
        var from = ValueAfter(arguments, "--disk");
        JobDisk? disk = null;
        if (!string.IsNullOrWhiteSpace(from))
        {
            // Rejects non-numbers and negatives as a usage error; for example "--disk 1" gives
            // number 1.
            if (!int.TryParse(from, out var number) || number < 0)
            {
                Console.Error.WriteLine("✗ " + Strings.CliPartitionBadDisk(from));
                return ExitCodes.Usage;
            }

            // Disk se musí najít teď, ne až při zálohování – a uloží se celý, ne jen jeho číslo.
            var platform = PlatformFactory.Create();
            // The disk is looked up by number on the current machine; a number that matches no
            // disk returns NoInput.
            var found = platform.EnumerateDisks().FirstOrDefault(d => d.Number == number);
            if (found is null)
            {
                Console.Error.WriteLine("✗ " + Strings.CliPartitionDiskNotFound(number));
                return ExitCodes.NoInput;
            }

            disk = JobDisk.From(found);
            // What is rewritten from the parsed number in invariant culture, so "--disk 01" is
            // stored as "1".
            what = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // With --disk, what was set above, so only --to is still required.
        if (string.IsNullOrWhiteSpace(what) || string.IsNullOrWhiteSpace(repository))
        {
            return Usage();
        }

        if (!RepositoryLayout.LooksLikeRepository(repository))
        {
            Console.Error.WriteLine("✗ " + Strings.ErrorRepoNotFound(repository));
            return ExitCodes.NoInput;
        }

        // Písmeno se nesmí brát za složku jen proto, že zrovna existuje –
        // zálohuje se svazek, ne jeho prázdný kořen.
        var whatIsFolder = string.IsNullOrWhiteSpace(from) && Directory.Exists(what) && !IsVolumeName(what);
        // Order of precedence: a disk gives Disk, an existing directory that is not a bare
        // volume name gives Folder, anything else is taken as a Volume.
        var source = disk is not null ? JobSource.Disk : whatIsFolder ? JobSource.Folder : JobSource.Volume;

        // A non-null problem means a schedule option was present but malformed.
        var schedule = ParseSchedule(arguments, out var problem);
        if (problem is not null)
        {
            Console.Error.WriteLine("✗ " + problem);
            return ExitCodes.Usage;
        }

        var store = new JobStore();
        var job = new BackupJob
        {
            Id = store.NewId(),
            Created = DateTime.Now,
            // Bez jména se vezme to, co se zálohuje – v seznamu je u něj poznat, co to je.
            Name = string.IsNullOrWhiteSpace(given) ? what : given,
            Source = source,
            What = whatIsFolder ? Path.GetFullPath(what) : what,
            Disk = disk,
            Repository = repository,
            Schedule = schedule,
            KeepLast = Number(arguments, "--keep-last"),
            KeepDays = Number(arguments, "--keep-days")
        };

        store.Save(job);

        Console.WriteLine();
        Console.WriteLine("  ✓ " + Strings.CliJobAdded(job.Name, Strings.ScheduleText(job.Schedule)));

        if (job.Schedule.Kind == ScheduleKind.Manual)
        {
            // Úloha bez plánu se sama nespustí.
            Console.WriteLine("  ! " + Strings.CliJobManualNote);
        }
        else
        {
            Console.WriteLine("  · " + Strings.CliJobRunDueNote);
            // Only scheduled jobs need the key in the service store; manual ones skip this.
            KeepKeyForService(job);
        }
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Plánovanou úlohu spouští služba. Klíč k repozitáři proto musí být i v systémovém
    /// úložišti, jinak na repozitář nedosáhne; chybí-li tam, zkopíruje se z úložiště uživatele.
    /// </summary>
    private static void KeepKeyForService(BackupJob job)
    {
        var user = PlatformFactory.CreateSecretStore();       // ten, kdo sám dosáhne na server
        var service = PlatformFactory.CreateMachineSecretStore(); // to, odkud ho dosáhne služba

        // Any reach other than Ready or OnlyForUser, including no stores outside Windows, falls through to
        // the warning.
        switch (ServiceReach.Of(user, service, job.Repository))
        {
            // Ready means the service can already reach the repository, so nothing is printed.
            case Reach.Ready:
                return;

            case Reach.OnlyForUser:
                // The key is copied from the user store; if the service still cannot reach the
                // repository afterwards, break falls through to the warning.
                if (ServiceReach.Ensure(user, service, job.Repository) == Reach.Ready)
                {
                    Console.WriteLine("  ✓ " + Strings.CliJobKeyCopied);
                    return;
                }
                break;
        }

        Console.WriteLine("  ! " + Strings.CliJobNoKeyForService(job.Repository));
    }

    /// <summary>
    /// Missing id shows usage; a job that cannot be found or removed reports not found with
    /// NoInput.
    /// </summary>
    private static int Remove(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return Usage();

        var store = new JobStore();
        var job = store.Find(id);
        // Removal uses the Id of the job Find returned, not the raw argument, and a false result
        // from Remove is reported as not found.
        if (job is null || !store.Remove(job.Id))
        {
            Console.Error.WriteLine("✗ " + Strings.CliJobNotFound(id));
            return ExitCodes.NoInput;
        }

        Console.WriteLine();
        Console.WriteLine("  ✓ " + Strings.CliJobRemoved(job.Name));
        Console.WriteLine();
        return 0;
    }

    private static int Switch(string? id, bool on)
    {
        if (string.IsNullOrWhiteSpace(id))
            return Usage();

        var store = new JobStore();
        var job = store.Find(id);
        if (job is null)
        {
            Console.Error.WriteLine("✗ " + Strings.CliJobNotFound(id));
            return ExitCodes.NoInput;
        }

        // Saves a copy with only Enabled changed and the same Id; switching a job to the state it
        // already has still saves and reports success.
        store.Save(job with { Enabled = on });

        Console.WriteLine();
        Console.WriteLine("  ✓ " + (on ? Strings.CliJobEnabled(job.Name) : Strings.CliJobDisabled(job.Name)));
        Console.WriteLine();
        return 0;
    }

    /// <summary>Kladné číslo, nebo <c>null</c>.</summary>
    private static int? Number(IReadOnlyList<string> arguments, string prepinac)
    {
        // A missing, non-numeric, zero or negative value gives null; for example "5" gives 5 and
        // "0" gives null.
        var value = ValueAfter(arguments, prepinac);
        return value is not null
            && int.TryParse(value, System.Globalization.NumberStyles.Integer,
                           System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0
            ? n
            : null;
    }

    /// <summary>Plán podle voleb; bez volby je úloha ruční.</summary>
    private static Schedule ParseSchedule(IReadOnlyList<string> arguments, out string? error)
    {
        error = null;

        // Options are checked in the order daily, weekly, monthly, and only the first one present
        // is used.
        var daily = ValueAfter(arguments, "--daily");
        if (daily is not null)
        {
            var at = Time(daily, out error);
            // A bad time yields a default Schedule with the error already set by Time.
            return at is { } time ? new Schedule { Kind = ScheduleKind.Daily, At = time } : new Schedule();
        }

        var weekly = ValueAfter(arguments, "--weekly");
        if (weekly is not null)
        {
            // Days come first and the time last: "mon,fri,18:30" splits into three parts, the
            // first two are days and "18:30" is the time; fewer than two parts is an error.
            var parts = weekly.Split(',');
            if (parts.Length < 2)
            {
                error = Strings.CliJobBadWeekly(weekly);
                return new Schedule();
            }

            var days = new List<DayOfWeek>();
            foreach (var part in parts[..^1])
            {
                if (DayFrom(part) is not { } day)
                {
                    error = Strings.CliJobBadWeekly(weekly);
                    return new Schedule();
                }

                days.Add(day);
            }

            var at = Time(parts[^1], out error);
            // Day holds the first listed day while Days keeps all of them in the given order,
            // duplicates included.
            return at is { } time
                ? new Schedule { Kind = ScheduleKind.Weekly, Day = days[0], Days = days, At = time }
                : new Schedule();
        }

        // "15,21:00" – den v měsíci a čas.
        var monthly = ValueAfter(arguments, "--monthly");
        if (monthly is not null)
        {
            // Splitting into at most two parts turns "15,21:00" into "15" and "21:00"; any day
            // from 1 to 31 is accepted regardless of month length.
            var parts = monthly.Split(',', 2);
            if (parts.Length != 2 || !int.TryParse(parts[0], out var day) || day is < 1 or > 31)
            {
                error = Strings.CliJobBadMonthly(monthly);
                return new Schedule();
            }

            var at = Time(parts[1], out error);
            return at is { } time
                ? new Schedule { Kind = ScheduleKind.Monthly, DayOfMonth = day, At = time }
                : new Schedule();
        }

        return new Schedule();
    }

    private static TimeOnly? Time(string text, out string? error)
    {
        // The program's culture is tried first, then invariant culture, so a time written in
        // either form parses.
        if (TimeOnly.TryParse(text, Strings.Culture, out var t) ||
            TimeOnly.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out t))
        {
            error = null;
            return t;
        }

        error = Strings.CliJobBadTime(text);
        return null;
    }

    /// <summary>
    /// Den v týdnu podle celého názvu nebo jeho začátku – v jazyce programu i anglicky,
    /// s diakritikou i bez ní.
    /// </summary>
    private static DayOfWeek? DayFrom(string text)
    {
        // An input that is empty after trimming matches no day.
        var wanted = Plain(text);
        if (wanted.Length == 0)
            return null;

        // Days are tried in enum order from Sunday to Saturday, and the first day with any name
        // starting with the input wins, so an ambiguous prefix resolves to the earliest such day.
        foreach (var day in Enum.GetValues<DayOfWeek>())
        {
            var names = new[]
            {
                Plain(Strings.Culture.DateTimeFormat.GetDayName(day)),
                Plain(Strings.Culture.DateTimeFormat.GetAbbreviatedDayName(day)),
                Plain(day.ToString())
            };

            if (names.Any(name => name.StartsWith(wanted, StringComparison.Ordinal)))
                return day;
        }

        return null;
    }

    /// <summary>Malá písmena bez diakritiky.</summary>
    private static string Plain(string text)
    {
        // Decomposition splits accented letters into base letter plus combining mark, the loop
        // drops the marks, and the result is recomposed; for example "Pondělí" becomes "pondeli".
        var normalized = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary><c>C:</c> nebo <c>C:\</c> je název svazku, ne složka.</summary>
    private static bool IsVolumeName(string what) => what.Length <= 3 && what.Length >= 2 && what[1] == ':';

    private static string? ValueAfter(IReadOnlyList<string> arguments, string option)
    {
        // The loop stops before the last argument, so a flag given last yields null; the first
        // occurrence wins, the flag is matched case-insensitively, and the next argument is taken
        // even if it is itself a flag.
        for (var i = 0; i < arguments.Count - 1; i++)
        {
            if (string.Equals(arguments[i], option, StringComparison.OrdinalIgnoreCase))
                return arguments[i + 1];
        }

        return null;
    }
}
