namespace VelsaNia.Engine.Repository;

/// <summary>Which kind of thing a history event records.</summary>
public enum HistoryEventKind
{
    /// <summary>
    /// Taking a backup.
    /// </summary>
    Backup,

    /// <summary>Reading the repository back and recomputing its checksums.</summary>
    Verify,

    /// <summary>An actual boot: an image of a backup started in a sandbox to see whether it runs.</summary>
    BootTest,

    /// <summary>
    /// Removing what the keep rules no longer need.
    /// </summary>
    Prune,

    /// <summary>Writing a stored backup back over the place it came from.</summary>
    Restore,
}
