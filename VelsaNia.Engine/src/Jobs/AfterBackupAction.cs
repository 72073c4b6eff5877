namespace VelsaNia.Engine.Jobs;

/// <summary>What the computer is asked to do once a job's backup and any verify after it are done.</summary>
public enum AfterBackupAction
{
    /// <summary>The computer shuts down.</summary>
    Shutdown,

    /// <summary>The computer goes to sleep.</summary>
    Sleep,
}
