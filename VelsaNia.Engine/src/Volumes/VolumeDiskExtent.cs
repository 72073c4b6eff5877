namespace VelsaNia.Engine.Volumes;

/// <summary>One piece of a volume that lives on a physical disk; a volume
/// spread over several disks has one extent per piece.</summary>
public readonly record struct VolumeDiskExtent(int DiskNumber, long Offset, long Length)
{
    /// <summary>Win32 <c>\\.\PhysicalDriveN</c> number for this disk.</summary>
    public int DiskNumber { get; init; } = DiskNumber;

    /// <summary>Byte offset of the extent on that disk.</summary>
    public long Offset { get; init; } = Offset;

    /// <summary>
    /// Length in bytes; zero means the piece occupies nothing.
    /// </summary>
    public long Length { get; init; } = Length;

    /// <summary>An extent of zero length covers no space on the disk.</summary>
    public bool CoversRealSpace => Length > 0;
}
