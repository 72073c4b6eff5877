namespace VelsaNia.Engine.Jobs;

/// <summary>
/// Decides whether a finished run carries out the action requested for after
/// the backup, and counts down before it is carried out.
/// </summary>
public static class AfterBackupRun
{
    /// <summary>How long the action is announced before it is carried out.</summary>
    public static readonly TimeSpan Countdown = TimeSpan.FromSeconds(60);

    /// <summary>How long to wait for the runs of other job managers.</summary>
    public static readonly TimeSpan WaitForOthers = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The action this run carries out -- or <c>null</c> when a request does not
    /// apply to it: none asked, one for another process, or a run that was
    /// cancelled or is still running.
    /// </summary>
    public static AfterBackupAction? Decide(RunStatus status, int pid)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Only a finished run acts, and only for the process that made the request; a request
        // naming another pid is left for that process to find.
        return status.AfterBackup is { } action
            && status.AfterBackupPid == pid
            && status.State is not (RunState.Cancelled or RunState.Running)
                ? action
                : null;
    }

    /// <summary>
    /// Wait out the countdown and, if the request is still there and still
    /// ours, clear it and say so -- the caller carries the action out.
    /// </summary>
    public static bool RunCountdown(
        int pid,
        Func<RunStatus> read, Action<RunStatus> write,
        Func<DateTime> now, Action<TimeSpan> wait)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(wait);

        // The deadline is written to the status up front, so anyone reading the status sees when
        // the action is due.
        var due = now() + Countdown;
        write(read() with { AfterBackupAt = due });
        while (true)
        {
            // The status is read again on every pass, so a request withdrawn or taken over by
            // another process stops the countdown within about a second.
            var status = read();
            if (status.AfterBackup is null || status.AfterBackupPid != pid)
            {
                // Cancelled mid-countdown: nothing is carried out.
                write(status with { AfterBackupAt = null });
                return false;
            }

            if (now() >= due)
            {
                // Clearing the request before returning true makes sure a later read never finds
                // it and carries the action out a second time.
                write(status with
                {
                    AfterBackup = null,
                    AfterBackupPid = null,
                    AfterBackupAt = null,
                });
                return true;
            }

            // Polls once a second; the overrun past the deadline is at most one wait plus the cost
            // of a read.
            wait(TimeSpan.FromSeconds(1));
        }
    }
}
