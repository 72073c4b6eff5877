using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// What a backup run asks of the machine's power: to stay awake while it works, and to shut down
/// or sleep when it is done, if the person chose that.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class PowerActions
{
    private const uint EsContinuous = 0x8000_0000;
    private const uint EsSystemRequired = 0x0000_0001;

    // SHUTDOWN_POWEROFF | SHUTDOWN_FORCE_OTHERS: off, without waiting on other sessions' programs.
    private const uint ShutdownPowerOff = 0x0000_0008;
    private const uint ShutdownForceOthers = 0x0000_0001;

    // SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_MINOR_OTHER | SHTDN_REASON_FLAG_PLANNED
    private const uint ReasonPlannedOther = 0x8000_0000;

    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x0000_0002;

    /// <summary>
    /// Keeps the machine from falling asleep on its own until disposed, on the thread that asked
    /// (the request belongs to that thread). The screen may still turn off.
    /// </summary>
    public static IDisposable KeepAwake()
    {
        if (SetThreadExecutionState(EsContinuous | EsSystemRequired) == 0)
            throw new Win32Exception();
        return new Awake();
    }

    /// <summary>Switches the machine off now.</summary>
    public static void Shutdown()
    {
        EnableShutdownPrivilege();
        int error = InitiateShutdown(null, null, 0, ShutdownPowerOff | ShutdownForceOthers, ReasonPlannedOther);
        if (error != 0)
            throw new Win32Exception(error);
    }

    /// <summary>Puts the machine to sleep now (not hibernation).</summary>
    public static void Sleep()
    {
        EnableShutdownPrivilege();
        if (!SetSuspendState(false, false, false))
            throw new Win32Exception();
    }

    /// <summary>Both need SeShutdownPrivilege, which an account holds but does not have switched on.</summary>
    private static void EnableShutdownPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out nint token))
            throw new Win32Exception();

        try
        {
            if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out long luid))
                throw new Win32Exception();

            var privileges = new TokenPrivileges { Count = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            if (!AdjustTokenPrivileges(token, false, ref privileges, 0, 0, 0) || Marshal.GetLastWin32Error() != 0)
                throw new Win32Exception();
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private sealed class Awake : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _ = SetThreadExecutionState(EsContinuous);
        }
    }

    /// <summary>TOKEN_PRIVILEGES with its one LUID_AND_ATTRIBUTES.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [LibraryImport("kernel32.dll")]
    private static partial uint SetThreadExecutionState(uint flags);

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    [LibraryImport("advapi32.dll", EntryPoint = "InitiateShutdownW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int InitiateShutdown(string? machineName, string? message, uint gracePeriod, uint flags, uint reason);

    [LibraryImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool SetSuspendState(
        [MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool force,
        [MarshalAs(UnmanagedType.U1)] bool wakeupEventsDisabled);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    [LibraryImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AdjustTokenPrivileges(
        nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll, ref TokenPrivileges newState,
        uint bufferLength, nint previousState, nint returnLength);
}
