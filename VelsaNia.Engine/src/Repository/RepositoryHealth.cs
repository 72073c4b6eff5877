namespace VelsaNia.Engine.Repository;

/// <summary>
/// What VelsaNia can say about a repository — derived from the event log and the live
/// repository each time it is asked, never stored as a verdict of its own.
/// </summary>
public sealed record RepositoryHealth
{
    /// <summary>
    /// A verification older than this is said to be "<see cref="HealthVerdict.VerifyStale" />".
    /// </summary>
    public static readonly TimeSpan VerifyStaleAfter = TimeSpan.FromDays(30);

    public DateTimeOffset? LastBackup { get; init; }
    public HistoryOutcome? LastBackupOutcome { get; init; }
    /// <summary>What the last backup carried.</summary>
    public string LastBackupWhat { get; init; } = string.Empty;

    public DateTimeOffset? LastVerify { get; init; }
    public HistoryOutcome? LastVerifyOutcome { get; init; }
    /// <summary>The problems the last verification counted; zero when there were none.</summary>
    public int LastVerifyProblems { get; init; }

    public DateTimeOffset? LastBootTest { get; init; }
    public HistoryOutcome? LastBootTestOutcome { get; init; }

    /// <summary>
    /// The one verdict, computed when the record is built from the history.
    /// </summary>
    public HealthVerdict Verdict { get; init; } = HealthVerdict.Unknown;

    /// <summary>Time since the last backup, when there is one.</summary>
    public TimeSpan? SinceBackup { get; init; }

    /// <summary>Time since the last verification, when there is one.</summary>
    public TimeSpan? SinceVerify { get; init; }

    /// <summary>
    /// True when the last verification is at least as recent as the last backup.
    /// </summary>
    public bool VerifiedAfterLastBackup { get; init; }

    /// <summary>
    /// True when there is any history at all.
    /// </summary>
    public bool HasHistory { get; init; }

    /// <summary>
    /// True when <see cref="Read(RepositoryLayout, DateTimeOffset)"/> saw files in the
    /// repository's snapshots directory.
    /// </summary>
    public bool HasStoredPoints { get; init; }

    /// <summary>
    /// Judges a set of history events the same way <see cref="Read(RepositoryLayout, DateTimeOffset)" />
    /// does. <paramref name="hasStoredPoints" /> says whether the live repository holds any point.
    /// </summary>
    public static RepositoryHealth From(IReadOnlyList<HistoryEvent> events, DateTimeOffset now, bool hasStoredPoints = false)
    {
        ArgumentNullException.ThrowIfNull(events);

        // Each kind is picked by its time, not by its position in the log, so the log's order does
        // not matter.
        var backup = Latest(events, HistoryEventKind.Backup);
        var verify = Latest(events, HistoryEventKind.Verify);
        var bootTest = Latest(events, HistoryEventKind.BootTest);

        var health = new RepositoryHealth
        {
            HasHistory = events.Count > 0,
            HasStoredPoints = hasStoredPoints,
            LastBackup = backup?.When,
            LastBackupOutcome = backup?.Outcome,
            LastBackupWhat = backup?.What ?? string.Empty,
            SinceBackup = backup is null ? null : now - backup.When,
            LastVerify = verify?.When,
            LastVerifyOutcome = verify?.Outcome,
            LastVerifyProblems = verify?.Problems ?? 0,
            SinceVerify = verify is null ? null : now - verify.When,
            LastBootTest = bootTest?.When,
            LastBootTestOutcome = bootTest?.Outcome,
            VerifiedAfterLastBackup = backup is not null && verify is not null && verify.When >= backup.When,
        };
        // Judge reads the fields set above, so the verdict can only be set after the record is
        // built.
        return health with { Verdict = Judge(health, now) };
    }

    public static RepositoryHealth Read(RepositoryLayout layout, DateTimeOffset now)
        => From(RepositoryHistory.Read(layout), now, HasAnyPoint(layout));

    private static bool HasAnyPoint(RepositoryLayout layout)
    {
        try
        {
            // Any file in the snapshots directory counts as a stored point; subdirectories do not
            // count.
            return Directory.Exists(layout.SnapshotsDirectory)
                && Directory.EnumerateFiles(layout.SnapshotsDirectory).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable snapshots directory counts as having no points, which can turn Unknown
            // into NeverBackedUp.
            return false;
        }
    }

    public static RepositoryHealth Read(RepositoryLayout layout)
        => Read(layout, DateTimeOffset.UtcNow);

    /// <summary>
    /// Ranked in this order: no backup at all (unknown when points are stored, otherwise
    /// never backed up), a verification that found problems or failed, a failed backup, and
    /// then the age of the latest verification or completed boot-test.
    /// </summary>
    private static HealthVerdict Judge(RepositoryHealth health, DateTimeOffset now)
    {
        // With no backup in the log but points on disk, the history is incomplete, so no verdict
        // is given rather than NeverBackedUp.
        if (health.LastBackup is null)
            return health.HasStoredPoints ? HealthVerdict.Unknown : HealthVerdict.NeverBackedUp;

        // Problems from a verification outrank a failed backup, even when the failed backup is
        // newer.
        if (health.LastVerifyOutcome is HistoryOutcome.FoundProblems or HistoryOutcome.Failed)
            return HealthVerdict.HasProblems;
        if (health.LastBackupOutcome is HistoryOutcome.Failed)
            return HealthVerdict.LastBackupFailed;

        // A completed boot-test counts as a check when it is newer than the last verification.
        var basis = health.LastVerify;
        // Only a completed boot-test counts; a failed one neither refreshes nor stands in for a
        // verification.
        if (health.LastBootTestOutcome is HistoryOutcome.Succeeded
            && health.LastBootTest is { } bootTest
            && (basis is null || bootTest > basis))
        {
            basis = bootTest;
        }
        if (basis is null)
            return HealthVerdict.NeverVerified;
        // Staleness is strictly greater than 30 days: a check exactly 30 days old is still
        // Healthy. A check logged later than now gives a negative age and also counts as Healthy.
        if (now - basis.Value > VerifyStaleAfter)
            return HealthVerdict.VerifyStale;
        return HealthVerdict.Healthy;
    }

    private static HistoryEvent? Latest(IReadOnlyList<HistoryEvent> events, HistoryEventKind kind)
    {
        HistoryEvent? latest = null;
        foreach (var evt in events)
            if (evt.Kind == kind && (latest is null || evt.When > latest.When))
                latest = evt;
        return latest;
    }
}
