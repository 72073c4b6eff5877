/*
 * Declares virtdisk.dll entry points to open a disk image, attach it read-only, detach it and read
 * the physical path of the attached disk. VirtualStorageType pairs a device type such as
 * DeviceVhdx with a vendor GUID. The handle OpenVirtualDisk returns is the one that attach, detach
 * and path queries act on, so it has to stay open across those calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace VelsaNia.Platform.Windows.Native;

/// <summary>virtdisk.dll打开、挂载与卸载磁盘映像。</summary>
[SupportedOSPlatform("windows")]
internal static partial class VirtDisk
{
    private const string Dll = "virtdisk.dll";
    internal const uint DeviceVhdx = 3;
    /// <summary>
    /// The access bits combine with OR, e.g. AccessAttachReadOnly | AccessGetInfo = 0x0009_0000.
    /// </summary>
    internal const uint AccessAttachReadOnly = 0x0001_0000;
    internal const uint AccessDetach = 0x0004_0000;
    internal const uint AccessGetInfo = 0x0008_0000;
    internal const int Version1 = 1;
    internal const uint DefaultDepth = 1;
    internal const uint AttachReadOnly = 1;

    internal static readonly Guid VendorMicrosoft = new("EC984AEC-A0F9-47E9-901F-71415A66345B");

    [StructLayout(LayoutKind.Sequential)]
    internal struct VirtualStorageType
    {
        public uint DeviceId;
        public Guid VendorId;
    }

    /// <summary>绑定所用虚拟磁盘版本的布局。</summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    internal struct OpenParameters
    {
        /// <summary>
        /// Only Version and RwDepth are named; the explicit size of 48 bytes carries the rest of
        /// the native layout, which goes out as zeros when the struct starts from default values.
        /// </summary>
        [FieldOffset(0)] public int Version;
        [FieldOffset(4)] public uint RwDepth;
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct AttachParameters
    {
        /// <summary>
        /// Only Version is set; the remaining bytes up to 24 stay zero.
        /// </summary>
        [FieldOffset(0)] public int Version;
    }

    /// <summary>
    /// Returns a Win32 error code instead of throwing, with 0 meaning success, so callers must
    /// check the result.
    /// </summary>
    [LibraryImport(Dll, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int OpenVirtualDisk(
        ref VirtualStorageType virtualStorageType,
        string path,
        uint virtualDiskAccessMask,
        uint flags,
        ref OpenParameters parameters,
        out SafeFileHandle handle);

    /// <summary>
    /// A zero security descriptor takes the default, and a zero overlapped pointer makes the call
    /// complete synchronously.
    /// </summary>
    [LibraryImport(Dll)]
    internal static partial int AttachVirtualDisk(
        SafeFileHandle virtualDiskHandle,
        nint securityDescriptor,
        uint flags,
        uint providerSpecificFlags,
        ref AttachParameters parameters,
        nint overlapped);

    [LibraryImport(Dll)]
    internal static partial int DetachVirtualDisk(SafeFileHandle virtualDiskHandle, uint flags, uint providerSpecificFlags);

    /// <summary>
    /// Takes a raw handle rather than a SafeFileHandle, so the caller must keep the owning handle
    /// alive for the call; pathSize is both the buffer size passed in and the size written back.
    /// </summary>
    [DllImport(Dll)]
    internal static extern unsafe int GetVirtualDiskPhysicalPath(nint virtualDiskHandle, uint* pathSize, char* path);
}
