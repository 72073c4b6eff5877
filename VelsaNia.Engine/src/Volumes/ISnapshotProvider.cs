namespace VelsaNia.Engine.Volumes;

/// <summary>
/// Erstellt bei Bedarf einen platformspezifischen Schnappschuss eines Volumes (z. B. VSS auf Windows).
/// </summary>
public interface ISnapshotProvider
{
    bool IsVolumeSupported(string volumeId);
    /// <summary>
    /// The snapshot is IDisposable, so whoever creates it owns it and must dispose it. Check
    /// IsVolumeSupported before calling this.
    /// </summary>
    IVolumeSnapshot CreateSnapshot(string volumeId);
}
