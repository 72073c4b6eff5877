namespace VelsaNia.Engine.Repository;


/// <summary>
/// Finds repositories by looking, not by being asked.
///
/// This exists because the store used to be disposable: one export became the whole
/// repository, the user owned its folder, and discovery was never a question anyone was
/// asking. Custody changes that — the repository now lives on the user's own disk and is
/// updated in place, which means it can be mounted, moved, and lost, and the app has to be
/// able to find it again without being told where it is.
///
/// It is a scan rather than a registry, deliberately: a registry would be a second copy that
/// can disagree with what is there. Walking a directory and reading each <c>config</c> finds
/// what is really there, and a remount is simply found rather than missing because the
/// registry never heard about it.
/// </summary>
public static class RepositoryFinder
{
    /// <summary>
    /// The root itself is depth 2, its children depth 1, and grandchildren depth 0, so folders up
    /// to two levels below a root are checked.
    /// </summary>
    public const int DefaultDepth = 2;

    public sealed record Found(string Path, Guid Id, DateTimeOffset Created, long SizeBytes);

    /// <summary>
    /// Searches <paramref name="roots"/> for repositories, newest <c>created</c> first.
    ///
    /// <paramref name="remembered"/> exists because a repository is not always reachable from any
    /// root the app scans: it is the relative path where one was found before.
    ///
    /// A relative memory is anchored AT each root (its segments appended to the root wholesale)
    /// rather than tried independently: a store under ANOTHER drive's root keeps that drive's
    /// own trail past the shared root, so anchoring it here yields a path that is not a
    /// repository → a clean miss, never that drive's bytes found under this drive's name.
    ///
    /// Walking still runs after a remembered hit, because several repositories can live under
    /// one root and a hint that named one of them would otherwise hide the rest.
    /// </summary>
    public static IReadOnlyList<Found> Search(
        IEnumerable<string> roots, int depth = DefaultDepth, string? remembered = null,
        CancellationToken token = default)
    {
        // Only roots is checked; a null or empty string inside it reaches Path.Combine or the
        // directory calls unguarded.
        ArgumentNullException.ThrowIfNull(roots);

        var found = new List<Found>();
        // Shared by the remembered probe and the walk across all roots, so a repository reached
        // both ways, or under two overlapping roots, is listed once by Id.
        var seen = new HashSet<Guid>();
        var segments = Segmenty(remembered);

        foreach (var root in roots)
        {
            token.ThrowIfCancellationRequested();
            if (segments is not null)
            {
                // When remembered is null, segments is null and this probe is skipped; a probe
                // that finds nothing does not stop the walk that follows.
                var hit = TryRead(Path.Combine([root, .. segments]));
                if (hit is not null && seen.Add(hit.Id))
                    found.Add(hit);
            }
            // Runs even after a remembered hit; the duplicate check in seen keeps the same
            // repository from being added twice.
            Walk(root, depth, found, seen, token);
        }

        // Sorted only after all roots have been searched; when Created values are equal,
        // OrderByDescending keeps the order in which items were found.
        return [.. found.OrderByDescending(f => f.Created)];
    }

    static void Walk(string folder, int depth, List<Found> found, HashSet<Guid> seen,
                     CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // Checked before the depth limit, so a repository sitting exactly at the last allowed
        // depth is still found.
        var hit = TryRead(folder);
        if (hit is not null)
        {
            if (seen.Add(hit.Id))
                found.Add(hit);
            // The walk does not go into a repository's own folders, so a repository nested inside
            // another is not reported through the outer one.
            return;
        }

        // Zero or a negative depth checks only the folder itself and does not list its children.
        if (depth <= 0)
            return;

        // A directory that will not be listed is skipped, not fatal: a drive has a System
        // Volume Information folder the process may not be allowed into, and failing the whole
        // search because of it would hide every repository that can be reached.
        string[] folders;
        // Errors while reading each child's config are handled in TryRead; this catch covers only
        // the directory listing. Cancellation still throws past it.
        try { folders = Directory.GetDirectories(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (var child in folders)
            Walk(child, depth - 1, found, seen, token);
    }

    /// <summary>
    /// A remembered relative store ("VelsaNia/backup") split into segments for anchoring at each
    /// root, or <c>null</c> for one that is empty or not relative. A store under another host
    /// drive's root KEEPS that drive's segment ("Samsung_SSD_T7/VelsaNia/backup") — anchoring it here
    /// yields a path that is not a repository → a clean miss, never that drive's bytes found
    /// under this drive's name. "." and ".." are refused, so the path cannot climb out of the
    /// root.
    /// </summary>
    static string[]? Segmenty(string? remembered)
    {
        if (string.IsNullOrWhiteSpace(remembered))
            return null;
        // Both separators are accepted, so "VelsaNia\\backup" and "VelsaNia/backup" give the same segments;
        // repeated or trailing separators give no empty segments.
        var segments = remembered.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // Refusing ":" keeps out drive-qualified forms such as "C:foo", which Path.Combine would
        // not anchor under the root.
        if (segments.Length == 0
            || segments.Any(s => s is "." or ".." || s.Contains(':', StringComparison.Ordinal)))
            return null;
        return segments;
    }

    /// <summary>
    /// <paramref name="folder"/> as a repository header, or <c>null</c> when it is not one.
    ///
    /// Only the <c>config</c> file decides this (see <see cref="RepositoryLayout.LooksLikeRepository"/>),
    /// and it is tiny. The SIZE is measured afterwards, only for a repository: measuring during
    /// the walk would have read every folder looked at recursively, repository or not.
    /// </summary>
    public static Found? TryRead(string folder)
    {
        // This cheap layout check runs first, so folders that are not repositories never have
        // config read or their size measured.
        if (!RepositoryLayout.LooksLikeRepository(folder))
            return null;
        try
        {
            // A config that is readable but newer than CurrentFormat throws InvalidDataException
            // and is reported as absent, not listed with data that cannot be trusted.
            var config = RepositoryConfig.FromJson(File.ReadAllText(Path.Combine(folder, RepositoryConfig.FileName)));
            // Size is measured only after the config has parsed; a size of -1 still returns a
            // Found, so a repository that cannot be counted stays listed.
            return new Found(folder, config.Id, config.Created, MeasureSize(folder));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or InvalidDataException or System.Text.Json.JsonException)
        {
            // A config that has gone bad is reported as absent rather than thrown, so the
            // search around it still completes and still shows every repository it CAN
            // still reach. Crashing here would turn one unreadable store into the app
            // claiming there is no repository at all — which reads as the user's data
            // having gone.
            return null;
        }
    }


    /// <summary>
    /// How much a repository actually holds, in bytes — -1 when it cannot be counted.
    ///
    /// A COUNTED sum, not an estimate from the pack size: counting reads every file's length,
    /// which on a slow mount is real time, but an estimate can be wrong. Honest and late beats
    /// cheap and wrong.
    /// </summary>
    static long MeasureSize(string folder)
    {
        try
        {
            // Sums every file under the folder recursively, including config and any nested
            // folders; the result is the bytes actually on disk, not a figure worked out from the
            // pack size.
            return new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
                                            .Sum(f => f.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // One unreadable file stops the whole count, and accumulating what was read
            // would not be honest either — so the uncounted answer is -1, never a short one.
            return -1;
        }
    }
}

/// <summary>
/// One line of "what has this backup put away", newest first.
///
/// A record rather than a message string so a consumer can filter a repository's whole history
/// DOWN to the one item it is attached to (one volume, one drive) and render it in its own
/// locale without re-reading the repository.
/// </summary>
public sealed record GlanceEntry(DateTimeOffset When, string What, long Bytes, HistoryOutcome Outcome);
