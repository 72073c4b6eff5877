using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace VelsaNia.Platform.Windows.Native;

/// <summary>
/// Opening disk and volume devices and talking to them through DeviceIoControl: the access and
/// share flags, the IOCTL codes and the sizes of the structures they exchange.
/// </summary>
/// <remarks>The numbers hold on any system, so structures can be laid out anywhere; only the calls are Windows'.</remarks>
internal static partial class DiskIoctl
{
    private const string Dll = "kernel32.dll";

    internal const uint GenericRead = 0x8000_0000;
    internal const uint GenericWrite = 0x4000_0000;

    /// <summary>No read or write access: enough for IOCTLs that only ask about the device.</summary>
    internal const uint IoctlOnlyAccess = 0;

    internal const uint FileShareRead = 1;
    internal const uint FileShareWrite = 2;
    internal const uint OpenExisting = 3;

    /// <summary>FILE_FLAG_WRITE_THROUGH.</summary>
    internal const uint FileFlagWriteThrough = 0x8000_0000;

    /// <summary>ERROR_ACCESS_DENIED.</summary>
    internal const int ErrorAccessDenied = 5;

    /// <summary>IOCTL_DISK_GET_LENGTH_INFO: one 64-bit length.</summary>
    internal const uint GetLengthInfo = 0x0007_405C;

    /// <summary>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX: DISK_GEOMETRY (24 bytes) followed by the disk size.</summary>
    internal const uint GetDriveGeometryEx = 0x0007_00A0;

    /// <summary>IOCTL_DISK_GET_DRIVE_LAYOUT_EX: DRIVE_LAYOUT_INFORMATION_EX.</summary>
    internal const uint GetDriveLayoutEx = 0x0007_0050;

    /// <summary>IOCTL_DISK_SET_DRIVE_LAYOUT_EX: DRIVE_LAYOUT_INFORMATION_EX.</summary>
    internal const uint SetDriveLayoutEx = 0x0007_C054;

    /// <summary>IOCTL_DISK_CREATE_DISK: CREATE_DISK.</summary>
    internal const uint CreateDisk = 0x0007_C058;

    /// <summary>IOCTL_DISK_DELETE_DRIVE_LAYOUT: removes the partition table's signatures from the disk.</summary>
    internal const uint DeleteDriveLayout = 0x0007_C100;

    /// <summary>IOCTL_DISK_UPDATE_PROPERTIES: has the partition manager read the table again.</summary>
    internal const uint UpdateProperties = 0x0007_0140;

    /// <summary>IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS: VOLUME_DISK_EXTENTS.</summary>
    internal const uint GetVolumeDiskExtents = 0x0056_0000;

    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY: STORAGE_PROPERTY_QUERY in, STORAGE_DEVICE_DESCRIPTOR out.</summary>
    internal const uint QueryProperty = 0x002D_1400;

    /// <summary>DISK_EXTENT: DiskNumber (4, padded to 8), StartingOffset (8), ExtentLength (8).</summary>
    internal const int ExtentSize = 24;

    /// <summary>PARTITION_INFORMATION_EX: 32 bytes of common fields and the 112-byte MBR/GPT union.</summary>
    internal const int PartitionInformationExSize = 144;

    /// <summary>DRIVE_LAYOUT_INFORMATION_EX up to its first partition entry: style, count and the 40-byte MBR/GPT union.</summary>
    internal const int DriveLayoutHeaderSize = 48;

    /// <summary>CREATE_DISK: the style and the 20-byte MBR/GPT union.</summary>
    internal const int CreateDiskSize = 24;

    /// <summary>PARTITION_STYLE_MBR, PARTITION_STYLE_GPT and PARTITION_STYLE_RAW.</summary>
    internal const int PartitionStyleMbr = 0;
    internal const int PartitionStyleGpt = 1;
    internal const int PartitionStyleRaw = 2;

    [SupportedOSPlatform("windows")]
    [LibraryImport(Dll, EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        nint securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        nint templateFile);

    [SupportedOSPlatform("windows")]
    [LibraryImport(Dll, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DeviceIoControl(
        SafeFileHandle device,
        uint ioControlCode,
        ref byte inBuffer,
        uint inBufferSize,
        ref byte outBuffer,
        uint outBufferSize,
        out uint bytesReturned,
        nint overlapped);
}
