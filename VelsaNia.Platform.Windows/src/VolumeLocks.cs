using System.Runtime.InteropServices;
using VelsaNia.Engine.Volumes;
using VelsaNia.Engine.Resources;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Locks volumes exclusively, so that nothing else writes to them meanwhile. One lock per volume is shared by all instances running at the same time.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class VolumeLocks : IDisposable
{
    /// <summary>
    /// With the default pause of 500 ms this gives about 20 tries per volume.
    /// </summary>
    internal static readonly TimeSpan VychoziLimit = TimeSpan.FromSeconds(10);

    public VolumeLocks(IReadOnlyList<VolumeInfo> volumes)
        : this(volumes, new ZamykaniWindows(), VychoziLimit, TimeSpan.FromMilliseconds(500)) { }

    // How many instances use each locked volume; the last of them releases the lock.
    private static readonly Dictionary<string, int> Drzene = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The lock handle of each volume in Drzene, whichever instance opened it.
    /// </summary>
    private static readonly Dictionary<string, IDisposable> Handles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards Drzene and Handles, which every instance in the process shares.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// The handles this instance releases, as the last user of their volumes.
    /// </summary>
    private readonly List<IDisposable> _zamky = [];
    /// <summary>
    /// One key per volume this instance counted in Drzene, whether it locked the volume or only
    /// joined a lock.
    /// </summary>
    private readonly List<string> _zapocteno = [];

    internal VolumeLocks(IReadOnlyList<VolumeInfo> volumes, IZamykaniSvazku zamykani, TimeSpan limit, TimeSpan pauza)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        ArgumentNullException.ThrowIfNull(zamykani);

        try
        {
            foreach (var volume in volumes)
                Zamknout(volume, zamykani, limit, pauza);
        }
        catch
        {
            // Locks that were taken before do not fall to the ground by themselves.
            Dispose();
            throw;
        }
    }

    public int Count => _zapocteno.Count;

    private void Zamknout(VolumeInfo volume, IZamykaniSvazku zamykani, TimeSpan limit, TimeSpan pauza)
    {
        // The trailing backslash is dropped so "X\" and "X" count as the same volume; case is
        // ignored.
        var key = volume.Id.TrimEnd('\\');

        // A volume already locked by another instance is only counted; a second handle would be refused.
        if (Pripojit(key))
            return;

        // The deadline is set once, so the limit bounds the whole wait and not each try.
        var limitVyprsi = DateTime.UtcNow + limit;

        while (true)
        {
            var (zamek, zkusim) = zamykani.Zkusit(volume.Id);

            if (zamek is not null)
            {
                lock (Sync)
                {
                    Drzene[key] = Drzene.GetValueOrDefault(key) + 1;
                    Handles[key] = zamek;
                }

                _zapocteno.Add(key);
                return;
            }

            // Nothing is added to _zapocteno, so Count is lower than the number of volumes passed
            // in.
            if (!zkusim)
                // The volume cannot be opened: no lock, but no error either.
                return;

            // Another instance may have taken the lock meanwhile; then it is only counted.
            if (Pripojit(key))
                return;

            // The deadline is checked only after a failed try, so even a zero limit gets one try.
            if (DateTime.UtcNow >= limitVyprsi)
            {
                // The message names the first mount point, else the quoted label, else the raw id.
                var name = volume.MountPoints.Count > 0
                    ? volume.MountPoints[0].TrimEnd('\\')
                    : !string.IsNullOrWhiteSpace(volume.Label)
                        ? $"„{volume.Label}“"
                        : volume.Id;

                throw new IOException(Strings.ErrorVolumeLockFailed(name));
            }

            Thread.Sleep(pauza);
        }
    }

    /// <summary>
    /// Counts this instance in a lock another instance already holds; false when nobody holds one.
    /// </summary>
    private bool Pripojit(string key)
    {
        lock (Sync)
        {
            if (!Drzene.TryGetValue(key, out var pouzito) || pouzito <= 0)
                return false;
            Drzene[key] = pouzito + 1;
            _zapocteno.Add(key);
            return true;
        }
    }

    public void Dispose()
    {
        // An entry is removed, and its handle taken for release, when this instance is the last
        // user; otherwise its count goes down by one.
        lock (Sync)
            foreach (var key in _zapocteno)
                if (Drzene.TryGetValue(key, out var pouzito) && pouzito > 1)
                    Drzene[key] = pouzito - 1;
                else if (Drzene.Remove(key) && Handles.Remove(key, out var zamek))
                    _zamky.Add(zamek);

        // A second Dispose finds empty lists and changes nothing.
        _zapocteno.Clear();

        // Unlocking and closing the handle releases the volume.
        foreach (var zamek in _zamky)
            zamek.Dispose();

        _zamky.Clear();
    }
}

/// <summary>
/// Takes the exclusive lock of a volume through its device handle.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ZamykaniWindows : IZamykaniSvazku
{
    // A volume that is gone or not ready cannot be locked and is not retried.
    private const int ErrorFileNotFound = 2;
    /// <summary>
    /// Any other open error counts as temporary and is retried until the limit.
    /// </summary>
    private const int ErrorPathNotFound = 3;
    private const int ErrorNotReady = 21;

    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 1;
    private const uint FileShareWrite = 2;
    private const uint OpenExisting = 3;

    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlUnlockVolume = 0x0009001C;
    private const uint FsctlDismountVolume = 0x00090020;

    public (IDisposable? Zamek, bool Zkusim) Zkusit(string volumeId)
    {
        var handle = DiskIoctl.CreateFile(
            volumeId.TrimEnd('\\'),
            GenericRead | GenericWrite,
            FileShareRead | FileShareWrite,
            0,
            OpenExisting,
            0,
            0);

        if (handle.IsInvalid)
        {
            // The error is read before Dispose, which could overwrite the last error.
            var chyba = Marshal.GetLastWin32Error();
            handle.Dispose();

            var permanent = chyba == ErrorFileNotFound || chyba == ErrorPathNotFound || chyba == ErrorNotReady;
            return (null, !permanent);
        }

        if (!Control(handle, FsctlLockVolume))
        {
            // The volume is in use by someone else: no lock now, try again.
            handle.Dispose();
            return (null, true);
        }

        // Dismounting is not required; its failure is ignored.
        Control(handle, FsctlDismountVolume);

        // The returned object owns the handle; the lock lasts until it is disposed.
        return (new Zamek(handle), true);
    }

    private static bool Control(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint code)
    {
        byte ignorovano = 0;
        return DiskIoctl.DeviceIoControl(handle, code, ref ignorovano, 0, ref ignorovano, 0, out _, 0);
    }

    private sealed class Zamek : IDisposable
    {
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;

        public Zamek(Microsoft.Win32.SafeHandles.SafeFileHandle handle) => _handle = handle;

        public void Dispose()
        {
            // The volume is unlocked before the handle is closed.
            Control(_handle, FsctlUnlockVolume);
            _handle.Dispose();
        }
    }
}
