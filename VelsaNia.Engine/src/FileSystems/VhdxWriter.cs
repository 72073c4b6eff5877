using System.Buffers.Binary;
using System.Numerics;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Writes a dynamically sized .vhdx file (VHDX format version 1): the file type
/// identifier, two headers and two copies of the region table in the first
/// megabyte, an empty log in the second, the metadata in the third, then the
/// Block Allocation Table and blocks of two megabytes.
///
/// Blocks are allocated as they are touched, at the end of the file, as
/// <see cref="DynamicVhdWriter"/> does for a .vhd, so a small volume restores
/// into a small file and the volume restore streams into it like any other writer.
/// </summary>
public sealed class VhdxWriter : IRandomAccessWriter, IRandomAccessReader
{
    /// The size of a block: two megabytes of data.
    public const int BlockSize = 2 * 1024 * 1024;
    /// The logical and physical sector size the disk reports.
    private const int Sector = 512;
    /// Every region, the log and every block start on a megabyte boundary.
    private const int Megabyte = 1024 * 1024;
    /// The header section fills the first megabyte, the log the second, the
    /// metadata the third, and the table starts the fourth.
    private const long LogOffset = Megabyte;
    private const long MetadataOffset = 2 * Megabyte;
    private const long TableOffset = 3 * Megabyte;
    /// Blocks covered by one sector bitmap block: 2^23 sectors of 512 bytes
    /// over 2 MiB blocks, 2048. The table holds a sector bitmap entry after
    /// each such run of block entries.
    private const long ChunkRatio = (1L << 23) * Sector / BlockSize;
    /// The state of a block entry whose block holds data; an entry of zero
    /// (not present) reads back as zeroes, as does a zero sector bitmap entry.
    private const ulong FullyPresent = 6;
    /// The largest image a .vhdx holds, 64 TiB.
    private const long MaximumLength = 64L << 40;

    private static readonly Guid TableRegion = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    private static readonly Guid MetadataRegion = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    private static readonly Guid FileParameters = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    private static readonly Guid VirtualDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    private static readonly Guid Page83Data = new("BECA12AB-B2E6-4523-93EF-C309E000C746");
    private static readonly Guid LogicalSectorSize = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
    private static readonly Guid PhysicalSectorSize = new("CDA348C7-445D-4471-9CC9-E9885251C556");

    private readonly FileStream _stream;
    private readonly ulong[] _table;
    private long _nextFree;

    public VhdxWriter(string path, long length, bool overwrite = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (length <= 0 || length % Sector != 0)
            throw new IOException(Strings.ErrorImageSizeNotMultiple(length));
        if (length > MaximumLength)
            throw new IOException(Strings.ErrorImageTooBigForVhd(length, MaximumLength));
        Length = length;
        _table = new ulong[TableEntries(length)];
        // The first block starts after the table, which is padded to a whole megabyte.
        _nextFree = FileBytes(length, 0);
        _stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, 1024 * 1024);
        _stream.SetLength(_nextFree);
        // The header section and the metadata never change; only the table is written again.
        RandomAccess.Write(_stream.SafeFileHandle, BuildFront(), 0);
        RandomAccess.Write(_stream.SafeFileHandle, BuildMetadata(length), MetadataOffset);
        WriteTable();
    }

    public long Length { get; }

    /// <summary>
    /// The size of a .vhdx file for a <paramref name="diskSizeBytes"/>-byte disk
    /// once <paramref name="allocatedBlocks"/> of its 2 MiB blocks hold data.
    /// </summary>
    public static long FileBytes(long diskSizeBytes, long allocatedBlocks) =>
        TableOffset + TableBytes(TableEntries(diskSizeBytes)) + allocatedBlocks * BlockSize;

    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0 || offset + data.Length > Length)
            throw new IOException(Strings.ErrorImageWritePastEnd(data.Length, offset, Length));
        while (!data.IsEmpty)
        {
            // A write that spans a block boundary is split, and each part goes to its own block.
            var block = offset / BlockSize;
            var inBlock = (int)(offset % BlockSize);
            var take = Math.Min(data.Length, BlockSize - inBlock);
            RandomAccess.Write(_stream.SafeFileHandle, data[..take], Allocate(block) + inBlock);
            offset += take;
            data = data[take..];
        }
    }

    /// <summary>Reads back what was written; a block never written reads as zeroes.</summary>
    public void ReadExact(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset + buffer.Length > Length)
            throw new EndOfStreamException();
        while (!buffer.IsEmpty)
        {
            var block = offset / BlockSize;
            var inBlock = (int)(offset % BlockSize);
            var take = Math.Min(buffer.Length, BlockSize - inBlock);
            var entry = _table[block + block / ChunkRatio];
            if (entry == 0) buffer[..take].Clear();
            else RandomAccess.Read(_stream.SafeFileHandle, buffer[..take], (long)(entry & ~0xFFFFFUL) + inBlock);
            offset += take;
            buffer = buffer[take..];
        }
    }

    /// The file offset of the block, allocated at the end of the file on first use.
    private long Allocate(long block)
    {
        // Each run of ChunkRatio block entries is followed by a sector bitmap entry.
        var index = block + block / ChunkRatio;
        var entry = _table[index];
        // The entry keeps the offset in megabytes from bit 20 up, which is the offset itself.
        if (entry != 0) return (long)(entry & ~0xFFFFFUL);
        var location = _nextFree;
        _table[index] = (ulong)location | FullyPresent;
        _nextFree = location + BlockSize;
        // Sectors of the block never written read back as the zeroes the extended file holds.
        _stream.SetLength(_nextFree);
        return location;
    }

    /// Writes the Block Allocation Table a fresh file is opened by, and flushes the file to disk.
    public void Flush()
    {
        WriteTable();
        _stream.Flush(flushToDisk: true);
    }

    /// Writes the table at its own offset, so nothing moves the file position and
    /// nothing is buffered behind the reported length.
    private void WriteTable()
    {
        var table = new byte[_table.Length * 8];
        for (var i = 0; i < _table.Length; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan(i * 8), _table[i]);
        RandomAccess.Write(_stream.SafeFileHandle, table, TableOffset);
    }

    /// The first 320 KiB: the file type identifier, the two headers at 64 and 128 KiB,
    /// and the two region tables at 192 and 256 KiB.
    private byte[] BuildFront()
    {
        var front = new byte[320 * 1024];
        "vhdxfile"u8.CopyTo(front);
        var fileWrite = Guid.NewGuid();
        var dataWrite = Guid.NewGuid();
        for (var copy = 0; copy < 2; copy++)
        {
            // Both headers are valid; the second, with the higher sequence number, is current.
            var header = front.AsSpan((copy + 1) * 64 * 1024, 4096);
            "head"u8.CopyTo(header);
            BinaryPrimitives.WriteUInt64LittleEndian(header[8..], (ulong)copy);
            fileWrite.TryWriteBytes(header[16..]);
            dataWrite.TryWriteBytes(header[32..]);
            // The log GUID stays zero: the log at LogOffset is empty and nothing is replayed.
            BinaryPrimitives.WriteUInt16LittleEndian(header[66..], 1);   // version
            BinaryPrimitives.WriteUInt32LittleEndian(header[68..], Megabyte);
            BinaryPrimitives.WriteInt64LittleEndian(header[72..], LogOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(header[4..], Crc32C(header));

            var regions = front.AsSpan((copy + 3) * 64 * 1024, 64 * 1024);
            "regi"u8.CopyTo(regions);
            BinaryPrimitives.WriteUInt32LittleEndian(regions[8..], 2);
            WriteRegion(regions[16..], TableRegion, TableOffset, TableBytes(_table.Length));
            WriteRegion(regions[48..], MetadataRegion, MetadataOffset, Megabyte);
            BinaryPrimitives.WriteUInt32LittleEndian(regions[4..], Crc32C(regions));
        }
        return front;
    }

    /// A region entry that every reader must understand.
    private static void WriteRegion(Span<byte> entry, Guid id, long offset, long length)
    {
        id.TryWriteBytes(entry);
        BinaryPrimitives.WriteInt64LittleEndian(entry[16..], offset);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[24..], (uint)length);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[28..], 1);
    }

    /// The metadata table and its five items, which follow the 64 KiB table.
    private static byte[] BuildMetadata(long length)
    {
        var metadata = new byte[64 * 1024 + 40];
        var span = metadata.AsSpan();
        "metadata"u8.CopyTo(span);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], 5);
        var items = span[(64 * 1024)..];
        // File parameters: the block size, blocks that may be left unallocated, no parent.
        BinaryPrimitives.WriteUInt32LittleEndian(items, BlockSize);
        BinaryPrimitives.WriteInt64LittleEndian(items[8..], length);
        Guid.NewGuid().TryWriteBytes(items[16..]);   // the virtual disk ID
        BinaryPrimitives.WriteUInt32LittleEndian(items[32..], Sector);
        BinaryPrimitives.WriteUInt32LittleEndian(items[36..], Sector);
        // Every item is required; all but the file parameters describe the virtual disk.
        (Guid Id, int Offset, int Length, uint Flags)[] entries =
        [
            (FileParameters, 0, 8, 4),
            (VirtualDiskSize, 8, 8, 6),
            (Page83Data, 16, 16, 6),
            (LogicalSectorSize, 32, 4, 6),
            (PhysicalSectorSize, 36, 4, 6),
        ];
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = span[(32 + i * 32)..];
            entries[i].Id.TryWriteBytes(entry);
            BinaryPrimitives.WriteInt32LittleEndian(entry[16..], 64 * 1024 + entries[i].Offset);
            BinaryPrimitives.WriteInt32LittleEndian(entry[20..], entries[i].Length);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[24..], entries[i].Flags);
        }
        return metadata;
    }

    /// Block entries for every block, a last partial one included, and a sector bitmap
    /// entry after each full run of ChunkRatio of them; a disk that is not differencing
    /// needs none after the last run.
    private static long TableEntries(long length)
    {
        var blocks = (length + BlockSize - 1) / BlockSize;
        return blocks + (blocks - 1) / ChunkRatio;
    }

    private static long TableBytes(long entries) => (entries * 8 + Megabyte - 1) / Megabyte * Megabyte;

    /// <summary>
    /// CRC-32C (Castagnoli) of <paramref name="data"/>, whose own checksum field the
    /// caller has left zero.
    /// </summary>
    private static uint Crc32C(ReadOnlySpan<byte> data)
    {
        var crc = uint.MaxValue;
        foreach (var b in data) crc = BitOperations.Crc32C(crc, b);
        return ~crc;
    }

    public void Dispose()
    {
        // The table is written out on dispose only while the handle is still open, so a second
        // call does not touch a closed file.
        if (!_stream.SafeFileHandle.IsClosed) WriteTable();
        _stream.Dispose();
    }
}
