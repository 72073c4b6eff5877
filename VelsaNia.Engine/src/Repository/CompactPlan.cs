namespace VelsaNia.Engine.Repository;

/// <summary>
/// One compact pass's progress.
/// </summary>
public readonly record struct CompactProgress(
    int PacksDone,
    int PacksTotal,
    long BytesMoved,
    TimeSpan Elapsed)
{
    /// <summary>Done share of the plan, 0-100.</summary>
    public double Percent => PacksTotal <= 0 ? 0 : PacksDone * 100.0 / PacksTotal;
}

/// <summary>
/// What a compact pass would do. The numbers a pre-flight ("frees about N GB")
/// and a dialog show.
/// </summary>
public sealed record CompactPlan(
    int PacksTotal,
    int PacksEmpty,
    int PacksToRewrite,
    int PacksToPunch,
    int DeadBlocks,
    long BytesReclaimable,
    long BytesToMove,
    bool DiskUntested = false)
{
    /// <summary>True when a pass would commit or punch anything.</summary>
    public bool DoesAnything => PacksEmpty > 0 || PacksToRewrite > 0 || PacksToPunch > 0;
}

/// <summary>
/// What a committed pass did.
/// </summary>
public sealed record CompactResult(
    int PacksRemoved,
    int PacksPunched,
    int BlocksMoved,
    int BlocksDropped,
    long BytesFreed,
    TimeSpan Elapsed)
{
    // The (pack, reason) of every pack whose punch failed.
    public IReadOnlyList<(int Pack, string Reason)> PunchFailures { get; init; } = Array.Empty<(int, string)>();
}
