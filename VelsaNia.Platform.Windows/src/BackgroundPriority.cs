using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Background processing mode for a scheduled run: lower CPU, disk and memory priority for the
/// whole process, so a backup does not get in the way of whoever is using the machine.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class BackgroundPriority
{
    private const uint ProcessModeBackgroundBegin = 0x0010_0000;
    private const uint ProcessModeBackgroundEnd = 0x0020_0000;

    /// <summary>Enters background mode; disposing leaves it.</summary>
    public static IDisposable Enter()
    {
        if (!SetPriorityClass(GetCurrentProcess(), ProcessModeBackgroundBegin))
            throw new Win32Exception();
        return new Lane();
    }

    private sealed class Lane : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _ = SetPriorityClass(GetCurrentProcess(), ProcessModeBackgroundEnd);
        }
    }

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetPriorityClass(nint process, uint priorityClass);
}
