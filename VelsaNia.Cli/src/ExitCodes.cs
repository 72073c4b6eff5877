namespace VelsaNia.Cli;

/// <summary>
/// The exit codes the commands return by name, following the sysexits convention as used here.
/// </summary>
/// <remarks>
/// Program.cs adds its own small codes for what escapes a command: 2 platform not supported,
/// 3 repository or data, 4 NTFS image, 5 path, device or access, 6 snapshot, 75 busy. Verify
/// returns 7 for an unhealthy repository.
/// </remarks>
internal static class ExitCodes
{
    /// <summary>The command did what it was asked.</summary>
    public const int Ok = 0;

    /// <summary>An unexpected failure, or a refusal that fits no other code.</summary>
    public const int GeneralError = 1;

    /// <summary>Done, but with something a scheduled check should treat as a warning.</summary>
    public const int Warning = 1;

    /// <summary>EX_USAGE: missing or malformed arguments, or a question left unanswered.</summary>
    public const int Usage = 64;

    /// <summary>EX_DATAERR: the data does not allow it (no room, a plan that cannot be written, a damaged backup).</summary>
    public const int DataError = 65;

    /// <summary>EX_NOINPUT: the repository, snapshot, disk or folder named is not there.</summary>
    public const int NoInput = 66;

    /// <summary>EX_UNAVAILABLE: a service the command needs (a download, a hypervisor) is not available.</summary>
    public const int Unavailable = 69;

    /// <summary>EX_CANTCREAT: the target exists and is not to be overwritten.</summary>
    public const int CantCreate = 73;

    /// <summary>EX_NOPERM: elevation is missing, or the user declined.</summary>
    public const int NoPermission = 77;

    /// <summary>128 + SIGINT: stopped with Ctrl+C.</summary>
    public const int Interrupted = 130;
}
