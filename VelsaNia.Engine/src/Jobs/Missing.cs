namespace VelsaNia.Engine.Jobs;

/// <summary>What stands between a job and running, once whatever it needs is found.</summary>
public enum Missing
{
    /// <summary>Nothing; the disk or share and the key are all in hand.</summary>
    Nothing,

    /// <summary>The share is unreachable and its login was never saved; a person names a user and a password, once.</summary>
    ShareLogin,

    /// <summary>The repository key is not to be had on this computer; a person supplies the key file, rarely.</summary>
    Key,
}
