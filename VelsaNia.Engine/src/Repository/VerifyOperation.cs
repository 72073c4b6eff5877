using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelsaNia.Engine.Chunking;
using VelsaNia.Engine.Resources;
using Path = System.IO.Path;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Result of an integrity test. Problems are collected, not thrown - a repository in which one pack is rotten,
/// but everything else can be used, has to stay readable; therefore the verification continues with the next
/// file after every finding. Whether a repository is acceptable is decided by <see cref="ProblemsFound"/>.
/// </summary>
public sealed record VerifyResult(
    int SnapshotsChecked,
    int BlocksInIndex,
    long BlocksChecked,
    int BlocksReferenced,
    long BytesRead,
    IReadOnlyList<VerifyProblem> Problems,
    int ProblemsFound,
    TimeSpan Elapsed)
{
    /// <summary>Whether the test found no problem at all.</summary>
    public bool IsHealthy => ProblemsFound == 0;

    /// <summary>
    /// How many snapshots are valid as a listing but have holes - ranges of the source that could not be read
    /// and were stored as zeros (see <see cref="SnapshotHeader.Unreadable"/>). Only those ranges are missing.
    /// </summary>
    public int SnapshotsWithHoles { get; init; }

    /// <summary>
    /// Source bytes that the snapshots with holes could not read - the sum of
    /// <see cref="SnapshotHeader.UnreadableBytes"/>; <see cref="SnapshotsWithHoles"/> gives the count of those
    /// snapshots.
    /// </summary>
    public long UnreadableBytes { get; init; }

    /// <summary>
    /// Blocks in the index that no snapshot references - not a defect per se (a prune has not run yet, or the
    /// index was attached to a repository with other snapshots), therefore no problem; merely measurable.
    /// </summary>
    public int OrphanBlocks => Math.Max(0, BlocksInIndex - BlocksReferenced);

    /// <summary>Throughput over the whole test - reading all blocks dominates, so this is also the read speed.</summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesRead / Elapsed.TotalSeconds : 0;
}

/// <summary><b>Snapshot:</b> progress of the integrity test, suitable for loading bars and percentages.</summary>
/// <param name="BytesRead">Stored (fetched) block bytes checked so far - the numerator of <see cref="Percent"/>.</param>
/// <param name="BytesTotal">All bytes to be checked; 0 while the snapshots are still collected.</param>
/// <param name="BlocksChecked">Blocks checked so far.</param>
/// <param name="Problems">Problems found so far.</param>
public readonly record struct VerifyProgress(long BytesRead, long BytesTotal, long BlocksChecked, int Problems, TimeSpan Elapsed)
{
    /// <summary>
    /// This is 0 until the total is known. For example, 32 MiB of 128 MiB gives 25.
    /// </summary>
    public double Percent => BytesTotal > 0 ? BytesRead * 100.0 / BytesTotal : 0;

    /// <summary>
    /// This is 0 before any time has elapsed, which in turn keeps Remaining at zero.
    /// </summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesRead / Elapsed.TotalSeconds : 0;

    /// <summary>
    /// Estimated remaining time. Zero while too little has run for a trend - a null estimate would look like
    /// a finished one.
    /// </summary>
    public TimeSpan Remaining =>
        BytesPerSecond > 0 ? TimeSpan.FromSeconds((BytesTotal - BytesRead) / BytesPerSecond) : TimeSpan.Zero;
}

/// <summary>
/// Integrity test of a repository (after the fact as read-only maintenance, no write lock): version, index copy,
/// reachable block files, and optionally every stored block - decompressed and compared against its fingerprint.
/// Not all snapshots are held in memory: block snapshots with many blocks load several megabytes of block ids,
/// therefore each is only traversed for its block list (see <see cref="BackupRepository.BlocksOf"/>) - disk
/// snapshots have no block list, only their head is decoded (<see cref="BackupRepository.DecodeDiskHead"/>).
/// A deep test is recorded in the repository history.
/// </summary>
public sealed class VerifyOperation
{
    private const int BatchBytes = 64 * 1024 * 1024; // blocks held in memory per check round

    /// <summary>How many problems are listed on their own; the total count stays exact.</summary>
    public const int MaxReportedProblems = 50;

    private readonly BackupRepository _repository;

    public VerifyOperation(BackupRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    /// <summary>
    /// Runs the test. Except for recording the result, it only reads data. The shared read lock lets a backup
    /// add data while it runs, but keeps out everything that deletes (prune, compact), so the test never works
    /// against missing block files.
    /// </summary>
    /// <param name="deep">Whether to check the blocks themselves, not just their existence - the expensive part.</param>
    public VerifyResult Run(bool deep = true, Action<VerifyProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The read lock lives until Run returns, which includes recording the history entry.
        using var _ = _repository.Lock(RepositoryAccess.Read);
        var clock = Stopwatch.StartNew();
        var problems = new ProblemLog();

        // The index copy is checked first and needs no block data, so it runs in both quick and
        // deep mode.
        CheckIndexCopy(problems);
        var (snapshotsChecked, blocksReferenced) = CheckSnapshots(problems, cancellationToken);

        // A snapshot with holes reads fine, but the source ranges that could not be read are missing
        // from it - surfaced as its own count instead of silently passing as empty areas.
        int snapshotsWithHoles = 0;
        long unreadableBytes = 0;
        foreach (var header in _repository.ListSnapshots())
        {
            // Only snapshots with UnreadableBytes above 0 are counted, so a gap filled with empty
            // chunks (0 bytes) does not appear here.
            if (header.UnreadableBytes > 0) { snapshotsWithHoles++; unreadableBytes += header.UnreadableBytes; }
        }

        long blocksChecked = 0;
        long bytesRead = 0;
        if (deep)
        {
            var checkedTotals = CheckStoredBlocks(problems, progress, clock, cancellationToken);
            blocksChecked = checkedTotals.blocks;
            bytesRead = checkedTotals.bytes;
        }

        clock.Stop();
        // OrphanBlocks is derived from KnownBlocks and the referenced set. It is also meaningful
        // in a quick run, where BlocksChecked stays 0.
        var result = new VerifyResult(
            snapshotsChecked, _repository.KnownBlocks, blocksChecked, blocksReferenced.Count, bytesRead,
            problems.Reported, problems.Total, clock.Elapsed)
        {
            SnapshotsWithHoles = snapshotsWithHoles,
            UnreadableBytes = unreadableBytes,
        };

        // Recorded as an event, not as latest state: whether the last blocks were ever checked is part of the
        // protection assessment, and a single timestamp can only say what the last test said. A quick test
        // (deep == false) reads no block data - like every other automatic action of the app, it needs no
        // history record.
        if (deep)
        {
            // A failed deep check is recorded as well. ProblemsFound is the exact total, not the
            // capped list length.
            RepositoryHistory.Record(_repository.Layout, HistoryEventKind.Verify,
                result.IsHealthy ? HistoryOutcome.Succeeded : HistoryOutcome.Failed,
                _repository.Layout.Root, problems: result.ProblemsFound,
                bytesProcessed: result.BytesRead, duration: result.Elapsed);
        }

        return result;
    }

    private void CheckIndexCopy(ProblemLog problems)
    {
        var layout = _repository.Layout;
        switch (_repository.IndexCopyState)
        {
            case IndexCopyState.Differs:
                // Differs names the copy file. ReadFromCopy names the main index, because that
                // file had to be bypassed.
                problems.Add(new VerifyProblem(VerifyProblemKind.DamagedIndex, Path.GetFileName(layout.IndexCopyFile),
                    Strings.VerifyIndexCopyDiffers));
                break;
            case IndexCopyState.ReadFromCopy:
                problems.Add(new VerifyProblem(VerifyProblemKind.DamagedIndex, Path.GetFileName(layout.IndexFile),
                    Strings.VerifyIndexReadFromCopy));
                break;
        }
    }

    /// <summary>Traverses all snapshots; returns how many loaded and the set of blocks it references.</summary>
    private (int Checked, HashSet<ChunkId> Referenced) CheckSnapshots(ProblemLog problems, CancellationToken cancellationToken)
    {
        var referenced = new HashSet<ChunkId>();
        int checkedCount = 0;

        // Only the block list - not Open: for several thousand snapshots, with block snapshots carrying
        // several megabytes of block ids each, a full load would stay in memory completely.
        foreach (var snapshotFile in _repository.BlockHoldingSnapshotFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileNameWithoutExtension(snapshotFile);
            IReadOnlyList<ChunkId> blocks;
            try
            {
                blocks = _repository.BlocksOf(snapshotFile);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException)
            {
                problems.Add(new VerifyProblem(VerifyProblemKind.BrokenSnapshot, name, ex.Message));
                // A snapshot whose block list cannot be read is not counted in checkedCount, and
                // its blocks do not join the referenced set. As a result, OrphanBlocks can grow.
                continue;
            }

            checkedCount++;
            int missing = 0;
            foreach (var id in blocks)
            {
                // HashSet.Add returns false for an id already seen, so each block's existence is
                // checked only once across all snapshots. A block missing from several snapshots
                // is therefore counted only for the first snapshot that references it.
                if (referenced.Add(id) && !_repository.Contains(id)) missing++;
            }

            if (missing > 0)
            {
                problems.Add(new VerifyProblem(VerifyProblemKind.MissingBlock, name, Strings.ErrorVerifyMissingBlocks(missing)));
            }
        }

        foreach (var diskFile in _repository.DiskSnapshotFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var head = DiskSnapshot.Load(diskFile).Head;
                // A disk snapshot without a head is accepted as is. The decoded head is discarded
                // here; only a decode failure matters.
                if (head != null) _repository.DecodeDiskHead(head);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException)
            {
                problems.Add(new VerifyProblem(VerifyProblemKind.BrokenSnapshot, Path.GetFileNameWithoutExtension(diskFile), ex.Message));
            }
        }

        return (checkedCount, referenced);
    }

    private (long blocks, long bytes) CheckStoredBlocks(ProblemLog problems, Action<VerifyProgress>? progress,
        Stopwatch clock, CancellationToken cancellationToken)
    {
        // Every indexed block, whichever pack holds it - see BackupRepository.Blocks.
        var blocks = _repository.Blocks.ToArray();
        // Ordering by pack number and then offset makes the fetches in CheckBatch walk each pack
        // front to back instead of seeking back and forth.
        Array.Sort(blocks, (x, y) =>
        {
            int byPack = x.Value.PackNumber.CompareTo(y.Value.PackNumber);
            return byPack != 0 ? byPack : x.Value.Offset.CompareTo(y.Value.Offset);
        });

        long totalBytes = 0;
        // Both the total and the progress counter use stored lengths (location.Length), not
        // decoded sizes. Percent therefore compares like with like.
        foreach (var block in blocks) totalBytes += block.Value.Length;
        long checkedBlocks = 0;
        long checkedBytes = 0;

        using var reader = new BlockReader(_repository);
        var hasher = _repository.NewHasher();

        var batch = new List<KeyValuePair<ChunkId, BlockLocation>>();
        long batchBytes = 0;

        foreach (var block in blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            batch.Add(block);
            batchBytes += block.Value.Length;
            // A batch closes only after it reaches BatchBytes, so it can overshoot by up to one
            // block. With 64 MiB reached at 63.9 MiB plus a 1 MiB block, about 64.9 MiB is held at
            // once.
            if (batchBytes >= BatchBytes)
            {
                var done = CheckBatch(reader, hasher, batch, problems);
                checkedBlocks += done.blocks;
                checkedBytes += done.bytes;
                batch.Clear();
                batchBytes = 0;
                // Progress is reported once per batch, not once per block. A repository smaller
                // than 64 MiB produces a single report at the end.
                if (progress != null)
                    progress(new VerifyProgress(checkedBytes, totalBytes, checkedBlocks, problems.Total, clock.Elapsed));
            }
        }

        // This handles the remainder below BatchBytes. It also guarantees a final progress report
        // where BytesRead equals the sum of the fetched lengths.
        if (batch.Count > 0)
        {
            var done = CheckBatch(reader, hasher, batch, problems);
            checkedBlocks += done.blocks;
            checkedBytes += done.bytes;
            if (progress != null)
                progress(new VerifyProgress(checkedBytes, totalBytes, checkedBlocks, problems.Total, clock.Elapsed));
        }

        return (checkedBlocks, checkedBytes);
    }

    /// <summary>
    /// Reads a batch sequentially (pack number and offset - front to back instead of seeks), then decompresses,
    /// decrypts and hashes in parallel: decompression costs clearly more CPU than reading, and encryption too.
    /// </summary>
    private (long blocks, long bytes) CheckBatch(BlockReader reader, IContentHasher hasher,
        List<KeyValuePair<ChunkId, BlockLocation>> batch, ProblemLog problems)
    {
        // A null entry means the fetch failed and has already been logged as MissingPack. The
        // parallel step and the final count both skip it, so such a block is not counted in
        // BlocksChecked.
        var stored = new byte[batch.Count][];
        long bytes = 0;
        for (int i = 0; i < batch.Count; i++)
        {
            var (id, location) = batch[i];
            try
            {
                var buffer = new byte[location.Length];
                reader.Fetch(id, buffer);
                stored[i] = buffer;
                bytes += buffer.Length;
            }
            catch (RepositoryException ex)
            {
                // The D6 format pads the pack number to six digits, so pack 42 is reported as
                // "000042.pack".
                problems.Add(new VerifyProblem(VerifyProblemKind.MissingPack, $"{location.PackNumber:D6}.pack", ex.Message));
            }
        }

        // Each worker writes only its own index, so no lock is needed. The problems are added
        // afterwards in batch order, so the report order does not depend on thread scheduling.
        var failures = new string?[batch.Count];
        // Each worker thread gets its own codec from the init delegate, and the final delegate
        // disposes it once that thread finishes.
        Parallel.For(0, batch.Count, () => _repository.NewCodec(), (int index, ParallelLoopState _, BlockCodec codec) =>
        {
            var raw = stored[index];
            if (raw == null) return codec;

            var (id, _) = batch[index];
            // A rented array may be longer than BlockSize, and it is not cleared. Only the first
            // length bytes written by Decode are hashed.
            var decoded = ArrayPool<byte>.Shared.Rent(_repository.Config.BlockSize);
            try
            {
                int length = codec.Decode(raw, id, decoded);
                var fingerprint = hasher.Compute(decoded.AsSpan(0, length));
                // A block whose decoded content does not hash back to its own id is damaged, even
                // though it decoded without an error.
                if (!fingerprint.Equals(id))
                {
                    failures[index] = Strings.ErrorVerifyFingerprintMismatch;
                }
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidDataException or ArgumentException)
            {
                failures[index] = ex.Message;
            }
            finally
            {
                // The buffer is returned on every path, including after a decode exception, so the
                // pool does not lose arrays.
                ArrayPool<byte>.Shared.Return(decoded);
            }
            return codec;
        }, codec => codec.Dispose());

        long blocks = 0;
        for (int i = 0; i < batch.Count; i++)
        {
            if (stored[i] == null) continue;
            blocks++;
            if (failures[i] is { } failure)
            {
                problems.Add(new VerifyProblem(VerifyProblemKind.BrokenBlock, batch[i].Key.ToString(), failure));
            }
        }

        return (blocks, bytes);
    }

    /// <summary>Sums up a problem list and reports only the first problems on its own.</summary>
    private sealed class ProblemLog
    {
        private readonly List<VerifyProblem> _reported = new();

        /// <summary>Total, including the problems beyond <see cref="MaxReportedProblems"/>.</summary>
        public int Total { get; private set; }

        public IReadOnlyList<VerifyProblem> Reported => _reported;

        public void Add(VerifyProblem problem)
        {
            Total++;
            // Once 50 problems are listed, later ones only raise Total. For example, 120 findings
            // leave 50 listed entries and a Total of 120.
            if (_reported.Count < MaxReportedProblems) _reported.Add(problem);
        }
    }
}
