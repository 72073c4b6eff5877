using VelsaNia.Engine.Platform;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Access to network shares with credentials kept in the secret store.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ShareAccess
{
    /// <summary>
    /// The factory runs on every call, so replacing it affects the next call, not calls already
    /// under way.
    /// </summary>
    public static Func<ISecretStore> Store { get; set; } = static () => new MachineSecretStore();

    /// <summary>
    /// Makes a network share reachable with its saved credentials. Returns
    /// null when the path is no share or no credentials are saved for it.
    /// </summary>
    public static string? Ensure(string path)
    {
        var share = ShareCredentials.ShareOf(path);

        if (share is null)
            return null;

        // Read turns store failures into null, so a broken store leaves the share unconnected, the
        // same as missing credentials.
        var credentials = Read(share);

        if (credentials is not null)
            return NetworkShare.Connect(share, credentials);

        return null;
    }

    public static void Release(string path)
    {
        var share = ShareCredentials.ShareOf(path);

        // Only shares with saved credentials are disconnected, which matches Ensure connecting
        // only those; other connections to the share are left alone.
        if (share is not null && Read(share) is not null)
            NetworkShare.Disconnect(share);
    }

    /// <summary>
    /// Are there saved credentials for the share? A store that cannot be
    /// reached counts as no.
    /// </summary>
    public static bool Knows(string share)
    {
        try
        {
            return Store().Contains(ShareCredentials.NameFor(share));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Saves credentials for a network share in the secret store, so that
    /// work running without a user can reach the share.
    /// </summary>
    public static void Remember(string share, ShareCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Unlike Read and Knows, store failures here reach the caller.
        Store().Write(ShareCredentials.NameFor(share), credentials.ToSecret());
    }

    /// <summary>Removes stored credentials for the share.</summary>
    public static void Forget(string share)
        => Store().Delete(ShareCredentials.NameFor(share));

    private static ShareCredentials? Read(string share)
    {
        // A damaged blob or an unreachable store is no credentials, not
        // an error - the share is then simply not connected.
        try
        {
            return ShareCredentials.FromSecret(Store().Read(ShareCredentials.NameFor(share)));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
