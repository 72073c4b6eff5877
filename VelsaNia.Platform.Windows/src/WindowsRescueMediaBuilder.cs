using System.Runtime.Versioning;
using System.Text.Json;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Volumes;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// Adapter over WindowsImageMediumWriter, which handles writing, progress reports and cancellation.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRescueMediaBuilder : IRescueMediaBuilder
{
    /// <summary>
    /// Rebuilds a bootable medium on <paramref name="disk"/> from a disk image and its key file.
    /// </summary>
    public string BuildFromImage(DiskInfo disk, string imagePath, string keyFileJson, RescueMediumSettings settings,
        string installerPath,
        Action<RescueMediaProgress>? progress = null, CancellationToken cancellationToken = default)
        => WindowsImageMediumWriter.Write(disk, imagePath, keyFileJson, settings, installerPath, progress, cancellationToken);
}
