/*
 * Writes and reads a snapshot manifest as one binary file: an 8-byte magic, an int32 format
 * version, a length-prefixed UTF-8 JSON header, a length-prefixed JSON disk layout (length 0 when
 * absent), a counted list of 16-byte extents and a counted array of fixed-size chunk ids. Save
 * writes these parts in that order, and Load reads them back in the same order with bounds checks.
 * ReadHeader and ReadDiskLayout read only the front of the file. Every reader starts with
 * ReadAndCheckMagic, which leaves the reader just past the version field.
 */
namespace VelsaNia.Engine.Repository;

using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Resources;

/// <summary>
/// Snapshot file: magic + format version + header + optional disk layout + extent list + block list.
/// </summary>
public sealed class SnapshotManifest
{
    /// <summary>
    /// Highest format version that can be read; Save always stamps this value and ReadAndCheckMagic
    /// rejects anything larger.
    /// </summary>
    private const int Version = 2;
    private const int VersionWithDiskLayout = 2;

    private static readonly byte[] Magic = "MOBSNAP\0"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public required SnapshotHeader Header { get; init; }
    public DiskLayout Disk { get; init; }
    public required IReadOnlyList<(long Offset, long Length)> Extents { get; init; }
    public required IReadOnlyList<ChunkId> Blocks { get; init; }

    public void Save(string path)
    {
        // CreateNew makes the call throw when a file already exists at the path, so Save never
        // overwrites an existing snapshot.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(Version);

        var headerJson = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Header, JsonOptions));
        writer.Write(headerJson.Length);
        writer.Write(headerJson);

        var diskJson = Disk is null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(Disk.ToJson());
        writer.Write(diskJson.Length);
        if (diskJson.Length != 0) writer.Write(diskJson);

        writer.Write(Extents.Count);
        foreach (var (offset, length) in Extents) { writer.Write(offset); writer.Write(length); }

        writer.Write(Blocks.Count);
        // All ids go into one buffer written with a single call, id i at offset i * ChunkId.Size;
        // e.g. 3 blocks take 3 * ChunkId.Size bytes.
        var bytes = new byte[Blocks.Count * ChunkId.Size];
        for (var i = 0; i < Blocks.Count; i++) Blocks[i].WriteTo(bytes.AsSpan(i * ChunkId.Size));
        writer.Write(bytes);
        // flushToDisk also asks the OS to push its own buffers to the device, not just the
        // stream's buffer.
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Reads only the header (not the disk layout, extents or block list).</summary>
    public static SnapshotHeader ReadHeader(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        ReadAndCheckMagic(reader);
        var headerLength = reader.ReadInt32();
        // Header JSON must be 1 byte to 1 MiB; a zero, negative or larger length means a damaged
        // file.
        if (headerLength is <= 0 or > (1 << 20)) throw new InvalidDataException(Strings.ErrorSnapshotHeaderLength);
        var headerJson = reader.ReadBytes(headerLength);
        return JsonSerializer.Deserialize<SnapshotHeader>(Encoding.UTF8.GetString(headerJson))
               ?? throw new InvalidDataException(Strings.ErrorSnapshotHeaderUnreadable);
    }

    /// <summary>Reads only the disk layout, or null for older files or a snapshot without one.</summary>
    public static DiskLayout ReadDiskLayout(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        if (ReadAndCheckMagic(reader) < VersionWithDiskLayout) return null;
        var headerLength = reader.ReadInt32();
        // Skips the header JSON unparsed by seeking past its length from the current position.
        stream.Seek(headerLength, SeekOrigin.Current);
        var diskLength = reader.ReadInt32();
        // Unlike Load, a zero, negative or over-16-MiB length yields null here instead of an
        // exception.
        return diskLength is > 0 and <= (1 << 24)
            ? DiskLayout.FromJson(Encoding.UTF8.GetString(reader.ReadBytes(diskLength)))
            : null;
    }

    public static SnapshotManifest Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        var version = ReadAndCheckMagic(reader);

        var headerLength = reader.ReadInt32();
        if (headerLength is <= 0 or > (1 << 20)) throw new InvalidDataException(Strings.ErrorSnapshotHeaderLength);
        var headerJson = reader.ReadBytes(headerLength);
        var header = JsonSerializer.Deserialize<SnapshotHeader>(Encoding.UTF8.GetString(headerJson))
                     ?? throw new InvalidDataException(Strings.ErrorSnapshotHeaderUnreadable);

        DiskLayout disk = null;
        if (version >= VersionWithDiskLayout)
        {
            var diskLength = reader.ReadInt32();
            // Zero is valid and means no layout; only negative lengths or lengths over 16 MiB are
            // rejected.
            if (diskLength is < 0 or > (1 << 24)) throw new InvalidDataException(Strings.ErrorSnapshotLayoutLength);
            if (diskLength > 0) disk = DiskLayout.FromJson(Encoding.UTF8.GetString(reader.ReadBytes(diskLength)));
        }

        var extentCount = reader.ReadInt32();
        // Each extent takes 16 bytes, so the count cannot exceed the remaining bytes divided by
        // 16; e.g. with 100 bytes left at most 6 fit, and a count of 7 is rejected before the list
        // is allocated.
        if (extentCount < 0 || extentCount > (stream.Length - stream.Position) / 16)
            throw new InvalidDataException(Strings.ErrorSnapshotIncomplete);
        var extents = new List<(long, long)>(extentCount);
        for (var i = 0; i < extentCount; i++) extents.Add((reader.ReadInt64(), reader.ReadInt64()));

        var blockCount = reader.ReadInt32();
        // The int.MaxValue / ChunkId.Size bound keeps blockCount * ChunkId.Size from overflowing
        // int below; the remaining-length bound rejects counts the file cannot hold.
        if (blockCount < 0 || blockCount > int.MaxValue / ChunkId.Size || blockCount > (stream.Length - stream.Position) / ChunkId.Size)
            throw new InvalidDataException(Strings.ErrorSnapshotIncomplete);
        // Exact count - a short read mid-array would hide truncation and forge the snapshot.
        var idBytes = reader.ReadBytes(blockCount * ChunkId.Size);
        if (idBytes.Length != blockCount * ChunkId.Size) throw new InvalidDataException(Strings.ErrorSnapshotIncomplete);
        var blocks = new List<ChunkId>(blockCount);
        for (var i = 0; i < blockCount; i++) blocks.Add(ChunkId.FromBytes(idBytes.AsSpan(i * ChunkId.Size, ChunkId.Size)));

        return new SnapshotManifest { Header = header, Disk = disk, Extents = extents, Blocks = blocks };
    }

    /// <summary>
    /// Reads the magic and version at the current position, which every caller expects to be the
    /// file start; older versions pass and are returned so callers can branch, while newer ones
    /// throw.
    /// </summary>
    private static int ReadAndCheckMagic(BinaryReader reader)
    {
        if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException(Strings.ErrorSnapshotNotASnapshot);
        var version = reader.ReadInt32();
        if (version > Version)
            throw new InvalidDataException(Strings.ErrorSnapshotTooNew(version, Version));
        return version;
    }
}
