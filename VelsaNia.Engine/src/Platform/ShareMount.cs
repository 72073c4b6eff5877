namespace VelsaNia.Engine.Platform;

/// <summary>
/// One SMB share a DiskBackup job wants to have mounted for its run.
/// </summary>
/// <param name="SubPath">
/// What the job looks at on the share, POSIX style ("Backup/laptops"); empty for
/// the share itself.
/// </param>
public sealed record ShareAddress(string Server, string Share, string SubPath)
{
    /// <summary>Windows: the \\server\share, and \\server\share\sub\path below it.</summary>
    public string Unc => @"\\" + Server + @"\" + Share +
        (SubPath.Length > 0 ? @"\" + SubPath.Replace('/', '\\') : string.Empty);

    /// <summary>Linux: the //server/share source the CIFS mount points at.</summary>
    public string CifsSource => "//" + Server + "/" + Share;

    // Takes \\server\share\path, //server/share/path and an "smb:" prefix alike;
    // null for anything that is not a share address.
    public static ShareAddress? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        if (s.StartsWith("smb:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        var unc = s.Replace('\\', '/');
        if (!unc.StartsWith("//", StringComparison.Ordinal)) return null;

        if (unc.StartsWith("//./", StringComparison.Ordinal) || unc.StartsWith("//?/", StringComparison.Ordinal))
            return null;

        // A "." or ".." part would let a target escape the share.
        var parts = unc.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // TrimEntries also makes a part that is only spaces count as empty, so it is dropped.
        if (parts.Length < 2 || parts.Any(p => p is "." or "..")) return null;

        // Parts after the share are joined with '/', so SubPath is always in POSIX form and holds
        // no empty parts.
        return new ShareAddress(parts[0], parts[1], string.Join('/', parts.Skip(2)));
    }
}

/// <summary>
/// Where a share ended up -- a drive root (<c>R:\</c>) or a CIFS mount point --
/// or why it could not be mounted.
/// </summary>
public sealed record ShareMountResult(string MountPoint, ShareMountError Error, string Detail);
