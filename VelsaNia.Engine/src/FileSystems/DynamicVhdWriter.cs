using System.Buffers.Binary;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Writes a dynamically sized .vhd file: a 512-byte copy of the footer at the
/// front so the partly filled file opens, the same footer again at the end, a
/// dynamic header with the Block Allocation Table, and blocks of two megabytes
/// holding 512-byte data sectors under a 512-byte block allocation bitmap.
///
/// Blocks are allocated as they are touched, at the end of the file, so a small
/// NTFS volume restores into a small file instead of the size of the volume it is
/// laid over, and the data is not read twice: the volume restore streams into it
/// like any other writer.
/// </summary>
public sealed class DynamicVhdWriter : IRandomAccessWriter, IRandomAccessReader
{
    /// The size of a block: two megabytes of data sectors.
    public const int BlockSize = 2 * 1024 * 1024;
    /// The sector size, and the size of the footer.
    private const int Sector = 512;
    /// Header: cookie, data offset, table offset, version, block count and size,
    /// checksum, then the parent, which a fresh file that is not a differencing
    /// disk leaves zero.
    private const int HeaderSize = 1024;
    /// The header directly after the footer copy at the front of the file,
    /// and the table behind it.
    private const long TableOffset = 1536;
    /// <summary>
    /// A table entry with every bit set marks a block with no data, which reads back as zeroes.
    /// </summary>
    private const uint Unallocated = 0xFFFFFFFF;
    /// The largest image a .vhd holds, 2040 GiB.
    private const long MaximumLength = 2190433320960;

    /// The dynamic header's cookie.
    private static readonly byte[] HeaderCookie = [.. "cxsparse"u8];

    private readonly FileStream _stream;
    private readonly byte[] _footer;
    private readonly uint[] _table;
    private readonly int _bitmapSectors;
    private long _nextFreeSector;

    public DynamicVhdWriter(string path, long length, bool overwrite = false,
        DateTimeOffset? created = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (length <= 0 || length % Sector != 0)
            throw new IOException(Strings.ErrorImageSizeNotMultiple(length));
        // The footer's current size is a 32-bit count of sectors.
        if (length > MaximumLength)
            throw new IOException(Strings.ErrorImageTooBigForVhd(length, MaximumLength));
        Length = length;
        _footer = VhdFooter.Create(length, created ?? DateTimeOffset.Now, true);
        // Rounded up, so a last partial block still gets an entry; 3 MiB gives 2 blocks.
        var blocks = (int)((length + BlockSize - 1) / BlockSize);
        _table = new uint[blocks];
        Array.Fill(_table, Unallocated);
        // One sector of bitmap: 4096 sectors in a block need 4096 bits, which is 512 bytes.
        _bitmapSectors = AlignUp(Sector, Sector) / Sector;
        // The first block starts after the front footer, the header and the table. For 2 blocks
        // the table is padded to 512 bytes, so blocks start at sector (1536 + 512) / 512 = 4.
        _nextFreeSector = (TableOffset + TableBytes(blocks)) / Sector;
        _stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, 1024 * 1024);
        // The footer copy, the header and the table lead the file; the footer
        // again ends it.
        _stream.SetLength(_nextFreeSector * Sector + Sector);
        WriteStructures();
    }

    public long Length { get; }

    /// How many of its blocks hold data, the rest reading back as zeroes.
    public int AllocatedBlocks => _table.Count(entry => entry != Unallocated);

    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0 || offset + data.Length > Length)
            throw new IOException(Strings.ErrorImageWritePastEnd(data.Length, offset, Length));
        while (!data.IsEmpty)
        {
            // A write that spans a block boundary is split, and each part goes to its own block.
            var block = (int)(offset / BlockSize);
            var inBlock = (int)(offset % BlockSize);
            var take = Math.Min(data.Length, BlockSize - inBlock);
            // Past its copied footer, the file holds each allocated block in
            // turn: the data sectors under this block's own bitmap.
            var location = Allocate(block) + _bitmapSectors;
            RandomAccess.Write(_stream.SafeFileHandle, data[..take], location * Sector + inBlock);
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
            var block = (int)(offset / BlockSize);
            var inBlock = (int)(offset % BlockSize);
            var take = Math.Min(buffer.Length, BlockSize - inBlock);
            if (_table[block] == Unallocated) buffer[..take].Clear();
            else RandomAccess.Read(_stream.SafeFileHandle, buffer[..take], (_table[block] + _bitmapSectors) * (long)Sector + inBlock);
            offset += take;
            buffer = buffer[take..];
        }
    }

    private long Allocate(int block)
    {
        var entry = _table[block];
        if (entry != Unallocated) return entry;
        var location = _nextFreeSector;
        // The table keeps sector numbers in 32 bits; checked throws instead of wrapping if a
        // location grows past that.
        _table[block] = checked((uint)location);
        // Each block takes one bitmap sector and 4096 data sectors, 4097 in all.
        _nextFreeSector = location + _bitmapSectors + BlockSize / Sector;
        // Room for the new block and the footer behind it.
        _stream.SetLength(_nextFreeSector * Sector + Sector);
        var bitmap = new byte[_bitmapSectors * Sector];
        // Every sector of the block is marked present, so sectors never written read back as the
        // zeroes the extended file holds.
        Array.Fill(bitmap, (byte)0xFF);
        RandomAccess.Write(_stream.SafeFileHandle, bitmap, location * Sector);
        return location;
    }

    /// Writes the footer copy and dynamic header a fresh file is opened by,
    /// together with the table, and flushes the file to disk.
    public void Flush()
    {
        WriteStructures();
        _stream.Flush(flushToDisk: true);
    }

    /// Writes the footer copy, the dynamic header, the Block Allocation Table,
    /// and the footer again at the end; each at its own offset, so nothing
    /// moves the file position the writer works from and nothing is buffered
    /// behind the reported length.
    private void WriteStructures()
    {
        var file = _stream.SafeFileHandle;
        RandomAccess.Write(file, _footer, 0);
        RandomAccess.Write(file, BuildHeader(), Sector);
        RandomAccess.Write(file, BuildTable(), TableOffset);
        RandomAccess.Write(file, _footer, _stream.Length - Sector);
    }

    private byte[] BuildHeader()
    {
        var header = new byte[HeaderSize];
        var span = header.AsSpan();
        HeaderCookie.CopyTo(span);
        // The header has no next structure, so the offset is all ones.
        BinaryPrimitives.WriteUInt64BigEndian(span[8..], ulong.MaxValue);   // unused data offset
        BinaryPrimitives.WriteInt64BigEndian(span[16..], TableOffset);
        BinaryPrimitives.WriteUInt32BigEndian(span[24..], 0x00010000);
        BinaryPrimitives.WriteInt32BigEndian(span[28..], _table.Length);
        BinaryPrimitives.WriteInt32BigEndian(span[32..], BlockSize);
        // The checksum field is zeroed before the sum is taken, as Checksum expects.
        BinaryPrimitives.WriteUInt32BigEndian(span[36..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(span[36..], Checksum(header));
        return header;
    }

    private byte[] BuildTable()
    {
        var table = new byte[TableBytes(_table.Length)];
        for (var i = 0; i < _table.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(i * 4), _table[i]);
        // Padding to the next sector, if any, is filled with 0xFF.
        table.AsSpan(_table.Length * 4).Fill(0xFF);
        return table;
    }

    private static int TableBytes(int blocks) => AlignUp(blocks * 4, Sector);

    private static int AlignUp(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    /// <summary>
    /// The ones' complement of the sum of every byte of <paramref name="header"/>
    /// except its own four, which the caller has zeroed first.
    /// </summary>
    private static uint Checksum(byte[] header)
    {
        uint sum = 0;
        foreach (var b in header) sum += b;
        return ~sum;
    }

    public void Dispose()
    {
        // Structures are written out on dispose only while the handle is still open, so a second
        // call does not touch a closed file.
        if (!_stream.SafeFileHandle.IsClosed) WriteStructures();
        _stream.Dispose();
    }
}
