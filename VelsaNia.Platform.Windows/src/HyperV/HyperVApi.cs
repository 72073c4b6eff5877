/*
 * Wraps WMI access to the Hyper-V v2 namespace: it finds the management service, looks up a
 * machine by display name, reads that machine's settings object, creates blank class instances and
 * fetches default resource templates. Invoke runs a WMI method. When Hyper-V returns a job instead
 * of finishing at once, Invoke polls that job until it ends, and any failure becomes an
 * InvalidOperationException. Each lookup opens its own scope on the namespace and returns only the
 * first match, so the constants are the only shared state.
 */
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;

namespace VelsaNia.Platform.Windows.HyperV;

/// <summary>通过Hyper-V WMI v2管理与观察虚拟机。</summary>
[SupportedOSPlatform("windows")]
internal static class HyperVApi
{
    public const string Namespace = @"root\virtualization\v2";

    private const uint Completed = 0;
    /// <summary>
    /// Return code meaning the work continues as a job; Invoke then reads the job's path from the
    /// Job output parameter and waits for it.
    /// </summary>
    private const uint Started = 4096;
    /// <summary>
    /// WaitForJob treats this JobState as success, any lower state as still running and any higher
    /// state as a terminal failure.
    /// </summary>
    private const ushort JobCompleted = 7;

    public const string ResourceSettings = "Msvm_ResourceAllocationSettingData";
    public const string StorageSettings = "Msvm_StorageAllocationSettingData";

    /// <summary>
    /// The searcher is disposed, but the returned instance outlives it and belongs to the caller.
    /// </summary>
    public static ManagementObject ManagementService()
    {
        using var searcher = new ManagementObjectSearcher(
            new ManagementScope(Namespace),
            new ObjectQuery("SELECT * FROM Msvm_VirtualSystemManagementService"));
        foreach (var instance in searcher.Get())
        {
            return (ManagementObject)instance;
        }
        throw new InvalidOperationException("Hyper-V management service was not found.");
    }

    public static ManagementObject? FindMachine(string name)
    {
        // Backslashes and single quotes are escaped with a backslash so a name containing them stays
        // inside the WQL string literal.
        var query = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '" + name.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal) + "'";
        using var searcher = new ManagementObjectSearcher(new ManagementScope(Namespace), new ObjectQuery(query));
        // If several machines share a display name, only the first one WMI yields is returned;
        // null means no match.
        foreach (var instance in searcher.Get())
        {
            return (ManagementObject)instance;
        }
        return null;
    }

    public static ManagementObject Settings(ManagementObject machine)
    {
        // Follows the Msvm_SettingsDefineState association to the machine's
        // Msvm_VirtualSystemSettingData and takes the first one.
        foreach (var related in machine.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, null, null, false, null))
        {
            return (ManagementObject)related;
        }
        throw new InvalidOperationException("The virtual machine has no settings.");
    }

    public static ManagementBaseObject Invoke(ManagementObject target, string method, ManagementBaseObject arguments)
    {
        var result = target.InvokeMethod(method, arguments, null);
        // The unboxing cast throws InvalidCastException if ReturnValue is not a uint.
        var code = (uint)result["ReturnValue"];
        if (code == Completed)
        {
            return result;
        }
        // Example: a code of 5 throws "X failed with code 5."; a code of 4096 falls through to the
        // job wait.
        if (code != Started)
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"{method} failed with code {code}."));
        }
        WaitForJob((string)result["Job"], method);
        // The same output object is returned on both success paths, so callers can read other
        // output parameters either way.
        return result;
    }

    private static void WaitForJob(string jobPath, string method)
    {
        // The loop has no timeout and blocks the calling thread in 100 ms steps for as long as the
        // job stays below JobCompleted.
        using var job = new ManagementObject(new ManagementScope(Namespace), new ManagementPath(jobPath), null);
        while (true)
        {
            // Get re-reads the job from WMI; without it JobState would keep its first value and
            // the loop would never end.
            job.Get();
            var state = (ushort)job["JobState"];
            if (state == JobCompleted)
            {
                return;
            }
            if (state > JobCompleted)
            {
                var description = job["ErrorDescription"] as string;
                // If ErrorDescription is empty, the message falls back to the numeric state.
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(description) ? $"{method} ended in state {state}." : $"{method}: {description}");
            }
            Thread.Sleep(100);
        }
    }

    public static ManagementObject NewInstance(string className)
    {
        using var cls = new ManagementClass(new ManagementScope(Namespace), new ManagementPath(className), null);
        // The instance exists only in memory until a caller passes it to a method such as Invoke.
        return cls.CreateInstance() ?? throw new InvalidOperationException($"Could not create an instance of {className}.");
    }

    public static ManagementObject ResourceTemplate(string className, string subtype)
    {
        // The query text holds \\Default, which WQL reads as a single backslash, so the pattern
        // matches InstanceIDs ending in \Default; single quotes in subtype are doubled.
        var query = $"SELECT * FROM {className} WHERE ResourceSubType = '{subtype.Replace("'", "''", StringComparison.Ordinal)}' AND InstanceID LIKE '%\\\\Default'";
        using var searcher = new ManagementObjectSearcher(new ManagementScope(Namespace), new ObjectQuery(query));
        foreach (var instance in searcher.Get())
        {
            return (ManagementObject)instance;
        }
        throw new InvalidOperationException($"No template found for {subtype} in {className}.");
    }
}
