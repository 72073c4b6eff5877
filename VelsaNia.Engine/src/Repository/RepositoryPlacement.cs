namespace VelsaNia.Engine.Repository;

/// <summary>
/// Poznámka k médiu je informativní; skutečná bezpečnost je v zámku.
/// </summary>
public static class RepositoryPlacement
{
    /// <summary>
    /// Vrátí příslušnost cesty k některému zadanému bodu připojení.
    /// </summary>
    public static bool LivesOnVolume(string repositoryPath, IReadOnlyList<string> mountPoints)
    {
        // A blank path or a null or empty mount list means no match, not an error.
        if (string.IsNullOrWhiteSpace(repositoryPath) || mountPoints is null || mountPoints.Count == 0)
            return false;

        string full;
        // A path that cannot be resolved counts as not lying on any given volume.
        try { full = Path.GetFullPath(repositoryPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }

        foreach (string point in mountPoints)
        {
            if (string.IsNullOrWhiteSpace(point)) continue;
            string mount = point.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (mount.Length == 0) continue;                     // kořen "/" by seděl na každou cestu
            // A prefix match alone would accept "/media/usb2" for mount "/media/usb". The
            // following character must therefore be a separator.
            if (!full.StartsWith(mount, StringComparison.OrdinalIgnoreCase)) continue;
            if (full.Length == mount.Length) return true;        // je přímo kořenem uložiště
            char next = full[mount.Length];
            if (next == Path.DirectorySeparatorChar || next == Path.AltDirectorySeparatorChar) return true;
        }
        return false;
    }
}
