using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Reads blocks out of a repository for restoration and verification.
/// </summary>
public sealed class BlockReader : IDisposable
{
    /// <summary>How many PACK files stay open at once.</summary>
    private const int MaxOpenPacks = 4;

    /// <summary>
    /// Each PACK file begins with these eight bytes, followed by a four-byte little-endian version:
    /// 12 bytes in all.
    /// </summary>
    private static readonly byte[] Magic = "MOBPACK\0"u8.ToArray();
    private const int HeaderSize = 12;
    private const int SupportedVersion = 1;

    private readonly BackupRepository _repository;
    private BlockCodec? _codec;

    /// <summary>
    /// The open streams and their opening order; when the cap is reached, the pack opened first is
    /// closed, whatever was used last.
    /// </summary>
    private readonly Dictionary<int, FileStream> _open = new();
    private readonly List<int> _order = [];

    public BlockReader(BackupRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    /// <summary>How long the *encoded* body of a block is, without reading it.</summary>
    public int StoredLength(ChunkId id) => Locate(id).Length;

    /// <summary>
    /// Reads the encoded block (framed, possibly encrypted) without decoding it, and
    /// returns its length. Used when copying between repositories, which carries the blocks as they are
    /// without opening them.
    /// </summary>
    public int Fetch(ChunkId id, Span<byte> destination)
    {
        var location = Locate(id);
        // A destination larger than the block is allowed; only the first Length bytes are filled.
        if (destination.Length < location.Length)
        {
            throw new ArgumentException($"Destination must be at least {location.Length} bytes.", nameof(destination));
        }

        var stream = OpenPack(location.PackNumber);
        // A positional read on the file handle: there is no shared position, and the read-ahead
        // buffer moves with it, so a seek would lose the buffer to every read. A long block is read in
        // pieces; one piece may be less than asked.
        var target = destination[..location.Length];
        var done = 0;
        try
        {
            while (done < target.Length)
            {
                var piece = RandomAccess.Read(stream.SafeFileHandle, target[done..], location.Offset + done);
                // A zero-byte read before the block is complete means the file ends before the
                // block does.
                if (piece == 0)
                {
                    throw new DamagedBackupException(BrokenPackMessage(location));
                }

                done += piece;
            }
        }
        catch (IOException e) when (VelsaNia.Engine.Errors.FriendlyErrors.Mark(e, VelsaNia.Engine.Errors.ErrorSide.Storage))
        {
        }

        return location.Length;
    }

    /// <summary>
    /// Reads the block and decodes it (checks the checksum, decrypts if needed, decompresses).
    /// <paramref name="destination"/> must be at least the block length
    /// (at most <see cref="RepositoryConfig.BlockSize"/>).
    /// </summary>
    public int Read(ChunkId id, Span<byte> destination)
    {
        var body = new byte[StoredLength(id)];
        Fetch(id, body);

        // The codec is made on first use and reused for every later block until the reader is
        // disposed.
        _codec ??= _repository.NewCodec();
        try
        {
            // The id is passed to the decoder so that a body belonging to a different block is
            // rejected.
            return _codec.Decode(body, id, destination);
        }
        catch (Exception e) when (e is CryptographicException or InvalidDataException)
        {
            throw new DamagedBackupException(Strings.ErrorBlockDamaged(id.ToString()), e);
        }
    }

    private BlockLocation Locate(ChunkId id)
    {
        if (!_repository.TryLocate(id, out var location))
        {
            throw new DamagedBackupException(Strings.ErrorRepoMissingBlock(id.ToString()));
        }

        return location;
    }

    private FileStream OpenPack(int number)
    {
        if (_open.TryGetValue(number, out var existing))
        {
            return existing;
        }

        var path = _repository.Layout.PackFile(number);
        if (!File.Exists(path))
        {
            // Pack numbers are shown with six digits, as in 000042.
            throw new DamagedBackupException(Strings.ErrorRepoMissingPack($"{number:D6}"));
        }

        FileStream stream;
        try
        {
            // The default buffer makes the read a byte-by-byte loop. A megabyte buffer pulls
            // the block in one go.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024);
        }
        catch (IOException e) when (VelsaNia.Engine.Errors.FriendlyErrors.Mark(e, VelsaNia.Engine.Errors.ErrorSide.Storage))
        {
            // Failing to open the PACK file is a fault of the repository storage.
            throw;
        }

        try
        {
            // The header is checked only when a pack is first opened; a pack found in the cache
            // was checked then.
            CheckHeader(stream, number);
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        // Eviction happens only after the new stream has opened and passed its check, so a failed
        // open leaves the cache unchanged.
        if (_order.Count == MaxOpenPacks)
        {
            var oldest = _order[0];
            _order.RemoveAt(0);
            _open[oldest].Dispose();
            _open.Remove(oldest);
        }

        _open[number] = stream;
        _order.Add(number);
        return stream;
    }

    private static void CheckHeader(FileStream stream, int number)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        try
        {
            stream.ReadExactly(header);
        }
        catch (EndOfStreamException)
        {
            throw new DamagedBackupException(Strings.ErrorRepoPackTruncated($"{number:D6}"));
        }

        if (!header[..8].SequenceEqual(Magic))
        {
            throw new DamagedBackupException(Strings.ErrorRepoNotAPack($"{number:D6}"));
        }

        var version = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        // Older versions are accepted; only a version newer than 1 is refused, and as a repository
        // error, not as damage.
        if (version > SupportedVersion)
        {
            throw new RepositoryException(Strings.ErrorRepoPackTooNew($"{number:D6}", version, SupportedVersion));
        }
    }

    private static string BrokenPackMessage(BlockLocation location) =>
        Strings.ErrorRepoPackShort($"{location.PackNumber:D6}", location.Offset);

    public void Dispose()
    {
        foreach (var stream in _open.Values)
        {
            stream.Dispose();
        }

        _open.Clear();
        _order.Clear();
        _codec?.Dispose();
        _codec = null;
    }
}
