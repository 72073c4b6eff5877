namespace VelsaNia.Engine.Volumes;

/// <summary>
/// A contiguous run of bytes within a volume.
/// </summary>
/// <param name="Offset">The byte offset of the start of the run.</param>
/// <param name="Length">The length of the run in bytes.</param>
public readonly record struct Extent(long Offset, long Length)
{
    /// <summary>The byte offset one past the end of the run.</summary>
    public long End => Offset + Length;

    /// <summary>Whether a run starting at or after this one touches or overlaps it.</summary>
    public bool TouchesOrOverlaps(Extent other)
        => other.Offset <= End;

    /// <summary>A readable rendering of the run.</summary>
    public override string ToString()
        => $"[{Offset:N0} .. {End:N0}) = {Length:N0} B";
}

/// <summary>
/// The set of byte ranges within a volume that have been allocated.
///
/// Ranges are normalised before they are read: sorted, and with any that overlap or touch
/// merged. Everything below this assumes that invariant.
/// </summary>
public sealed class ExtentMap
{
    /// <summary>
    /// Kept in insertion order until Normalize runs; readers must go through Extents or TotalBytes,
    /// never this list directly.
    /// </summary>
    private readonly List<Extent> _extents = new();
    /// <summary>
    /// An empty map is already sorted and merged, so a new map starts normalised.
    /// </summary>
    private bool _normalized = true;

    /// <summary>
    /// An empty map.
    /// </summary>
    public ExtentMap()
    {
    }

    /// <summary>
    /// A map containing the given extents.
    /// </summary>
    public ExtentMap(IEnumerable<Extent> extents)
    {
        ArgumentNullException.ThrowIfNull(extents);
        foreach (Extent extent in extents)
        {
            Add(extent);
        }

        // Normalised once here so that the first read after construction does not pay for sorting.
        Normalize();
    }

    /// <summary>
    /// A map covering the whole of a volume: the degenerate case of no map at all,
    /// where every byte is in use.
    /// </summary>
    public static ExtentMap Full(long volumeLength)
        => new(new[] { new Extent(0, volumeLength) });

    /// <summary>The allocated ranges, sorted and merged.</summary>
    public IReadOnlyList<Extent> Extents
    {
        get
        {
            // Normalize rewrites the list in place, so even a read can change the stored order.
            Normalize();
            return _extents;
        }
    }

    /// <summary>
    /// The total number of allocated bytes.
    /// </summary>
    public long TotalBytes
    {
        get
        {
            Normalize();
            long total = 0;
            foreach (Extent extent in _extents)
            {
                total += extent.Length;
            }

            return total;
        }
    }

    /// <summary>The number of allocated ranges.</summary>
    public int Count => Extents.Count;

    /// <summary>Marks a range as allocated.</summary>
    public void Add(Extent extent)
    {
        // Negative lengths and offsets are rejected before the zero-length check, so a bad extent
        // throws even when its length is zero.
        if (extent.Length < 0)
        {
            throw new ArgumentException("An extent cannot have a negative length.", nameof(extent));
        }

        if (extent.Offset < 0)
        {
            throw new ArgumentException("An extent cannot start at a negative offset.", nameof(extent));
        }

        // Zero-length runs are dropped, so they never mark the map unnormalised or survive as
        // empty entries.
        if (extent.Length == 0)
        {
            return;
        }

        _extents.Add(extent);
        _normalized = false;
    }

    /// <summary>Marks a range as allocated.</summary>
    public void Add(long offset, long length)
    {
        Add(new Extent(offset, length));
    }

    /// <summary>Marks a range of clusters as allocated.</summary>
    public void AddClusters(long firstCluster, long clusterCount, int bytesPerCluster)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytesPerCluster);
        // The products are not checked for overflow; for example cluster 10 with 4096-byte
        // clusters starts at byte 40,960.
        Add(firstCluster * bytesPerCluster, clusterCount * bytesPerCluster);
    }

    /// <summary>
    /// Sorts the ranges and merges any that overlap or touch.
    ///
    /// Two ranges that merely touch are merged rather than kept apart: they are contiguous
    /// on disk, and are treated as one run.
    /// </summary>
    public void Normalize()
    {
        if (_normalized)
        {
            return;
        }

        // Merging below depends on this order: TouchesOrOverlaps only looks forward, assuming the
        // other run starts at or after the current one.
        _extents.Sort((x, y) => x.Offset.CompareTo(y.Offset));

        int write = 0;
        for (int read = 1; read < _extents.Count; read++)
        {
            Extent current = _extents[write];
            Extent next = _extents[read];

            if (current.TouchesOrOverlaps(next))
            {
                long end = Math.Max(current.End, next.End);
                // The merged run keeps the earlier start and the further end, so a run wholly
                // inside another leaves it unchanged: [0,100) and [10,20) give [0,100).
                _extents[write] = new Extent(current.Offset, end - current.Offset);
            }
            else
            {
                // Runs that stay separate are packed down over merged ones, so the list is
                // compacted in a single pass.
                _extents[++write] = next;
            }
        }

        // With no extents, write stays at 0 and RemoveRange would be asked for a negative count,
        // so it is skipped.
        if (_extents.Count > 0)
        {
            _extents.RemoveRange(write + 1, _extents.Count - write - 1);
        }

        _normalized = true;
    }

    /// <summary>
    /// Returns the ranges of this map that are not covered by <paramref name="excluded"/>.
    ///
    /// <paramref name="excluded"/> is normalised as a side effect.
    /// </summary>
    public ExtentMap Subtract(ExtentMap excluded)
    {
        ArgumentNullException.ThrowIfNull(excluded);

        ExtentMap result = new();
        IReadOnlyList<Extent> holes = excluded.Extents;
        int index = 0;

        foreach (Extent extent in Extents)
        {
            long start = extent.Offset;

            // Holes are sorted, so holes ending at or before this extent also end before every
            // later one, and index never moves back.
            while (index < holes.Count && holes[index].End <= start)
            {
                index++;
            }

            // A hole running past this extent's end stays at index and is checked again against
            // the next extent.
            for (int j = index; j < holes.Count && holes[j].Offset < extent.End; j++)
            {
                Extent hole = holes[j];
                if (hole.Offset > start)
                {
                    result.Add(start, hole.Offset - start);
                }

                // Max keeps start from moving backwards when a hole lies wholly before the part
                // already handled.
                start = Math.Max(start, hole.End);
            }

            if (start < extent.End)
            {
                result.Add(start, extent.End - start);
            }
        }

        result.Normalize();
        return result;
    }

    /// <summary>
    /// Expands each run so that it starts and ends on a block boundary, merges runs
    /// whose expanded parts meet, and returns the result one block at a time.
    ///
    /// Expanding and merging are done together because the expanded runs of two
    /// neighbouring extents overlap precisely when the extents share a block: expanding
    /// them separately would hand that block back twice.
    /// </summary>
    public IEnumerable<Extent> ToAlignedBlocks(int blockSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockSize);

        long? runStart = null;
        long runEnd = 0;

        foreach (Extent extent in Extents)
        {
            // Rounds down to a block boundary: with 4096-byte blocks, offset 5000 becomes 4096.
            long start = extent.Offset / blockSize * blockSize;
            // Rounds up to a block boundary: an end of 5000 becomes 8192, and an end already on a
            // boundary stays put.
            long end = (extent.End + blockSize - 1) / blockSize * blockSize;

            if (runStart is null)
            {
                runStart = start;
                runEnd = end;
            }
            else if (start <= runEnd)
            {
                runEnd = Math.Max(runEnd, end);
            }
            else
            {
                foreach (Extent block in SplitRange(runStart.Value, runEnd, blockSize))
                {
                    yield return block;
                }

                runStart = start;
                runEnd = end;
            }
        }

        if (runStart is not null)
        {
            foreach (Extent block in SplitRange(runStart.Value, runEnd, blockSize))
            {
                yield return block;
            }
        }
    }

    private static IEnumerable<Extent> SplitRange(long start, long end, int blockSize)
    {
        for (long offset = start; offset < end; offset += blockSize)
        {
            // Both ends are on block boundaries here, so every piece is a whole block; Min only
            // bounds the last one.
            yield return new Extent(offset, Math.Min(blockSize, end - offset));
        }
    }
}
