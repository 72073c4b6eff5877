namespace VelsaNia.Engine.Repository;

/// <summary>
/// How a history event ended.
/// </summary>
public enum HistoryOutcome
{
    /// <summary>Completed with nothing found wrong.</summary>
    Succeeded,

    /// <summary>Completed, but what it found was written to the error log.</summary>
    FoundProblems,

    /// <summary>An error stopped it before it said whether anything was wrong.</summary>
    Failed,
}
