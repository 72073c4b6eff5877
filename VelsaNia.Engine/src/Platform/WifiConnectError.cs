namespace VelsaNia.Engine.Platform;

/// <summary>Why a Wi-Fi network could not be joined. None means there is no problem to report.</summary>
public enum WifiConnectError
{
    /// <summary>
    /// The network was joined.
    /// </summary>
    None,

    /// <summary>No Wi-Fi adapter is fitted, so nothing joinable will ever appear.</summary>
    NoAdapter,

    /// <summary>The network is not in range right now; moving or waiting is the fix, not the password.</summary>
    NetworkNotFound,

    /// <summary>The network refused the password.</summary>
    WrongPassword,

    /// <summary>It answered but handed out no address, which usually means it needs signing in to first.</summary>
    NoAddress,

    /// <summary>
    /// Used when none of the reasons above applies.
    /// </summary>
    Other,
}
