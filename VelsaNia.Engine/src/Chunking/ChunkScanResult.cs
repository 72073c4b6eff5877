namespace VelsaNia.Engine.Chunking;

/// <summary>What chunking a volume found: how much there was to read, and how little it amounted to.</summary>
public sealed record ChunkScanResult(
    long BytesRead,
    long BlockCount,
    long UniqueBlockCount,
    long UniqueBytes,
    long ZeroBlockCount,
    TimeSpan Elapsed,
    long StoredBytes = 0,
    long IncompressibleBlockCount = 0)
{
    /// <summary>Bytes in blocks that were already seen earlier in the scan.</summary>
    public long DuplicateBytes => BytesRead - UniqueBytes;

    /// <summary>
    /// True once the chunks have been stored, so the storage that the volume used can be
    /// measured rather than guessed. The scan alone only counts unique bytes.
    /// </summary>
    public bool HasStorageEstimate => StoredBytes > 0;

    /// <summary>Unique bytes divided by the bytes those blocks took once compressed; 1 when not measured.</summary>
    public double CompressionRatio => StoredBytes <= 0 ? 1.0 : (double)UniqueBytes / StoredBytes;

    /// <summary>Bytes that were there divided by the bytes the same data takes once stored; 1 when not measured.</summary>
    public double TotalRatio => StoredBytes <= 0 ? 1.0 : (double)BytesRead / StoredBytes;

    /// <summary>All the bytes in the volume divided by the unique bytes among them.</summary>
    public double DeduplicationRatio => UniqueBytes <= 0 ? 1.0 : (double)BytesRead / UniqueBytes;

    /// <summary>How many bytes were read per second.</summary>
    public double BytesPerSecond =>
        Elapsed.TotalSeconds > 0 ? BytesRead / Elapsed.TotalSeconds : 0;
}
