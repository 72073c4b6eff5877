using VelsaNia.Engine.Volumes;

namespace VelsaNia.Engine.Platform;

/// <summary>
/// Lays a live operating system image onto a physical disk, with a key file beside it.
/// </summary>
public interface IRescueMediaBuilder
{
    /// <summary>
    /// Writes the live image onto <paramref name="disk"/> and the key, as <paramref name="keyFileJson"/>,
    /// using <paramref name="settings"/>.
    /// </summary>
    /// <param name="imagePath">The operating system's own live image, already fetched and checked.</param>
    /// <param name="installerPath">An installer to put on the medium, or null for none.</param>
    /// <returns>The first partition's drive root, such as "D:\", for the caller to name to the person.</returns>
    string BuildFromImage(DiskInfo disk,
                          string imagePath,
                          string keyFileJson,
                          RescueMediumSettings settings,
                          string? installerPath,
                          Action<RescueMediaProgress>? progress = null,
                          CancellationToken cancellationToken = default);
}

/// <summary>Where in building the disk has got to, at the granularity worth showing a person.</summary>
public enum RescueMediaStep
{
    /// <summary>
    /// In the order a build goes through them; Done comes after the check that follows writing.
    /// </summary>
    Partitioning,
    ApplyingImage,
    WritingBootLoader,
    WritingKey,
    Verifying,
    /// <summary>
    /// Reached once everything has been written and checked.
    /// </summary>
    Done,
}
