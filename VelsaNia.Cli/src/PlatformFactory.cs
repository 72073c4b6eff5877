using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;
using VelsaNia.Platform.Linux;
using VelsaNia.Platform.Windows;
using VelsaNia.Platform.Windows.HyperV;
using Console = System.Console;

namespace VelsaNia.Cli;

/// <summary>Vybírá implementaci IPlatform podle OS. Zbytek kódu ji vidí jen jako IPlatform.</summary>
internal static class PlatformFactory
{
    /// <summary>
    /// Unsupported operating systems fail at creation with the OS version in the message, not later
    /// on first use.
    /// </summary>
    public static IPlatform Create() => OperatingSystem.IsWindows()
        ? new WindowsPlatform()
        : OperatingSystem.IsLinux()
            ? new LinuxPlatform(LinuxRoots?.SysBlock, LinuxRoots?.Mounts)
            : throw new PlatformNotSupportedException(Strings.ErrorPlatformNotSupported(Environment.OSVersion.ToString()));

    /// <summary>The /sys/block folder and mounts file LinuxPlatform reads; null for the system's own.</summary>
    internal static (string SysBlock, string Mounts)? LinuxRoots { get; set; }

    /// <summary>
    /// Zkušební oživení běží v Hyper-V, a to je jen ve Windows.
    /// </summary>
    public static IBootTestHost CreateBootTestHost() => OperatingSystem.IsWindows()
        ? new HyperVBootTestHost()
        : throw new PlatformNotSupportedException(Strings.ErrorPlatformNotSupported(Environment.OSVersion.ToString()));

    /// <summary>
    /// Záchranný nosič umí sestavit jen Windows.
    /// </summary>
    public static IRescueMediaBuilder CreateRescueMediaBuilder() => OperatingSystem.IsWindows()
        ? new WindowsRescueMediaBuilder()
        : throw new PlatformNotSupportedException(Strings.ErrorPlatformNotSupported(Environment.OSVersion.ToString()));

    /// <summary>
    /// Úložiště klíčů uživatele; mimo Windows žádné.
    /// </summary>
    public static ISecretStore? CreateSecretStore() => OperatingSystem.IsWindows()
        ? new WindowsCredentialStore()
        : null;

    /// <summary>
    /// Systémové úložiště klíčů, ze kterého čte služba; mimo Windows žádné.
    /// </summary>
    public static ISecretStore? CreateMachineSecretStore() => OperatingSystem.IsWindows()
        ? new MachineSecretStore()
        : null;

    /// <summary>
    /// Všechna úložiště klíčů dostupná na této platformě.
    /// </summary>
    public static IEnumerable<ISecretStore> SecretStores()
    {
        // Yields user then machine store, only those that exist; outside Windows the sequence is
        // empty.
        var mine = CreateSecretStore();
        if (mine is not null) yield return mine;

        var machine = CreateMachineSecretStore();
        if (machine is not null) yield return machine;
    }
}
