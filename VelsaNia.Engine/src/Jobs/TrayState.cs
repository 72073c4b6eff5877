namespace VelsaNia.Engine.Jobs;

/// <summary>The one thing the tray icon is saying about the jobs.</summary>
public enum TrayState
{
    /// <summary>
    /// No job is running and none has run yet.
    /// </summary>
    Idle,

    /// <summary>At least one job is running and none has stalled or failed.</summary>
    Running,

    /// <summary>At least one job has been asked for, but nothing can start it.</summary>
    Stalled,

    /// <summary>At least one running job has stopped, so the rest wait behind it.</summary>
    Paused,

    /// <summary>Everything is fine and at least one job has run.</summary>
    Ok,

    /// <summary>At least one job failed or was interrupted and needs to be told so.</summary>
    Failed,
}
