using System.Text;
using System.Linq;

namespace VelsaNia.Engine.Volumes;

/// <summary>A partition table (MBR — Master Boot Record — or GPT — GUID Partition Table): the style, the disk
/// identifier, the sector size, disk size and the partitions.</summary>
/// <param name="DiskId">An MBR signature (a hexadecimal number) or a GPT identifier (a GUID); may be empty.</param>
public sealed record PartitionTable(PartitionStyle Style, string DiskId, int BytesPerSector, long DiskSizeBytes, IReadOnlyList<PartitionInfo> Partitions)
{
	/// <summary>Sectors in GPT at the end of the disk — the second copy of the table (32 sectors of entries) plus the second header.</summary>
	public const int GptTailSectors = 33;
	/// <summary>Number of primary partitions in MBR — four fit into the table itself (the rest would be logical partitions).</summary>
	public const int MbrPrimaryPartitionLimit = 4;

	/// <summary>
	/// An empty table ends at 0, so Max is never called on an empty sequence.
	/// </summary>
	public long EndOfLastPartition => Partitions.Count == 0 ? 0 : Partitions.Max(p => p.End);
	/// <summary>
	/// GPT additionally reserves the backup entries and header after the last partition; with no
	/// sector size known the tail is not counted.
	/// </summary>
	public long RequiredBytes => Style != PartitionStyle.Gpt || BytesPerSector <= 0 ? EndOfLastPartition : EndOfLastPartition + (PartitionTableImage.GptEntrySectors(BytesPerSector) + 1L) * BytesPerSector;

	public static PartitionTable FromDisk(DiskInfo disk)
	{
		ArgumentNullException.ThrowIfNull(disk);
		return new(disk.PartitionStyle, disk.DiskId, disk.BytesPerSector, disk.SizeBytes, disk.Partitions);
	}
}

/// <summary>Builds the byte-level image of a <see cref="PartitionTable" /> for a disk — the protective MBR, the GPT
/// header with the entries (plus its copy at the end of the disk) or the MBR table with the chain of logical partitions.
/// It does not touch data placed inside the partitions.</summary>
public static class PartitionTableImage
{
	public const int GptEntryCount = 128;
	public const int GptEntrySize = 128;
	const int GptHeaderSize = 92;
	const int GptNameChars = 36;

	static readonly byte[] GptSignature = "EFI PART"u8.ToArray();
	static readonly uint[] Crc32Table = BuildCrc32Table();

	/// <summary>The byte-level image of a partition table — what <see cref="Build" /> produces and is then
	/// written at the beginning of a disk (and for GPT also at the very end). The bytes start at offset 0.</summary>
	/// <param name="Tail">The second copy of a GPT (entries + header) and empty for MBR.</param>
	/// <param name="TailOffset">Where <paramref name="Tail" /> is written (for GPT the last sectors of the disk).</param>
	/// <param name="Chain">The logical chain of an extended MBR partition (null when the table has none).</param>
	public sealed record Layout(byte[] Head, byte[] Tail, long TailOffset, IReadOnlyList<MbrExtended.Sector>? Chain = null)
	{
		/// <summary>Records of the logical chain — an empty list where the table has no extended partition.</summary>
		public IReadOnlyList<MbrExtended.Sector> ChainSectors => Chain ?? [];

		/// <summary>Writes the whole image into its places on a disk (and within MBR its chain of extended partitions).</summary>
		public void WriteTo(VelsaNia.Engine.FileSystems.IRandomAccessWriter writer)
		{
			ArgumentNullException.ThrowIfNull(writer);
			writer.WriteExact(0, Head);
			// An MBR layout has an empty tail, so nothing is written at offset 0 a second time.
			if (Tail.Length != 0) writer.WriteExact(TailOffset, Tail);
			foreach (var sektor in ChainSectors) writer.WriteExact(sektor.Offset, sektor.Bytes);
		}
	}

	static uint[] BuildCrc32Table()
	{
		var table = new uint[256];
		for (uint i = 0; i < table.Length; i++)
		{
			var value = i;
			for (var j = 0; j < 8; j++) value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
			table[i] = value;
		}
		return table;
	}

	/// <summary>Standard CRC-32 (IEEE 802.3 — the reversed polynomial <c>0xEDB88320</c>, initial value and final complement
	/// <c>0xFFFFFFFF</c>) as defined in ZIP and Ethernet, and as required for both GPT structures (header and entry array).</summary>
	internal static uint Crc32(ReadOnlySpan<byte> data)
	{
		var crc = 0xFFFFFFFFu;
		foreach (var value in data) crc = Crc32Table[(byte) (crc ^ value)] ^ (crc >> 8);
		return ~crc;
	}

	/// <summary>Builds the byte image of <paramref name="table" /> on a disk <paramref name="diskSizeBytes" /> large.</summary>
	public static Layout Build(PartitionTable table, long diskSizeBytes)
	{
		ArgumentNullException.ThrowIfNull(table);
		// A table that does not give a sector size falls back to 512 bytes.
		var sector = table.BytesPerSector > 0 ? table.BytesPerSector : 512;
		if (diskSizeBytes <= 0 || diskSizeBytes % sector != 0) throw new ArgumentException($"The image size must be a positive multiple of the sector size ({sector} B).", nameof(diskSizeBytes));
		if (table.RequiredBytes > diskSizeBytes) throw new ArgumentException($"The partition table needs {table.RequiredBytes} B but the image has only {diskSizeBytes} B.", nameof(diskSizeBytes));

		if (table.Style == PartitionStyle.Gpt) return BuildGpt(table, diskSizeBytes, sector);
		// The chain is built separately because logical partitions live in extended boot records
		// outside the head.
		return new(BuildMbr(table, sector), [], 0, MbrExtended.Chain(table, sector));
	}

	/// <summary>The zeroed counterpart of <see cref="Build" />: buffers of the same sizes for the same places (the head,
	/// the tail at its offset and every sector of the logical chain), all filled with zeros — for erasing a table.
	/// The result is always returned as new buffers.</summary>
	public static Layout BuildEmpty(PartitionTable table, long diskSizeBytes)
	{
		// Building the real layout first gives the exact sizes and offsets to wipe, and also
		// applies the same size and count checks.
		var layout = Build(table, diskSizeBytes);
		var head = new byte[layout.Head.Length];
		var tail = new byte[layout.Tail.Length];
		var tailOffset = layout.TailOffset;

		var chain = new List<MbrExtended.Sector>();
		chain.AddRange(layout.ChainSectors.Select(sektor => new MbrExtended.Sector(sektor.Offset, new byte[sektor.Bytes.Length])));

		return new(head, tail, tailOffset, [.. chain]);
	}

	/// <summary>Sectors the entry array takes, rounded up; the tail is these plus the backup header.</summary>
	internal static int GptEntrySectors(int sector) => (GptEntryCount * GptEntrySize + sector - 1) / sector;

	static Layout BuildGpt(PartitionTable table, long diskSizeBytes, int sector)
	{
		var diskSectors = diskSizeBytes / sector;
		// Sectors the 16 KiB entry array occupies, rounded up: 128 × 128 = 16384 B gives 32
		// sectors at 512 B and 4 sectors at 4096 B.
		var entryLbaSpan = GptEntrySectors(sector);
		// The usable area starts after the protective MBR, the header and the entry array; at 512
		// B per sector that is LBA 34.
		var firstUsable = 2L + entryLbaSpan;
		// Leaves room for the backup entries plus the backup header at the end, and is inclusive;
		// on a disk of 1000 sectors of 512 B it is 1000 - 32 - 2 = 966.
		var lastUsable = diskSectors - entryLbaSpan - 2;

		// The entries are built once and reused for both copies, so both carry the same CRC and
		// the same generated partition GUIDs.
		var entries = BuildGptEntries(table, sector);
		var entriesCrc = Crc32(entries);
		var diskId = ParseGuid(table.DiskId);

		// head: the protective MBR (sector 0) + the header (sector 1) + the array of entries (sectors 2..2+span)
		var head = new byte[(2 + entryLbaSpan) * sector];
		BuildProtectiveMbr(table, sector, diskSectors).CopyTo(head, 0);
		// The primary header points at the backup in the last sector, and the backup points back
		// at LBA 1.
		WriteGptHeader(head.AsSpan(sector, sector), myLba: 1, alternateLba: diskSectors - 1, firstUsable, lastUsable, diskId, entryLba: 2, entriesCrc);
		entries.CopyTo(head, 2 * sector);

		// tail: the second copy of the entries followed by the second header (the last sectors of the disk)
		var tail = new byte[(entryLbaSpan + 1) * sector];
		entries.CopyTo(tail, 0);
		// The backup header takes the last sector and refers to the backup entries, which sit
		// directly before it.
		WriteGptHeader(tail.AsSpan(entryLbaSpan * sector, sector), myLba: diskSectors - 1, alternateLba: 1, firstUsable, lastUsable, diskId, entryLba: diskSectors - 1 - entryLbaSpan, entriesCrc);

		// The tail offset in bytes equals the backup entry LBA times the sector size, so the tail
		// ends exactly at the end of the disk.
		return new(head, tail, (diskSectors - 1 - entryLbaSpan) * sector);
	}

	static byte[] BuildGptEntries(PartitionTable table, int sector)
	{
		var entries = new byte[PartitionTableImage.GptEntryCount * PartitionTableImage.GptEntrySize];
		var index = 0;
		foreach (var partition in table.Partitions)
		{
			// A table with more than 128 partitions throws instead of silently dropping entries.
			if (index >= PartitionTableImage.GptEntryCount) throw new ArgumentException($"A GPT disk holds at most {PartitionTableImage.GptEntryCount} partitions.", nameof(table));

			var entry = entries.AsSpan(index * PartitionTableImage.GptEntrySize, PartitionTableImage.GptEntrySize);
			WriteGuid(entry, ParseGuid(partition.TypeId));
			// A partition without an identifier receives a new random GUID, so two builds of the
			// same table differ in these bytes.
			WriteGuid(entry[16..], partition.PartitionId ?? Guid.NewGuid());
			System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(entry[32..], partition.Offset / sector);
			// GPT stores an inclusive last LBA, while End is exclusive; a partition at offset 1
			// MiB, 1 MiB long at 512 B per sector gets 2048..4095.
			System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(entry[40..], partition.End / sector - 1);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(entry[48..], partition.Attributes);
			WriteName(entry[56..], partition.Name);
			index++;
		}
		return entries;
	}

	static void WriteGptHeader(Span<byte> destination, long myLba, long alternateLba, long firstUsable, long lastUsable, Guid diskId, long entryLba, uint entriesCrc)
	{
		GptSignature.CopyTo(destination);                                      // the "EFI PART" signature
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], 0x00010000); // revision 1.0
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[12..], GptHeaderSize);        // the header size — up to the CRC-32
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], 0);         // the CRC-32 itself is computed afterwards
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], 0);         // reserved
		System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(destination[24..], myLba);
		System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(destination[32..], alternateLba);
		System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(destination[40..], firstUsable);
		System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(destination[48..], lastUsable);
		WriteGuid(destination[56..], diskId);
		System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(destination[72..], entryLba);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[80..], PartitionTableImage.GptEntryCount);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[84..], PartitionTableImage.GptEntrySize);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[88..], entriesCrc);
		// The CRC covers the first 92 bytes with its own field still zero, so the zeroing step
		// earlier must stay before this line.
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], Crc32(destination[..GptHeaderSize])); // the header CRC-32 (4 B at 16..20)
	}

	static byte[] BuildProtectiveMbr(PartitionTable table, int sector, long diskSectors)
	{
		var mbr = new byte[sector];
		var entry = mbr.AsSpan(446, 16);                                                // one partition entry of the full disk
		entry[0] = 0x00;                                                                // not bootable
		entry[1] = 0x00; entry[2] = 0x02; entry[3] = 0x00;                              // CHS: cylinder 0, head 0, sector 2 — immediately after the MBR
		entry[4] = 0xEE;                                                                // the GPT type               (protective partition)
		entry[5] = 0xFF; entry[6] = 0xFF; entry[7] = 0xFF;                              // CHS: the maximum (the disk does not fit into CHS)
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], 1);                          // starting LBA   — the GPT header
		// The size field is 32 bits, so on disks larger than 2^32 sectors the protective partition
		// is clamped to 0xFFFFFFFF.
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint) Math.Min(diskSectors - 1, uint.MaxValue)); // the size of the partition
		mbr[510] = 0x55; mbr[511] = 0xAA;                                               // the MBR signature
		return mbr;
	}

	static byte[] BuildMbr(PartitionTable table, int sector)
	{
		// only the primary partitions go into the MBR itself — the logical ones are in the chain
		var chain = MbrExtended.Of(table);

		var primary = chain.Primary;
		if (primary.Count > PartitionTable.MbrPrimaryPartitionLimit) throw new ArgumentException($"An MBR disk holds at most {PartitionTable.MbrPrimaryPartitionLimit} primary partitions.", nameof(table));

		var mbr = new byte[sector];
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(440), ParseMbrSignature(table.DiskId)); // the disk signature (the Identifier)

		var index = 0;
		foreach (var partition in primary)
		{
			var entry = mbr.AsSpan(446 + index * 16, 16);
			entry[0] = partition.IsBootable ? (byte) 0x80 : (byte) 0x00;
			entry[4] = ParseMbrType(partition.TypeId);
			entry[1] = 0xFE; entry[2] = 0xFF; entry[3] = 0xFF;                          // CHS of the partition start (the maximum while LBA is the only truth)
			entry[5] = 0xFE; entry[6] = 0xFF; entry[7] = 0xFF;                          // CHS of the partition end
			// Offsets and lengths past the 32-bit LBA range are clamped rather than wrapped, so
			// they stay saturated instead of pointing at a small wrong value.
			System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint) Math.Min(partition.Offset / sector, uint.MaxValue));
			System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint) Math.Min(partition.Length / sector, uint.MaxValue));
			index++;
		}
		mbr[510] = 0x55; mbr[511] = 0xAA;
		return mbr;
	}

	static void WriteName(Span<byte> destination, string? name)
	{
		if (string.IsNullOrEmpty(name)) return;
		// A GPT name holds 36 UTF-16 characters (72 bytes); longer names are cut so the encoding
		// stays inside the entry.
		var text = name.Length > PartitionTableImage.GptNameChars ? name[..PartitionTableImage.GptNameChars] : name;
		Encoding.Unicode.GetBytes(text.AsSpan(), destination);
	}

	static void WriteGuid(Span<byte> destination, Guid value) => value.TryWriteBytes(destination);

	/// <summary>
	/// An unparsable or empty identifier becomes the all-zero GUID, without throwing.
	/// </summary>
	static Guid ParseGuid(string? value) => Guid.TryParse(value, out var guid) ? guid : Guid.Empty;

	static uint ParseMbrSignature(string? value)
	{
		// Leading zeros and the characters of a "0x" prefix are stripped before parsing as hex;
		// text that does not parse yields 0.
		var text = value?.TrimStart('0', 'x', 'X');
		return uint.TryParse(text is { Length: > 0 } ? text : "0", System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;
	}

	static byte ParseMbrType(string? value)
	{
		var text = value?.TrimStart('0', 'x', 'X');
		return byte.TryParse(text is { Length: > 0 } ? text : "0", System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : (byte) 0;
	}
}
