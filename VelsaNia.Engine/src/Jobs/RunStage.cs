namespace VelsaNia.Engine.Jobs;

/// <summary>Which part of a job's run a report or a failure belongs to.</summary>
public enum RunStage
{
    /// <summary>
    /// Taking the backup itself.
    /// </summary>
    Backup,

    /// <summary>The backup taken is read back and its fingerprints recomputed and compared.</summary>
    Verify,

    /// <summary>What the keep rules no longer need is removed.</summary>
    Cleanup,
}
