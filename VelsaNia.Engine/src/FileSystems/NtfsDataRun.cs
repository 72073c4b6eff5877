namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// One block of a non-resident attribute value: either physical clusters on the volume or a hole with no physical clusters.
/// </summary>
/// <param name="FirstCluster">First physical cluster of the run; <c>null</c> marks a sparse run (its clusters read as zeros).</param>
/// <param name="ClusterCount">Number of clusters in the run (always positive after parsing).</param>
public readonly record struct NtfsDataRun(long? FirstCluster, long ClusterCount)
{
    /// <summary>
    /// True when the run has no physical clusters and its whole range reads as zeros.
    /// </summary>
    public bool IsSparse => FirstCluster is null;
}
