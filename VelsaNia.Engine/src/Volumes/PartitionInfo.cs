namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Jeden oddíl na disku.
/// </summary>
public sealed record PartitionInfo(
    int Number,
    long Offset,
    long Length,
    PartitionRole Role,
    string TypeId,
    Guid? PartitionId,
    string? Name,
    bool IsBootable,
    ulong Attributes = 0)
{
    /// <summary>
    /// End is exclusive: the first byte after the partition.
    /// </summary>
    public long End => Offset + Length;

    /// <summary>Jestli na oddílu lze číst souborový systém (MSR ho nemá).</summary>
    public bool HasFileSystem => Role != PartitionRole.MicrosoftReserved;

    /// <summary>
    /// Oddíl zavádění nebo systémové rezervy (EFI, MSR, obnovovací oddíl Windows).
    /// </summary>
    public bool IsBootInfrastructure => Role is PartitionRole.EfiSystem or PartitionRole.MicrosoftReserved
                                                 or PartitionRole.WindowsRecovery;
}
