using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Repository;

namespace VelsaNia.Engine.Jobs;

/// Whether the scheduled service can read this repository, and which secret
/// store holds the key where it can.
public static class ServiceReach
{
    /// What the service still needs for this repository: the share login
    /// first, then a key in a store it can read; "Nothing" once it has both.
    public static Missing FirstMissing(bool shareKnown, Reach key) =>
        !shareKnown ? Missing.ShareLogin
            : key != Reach.Ready ? Missing.Key
            : Missing.Nothing;

    /// Which store a run can read the key from, without changing either store.
    public static Reach Of(ISecretStore? user, ISecretStore machine, string repositoryPath)
    {
        // Without a path no store name can be made, so nothing can be read.
        if (string.IsNullOrWhiteSpace(repositoryPath)) return Reach.Nowhere;
        // A repository without encryption needs no key in either store.
        if (BackupRepository.IsUnencryptedAt(repositoryPath)) return Reach.Ready;
        var name = ISecretStore.NameFor(repositoryPath);
        // The machine store is checked first, since it is the one the service reads.
        if (Has(machine, name)) return Reach.Ready;
        return Has(user, name) ? Reach.OnlyForUser : Reach.Nowhere;
    }

    /// <see cref="Of"/>, copying a key only the user's store holds into the
    /// machine store, so the service can read it too. Returns the reach as it
    /// stands afterwards.
    public static Reach Ensure(
        ISecretStore? user,
        ISecretStore machine,
        string repositoryPath)
    {
        var reach = Of(user, machine, repositoryPath);
        // Copying is only tried when the user's store alone holds the key; Ready and Nowhere are
        // returned as found.
        if (reach != Reach.OnlyForUser || machine is null) return reach;

        var name = ISecretStore.NameFor(repositoryPath);
        try
        {
            // A key that reads back empty is not copied, and the result stays OnlyForUser.
            if (user?.Read(name) is { Length: > 0 } key)
            {
                machine.Write(name, key);
                return Reach.Ready;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // Reached when the read or write failed or the key was empty; neither store was changed by
        // a failure here.
        return Reach.OnlyForUser;
    }

    /// Saves the key in both stores and returns whether the machine store, the
    /// one the service reads, took it. Refuses for want of a path or a key.
    public static bool Remember(
        ISecretStore? user,
        ISecretStore machine,
        string repositoryPath,
        string passphrase)
    {
        // An empty passphrase is refused, though one of whitespace is kept.
        if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrEmpty(passphrase))
            return false;

        var name = ISecretStore.NameFor(repositoryPath);
        var forService = false;
        try
        {
            machine?.Write(name, passphrase);
            // Set only after Write returns, so a store that throws reports false.
            forService = machine is not null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // Best effort too; the result only reports the service's store.
        try { user?.Write(name, passphrase); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // The user store's result never changes this value.
        return forService;
    }

    private static bool Has(ISecretStore? store, string name)
    {
        if (store is null) return false;
        try { return store.Contains(name); }
        // Something the service cannot even ask about is never one it can read.
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }
}
