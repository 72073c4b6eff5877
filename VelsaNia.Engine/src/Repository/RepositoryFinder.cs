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
/// It is a scan rather than a registry, deliberately: a registry is the namespace stored
/// separately, which is the "two stores in sync" decision the architecture rejects (the
/// chat card is already the user-visible registry of a sync's own files). Walking a
/// directory and reading each <c>config</c> finds what is really there, and a remount is
/// simply found rather than missing because the registry never heard about it. The existing
/// <c>Sweep</c>/<c>Repartition</c> live-inventory fallbacks are the precedent for preferring
/// "what is there" over a second copy that can disagree.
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
    /// root the app scans. The automatic drive — the headline drive the app sizes for itself —
    /// opens NO file, declares its own filesystem and reads its own capacity (see
    /// <see cref="VelsaNia.ServiceAdapters.UsbDevice"/>), which is the whole point of it: a drive the
    /// user plugged in without being asked to. The cost is that its repository never appears in
    /// the chat even though it was added "through" this app, and that the repository is then
    /// reachable only through a flow that REMEMBERED where it was drawn.
    ///
    /// That memory is a single volume label, scoped below the drive the hole shares, and the
    /// reformat a creation performs is what ties the drive to it: a volume may hold one
    /// repository, a repository may hold other archives inside it, but a volume is never shared
    /// by TWO repositories — so within a drive a remembered label is an answer, not a hint. It
    /// is also the one thing an Android folder pick (an SAF document URI, layer 0023) can be
    /// matched against, which a full remembered PATH cannot: that path begins "/storage/...",
    /// which is not even ancestry-equal to <c>primary%3Aothm</c>. The label is the identity;
    /// the path is a speed-up.
    ///
    /// A relative memory is anchored AT each root (its segments appended to the root wholesale)
    /// rather than tried independently, which is what makes the drive tie unbreakable: a store
    /// under ANOTHER host drive's root keeps that drive's own trail past the shared root, so
    /// anchoring it here yields a path that is not a repository → a clean miss, never that
    /// drive's bytes found under this drive's name.
    ///
    /// Walking still runs after a remembered hit, because several capacities can live under the
    /// hole's one directory and a hint that named the wrong one would otherwise hide the rest.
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

        // A directory that will not be listed is skipped, not fatal: a hole has a System
        // Volume Information folder the process may not be allowed into, and failing the whole
        // dialog because of it would make a usable user interface quietly inconsistent with
        // itself (the same rule LocalSource and Forager already follow for unreadable files).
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
    /// under this drive's name, which is what lets the scope widen to the whole memory without
    /// breaking the one-repository-per-drive tie. "." and ".." are refused for the same reason
    /// <see cref="VolumeReadable"/> refuses them.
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
    /// Only the two LAYOUT files decide this — every other host reads one, and they are tiny.
    /// Made recursive for the SIZE, below: measuring afterwards costs one directory read per
    /// pack, and measuring during the walk would have cost that for every folder looked at,
    /// repository or not (which was every folder, see <see cref="LooksLikeRepository"/>).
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
            // A memory that has gone bad is reported as absent rather than thrown, so the
            // refresh around it still completes and still shows every repository it CAN
            // still reach. Crashing here would turn one unreadable store into the app
            // claiming there is no repository at all — which reads as the user's data
            // having gone, the exact failure list-can-lose-repositories already documents.
            return null;
        }
    }


    /// <summary>
    /// How much a repository actually holds, in bytes — -1 when it cannot be counted.
    ///
    /// A COUNTED sum and an estimate are not the same thing, and only one of these is a
    /// number anyone says. Counting reads every file's length, which on a slow mount is real
    /// time — but none of the remount dialog's choices are costed in bytes. One choice
    /// ("Use as given") is a single read away, any ordinary choice needs no size, and
    /// estimating this from the preset-sized pack's layout would be an ESTIMATE — which is
    /// what its sender calls the number. Nothing restored changes anyone's drive; a working
    /// keep-going pass that transferred nothing does (<c>BackupOperation</c>'s
    /// FinalCarrierMustBeSmaller), so a wrong answer here would premise destructive work on a
    /// guess. Honest and late beats cheap and wrong.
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
/// DOWN to the one item it is attached to (one hole, one drive) and re-render it in another
/// locale without re-reading the repository. The formatting lives in <c>Handler</c> on purpose:
/// it is the only place that owns these strings (<see cref="Strings"/> is internal to the
/// engine, so a consumer could not even reach them).
/// </summary>
public sealed record GlanceEntry(DateTimeOffset When, string What, long Bytes, HistoryOutcome Outcome);
