namespace VelsaNia.Engine.Chunking;

/// <summary>How far chunking a volume has got.</summary>
public readonly record struct ChunkScanProgress(
    long BytesRead,
    long BytesTotal,
    long UniqueBlockCount,
    TimeSpan Elapsed)
{
    /// <summary>Zero when nothing is known to read.</summary>
    public double Percent => BytesTotal <= 0 ? 0 : BytesRead * 100.0 / BytesTotal;

    /// <summary>How many bytes were read per second.</summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? BytesRead / Elapsed.TotalSeconds : 0;

    /// <summary>How long is left at the rate so far; zero when there is no rate yet.</summary>
    public TimeSpan Remaining =>
        BytesPerSecond > 0 ? TimeSpan.FromSeconds((BytesTotal - BytesRead) / BytesPerSecond) : TimeSpan.Zero;
}
