namespace VelsaNia.Engine.Repository;

/// <summary>
/// Repozitář odmítl přístup kvůli zámku. Programy to používají ke krátkodobému čekání;
/// <see cref="Changed"/> říká, že složka mezitím zmizela a nemá smysl čekat dál.
/// </summary>
public sealed class RepositoryBusyException(string message, Exception? inner = null, bool changed = false) : Exception(message, inner)
{
    /// <summary>Složka repozitáře mezitím zmizela (smazaná, přejmenovaná, vyjmutá).</summary>
    public bool Changed { get; } = changed;
}

/// <summary>
/// Čekání na obsazený repozitář.
/// </summary>
public static class RepositoryWait
{
    /// <summary>Prodleva mezi pokusy.</summary>
    public static readonly TimeSpan DefaultPause = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Spustí <paramref name="operation"/>, až půjde získat zámek s přístupem <paramref name="access"/>.
    /// Dokud je repozitář obsazený, volá <paramref name="waiting"/> a po prodlevě to zkusí znovu.
    /// </summary>
    public static async Task<T> RunAsync<T>(RepositoryLayout layout, RepositoryAccess access,
        Func<T> operation, Action waiting, CancellationToken cancellationToken, TimeSpan? pause = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(waiting);
        // The loop ends only on success, on cancellation, or on an exception other than a busy one
        // with Changed unset.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // When the root is missing the probe is skipped and the operation runs directly,
                // so it can report the missing folder itself.
                if (Directory.Exists(layout.Root))
                    // Zkušební získání zámku; hned se zase uvolní.
                    await Task.Run(() => RepositoryLock.Acquire(layout, access).Dispose(), cancellationToken);
                // The probe lock is released before the operation runs, so the operation takes its
                // own lock. If another process gets in first, a busy exception from the operation
                // also leads to another wait.
                return await Task.Run(operation, cancellationToken);
            }
            catch (RepositoryBusyException ex) when (!ex.Changed)
            {
                waiting();
                // Cancellation during the pause throws instead of retrying.
                await Task.Delay(pause ?? DefaultPause, cancellationToken);
            }
        }
    }
}
