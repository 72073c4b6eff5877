/*
 * Classifies partition tables, partition roles and volumes, and names partition-table problems and
 * volume exclusion reasons.
 */
namespace VelsaNia.Engine.Volumes;

public enum PartitionTableProblem
{
    UnknownStyle,
    NoPartitions,
    TargetTooSmall,
    SectorSizeDiffers,
    MisalignedPartition,
    OverlappingPartitions,
    TooManyMbrPartitions
}

public enum PartitionStyle
{
    /// <summary>
    /// An unset style defaults to Unknown, value zero.
    /// </summary>
    Unknown,
    Mbr,
    Gpt,
    Raw
}

public enum PartitionRole
{
    Unknown,
    EfiSystem,          // ESP
    MicrosoftReserved,  // MSR
    BasicData,
    WindowsRecovery,
    DynamicDisk         // LDM für dynamische Volumes
}

public enum VolumeKind
{
    Unknown,
    Fixed,
    Removable,
    Network,
    Optical,
    RamDisk
}

public enum VolumeExclusionReason
{
    /// <summary>
    /// None is zero, so a default-initialized reason reads as None.
    /// </summary>
    None,
    NotBackedByPhysicalDisk,
    VirtualDisk,
    Network,
    Optical,
    NoFileSystem
}
