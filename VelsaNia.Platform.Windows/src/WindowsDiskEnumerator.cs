/*
 * Builds descriptions of physical disks and of volume extents by sending device-control requests
 * to Windows device handles and parsing the returned byte buffers at fixed little-endian offsets.
 * EnumerateDisks probes numbered physical drives, and for each drive that opens, TryReadDisk
 * merges geometry, device-descriptor and drive-layout queries into one DiskInfo. Every query goes
 * through OpenDevice and Control. A failed query yields default values rather than dropping the
 * disk. GetVolumeExtents opens a volume instead and maps it back to disk numbers and byte ranges,
 * and each handle is disposed by the method that opened it.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

/// <summary>Enumerates physical disks via IOCTL_DISK_GET_DRIVE_LAYOUT_EX.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsDiskEnumerator
{
    /// <summary>
    /// Disk numbers 0 through 63 are tried, so a disk numbered 64 or higher is never reported.
    /// </summary>
    private const int MaxDiskNumber = 64;

    public static List<DiskInfo> EnumerateDisks()
    {
        var disks = new List<DiskInfo>();
        // A number that fails to open does not end the scan, so gaps in the numbering are skipped
        // rather than stopping enumeration.
        for (var number = 0; number < MaxDiskNumber; number++)
        {
            var disk = TryReadDisk(number);
            if (disk is not null)
            {
                disks.Add(disk);
            }
        }

        return disks;
    }

    public static List<VolumeDiskExtent> GetVolumeExtents(string volumeId)
    {
        // With a trailing backslash the path would name the volume's root directory rather than
        // the volume device, so it is stripped before opening.
        using var handle = OpenDevice(volumeId.TrimEnd('\\'));
        if (handle is null)
        {
            return [];
        }

        // The buffer is an 8-byte header whose first four bytes hold the extent count, followed by
        // room for 32 extents. If the call fails, for example because the extents don't fit, an
        // empty list is returned.
        var buffer = new byte[8 + (32 * DiskIoctl.ExtentSize)];
        if (!Control(handle, DiskIoctl.GetVolumeDiskExtents, buffer))
        {
            return [];
        }

        // The count comes from the device, but the bounds check below stops reading at the 32
        // entries the buffer can hold.
        var count = BinaryPrimitives.ReadInt32LittleEndian(buffer);
        var extents = new List<VolumeDiskExtent>(count);
        for (var i = 0; i < count; i++)
        {
            var offset = 8 + (i * DiskIoctl.ExtentSize);
            if (offset + DiskIoctl.ExtentSize > buffer.Length)
            {
                break;
            }

            // Each extent entry holds the disk number at +0, the starting byte offset at +8 and
            // the length in bytes at +16.
            var extent = new VolumeDiskExtent(
                BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset)),
                BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(offset + 8)),
                BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(offset + 16)));
            if (extent.CoversRealSpace)
            {
                extents.Add(extent);
            }
        }

        return extents;
    }

    private static DiskInfo? TryReadDisk(int number)
    {
        using var handle = OpenDevice($"\\\\.\\PHYSICALDRIVE{number}");
        if (handle is null)
        {
            return null;
        }

        // The three queries fail independently: a disk whose layout can't be read is still
        // returned, with Unknown style and no partitions.
        var (size, sectorSize) = ReadGeometry(handle);
        var (model, serial, busType, removable) = ReadDeviceDescriptor(handle);
        var (style, diskId, partitions) = ReadLayout(handle);

        return new DiskInfo(number, model, serial, busType, size, sectorSize, style, diskId, partitions, removable);
    }

    private static (long Size, int SectorSize) ReadGeometry(SafeFileHandle handle)
    {
        // The geometry result holds BytesPerSector at offset 20 and the total disk size in bytes
        // at offset 24, so 32 bytes is exactly enough.
        var buffer = new byte[32];
        if (!Control(handle, DiskIoctl.GetDriveGeometryEx, buffer))
        {
            return (0, 0);
        }

        return (
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(24)),
            BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(20)));
    }

    private static (string? Model, string? Serial, StorageBusType Bus, bool Removable) ReadDeviceDescriptor(
        SafeFileHandle handle)
    {
        // The property query asks for property 0 with query type 0 (the standard device
        // descriptor); the remaining four bytes stay zero.
        var input = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(input, 0);
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(4), 0);

        var buffer = new byte[1024];
        if (!Control(handle, DiskIoctl.QueryProperty, buffer, input))
        {
            return (null, null, StorageBusType.Unknown, false);
        }

        // In the descriptor, the removable flag is byte 10 and the bus type sits at 28. Vendor,
        // product and serial are stored as offsets into this same buffer, where an offset of 0
        // means the string is absent.
        var removable = buffer[10] != 0;
        var bus = MapBusType(BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(28)));
        var vendor = ReadAnsiAt(buffer, BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(12)));
        var product = ReadAnsiAt(buffer, BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(16)));
        var serial = ReadAnsiAt(buffer, BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(24)));

        // Blank parts are dropped before joining. A missing vendor with product "X" gives "X", and
        // if both are blank the model becomes null.
        var model = string.Join(' ', new[] { vendor, product }.Where(s => !string.IsNullOrWhiteSpace(s)));

        return (
            string.IsNullOrWhiteSpace(model) ? null : model,
            string.IsNullOrWhiteSpace(serial) ? null : serial,
            bus,
            removable);
    }

    private static (PartitionStyle Style, string? DiskId, List<PartitionInfo> Partitions) ReadLayout(
        SafeFileHandle handle)
    {
        // There is room for 128 partition entries; a layout needing more makes the call fail and
        // falls back to Unknown.
        var buffer = new byte[DiskIoctl.DriveLayoutHeaderSize + (128 * DiskIoctl.PartitionInformationExSize)];
        if (!Control(handle, DiskIoctl.GetDriveLayoutEx, buffer))
        {
            return (PartitionStyle.Unknown, null, []);
        }

        // The layout header holds the style at 0 and the entry count at 4, then style-specific
        // data at 8.
        var rawStyle = BinaryPrimitives.ReadInt32LittleEndian(buffer);
        var partitionCount = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4));

        var style = rawStyle switch
        {
            DiskIoctl.PartitionStyleMbr => PartitionStyle.Mbr,
            DiskIoctl.PartitionStyleGpt => PartitionStyle.Gpt,
            DiskIoctl.PartitionStyleRaw => PartitionStyle.Raw,
            _ => PartitionStyle.Unknown
        };

        // An MBR disk is identified by its 32-bit signature as eight hex digits, so 0x1A2B3C4D
        // becomes "1a2b3c4d". A GPT disk uses the disk GUID, and other styles have no id.
        string? diskId = style switch
        {
            PartitionStyle.Mbr => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8))
                .ToString("x8", CultureInfo.InvariantCulture),
            PartitionStyle.Gpt => ReadGuid(buffer, 8).ToString(),
            _ => null
        };

        // The count can include unused slots; ReadPartition returns null for those, and they are
        // skipped.
        var partitions = new List<PartitionInfo>(partitionCount);
        for (var i = 0; i < partitionCount; i++)
        {
            var offset = DiskIoctl.DriveLayoutHeaderSize + (i * DiskIoctl.PartitionInformationExSize);
            if (offset + DiskIoctl.PartitionInformationExSize > buffer.Length)
            {
                break;
            }

            var info = ReadPartition(buffer.AsSpan(offset, DiskIoctl.PartitionInformationExSize));
            if (info is not null)
            {
                partitions.Add(info);
            }
        }

        // Entries are put in on-disk order because the device's entry order need not follow the
        // offsets.
        partitions.Sort((x, y) => x.Offset.CompareTo(y.Offset));
        return (style, diskId, MbrExtended.WithoutChainLinks(style, partitions).ToList());
    }

    private static PartitionInfo? ReadPartition(ReadOnlySpan<byte> entry)
    {
        // Every entry shares this prefix: style at 0, start offset at 8, length at 16, partition
        // number at 24. The style-specific part starts at 32.
        var rawStyle = BinaryPrimitives.ReadInt32LittleEndian(entry);
        var offset = BinaryPrimitives.ReadInt64LittleEndian(entry[8..]);
        var length = BinaryPrimitives.ReadInt64LittleEndian(entry[16..]);
        var number = BinaryPrimitives.ReadInt32LittleEndian(entry[24..]);

        if (length <= 0)
        {
            return null;
        }

        // The GPT part holds the type GUID at 32, the partition GUID at 48, attributes at 64 and a
        // name of up to 36 UTF-16 characters at 72.
        if (rawStyle == DiskIoctl.PartitionStyleGpt) // GPT
        {
            var typeId = ReadGuid(entry, 32);
            var partitionId = ReadGuid(entry, 48);
            var name = ReadUtf16At(entry, 72, 36);
            var attributes = BinaryPrimitives.ReadUInt64LittleEndian(entry[64..]);

            return new PartitionInfo(
                number,
                offset,
                length,
                PartitionTypes.RoleOf(typeId),
                typeId.ToString(),
                partitionId,
                string.IsNullOrWhiteSpace(name) ? null : name,
                false,
                attributes);
        }

        if (rawStyle == DiskIoctl.PartitionStyleMbr) // MBR
        {
            var typeByte = entry[32];
            // Type byte 0 marks an unused MBR slot.
            if (typeByte == 0)
            {
                return null;
            }

            // Byte 33 is the boot indicator. The type is kept as two hex digits, so type 7 becomes
            // "07".
            var active = entry[33] != 0;
            return new PartitionInfo(
                number,
                offset,
                length,
                PartitionTypes.RoleOf(typeByte),
                typeByte.ToString("x2", CultureInfo.InvariantCulture),
                null,
                null,
                active,
                0);
        }

        return null;
    }

    /// <summary>
    /// Any value outside 1 through 19, including 0, maps to Unknown.
    /// </summary>
    private static StorageBusType MapBusType(int busType) => busType switch
    {
        1 => StorageBusType.Scsi,
        2 => StorageBusType.Atapi,
        3 => StorageBusType.Ata,
        4 => StorageBusType.Ieee1394,
        5 => StorageBusType.Ssa,
        6 => StorageBusType.FibreChannel,
        7 => StorageBusType.Usb,
        8 => StorageBusType.Raid,
        9 => StorageBusType.Iscsi,
        10 => StorageBusType.Sas,
        11 => StorageBusType.Sata,
        12 => StorageBusType.Sd,
        13 => StorageBusType.Mmc,
        14 => StorageBusType.Virtual,
        15 => StorageBusType.FileBackedVirtual,
        16 => StorageBusType.Spaces,
        17 => StorageBusType.Nvme,
        18 => StorageBusType.Scm,
        19 => StorageBusType.Ufs,
        _ => StorageBusType.Unknown
    };

    private static SafeFileHandle? OpenDevice(string path)
    {
        // Both read and write sharing are requested so that handles already open on the device
        // don't make this open fail.
        var handle = DiskIoctl.CreateFile(
            path,
            DiskIoctl.IoctlOnlyAccess,
            DiskIoctl.FileShareRead | DiskIoctl.FileShareWrite,
            IntPtr.Zero, DiskIoctl.OpenExisting, 0, IntPtr.Zero);

        // Callers treat null as "no such device", so the invalid handle is disposed here rather
        // than returned.
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }

        return handle;
    }

    private static bool Control(
        SafeFileHandle handle, uint code, byte[] output, byte[]? input = null)
    {
        // With no input, an empty array is passed with length 0, so one call shape serves queries
        // with and without input. The output size is fixed by the caller and is never enlarged on
        // failure.
        var inputBuffer = input ?? [];
        return DiskIoctl.DeviceIoControl(
            handle, code,
            ref MemoryMarshal.GetArrayDataReference(inputBuffer), (uint)inputBuffer.Length,
            ref MemoryMarshal.GetArrayDataReference(output), (uint)output.Length,
            out _, IntPtr.Zero);
    }

    private static Guid ReadGuid(ReadOnlySpan<byte> buffer, int offset) =>
        new(buffer.Slice(offset, 16));

    private static string? ReadAnsiAt(byte[] buffer, int offset)
    {
        // Offset 0 is the descriptor's marker for an absent string, and offsets past the buffer
        // are rejected too.
        if (offset <= 0 || offset >= buffer.Length)
        {
            return null;
        }

        // The string ends at the first NUL, or at the buffer's end if there is none. It is then
        // trimmed, so "  ABC  " followed by NUL yields "ABC".
        var end = Array.IndexOf(buffer, (byte)0, offset);
        if (end < 0)
        {
            end = buffer.Length;
        }

        return System.Text.Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
    }

    private static string ReadUtf16At(ReadOnlySpan<byte> buffer, int offset, int maxChars)
    {
        // The bytes are reinterpreted in place as characters, and the name ends at the first NUL
        // or after maxChars characters.
        var str = MemoryMarshal.Cast<byte, char>(buffer.Slice(offset, maxChars * 2));
        var nul = str.IndexOf('\0');
        return new string(nul < 0 ? str : str[..nul]).Trim();
    }
}
