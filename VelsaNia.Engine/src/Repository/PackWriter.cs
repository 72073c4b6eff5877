using System.Buffers.Binary;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Appends encoded blocks to PACK files: a 12-byte header ("MOBPACK\0" and a little-endian
/// version 1), then the bodies back to back, as <see cref="BlockReader"/> reads them. A new pack
/// is started when the next body would take the current one past the pack size. Single writer:
/// the caller holds the repository's write lock.
/// </summary>
public sealed class PackWriter : IDisposable
{
    private static readonly byte[] Magic = "MOBPACK\0"u8.ToArray();
    private const int HeaderSize = 12;
    private const int Version = 1;

    private readonly RepositoryLayout _layout;
    private readonly long _packSize;
    private readonly long? _continueAt;
    private readonly List<int> _created = [];

    private FileStream? _stream;
    private int _number;
    private long _position;
    /// <summary>Highest pack number on disk, read when the first pack is opened.</summary>
    private int _highest;

    /// <param name="layout">Layout of the repository the packs belong to.</param>
    /// <param name="packSize">Size a pack is not to pass; a body larger than it still gets a pack of its own.</param>
    /// <param name="continueAt">
    /// End of the last indexed block in the last pack. When given, the first block goes to that
    /// pack at this offset, and whatever an interrupted run left past it is cut off; without it,
    /// every block goes to new packs.
    /// </param>
    public PackWriter(RepositoryLayout layout, long packSize, long? continueAt = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        _layout = layout;
        _packSize = packSize;
        _continueAt = continueAt;
    }

    /// <summary>Bytes of encoded bodies written, headers not counted.</summary>
    public long BytesWritten { get; private set; }

    /// <summary>How many new packs this writer started (a continued pack is not counted).</summary>
    public int PacksCreated => _created.Count;

    /// <summary>Numbers of the packs this writer started, in order.</summary>
    public IReadOnlyList<int> CreatedPacks => _created;

    /// <summary>Appends one encoded block and returns where it landed.</summary>
    public BlockLocation Write(ReadOnlySpan<byte> encoded)
    {
        if (_stream is null)
            Open();
        else if (_position > HeaderSize && _position + encoded.Length > _packSize)
            StartNew();

        var location = new BlockLocation(_number, _position, encoded.Length);
        _stream!.Write(encoded);
        _position += encoded.Length;
        BytesWritten += encoded.Length;
        return location;
    }

    /// <summary>Pushes everything written so far through to the disk.</summary>
    public void Flush() => _stream?.Flush(true);

    private void Open()
    {
        _highest = _layout.PackFiles()
            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();

        if (_continueAt is { } end && end >= HeaderSize && _highest > 0)
        {
            var path = _layout.PackFile(_highest);
            // A pack shorter than its own indexed end is not the one the index speaks of.
            if (new FileInfo(path).Length >= end)
            {
                _stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read, bufferSize: 1024 * 1024);
                _stream.SetLength(end);
                _stream.Seek(end, SeekOrigin.Begin);
                _number = _highest;
                _position = end;
                return;
            }
        }

        StartNew();
    }

    private void StartNew()
    {
        Close();
        var number = _highest + 1;
        var path = _layout.PackFileInFolder(number);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew: a pack on disk is never overwritten.
        var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, bufferSize: 1024 * 1024);
        Span<byte> header = stackalloc byte[HeaderSize];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], Version);
        stream.Write(header);

        _stream = stream;
        _highest = number;
        _number = number;
        _position = HeaderSize;
        _created.Add(number);
    }

    // A full pack goes to the disk before it is let go, since index records may point into it.
    private void Close()
    {
        if (_stream is null) return;
        _stream.Flush(true);
        _stream.Dispose();
        _stream = null;
    }

    public void Dispose() => Close();
}
