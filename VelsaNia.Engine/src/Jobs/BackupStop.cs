using System.Diagnostics;

namespace VelsaNia.Engine.Jobs;

/// <summary>
/// Kill the running backup and record which job was running. Used by the GUI's Stop button and
/// by the app's own shutdown.
/// </summary>
public static class BackupStop
{
    /// <summary>
    /// Kill every velsania (whole tree, waiting up to 10 s each) and record the interrupted run: under
    /// the job id, or the job name when no id is known. When neither is known nothing is recorded.
    /// </summary>
    public static void KillAndRecord(RunStatus stav)
    {
        // Throws before any process is killed, so a null status never leaves backups stopped
        // without a record.
        ArgumentNullException.ThrowIfNull(stav);
        // Every process named velsania is killed, not only the one for this job; the status is not used
        // to pick one.
        foreach (Process velsania in Process.GetProcessesByName("velsania"))
        {
            // Each Process from the listing holds a handle, so it is disposed even when Kill
            // throws.
            using (velsania)
            {
                // WaitForExit runs before the record is written, so the logged duration covers the
                // time the kill took.
                try { velsania.Kill(entireProcessTree: true); velsania.WaitForExit(10_000); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
                                         or NotSupportedException or SystemException)
                {
                    // Exited between listing and Kill, or access denied: nothing more to do.
                }
            }
        }
        // Only IO and access failures are swallowed; any other exception from the store or log
        // reaches the caller after the kill.
        try
        {
            // The id is preferred as the key; the name is the fallback when the status has no id.
            string? job = stav.JobId ?? stav.Job;
            if (job is not null)
            {
                var now = DateTime.Now;
                // With no known start time the duration is 0: started equals now.
                var started = stav.When ?? now;
                new JobStore().Interrupt(job, now);
                // Duration is rounded to one decimal: a run from 10:00:00.00 stopped at
                // 10:02:05.47 logs 125.5 s.
                RunLog.Append(new RunRecord(stav.JobId ?? job, stav.Job ?? job, started,
                    Math.Round((now - started).TotalSeconds, 1), RunOutcome.Interrupted, null, null, null), null);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Ledger not writable: the kill succeeded anyway.
        }
    }
}
