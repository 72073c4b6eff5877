using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Cli;

/// <summary>The <c>velsania service</c> verb — install, remove and query the background service.</summary>
/// <remarks>
/// <para>Deliberately thin. This verb only registers the service program with Windows through
/// <c>sc.exe</c>, starts, stops and queries it, and shows its log.</para>
/// </remarks>
static class ServiceCommand
{
    public const string Name = "VelsaNia";

    public static int Run(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // No sub-verb defaults to status; the verb is matched case-insensitively.
        var verb = arguments.Count > 1 ? arguments[1].ToLowerInvariant() : "status";

        return verb switch
        {
            "status" => Status(),
            "install" => Install(),
            "uninstall" => Uninstall(),
            "start" => Simple("start", Strings.CliServiceStarted),
            "stop" => Simple("stop", Strings.CliServiceStopped),
            "log" => ShowLog(),
            _ => Usage(),
        };
    }

    /// <summary>Prints the usage and stops — exit 64, EX_USAGE. Called where the verb is not known.</summary>
    static int Usage()
    {
        Console.Error.WriteLine(Strings.CliServiceUsage);
        return ExitCodes.Usage;
    }

    /// <summary>
    /// The Windows service program. Next to the clients from a release archive; in the solution
    /// root up from <c>bin/Debug/net10.0/</c> when run out of the repository.
    /// </summary>
    static string? FindService()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "velsania-service.exe");
        if (File.Exists(beside)) return beside;

        // Four levels up from bin/Debug/net10.0/ plus the project folder reaches the solution
        // root.
        var inRepository = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..",
            "VelsaNia.Service", "bin", "Debug", "net10.0", "velsania-service.exe"));

        return File.Exists(inRepository) ? inRepository : null;
    }

    static int Status()
    {
        Console.WriteLine();

        var (installed, state) = Query();
        if (!installed)
        {
            Console.WriteLine($"  {Strings.CliServiceNotInstalled}");
            Console.WriteLine($"  {Strings.CliServiceInstallHint}");
            Console.WriteLine();
            return 1;
        }

        Console.WriteLine($"  {Strings.CliServiceState(state)}");
        Console.WriteLine($"  {Strings.CliServiceLogAt(ServiceLogPath)}");
        Console.WriteLine();
        // Exit 0 only when running; installed but stopped, paused or pending gives 1, as does not
        // installed.
        return state.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }

    static int Install()
    {
        if (!PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliServiceNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var program = FindService();
        if (program is null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliServiceNoProgram}");
            return ExitCodes.NoInput;
        }

        // Checked before creating so a second install reports a plain error instead of sc's
        // failure text with exit 70.
        if (Query().Installed)
        {
            Console.Error.WriteLine($"✗ {Strings.CliServiceAlreadyInstalled}");
            return 1;
        }

        // Runs as LocalSystem. The UI language is handed over with --lang, so the service's
        // notifications are not left in English.
        var lang = Strings.Culture.TwoLetterISOLanguageName;
        // The space after each sc.exe "key=" is required by sc's argument syntax; the program path
        // is wrapped in escaped quotes inside binPath so a path with spaces survives as one token
        // when SCM launches it.
        var (code, output) = Sc(
            $"create {Name} binPath= \"\\\"{program}\\\" --lang {lang}\" " +
            "start= auto obj= LocalSystem DisplayName= \"Master of Backups\"");
        if (code != 0)
        {
            Console.Error.WriteLine($"✗ {output.Trim()}");
            return 70;   // EX_SOFTWARE
        }

        // Exit code ignored: the service is already created, so a failed description or recovery
        // setting does not fail the install.
        Sc($"description {Name} \"{Strings.CliServiceDescription}\"");

        // A quick crash is restarted by SCM rather than left dead.
        Sc($"failure {Name} reset= 86400 actions= restart/60000/restart/60000/restart/60000");

        // A start failure only warns and still returns 0, since registration itself succeeded.
        var (started, startOut) = Sc($"start {Name}");

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliServiceInstalled(program)}");
        if (started != 0) Console.WriteLine($"  ! {startOut.Trim()}");
        Console.WriteLine();
        Console.WriteLine($"  ! {Strings.CliServiceNeedsMachineKey}");
        Console.WriteLine();
        Console.WriteLine($"  · {Strings.CliServiceUninstallHint}");
        Console.WriteLine();
        return 0;
    }

    static int Uninstall()
    {
        if (!PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliServiceNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        // Removing something absent counts as success, so uninstall can be repeated safely.
        if (!Query().Installed)
        {
            Console.WriteLine();
            Console.WriteLine($"  · {Strings.CliServiceNotInstalled}");
            Console.WriteLine();
            return 0;
        }

        // Stop result is ignored: the service may already be stopped, and delete is what decides
        // the exit code.
        Sc($"stop {Name}");

        var (code, output) = Sc($"delete {Name}");
        if (code != 0)
        {
            Console.Error.WriteLine($"✗ {output.Trim()}");
            return 70;
        }

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliServiceUninstalled}");
        Console.WriteLine($"  · {Strings.CliServiceLeftBehind}");
        Console.WriteLine();
        return 0;
    }

    static int Simple(string verb, string done)
    {
        if (!PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliServiceNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var (code, output) = Sc($"{verb} {Name}");

        Console.WriteLine();
        if (code != 0)
        {
            Console.Error.WriteLine($"✗ {output.Trim()}");
            return 70;
        }

        Console.WriteLine($"  ✓ {done}");
        Console.WriteLine();
        return 0;
    }

    static int ShowLog()
    {
        Console.WriteLine();

        if (!File.Exists(ServiceLogPath))
        {
            Console.WriteLine($"  {Strings.CliServiceNoLog(ServiceLogPath)}");
            Console.WriteLine();
            return 1;
        }

        Console.WriteLine($"  {Strings.CliServiceLogAt(ServiceLogPath)}");
        Console.WriteLine();

        // Shows at most the last 40 lines; a shorter log is shown whole.
        foreach (var line in File.ReadLines(ServiceLogPath).TakeLast(40))
            Console.WriteLine($"  {line}");

        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Lives under the machine-wide application data folder, so it is the same for every user and
    /// for LocalSystem.
    /// </summary>
    static string ServiceLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Name, "service.log");

    /// <summary>Whether the service is registered at all.</summary>
    public static bool Installed() => Query().Installed;

    /// <summary>Whether it is registered and running.</summary>
    public static bool Running()
    {
        var (installed, state) = Query();
        return installed && state.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <remarks>
    /// A non-zero exit code from <c>sc.exe query</c> is taken as not installed; <c>STATE</c> is read
    /// for display and the running check.
    /// </remarks>
    static (bool Installed, string State) Query()
    {
        var (code, output) = Sc($"query {Name}");
        // Any failure of the query, including a missing sc.exe result, reads as not installed,
        // with an empty state.
        if (code != 0) return (false, string.Empty);

        // Split on '\n' only; Trim removes the trailing '\r' of Windows line endings before the
        // prefix test.
        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("STATE", StringComparison.OrdinalIgnoreCase))
                return (true, trimmed);
        }

        // Falls back to the whole output when no STATE line is found, so the caller still has
        // something to show; the RUNNING check then tests that text.
        return (true, output.Trim());
    }

    static (int ExitCode, string Output) Sc(string arguments)
    {
        var result = ChildProcess.Run(new ProcessStartInfo("sc.exe", arguments)
        {
            CreateNoWindow = true
        });
        // Stdout and stderr are joined so error text from either stream reaches the user.
        return (result.ExitCode, result.Output + result.Error);
    }
}
