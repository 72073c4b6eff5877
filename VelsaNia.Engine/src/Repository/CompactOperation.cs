using System.Diagnostics;
using VelsaNia.Engine.Chunking;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Makes <see cref="PruneOperation"/> give the space back. Packs without live blocks are deleted,
/// holes are punched for the dead runs of packs whose holes reach the disk's hole unit, and mostly dead packs are rewritten.
/// </summary>
public sealed class CompactOperation
{
    /// <summary>
    /// A pack whose dead bytes take at least this share of its block area is rewritten.
    /// </summary>
    public const double RewriteThreshold = 0.5;

    /// <summary>
    /// Classify needs the hole unit in both Plan and Run, so it is measured once per operation and
    /// shared.
    /// </summary>
    private readonly BackupRepository _repository;
    private readonly Lazy<long?> _holeUnit;

    /// <summary>
    /// Measuring the hole unit needs a probe in the packs directory, so it is deferred until the packs are first classified.
    /// </summary>
    public CompactOperation(BackupRepository repository)
        : this(repository, PackHoles.Probe)
    {
    }

    internal CompactOperation(BackupRepository repository, Func<string, long?> probe)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(probe);
        _repository = repository;
        // The probe runs against the packs directory itself, because hole support depends on that
        // file system.
        _holeUnit = new Lazy<long?>(() => probe(repository.Layout.PacksDirectory));
    }

    /// <summary>Hole unit of the packs directory, measured on first use; <c>null</c> when it could not be measured.</summary>
    private long? HoleUnit => _holeUnit.Value;

    /// <summary>
    /// Blocks referenced by any backup whose snapshot holds blocks.
    /// </summary>
    private HashSet<ChunkId> LiveBlocks()
    {
        var live = new HashSet<ChunkId>();
        foreach (var snapshot in _repository.BlockHoldingSnapshotFiles())
        foreach (var chunk in _repository.BlocksOf(snapshot))
            live.Add(chunk);
        return live;
    }

    /// <summary>Non-destructive estimate of what <c>Run</c> would do with the blocks no backup references. Writes and deletes nothing.</summary>
    public CompactPlan Plan()
    {
        var live = LiveBlocks();
        var packs = Survey(live);
        var (delete, punch, rewrite) = Classify(packs);

        return new CompactPlan(
            packs.Count,
            delete.Count,
            rewrite.Count,
            punch.Count,
            packs.Values.Sum(p => p.DeadBlocks),
            delete.Sum(p => p.Occupied) + rewrite.Sum(p => p.DeadBytes) + punch.Sum(p => p.Punchable),
            rewrite.Sum(p => p.LiveBytes),
            HoleUnit is null);
    }

    /// <summary>
    /// Reclaims the dead blocks. Exclusive lock; the index is reloaded first, so a mutation that happened since the open cannot make us delete a pack
    /// a backup uses. Progress, when given, is reported after every rewritten pack and after every punched pack.
    /// </summary>
    public CompactResult Run(Action<CompactProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var _ = _repository.Lock(RepositoryAccess.Exclusive);
        // Reloading inside the lock makes the live set and the block list below describe the same
        // index that gets rewritten.
        _repository.ReloadIndex();

        var stopwatch = Stopwatch.StartNew();
        var live = LiveBlocks();
        var packs = Survey(live);
        var (delete, punch, rewrite) = Classify(packs);
        var rewriteNumbers = rewrite.Select(p => p.Number).ToHashSet();

        // Progress counts rewritten and punched packs together, so the total is known before
        // either loop starts.
        var units = rewrite.Count + punch.Count;

        // Live blocks of packs that are not rewritten keep their location.
        var survivors = new List<(ChunkId Id, BlockLocation Location)>();
        var deadBlocks = 0;
        foreach (var (id, location) in _repository.Blocks)
        {
            if (!live.Contains(id))
                deadBlocks++;
            else if (!rewriteNumbers.Contains(location.PackNumber))
                survivors.Add((id, location));
        }

        var movedBlocks = 0;
        var movedBytes = 0L;
        IReadOnlyList<int> createdPacks = Array.Empty<int>();

        if (rewrite.Count > 0)
        {
            using var reader = new BlockReader(_repository);
            using var writer = new PackWriter(_repository.Layout, _repository.Config.PackSizeOrDefault);
            var hasher = _repository.NewHasher();
            using var codec = _repository.NewCodec();

            for (var i = 0; i < rewrite.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var (id, location) in rewrite[i].Live)
                {
                    // The stored length is the encrypted, compressed form; the block is copied as
                    // stored, not re-encoded.
                    var stored = new byte[location.Length];
                    reader.Fetch(id, stored);

                    // The bytes move without decrypting, so check them before they become the source of every backup that uses them:
                    // a block that does not decode under its id is damage.
                    Verify(codec, hasher, id, stored);

                    survivors.Add((id, writer.Write(stored)));
                    movedBytes += stored.Length;
                    // This counts moved blocks, reported as the result's BlocksMoved.
                    movedBlocks++;
                }

                progress?.Invoke(new CompactProgress(i + 1, units, movedBytes, stopwatch.Elapsed));
            }

            createdPacks = writer.CreatedPacks;
        }

        // The index must name the new locations before any old pack is deleted, otherwise a crash
        // would leave entries pointing at missing files.
        _repository.RewriteIndex(survivors);

        // The new index is in place; from here files are deleted, so an interruption leaves spent bytes, never lost blocks.
        var spent = 0L;
        var deleted = 0;
        // Packs already gone, for example after an interrupted earlier run, are skipped instead of
        // failing the delete.
        foreach (var pack in delete.Concat(rewrite).Where(p => File.Exists(p.Path)))
        {
            // Space is measured as allocated bytes before deletion, so sparse packs are not
            // counted at their full length.
            spent += PackHoles.Allocated(pack.Path);
            _repository.Layout.DeleteFile(pack.Path);
            deleted++;
        }

        var punched = 0;
        var punchFailures = new List<(int Pack, string Reason)>();
        foreach (var pack in punch)
        {
            // A failed punch still counts the space the pack released before the failure.
            try
            {
                using (var stream = new FileStream(pack.Path, FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    foreach (var (offset, end) in pack.Holes)
                        PackHoles.Punch(stream.SafeFileHandle, offset, end);
                }
                // Allocated size is capped at the file length, matching how Occupied was measured,
                // so the difference is bytes actually released.
                spent += pack.Occupied - Math.Min(PackHoles.Allocated(pack.Path), pack.Length);
                punched++;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The index no longer points at the dead runs, so an unpunched one only costs disk space.
                spent += pack.Occupied - Math.Min(PackHoles.Allocated(pack.Path), pack.Length);
                punchFailures.Add((pack.Number, ex.Message));
            }

            // Failures advance the progress count too, so the reported position still reaches the
            // total.
            progress?.Invoke(new CompactProgress(rewrite.Count + punched + punchFailures.Count, units, movedBytes, stopwatch.Elapsed));
        }

        stopwatch.Stop();
        // Newly written packs are subtracted, so the result is the net space gained and can be
        // negative.
        var createdBytes = createdPacks.Sum(number => PackHoles.Allocated(_repository.Layout.PackFile(number)));

        return new CompactResult(
            deleted,
            punched,
            movedBlocks,
            deadBlocks,
            spent - createdBytes,
            stopwatch.Elapsed)
        { PunchFailures = punchFailures };
    }

    /// <summary>
    /// Accepts a stored block as the copy of <paramref name="id"/> it is meant to be.
    /// A block that does not decode, or whose content does not hash to its id, is reported as broken.
    /// </summary>
    private void Verify(BlockCodec codec, IContentHasher hasher, ChunkId id, byte[] stored)
    {
        // Rented buffers can be longer than BlockSize; only the first length bytes written by
        // Decode are hashed.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(_repository.Config.BlockSize);
        try
        {
            var length = codec.Decode(stored, id, buffer);
            // A block can decode cleanly under the wrong id, so the content hash is checked as
            // well.
            if (!hasher.Compute(buffer.AsSpan(0, length)).Equals(id))
                throw new RepositoryException(Resources.Strings.ErrorCompactBlockBroken(id.ToString()));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidDataException or ArgumentException)
        {
            throw new RepositoryException(Resources.Strings.ErrorCompactBlockBroken(id.ToString()), ex);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Splits the packs into those that are deleted, punched and rewritten.
    /// </summary>
    private (List<PackUse> Delete, List<PackUse> Punch, List<PackUse> Rewrite) Classify(
        Dictionary<int, PackUse> packs)
    {
        var hole = HoleUnit;
        var rewrite = new List<PackUse>();
        var punch = new List<PackUse>();
        var delete = new List<PackUse>();

        foreach (var pack in packs.Values.OrderBy(p => p.Number))
        {
            if (pack.LiveBytes == 0)
            {
                delete.Add(pack);
                continue;
            }

            // Missing packs with live blocks are left alone; nothing can be punched or copied from
            // them.
            if (!pack.Exists || hole is null)
                continue;

            // With a positive hole unit, punching is always chosen over rewriting; rewriting
            // happens only when the unit is zero.
            if (hole > 0)
            {
                pack.FindHoles(hole.Value);
                // Punching must free at least one hole unit, otherwise the pack is left as it is.
                if (pack.Punchable >= hole)
                    punch.Add(pack);
            }
            else if (pack.DeadShare >= RewriteThreshold)
            {
                rewrite.Add(pack);
            }
        }

        return (delete, punch, rewrite);
    }

    /// <summary>Groups the index's blocks by pack, separates live from dead ones and measures every pack file.</summary>
    private Dictionary<int, PackUse> Survey(HashSet<ChunkId> live)
    {
        var packs = new Dictionary<int, PackUse>();
        foreach (var (id, location) in _repository.Blocks)
        {
            if (!packs.TryGetValue(location.PackNumber, out var pack))
            {
                pack = new PackUse(location.PackNumber, _repository.Layout.PackFile(location.PackNumber));
                packs[location.PackNumber] = pack;
            }

            if (live.Contains(id))
            {
                pack.Live.Add((id, location));
                pack.LiveBytes += location.Length;
            }
            else
            {
                pack.DeadBlocks++;
            }
        }

        foreach (var pack in packs.Values)
            pack.Measure();

        return packs;
    }

    private sealed class PackUse
    {
        public PackUse(int number, string path) { Number = number; Path = path; }
        public int Number { get; }
        public string Path { get; }
        public List<(ChunkId Id, BlockLocation Location)> Live { get; } = new();
        public long LiveBytes { get; set; }
        public int DeadBlocks { get; set; }

        public bool Exists { get; private set; }
        public long Length { get; private set; }
        public long Occupied { get; private set; }
        public List<(long From, long To)> Holes { get; private set; } = new();
        public long Punchable { get; private set; }

        /// <summary>
        /// Allocated bytes past the pack header that no live block takes.
        /// </summary>
        public long DeadBytes => Math.Max(0, Occupied - 12 - LiveBytes);

        /// <summary>
        /// Share of the pack's allocated block area that is dead. A pack with nothing allocated past its header counts as fully dead.
        /// </summary>
        public double DeadShare => Occupied <= 12 ? 1 : (double)DeadBytes / (Occupied - 12);

        public void Measure()
        {
            Exists = File.Exists(Path);
            if (!Exists)
                return;

            Length = new FileInfo(Path).Length;
            Occupied = Math.Min(PackHoles.Allocated(Path), Length);
        }

        /// <inheritdoc cref="CompactOperation.HolesBetween"/>
        public void FindHoles(long unit)
        {
            // Holes must be found before Punchable is read; both stay empty or zero for packs
            // never considered for punching.
            Holes = HolesBetween(Live.Select(l => l.Location), Length, unit);

            // Allocated bytes that would remain unaccounted for once the holes are punched.
            Punchable = Math.Max(0, Occupied - (Length - Holes.Sum(h => h.To - h.From)));
        }
    }

    /// <summary>
    /// Splits the space between the end of the pack header and the end of the pack into the runs of whole hole units that are free of live blocks:
    /// these are the only regions a hole can be punched into. Every run returned is at least one unit long.
    /// </summary>
    internal static List<(long From, long To)> HolesBetween(IEnumerable<BlockLocation> live, long length, long unit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(unit);

        var holes = new List<(long From, long To)>();
        // Offset 12 is the end of the pack header, which is never punched.
        var cursor = 12L;

        foreach (var location in live.OrderBy(l => l.Offset))
        {
            Between(cursor, location.Offset);
            // Max keeps the cursor from moving backwards when blocks overlap or one lies inside
            // another.
            cursor = Math.Max(cursor, location.Offset + location.Length);
        }

        Between(cursor, length);
        return holes;

        void Between(long from, long to)
        {
            // Start is rounded up and end down to the unit, e.g. unit 4096, free bytes 100 to 9000
            // give the hole 4096 to 8192.
            var begin = (from + unit - 1) / unit * unit;
            var end = to / unit * unit;
            if (end > begin)
                holes.Add((begin, end));
        }
    }
}
