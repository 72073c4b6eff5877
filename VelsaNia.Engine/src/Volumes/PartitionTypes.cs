namespace VelsaNia.Engine.Volumes;

/// <summary>
/// What a partition's type says about what is on it, from either a GPT type
/// GUID or a legacy MBR type byte.
/// </summary>
public static class PartitionTypes
{
    /// <summary>GPT type GUIDs, spelled from the published partition-type
    /// registry.</summary>
    public static readonly Guid EfiSystem = new("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
    public static readonly Guid MicrosoftReserved = new("e3c9e316-0b5c-4db8-817d-f92df00215ae");
    public static readonly Guid BasicData = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
    public static readonly Guid WindowsRecovery = new("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
    public static readonly Guid LdmMetadata = new("5808c8aa-7e8f-42e0-85d2-e1e90434cfb3");
    public static readonly Guid LdmData = new("af9b60a0-1431-4f62-bc68-3311714a69ad");

    /// <summary>
    /// LDM metadata and data both map to DynamicDisk, since either marks a disk under
    /// dynamic-volume management.
    /// </summary>
    public static PartitionRole RoleOf(Guid type) =>
        type == EfiSystem ? PartitionRole.EfiSystem :
        type == MicrosoftReserved ? PartitionRole.MicrosoftReserved :
        type == BasicData ? PartitionRole.BasicData :
        type == WindowsRecovery ? PartitionRole.WindowsRecovery :
        type == LdmMetadata || type == LdmData ? PartitionRole.DynamicDisk :
        PartitionRole.Unknown;

    /// <summary>
    /// 0x07 serves both NTFS and exFAT, so the role cannot tell them apart; the file system has to
    /// come from the volume itself.
    /// </summary>
    public static PartitionRole RoleOf(byte type) => type switch
    {
        0x07 or 0x0B or 0x0C => PartitionRole.BasicData, // NTFS/exFAT, FAT32
        0x27 => PartitionRole.WindowsRecovery,
        0x42 => PartitionRole.DynamicDisk,
        0xEF => PartitionRole.EfiSystem,
        // EE is GPT's protective marker, not a partition of its own.
        0xEE => PartitionRole.Unknown,
        _ => PartitionRole.Unknown
    };
}
