using System;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Schnappschuss eines gesperrten Volumes als Lese-Grundlage für das Backup-Lesen.
/// </summary>
public interface IVolumeSnapshot : IDisposable
{
    string SourceVolumeId { get; }
    /// <summary>
    /// Backup reads go to this path, not to the live source volume, so they see the volume as it
    /// was at CreatedAt.
    /// </summary>
    string DevicePath { get; }
    DateTimeOffset CreatedAt { get; }
    Guid Id { get; }
    bool IsAutoReleased { get; }
}
