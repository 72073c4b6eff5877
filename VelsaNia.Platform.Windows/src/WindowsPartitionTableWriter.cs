using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Gives a disk a partition table through the partition manager (IOCTL_DISK_CREATE_DISK, then
/// IOCTL_DISK_SET_DRIVE_LAYOUT_EX), or takes it away (IOCTL_DISK_DELETE_DRIVE_LAYOUT), so that
/// Windows knows of the change at once. The volumes on the disk are locked meanwhile.
/// </summary>
internal static class WindowsPartitionTableWriter
{
    /// <summary>The number of entries a GPT made here holds, as everywhere else in this program.</summary>
    private const int GptEntries = 128;

    private const byte MbrChainLink = 0x05;

    /// <summary>
    /// Writes <paramref name="table"/> onto the disk. A table of neither MBR nor GPT style is the
    /// disk without a table, which is what <see cref="Clear"/> leaves.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Write(string devicePath, PartitionTable table, IReadOnlyList<VolumeInfo> volumesOnDisk)
    {
        ArgumentNullException.ThrowIfNull(table);

        if (table.Style is not (PartitionStyle.Mbr or PartitionStyle.Gpt))
        {
            Clear(devicePath, table, volumesOnDisk);
            return;
        }

        // Both are built before the disk is touched, so a table that cannot be described leaves
        // the disk as it was.
        byte[] create = CreateDisk(table);

        using var locks = new VolumeLocks(volumesOnDisk);
        using SafeFileHandle disk = Open(devicePath);

        byte[] layout = Layout(table, DiskSize(disk, devicePath));

        if (!Control(disk, DiskIoctl.CreateDisk, create))
            throw new IOException(Strings.ErrorPartitionTableCreateFailed(devicePath, Marshal.GetLastWin32Error()));

        if (!Control(disk, DiskIoctl.SetDriveLayoutEx, layout))
            throw new IOException(Strings.ErrorPartitionTableWriteFailed(devicePath, Marshal.GetLastWin32Error()));

        // Best effort: the table is on the disk either way, and Windows reads it again at the
        // latest when the handle closes.
        _ = Control(disk, DiskIoctl.UpdateProperties, []);
    }

    /// <summary>
    /// Removes the disk's partition table (MBR, or both copies of a GPT), so that Windows lets go
    /// of its volumes and sees an empty disk.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Clear(string devicePath, PartitionTable table, IReadOnlyList<VolumeInfo> volumesOnDisk)
    {
        ArgumentNullException.ThrowIfNull(table);

        using var locks = new VolumeLocks(volumesOnDisk);
        using SafeFileHandle disk = Open(devicePath);

        if (!Control(disk, DiskIoctl.DeleteDriveLayout, []))
            throw new IOException(Strings.ErrorPartitionTableWriteFailed(devicePath, Marshal.GetLastWin32Error()));

        _ = Control(disk, DiskIoctl.UpdateProperties, []);
    }

    /// <summary>Has the partition manager read the disk's table again, after it was written by other means.</summary>
    [SupportedOSPlatform("windows")]
    public static void Refresh(string devicePath)
    {
        using SafeFileHandle disk = Open(devicePath);
        _ = Control(disk, DiskIoctl.UpdateProperties, []);
    }

    /// <summary>CREATE_DISK for the table's style and identity.</summary>
    internal static byte[] CreateDisk(PartitionTable table)
    {
        byte[] create = new byte[DiskIoctl.CreateDiskSize];

        if (table.Style == PartitionStyle.Gpt)
        {
            BinaryPrimitives.WriteInt32LittleEndian(create, DiskIoctl.PartitionStyleGpt);
            DiskGuid(table).TryWriteBytes(create.AsSpan(4));
            BinaryPrimitives.WriteInt32LittleEndian(create.AsSpan(20), GptEntries);
        }
        else
        {
            BinaryPrimitives.WriteInt32LittleEndian(create, DiskIoctl.PartitionStyleMbr);
            BinaryPrimitives.WriteUInt32LittleEndian(create.AsSpan(4), MbrSignature(table));
        }

        return create;
    }

    /// <summary>
    /// DRIVE_LAYOUT_INFORMATION_EX for <paramref name="table"/> on a disk of
    /// <paramref name="diskBytes"/>.
    /// </summary>
    /// <remarks>
    /// GPT lists the partitions as they are. MBR lists its four primary slots, then one group of
    /// four per logical partition, as the partition manager itself describes an extended
    /// partition: the logical partition first, then the link to the next one's boot record, whose
    /// places <see cref="MbrExtended.Chain"/> works out.
    /// </remarks>
    internal static byte[] Layout(PartitionTable table, long diskBytes)
    {
        ArgumentNullException.ThrowIfNull(table);
        int sector = table.BytesPerSector > 0 ? table.BytesPerSector : 512;

        return table.Style == PartitionStyle.Gpt
            ? GptLayout(table, diskBytes, sector)
            : MbrLayout(table, sector);
    }

    private static byte[] GptLayout(PartitionTable table, long diskBytes, int sector)
    {
        if (table.Partitions.Count > GptEntries)
            throw new ArgumentException($"A GPT disk holds at most {GptEntries} partitions.", nameof(table));

        byte[] layout = new byte[DiskIoctl.DriveLayoutHeaderSize + table.Partitions.Count * DiskIoctl.PartitionInformationExSize];
        BinaryPrimitives.WriteInt32LittleEndian(layout, DiskIoctl.PartitionStyleGpt);
        BinaryPrimitives.WriteInt32LittleEndian(layout.AsSpan(4), table.Partitions.Count);
        DiskGuid(table).TryWriteBytes(layout.AsSpan(8));

        // The entry array takes 16 KiB after the header at the start, and again before the
        // backup header at the end.
        long entrySectors = (GptEntries * 128 + sector - 1) / sector;
        long firstUsable = (2 + entrySectors) * sector;
        BinaryPrimitives.WriteInt64LittleEndian(layout.AsSpan(24), firstUsable);
        BinaryPrimitives.WriteInt64LittleEndian(layout.AsSpan(32), diskBytes - firstUsable - (1 + entrySectors) * sector);
        BinaryPrimitives.WriteInt32LittleEndian(layout.AsSpan(40), GptEntries);

        int index = 0;
        foreach (PartitionInfo partition in table.Partitions.OrderBy(p => p.Offset))
        {
            if (!Guid.TryParse(partition.TypeId, out Guid type))
                throw new ArgumentException(Strings.ErrorPartitionTableUnknownType(partition.TypeId), nameof(table));

            Span<byte> entry = Entry(layout, index, DiskIoctl.PartitionStyleGpt, partition.Offset, partition.Length, index + 1);
            type.TryWriteBytes(entry[32..]);
            (partition.PartitionId ?? Guid.NewGuid()).TryWriteBytes(entry[48..]);
            BinaryPrimitives.WriteUInt64LittleEndian(entry[64..], partition.Attributes);
            // The name holds 36 UTF-16 characters; longer ones are cut.
            string name = partition.Name ?? string.Empty;
            Encoding.Unicode.GetBytes(name.Length > 36 ? name[..36] : name, entry[72..]);
            index++;
        }

        return layout;
    }

    private static byte[] MbrLayout(PartitionTable table, int sector)
    {
        MbrExtended.Layout split = MbrExtended.Of(table);
        if (split.Primary.Count > PartitionTable.MbrPrimaryPartitionLimit)
            throw new ArgumentException($"An MBR disk holds at most {PartitionTable.MbrPrimaryPartitionLimit} primary partitions.", nameof(table));

        // Each logical partition's boot record, in the same order as the logical partitions.
        IReadOnlyList<MbrExtended.Sector> records = MbrExtended.Chain(table, sector);
        int count = PartitionTable.MbrPrimaryPartitionLimit * (1 + split.Logical.Count);

        byte[] layout = new byte[DiskIoctl.DriveLayoutHeaderSize + count * DiskIoctl.PartitionInformationExSize];
        BinaryPrimitives.WriteInt32LittleEndian(layout, DiskIoctl.PartitionStyleMbr);
        BinaryPrimitives.WriteInt32LittleEndian(layout.AsSpan(4), count);
        BinaryPrimitives.WriteUInt32LittleEndian(layout.AsSpan(8), MbrSignature(table));

        // Slots with nothing in them stay zero, PARTITION_ENTRY_UNUSED, and are rewritten as such.
        for (int slot = 0; slot < count; slot++)
            Entry(layout, slot, DiskIoctl.PartitionStyleMbr, 0, 0, 0);

        for (int slot = 0; slot < split.Primary.Count; slot++)
        {
            PartitionInfo partition = split.Primary[slot];
            MbrEntry(layout, slot, partition, MbrType(partition.TypeId), partition.Offset / sector, partition.IsBootable, slot + 1);
        }

        for (int i = 0; i < split.Logical.Count; i++)
        {
            PartitionInfo logical = split.Logical[i];
            int group = PartitionTable.MbrPrimaryPartitionLimit * (1 + i);
            // A logical partition's hidden sectors count from its own boot record.
            MbrEntry(layout, group, logical, MbrType(logical.TypeId), (logical.Offset - records[i].Offset) / sector,
                logical.IsBootable, PartitionTable.MbrPrimaryPartitionLimit + 1 + i);

            if (i + 1 < split.Logical.Count)
            {
                // The link spans the next boot record and the partition after it; its hidden
                // sectors count from the start of the extended partition.
                long next = records[i + 1].Offset;
                var link = new PartitionInfo(0, next, split.Logical[i + 1].End - next, PartitionRole.Unknown,
                    MbrChainLink.ToString("x2", CultureInfo.InvariantCulture), null, null, false);
                MbrEntry(layout, group + 1, link, MbrChainLink, (next - split.Container!.Offset) / sector, false, 0);
            }
        }

        return layout;
    }

    private static void MbrEntry(byte[] layout, int slot, PartitionInfo partition, byte type, long hiddenSectors, bool bootable, int number)
    {
        Span<byte> entry = Entry(layout, slot, DiskIoctl.PartitionStyleMbr, partition.Offset, partition.Length, number);
        entry[32] = type;
        entry[33] = bootable ? (byte)1 : (byte)0;
        // Recognized: a partition that holds a volume, which the chain's containers do not.
        entry[34] = MbrExtended.IsContainerType(type) ? (byte)0 : (byte)1;
        BinaryPrimitives.WriteUInt32LittleEndian(entry[36..], (uint)Math.Min(hiddenSectors, uint.MaxValue));
    }

    /// <summary>The common head of a PARTITION_INFORMATION_EX; every entry is to be written.</summary>
    private static Span<byte> Entry(byte[] layout, int index, int style, long offset, long length, int number)
    {
        Span<byte> entry = layout.AsSpan(
            DiskIoctl.DriveLayoutHeaderSize + index * DiskIoctl.PartitionInformationExSize,
            DiskIoctl.PartitionInformationExSize);
        BinaryPrimitives.WriteInt32LittleEndian(entry, style);
        BinaryPrimitives.WriteInt64LittleEndian(entry[8..], offset);
        BinaryPrimitives.WriteInt64LittleEndian(entry[16..], length);
        BinaryPrimitives.WriteInt32LittleEndian(entry[24..], number);
        entry[28] = 1; // RewritePartition
        return entry;
    }

    /// <summary>An MBR type id, as "07" or "0x07".</summary>
    private static byte MbrType(string typeId)
    {
        string text = typeId?.Trim() ?? string.Empty;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            text = text[2..];

        return byte.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte type) && type != 0
            ? type
            : throw new ArgumentException(Strings.ErrorPartitionTableUnknownMbrType(typeId ?? string.Empty), nameof(typeId));
    }

    /// <summary>The table's disk GUID; a table without one gets a new one, as no two disks may share it.</summary>
    private static Guid DiskGuid(PartitionTable table)
        => Guid.TryParse(table.DiskId, out Guid id) && id != Guid.Empty ? id : Guid.NewGuid();

    /// <summary>
    /// The table's MBR signature, kept exactly since boot configuration names the disk by it; a
    /// table without one gets a random one.
    /// </summary>
    private static uint MbrSignature(PartitionTable table)
    {
        string text = table.DiskId?.Trim() ?? string.Empty;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            text = text[2..];

        return uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint signature) && signature != 0
            ? signature
            : (uint)Random.Shared.NextInt64(1, uint.MaxValue);
    }

    [SupportedOSPlatform("windows")]
    private static SafeFileHandle Open(string devicePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
        string path = devicePath.TrimEnd('\\');

        SafeFileHandle handle = DiskIoctl.CreateFile(
            path,
            DiskIoctl.GenericRead | DiskIoctl.GenericWrite,
            DiskIoctl.FileShareRead | DiskIoctl.FileShareWrite,
            0,
            DiskIoctl.OpenExisting,
            0,
            0);

        if (!handle.IsInvalid)
            return handle;

        int error = Marshal.GetLastWin32Error();
        handle.Dispose();
        throw new IOException(error == DiskIoctl.ErrorAccessDenied
            ? Strings.ErrorPartitionTableDenied(path)
            : Strings.ErrorPartitionTableOpenFailed(path, error));
    }

    /// <summary>The disk's size from its geometry: the GPT's usable area ends before its end.</summary>
    [SupportedOSPlatform("windows")]
    private static long DiskSize(SafeFileHandle disk, string devicePath)
    {
        byte[] geometry = new byte[32];
        if (!Control(disk, DiskIoctl.GetDriveGeometryEx, [], geometry))
            throw new IOException(Strings.ErrorPartitionTableGeometryFailed(devicePath, Marshal.GetLastWin32Error()));

        return BinaryPrimitives.ReadInt64LittleEndian(geometry.AsSpan(24));
    }

    [SupportedOSPlatform("windows")]
    private static bool Control(SafeFileHandle disk, uint code, byte[] input, byte[]? output = null)
    {
        output ??= [];
        return DiskIoctl.DeviceIoControl(
            disk, code,
            ref MemoryMarshal.GetArrayDataReference(input), (uint)input.Length,
            ref MemoryMarshal.GetArrayDataReference(output), (uint)output.Length,
            out _, 0);
    }
}
