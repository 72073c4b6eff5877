namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// One file to put on a volume: where it goes on the volume, and the file on this machine it is
/// copied from unless <see cref="Content"/> holds its bytes.
/// </summary>
public sealed record VolumeFile(string Path, string Source)
{
    /// <summary>The file's bytes; null reads them from <see cref="Source"/>.</summary>
    public byte[]? Content { get; init; }
}
