namespace VelsaNia.Engine.Platform;

/// <summary>Which firmware the test requests for the guest. Guessing wrong turns a working backup into a black screen.</summary>
public enum BootFirmware
{
    /// <summary>UEFI, for backups taken on a machine started through EFI.</summary>
    Uefi,

    /// <summary>Legacy BIOS, for backups taken on a machine started that way.</summary>
    Bios,
}
