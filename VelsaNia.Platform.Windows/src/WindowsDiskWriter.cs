using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

/// <summary>Write access to a real Windows disk or partition, for formatting it.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDiskWriter : IRandomAccessWriter
{
    private readonly SafeFileHandle _handle;
    private readonly VolumeLocks _locks;
    private readonly int _sectorSize;

    /// <param name="devicePath">A device path such as <c>\\.\E:</c> or <c>\\.\F:</c>.</param>
    /// <param name="volumesOnDisk"><b>Every</b> volume on that disk, not just the one being written:
    /// locking the others away depends on these identities.</param>
    public WindowsDiskWriter(string devicePath, IReadOnlyList<VolumeInfo> volumesOnDisk)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
        ArgumentNullException.ThrowIfNull(volumesOnDisk);

        // The locks are taken before the device is opened. If the open or a query throws, the
        // catch releases them, because Dispose never runs on a failed constructor.
        _locks = new VolumeLocks(volumesOnDisk);
        try
        {
            _handle = Open(devicePath);
            _sectorSize = QuerySectorSize();
            // A Length of 0 is treated as unknown, and the end-of-device checks below are skipped.
            Length = WindowsRawDevice.QueryLength(_handle);
        }
        catch
        {
            _locks.Dispose();
            throw;
        }
    }

    public long Length { get; }

    public int SectorSize => _sectorSize;

    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        if (data.Length == 0)
        {
            return;
        }

        if (Length > 0 && offset + data.Length > Length)
        {
            throw new IOException(Strings.ErrorVolumeWritePastEnd(data.Length, offset, Length));
        }

        // Raw device I/O requires both the offset and the length to be multiples
        // of the sector size, so an unaligned write becomes a read-modify-write
        // of the sectors it touches.
        if (offset % _sectorSize == 0 && data.Length % _sectorSize == 0)
        {
            RandomAccess.Write(_handle, data, offset);
            return;
        }

        WriteUnaligned(offset, data);
    }

    private void WriteUnaligned(long offset, ReadOnlySpan<byte> data)
    {
        // With 512-byte sectors, offset 1000 and 100 bytes: start 512, paddedStart 488, length
        // AlignUp(588, 512) = 1024. Bytes 488–587 of that block are patched.
        var start = (offset / _sectorSize) * _sectorSize;
        var paddedStart = (int)(offset - start);
        var length = AlignUp(paddedStart + data.Length, _sectorSize);
        // Clips the read so it stays within the device.
        if (Length > 0 && start + length > Length)
        {
            length = (int)(Length - start);
        }

        var buffer = new byte[length];
        var read = RandomAccess.Read(_handle, buffer, start);
        // Throws rather than writing back buffer bytes that were never read from the device.
        if (read < paddedStart + data.Length)
        {
            throw new IOException(Strings.ErrorVolumeShortRead(start, read, length));
        }

        data.CopyTo(buffer.AsSpan(paddedStart));
        RandomAccess.Write(_handle, buffer, start);
    }

    public void Flush() => Kernel32.FlushFileBuffers(_handle);

    private static SafeFileHandle Open(string devicePath)
    {
        var path = devicePath.TrimEnd('\\');
        var handle = DiskIoctl.CreateFile(
            path,
            // GENERIC_READ is included because raw device I/O must be sector
            // aligned, so an unaligned write has to be read, patched and
            // written back.
            DiskIoctl.GenericRead | DiskIoctl.GenericWrite,
            DiskIoctl.FileShareRead | DiskIoctl.FileShareWrite,
            0,
            DiskIoctl.OpenExisting,
            DiskIoctl.FileFlagWriteThrough,
            0);

        if (!handle.IsInvalid)
        {
            return handle;
        }

        // The error is read before Dispose so no later call can overwrite it.
        var error = Marshal.GetLastWin32Error();
        handle.Dispose();

        throw new IOException(error == DiskIoctl.ErrorAccessDenied
            ? Strings.ErrorVolumeWriteDenied(path)
            : Strings.ErrorVolumeOpenFailed(path, error));
    }

    private int QuerySectorSize()
    {
        var buffer = new byte[32];
        byte none = 0;
        if (!DiskIoctl.DeviceIoControl(
            _handle, DiskIoctl.GetDriveGeometryEx,
            ref none, 0,
            ref buffer[0], (uint)buffer.Length,
            out _, 0))
        {
            // 512 is the fallback when the query fails or reports 0, so the alignment arithmetic
            // never divides by zero.
            return 512;
        }

        var sectorSize = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(20));
        return sectorSize > 0 ? sectorSize : 512;
    }

    /// <summary>
    /// Rounds up to the next multiple: AlignUp(588, 512) = 1024, and AlignUp(512, 512) = 512.
    /// </summary>
    private static int AlignUp(int value, int alignment) =>
        ((value + alignment - 1) / alignment) * alignment;

    public void Dispose()
    {
        // The device handle is closed before the locks are released, so the volumes stay locked
        // while it is open.
        _handle.Dispose();
        _locks.Dispose();
    }
}
