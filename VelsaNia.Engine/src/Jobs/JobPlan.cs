namespace VelsaNia.Engine.Jobs;

/// <summary>
/// Overdue jobs and the next one due — pure arithmetic over records and one instant, so the rules
/// are testable without a disk or a Task Scheduler.
/// </summary>
public static class JobPlan
{
    /// <summary>Jobs whose run should already have happened, in list order.</summary>
    public static IReadOnlyList<BackupJob> Due(IEnumerable<BackupJob> jobs, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        return [.. jobs.Where(job => job.IsOverdue(now))];
    }

    /// <summary>The job that runs next, and when; null when no enabled job has a future run.</summary>
    public static (BackupJob Job, DateTime At)? Next(IEnumerable<BackupJob> jobs, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        (BackupJob, DateTime)? first = null;
        // On equal times the earlier job in the list is kept, since only a strictly earlier time
        // replaces it.
        foreach (var job in jobs)
        {
            if (job.NextRun(now) is not { } at)
                continue;
            if (first is null || at < first.Value.Item2)
                first = (job, at);
        }
        return first;
    }

    /// <summary>
    /// Jobs feeding a repository, by its full path — case-folded, no trailing backslash: the two
    /// spellings of one folder must not count as different repositories. The empty path is none —
    /// a finishing folder check may arrive without one.
    /// </summary>
    public static IReadOnlyList<BackupJob> For(IEnumerable<BackupJob> jobs, string repository)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        if (string.IsNullOrWhiteSpace(repository))
            return [];
        string wanted = Normalize(repository);
        // Normalize is applied to each job's repository too; an empty job repository never equals
        // a non-empty wanted path.
        return [.. jobs.Where(job => Normalize(job.Repository) == wanted)];
    }

    /// <summary>
    /// Only trailing separators are trimmed and case folded: "C:\Repo\" and "c:\repo" match, but
    /// "C:\Repo\." does not.
    /// </summary>
    static string Normalize(string path) => path.TrimEnd('\\', '/').ToUpperInvariant();
}
