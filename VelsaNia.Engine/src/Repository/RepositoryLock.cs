using System.Collections.Immutable;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Zámek repozitáře: ve složce <c>locks</c> drží soubory
/// <c>zapis.lock</c> a <c>cteni.lock</c> otevřené s omezeným sdílením.
/// Zámky drží operační systém, takže je po pádu procesu uvolní sám.
/// </summary>
public sealed class RepositoryLock : IDisposable
{
    // Kódy Windows: 32 = soubor je někým otevřený, 33 = zablokovaný zámkem jiného procesu.
    private const int ErrorSharingViolation = 32;
    /// <summary>
    /// Only the low 16 bits of HResult carry the Win32 code that is compared.
    /// </summary>
    private const int ErrorLockViolation = 33;

    // Errno EWOULDBLOCK na Linuxu.
    private const int LinuxWouldBlock = 11;

    /// <summary>
    /// Zámky, které už drží aktuální asynchronní tok, aby se vnořené získání
    /// nezamklo samo proti sobě.
    /// </summary>
    private static readonly AsyncLocal<ImmutableDictionary<string, RepositoryAccess>?> Held = new();

    private readonly List<FileStream> _handles;
    private readonly ImmutableDictionary<string, RepositoryAccess> _previous;
    private readonly bool _owns;

    private RepositoryLock(List<FileStream> handles, ImmutableDictionary<string, RepositoryAccess>? previous, bool owns)
    {
        _handles = handles;
        _previous = previous!;
        _owns = owns;
    }

    public static RepositoryLock Acquire(RepositoryLayout layout, RepositoryAccess access)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Upper-casing the key maps paths that differ only in case to one entry, matching the
        // case-insensitive IsInside.
        string key = layout.Root.ToUpperInvariant();

        ImmutableDictionary<string, RepositoryAccess>? held = Held.Value;
        // A nested request covered by a held mode gets an instance with no handles that owns
        // nothing, so disposing it changes nothing.
        if (held != null && held.TryGetValue(key, out RepositoryAccess owned) && Covers(owned, access))
            return new RepositoryLock([], null, false);

        // Repozitář mohl mezitím zmizet; čekat na něj pak nemá smysl.
        if (!Directory.Exists(layout.Root))
            throw new RepositoryBusyException(Resources.Strings.ErrorRepositoryChanged(layout.Root), changed: true);

        var opened = new List<FileStream>();
        try
        {
            string folder = Path.Combine(layout.Root, "locks");
            if (access is RepositoryAccess.Write or RepositoryAccess.Exclusive)
            {
                // Writers create the locks folder here. Readers create it in TryOpenRead, where a
                // failure is tolerated.
                Directory.CreateDirectory(folder);

                // Výhradně otevřený soubor slouží jako zámek. Zápis drží zapis.lock;
                // úklid navíc i cteni.lock, čímž vyloučí čtenáře.
                // A flow that already holds Write keeps zapis.lock open through that lock.
                bool holdsWrite = held != null && held.TryGetValue(key, out RepositoryAccess mine) && mine == RepositoryAccess.Write;
                if (!holdsWrite)
                    opened.Add(Open(Path.Combine(folder, "zapis.lock"), exclusive: true));
            }
            if (access == RepositoryAccess.Exclusive)
                opened.Add(Open(Path.Combine(folder, "cteni.lock"), exclusive: true));
            // A reader opens cteni.lock with FileShare.Read, so many readers can coexist.
            // Exclusive needs FileShare.None and is refused while any reader holds the file.
            if (access == RepositoryAccess.Read && TryOpenRead(folder) is { } readLock)
                opened.Add(readLock);
        }
        catch (IOException ex) when (IsSharing(ex))
        {
            // Handles opened before the failure are closed, so a partial acquisition leaves no
            // lock file held.
            foreach (FileStream handle in opened) handle.Dispose();
            throw new RepositoryBusyException(Resources.Strings.ErrorRepositoryBusy(layout.Root), ex);
        }
        catch
        {
            foreach (FileStream handle in opened) handle.Dispose();
            throw;
        }

        // The stronger of the nested and held modes is recorded, using the enum order Read < Write
        // < Exclusive. For example, holding Write and then acquiring Exclusive records Exclusive.
        RepositoryAccess combined = held is not null && held.TryGetValue(key, out var previous) && previous > access
            ? previous
            : access;
        Held.Value = (held ?? ImmutableDictionary<string, RepositoryAccess>.Empty).SetItem(key, combined);
        // The prior dictionary is stored so Dispose can restore it. Instances must be disposed in
        // reverse order of acquisition for that restore to be correct.
        return new RepositoryLock(opened, held, true);
    }

    /// <summary>
    /// Zavře soubory zámku a vrátí evidenci držených zámků do stavu před získáním.
    /// </summary>
    public void Dispose()
    {
        foreach (FileStream handle in _handles) handle.Dispose();
        _handles.Clear();
        // Only the owning instance restores the tracking; covered no-op instances leave it alone.
        if (_owns) Held.Value = _previous;
    }

    /// <summary>
    /// Pokryje už držený přístup ten žádaný? Úklid pokryje vše, jinak jen stejný režim.
    /// </summary>
    private static bool Covers(RepositoryAccess held, RepositoryAccess wanted) =>
        held == RepositoryAccess.Exclusive || held == wanted;

    /// <summary>
    /// OpenOrCreate leaves the lock files in place. Holding the open handle is the lock, not the
    /// file's existence.
    /// </summary>
    private static FileStream Open(string path, bool exclusive) =>
        new(path, FileMode.OpenOrCreate, exclusive ? FileAccess.ReadWrite : FileAccess.Read,
            exclusive ? FileShare.None : FileShare.Read);

    /// <summary>
    /// Sdílený soubor čtení nemusí jít založit, třeba na médiu jen pro čtení.
    /// To pak není důvod bránit čtení; obsazení úklidem ale ano.
    /// </summary>
    private static FileStream? TryOpenRead(string folder)
    {
        string path = Path.Combine(folder, "cteni.lock");
        try
        {
            Directory.CreateDirectory(folder);
            return Open(path, false);
        }
        catch (IOException ex) when (IsSharing(ex))
        {
            // A sharing violation means Exclusive holds the file, so it must surface as busy and
            // not be swallowed below.
            throw;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Other IO or permission errors, such as read-only media, let the read proceed without
            // a lock file.
            return null;
        }
    }

    /// <summary>
    /// Outside Windows the raw HResult is compared against the EWOULDBLOCK value.
    /// </summary>
    private static bool IsSharing(IOException e) => OperatingSystem.IsWindows()
        ? (e.HResult & 0xFFFF) is ErrorSharingViolation or ErrorLockViolation   // 0x80070020, 0x80070021
        : e.HResult == LinuxWouldBlock;                                         // Linux: zámek drží jiný proces
}
