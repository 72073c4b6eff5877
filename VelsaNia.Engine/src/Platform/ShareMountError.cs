namespace VelsaNia.Engine.Platform;

/// <summary>What should be told to someone when a network folder will not open.</summary>
public enum ShareMountError
{
    /// <summary>
    /// The share opened.
    /// </summary>
    None,

    /// <summary>No adapter, or one that carries nothing: the cable or Wi-Fi is the fix, not the computer name.</summary>
    NoNetwork,

    /// <summary>The computer name does not resolve, which often means the computer is off.</summary>
    UnknownName,

    /// <summary>The name resolves but nothing answers: nothing there is sharing files, or a firewall blocks it.</summary>
    Unreachable,

    /// <summary>
    /// The computer refused the user name or password.
    /// </summary>
    BadLogin,

    /// <summary>The computer is there and refused the name, so its sharing is off or the name is wrong.</summary>
    NoShare,

    /// <summary>
    /// Used when none of the reasons above applies.
    /// </summary>
    Other,
}
