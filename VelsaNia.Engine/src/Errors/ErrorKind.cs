namespace VelsaNia.Engine.Errors;

/// <summary>What kind of failure stopped an operation, by what the person can do about it.</summary>
public enum ErrorKind
{
    /// <summary>A fault in the program itself.</summary>
    Own,

    /// <summary>The data read is damaged.</summary>
    Damaged,

    /// <summary>The disk, share or file is no longer there.</summary>
    Gone,

    /// <summary>The device reports read or write failures.</summary>
    Failing,

    /// <summary>There is no space left.</summary>
    Full,

    /// <summary>The place cannot be written to.</summary>
    ReadOnly,

    /// <summary>Access was refused.</summary>
    Denied,

    /// <summary>Something else holds it open.</summary>
    Locked,

    /// <summary>The network failed.</summary>
    Network,

    /// <summary>The network place refused the login.</summary>
    NetworkLogin,

    /// <summary>
    /// Used when a failure fits none of the kinds above.
    /// </summary>
    Unknown,
}
