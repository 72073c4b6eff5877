namespace VelsaNia.Engine.Jobs;

/// <summary>What a job most recently did.</summary>
public enum RunState
{
    /// <summary>It has never been run.</summary>
    Never,

    /// <summary>It is running now.</summary>
    Running,
    /// <summary>
    /// The last run finished, or failed, or was cancelled.
    /// </summary>
    Ok,
    Failed,
    Cancelled,
}
