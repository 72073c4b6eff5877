namespace VelsaNia.Engine.Repository;

/// <summary>
/// One point a person can go back to: a whole disk, a volume on its own or a file backup, with
/// every file of the repository that belongs to it (for a disk, its own file first).
/// </summary>
public sealed record RestorePoint(
    string Id,
    DateTimeOffset Created,
    string Source,
    string Description,
    IReadOnlyList<string> Files,
    bool WholeDisk)
{
    public bool IsWholeDisk => WholeDisk;
}

/// <summary>Which points to keep of each source: the last so many, and those younger than so many days.</summary>
public sealed record PruneRules(int? KeepLast, int? KeepDays)
{
    /// <summary>No rule at all: nothing may be pruned.</summary>
    public bool IsEmpty => KeepLast is null && KeepDays is null;
}

/// <summary>What a prune would delete, what it keeps by rule, and the newest points it keeps regardless.</summary>
public sealed record PrunePlan(
    IReadOnlyList<RestorePoint> Delete,
    IReadOnlyList<RestorePoint> Keep,
    IReadOnlyList<RestorePoint> Protected)
{
    public bool DeletesAnything => Delete.Count > 0;
}

/// <summary>What a prune deleted: points, files, and the blocks no backup reaches any more.</summary>
public sealed record PruneResult(int Deleted, int FilesDeleted, int BlocksUnreferenced);
