/*
 * Backs up one volume. Run holds a write lock on the repository and streams the mapped extents in
 * batches through a single pooled buffer. For each batch it hashes the fixed-size blocks in
 * parallel and skips ids the repository already contains. It then encodes the remaining blocks in
 * parallel, using a codec per worker that is replaced and retried on cryptographic failure, and
 * stores them in block order. The store is committed only after the last batch, and the snapshot
 * manifest, which lists every block id in volume order, is saved after that.
 */
using System.Buffers;
using System.Diagnostics;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>Průběh zálohy: <c>Percent</c> je podíl přečtených bajtů z plánovaného objemu,
/// nikoli objemu uložených dat.</summary>
public readonly record struct BackupProgress(long BytesRead, long BytesTotal, long BytesWritten,
    long BlocksStored, long BlocksReused, TimeSpan Elapsed)
{
    /// <summary>
    /// If BytesTotal is zero, the result is 0 rather than a division by zero; for example, 32 MiB
    /// read of 128 MiB planned gives 25.
    /// </summary>
    public double Percent => BytesTotal > 0 ? BytesRead * 100.0 / BytesTotal : 0;
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesRead / Elapsed.TotalSeconds : 0;
    public TimeSpan Remaining
    {
        get
        {
            var speed = BytesPerSecond;
            // The remaining bytes are divided by the average speed so far: 100 MB left at 50 MB/s
            // gives 2 seconds. With no speed yet, the result is Zero.
            return speed > 0 ? TimeSpan.FromSeconds((BytesTotal - BytesRead) / speed) : TimeSpan.Zero;
        }
    }
}

public sealed record BackupResult(string SnapshotId, long BytesRead, long BytesWritten, long BlocksStored,
    long BlocksReused, int PacksCreated, TimeSpan Elapsed, int EncodeRetries = 0)
{
    public int BootPartitions { get; init; }
    public string? SystemGroupId { get; init; }
    public long UnreadableBytes { get; init; }
    public long UnreadableCount { get; init; }
    public bool HasHoles => UnreadableBytes > 0;
    /// <summary>
    /// This is bytes read per byte written: reading 1000 and writing 250 gives 4.0. It is 0 when
    /// nothing was written.
    /// </summary>
    public double Ratio => BytesWritten > 0 ? BytesRead / (double)BytesWritten : 0;
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesRead / Elapsed.TotalSeconds : 0;
}

/// <summary>
/// Záloha volume: čtení → hashování bloků → deduplikace → kódování → pack.
///
/// Záloha je streamovaná po dávkách (~64 MiB): každá dávka se přečte, zahashuje,
/// zdeduplikuje, zakóduje a uloží; commit proběhne po poslední dávce. Paměťová stopa
/// tak nezávisí na velikosti volume.
/// </summary>
public sealed class BackupOperation
{
    /// <summary>
    /// This is 67,108,864 bytes, and it is the size of the one buffer reused for every batch.
    /// </summary>
    private const int BatchSize = 64 << 20;
    private readonly BackupRepository _repository;

    public BackupOperation(BackupRepository repository) => _repository = repository
        ?? throw new ArgumentNullException(nameof(repository));

    /// <summary>Předává se do <c>BackupRepository.SaveSnapshot</c>; určuje, zda se záloha eviduje v historii.</summary>
    public bool RecordsHistory { get; init; } = true;

    public BackupResult Run(
        IRandomAccessReader reader,
        ExtentMap map,
        SnapshotHeader header,
        long volumeLength,
        DiskLayout? disk = null,
        Action<BackupProgress>? progress = null,
        int sectorSize = 512,
        CancellationToken cancellationToken = default)
    {
        // The lock is taken before the argument checks and lives until the method returns, so it
        // also covers SaveSnapshot.
        using var operationLock = _repository.Lock(RepositoryAccess.Write);

        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(header);

        var stopwatch = Stopwatch.StartNew();
        var blockSize = _repository.Config.BlockSize;
        var hasher = _repository.NewHasher();
        var resilient = new ResilientReader(reader, sectorSize, false);
        var chunker = new VolumeChunker(resilient, hasher, blockSize);

        // This total is used only as BytesTotal in progress reports.
        var plannedBytes = chunker.PlannedBytes(map, volumeLength);
        var blockIds = new List<ChunkId>();
        var extentIndex = map.Extents.Select(e => (e.Offset, e.Length)).ToList();
        long bytesRead = 0;
        // A one-element array lets parallel workers increment the counter with Interlocked through
        // ref retries[0], which a captured local cannot provide.
        var encodeRetries = new int[1];

        using var store = _repository.OpenStore();
        // Rent may return a larger array, so only the first length bytes of each batch are used.
        var buffer = ArrayPool<byte>.Shared.Rent(BatchSize);
        try
        {
            foreach (var batch in chunker.Batches(map, volumeLength))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The cast and the span both require every batch to fit within BatchSize.
                var length = (int)batch.Length;
                resilient.ReadExact(batch.Offset, buffer.AsSpan(0, length));

                // This is a ceiling division: 10000 bytes with 4096-byte blocks gives 3 blocks,
                // and the last one holds 1808 bytes.
                var blocks = (length + blockSize - 1) / blockSize;
                var ids = new ChunkId[blocks];
                // Each iteration writes only its own slot of ids, so the shared array needs no
                // locking.
                Parallel.For(0, blocks, index =>
                {
                    var start = index * blockSize;
                    var size = Math.Min(blockSize, length - start);
                    ids[index] = hasher.Compute(buffer.AsSpan(start, size));
                });

                var newBlocks = new List<int>();
                for (var index = 0; index < blocks; index++)
                {
                    // Every block id is recorded in volume order, whether reused or new, so the
                    // manifest can rebuild the whole volume.
                    blockIds.Add(ids[index]);
                    if (_repository.Contains(ids[index]))
                    {
                        continue;
                    }

                    newBlocks.Add(index);
                }

                store.BlocksReusedAdd(blocks - newBlocks.Count);

                if (newBlocks.Count > 0)
                {
                    EncodeAndStore(store, buffer, length, blockSize, ids, newBlocks, encodeRetries);
                }

                bytesRead += length;
                progress?.Invoke(new BackupProgress(
                    bytesRead, plannedBytes, store.BytesWritten, store.BlocksStored, store.BlocksReused, stopwatch.Elapsed));
            }

            // Cancellation or any exception inside the loop skips both Commit and SaveSnapshot.
            store.Commit();
        }
        finally
        {
            // The buffer goes back to the pool even on failure. It is returned without being
            // cleared.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        stopwatch.Stop();

        // The with-expression copies the header and fills in the totals. Unreadable stays null
        // when the reader found no holes.
        var manifest = new SnapshotManifest
        {
            Header = header with
            {
                BlockCount = blockIds.Count,
                StoredBytes = store.BytesWritten,
                ReusedBlocks = store.BlocksReused,
                Unreadable = resilient.HasHoles ? resilient.Unreadable.ToArray() : null,
                UnreadableBytes = resilient.UnreadableBytes
            },
            Disk = disk,
            Extents = extentIndex,
            Blocks = blockIds
        };
        _repository.SaveSnapshot(manifest, RecordsHistory);

        return new BackupResult(
            manifest.Header.Id,
            bytesRead,
            store.BytesWritten,
            store.BlocksStored,
            store.BlocksReused,
            store.PacksCreated,
            stopwatch.Elapsed,
            encodeRetries[0])
        {
            UnreadableBytes = resilient.UnreadableBytes,
            UnreadableCount = resilient.UnreadableCount
        };
    }

    /// <summary>
    /// Provede práci nad stavem. Při kryptografickém selhání stav zahodí, vytvoří čerstvý
    /// a pokus zopakuje, nejvýše <paramref name="attempts"/> pokusů celkem. Každé
    /// opakování se započítá do <c>retries[0]</c>.
    /// </summary>
    internal static TResult Retry<TState, TResult>(
        ref TState state,
        Func<TState> fresh,
        Func<TState, TResult> work,
        int[] retries,
        int attempts = EncodeAttempts)
        where TState : IDisposable
    {
        ArgumentNullException.ThrowIfNull(fresh);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(retries);
        // With attempts = 3, failures on attempts 1 and 2 dispose the state, create a fresh one
        // and count a retry. A failure on attempt 3 is not caught by the filter and propagates, as
        // does any non-cryptographic exception.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return work(state);
            }
            catch (System.Security.Cryptography.CryptographicException) when (attempt < attempts)
            {
                state.Dispose();
                // Because state is a ref parameter, the caller keeps the replacement rather than
                // the disposed instance.
                state = fresh();
                Interlocked.Increment(ref retries[0]);
            }
        }
    }

    /// <summary>Nejvyšší počet pokusů o zakódování jednoho bloku.</summary>
    private const int EncodeAttempts = 3;

    /// <summary>
    /// Zakóduje nové bloky paralelně; každé vlákno má vlastní kodek, který se při
    /// kryptografickém selhání vymění a pokus se zopakuje. Zakódované bloky se pak
    /// uloží do úložiště v pořadí bloků.
    /// </summary>
    private void EncodeAndStore(
        BackupRepository.BlockStore store,
        byte[] buffer,
        int length,
        int blockSize,
        ChunkId[] ids,
        List<int> newBlocks,
        int[] retries)
    {
        // Both arrays are indexed by position in newBlocks, not by block index.
        var encoded = new byte[newBlocks.Count][];
        var sizes = new int[newBlocks.Count];
        // Each worker gets its own codec from localInit, and localFinally disposes whichever codec
        // the worker ends with.
        Parallel.For(0, newBlocks.Count, () => _repository.NewCodec(), (position, _, codec) =>
        {
            var index = newBlocks[position];
            var start = index * blockSize;
            var size = Math.Min(blockSize, length - start);
            (encoded[position], sizes[position]) = Retry(
                ref codec,
                _repository.NewCodec,
                working =>
                {
                    // The target is sized for the worst case. Only StoredLength bytes of it are
                    // stored later.
                    var target = new byte[size + BlockCodec.Overhead];
                    var result = working.Encode(buffer.AsSpan(start, size), ids[index], target);
                    return (target, result.StoredLength);
                },
                retries);
            // Returning the possibly replaced codec hands it to the worker's next iteration and to
            // the final Dispose.
            return codec;
        }, codec => codec.Dispose());

        // Storing happens sequentially after all encoding finishes, in ascending block order.
        for (var position = 0; position < newBlocks.Count; position++)
        {
            store.Store(ids[newBlocks[position]], encoded[position].AsSpan(0, sizes[position]));
        }
    }
}
