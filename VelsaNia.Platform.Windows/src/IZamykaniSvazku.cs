namespace VelsaNia.Platform.Windows;

/// <summary>
/// One try at the exclusive lock of a volume, so that VolumeLocks can be driven without real
/// volumes.
/// </summary>
internal interface IZamykaniSvazku
{
    /// <summary>
    /// Tries to lock <paramref name="volumeId"/> once.
    /// </summary>
    /// <returns>
    /// The lock, released when disposed, or null when it was not taken; <c>Zkusim</c> says whether
    /// trying again may help (false for a volume that is gone or not ready).
    /// </returns>
    (IDisposable? Zamek, bool Zkusim) Zkusit(string volumeId);
}
