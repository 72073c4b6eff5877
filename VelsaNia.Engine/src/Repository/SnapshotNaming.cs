/*
 * Builds a snapshot name from the capture time in the machine's local time zone and a
 * file-name-safe form of the volume's display name.
 */
namespace VelsaNia.Engine.Repository;

using VelsaNia.Engine.Volumes;

public static class SnapshotNaming
{
    /// <summary>"20260525-120000-System" - timestamp when the snapshot was taken + sanitized volume name.</summary>
    public static string For(VolumeInfo volume, DateTimeOffset timestamp)
    {
        ArgumentNullException.ThrowIfNull(volume);
        var stamp = timestamp.LocalDateTime.ToString("yyyyMMdd-HHmmss");
        return $"{stamp}-{Sanitize(volume.DisplayName)}";
    }

    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character and each space becomes '_', then edge underscores are
        // trimmed; e.g. "Data/Old " becomes "Data_Old_" and then "Data_Old". An empty result falls
        // back to "volume".
        var clean = new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 || c == ' ' ? '_' : c).ToArray()).Trim('_');
        return clean.Length > 0 ? clean : "volume";
    }
}
