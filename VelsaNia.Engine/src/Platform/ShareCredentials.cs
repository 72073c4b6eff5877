namespace VelsaNia.Engine.Platform;

/// <summary>
/// A username and password for one SMB share -- what the web takes off the
/// operator and the job manager uses to mount that share as another user.
/// </summary>
public sealed record ShareCredentials(string User, string Password)
{
    /// <summary>
    /// Stands between user and password in a stored secret; the first one
    /// splits them.
    /// </summary>
    const char Separator = '\n';

    /// <summary>
    /// A user name that holds a line break would be split at the wrong place by FromSecret, while a
    /// password that holds one comes back whole.
    /// </summary>
    public string ToSecret() => User + Separator + Password;

    /// <summary>The credential out of <see cref="ToSecret"/>; null when the secret is anything else.</summary>
    public static ShareCredentials? FromSecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return null;
        // Only the first break counts, so "bob\na\nb" gives user "bob" and password "a\nb".
        var at = secret.IndexOf(Separator);

        // A secret with no user before the break is none at all.
        return at > 0 ? new ShareCredentials(secret[..at], secret[(at + 1)..]) : null;
    }

    /// <summary>
    /// The \\server\share part of a share address or UNC path, or <c>null</c> when
    /// the text is not a UNC path -- a local path, or <c>\\.\COM1</c> and other
    /// <c>\\.\</c> and <c>\\?\</c> device paths are no share at all.
    /// </summary>
    public static string? ShareOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Forward slashes are treated like backslashes, so "//srv/data/x" gives \\srv\data.
        var unc = path.Replace('/', '\\');

        if (!unc.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        if (unc.StartsWith(@"\\.\", StringComparison.Ordinal) || unc.StartsWith(@"\\?\", StringComparison.Ordinal)) return null;

        // Empty parts are dropped, so doubled separators such as \\srv\\data still give
        // \\srv\data.
        var parts = unc[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $@"\\{parts[0]}\{parts[1]}" : null;
    }

    /// <summary>
    /// The name a share's credential is stored under, in upper case so that any
    /// spelling of the share finds the same one.
    /// </summary>
    public static string NameFor(string share)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(share);
        // Only trailing backslashes are trimmed; forward slashes and the casing are evened out by
        // ShareOf and ToUpperInvariant, not here.
        return "VelsaNia-share:" + share.TrimEnd('\\').ToUpperInvariant();
    }
}
