/*
 * Restores a snapshot image by walking the volume's extents in batches. For each batch it fetches
 * the stored blocks one at a time, decodes them in parallel into slots of one pooled buffer, and
 * writes that buffer at the batch's offset. Fetch and decode failures go into a per-batch
 * dictionary keyed by the block's index within the batch. A DamagePolicy then decides whether to
 * stop on the first failure or zero the damaged blocks and record their ranges. The repository
 * stays read-locked for the whole run, and the manifest's block list must match exactly what the
 * extent plan consumes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Celkový výsledek obnovy – kolik se zapsalo, načetlo a za jak dlouho.
/// </summary>
public sealed record RestoreResult(
    string SnapshotId,
    long BytesWritten,
    long BytesFetched,
    long BlocksRestored,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Zero elapsed time yields 0 instead of dividing by zero; 1,000,000 bytes written in 2 seconds
    /// gives 500,000.
    /// </summary>
    public double BytesPerSecond =>
        Elapsed.TotalSeconds > 0 ? BytesWritten / Elapsed.TotalSeconds : 0;
}

/// <summary>
/// Obnova obrazu z úložiště. Sestavuje obsah naspěť do zadaného zapisovače,
/// ověřuje každý blok a poškozené bloky řeší pod dozorem <see cref="DamagePolicy"/>.
/// </summary>
public sealed class RestoreOperation(BackupRepository repository)
{
    private readonly BackupRepository _repository = repository
        ?? throw new ArgumentNullException(nameof(repository));

    /// <summary>Obnoví obraz bez <see cref="DamagePolicy"/>; poškozený blok ji skončí chybou.</summary>
    public RestoreResult Run(
        SnapshotManifest manifest,
        FileSystems.IRandomAccessWriter writer,
        Action<RestoreProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Run(manifest, writer, damage: null, progress, cancellationToken);

    /// <summary>Obnoví obraz a poškozené bloky řeší podle <see cref="DamagePolicy"/>.</summary>
    public RestoreResult Run(
        SnapshotManifest manifest,
        FileSystems.IRandomAccessWriter writer,
        DamagePolicy? damage,
        Action<RestoreProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The read lock lasts until Run returns, so it covers every fetch, every write and the
        // final block-count check.
        using var _ = _repository.Lock(RepositoryAccess.Read);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(writer);

        var header = manifest.Header;
        // A header block size of zero or less falls back to the repository's configured size.
        var blockSize = header.BlockSize > 0 ? header.BlockSize : _repository.Config.BlockSize;

        // A target reporting zero length is accepted as it is; any other target must hold the
        // whole volume, so a 1 GiB target for a 2 GiB volume is rejected before anything is
        // written.
        if (writer.Length > 0 && writer.Length < header.VolumeBytes)
        {
            throw new RepositoryException(
                Strings.ErrorRestoreTargetSmaller(writer.Length, header.VolumeBytes));
        }

        var timer = Stopwatch.StartNew();
        // The manifest's extent pairs become the map that decides which parts of the volume are
        // planned, fetched and written.
        var volume = new ExtentMap(manifest.Extents.Select(
            e => new Volumes.Extent(e.Item1, e.Item2)));
        var total = BlockPlan.PlannedBytes(volume, header.VolumeBytes, blockSize);
        long written = 0;
        long fetched = 0;
        var blockCursor = 0;
        using var reader = new BlockReader(_repository);
        // Každý blok stojí na svém místě. Jediný špatný by posunul všechno za sebou;
        // proto si každý dekóduje do vlastního místa, ověřením pak vydá svou bajtovou délku.
        var buffer = ArrayPool<byte>.Shared.Rent(BlockPlan.BatchSize);
        try
        {
            // The pooled buffer is reused for every batch, so a slot this batch does not decode
            // still holds the previous batch's bytes.
            foreach (var batch in BlockPlan.Batches(volume, header.VolumeBytes, blockSize))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var size = (int)batch.Length;
                var count = BlockPlan.BlocksIn(size, blockSize);
                if (blockCursor + count > manifest.Blocks.Count)
                {
                    // Mapa hlásí více bloků než seznam ve snímku – nesoulad,
                    // který by jinak ukončil obnovu uprostřed svazku.
                    throw new RepositoryException(
                        Strings.ErrorRestoreTooFewBlocks(manifest.Blocks.Count));
                }
                // A new dictionary for each batch, keyed by block index within the batch (0 to
                // count - 1); it is concurrent because the parallel decode workers add to it.
                var damaged = new ConcurrentDictionary<int, DamagedBackupException>();

                fetched += FetchBatch(reader, manifest.Blocks, blockCursor, count, damaged, out var stored);
                // Runs only after every fetch has finished; blocks whose fetch failed are null in
                // stored and are skipped.
                DecodeBatch(manifest.Blocks, blockCursor, count, stored, buffer, size, blockSize, damaged);

                if (!damaged.IsEmpty)
                {
                    // Either rethrows the lowest-index failure or zeroes the damaged slots, which
                    // keeps stale bytes from the previous batch out of the target.
                    PreskocitPoskozene(damaged, damage, buffer, batch.Offset, size, blockSize);
                }

                // Write failures pass through FriendlyErrors.Mark tagged as target-side errors.
                try
                {
                    writer.WriteExact(batch.Offset, buffer.AsSpan(0, size));
                }
                catch (Exception ex) when (Errors.FriendlyErrors.Mark(ex, Errors.ErrorSide.Target))
                {
                }

                written += size;
                blockCursor += count;
                // Progress is reported once per batch, after its write, with cumulative byte and
                // block counts.
                progress?.Invoke(new RestoreProgress(written, total, blockCursor, timer.Elapsed));
            }

            // Potvrdit až vše; živá jednotka by sama zapsala jinak.
            try
            {
                writer.Flush();
            }
            catch (Exception ex) when (Errors.FriendlyErrors.Mark(ex, Errors.ErrorSide.Target))
            {
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        timer.Stop();
        // Catches the opposite mismatch to the per-batch check: the plan is finished but the
        // manifest still lists unused blocks. This check runs only after all data has been written
        // and flushed.
        if (blockCursor != manifest.Blocks.Count)
        {
            throw new RepositoryException(
                Strings.ErrorRestoreBlockCountMismatch(blockCursor, manifest.Blocks.Count));
        }

        return new RestoreResult(header.Id, written, fetched, blockCursor, timer.Elapsed);
    }

    /// <summary>
    /// Fetches blocks one after another into arrays sized by StoredLength. Only
    /// DamagedBackupException is recorded per index; any other exception ends the restore. Returns
    /// the summed stored size of the successful fetches only.
    /// </summary>
    private static long FetchBatch(
        BlockReader reader,
        IReadOnlyList<ChunkId> blocks,
        int first,
        int count,
        ConcurrentDictionary<int, DamagedBackupException> damaged,
        out byte[][] stored)
    {
        // Načítá se postupně, každý blok do vlastního pole.
        stored = new byte[count][];
        long fetchedBytes = 0;
        for (int i = 0; i < count; i++)
        {
            var id = blocks[first + i];
            try
            {
                var one = new byte[reader.StoredLength(id)];
                reader.Fetch(id, one);
                stored[i] = one;
                fetchedBytes += one.Length;
            }
            catch (DamagedBackupException ex)
            {
                damaged[i] = ex;
            }
        }
        return fetchedBytes;
    }

    private static void PreskocitPoskozene(
        ConcurrentDictionary<int, DamagedBackupException> damaged,
        DamagePolicy? damage,
        byte[] buffer,
        long offset,
        int length,
        int blockSize)
    {
        // Bez DamagePolicy skončí obnova prvním poškozeným blokem; s ní se poškozené bloky
        // vynulují a jejich rozsahy se zaznamenají.
        var first = damaged.OrderBy(p => p.Key).First();
        // Continue sees only the lowest-index failure; when it declines, or there is no policy,
        // that exception is rethrown with its original stack trace.
        if (damage is null || !damage.Continue(new DamageNotice(first.Value.Message, null)))
        {
            ExceptionDispatchInfo.Capture(first.Value).Throw();
            return;
        }

        foreach (var index in damaged.Keys.Order())
        {
            // Uses the same slot arithmetic as decoding, then records the range at its absolute
            // position, offset + blockOffset.
            var blockOffset = index * blockSize;
            var blockLength = Math.Min(blockSize, length - blockOffset);
            buffer.AsSpan(blockOffset, blockLength).Clear();
            damage.AddRange(offset + blockOffset, blockLength);
        }
    }

    /// <summary>
    /// Decodes each fetched block in parallel. Each worker gets one codec from NewCodec, reuses it
    /// for its iterations and disposes it at the end. A block writes only its own slot at i *
    /// blockSize, so workers never overlap.
    /// </summary>
    private void DecodeBatch(
        IReadOnlyList<ChunkId> blocks,
        int first,
        int count,
        byte[][] stored,
        byte[] buffer,
        int length,
        int blockSize,
        ConcurrentDictionary<int, DamagedBackupException> damaged)
    {
        try
        {
            Parallel.For(
                0,
                count,
                () => _repository.NewCodec(),
                (i, _, codec) =>
                {
                    var one = stored[i];
                    if (one is null)
                    {
                        return codec;
                    }

                    var id = blocks[first + i];
                    var blockOffset = i * blockSize;
                    // The last block of a batch may be short: with length 10000 and blockSize
                    // 4096, block 2 starts at 8192 and gets 1808 bytes.
                    var blockLength = Math.Min(blockSize, length - blockOffset);
                    try
                    {
                        var decoded = codec.Decode(one, id,
                            buffer.AsSpan(blockOffset, blockLength));
                        // A decoded byte count that differs from the slot length counts as damage,
                        // because a short result would leave part of the slot unfilled.
                        if (decoded != blockLength)
                        {
                            damaged[i] = new DamagedBackupException(
                                Strings.ErrorRestoreBlockSize(id.ToString(), decoded, blockLength), null);
                        }
                    }
                    catch (Exception ex) when (
                        ex is System.Security.Cryptography.CryptographicException
                        or InvalidDataException)
                    {
                        // Vadný kontejner i vadná šifra se hlásí jako poškozený blok.
                        damaged[i] = new DamagedBackupException(
                            Strings.ErrorBlockDamaged(id.ToString()), ex);
                    }

                    return codec;
                },
                codec => codec.Dispose());
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
        {
            // When exactly one worker failed, its exception is thrown on its own rather than
            // wrapped; several failures still surface as an AggregateException.
            throw ex.InnerExceptions[0];
        }
    }
}
