using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.Resources;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Raw read access to a Windows disk or volume device: the device is opened
/// with read and write sharing, reads are positional, and the length is
/// queried via IOCTL_DISK_GET_LENGTH_INFO and never cached.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsRawDevice
{
    /// <summary>
    /// Opens a device for reading. Share read+write, so the disk stays usable while
    /// it is read.
    /// </summary>
    public static SafeFileHandle Open(string devicePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);

        // A trailing backslash, as in \\.\C:\, would open the volume's root directory instead of
        // the device.
        string path = devicePath.TrimEnd('\\');

        // Read-only access with read and write sharing. The device is not locked, so data can
        // change under the reader.
        SafeFileHandle handle = DiskIoctl.CreateFile(
            path,
            DiskIoctl.GenericRead,
            DiskIoctl.FileShareRead | DiskIoctl.FileShareWrite,
            0,
            DiskIoctl.OpenExisting,
            0,
            0);

        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();

            throw new IOException(
                error == DiskIoctl.ErrorAccessDenied
                    ? Strings.ErrorDeviceAccessDenied(path)
                    : Strings.ErrorDeviceOpenFailed(path, error),
                Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        }

        return handle;
    }

    /// <summary>
    /// Reads into <paramref name="buffer"/> at <paramref name="offset"/> from an open device.
    /// <c>RandomAccess.Read</c> is positional and does not move a shared file
    /// position, so no lock is needed.
    /// </summary>
    public static int Read(SafeFileHandle handle, long offset, Span<byte> buffer)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // Negative offsets throw. The returned count may be smaller than the buffer, for example
        // at the end of the device.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        return RandomAccess.Read(handle, buffer, offset);
    }


    /// <summary>Opens, reads and closes — one read per call. For callers that read once.</summary>
    public static int ReadOnce(string devicePath, long offset, Span<byte> buffer)
    {
        using SafeFileHandle handle = Open(devicePath);
        // Each call opens and closes its own handle. Repeated reads should use Open and Read
        // instead.
        return Read(handle, offset, buffer);
    }


    /// <summary>Total size of a device in bytes, or 0 when the length cannot be queried.</summary>
    public static long QueryLength(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);

        // GET_LENGTH_INFO returns one 64-bit little-endian length.
        Span<byte> buffer = stackalloc byte[8];
        byte input = 0;

        if (!DiskIoctl.DeviceIoControl(
                handle, DiskIoctl.GetLengthInfo, ref input, 0,
                ref buffer[0], (uint)buffer.Length, out _, 0))
        {
            // 0 means both failure and an empty device. Callers that need a positive length must
            // check for it.
            return 0;
        }

        return BinaryPrimitives.ReadInt64LittleEndian(buffer);
    }


    public static long QueryLength(string devicePath)
    {
        using SafeFileHandle handle = Open(devicePath);
        return QueryLength(handle);
    }
}
