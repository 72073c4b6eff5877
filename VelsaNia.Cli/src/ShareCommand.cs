/*
 * Handles the share subcommand, which remembers, forgets, reports or tests stored credentials for
 * a network share. Run picks the action from the second argument and passes the third argument on
 * as the path. Each action first turns that path into a share through ShareOrComplain and returns
 * the usage exit code when that gives null. Remember and Forget also require an elevated process.
 * Remember stores credentials only after a live connection with them succeeds, then disconnects.
 * Test logs in through ShareAccess, checks that the share directory exists and then releases it.
 */
using System;
using System.Collections.Generic;

using VelsaNia.Engine.Platform;
using VelsaNia.Platform.Windows;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Cli;

internal static class ShareCommand
{
    /// <summary>
    /// Remember reads this variable before prompting, so a non-empty value skips the interactive
    /// password prompt.
    /// </summary>
    private const string PasswordVariable = "VELSANIA_SHARE_PASSWORD";

    public static int Run(IReadOnlyList<string> arguments)
    {
        // Off Windows, every subcommand falls back to the usage text and usage exit code, so the
        // Windows-only actions below are never called there.
        if(!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(VelsaNia.Engine.Resources.Strings.CliShareUsage);

            return ExitCodes.Usage;
        }

        // A missing subcommand means "status". Matching ignores case through invariant
        // lower-casing, so "Forget" selects "forget". The path is null with fewer than three
        // arguments.
        var sub = arguments.Count > 1 ? arguments[1].ToLowerInvariant() : "status";
        var path = arguments.Count > 2 ? arguments[2] : null;

        return sub switch
        {
            "remember" => Remember(path, UserFrom(arguments)),
            "forget" => Forget(path),
            "status" => Status(path),
            "test" => Test(path),
            _ => Usage()
        };
    }

    private static int Usage()
    {
        Console.Error.WriteLine(VelsaNia.Engine.Resources.Strings.CliShareUsage);

        return ExitCodes.Usage;
    }

    /// <summary>
    /// Scans every argument for "--user" in any case and returns the one after the first match. The
    /// loop stops one short of the end, so a trailing "--user" with no value gives null.
    /// </summary>
    private static string? UserFrom(IReadOnlyList<string> arguments)
    {
        for(var i = 0; i < arguments.Count - 1; i++)
            if(string.Equals(arguments[i], "--user", StringComparison.OrdinalIgnoreCase))
                return arguments[i + 1];

        return null;
    }

    /// <summary>
    /// Prints the error here so that callers only need to map null to the usage exit code.
    /// </summary>
    private static string? ShareOrComplain(string? path)
    {
        var share = ShareCredentials.ShareOf(path);
        if(share is null)
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareNotUnc);
        }

        return share;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]

    private static int Remember(string? path, string? user)
    {
        var share = ShareOrComplain(path);
        if(share is null)
        {
            return ExitCodes.Usage;
        }

        if(string.IsNullOrWhiteSpace(user))
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareNeedsUser);

            return ExitCodes.Usage;
        }

        // Elevation is checked after argument validation, so bad input reports usage even from an
        // unelevated process.
        if(!PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareNeedsElevation);

            return ExitCodes.NoPermission;
        }

        var password = Environment.GetEnvironmentVariable(PasswordVariable);
        if(string.IsNullOrEmpty(password))
        {
            password = RepositoryCommands.AskForPassphrase(VelsaNia.Engine.Resources.Strings.CliSharePasswordPrompt);
        }

        // This second check catches an empty prompt answer as well as an empty environment
        // variable.
        if(string.IsNullOrEmpty(password))
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareNoPassword);

            return ExitCodes.Usage;
        }

        // Prove them against the share itself: a wrong password must fail here,
        // not by pinning a bad credential that no later run could get past.
        var credentials = new VelsaNia.Engine.Platform.ShareCredentials(user, password);
        var result = NetworkShare.Connect(share, credentials);
        if(result is not null)
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareLoginFailed(result.Trim()));

            return 1;
        }

        // Only reached once Connect returned null, meaning success. The test connection is then
        // dropped and only the remembered credential stays.
        ShareAccess.Remember(share, credentials);
        NetworkShare.Disconnect(share);
        Console.WriteLine();
        Console.WriteLine("  ✓ " + VelsaNia.Engine.Resources.Strings.CliShareRemembered(share, user));
        Console.WriteLine("  " + VelsaNia.Engine.Resources.Strings.ShareMachineWide);
        Console.WriteLine();

        return 0;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]

    private static int Forget(string? path)
    {
        var share = ShareOrComplain(path);
        if(share is null)
        {
            return ExitCodes.Usage;
        }

        if(!PlatformFactory.Create().IsElevated)
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareNeedsElevation);

            return ExitCodes.NoPermission;
        }

        ShareAccess.Forget(share);
        Console.WriteLine();
        Console.WriteLine("  ✓ " + VelsaNia.Engine.Resources.Strings.CliShareForgotten(share));
        Console.WriteLine();

        return 0;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]

    private static int Status(string? path)
    {
        var share = ShareOrComplain(path);
        if(share is null)
        {
            return ExitCodes.Usage;
        }

        Console.WriteLine();
        Console.WriteLine("  " + (ShareAccess.Knows(share) ? VelsaNia.Engine.Resources.Strings.CliShareKnown(share) : VelsaNia.Engine.Resources.Strings.CliShareUnknown(share)));
        Console.WriteLine();

        return 0;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]

    private static int Test(string? path)
    {
        var share = ShareOrComplain(path);
        if(share is null)
        {
            return ExitCodes.Usage;
        }

        // Unknown shares are refused before any login attempt.
        if(!ShareAccess.Knows(share))
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareUnknown(share));

            return 1;
        }

        // Ensure and Release take the original path rather than the derived share. Ensure returns
        // failure text, or null on success.
        var failure = ShareAccess.Ensure(path!);
        if(failure is not null)
        {
            Console.Error.WriteLine("✗ " + VelsaNia.Engine.Resources.Strings.CliShareLoginFailed(failure.Trim()));

            return 1;
        }

        // A login can succeed while the directory still isn't visible. That case prints "!" and
        // exits with 1, the same code as a failed login. Release runs only on this path, after the
        // check.
        var reachable = System.IO.Directory.Exists(share);
        ShareAccess.Release(path!);
        Console.WriteLine();
        Console.WriteLine("  " + (reachable
            ? "✓ " + VelsaNia.Engine.Resources.Strings.CliShareOk(share)
            : "! " + VelsaNia.Engine.Resources.Strings.CliShareLoggedInNotVisible(share)));
        Console.WriteLine();

        return reachable ? 0 : 1;
    }
}
