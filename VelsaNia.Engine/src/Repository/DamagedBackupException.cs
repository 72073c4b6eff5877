namespace VelsaNia.Engine.Repository;

/// <summary>
/// A backup cannot be restored although the repository is otherwise intact: some file in it is damaged.
/// </summary>
public sealed class DamagedBackupException : RepositoryException
{
    /// <summary>
    /// Kept as a RepositoryException so callers that catch the general error still see damaged
    /// backups.
    /// </summary>
    public DamagedBackupException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
