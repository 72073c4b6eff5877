using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace VelsaNia.Platform.Windows.Native;

/// <summary>kernel32.dll: volume enumeration, volume facts, flushing, and the volume FSCTL codes.</summary>
[SupportedOSPlatform("windows")]
internal static partial class Kernel32
{
    private const string Dll = "kernel32.dll";

    /// <summary>INVALID_HANDLE_VALUE, as FindFirstVolume returns it on failure.</summary>
    internal const nint InvalidHandleValue = -1;

    /// <summary>ERROR_NOT_READY: a removable drive with no medium in it.</summary>
    internal const int ErrorNotReady = 21;

    /// <summary>FILE_READ_ONLY_VOLUME in the file system flags of GetVolumeInformation.</summary>
    internal const uint FileReadOnlyVolume = 0x0008_0000;

    /// <summary>FSCTL_LOCK_VOLUME.</summary>
    internal const uint FsctlLockVolume = 0x0009_0018;

    /// <summary>FSCTL_UNLOCK_VOLUME.</summary>
    internal const uint FsctlUnlockVolume = 0x0009_001C;

    /// <summary>FSCTL_DISMOUNT_VOLUME.</summary>
    internal const uint FsctlDismountVolume = 0x0009_0020;

    [LibraryImport(Dll, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool SetThreadErrorMode(uint newMode, out uint oldMode);

    [LibraryImport(Dll, EntryPoint = "FindFirstVolumeW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial nint FindFirstVolume(ref char volumeName, uint bufferLength);

    [LibraryImport(Dll, EntryPoint = "FindNextVolumeW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FindNextVolume(nint findVolume, ref char volumeName, uint bufferLength);

    [LibraryImport(Dll, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FindVolumeClose(nint findVolume);

    /// <summary>One of the DRIVE_* codes: 2 removable, 3 fixed, 4 remote, 5 CD-ROM, 6 RAM disk.</summary>
    [LibraryImport(Dll, EntryPoint = "GetDriveTypeW", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint GetDriveType(string rootPathName);

    [LibraryImport(Dll, EntryPoint = "GetVolumeInformationW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetVolumeInformation(
        string rootPathName,
        ref char volumeNameBuffer, uint volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        ref char fileSystemNameBuffer, uint fileSystemNameSize);

    [LibraryImport(Dll, EntryPoint = "GetDiskFreeSpaceExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetDiskFreeSpaceEx(
        string directoryName, out ulong freeBytesAvailableToCaller, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

    [LibraryImport(Dll, EntryPoint = "GetDiskFreeSpaceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetDiskFreeSpace(
        string rootPathName, out uint sectorsPerCluster, out uint bytesPerSector, out uint numberOfFreeClusters, out uint totalNumberOfClusters);

    /// <summary>
    /// Fills the buffer with the volume's mount points as a NUL-separated list closed by an empty
    /// string; when the buffer is too small, <paramref name="returnLength"/> says how many chars it needs.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "GetVolumePathNamesForVolumeNameW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetVolumePathNamesForVolumeName(
        string volumeName, ref char volumePathNames, uint bufferLength, out uint returnLength);

    [LibraryImport(Dll, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FlushFileBuffers(SafeFileHandle file);
}
