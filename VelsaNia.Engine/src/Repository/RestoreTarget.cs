namespace VelsaNia.Engine.Repository;

/// <summary>The shapes a restore can take, which decide what may be written where.</summary>
public enum RestoreTarget
{
    /// <summary>A whole disk: its partition table and every partition on it.</summary>
    Disk,

    /// <summary>One volume's contents laid onto an existing partition.</summary>
    VolumeToPartition,

    /// <summary>One volume onto a disk that has no partition table yet.</summary>
    VolumeToEmptyDisk,
}
