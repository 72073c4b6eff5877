/*
 * Reports whether the service is missing, stopped or running by querying it through sc.exe, unless
 * StateOverride is set.
 */
using System.Runtime.Versioning;
using VelsaNia.Engine.Platform;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Reports the state of the Windows service through an <c>sc.exe query</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsService
{
    public const string Name = "VelsaNia";


    /// <summary>When set, returned instead of the queried state.</summary>
    public static ServiceState? StateOverride { get; set; }


    /// <summary>
    /// A non-zero exit code, or a failure to start or run sc.exe, reads as Missing. Otherwise,
    /// output containing "RUNNING" in any case means Running, and anything else means Stopped.
    /// </summary>
    public static ServiceState State()
    {
        if (StateOverride is { } overrideState)
        {
            return overrideState;
        }

        try
        {
            ChildProcess.Result result = ChildProcess.Run(new System.Diagnostics.ProcessStartInfo("sc.exe", $"query {Name}")
            {
                CreateNoWindow = true,
            });

            if (result.ExitCode != 0)
            {
                return ServiceState.Missing;
            }

            return result.Output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)
                ? ServiceState.Running
                : ServiceState.Stopped;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return ServiceState.Missing;
        }
    }
}
