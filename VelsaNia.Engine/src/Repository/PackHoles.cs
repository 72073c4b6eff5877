using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Holes in pack files: the bytes a file really takes on the disk, whether the disk gives back a
/// range in the middle of a file, and punching such a range out. Linux through statx and
/// fallocate, Windows through GetCompressedFileSizeW and FSCTL_SET_SPARSE / FSCTL_SET_ZERO_DATA.
/// </summary>
public static partial class PackHoles
{
    /// <summary>Length of the probe file; the largest unit tried, [2u, 3u), ends at 3 MiB.</summary>
    private const int ProbeLength = 4 * 1024 * 1024;
    private const long SmallestUnit = 512;
    private const long LargestUnit = 1024 * 1024;

    private const int AtFdCwd = -100;
    private const uint StatxBlocks = 0x400;
    private const int FallocFlKeepSize = 0x01;
    private const int FallocFlPunchHole = 0x02;
    private const uint FsctlSetSparse = 0x000900C4;
    private const uint FsctlSetZeroData = 0x000980C8;

    /// <summary>
    /// Bytes the file takes on the disk: a sparse file's holes are not counted. Elsewhere than on
    /// Linux and Windows, the file's length.
    /// </summary>
    public static long Allocated(string path)
    {
        if (OperatingSystem.IsLinux())
        {
            if (Statx(AtFdCwd, path, 0, StatxBlocks, out var status) != 0)
                throw Failure(path);
            // stx_blocks counts 512-byte units, whatever the file system's block size.
            return (long)status.Blocks * 512;
        }

        if (OperatingSystem.IsWindows())
        {
            var low = GetCompressedFileSize(path, out var high);
            if (low == uint.MaxValue && Marshal.GetLastPInvokeError() != 0)
                throw Failure(path);
            return ((long)high << 32) | low;
        }

        return new FileInfo(path).Length;
    }

    /// <summary>
    /// Measures, with a file of its own in <paramref name="directory"/>, the smallest aligned run
    /// the disk gives back when a hole is punched into it: <c>null</c> when that could not be
    /// found out, 0 when the disk gives nothing back, otherwise the hole unit in bytes.
    /// </summary>
    public static long? Probe(string directory)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows())
            return null;

        var path = Path.Combine(directory, $"holes-{Guid.NewGuid():N}.probe");
        try
        {
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete);
            // Random bytes, so a compressing file system cannot shrink the probe on its own.
            var data = new byte[ProbeLength];
            Random.Shared.NextBytes(data);
            file.Write(data);
            file.Flush(true);

            // The runs [2u, 3u) for u = 512 B, 1 KiB, ... 1 MiB do not overlap, and each is
            // aligned to its own u: the first one given back whole is the unit.
            for (var unit = SmallestUnit; unit <= LargestUnit; unit *= 2)
            {
                var before = Allocated(path);
                try
                {
                    Punch(file.SafeFileHandle, 2 * unit, 3 * unit);
                }
                catch (IOException)
                {
                    return 0;
                }

                if (before - Allocated(path) >= unit)
                    return unit;
            }

            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            try { File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Gives the bytes from <paramref name="from"/> to <paramref name="to"/> back to the disk; they
    /// read as zeros afterwards and the file keeps its length. Throws <see cref="IOException"/>
    /// when the disk refuses.
    /// </summary>
    public static void Punch(SafeFileHandle handle, long from, long to)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (to <= from)
            return;

        if (OperatingSystem.IsLinux())
        {
            if (Fallocate(handle, FallocFlPunchHole | FallocFlKeepSize, from, to - from) != 0)
                throw Failure(null);
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            unsafe
            {
                // Only a sparse file lets zeroed ranges go; marking it again changes nothing.
                if (!DeviceIoControl(handle, FsctlSetSparse, null, 0, null, 0, out _, null))
                    throw Failure(null);
                var zero = new ZeroDataInformation { FileOffset = from, BeyondFinalZero = to };
                if (!DeviceIoControl(handle, FsctlSetZeroData, &zero, sizeof(ZeroDataInformation), null, 0, out _, null))
                    throw Failure(null);
            }
            return;
        }

        throw new PlatformNotSupportedException();
    }

    private static IOException Failure(string? path)
    {
        var message = Marshal.GetLastPInvokeErrorMessage();
        return new IOException(path is null ? message : $"{path}: {message}");
    }

    /// <summary>struct statx: 256 bytes, stx_blocks at offset 48 on every architecture.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct StatxBuffer
    {
        [FieldOffset(48)] public ulong Blocks;
    }

    /// <summary>FILE_ZERO_DATA_INFORMATION.</summary>
    private struct ZeroDataInformation
    {
        public long FileOffset;
        public long BeyondFinalZero;
    }

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int Statx(int dirfd, string path, int flags, uint mask, out StatxBuffer buffer);

    // The descriptor goes as the handle's value, which the C int argument takes as it is.
    [LibraryImport("libc", EntryPoint = "fallocate", SetLastError = true)]
    private static partial int Fallocate(SafeFileHandle fd, int mode, long offset, long length);

    [LibraryImport("kernel32.dll", EntryPoint = "GetCompressedFileSizeW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint GetCompressedFileSize(string path, out uint high);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(SafeFileHandle device, uint code, void* input, int inputSize,
        void* output, int outputSize, out int returned, void* overlapped);
}
