namespace VelsaNia.Engine.Jobs;

/// <summary>How a job's whole run turned out, by what the person asks next.</summary>
public enum RunOutcome
{
    /// <summary>Every stage succeeded and there is nothing to report.</summary>
    Ok,

    /// <summary>A stage failed outright; there is something to fix before the next run.</summary>
    Failed,

    /// <summary>Ran out of time, was given up, or cancelled: asked for again, not a fault.</summary>
    Interrupted,
}
