using System.Diagnostics;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Cli;

/// <summary>
/// <c>velsania setup install|uninstall|status</c> — puts the program from an unpacked release into
/// Program Files and on the machine's PATH, takes it away again, or says where it is.
/// </summary>
/// <remarks>
/// Windows only: elsewhere the program comes from the system's packages. The background service
/// stays its own step (<c>velsania service install</c>); an update stops a running service while
/// its files are replaced and starts it again. The data in ProgramData is never touched.
/// </remarks>
internal static class SetupCommand
{
    /// <summary>The files without which a folder is not a release of the program.</summary>
    private static readonly string[] PackageFiles = ["velsania.exe", "velsania.dll", "velsania-service.exe"];

    /// <summary>Where the program is installed.</summary>
    private static string Target => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ServiceCommand.Name);

    public static int Run(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // No sub-verb defaults to status, as for the service verb.
        var verb = arguments.Count > 1 ? arguments[1].ToLowerInvariant() : "status";
        if (verb is not ("install" or "uninstall" or "status"))
        {
            Console.Error.WriteLine(Strings.CliSetupUsage);
            return ExitCodes.Usage;
        }

        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(Strings.ErrorPlatformNotSupported(Environment.OSVersion.ToString()));

        return verb switch
        {
            "install" => Install(),
            "uninstall" => Uninstall(),
            _ => Status(),
        };
    }

    private static int Status()
    {
        Console.WriteLine();
        if (!Installed())
        {
            Console.WriteLine($"  {Strings.CliSetupNotInstalled}");
            Console.WriteLine($"  {Strings.CliSetupInstallHint}");
            Console.WriteLine();
            return ExitCodes.GeneralError;
        }

        Console.WriteLine($"  {Strings.CliSetupInstalledAt(Target)}");
        Console.WriteLine($"  {Strings.CliSetupOnPath(OnPath() ? Strings.CliYes : Strings.CliNo)}");
        Console.WriteLine();
        Console.WriteLine($"  · {Strings.CliSetupUninstallHint}");
        Console.WriteLine();
        return ExitCodes.Ok;
    }

    private static int Install()
    {
        if (!PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSetupNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        var source = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var target = Target;
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine();
            Console.WriteLine($"  · {Strings.CliSetupAlreadyThere}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        var missing = PackageFiles.FirstOrDefault(name => !File.Exists(Path.Combine(source, name)));
        if (missing is not null)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSetupNotAPackage(missing)}");
            return ExitCodes.NoInput;
        }

        Console.WriteLine();
        if (Installed())
        {
            Console.WriteLine($"  {Strings.CliSetupReplacing(VersionOf(target), VersionOf(source))}");
        }

        // A running service holds its program open, so it is stopped for the copy.
        var paused = ServiceCommand.Running();
        if (paused)
        {
            Console.WriteLine($"  · {Strings.CliSetupServicePaused}");
            ServiceCommand.Run(["service", "stop"]);
        }

        Console.WriteLine($"  {Strings.CliSetupCopying(target)}");
        try
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                try
                {
                    File.Copy(file, copy, overwrite: true);
                }
                catch (IOException)
                {
                    // Something started from the installed folder still has this file open.
                    Console.Error.WriteLine($"✗ {Strings.CliSetupInUse(copy)}");
                    return ExitCodes.CantCreate;
                }
            }
        }
        finally
        {
            if (paused)
                ServiceCommand.Run(["service", "start"]);
        }

        var onPath = OnPath() || AddToPath(target);
        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliSetupInstalled(target)}");
        Console.WriteLine($"  {Strings.CliSetupOnPath(onPath ? Strings.CliYes : Strings.CliNo)}");
        Console.WriteLine();
        if (!ServiceCommand.Installed())
            Console.WriteLine($"  · {Strings.CliSetupNextService}");
        Console.WriteLine($"  · {Strings.CliSetupNextPath}");
        Console.WriteLine();
        return ExitCodes.Ok;
    }

    private static int Uninstall()
    {
        if (!PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine($"✗ {Strings.CliSetupNeedsElevation}");
            return ExitCodes.NoPermission;
        }

        // Removing what is not there counts as done, so uninstall can be repeated.
        if (!Installed())
        {
            Console.WriteLine();
            Console.WriteLine($"  · {Strings.CliSetupNotInstalled}");
            Console.WriteLine();
            return ExitCodes.Ok;
        }

        // The service runs the program that is about to go, so it goes first.
        if (ServiceCommand.Installed())
        {
            var removed = ServiceCommand.Run(["service", "uninstall"]);
            if (removed != 0)
                return removed;
        }

        var target = Target;
        RemoveFromPath(target);

        Console.WriteLine();
        Console.WriteLine($"  ✓ {Strings.CliSetupUninstalled}");
        var running = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (string.Equals(running, target, StringComparison.OrdinalIgnoreCase))
        {
            // This very program runs from the folder, so a shell removes it once this has ended.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c waitfor /t 3 VelsaNiaUninstall >nul 2>&1 & rmdir /s /q \"{target}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            })?.Dispose();
            Console.WriteLine($"  {Strings.CliSetupInAMoment(target)}");
        }
        else
        {
            Directory.Delete(target, recursive: true);
        }
        Console.WriteLine($"  · {Strings.CliSetupDataKept}");
        Console.WriteLine();
        return ExitCodes.Ok;
    }

    private static bool Installed() => File.Exists(Path.Combine(Target, "velsania.exe"));

    private static string VersionOf(string folder)
        => FileVersionInfo.GetVersionInfo(Path.Combine(folder, "velsania.dll")).ProductVersion ?? "?";

    private static string MachinePath()
        => Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? string.Empty;

    private static bool OnPath() => MachinePath().Split(';').Any(entry =>
        string.Equals(Path.TrimEndingDirectorySeparator(entry.Trim()), Target, StringComparison.OrdinalIgnoreCase));

    /// <returns>Whether the folder is on the machine's PATH afterwards.</returns>
    private static bool AddToPath(string folder)
    {
        try
        {
            var path = MachinePath().TrimEnd(';');
            Environment.SetEnvironmentVariable("Path", path.Length == 0 ? folder : path + ";" + folder,
                EnvironmentVariableTarget.Machine);
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void RemoveFromPath(string folder)
    {
        var kept = MachinePath().Split(';').Where(entry => entry.Length > 0 && !string.Equals(
            Path.TrimEndingDirectorySeparator(entry.Trim()), folder, StringComparison.OrdinalIgnoreCase));
        Environment.SetEnvironmentVariable("Path", string.Join(";", kept), EnvironmentVariableTarget.Machine);
    }
}
