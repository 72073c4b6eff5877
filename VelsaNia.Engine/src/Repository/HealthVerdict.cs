namespace VelsaNia.Engine.Repository;

/// <summary>A repository's state for the dashboard.</summary>
public enum HealthVerdict
{
    /// <summary>No backup has ever run here; nothing else is meaningful until one does.</summary>
    NeverBackedUp,

    /// <summary>Unreachable or not readable, so nothing about it can be said; reported as such, not as healthy or damaged.</summary>
    Unknown,

    /// <summary>A verification found damage. Retrying cannot fix it.</summary>
    HasProblems,

    /// <summary>The last backup did not finish, and there is no backup since it that came out clean.</summary>
    LastBackupFailed,

    /// <summary>Backed up but never checked.</summary>
    NeverVerified,

    /// <summary>Checked only some time ago, against a window the person chose.</summary>
    VerifyStale,

    /// <summary>
    /// Backed up, and checked recently enough.
    /// </summary>
    Healthy,
}
