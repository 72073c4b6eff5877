namespace VelsaNia.Engine.Repository;

/// <summary>
/// What to do about a repository's state, offered as a thing to do rather than described and left there.
/// </summary>
public enum HealthAction
{
    /// <summary>Lays a repository down where the job says.</summary>
    CreateRepository,

    /// <summary>Offers a folder previously set up as a repository, for when one already exists there.</summary>
    FindRepository,

    /// <summary>
    /// Offers to take a backup.
    /// </summary>
    Backup,
    /// <summary>
    /// Offers to check the backups already there.
    /// </summary>
    Verify,
}
