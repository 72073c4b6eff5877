namespace VelsaNia.Platform.Linux;

public sealed partial class RescueMounts
{
    /// <summary>Jedno plánované připojení: zařízení, bod, role a pokusy o připojení.</summary>
    internal sealed record PlannedMount(
        string Device,
        string Folder,
        MountKind Kind,
        IReadOnlyList<(string Type, string Options)> Attempts);

    /// <summary>Role připojení; podle ní se plní návratová hodnota.</summary>
    internal enum MountKind
    {
        /// <summary>
        /// Search mounts fill Result.SearchRoots.
        /// </summary>
        Search,
        /// <summary>
        /// Key sets Result.KeyFolder to the VelsaNia subfolder.
        /// </summary>
        Key,
        /// <summary>
        /// Image and Target are mounted but not reported in MountAll's result.
        /// </summary>
        Image,
        Target
    }
}
