namespace VelsaNia.Engine.Jobs;

/// <summary>How a job's destination can be reached.</summary>
public enum Reach
{
    /// <summary>Nothing stands between the job and the repository: the disk or share and the key are all in hand.</summary>
    Ready,

    /// <summary>It stands, but only on another user's profile; a person who knows that password can continue.</summary>
    OnlyForUser,

    /// <summary>It cannot be reached at all: the repository is gone, or its passphrase is not to be had.</summary>
    Nowhere,
}
