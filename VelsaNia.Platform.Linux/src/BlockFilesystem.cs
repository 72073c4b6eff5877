namespace VelsaNia.Platform.Linux;

/// <summary>
/// One file system as <c>blkid -o export</c> reports it: the device node (DEVNAME), its type
/// (TYPE) and, when present, its label (LABEL) and UUID (UUID).
/// </summary>
internal sealed record BlockFilesystem(
    string Device,
    string Type,
    string? Label,
    string? Uuid);
