namespace VelsaNia.Engine.Jobs
{
    /// <summary>What one plan did, counted from the runs it left. The counts cover the runs of the last <see cref="PlanStatistics.Days"/> days.</summary>
    /// <param name="Recent">The newest runs of the plan, at most <see cref="PlanStatistics.RunsShown"/> of them.</param>
    /// <param name="Last">The last recorded run of the plan, whatever came of it; null for a plan that never ran.</param>
    /// <param name="LastOk">The last run that finished without errors; null when there is none.</param>
    /// <param name="Ok">Runs that finished within the period.</param>
    /// <param name="Total">Runs that started within the period at all.</param>
    /// <param name="Added">New cloud bytes the finished runs within the period supplied together.</param>
    /// <param name="Storage">Repository size at the last run that measured it; null when none did.</param>
    public sealed record PlanStats(BackupJob Job, IReadOnlyList<RunRecord> Recent, RunRecord? Last,
        RunRecord? LastOk, int Ok, int Total, long Added, long? Storage);

    /// <summary>
    /// Turns the run history and the plans into one figure block per plan: last runs, share that succeeded, new cloud
    /// bytes and the repository size.
    /// </summary>
    public static class PlanStatistics
    {
        /// <summary>How many of the newest runs a figure block lists.</summary>
        public const int RunsShown = 30;

        /// <summary>The period the figures mean.</summary>
        public const int Days = 30;

        /// <summary>One figure block per plan, in the order the plans are given in. A plan with no runs gets a block of zeroes.</summary>
        public static IReadOnlyList<PlanStats> For(IEnumerable<BackupJob> jobs, IEnumerable<RunRecord> runs, DateTime now)
        {
            ArgumentNullException.ThrowIfNull(jobs);
            ArgumentNullException.ThrowIfNull(runs);
            // Grouping and lookup both ignore case, matching the job store, so runs stored under a
            // differently cased ID still count.
            var podlePlanu = runs.GroupBy(beh => beh.JobId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(skupina => skupina.Key, skupina => skupina.OrderBy(beh => beh.Started).ToList(), StringComparer.OrdinalIgnoreCase);
            // A sliding window: with now at 31 March 12:00, a run from 1 March 12:00 is counted
            // and one from 1 March 11:59 is not.
            var od = now.AddDays(-Days);
            return jobs.Select(job =>
            {
                // A plan with no runs gets an empty list, so its counts are zero and Last, LastOk
                // and Storage are null.
                var behy = podlePlanu.TryGetValue(job.Id, out var nalez) ? nalez : [];
                var pocitane = behy.Where(beh => beh.Started >= od).ToList();
                // Recent, Last, LastOk and Storage use the full history, not only the period, so a
                // plan idle for longer than Days still shows its last run and size.
                return new PlanStats(job, behy.TakeLast(RunsShown).ToList(), behy.LastOrDefault(),
                    behy.LastOrDefault(beh => beh.Outcome == RunOutcome.Ok),
                    pocitane.Count(beh => beh.Outcome == RunOutcome.Ok), pocitane.Count,
                    pocitane.Where(beh => beh.Outcome == RunOutcome.Ok).Sum(beh => beh.AddedBytes ?? 0),
                    behy.LastOrDefault(beh => beh.StorageBytes is not null)?.StorageBytes);
            }).ToList();
        }
    }
}
