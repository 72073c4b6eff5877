namespace VelsaNia.Engine.Repository;

/// <summary>How one index copy stands against the others.</summary>
public enum IndexCopyState
{
    /// <summary>Identical to the other copies.</summary>
    Same,

    /// <summary>Not there at all.</summary>
    Missing,

    /// <summary>Holds fewer backups than the other copies, which is what a write that stopped early leaves.</summary>
    Behind,

    /// <summary>Holds the same backups but disagrees about one.</summary>
    Differs,

    /// <summary>What a read used, for being the only copy that opened, so nothing was found to outvote.</summary>
    ReadFromCopy,
}
