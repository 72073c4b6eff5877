using System.IO;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// The few things a front end needs to know about a repository — whether it is there,
/// whether it is encrypted, what <see cref="RepositoryHealth"/> says and which points it
/// holds — gathered in one call so every caller gets the same answer.
/// </summary>
public sealed record RepositoryGlance
{
    /// <summary>
    /// The path, trimmed. Empty when there is nothing to read.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Whether <see cref="Path"/> looks like a repository at all.
    /// </summary>
    public bool Exists { get; init; }

    /// <summary>
    /// What <see cref="BackupRepository.IsUnencryptedAt" /> says about the repository;
    /// <c>false</c> when the repository could not be read.
    /// </summary>
    public bool IsUnencrypted { get; init; }

    /// <summary>
    /// What the repository's history says.
    /// </summary>
    public RepositoryHealth Health { get; init; } = new();

    /// <summary>
    /// The retained backup points, newest first.
    /// </summary>
    public IReadOnlyList<GlanceEntry> Points { get; init; } = [];

    /// <summary>
    /// The one thing to do about this place: add or reconnect it when it is not a readable
    /// repository, otherwise back it up or verify it, depending on the verdict of
    /// <see cref="Health"/>.
    /// </summary>
    public HealthAction Action => !Exists ? (Path.Length == 0 ? HealthAction.CreateRepository : HealthAction.FindRepository)
        : Health.Verdict switch
        {
            HealthVerdict.NeverBackedUp or HealthVerdict.LastBackupFailed or HealthVerdict.Healthy => HealthAction.Backup,
            _ => HealthAction.Verify,
        };

    /// <summary>
    /// <c>true</c> when at least one point is retained.
    /// </summary>
    public bool HasPoints => Points.Count > 0;

    /// <summary>
    /// Reads a repository's description. A path that is empty or does not look like a
    /// repository comes back with <c>Exists</c> false; a repository that cannot be read comes
    /// back as <c>Exists</c> with everything else left at its default.
    /// </summary>
    public static RepositoryGlance Read(string path, DateTimeOffset now)
    {
        // A null path is treated like an empty one, so the glance then suggests adding a
        // repository rather than reconnecting.
        var trimmed = path?.Trim() ?? string.Empty;
        if (trimmed.Length == 0 || !LooksLikeRepository(trimmed))
            return new RepositoryGlance { Path = trimmed };

        var layout = new RepositoryLayout(trimmed);
        try
        {
            // The history is read here once for the points, and again inside
            // RepositoryHealth.Read, so the two can differ if the log changes between reads.
            var events = RepositoryHistory.Read(layout);
            return new RepositoryGlance
            {
                Path = trimmed,
                Exists = true,
                Health = RepositoryHealth.Read(layout, now),
                Points = PointsFrom(events),
                IsUnencrypted = BackupRepository.IsUnencryptedAt(trimmed),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A repository that looks valid but cannot be read still counts as existing; its
            // health stays Unknown, so the action becomes Verify rather than Reconnect.
            return new RepositoryGlance { Path = trimmed, Exists = true };
        }
    }

    /// <summary>
    /// Uses the current UTC time; pass a fixed time to get repeatable verdicts.
    /// </summary>
    public static RepositoryGlance Read(string path) => Read(path, DateTimeOffset.UtcNow);

    /// <summary>
    /// The backup events of the log as retained points, newest first.
    /// </summary>
    private static List<GlanceEntry> PointsFrom(IReadOnlyList<HistoryEvent> events)
    {
        var points = new List<GlanceEntry>();
        // Only backup events become points, whatever their outcome, so failed backups are listed
        // too.
        foreach (var evt in events)
        {
            if (evt.Kind == HistoryEventKind.Backup)
                points.Add(new GlanceEntry(evt.When, evt.What, evt.Bytes, evt.Outcome));
        }
        // The sort is descending by time; events with equal times may come out in any order, since
        // List.Sort is not stable.
        points.Sort((a, b) => b.When.CompareTo(a.When));
        return points;
    }

    private static bool LooksLikeRepository(string path)
    {
        // Any of these exceptions means the path cannot be inspected, and it is then reported as
        // not being a repository.
        try { return RepositoryLayout.LooksLikeRepository(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
