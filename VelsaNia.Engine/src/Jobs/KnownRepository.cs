namespace VelsaNia.Engine.Jobs
{
    /// <summary>
    /// The backup repository known on this machine, taken from the last run's status or from the jobs.
    /// </summary>
    public static class KnownRepository
    {
        /// <summary>
        /// The repository the status names first, otherwise the first one a job names; null when there is none.
        /// </summary>
        public static string? Pick(RunStatus status, IEnumerable<BackupJob> jobs)
        {
            ArgumentNullException.ThrowIfNull(status);
            ArgumentNullException.ThrowIfNull(jobs);
            // A whitespace-only repository in the status does not count; the jobs are tried next.
            if (!string.IsNullOrWhiteSpace(status.Repository))
            {
                return status.Repository;
            }
            // Jobs are taken in the order given, so the first job that has a repository wins.
            return jobs.Select(job => job.Repository).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r));
        }

        /// <summary>The answer off the machine: what the last run kept first, then what the jobs say.</summary>
        public static string? Find() => Pick(RunStatus.Read(), new JobStore().Read());
    }
}
