using System.Buffers;
using System.Diagnostics;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Chunking;

/// <summary>
/// Splits a volume into content-addressed blocks and finds out how much there really is: the
/// bytes are split at the same boundaries a backup would use, and the blocks that are
/// identical are counted once.
///
/// <para>Reads through an <see cref="ExtentMap"/> rather than from offset 0, so what the map leaves
/// out is never read or hashed. Reads in large batches for sequential I/O; hashes the blocks in
/// each batch in parallel across cores (I/O stays sequential). Only the fingerprints are kept, not
/// the blocks, so memory does not grow with the volume.</para>
/// </summary>
public sealed class VolumeChunker
{
    /// <summary>
    /// 1 MiB. Any other size must be a power of two, as the constructor checks.
    /// </summary>
    public const int DefaultBlockSize = 1024 * 1024;

    /// <summary>
    /// 64 MiB, a multiple of every power-of-two block size up to itself, so only the last batch of
    /// a run can end in a partial block.
    /// </summary>
    private const int BatchSize = 64 * 1024 * 1024;

    private readonly IRandomAccessReader _reader;
    private readonly IContentHasher _hasher;
    private readonly int _blockSize;

    public VolumeChunker(IRandomAccessReader reader, IContentHasher hasher, int blockSize = DefaultBlockSize)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(hasher);

        // A power of two has one bit set, so x & (x - 1) is 0; for example 4096 & 4095 = 0, while
        // 3000 & 2999 is not.
        if (blockSize <= 0 || (blockSize & (blockSize - 1)) != 0)
            throw new ArgumentException("The block size must be a power of two.", nameof(blockSize));

        _reader = reader;
        _hasher = hasher;
        _blockSize = blockSize;
    }

    /// <summary>
    /// A block codec for each parallel worker, so compressing a backup can be measured to the byte instead
    /// of guessed. The workers encode a batch's new blocks once its hashing is done; one codec per worker keeps
    /// them from waiting on each other. Null skips the measurement, as when only finding what to back up.
    /// </summary>
    public Func<BlockCodec>? CodecFactory { get; init; }

    /// <summary>Chunks <paramref name="map"/> from the reader and counts what there is.</summary>
    /// <param name="progress">Called as the scan advances; may be null.</param>
    public ChunkScanResult Scan(ExtentMap map, long volumeLength,
                                Action<ChunkScanProgress>? progress = null,
                                CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(map);

        var stopwatch = Stopwatch.StartNew();
        // Sized for the case of every block being unique, which avoids rehashing; capped so a huge
        // map cannot overflow the int capacity.
        var seen = new HashSet<ChunkId>(
            (int)Math.Min(int.MaxValue, map.TotalBytes / _blockSize + 1));

        long bytesRead = 0, blockCount = 0, uniqueBytes = 0, zeroBlocks = 0;
        long storedBytes = 0, incompressibleBlocks = 0;
        var taskTotal = PlannedBytes(map, volumeLength);
        var buffer = ArrayPool<byte>.Shared.Rent(BatchSize);

        try
        {
            foreach (var batch in Batches(map, volumeLength))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The cast holds because every batch is at most BatchSize, 64 MiB.
                var length = (int)batch.Length;
                _reader.ReadExact(batch.Offset, buffer.AsSpan(0, length));

                // Rounds up, so the last block may be partial: for a 2.5 MiB batch with 1 MiB
                // blocks this gives 3 blocks, the last 0.5 MiB.
                var blocks = (length + _blockSize - 1) / _blockSize;
                var ids = new ChunkId[blocks];
                var zero = new bool[blocks];

                // Fingerprinting and zero-checking dominate CPU. Run it in parallel across cores;
                // each index is written by exactly one iteration, so there is no shared state to lock.
                Parallel.For(0, blocks, index =>
                {
                    var start = index * _blockSize;
                    var slice = buffer.AsSpan(start, Math.Min(_blockSize, length - start));
                    ids[index] = _hasher.Compute(slice);
                    // A block counts as zero when no byte differs from 0; zero blocks are still
                    // hashed and deduplicated like any other.
                    zero[index] = slice.ContainsAnyExcept((byte)0) is false;
                });

                // The dedup set is not thread-safe, so this bookkeeping stays sequential.
                // The blocks that are new are remembered, and their compressed size found below, so
                // the estimate only looks at what a backup would actually store.
                var newBlocks = new List<int>();
                for (var index = 0; index < blocks; index++)
                {
                    var blockLength = Math.Min(_blockSize, length - index * _blockSize);

                    blockCount++;
                    if (zero[index]) zeroBlocks++;

                    // Add returns false for a fingerprint seen before, in this batch or an earlier
                    // one, so only the first copy counts towards the unique bytes.
                    if (seen.Add(ids[index]))
                    {
                        uniqueBytes += blockLength;
                        newBlocks.Add(index);
                    }
                }

                // Measuring needs the bytes compressed, which costs CPU; so it runs only when a codec
                // factory was given.
                if (CodecFactory is { } factory && newBlocks.Count > 0)
                {
                    var sizes = new int[newBlocks.Count];
                    var incompressible = new bool[newBlocks.Count];

                    // Each worker gets its own codec from the factory, and the factory's codecs
                    // are disposed once that worker finishes.
                    Parallel.For(
                        0, newBlocks.Count,
                        factory,
                        (position, _, codec) =>
                        {
                            var index = newBlocks[position];
                            var start = index * _blockSize;
                            var slice = buffer.AsSpan(start, Math.Min(_blockSize, length - start));

                            // The output buffer is 17 bytes larger than the block, leaving room
                            // beyond the data for raw blocks that do not shrink.
                            var holder = ArrayPool<byte>.Shared.Rent(slice.Length + BlockCodec.Overhead);
                            try
                            {
                                var result = codec.Encode(slice, ids[index], holder);
                                sizes[position] = result.StoredLength;
                                incompressible[position] = result.Encoding == BlockEncoding.Raw;
                            }
                            finally
                            {
                                ArrayPool<byte>.Shared.Return(holder);
                            }

                            return codec;
                        },
                        codec => codec.Dispose());

                    // Totals are added up after the parallel loop, so the long counters are
                    // written by one thread only.
                    for (var i = 0; i < sizes.Length; i++)
                    {
                        storedBytes += sizes[i];
                        if (incompressible[i]) incompressibleBlocks++;
                    }
                }

                bytesRead += length;
                // The unique count reported is seen.Count, which covers every batch read so far.
                progress?.Invoke(new ChunkScanProgress(bytesRead, taskTotal, seen.Count, stopwatch.Elapsed));
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        stopwatch.Stop();

        // StoredBytes is left at 0 when there is no codec factory, which the result reads as "not
        // measured".
        return new ChunkScanResult(bytesRead, blockCount, seen.Count, uniqueBytes, zeroBlocks, stopwatch.Elapsed,
                                   storedBytes, incompressibleBlocks);
    }

    /// <summary>The bytes a scan of <paramref name="map"/> covers; see <see cref="BlockPlan.PlannedBytes"/>.</summary>
    public long PlannedBytes(ExtentMap map, long volumeLength) => BlockPlan.PlannedBytes(map, volumeLength, _blockSize);

    /// <summary>The batches a scan reads, in order; see <see cref="BlockPlan.Batches"/>.</summary>
    internal IEnumerable<Extent> Batches(ExtentMap map, long volumeLength) =>
        BlockPlan.Batches(map, volumeLength, _blockSize);
}
