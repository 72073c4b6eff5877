using VelsaNia.Engine.FileSystems;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Random-access reads from a Windows device path, such as a volume shadow copy (\\.\HarddiskVolumeShadowCopyN\).
/// Every read is widened to whole sectors; the device is opened through WindowsRawDevice.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsDeviceReader : IRandomAccessReader
{
    private readonly SafeFileHandle _handle;
    private readonly int _sectorSize;

    public WindowsDeviceReader(string devicePath, int sectorSize = 4096)
    {
        // Any positive size is accepted; every offset is rounded down to a multiple of it.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sectorSize);

        _handle = WindowsRawDevice.Open(devicePath);
        _sectorSize = sectorSize;
    }

    /// <summary>The size of the device is not known here.</summary>
    public long Length => 0;

    public void ReadExact(long offset, Span<byte> buffer)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        if (buffer.Length == 0)
            return;

        // With 4096-byte sectors, offset 5000 and 100 bytes: alignedOffset 4096, lead 904, 1004
        // bytes rounded up to 4096.
        var alignedOffset = offset / _sectorSize * _sectorSize;
        var lead = (int)(offset - alignedOffset);
        // Offset 4000 and 200 bytes cross a sector boundary: lead 4000, 4200 bytes rounded up to
        // 8192, two sectors.
        var alignedLength = AlignUp(lead + buffer.Length, _sectorSize);

        var buffered = new byte[alignedLength];

        // A read that returns less than was asked for is an error.
        var read = WindowsRawDevice.Read(_handle, alignedOffset, buffered);

        // The reported count covers only bytes of the requested range and is never below zero.
        if (read < lead + buffer.Length)
            throw new IOException(Strings.ErrorDeviceShortRead(offset, Math.Max(0, read - lead), buffer.Length));

        buffered.AsSpan(lead, buffer.Length).CopyTo(buffer);
    }

    public void Dispose() => _handle.Dispose();

    private static int AlignUp(int value, int alignment)
        => (value + alignment - 1) / alignment * alignment;
}
