using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Resources;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Writes a volume after locking it with FSCTL_LOCK_VOLUME and dismounting it with
/// FSCTL_DISMOUNT_VOLUME, reading the sector size via IOCTL_DISK_GET_DRIVE_GEOMETRY_EX.
/// Writing a mounted volume would corrupt it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsVolumeWriter : IRandomAccessWriter, IDisposable
{
    /// <summary>
    /// Opened with write-through and held for the writer's lifetime. The volume lock is taken
    /// through this handle.
    /// </summary>
    private readonly SafeFileHandle _handle;
    private readonly int _sectorSize;
    /// <summary>
    /// Set as soon as the lock succeeds, so a later dismount failure still unlocks in Release.
    /// </summary>
    private bool _locked;

    public WindowsVolumeWriter(string devicePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);

        // Opened outside the try: if Open throws, there is no handle to release.
        _handle = Open(devicePath);

        try
        {
            // Exclusive access — writes to a mounted volume
            // risk silent corruption, so the volume is locked and dismounted first.
            Lock(devicePath);

            // Sector size and length are read after the dismount and stay fixed for the writer's
            // lifetime.
            _sectorSize = QuerySectorSize();
            Length = QueryLength();
        }
        catch
        {
            // Unlock first, then close. Release does nothing if the lock was never taken.
            Release();
            _handle.Dispose();
            throw;
        }
    }


    public long Length { get; }
    public int SectorSize => _sectorSize;


    /// <summary>
    /// Writes exactly, padding unaligned regions with a read-modify-write. Windows requires
    /// sector-aligned I/O on devices.
    /// </summary>
    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        if (data.Length == 0)
        {
            return;
        }

        // A write ending exactly at Length is allowed. One byte beyond throws before anything is
        // written.
        if (offset + data.Length > Length)
        {
            throw new IOException(Strings.ErrorVolumeWritePastEnd(data.Length, offset, Length));
        }

        if (offset % _sectorSize == 0 && data.Length % _sectorSize == 0)
        {
            // RandomAccess, not Stream: positional and thread-safe, no
            // locked stream wrapping the handle.
            RandomAccess.Write(_handle, data, offset);
            return;
        }

        WriteUnaligned(offset, data);
    }


    private void WriteUnaligned(long offset, ReadOnlySpan<byte> data)
    {
        // Example with 512-byte sectors, offset 1000 and 100 bytes: alignedStart 512, localOffset
        // 488, padded = AlignUp(588, 512) = 1024. Bytes 512..1535 are read, patched and rewritten.
        long alignedStart = offset / _sectorSize * _sectorSize;
        int localOffset = (int)(offset - alignedStart);
        int padded = AlignUp(localOffset + data.Length, _sectorSize);

        // Near the end of the volume, the block is cut to the remaining bytes, so it may not be a
        // whole number of sectors.
        if (alignedStart + padded > Length)
        {
            padded = (int)(Length - alignedStart);
        }

        byte[] sector = new byte[padded];

        int read = RandomAccess.Read(_handle, sector, alignedStart);

        // The read must reach at least the end of the new data. Bytes around the data are written
        // back as read.
        if (read < localOffset + data.Length)
        {
            throw new IOException(Strings.ErrorVolumeShortRead(alignedStart, read, padded));
        }

        data.CopyTo(sector.AsSpan(localOffset));

        RandomAccess.Write(_handle, sector, alignedStart);
    }


    public void Flush() => Kernel32.FlushFileBuffers(_handle);


    private static SafeFileHandle Open(string devicePath)
    {
        // The trailing backslash left over from "\\.\X:\" would open the volume
        // root directory instead of the device.
        string path = devicePath.TrimEnd('\\');

        SafeFileHandle handle = DiskIoctl.CreateFile(
            path,
            DiskIoctl.GenericRead | DiskIoctl.GenericWrite,
            DiskIoctl.FileShareRead | DiskIoctl.FileShareWrite,
            0,
            DiskIoctl.OpenExisting,
            // FILE_FLAG_WRITE_THROUGH: a write completes only once it has reached the device.
            DiskIoctl.FileFlagWriteThrough,
            0);

        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();

            throw new IOException(
                error == DiskIoctl.ErrorAccessDenied
                    ? Strings.ErrorVolumeWriteDenied(path)
                    : Strings.ErrorVolumeOpenFailed(path, error));
        }

        return handle;
    }


    private void Lock(string devicePath)
    {
        // The lock is taken before the dismount. Failure of either aborts construction.
        if (!Control(Kernel32.FsctlLockVolume))
        {
            throw new IOException(Strings.ErrorVolumeLockFailed(devicePath));
        }

        _locked = true;

        if (!Control(Kernel32.FsctlDismountVolume))
        {
            throw new IOException(Strings.ErrorVolumeDismountFailed(devicePath));
        }

        // FSCTL_ALLOW_EXTENDED_DASD_IO lets writes reach sectors beyond the file system's
        // end; best-effort.
        _ = Control(0x0009_0083u);
    }


    private long QueryLength()
    {
        long length = WindowsRawDevice.QueryLength(_handle);

        if (length <= 0)
        {
            throw new IOException(Strings.ErrorVolumeLengthUnknown);
        }

        return length;
    }


    private int QuerySectorSize()
    {
        // DISK_GEOMETRY_EX: the 24-byte DISK_GEOMETRY, then the disk size. BytesPerSector
        // sits after Cylinders (8), MediaType, TracksPerCylinder and SectorsPerTrack (4 each).
        const uint getDriveGeometryEx = 0x0007_00A0;

        Span<byte> buffer = stackalloc byte[32];

        if (!Control(getDriveGeometryEx, buffer))
        {
            // If the geometry query fails, or reports a size that is zero or negative, 512-byte
            // sectors are assumed.
            return 512;
        }

        int bytesPerSector = BinaryPrimitives.ReadInt32LittleEndian(buffer[20..]);

        return bytesPerSector > 0 ? bytesPerSector : 512;
    }


    private bool Control(uint code)
        => Control(code, Span<byte>.Empty);


    private void Release()
    {
        if (!_locked)
        {
            return;
        }

        Control(Kernel32.FsctlUnlockVolume);
        _locked = false;
    }


    /// <summary>
    /// Rounds up to a multiple: AlignUp(588, 512) = 1024, and AlignUp(512, 512) = 512.
    /// </summary>
    private static int AlignUp(int value, int alignment)
        => (value + alignment - 1) / alignment * alignment;


    public void Dispose()
    {
        // Unlocking goes through the handle, so it must come before disposal.
        Release();
        _handle.Dispose();
    }
}
