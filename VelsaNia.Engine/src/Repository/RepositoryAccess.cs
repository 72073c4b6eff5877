namespace VelsaNia.Engine.Repository;

/// <summary>What an open of a repository wants to be able to do with it, stated up front so the file is locked only as much as that needs.</summary>
public enum RepositoryAccess
{
    /// <summary>Restoring, browsing or checking: anyone else may read alongside, nobody may change anything.</summary>
    Read,

    /// <summary>Adding a backup: sharing carries on, and another writer is refused rather than interleaved.</summary>
    Write,

    /// <summary>Deleting or running the rules: nothing else may look while the change is being made.</summary>
    Exclusive,
}
