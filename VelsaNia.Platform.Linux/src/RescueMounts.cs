/*
 * Mounts a rescue station's filesystems without user input and manages writable targets and SMB
 * shares. MountAll lists filesystems with blkid, lets Plan pick roles (key volume, first rescue
 * image, read-only search disks), runs mount for each planned device and returns the search roots
 * and the key folder. That blkid listing is cached in _posledni and reused by Targets, MountTarget
 * and Locate, so MountAll or Targets has to fill it before MountTarget can find a filesystem type.
 * Running programs, resolving server names and detaching mounts go through delegates that the
 * internal constructor can replace.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using VelsaNia.Engine.Platform;

namespace VelsaNia.Platform.Linux;

/// <summary>
/// Připojí záchrannou stanici bez interakce s uživatelem.
/// </summary>
public sealed partial class RescueMounts
{
    /// <summary>
    /// Every mount point lives under Root: the key and image mounts share MediumRoot, search disks
    /// get one folder each under SearchRoot, and a single writable target uses TargetMount.
    /// </summary>
    public const string Root = "/run/velsania";
    public const string MediumRoot = Root + "/medium";
    public const string KeyMount = MediumRoot + "/klic";
    public const string ImageMount = MediumRoot + "/obraz";
    public const string SearchRoot = Root + "/disky";
    public const string TargetMount = Root + "/cil";
    public const string ImageLabel = "VELSANIA_RESCUE";

    /// <summary>
    /// Limit caps each child process run by Spustit; CekaniNaOdpojeni is how long ReleaseShares
    /// waits for each share before moving on.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan CekaniNaOdpojeni = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Path of the mounts table; every query rereads it through ProcMounts.Read, so the current
    /// mount state is checked each time rather than cached.
    /// </summary>
    private readonly string _mounts;
    private readonly string _blokyRoot;
    private readonly string _shareRoot;
    private readonly Func<string, IReadOnlyList<string>, ChildProcess.Result> _spustit;
    private readonly Func<string, LanNames.Answer?> _prelozit;
    private readonly Func<string, int> _odpojitHned;
    /// <summary>
    /// Last parsed blkid listing, filled by MountAll or, when empty, by Targets; TypSystemu and
    /// Locate read it as it stands.
    /// </summary>
    private List<BlockFilesystem> _posledni = new();

    /// <summary>
    /// Passes null for the process runner and the name resolver, so the real Spustit and
    /// LanNames.Resolve are used; the detach delegate is left at its default and falls back to
    /// OdpojitHned.
    /// </summary>
    public RescueMounts()
        : this("/proc/self/mounts", null, "/sys/class/block", ShareRoot, null) { }

    /// <summary>Nejmenší velikost cíle v bajtech (2 GiB).</summary>
    public const long MinimalniCil = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// The path goes in as raw bytes, so the caller has to append the NUL terminator; SetLastError
    /// lets OdpojitHned read the error number afterwards.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int umount2(
        [MarshalAs(UnmanagedType.LPArray)] byte[] target, int flags);

    /// <summary>
    /// Flag for umount2 that detaches the mount lazily instead of failing while it is busy.
    /// </summary>
    private const int MntDetach = 2;
    public const string ShareRoot = Root + "/nas";
    internal RescueMounts(
        string mountsPath,
        Func<string, IReadOnlyList<string>, ChildProcess.Result>? spustit,
        string blokyRoot = "/sys/class/block",
        string shareRoot = ShareRoot,
        Func<string, LanNames.Answer?>? prelozit = null,
        Func<string, int>? odpojitHned = null)
    {
        _mounts = mountsPath;
        _blokyRoot = blokyRoot;
        _shareRoot = shareRoot;
        // Each null delegate falls back to its real implementation, so a caller can replace only
        // the parts it needs.
        _spustit = spustit ?? Spustit;
        _prelozit = prelozit ?? LanNames.Resolve;
        _odpojitHned = odpojitHned ?? OdpojitHned;
    }

    /// <summary>
    /// Načte souborové systémy přes <c>blkid</c> a připojí klíč, obraz a disky k hledání.
    /// </summary>
    public Result MountAll()
    {
        // -c /dev/null keeps blkid from using its cache file so devices are probed afresh; export
        // prints KEY=value lines with a blank line between devices, which ParseBlkid expects.
        _posledni =
            ParseBlkid(_spustit("blkid",
                new[] { "-c", "/dev/null", "-o", "export" }).Output);

        // The mount table is read once, before any new mounts, and is used only to spot devices
        // that were mounted beforehand.
        List<Mount> uz = ProcMounts.Read(_mounts);
        List<string> search = new();
        string? keySearch = null;
        foreach (PlannedMount plan in Plan(_posledni))
        {
            // Cokoliv je už připojené, se nechá na pokoji.
            string? misto = uz.FirstOrDefault(m => m.Device == plan.Device)?.MountPoint;
            // An already mounted device keeps its existing mount point even when that lies outside
            // Root; otherwise the planned folder is used only if Pripojit succeeds.
            misto ??= Pripojit(plan) ? plan.Folder : null;
            if (misto is null)
                continue;

            // Image mounts are made but not reported, and Plan never produces Target, so only
            // Search and Key entries fill the Result.
            switch (plan.Kind)
            {
                case MountKind.Search:
                    search.Add(misto);
                    break;
                case MountKind.Key:
                    // If several key volumes mount, the last one in plan order sets the key
                    // folder.
                    keySearch = misto + "/VelsaNia";
                    break;
            }
        }
        return new Result(search, keySearch);
    }

    /// <summary>
    /// Odpojí disky k hledání kromě toho, pod kterým leží <paramref name="keepPath"/>.
    /// Vrací ty, které zůstaly připojené.
    /// </summary>
    public IReadOnlyList<string> ReleaseSearch(string? keepPath)
    {
        // Only failed unmounts are collected; the mount point kept for keepPath is skipped and
        // therefore does not appear in the list.
        List<string> zustaly = new();
        foreach (Mount m in ProcMounts.Read(_mounts)
                                      .Where(m => JePod(m.MountPoint, SearchRoot)))
        {
            // Checks whether keepPath lies inside this mount point, for example keepPath
            // /run/velsania/disky/sdb1/img under mount /run/velsania/disky/sdb1.
            if (keepPath is not null && JePod(keepPath, m.MountPoint))
                continue;
            if (!Odpojit(m.MountPoint))
                zustaly.Add(m.MountPoint);
        }
        return zustaly;
    }

    /// <summary>
    /// Všechno, kam jde zapsat, vyjma vlastního média.
    /// </summary>
    public IReadOnlyList<WritableTarget> Targets(string? excludeDisk = null)
    {
        // Fills the cache only when it is empty, so targets can be listed without a prior
        // MountAll.
        if (_posledni.Count == 0)
            _posledni =
                ParseBlkid(_spustit("blkid",
                    new[] { "-c", "/dev/null", "-o", "export" }).Output);

        // Disky s klíčem nebo obrazem se vynechávají celé.
        HashSet<string> mraz = _posledni
            .Where(s => JeKlic(s) || JeObraz(s))
            .Select(s => ParentDisk(Path.GetFileName(s.Device)))
            .ToHashSet(StringComparer.Ordinal);
        // A device path is reduced to its disk: /dev/sdb1 becomes sdb1 and then sdb, so every
        // partition of sdb is skipped.
        string? vlastniDisk =
            string.IsNullOrWhiteSpace(excludeDisk)
                ? null
                : ParentDisk(Path.GetFileName(excludeDisk));
        List<WritableTarget> vystup = new();
        foreach (BlockFilesystem fs in _posledni)
        {
            string name = Path.GetFileName(fs.Device);
            string rodic = ParentDisk(name);
            // Skips virtual devices, any partition on a disk that holds the key or image, and the
            // key or image volume itself.
            if (Vynechat(name) || mraz.Contains(rodic)
                || JeKlic(fs) || JeObraz(fs))
                continue;
            if (vlastniDisk is not null
                && string.Equals(rodic, vlastniDisk, StringComparison.Ordinal))
                continue;
            // Filesystems without write options, including unknown types, cannot become targets.
            if (ZapisPokusy(fs.Type).Count == 0)
                continue;
            // An unreadable size reads as 0 and so falls below MinimalniCil.
            long velkost = Velikost(name);
            if (velkost < MinimalniCil)
                continue;
            vystup.Add(new WritableTarget(fs.Device, fs.Label, fs.Type, velkost));
        }
        return vystup;
    }

    /// <summary>
    /// Připojí zařízení pro zápis na <see cref="TargetMount"/>; dřívější cíl nejdřív odpojí.
    /// </summary>
    public string? MountTarget(string device)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(device);
        // Frees TargetMount first so that only one target is mounted there at a time.
        UnmountTarget();
        // Each write option becomes its own one-attempt plan, so for ntfs ntfs3 is tried before
        // ntfs-3g; a device missing from the cache has an empty type, gets no options, and the
        // method returns null.
        foreach ((string type, string options) in ZapisPokusy(TypSystemu(device)))
        {
            var plan = new PlannedMount(
                device, TargetMount, MountKind.Target,
                new[] { (type, options) });
            if (Pripojit(plan))
                return TargetMount;
        }
        return null;
    }

    /// <summary>Odpojí cíl, pokud je připojený; předtím zavolá <c>sync</c>.</summary>
    public bool UnmountTarget()
    {
        // Looks for TargetMount itself in the mount table; if nothing is mounted there, the call
        // counts as success.
        bool zabiram = ProcMounts.Read(_mounts).Any(
            m => string.Equals(m.MountPoint, TargetMount, StringComparison.Ordinal));
        if (!zabiram)
            return true;
        // Flushes written data to disk before unmounting; the exit code of sync is not checked.
        _spustit("sync", Array.Empty<string>());
        return Odpojit(TargetMount);
    }

    private long Velikost(string jmeno)
    {
        try
        {
            // The sysfs size file counts 512-byte sectors: 4194304 sectors gives 2147483648 bytes,
            // exactly MinimalniCil, which Targets keeps because it rejects only smaller sizes.
            return long.TryParse(File.ReadAllText($"{_blokyRoot}/{jmeno}/size").Trim(),
                       out long sektory)
                ? sektory * 512
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Typ souborového systému zařízení podle posledního výpisu <c>blkid</c>.</summary>
    private string TypSystemu(string device)
        => _posledni.FirstOrDefault(s => string.Equals(s.Device, device, StringComparison.Ordinal))
               ?.Type
           ?? string.Empty;

    /// <summary>
    /// Plán připojení: klíč, první obraz a ostatní disky k hledání jen pro čtení.
    /// </summary>
    internal static List<PlannedMount> Plan(IReadOnlyList<BlockFilesystem> systems)
    {
        ArgumentNullException.ThrowIfNull(systems);
        // Disks holding the key or the image are frozen, so none of their other partitions are
        // mounted for search.
        HashSet<string> mraz = systems
            .Where(s => JeKlic(s) || JeObraz(s))
            .Select(s => ParentDisk(Path.GetFileName(s.Device)))
            .ToHashSet(StringComparer.Ordinal);

        var vystup = new List<PlannedMount>();
        // Only the first matching image in blkid order is planned; later ones are ignored.
        bool obraz = false;
        foreach (BlockFilesystem fs in systems)
        {
            string name = Path.GetFileName(fs.Device);
            // Loop, RAM and similar virtual devices are skipped before any role check, even if
            // they carry the key or image label.
            if (Vynechat(name))
                continue;

            // Key and image volumes are always mounted read-only with a single fixed filesystem
            // type.
            if (JeKlic(fs))
            {
                vystup.Add(new PlannedMount(
                    fs.Device, KeyMount, MountKind.Key,
                    new[] { ("vfat", "ro") }));
            }
            else if (JeObraz(fs))
            {
                if (obraz)
                    continue;
                obraz = true;
                vystup.Add(new PlannedMount(
                    fs.Device, ImageMount, MountKind.Image,
                    new[] { ("iso9660", "ro") }));
            }
            else if (!mraz.Contains(ParentDisk(name))
                     && !name.StartsWith("sr", StringComparison.Ordinal))
            {
                IReadOnlyList<(string Type, string Options)> pokusy = Pokusy(fs.Type);
                // Filesystem types without read-only options are left unmounted.
                if (pokusy is null || pokusy.Count == 0)
                    continue;
                vystup.Add(new PlannedMount(
                    fs.Device, $"{SearchRoot}/{name}", MountKind.Search, pokusy));
            }
        }
        return vystup;
    }

    /// <summary>Volby připojení pro zápis, nebo prázdný seznam u systému bez zápisu.</summary>
    internal static List<(string Type, string Options)> ZapisPokusy(string type) =>
        type switch
        {
            "vfat" => new() { ("vfat", "rw") },
            "exfat" => new() { ("exfat", "rw") },
            "ntfs" => new() { ("ntfs3", "rw"), ("ntfs-3g", "rw") },
            "ext4" or "ext3" or "ext2" => new() { (type, "rw") },
            "xfs" => new() { ("xfs", "rw") },
            "btrfs" => new() { ("btrfs", "rw") },
            _ => new()
        };

    /// <summary>Volby připojení jen pro čtení, nebo prázdný seznam u neznámého systému.</summary>
    internal static List<(string Type, string Options)> Pokusy(string type) =>
        type switch
        {
            "vfat" => new() { ("vfat", "ro") },
            "exfat" => new() { ("exfat", "ro") },
            "ntfs" => new() { ("ntfs3", "ro"), ("ntfs-3g", "ro") },
            "ext4" or "ext3" => new() { (type, "ro,noload") },
            "ext2" => new() { ("ext2", "ro") },
            "xfs" => new() { ("xfs", "ro,norecovery") },
            "btrfs" => new() { ("btrfs", "ro,rescue=nologreplay") },
            _ => new()
        };

    /// <summary>Jméno disku bez oddílu: <c>nvme0n1p3</c> → <c>nvme0n1</c>.</summary>
    /// <remarks>
    /// Dva vzory odpovídají dvěma pravidlům jádra: <c>sda1</c> má číslo oddílu přímo za
    /// jménem, kdežto <c>mmcblk0p1</c> s předponou <c>p</c>. U neznámého tvaru vrací jméno beze změny.
    /// </remarks>
    internal static string ParentDisk(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Names with a p partition suffix: nvme0n1p3 gives nvme0n1 and mmcblk0 stays mmcblk0.
        Match cislovany = CislovanyDisk().Match(name);
        if (cislovany.Success)
            return cislovany.Groups[1].Value;

        // Trailing digits are stripped: sda1 gives sda and sr0 gives sr, while dm-0 matches
        // neither pattern and is returned as it is.
        Match obycejny = ObycejnyDisk().Match(name);
        return obycejny.Success ? obycejny.Groups[1].Value : name;
    }

    /// <summary>Výpis <c>blkid -c /dev/null -o export</c> na souborové systémy.</summary>
    internal static List<BlockFilesystem> ParseBlkid(string output)
    {
        // Keys collected for the current device are kept until Uzavrit turns them into one record.
        var vysledek = new List<BlockFilesystem>();
        var hodnoty = new Dictionary<string, string>(StringComparer.Ordinal);

        // Emits a record only when both DEVNAME and TYPE were seen, so a device without a
        // filesystem type is dropped; the keys are cleared in every case.
        void Uzavrit()
        {
            if (hodnoty.TryGetValue("DEVNAME", out string? dev)
                && hodnoty.TryGetValue("TYPE", out string? typ))
            {
                vysledek.Add(new BlockFilesystem(
                    dev, typ,
                    hodnoty.GetValueOrDefault("LABEL"),
                    hodnoty.GetValueOrDefault("UUID")));
            }
            hodnoty.Clear();
        }

        // Null output counts as empty; a trailing carriage return is trimmed so CRLF output parses
        // the same way.
        foreach (string radek in (output ?? string.Empty).Split('\n'))
        {
            string ln = radek.TrimEnd('\r');
            if (ln.Length == 0)
            {
                Uzavrit();
                continue;
            }

            int rovnase = ln.IndexOf('=', StringComparison.Ordinal);
            // Lines without '=' or starting with '=' are ignored.
            if (rovnase <= 0)
                continue;

            string klic = ln[..rovnase];
            // Nový DEVNAME začíná nový záznam i bez prázdného řádku.
            if (klic == "DEVNAME" && hodnoty.ContainsKey("DEVNAME"))
                Uzavrit();
            // A key repeated within one record overwrites the earlier value.
            hodnoty[klic] = Unescape(ln[(rovnase + 1)..]);
        }
        // Flushes the last record when the output does not end with a blank line.
        Uzavrit();
        return vysledek;
    }

    /// <summary>Odstraní zpětná lomítka, kterými <c>blkid</c> escapuje hodnoty.</summary>
    private static string Unescape(string text)
    {
        // Text without a backslash is returned unchanged, with no copy made.
        if (!text.Contains('\\', StringComparison.Ordinal))
            return text;

        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // A backslash is dropped and the next character kept literally, so My\ Disk becomes My
            // Disk; a lone trailing backslash stays.
            if (text[i] == '\\' && i + 1 < text.Length)
                i++;
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Najde zařízení a relativní cestu, pod kterou leží <paramref name="path"/>.
    /// </summary>
    public Location? Locate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The deepest mount point containing the path wins: for /run/velsania/disky/sda1/a, mounts
        // at / and /run/velsania/disky/sda1 both match, and the longer one is picked.
        Mount? m = ProcMounts.Read(_mounts, true)
                              .Where(m => JePod(path, m.MountPoint))
                              .OrderByDescending(m => m.MountPoint.Length)
                              .FirstOrDefault();
        if (m is null)
            return null;

        // Label and type come from the cached blkid listing; if the device is not there, the label
        // is null and the type is taken from the mount table.
        BlockFilesystem? fs = _posledni.FirstOrDefault(s => s.Device == m.Device);
        // Strips the mount point and the separating slash: /run/velsania/disky/sda1/a/b gives a/b,
        // and the mount point itself gives an empty string.
        string relativni =
            path.Length > m.MountPoint.Length
                ? path[(m.MountPoint.Length + 1)..]
                : string.Empty;
        return new Location(
            m.Device, fs?.Label, fs?.Type ?? m.FileSystem, relativni);
    }

    /// <summary>Oddíl s klíčem.</summary>
    private static bool JeKlic(BlockFilesystem fs)
        => fs.Type == "vfat" && string.Equals(fs.Label, RescueKeyVolume.Label, StringComparison.Ordinal);

    private static bool JeObraz(BlockFilesystem fs)
        => fs.Type == "iso9660"
           && string.Equals(fs.Label, ImageLabel, StringComparison.Ordinal);

    /// <summary>Zařízení, která se nepřipojují: loop, ram, zram, device-mapper, md a diskety.</summary>
    private static bool Vynechat(string name)
        => name.StartsWith("loop", StringComparison.Ordinal)
           || name.StartsWith("ram", StringComparison.Ordinal)
           || name.StartsWith("zram", StringComparison.Ordinal)
           || name.StartsWith("dm-", StringComparison.Ordinal)
           || name.StartsWith("md", StringComparison.Ordinal)
           || name.StartsWith("fd", StringComparison.Ordinal);

    /// <summary>Cesta je sám kořen nebo leží v jeho podadresáři.</summary>
    private static bool JePod(string path, string root)
        => path == root || path.StartsWith(root + "/", StringComparison.Ordinal);

    /// <summary>
    /// Group 1 holds the whole-disk name; the optional p-number part is the partition.
    /// </summary>
    [GeneratedRegex(@"^((?:nvme\d+n\d+)|(?:mmcblk\d+))(?:p\d+)?$")]
    private static partial Regex CislovanyDisk();

    /// <summary>
    /// Needs lowercase letters followed only by digits.
    /// </summary>
    [GeneratedRegex(@"^([a-z]+)\d*$")]
    private static partial Regex ObycejnyDisk();

    /// <summary>
    /// Vytvoří přípojné místo a zkouší pokusy postupně; při neúspěchu prázdné místo smaže.
    /// </summary>
    private bool Pripojit(PlannedMount plan)
    {
        try
        {
            // If the folder cannot be created, no mount is tried.
            Directory.CreateDirectory(plan.Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        // Options are tried in order and the first zero exit code wins.
        foreach ((string type, string options) in plan.Attempts)
        {
            var run = _spustit("mount",
                new[] { "-t", type, "-o", options, plan.Device, plan.Folder });
            if (run.ExitCode == 0)
                return true;
        }
        // The folder is removed only if it is empty, so content already present there stays
        // untouched.
        SmazatPrazdnou(plan.Folder);
        return false;
    }

    /// <summary>
    /// The folder is removed only after umount succeeds.
    /// </summary>
    private bool Odpojit(string folder)
    {
        if (_spustit("umount", new[] { folder }).ExitCode != 0)
            return false;
        SmazatPrazdnou(folder);
        return true;
    }

    /// <summary>Smaže adresář, jen když existuje a je prázdný.</summary>
    private static void SmazatPrazdnou(string folder)
    {
        try
        {
            // Deletion errors are swallowed, so callers never fail on cleanup.
            if (Directory.Exists(folder)
                && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static ChildProcess.Result Spustit(
        string program, IReadOnlyList<string> arguments)
    {
        // ArgumentList passes each argument separately without a shell, so spaces in device or
        // folder names need no quoting.
        var psi = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (string a in arguments)
            psi.ArgumentList.Add(a);
        try
        {
            // Start failures and timeouts come back as exit code -1 with the exception message as
            // error text, so callers check only ExitCode.
            return ChildProcess.Run(psi, Limit);
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception
               or TimeoutException
               or InvalidOperationException)
        {
            // Program nešel spustit nebo nedoběhl včas: vrací se jako chybový kód.
            return new ChildProcess.Result(-1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Připojí sdílenou složku SMB pod kořen sdílení.
    /// </summary>
    public VelsaNia.Engine.Platform.ShareMountResult MountShare(
        VelsaNia.Engine.Platform.ShareAddress address, string? user, string? password)
    {
        ArgumentNullException.ThrowIfNull(address);
        // The folder name comes from JmenoBodu, so the same server and share always map to the
        // same mount point.
        string bod = _shareRoot + "/" + JmenoBodu(address);

        // Už připojená složka se vrací bez dalšího připojování.
        bool uz = ProcMounts.Read(_mounts, true).Any(m => m.MountPoint == bod);
        if (uz)
            return new VelsaNia.Engine.Platform.ShareMountResult(
                bod, VelsaNia.Engine.Platform.ShareMountError.None, string.Empty);

        // A name that does not resolve returns UnknownName before any folder or credentials file
        // is created.
        LanNames.Answer? misto = _prelozit(address.Server);
        if (misto is null)
            return new VelsaNia.Engine.Platform.ShareMountResult(
                null, VelsaNia.Engine.Platform.ShareMountError.UnknownName, string.Empty);

        // The resolved address goes to mount.cifs as its ip= option.
        string ip = misto.Address.ToString();

        string? poverovaciSoubor = null;

        // Created before the try, so the finally block covers only the credentials file.
        Directory.CreateDirectory(bod);
        try
        {
            if (!string.IsNullOrWhiteSpace(user))
            {
                // A random name under the share root avoids clashes; without a user name the share
                // is mounted as guest and no file is written.
                poverovaciSoubor = $"{_shareRoot}/.udaje-{Guid.NewGuid():N}";
                ZapsatUdaje(poverovaciSoubor, user, password ?? string.Empty);
            }

            // Vrátí-li server chybu 95 (EOPNOTSUPP), zkusí se znovu s SMB 1.0.
            ChildProcess.Result pokus = _spustit("mount.cifs",
                ShareArguments(address, bod, poverovaciSoubor, ip, null));
            // Only error 95, found anywhere in the combined error and output text, triggers the
            // retry; any other failure is reported as it is.
            if (pokus.ExitCode != 0 && KodChyby(pokus.Error + pokus.Output) == 95)
                pokus = _spustit("mount.cifs",
                    ShareArguments(address, bod, poverovaciSoubor, ip, "1.0"));

            // The success message records the resolved address and where the resolver found it.
            if (pokus.ExitCode == 0)
                return new VelsaNia.Engine.Platform.ShareMountResult(
                    bod,
                    VelsaNia.Engine.Platform.ShareMountError.None,
                    $"{address.Server} = {ip} ({misto.Source})");

            // Prázdné přípojné místo se po neúspěchu smaže.
            string text = (pokus.Error + " " + pokus.Output).Trim();
            // The folder is removed only if it is empty after the failed mount.
            SmazatPrazdnou(bod);
            return new VelsaNia.Engine.Platform.ShareMountResult(
                null, ClassifyShareError(text), text);
        }
        finally
        {
            // The credentials file is deleted whatever the outcome, success included.
            if (poverovaciSoubor is not null)
            {
                try { File.Delete(poverovaciSoubor); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Odpojí sdílené složky přes <c>umount2</c> s <c>MNT_DETACH</c>; vrací odpojené body.
    /// </summary>
    public IReadOnlyList<string> ReleaseShares(Action<string>? zaznam = null)
    {
        List<string> odpojene = new();
        foreach (Mount m in ProcMounts.Read(_mounts, true)
                                      .Where(m => JePod(m.MountPoint, _shareRoot)))
        {
            string bod = m.MountPoint;
            // The detach runs on its own thread so the loop can stop waiting after
            // CekaniNaOdpojeni even if the call has not returned.
            Task<int> lazy = Task.Factory.StartNew(
                () => _odpojitHned(bod),
                TaskCreationOptions.LongRunning);

            // Čeká se, dokud odpojení neskončí, bod nezmizí nebo nevyprší čas.
            DateTime konec = DateTime.UtcNow + CekaniNaOdpojeni;
            // Polls every 100 ms and stops once the call returns, the deadline passes or the mount
            // point leaves the mount table.
            while (!lazy.IsCompleted
                   && DateTime.UtcNow < konec
                   && ProcMounts.Read(_mounts, true).Any(m => m.MountPoint == bod))
            {
                System.Threading.Thread.Sleep(100);
            }

            // A finished call counts only if it returned 0; an unfinished one counts if the mount
            // point is already gone from the table.
            bool zavreno = lazy.IsCompleted
                ? lazy.Result == 0
                : !ProcMounts.Read(_mounts, true).Any(m => m.MountPoint == bod);
            if (!zavreno)
            {
                // Logs the error number or the timeout and leaves the mount point out of the
                // result.
                zaznam?.Invoke(bod + " " +
                    (lazy.IsCompleted ? "chyba=" + lazy.Result : "neodpojeno včas"));
                continue;
            }

            // The mount point is already gone while the call is still running, so it counts as
            // released.
            if (!lazy.IsCompleted)
                zaznam?.Invoke(bod + " odpojeno, jádro ho dorovná na pozadí");
            SmazatPrazdnou(bod);
            // The list holds the mount points that were released; a mount point
            // that failed is logged and left out.
            odpojene.Add(bod);
        }
        return odpojene;
    }

    /// <summary>
    /// Returns 0 on success, otherwise the error number left by umount2.
    /// </summary>
    private static int OdpojitHned(string mountPoint)
    {
        byte[] target = System.Text.Encoding.UTF8.GetBytes(mountPoint + "\0");
        if (umount2(target, MntDetach) != 0)
            return Marshal.GetLastPInvokeError();
        return 0;
    }
    /// <summary>Argumenty <c>mount.cifs //server/share bod -o …</c> (přihlášení, adresa, volitelná verze).</summary>
    internal static IReadOnlyList<string> ShareArguments(
        VelsaNia.Engine.Platform.ShareAddress address, string mountPoint,
        string? credentialsFile, string ip, string? version)
    {
        // A credentials file replaces guest access; file and directory modes on the mount are set
        // to owner-only.
        var volby = new List<string>
        {
            credentialsFile is null ? "guest" : "credentials=" + credentialsFile,
            "ip=" + ip,
            "iocharset=utf8",
            // Soubory a adresáře jsou přístupné jen vlastníkovi.
            "file_mode=0600,dir_mode=0700",
        };
        // A protocol version is set only on the SMB 1.0 retry; otherwise mount.cifs picks it.
        if (version is not null)
            volby.Add("vers=" + version);
        // All options are joined into the single comma-separated value after -o.
        return new[] { address.CifsSource, mountPoint, "-o", string.Join(',', volby) };
    }

    /// <summary>Obsah souboru pro <c>credentials=</c> u <c>mount.cifs</c>.</summary>
    /// <remarks>
    /// Tvar <c>DOMÉNA\uživ</c> se rozdělí na doménu a jméno.
    /// </remarks>
    internal static string CredentialsText(string user, string password)
    {
        string s = user.Trim();
        string domena = string.Empty;
        int lomitko = s.IndexOf('\\', StringComparison.Ordinal);
        if (lomitko > 0)
        {
            domena = s[..lomitko];
            s = s[(lomitko + 1)..];
        }

        var sb = new StringBuilder();
        sb.Append("username=").Append(s).Append('\n');
        sb.Append("password=").Append(password).Append('\n');
        if (domena.Length > 0)
            sb.Append("domain=").Append(domena).Append('\n');
        return sb.ToString();
    }

    /// <summary>Chybový výstup <c>mount.cifs</c> na logický stav sdílení.</summary>
    internal static VelsaNia.Engine.Platform.ShareMountError ClassifyShareError(string text)
    {
        // Name-resolution text is checked before any error number.
        if (text.Contains("resolve", StringComparison.OrdinalIgnoreCase))
            return VelsaNia.Engine.Platform.ShareMountError.UnknownName;

        // Error numbers are grouped into login, share, reachability and other failures; text
        // without a number gives 0 and thus Other.
        return KodChyby(text) switch
        {
            1 or 13 => VelsaNia.Engine.Platform.ShareMountError.BadLogin,
            2 or 6 => VelsaNia.Engine.Platform.ShareMountError.NoShare,
            101 or 110 or 111 or 112 or 113 or 115
                => VelsaNia.Engine.Platform.ShareMountError.Unreachable,
            _ => VelsaNia.Engine.Platform.ShareMountError.Other,
        };
    }

    /// <summary>Číslo z <c>mount error(N)</c>, jinak 0.</summary>
    private static int KodChyby(string text)
    {
        // Only the first mount error(N) in the text is used.
        Match? m = ChybaMountu().Match(text);
        return m is { Success: true }
            ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
            : 0;
    }

    /// <summary>
    /// Jméno bodu <c>server-share</c>; znaky mimo písmena, číslice, tečku, podtržítko
    /// a pomlčku se nahradí podtržítkem.
    /// </summary>
    internal static string JmenoBodu(VelsaNia.Engine.Platform.ShareAddress address)
        => Bezpecne().Replace($"{address.Server}-{address.Share}", "_");

    /// <summary>Zapíše přihlašovací údaje do nového souboru čitelného jen vlastníkem.</summary>
    private static void ZapsatUdaje(string path, string user, string password)
    {
        // CreateNew fails if the file already exists rather than writing into it.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
        };
        // The owner-only mode is applied when the file is created.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        // UTF-8 without a byte order mark, so the file begins exactly with username=.
        using var stream = new StreamWriter(path, new UTF8Encoding(false), options);
        stream.Write(CredentialsText(user, password));
    }

    [GeneratedRegex(@"mount error\((\d+)\)")]
    private static partial Regex ChybaMountu();

    /// <summary>
    /// Matches any single character outside the allowed set: server nas 1 and share data$ give
    /// nas_1-data_.
    /// </summary>
    [GeneratedRegex(@"[^A-Za-z0-9._-]")]
    private static partial Regex Bezpecne();
}
