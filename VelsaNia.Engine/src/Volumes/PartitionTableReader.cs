using System.Buffers.Binary;
using VelsaNia.Engine.FileSystems;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Reads a disk's partition layout from its raw bytes: a legacy MBR with its
/// extended chain, or a GPT from its primary header, falling back to the
/// backup header at the last sector.
/// </summary>
public static class PartitionTableReader
{
    private static readonly byte[] GptSignature = "EFI PART"u8.ToArray();

    /// <summary>GPT header fields the parser indexes: the fixed 92-byte prefix
    /// that defines every one of them and the CRC the entry table answers to.</summary>
    private const int GptHeaderSize = 92;

    /// <summary>Characters in a GPT entry name field: <c>char16</c>[36].</summary>
    private const int GptNameChars = 36;

    /// <summary>
    /// Reads the disk's partition table, or <see langword="null"/> when there
    /// is none to read: no 0x55AA marker, or a GPT whose header and backup
    /// both fail their checksums/signatures.
    ///
    /// <paramref name="bytesPerSector"/> is the drive's own:
    /// 512 when omitted or left at 0.
    /// <paramref name="diskSizeBytes"/> is the medium's real capacity; 0 means
    /// the device's own length.
    /// </summary>
    public static PartitionTable? Read(IRandomAccessReader device, int bytesPerSector = 0, long diskSizeBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(device);

        var sector = bytesPerSector > 0 ? bytesPerSector : 512;
        long size = diskSizeBytes > 0 ? diskSizeBytes : device.Length;

        var mbr = new byte[sector];
        device.ReadExact(0, mbr);

        // Only bytes 510 and 511 are checked, so the MBR buffer must hold at least 512 bytes; a
        // sector size below that would throw here.
        if (mbr[510] != 0x55 || mbr[511] != 0xAA) return null;

        return IsProtectiveMbr(mbr) ? ReadGpt(device, sector, size)
                                    : ReadMbr(device, mbr, sector, size);
    }

    /// <summary>A legacy table with any 0xEE entry is a GPT's protective
    /// cover, not an MBR of its own.</summary>
    private static bool IsProtectiveMbr(ReadOnlySpan<byte> mbr)
    {
        // Any one of the four primary slots marked 0xEE is enough, even if the other slots hold
        // real MBR entries.
        for (int i = 0; i < 4; i++)
            if (mbr[446 + i * 16 + 4] == 0xEE) return true;
        return false;
    }

    private static PartitionTable? ReadGpt(IRandomAccessReader device, int sector, long size)
    {
        // Primary header at sector 1, its entry array from the header's own
        // LBA; a primary that fails its checks means the backup header at
        // the last sector is the truth, readable even with the primary
        // header erased.
        var table = ReadPrimaryOrBackupGpt(device, sector, size, sector);
        // The backup is tried only when the disk can hold both an MBR sector and a last sector;
        // with 512-byte sectors a 1024-byte disk reads its backup header at offset 512.
        if (table is null && size >= 2L * sector)
            table = ReadPrimaryOrBackupGpt(device, sector, size, size - sector);
        return table;
    }

    private static PartitionTable? ReadPrimaryOrBackupGpt(IRandomAccessReader device, int sector, long size, long headerOffset)
    {
        var header = TryReadGptHeader(device, headerOffset, sector);
        if (header is null) return null;
        var (diskGuid, entriesLba, count, entrySize, entriesCrc) = header.Value;

        // count is at most 1024 and entrySize at most 4096, so this buffer tops out at 4 MiB and
        // the product cannot overflow an int.
        var entries = new byte[count * entrySize];
        try
        {
            // Offsets are in bytes: with entriesLba 2 and 512-byte sectors the entry array starts
            // at byte 1024.
            device.ReadExact(entriesLba * sector, entries);
        }
        catch (IOException)
        {
            return null; // the entry-table LBA is off the device: an image cut short of the table
        }

        // The entry array's own checksum is the second proof: a header that
        // checks out but points at entries whose bytes do not match gives
        // the same "not this geometry" answer.
        if (PartitionTableImage.Crc32(entries) != entriesCrc) return null;

        var partitions = new List<PartitionInfo>();
        for (int i = 0; i < count; i++)
        {
            // Only the first 128 bytes of each record are read; a larger entrySize just spaces
            // records further apart.
            var e = entries.AsSpan(i * entrySize, entrySize);
            var typeGuid = new Guid(e[..16]);
            if (typeGuid == Guid.Empty) continue; // unused slot

            long firstLba = BinaryPrimitives.ReadInt64LittleEndian(e[32..]);
            long lastLba = BinaryPrimitives.ReadInt64LittleEndian(e[40..]);

            // Numbers follow used slots in table order, so an empty slot between two partitions
            // leaves no gap: slots 0 and 2 become partitions 1 and 2.
            partitions.Add(new PartitionInfo(
                partitions.Count + 1,
                firstLba * sector,
                (lastLba - firstLba + 1) * sector,
                PartitionTypes.RoleOf(typeGuid),
                typeGuid.ToString(),
                new Guid(e[16..32]),
                NameOf(e[56..]),
                false,
                BinaryPrimitives.ReadUInt64LittleEndian(e[48..])));
        }

        return new PartitionTable(PartitionStyle.Gpt, diskGuid.ToString(), sector, size, partitions);
    }

    /// <summary>A header counts only with the <c>EFI PART</c> signature, a
    /// header size of at least 92 bytes that fits inside the sector, and the
    /// header's own CRC over those bytes (with the CRC field itself zeroed,
    /// per spec), followed by sane entry geometry.</summary>
    private static (Guid Disk, long EntriesLba, int Count, int EntrySize, uint EntriesCrc)? TryReadGptHeader(IRandomAccessReader device, long offset, int sector)
    {
        var header = new byte[sector];
        try
        {
            device.ReadExact(offset, header);
        }
        catch (IOException)
        {
            return null; // the header LBA is off the device: an image cut short of the table
        }
        if (!header.AsSpan(0, GptSignature.Length).SequenceEqual(GptSignature))
            return null;

        int headerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        // The upper bound keeps the CRC range inside the sector buffer just read.
        if (headerSize < GptHeaderSize || headerSize > sector)
            return null;
        uint headerCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        var span = header.AsSpan(0, headerSize);
        var copy = span.ToArray();
        // The CRC field is defined over itself as zero; recompute from a copy
        // rather than zeroing the caller's buffer.
        BinaryPrimitives.WriteUInt32LittleEndian(copy.AsSpan(16), 0);
        // The CRC covers headerSize bytes, not the fixed 92, so a header declaring 100 bytes must
        // match its CRC over all 100.
        if (PartitionTableImage.Crc32(copy) != headerCrc) return null;

        var diskGuid = new Guid(header.AsSpan(56, 16));
        long entriesLba = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72));
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80));
        int entrySize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84));
        uint entriesCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88));

        // A header that survived its own CRC can still carry garbage the
        // layout walk would turn into a hang or a wild allocation: refuse
        // geometry nothing real has — more than 1024 entries, or a record
        // under the 128 bytes the fields read from it need.
        if (count <= 0 || count > 1024 || entrySize < 128 || entrySize > 4096) return null;

        return (diskGuid, entriesLba, count, entrySize, entriesCrc);
    }

    private static PartitionTable? ReadMbr(IRandomAccessReader device, byte[] mbr, int sector, long size)
    {
        var partitions = new List<PartitionInfo>();
        PartitionInfo? extended = null;
        for (int i = 0; i < 4; i++)
        {
            var entry = mbr.AsSpan(446 + i * 16, 16);
            byte type = entry[4];
            if (type == 0) continue;

            uint first = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            uint sectors = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            // A slot with a type but no sectors covers nothing and gets no number.
            if (sectors == 0) continue;

            bool isContainer = MbrExtended.IsContainerType(type);
            // Number 0 for the container: logical drives carry their own
            // numbers from the chain.
            var partition = new PartitionInfo(
                Number: isContainer ? MbrExtended.ContainerNumber : partitions.Count(p => p.Number != MbrExtended.ContainerNumber) + 1,
                Offset: (long)first * sector,
                Length: (long)sectors * sector,
                Role: PartitionTypes.RoleOf(type),
                TypeId: type.ToString("x2", System.Globalization.CultureInfo.InvariantCulture),
                PartitionId: null,
                Name: null,
                IsBootable: (entry[0] & 0x80) != 0,
                0UL);
            partitions.Add(partition);
            // Only the first container is kept as the chain root; later containers are listed but
            // never walked.
            extended ??= isContainer ? partition : null;
        }

        // The chain runs inside the extended container found above.
        if (extended is not null)
            partitions.AddRange(MbrExtended.ReadChain(
                device, extended, sector,
                firstNumber: partitions.Count(p => p.Number != MbrExtended.ContainerNumber) + 1));

        // The 32-bit disk signature doubles as the MBR disk's identifier, printed as eight hex
        // digits.
        uint sig = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440));
        return new PartitionTable(PartitionStyle.Mbr, sig.ToString("x8", System.Globalization.CultureInfo.InvariantCulture),
            sector, size, partitions);
    }

    /// <summary>UTF-16LE, NUL-padded to the field: a partition unnamed in its
    /// field reads absent, not as empty text.</summary>
    private static string? NameOf(ReadOnlySpan<byte> raw)
    {
        // The name field is 72 bytes, 36 UTF-16 characters starting at entry offset 56, which ends
        // exactly at the 128-byte record minimum.
        string text = System.Text.Encoding.Unicode.GetString(raw[..72]).TrimEnd('\0');
        return text.Length == 0 ? null : text;
    }
}
